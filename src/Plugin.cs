using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit
{
    // One scrap item held in the ship's deposit ledger (host only, never networked).
    internal sealed class LedgerEntry
    {
        public int Id;
        public int ItemIndex;
        public string Name;
        public string AssetName;
        public string PrefabName;
        public int Value;
        public Vector3 Position;
        public Vector3 Euler;
        public bool Tool;
        public bool IsScrap;
        public bool SavesVariable;
        public int SaveData;
    }

    // Where /merge takes its target kind: Config = the [Merge] Merge Item setting, Ship = -r, All = -tr.
    internal enum MergeRandom { Config, Ship, All }

    internal static class Merger
    {
        public const string Help =
            "/merge   combine ship scrap (and deposited scrap) into one item\n" +
            "-o   also scrap outside the ship\n" +
            "-a   also blacklisted items\n" +
            "-r   merge into a random item that is on the ship\n" +
            "-tr   merge into a random item of ANY kind (on the ship or not)\n" +
            "(random never picks a blacklisted item)\n";

        public static string Handle(string[] args, bool execute)
        {
            bool all = false, outside = false;
            MergeRandom force = MergeRandom.Config;
            bool preview = !execute;

            foreach (var a in args)
            {
                switch (a)
                {
                    case "-a": case "--all": all = true; break;
                    case "-o": case "--outside": outside = true; break;
                    case "-r": case "--random":
                        // Repeating the same flag is allowed. Only mixing -r with -tr is rejected.
                        if (force == MergeRandom.All)
                            return "Use either -r or -tr, not both.\n";
                        force = MergeRandom.Ship;
                        break;
                    case "-tr": case "--truerandom":
                        if (force == MergeRandom.Ship)
                            return "Use either -r or -tr, not both.\n";
                        force = MergeRandom.All;
                        break;
                    case "-h": case "--help": case "help":
                        return Help;
                    default:
                        // One unknown option rejects the whole command, so nothing runs with
                        // partly parsed flags.
                        return "Unknown option '" + a + "'.\n" + Help;
                }
            }

            return Run(all, outside, preview, force);
        }
        private static readonly System.Random rng = new System.Random();

        // Items that are never picked as a random merge target, on top of the blacklist.
        private static readonly string[] NeverRandom =
        {
            "RagdollGrabbableObject",
            "LungApparatus",
            "LungApparatusTurnedOff",
            "KiwiBabyItem",
            "GiftBox",
            "CaveDwellerEnemy",
        };

        private sealed class Cand
        {
            public GrabbableObject Obj;     // null for a deposited item
            public LedgerEntry Entry;
            public int Value;
            public string Name;
            public Vector3 Pos;
            public bool Blacklisted;
            public int ItemIndex = -1;      // index into StartOfRound.allItemsList.itemsList
        }

        // True if this item may be picked as a random merge target. It must be a scrap item, its
        // prefab must be present, and it must not be blacklisted or a never-random item.
        internal static bool CanBeRandom(Item it)
        {
            // A target without a spawn prefab could not be spawned as a new anchor.
            if (it == null || !it.isScrap || it.spawnPrefab == null)
                return false;
            string[] names = new string[] { it.name, it.spawnPrefab.name, it.itemName };
            // A hit on any one of the three names excludes the item.
            if (Plugin.Cfg.IsBlacklisted(names))
                return false;
            foreach (string n in names)
            {
                // Both sides are normalised the same way as config entries, so spelling and case
                // differences don't matter.
                string key = PluginConfig.Norm(n);
                foreach (string banned in NeverRandom)
                    if (key == PluginConfig.Norm(banned))
                        return false;
            }
            return true;
        }

        // Random pick over the whole catalogue: every item that can be random. Returns -1 if none.
        private static int RandomAllowedIndex(StartOfRound sor)
        {
            List<int> pool = new List<int>();
            for (int i = 0; i < sor.allItemsList.itemsList.Count; i++)
                if (CanBeRandom(sor.allItemsList.itemsList[i]))
                    pool.Add(i);
            return pool.Count > 0 ? pool[rng.Next(pool.Count)] : -1;
        }

        // Entry point, also used by the auto-merge setting and /merge.
        public static string Run(bool ignoreBlacklist, bool includeOutside,
            bool preview = false, MergeRandom force = MergeRandom.Config)
        {
            try
            {
                return RunInner(ignoreBlacklist, includeOutside, preview, force);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Merge failed: " + e);
                return "Merge failed (see the log). Items not yet removed are untouched.\n";
            }
        }

        // An exact match on the asset, display or prefab name wins; otherwise the first scrap item
        // whose name contains the configured text (at least 3 characters).
        private static int FindItemIndex(string name, StartOfRound sor)
        {
            string key = PluginConfig.Norm(name);
            // Blank or whitespace-only names never match anything.
            if (key.Length == 0)
                return -1;

            int partial = -1;
            for (int i = 0; i < sor.allItemsList.itemsList.Count; i++)
            {
                Item it = sor.allItemsList.itemsList[i];
                if (it == null || !it.isScrap || it.spawnPrefab == null)
                    continue;
                string asset = PluginConfig.Norm(it.name);
                string disp = PluginConfig.Norm(it.itemName);
                string prefab = PluginConfig.Norm(it.spawnPrefab.name);
                if (asset == key || disp == key || prefab == key)
                    return i;
                // Only the first partial hit is kept, but the loop goes on, so a later exact match
                // still wins. Keys under 3 characters match exactly only.
                if (partial < 0 && key.Length >= 3)
                {
                    if (asset.Contains(key) || disp.Contains(key) || prefab.Contains(key))
                        partial = i;
                }
            }
            return partial;
        }

        private static string RunInner(bool ignoreBlacklist, bool includeOutside,
            bool preview, MergeRandom force)
        {
            if (!HostCheck.IsHost) return "Only the host can merge.\n";
            if (Seller.Active) return "A sale is in progress.\n";

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null) return "The ship is not loaded.\n";
            // Every return after this point goes through the finally that unlocks. The returns
            // above it never took the lock.
            if (!Ledger.TryLock()) return "Busy. Try again in a moment.\n";
            try
            {
                List<Cand> cands = Gather(sor, ignoreBlacklist, includeOutside);
                // At least two sources are needed. With one, the merge would only re-spawn or
                // re-value a single item.
                if (cands.Count < 2) return "Nothing to merge (need 2+ scrap items).\n";

                Cand anchor = null;
                GrabbableObject anchorObjNew = null;
                int anchorValue = 0;
                int forcedItemIndex = -1;
                bool forcedIsName = false;

                MergeRandom mode = force;
                if (mode == MergeRandom.Config)
                {
                    if (Plugin.Cfg.MergeTrueRandom)
                        mode = MergeRandom.All;
                    else
                    {
                        // Merge Item set to an item name -> try to honour it; if it isn't found, fall back to -r.
                        string want = Plugin.Cfg.MergeItemName;
                        // null means no Merge Item is set. A name that normalises to empty finds
                        // nothing, logs the warning and falls back to random.
                        if (want != null)
                        {
                            forcedItemIndex = FindItemIndex(want, sor);
                            if (forcedItemIndex >= 0)
                                forcedIsName = true;
                            else
                            {
                                Plugin.Log.LogWarning("Merge Item '" + want + "' not found; using Random.");
                                mode = MergeRandom.Ship;
                            }
                        }
                        else
                            mode = MergeRandom.Ship;
                    }
                }

                // True random over the whole catalogue: pick once up front.
                if (mode == MergeRandom.All)
                {
                    // True random is chosen once, before the preview. If no catalogue item can be
                    // random, it falls back to picking from the ship.
                    forcedItemIndex = RandomAllowedIndex(sor);
                    if (forcedItemIndex < 0)
                        mode = MergeRandom.Ship; // nothing eligible -> fall back to -r
                }

                // Pool for random ("Ship" mode): item indices from the candidates, limited to ones
                // that can actually be random targets. (All uses forcedItemIndex instead.)
                List<int> pool = new List<int>();
                foreach (Cand c in cands)
                {
                    // Blacklisted candidates only get here with -a, and they never become random
                    // targets. ItemIndex -1 means the item is not in the catalogue.
                    if (c.Blacklisted || c.ItemIndex < 0) continue;
                    // Kinds are deduplicated, so each kind is equally likely however many copies
                    // exist. Five of A and one of B gives a 50/50 pick.
                    if (pool.Contains(c.ItemIndex)) continue;
                    if (!CanBeRandom(sor.allItemsList.itemsList[c.ItemIndex])) continue;
                    pool.Add(c.ItemIndex);
                }
                // This check comes before the preview, so a preview never promises a target the
                // real run could not find.
                if (forcedItemIndex < 0 && pool.Count == 0)
                    return "Only blacklisted items here, so there is nothing to merge into.\n" +
                           "Set Merge Item to an item name.\n";

                // The preview returns before any random pick, spawn or removal, so nothing
                // changes. Its total is the plain sum of all candidate values.
                if (preview)
                {
                    long sum = 0; int deposited = 0;
                    foreach (Cand c in cands) { sum += c.Value; if (c.Entry != null) deposited++; }
                    string targetName = forcedIsName ? sor.allItemsList.itemsList[forcedItemIndex].itemName
                        : (mode == MergeRandom.All ? "random item (any kind)" : "random item (from the ship)");
                    return "preview - nothing would be merged yet\n" +
                           "Would merge " + cands.Count + " items" + (deposited > 0 ? " (" + deposited + " deposited)" : "") +
                           " into 1 " + targetName + " worth $" + sum + ".\n";
                }

                // The pool is non-empty here, because the empty case returned above.
                if (forcedItemIndex < 0)
                    forcedItemIndex = pool[rng.Next(pool.Count)];

                // Anchor: the most valuable world item of the chosen kind; otherwise spawn a new one
                // at the position of the best matching candidate, or of the most valuable one.
                Cand matching = null;
                Cand first = null;
                foreach (Cand c in cands)
                {
                    // first ends up as the most valuable candidate of any kind. Its position is
                    // used when no candidate matches the chosen kind.
                    if (first == null || c.Value > first.Value) first = c;
                    if (c.ItemIndex == forcedItemIndex)
                    {
                        if (matching == null || c.Value > matching.Value) matching = c;
                    }
                }
                if (matching != null && matching.Obj != null)
                {
                    anchor = matching;
                    anchorValue = matching.Value;
                }
                else
                {
                    Cand pos = matching ?? first;
                    // The deposited-only case also lands here, because a matching candidate with
                    // no world object cannot be an anchor. anchorValue stays 0, so every
                    // candidate, including that matching entry, is consumed and summed.
                    anchorObjNew = Ledger.SpawnNew(forcedItemIndex, 1, pos.Pos, default(Vector3));
                }

                GrabbableObject anchorObj = anchor != null ? anchor.Obj : anchorObjNew;

                long total = 0;
                int count = 0, failed = 0;
                List<LedgerEntry> consume = new List<LedgerEntry>();
                foreach (Cand c in cands)
                {
                    // The anchor is kept. Its value is already in anchorValue, so adding it to
                    // total would count it twice.
                    if (c == anchor) continue;
                    if (c.Obj != null)
                    {
                        try
                        {
                            Ledger.RemoveFromWorld(c.Obj);
                            total += c.Value;
                            count++;
                        }
                        catch (Exception e)
                        {
                            failed++;
                            Plugin.Log.LogError("Merge: could not remove " + c.Name + ": " + e.Message);
                        }
                    }
                    else
                    {
                        // A deposited source has nothing in the world to remove, so it cannot fail
                        // here. It is collected and consumed in one batch later.
                        consume.Add(c.Entry);
                        total += c.Value;
                        count++;
                    }
                }

                if (count == 0)
                {
                    // Every world removal failed and there were no deposited sources. The freshly
                    // spawned anchor is removed again, so the merge leaves no extra item behind.
                    if (anchorObjNew != null) { try { Ledger.RemoveFromWorld(anchorObjNew); } catch { } }
                    return "Nothing could be merged. Nothing changed.\n";
                }

                // The sum is done in long and clamped to half of int.MaxValue before the cast to
                // int, so it cannot wrap negative. For example, an anchor worth $80 plus $120 of
                // removed sources gives $200.
                int newValue = (int)Math.Min(anchorValue + total, int.MaxValue / 2);
                anchorObj.SetScrapValue(newValue);
                // Deposited entries leave the ledger only after the anchor has its new value. If
                // an exception is thrown before this line, they are still in the ledger.
                Ledger.ConsumeEntries(consume);
                // Push the new value to the clients.
                Ledger.SyncValues(new List<NetworkObjectReference>
                    { anchorObj.NetworkObject }, new List<int> { newValue });

                int merged = count + (anchor != null ? 1 : 0);
                string what = anchorObj.itemProperties.itemName;
                StringBuilder sb = new StringBuilder(
                    "Merged " + merged + " items into 1 " + what + " worth $" + newValue + ".\n");
                if (failed > 0)
                    sb.Append(failed).Append(" item(s) could not be removed and were skipped.\n");

                ChatOut.Announce("Merged " + merged + (merged == 1 ? " item" : " items") +
                                 " into 1 " + what + " worth " + ChatOut.Money(newValue));
                Plugin.Log.LogInfo("Merge: " + count + " sources into " + what + " ($" + newValue + "), failed " + failed + ".");
                return sb.ToString();
            }
            finally { Ledger.Unlock(); }
        }

        // Everything eligible to be consumed by the merge: loose scrap in the ship or in a vehicle
        // (anywhere with -o) that isn't held, plus the deposited items.
        private static List<Cand> Gather(StartOfRound sor, bool ignoreBlacklist, bool includeOutside)
        {
            List<Cand> list = new List<Cand>();

            // Items on the sell counter are excluded, so a merge cannot consume scrap that is
            // being sold.
            DepositItemsDesk desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            GrabbableObject[] objs = UnityEngine.Object.FindObjectsByType<GrabbableObject>(
                FindObjectsSortMode.None);
            foreach (GrabbableObject g in objs)
            {
                try
                {
                    if (g == null || g.itemProperties == null) continue;
                    if (!g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                    // Only spawned network objects can be removed and re-synced.
                    if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                    if (g.isHeld || g.isPocketed || g.isHeldByEnemy || g.heldByPlayerOnServer || g.deactivated)
                        continue;
                    if (desk != null && desk.itemsOnCounter.Contains(g)) continue;

                    // A vehicle counts as inside the ship, wherever it is parked.
                    bool inShip = (sor.shipInnerRoomBounds != null &&
                                   sor.shipInnerRoomBounds.bounds.Contains(g.transform.position)) ||
                                  g.GetComponentInParent<VehicleController>() != null;
                    if (!inShip && !includeOutside) continue;

                    // Gift boxes are never consumed, even with -a.
                    if (PluginConfig.Norm(g.itemProperties.name).Contains("giftbox"))
                        continue;
                    string disp = null;
                    ScanNodeProperties sn = g.GetComponentInChildren<ScanNodeProperties>();
                    if (sn != null) disp = sn.headerText;

                    // The blacklist flag is still computed under -a, so those items stay out of
                    // the random pool.
                    bool bad = Plugin.Cfg.IsBlacklisted(ItemIds.For(g, disp));
                    if (!ignoreBlacklist && bad) continue;

                    list.Add(new Cand
                    {
                        Obj = g,
                        Value = g.scrapValue,
                        Name = g.itemProperties.itemName,
                        Pos = g.transform.position,
                        ItemIndex = sor.allItemsList.itemsList.IndexOf(g.itemProperties),
                        Blacklisted = bad,
                    });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Merge: skipped an item: " + e.Message);
                }
            }

            foreach (LedgerEntry e in Ledger.Entries)
            {
                // Tools, non-scrap and worthless entries are never merged.
                if (e.Tool || !e.IsScrap || e.Value <= 0) continue;
                if (!ignoreBlacklist && Plugin.Cfg.IsBlacklisted(ItemIds.For(e))) continue;
                list.Add(new Cand
                {
                    Entry = e,
                    Value = e.Value,
                    Name = e.Name,
                    Pos = e.Position,
                    ItemIndex = e.ItemIndex,
                    Blacklisted = Plugin.Cfg.IsBlacklisted(ItemIds.For(e)),
                });
            }

            // A deposited entry is only valid with a catalogue index. Without one it could not be
            // indexed at the pool check or re-spawned. World items with -1 stay and are only kept
            // out of the pool.
            list.RemoveAll(c => c.Obj == null &&
                                (c.ItemIndex < 0 || c.ItemIndex >= sor.allItemsList.itemsList.Count));
            return list;
        }
    }

    // ----- patches -----

    // Intercept the terminal's command parsing. Input that Commands claims is answered here;
    // everything else runs the original code.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalParsePatch
    {
        [HarmonyPrefix]
        static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string screen = __instance.screenText.text;
                int n = __instance.textAdded;
                // textAdded counts the characters the player typed. An out-of-range value would
                // make Substring throw, so vanilla handles it instead.
                if (string.IsNullOrEmpty(screen) || n <= 0 || n > screen.Length)
                    return true;

                string typed = screen.Substring(screen.Length - n).Trim();
                // Matching is case-insensitive, but the original text is passed on so arguments
                // keep their case.
                string cmd = typed.ToLowerInvariant();
                if (!Commands.IsOurs(cmd))
                    return true;

                string shown = Commands.Run(cmd, typed);
                // Only the first line of the reply is logged.
                Plugin.Log.LogInfo("Terminal \"" + cmd + "\" -> " + shown.Split('\n')[0]);

                var node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = shown + "\n";
                node.clearPreviousText = true;
                __result = node;
                // Returning false skips the original ParsePlayerSentence, and the game uses
                // __result instead.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Terminal patch error (falling back to vanilla): " + e);
                return true;
            }
        }
    }

    // The deposit total line shown on the terminal's top-right text.
    internal static class DepositLine
    {
        // Stopwatch, not DateTime.UtcNow: the Rainbow hue must not jump.
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static int cachedTotal = -1;
        private static string cachedLine = "";
        private static string cachedColor = "";

        public static string Build(int total)
        {
            return Build(total, clock.Elapsed.TotalSeconds);
        }

        public static string Build(int total, double seconds)
        {
            string hex = Plugin.Cfg.DepositHex;
            // Rainbow output depends on elapsed time, so it is rebuilt on every call and never
            // cached.
            if (hex == "Rainbow")
                return "\n" + Rainbow.Colorize("$" + total, Plugin.Cfg.RainbowSpeedValue, seconds);

            // Not animated: the string only changes when the number or the colour does.
            if (total != cachedTotal || hex != cachedColor)
            {
                cachedTotal = total;
                cachedColor = hex;
                cachedLine = "\n<color=" + hex + ">$" + total;
            }
            return cachedLine;
        }
    }

    // Append the live deposit total to the terminal's top-right text every frame the terminal
    // is in use and there is a deposit.
    [HarmonyPatch(typeof(Terminal), "Update")]
    internal static class TerminalDisplayPatch
    {
        [HarmonyPostfix]
        static void Postfix(Terminal __instance)
        {
            int total = Ledger.TotalValue;
            // Nothing is appended while nothing is deposited.
            if (!__instance.terminalInUse || total <= 0 || __instance.topRightText == null)
                return;
            __instance.topRightText.text += DepositLine.Build(total);
        }
    }

    // Before the game saves, put the deposited items back on the ship so they are saved normally.
    // If any could not be restored, the save is skipped.
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
    internal static class SaveGamePatch
    {
        private static bool saving;

        [HarmonyPrefix]
        static bool Prefix()
        {
            // The flag is reset first, so a save that ends up skipped cannot let the postfix run
            // AfterSave.
            saving = false;
            return saving = Allow();
        }

        [HarmonyPostfix]
        static void Postfix()
        {
            // Harmony runs postfixes even when the prefix skipped the original, so this flag is
            // what tells a real save apart.
            if (!saving) return;
            saving = false;
            AutoDeposit.AfterSave("after save");
        }

        static bool Allow()
        {
            try
            {
                // The count is reset on each attempt, so a successful save clears the unsaved
                // count from an earlier attempt.
                Ledger.UnsavedCount = 0;
                try { Ledger.DropStoredScrapIfWiped("before save"); }
                catch (Exception ex) { Plugin.Log.LogError("Wipe check failed: " + ex.Message); }

                if (Ledger.Count == 0)
                    return true;

                RestoreReport report = Ledger.RestoreAll("before save");
                Plugin.Log.LogWarning("Save: " + report.Restored + " deposited items restored and left on the ship; " + report.Failed + " failed.");
                // Whatever is still in the ledger after RestoreAll failed to come back.
                Ledger.UnsavedCount = Ledger.Count;
                if (Ledger.UnsavedCount > 0)
                {
                    Ledger.Warn(Ledger.UnsavedCount + " deposited items could not be restored, so this save was SKIPPED to protect your previous save file.");
                    // Returning false stops this save from overwriting the previous file without
                    // the missing items.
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

    // When the ship is readied to land, run the merge if Merge Always is on.
    [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
    internal static class AutoMergePatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                if (!Plugin.Cfg.MergeAlways.Value) return;
                if (!HostCheck.IsHost || HqolCheck.IsLoaded) return;
                // This runs without -a and without -o, and it actually merges.
                string msg = Merger.Run(false, false, false, MergeRandom.Config);
                Plugin.Log.LogInfo("Merge Always: " + msg.Replace("\n", " "));
                // An empty ship is not announced, so the chat stays quiet on days with nothing to
                // merge.
                if (!ChatOut.Broadcasting && !msg.StartsWith("Nothing to merge"))
                    ChatOut.Say("[LocalDeposit] " + msg);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Merge Always failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
    internal static class AutoUndepositToolsPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                if (!HostCheck.IsHost || HqolCheck.IsLoaded) return;
                try { Ledger.DropStoredScrapIfWiped("end of day"); }
                catch (Exception ex) { Plugin.Log.LogError("Wipe check failed: " + ex.Message); }
                // Tools are not restored while another ledger operation or batch is running.
                if (Ledger.ToolCount == 0 || Ledger.Busy || Ledger.BatchActive) return;

                RestoreReport report = Ledger.RestoreTools("end of day");
                Plugin.Log.LogInfo("Auto undeposit tools: restored " + report.Restored + ", failed " + report.Failed + ".");
                if (report.Restored > 0)
                    ChatOut.Notify(report.Restored + " tools put back on the ship.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Auto undeposit tools failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    internal static class DisconnectPatch
    {
        [HarmonyPrefix]
        static void Prefix(GameNetworkManager __instance)
        {
            // Only the first Disconnect restores deposits; re-entrant calls while disconnecting
            // are ignored.
            if (__instance.isDisconnecting) return;

            // LeavingGame is set before restoring, so the ledger work below already sees the
            // session as ending.
            AutoDeposit.LeavingGame = true;
            Ledger.RestoreAll("leaving game");
        }
    }

    [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    internal static class WipeScrapPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                if (HostCheck.IsHost && !HqolCheck.IsLoaded)
                    Ledger.DropStoredScrapIfWiped("ship wiped");
            }
            catch (Exception e) { Plugin.Log.LogError("Wipe handling failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    internal static class ResetShipPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            Ledger.Clear("ship reset (fired / new run)", confirmedEnd: false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class SessionStartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // The crashed-session check runs before Clear, while any leftover state still exists.
            Ledger.CheckForCrashedSession();
            Ledger.Clear("new session", confirmedEnd: true);
            AutoDeposit.LeavingGame = false;
            Diagnostics.CheckGameVersion();
            if (Plugin.Cfg.LogItemIdentifiers.Value) ItemIdLogger.Log();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    internal static class SessionEndPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            Ledger.Clear("session ended", confirmedEnd: true);
        }
    }

    // One log line per item, so identifiers can be copied into the config.
    internal static class ItemIdLogger
    {
        public static void Log()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null) return;
            Plugin.Log.LogInfo("---- LocalDeposit item identifiers (asset name | display name | isScrap) ----");
            foreach (Item it in sor.allItemsList.itemsList)
            {
                if (it == null) continue;
                Plugin.Log.LogInfo(it.name + " | " + it.itemName + " | " + it.isScrap);
            }
        }
    }

    // A command waiting for /c (confirm) or /d (deny) in the terminal, with its arguments.
    // It expires after a minute.
    internal static class Pending
    {
        private const double LifetimeSeconds = 60.0;

        private static string command;
        private static string[] args;
        private static DateTime expires = DateTime.MinValue;

        public const string Prompt = "confirm or deny type /c or /d in terminal\n";

        /// <summary>
        /// A command counts only while it is set and its minute has not run out. After that, /c
        /// does nothing.
        /// </summary>
        public static bool Active { get { return command != null && DateTime.UtcNow < expires; } }
        public static string Command { get { return command; } }
        public static string[] Args { get { return args; } }

        public static void Set(string cmd, string[] a)
        {
            command = cmd;
            // Args is never null after Set, even when called with null.
            args = a ?? new string[0];
            expires = DateTime.UtcNow.AddSeconds(LifetimeSeconds);
        }

        public static void Clear()
        {
            command = null;
            args = null;
            expires = DateTime.MinValue;
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.deposit.lethalcompany";
        public const string Name = "LocalDeposit";
        public const string Version = "4.1.4";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static PluginConfig Cfg;
        internal static ToolConfig ToolCfg;

        private static List<Type> LoadableTypes(Assembly asm)
        {
            // If some types fail to load, the ones that did load are kept, so their patches still
            // apply.
            try { return new List<Type>(asm.GetTypes()); }
            catch (ReflectionTypeLoadException ex)
            {
                List<Type> types = new List<Type>();
                foreach (Type candidate in ex.Types)
                    if (candidate != null) types.Add(candidate);
                Log.LogWarning("Some LocalDeposit types could not load (" + types.Count + " ok). First problem: " + (ex.LoaderExceptions != null && ex.LoaderExceptions.Length > 0 ? ex.LoaderExceptions[0].Message : ex.Message));
                return types;
            }
        }

        private static ConfigFile OpenConfig()
        {
            string path = Paths.ConfigPath;
            string newFile = Path.Combine(path, "LorlaRo.LocalDeposit.cfg");

            // One-time migration from the old config file name.
            try
            {
                string oldFile = Path.Combine(path, Guid + ".cfg");
                // The old file is copied, not moved, and only when the new file is missing.
                if (!File.Exists(newFile) && File.Exists(oldFile)) File.Copy(oldFile, newFile);
            }
            catch { }

            return new ConfigFile(newFile, saveOnInit: true);
        }

        private static ToolConfig OpenToolConfig() { return new ToolConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "LorlaRo.LocalDeposit.ToolDeposit.cfg"), saveOnInit: true)); }

        void Start()
        {
            Diagnostics.SelfTest();
            if (HqolCheck.IsLoaded)
                Log.LogWarning("HQoL detected: LocalDeposit commands are disabled. HQoL is more important and takes precedence.");
        }

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = new PluginConfig(OpenConfig());
            // If the tool config fails, ToolCfg stays null and loading continues.
            try { ToolCfg = OpenToolConfig(); } catch (System.Exception e) { Log.LogError("Tool config failed: " + e.Message); }
            Harmony h = new Harmony(Guid);
            foreach (Type t in LoadableTypes(typeof(Plugin).Assembly))
            {
                // Each patch class is patched on its own, so one failure does not stop the others.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                    continue;
                try { h.CreateClassProcessor(t).Patch(); Log.LogInfo("Patched " + t.Name); }
                catch (Exception e) { Log.LogError("Patch " + t.Name + " FAILED: " + e.Message); }
            }
            Log.LogInfo(Name + " " + Version + " loaded. Host-side only; clients need nothing installed.");
        }
    }
}
