using BepInEx.Logging;
using UnityEngine;

namespace LocalDeposit
{
    // Scrap and tool deposits are armed here instead of running right away;
    // the real deposit runs after the next real save.
    internal static class AutoDeposit
    {
        /// <summary>
        /// Never cleared by AfterSave, so an armed deposit repeats after every save until Disarm
        /// runs.
        /// </summary>
        internal static bool ScrapArmed;  // re-deposit the scrap
        internal static bool ToolsArmed;  // re-deposit the tools

        internal static bool ScrapUsesBlacklist = true; // scrap deposit in blacklist mode

        // set by the leave hook; a save raised while the game is shutting down is not honored
        internal static bool LeavingGame;

        /// <summary>
        /// Also restores blacklist mode, so a later ArmScrap always states its mode again.
        /// </summary>
        internal static void Disarm() { ScrapArmed = false; ToolsArmed = false; ScrapUsesBlacklist = true; }
        internal static void ArmScrap(bool useBlacklist) { ScrapArmed = true; ScrapUsesBlacklist = useBlacklist; }
        internal static void ArmTools() { ToolsArmed = true; }

        // save postfix: the save already happened; deposit again what is armed.
        // Returns the chat line, or null when nothing is armed or nothing was found.
        internal static string AfterSave(string reason)
        {
            // Any failure is logged and turned into null, so an exception never escapes into the
            // save postfix.
            try
            {
                if (Plugin.Cfg == null || !Plugin.Cfg.AutoDepositSave.Value) return null;
                if (!ScrapArmed && !ToolsArmed) return null;
                if (LeavingGame || !HostCheck.IsHost || HqolCheck.IsLoaded) return null; // leaving / not us / HQoL has its own
                var gnm = GameNetworkManager.Instance;
                if (gnm != null && gnm.isDisconnecting) return null; // quit-time save
                if (Ledger.Busy || Ledger.BatchActive) return null;  // re-entry guard: a deposit already in flight

                int scrapN = 0, toolN = 0;
                long value = 0;
                if (ScrapArmed)
                {
                    var rep = Ledger.Deposit(ScrapUsesBlacklist);
                    // A refused deposit counts as zero rather than aborting; tools still run.
                    if (!rep.Refused) { scrapN = rep.Count; value = rep.Value; }
                }
                if (ToolsArmed)
                {
                    var tr = Ledger.DepositTools();
                    if (!tr.Refused) toolN = tr.Total;
                }
                // Nothing deposited means no log line, no chat and a null return.
                if (scrapN == 0 && toolN == 0) return null;

                // the log line states what really happened
                var parts = new System.Collections.Generic.List<string>();
                if (scrapN > 0) parts.Add(scrapN + (scrapN == 1 ? " item" : " items") + " (" + ChatOut.Money(value) + ")");
                if (toolN > 0) parts.Add(toolN + (toolN == 1 ? " tool" : " tools"));
                Plugin.Log.LogInfo("AutoDepositSave (" + reason + "): " + scrapN + " items worth $" + value + ", " + toolN + " tools.");
                if (Plugin.Cfg.BroadcastDepositSave.Value)
                {
                    var bp = new System.Collections.Generic.List<string>();
                    // Broadcast always says "items", even for a count of one.
                    if (scrapN > 0) bp.Add(scrapN + " items " + ChatOut.Money(value));
                    if (toolN > 0) bp.Add(toolN + " tools");
                    ChatOut.Notify("Re-deposited " + string.Join(" + ", bp.ToArray()));
                }
                // Money adds bold tags for chat; they are stripped here so the returned line is
                // plain text.
                return ("AutoDepositSave: deposited " + string.Join(" and ", parts.ToArray()) + " again.")
                    .Replace("<b>", "").Replace("</b>", "") + "\n";
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("AutoDepositSave failed: " + ex);
                return null;
            }
        }
    }
}
