using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;

namespace LocalDeposit;

/// <summary>
/// Whether HQoL is installed. While it is, /deposit and /undeposit do nothing and answer with a pointer to HQoL.
///
/// HQoL is found at runtime, without any BepInDependency on it.
/// </summary>
internal static class HqolCheck
{
    public const string Message =
        "LocalDeposit is disabled because HQoL is installed.\n" +
        "HQoL is more important and takes precedence, so /deposit and /undeposit do nothing while it is active.\n" +
        "Use HQoL's own deposit command, or remove HQoL if you want to use LocalDeposit.\n";

    // Matches the plugin key as well as the name, because a Name can be blank.
    public static bool IsLoaded
    {
        get
        {
            try
            {
                // This is a case-insensitive substring match on key or name, so any plugin
                // containing "hqol" in either counts.
                foreach (KeyValuePair<string, PluginInfo> pi in Chainloader.PluginInfos)
                {
                    // Null key or name become empty, so IndexOf never sees null.
                    string key = pi.Key ?? "";
                    string name = pi.Value?.Metadata?.Name ?? "";
                    if (key.IndexOf("hqol", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("hqol", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            // Any error while reading the plugin table reads as not loaded.
            return false;
        }
    }
}
