namespace LocalDeposit
{
    internal static partial class Commands
    {
        // API path
        public static string ExecuteFromText(string command, string argText) { return Execute(command, Tokens(argText)); }
    }
}
