using System;
using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LocalDeposit
{
    // Terminal commands: text typed into the terminal that one of this mod's commands
    // claims is answered here, and vanilla parsing is skipped. Anything else goes to the
    // game as usual.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalParsePatch
    {
        [HarmonyPrefix]
        static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string text = __instance.screenText.text;
                int added = __instance.textAdded;
                // textAdded is the length of the text typed for this command; the tail of the
                // screen text is that command.
                if (string.IsNullOrEmpty(text) || added <= 0 || added > text.Length) return true;
                string raw = text.Substring(text.Length - added).Trim();
                string cmd = raw.ToLowerInvariant();
                // Commands are matched in lower case; anything that is not ours is left to vanilla
                // parsing.
                if (!Commands.IsOurs(cmd)) return true;

                string reply = Commands.Run(cmd);
                Plugin.Log.LogInfo("Terminal \"" + cmd + "\" -> " + reply.Split('\n')[0]);

                var node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = reply + "\n";
                node.clearPreviousText = true;
                __result = node;             // bypass vanilla parsing
                // Returning false skips the game's own parser and shows this node instead.
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Terminal patch error (falling back to vanilla): " + e);
                // On any error the game parses the text itself, so the terminal keeps working.
                return true;
            }
        }
    }

    // Show the total deposited value in the terminal's top-right text, only while the
    // terminal is in use.
    [HarmonyPatch(typeof(Terminal), "Update")]
    internal static class TerminalDisplayPatch
    {
        [HarmonyPostfix]
        static void Postfix(Terminal __instance)
        {
            if (!__instance.terminalInUse) return;
            if (Ledger.TotalValue <= 0) return;
            if (__instance.topRightText == null) return;
            // Appended on every frame, after the game has written its own text for that frame.
            __instance.topRightText.text += "\n<color=#09DBB5>$" + Ledger.TotalValue;
        }
    }

    // Lobby-save guard: if a save happens while items are still deposited, restore them
    // first, and only let the save proceed if everything is back.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
    internal static class SaveGamePatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            try
            {
                // The counter is reset on every save, so a count from an earlier skipped save
                // never lingers.
                Ledger.UnsavedCount = 0;
                if (Ledger.Count == 0) return true;
                var r = Ledger.RestoreAll("before save");
                Plugin.Log.LogWarning("Save: " + r.Restored + " deposited items restored and left on the ship; " + r.Failed + " failed.");
                Ledger.UnsavedCount = Ledger.Count;
                if (Ledger.UnsavedCount > 0)
                {
                    Ledger.Warn(Ledger.UnsavedCount + " deposited items could not be restored, so this save was SKIPPED to protect your previous save file.");
                    // The save is skipped so the game does not write a save without the items that
                    // failed to restore.
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Save guard failed: " + e);
                // If the guard itself throws, the save goes ahead only when nothing is deposited.
                return Ledger.Count == 0;
            }
        }
    }

    // Merge Always: merge automatically when the ship gets ready to land at the end of
    // the day. Host-side only.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    internal static class AutoMergePatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                if (!Plugin.Cfg.MergeAlways.Value || !Plugin.Cfg.MergeEnabled) return;
                // Does nothing when HQoL is loaded, to match the disabled commands.
                if (!HostCheck.IsHost || HqolCheck.IsLoaded) return;
                string r = Merger.Run(false, false);
                Plugin.Log.LogInfo("Merge Always: " + r.Replace("\n", " "));
                // The "nothing to merge" reply is logged only, not sent to chat.
                if (!r.StartsWith("Nothing to merge")) ChatOut.Say("[LocalDeposit] " + r);
            }
            catch (Exception e) { Plugin.Log.LogError("Merge Always failed: " + e); }
        }
    }
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    internal static class DisconnectPatch
    {
        [HarmonyPrefix]
        static void Prefix(GameNetworkManager __instance)
        {
            // Only act once, not while a disconnect is already under way.
            if (__instance.isDisconnecting) return;
            // Deposited items are put back before the connection closes.
            Ledger.RestoreAll("leaving game");
        }
    }

    // Firing or a new run resets the ship: forget the deposited items.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    internal static class ResetShipPatch
    {
        [HarmonyPrefix]
        static void Prefix() => Ledger.Clear("ship reset (fired / new run)");
    }

    // A new game session starts with an empty ledger.
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class SessionStartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            Ledger.Clear("new session");
            if (Plugin.Cfg.LogItemIdentifiers.Value) ItemIdLogger.Log();
        }
    }

    // When the session ends, the ledger is cleared as well.
    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    internal static class SessionEndPatch
    {
        [HarmonyPostfix]
        static void Postfix() => Ledger.Clear("session ended");
    }

    // Logs every item's identifiers so they can be used in the config lists.
    internal static class ItemIdLogger
    {
        public static void Log()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null) return;
            Plugin.Log.LogInfo("---- LocalDeposit item identifiers (asset name | display name | isScrap) ----");
            foreach (var it in sor.allItemsList.itemsList)
            {
                if (it == null) continue;
                Plugin.Log.LogInfo(it.name + " | " + it.itemName + " | " + it.isScrap);
            }
        }
    }
}
