using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace LocalDeposit
{
    internal static class HqolCheck
    {
        public const string Message =
            "LocalDeposit is disabled because HQoL is installed.\n" +
            "HQoL is more important and takes precedence, so /deposit and /undeposit do nothing while it is active.\n" +
            "Use HQoL's own deposit command, or remove HQoL if you want to use LocalDeposit.\n";

        public static bool IsLoaded
        {
            get
            {
                try
                {
                    // Matches "hqol" anywhere in the GUID or plugin name, ignoring case.
                    foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in Chainloader.PluginInfos)
                    {
                        string guid = kv.Key ?? "";
                        string name = (kv.Value != null && kv.Value.Metadata != null) ? (kv.Value.Metadata.Name ?? "") : "";
                        if (guid.IndexOf("hqol", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("hqol", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                catch { }
                return false;
            }
        }
    }
}
