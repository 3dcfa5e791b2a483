using Unity.Netcode;

namespace LocalDeposit
{
    internal static class HostCheck
    {
        // True when we're the lobby host; other players can't use the commands
        public static bool IsHost
        {
            get
            {
                // Null before networking starts, which counts as not host.
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsHost;
            }
        }
    }
}
