using Unity.Netcode;

namespace LocalDeposit;

/// <summary>
/// Whether this client is the host.
/// </summary>
internal static class HostCheck
{
    public static bool IsHost
    {
        get
        {
            var nm = NetworkManager.Singleton;
            // No NetworkManager counts as not host.
            return nm != null && nm.IsHost;
        }
    }
}
