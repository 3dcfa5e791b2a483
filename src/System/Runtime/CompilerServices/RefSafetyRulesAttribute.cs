/*
 * Declares an attribute that goes on a module, at most once, and records an integer version.
 */
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        /// <summary>
        /// Stores the given version unchanged.
        /// </summary>
        public RefSafetyRulesAttribute(int version) { this.Version = version; }
    }
}
