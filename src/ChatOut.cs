using System.Reflection;
using UnityEngine;

namespace LocalDeposit
{
    internal static class ChatOut
    {
        private static MethodInfo addChat;

        // Broadcast to all players with the configured prefix
        public static void Announce(string text) { Announce(text, null); }

        // prefixOverride: "[EmptyBag]" etc. to tell the sources apart; null = prefix from the config
        public static void Announce(string text, string prefixOverride)
        {
            try
            {
                // host only: AddTextToChatOnServer reaches every player
                if (!Plugin.Cfg.Announce.Value || !HostCheck.IsHost ||
                    HUDManager.Instance == null ||
                    string.IsNullOrEmpty(text)) return;

                // Prefix and color come from the .cfg
                string prefix = prefixOverride != null ? prefixOverride : Plugin.Cfg.BroadcastPrefixText;
                // An empty prefix adds no leading space; BroadcastHex goes straight into the color
                // tag.
                HUDManager.Instance.AddTextToChatOnServer(
                    "<color=" + Plugin.Cfg.BroadcastHex + ">" + (prefix.Length > 0 ? prefix + " " : "") + text + "</color>",
                    -1); // -1 = no speaker
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Announce failed: {ex.Message}");
            }
        }

        // General notice: broadcast when possible, else this client's own chat
        public static void Notify(string text)
        {
            if (Broadcasting) Announce(text);
            else Say("[LocalDeposit] " + text);
        }

        // Broadcast checks (same conditions as in Announce)
        public static bool Broadcasting
        {
            get
            {
                // Must stay in step with the checks in Announce; if they differ, Notify can pick
                // broadcast and Announce then sends nothing.
                return Plugin.Cfg.Announce.Value && HostCheck.IsHost &&
                       HUDManager.Instance != null;
            }
        }

        // Bold money amount for chat
        public static string Money(long v)
        {
            return "<b>$" + v + "</b>";
        }

        // Chat / log line. Sales name a split item, overtime and the quota.
        public static string SoldText(int credits, int count, int overtime,
            int splitCredits = 0, int splitFull = 0, long quotaNow = -1, long quota = 0)
        {
            string s;
            // A single split item is named as part of a larger item instead of a count.
            if (splitFull > 0 && count == 1)
                s = "Sold " + Money(credits) + " from a " + Money(splitFull) + " item";
            else
            {
                s = "Sold " + count + (count == 1 ? " item" : " items") + " worth " + Money(credits);
                if (splitFull > 0)
                    s += " (incl. " + Money(splitCredits) + " from a " + Money(splitFull) + " item)";
            }
            if (overtime > 0) s += " | overtime " + Money(overtime);
            // Shown only when a real quota is given; with the defaults (-1, 0) the quota part is
            // omitted. For example 450 and 900 give "Quota 450/900".
            if (quotaNow >= 0 && quota > 0) s += " | Quota <b>" + quotaNow + "/" + quota + "</b>";
            return s;
        }

        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                if (HUDManager.Instance == null) return;
                // Looked up by reflection once and cached; a failed lookup stays null and is
                // retried on the next call.
                if (addChat == null)
                    addChat = typeof(HUDManager).GetMethod("AddChatMessage",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Without the method the text still reaches the log.
                if (addChat == null) { Plugin.Log.LogInfo(text); return; }

                // Each non-blank line becomes its own chat message; carriage returns are removed
                // first.
                foreach (var line in text.Replace("\r", "").Split('\n'))
                    if (line.Trim().Length > 0)
                        addChat.Invoke(HUDManager.Instance, new object[] { line, "", -1, false });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Chat output failed: {ex.Message}");
            }
        }
    }
}
