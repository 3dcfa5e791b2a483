/*
 * Checks by reflection whether a fixed set of game methods and fields can still be found, and
 * turns any absent ones into readable names. SelfTest logs that result on load, and Report folds
 * it into a multi-line status text. That text also covers the version match, host and HQoL state,
 * the config values, the auto-deposit arming and the ledger totals. CheckGameVersion compares only
 * the running version number against BuiltForGameVersion and warns through the ledger on a
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LocalDeposit;

/// <summary>
/// Checks that LocalDeposit still fits the running game, and builds a readable status report.
/// </summary>
internal static class Diagnostics
{
    // The game version this release was built and tested against.
    public const int BuiltForGameVersion = 81;

    /// <summary>
    /// These flags match public and non-public instance members only; without BindingFlags.Static a
    /// static member of the same name is reported as missing.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// The game members LocalDeposit reaches into by name.
    ///
    /// If a game update renamed one of these, LocalDeposit cannot reach for it. LocalDeposit checks these on load
    /// and says what broke.
    /// </summary>
    public static List<string> MissingMembers()
    {
        // An empty list returned from here means every checked member was found.
        List<string> missing = [];

        // A method that exists but has a different parameter count gets its own entry with
        // "(parameters changed)", so a reshaped method is told apart from a removed one.
        MethodInfo? place = typeof(GameNetcodeStuff.PlayerControllerB).GetMethod("PlaceObjectServerRpc", Any);
        if (place == null) missing.Add("PlayerControllerB.PlaceObjectServerRpc");
        else if (place.GetParameters().Length != 4) missing.Add("PlayerControllerB.PlaceObjectServerRpc (parameters changed)");

        if (typeof(HUDManager).GetMethod("AddChatMessage", Any) == null) missing.Add("HUDManager.AddChatMessage");
        if (typeof(DepositItemsDesk).GetField("inSellingItemsAnimation", Any) == null) missing.Add("DepositItemsDesk.inSellingItemsAnimation");
        if (typeof(GameNetworkManager).GetMethod("SaveGameValues", Any) == null) missing.Add("GameNetworkManager.SaveGameValues");
        // Same two-step check as the placing RPC: absent, or present but not taking exactly two
        // parameters.
        MethodInfo? rpc = typeof(Terminal).GetMethod("SyncGroupCreditsClientRpc", Any);
        if (rpc == null) missing.Add("Terminal.SyncGroupCreditsClientRpc");
        else if (rpc.GetParameters().Length != 2) missing.Add("Terminal.SyncGroupCreditsClientRpc (parameters changed)");

        // Each of the five Terminal fields is checked separately, so every missing one is named as
        // "Terminal.<field>".
        foreach (string f in new[] { "buyableItemsList", "itemSalesPercentages", "numberOfItemsInDropship", "orderedItemsFromTerminal", "groupCredits" })
            if (typeof(Terminal).GetField(f, Any) == null) missing.Add("Terminal." + f);
        if (typeof(Item).GetField("creditsWorth", Any) == null) missing.Add("Item.creditsWorth");
        if (typeof(StartOfRound).GetField("allPlayersDead", Any) == null) missing.Add("StartOfRound.allPlayersDead");
        if (typeof(RoundManager).GetMethod("DespawnPropsAtEndOfRound", Any) == null) missing.Add("RoundManager.DespawnPropsAtEndOfRound");

        foreach (string f in new[] { "objectsInBag", "insideAnotherBeltBag" })
            if (typeof(BeltBagItem).GetField(f, Any) == null) missing.Add("BeltBagItem." + f);
        if (typeof(BeltBagItem).GetMethod("RemoveObjectFromBag", Any) == null) missing.Add("BeltBagItem.RemoveObjectFromBag");

        if (typeof(VehicleController).GetField("magnetedToShip", Any) == null) missing.Add("VehicleController.magnetedToShip");
        if (typeof(GrabbableObject).GetField("playerHeldBy", Any) == null) missing.Add("GrabbableObject.playerHeldBy");

        // Entries appear in the order the checks run, which is the order shown in the log and the
        // report.
        return missing;
    }

    /// <summary>Runs once on load: say clearly whether this still works.</summary>
    public static void SelfTest()
    {
        List<string> missing = MissingMembers();
        // The success line is logged at info level; any missing member switches to a single
        // warning that lists them all, comma-separated.
        if (missing.Count == 0)
        {
            Plugin.Log.LogInfo("Self-test: all game members LocalDeposit needs were found.");
            return;
        }
        Plugin.Log.LogWarning("Self-test: the game changed. These are missing, so related features may not work: " + string.Join(", ", missing));
    }

    /// <summary>
    /// What is running, running against what, what the game changed, and the current state.
    /// </summary>
    public static string Report()
    {
        StringBuilder sb = new();
        int game = 0;
        // Reading the version is wrapped so the report still builds before the network manager
        // exists; game stays 0 then, and 0 suppresses the running-version part.
        try { if (GameNetworkManager.Instance != null) game = GameNetworkManager.Instance.gameVersionNum; } catch { }
        sb.Append("LocalDeposit ").Append(Plugin.Version).Append(", built for game v").Append(BuiltForGameVersion);
        // With BuiltForGameVersion 81, a running version of 81 gives ", running v81 (match)" and
        // 80 gives ", running v80 (DIFFERENT)".
        if (game > 0) sb.Append(", running v").Append(game).Append(game == BuiltForGameVersion ? " (match)" : " (DIFFERENT)");
        sb.Append('\n');

        List<string> missing = MissingMembers();
        sb.Append("Game members: ").Append(missing.Count == 0 ? "all found" : "MISSING " + string.Join(", ", missing)).Append('\n');
        sb.Append("Host: ").Append(HostCheck.IsHost ? "yes" : "no").Append(", HQoL: ").Append(HqolCheck.IsLoaded ? "loaded (commands off)" : "not loaded").Append('\n');
        // Without a loaded config, the broadcast and deposit-color lines are left out entirely
        // rather than printing defaults.
        if (Plugin.Cfg != null)
        {
            string pre = Plugin.Cfg.BroadcastPrefixText;
            sb.Append("Broadcast: ").Append(Plugin.Cfg.Announce.Value ? "on" : "off")
              .Append(", color ").Append(Plugin.Cfg.BroadcastHex)
              .Append(", prefix ").Append(pre.Length > 0 ? pre : "(none)").Append('\n');
            sb.Append("Deposit value color: ").Append(Plugin.Cfg.DepositHex)
              .Append(Plugin.Cfg.DepositIsRainbow ? " (speed " + Plugin.Cfg.RainbowSpeedValue + ")" : "").Append('\n');
        }
        sb.Append("Tool config: ").Append(Plugin.ToolCfg != null ? "loaded" : "NOT loaded").Append('\n');
        // The AutoDepositSave line also depends on the config, but the arming flags are read from
        // AutoDeposit regardless of the setting's value.
        if (Plugin.Cfg != null)
            sb.Append("AutoDepositSave: ").Append(Plugin.Cfg.AutoDepositSave.Value ? "on" : "off")
              .Append(" (scrap ").Append(AutoDeposit.ScrapArmed ? "armed" : "not armed")
              .Append(", tools ").Append(AutoDeposit.ToolsArmed ? "armed" : "not armed").Append(")\n");
        // The ledger totals are appended in every case, even when the config is missing.
        sb.Append("Deposited: ").Append(Ledger.ScrapCount).Append(" items, $").Append(Ledger.TotalValue)
          .Append(", ").Append(Ledger.ToolCount).Append(" tools\n");
        return sb.ToString();
    }

    static void Need(List<string> missing, string name, object member)
    {
        if (member == null) missing.Add(name);
    }

    public static void CheckGameVersion()
    {
        try
        {
            // With no network manager yet, the check returns without logging anything.
            if (GameNetworkManager.Instance == null) return;
            int v = GameNetworkManager.Instance.gameVersionNum;
            // A mismatch goes through Ledger.Warn, while a match is only logged at info; any
            // exception is caught and logged as a warning with its message.
            if (v != BuiltForGameVersion)
                Ledger.Warn("LocalDeposit was built for game v" + BuiltForGameVersion + " but this is v" + v + ". Some features may not work.");
            else
                Plugin.Log.LogInfo("Game version v" + v + " matches what LocalDeposit was built for.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Version check failed: " + e.Message); }
    }
}
