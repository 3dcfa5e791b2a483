/*
 * Combines eligible scrap on the ship into one item whose value is the sum of the pieces taken.
 * Handle parses the typed options and refuses while Merge Mode is off. Run is the shared entry,
 * also used by the automatic merge, and turns any unexpected exception into an error message.
 * RunInner takes the Ledger lock and gathers candidates from loose objects and deposited Ledger
 * entries. It then picks or spawns the target, removes the other pieces, sets and syncs the new
 * value, and consumes the deposited entries, releasing the lock in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit
{
    // /merge combines every pile of scrap on the ship into ONE item worth the total.
    internal static class Merger
    {
        public const string Help =
            "MERGE (host only)\n" +
            "  /merge        combine all ship scrap (and deposited scrap) into one item worth the total\n" +
            "  /merge -o     also include loose scrap lying outside the ship (alias --outside)\n" +
            "  /merge -a     also merge blacklisted items (alias --all)\n" +
            "Set [Merge] Merge Mode in the config: False, Random, or an item name.\n";

        // Parse and run. Host-only, like the game's own chat commands.
        public static string Handle(string[] args)
        {
            bool all = false;
            bool outside = false;
            foreach (string raw in args)
            {
                // Options are matched exactly and case-sensitively. Help returns at once, and the
                // first unknown option stops parsing with an error followed by the help text.
                switch (raw)
                {
                    case "-a": case "--all": all = true; break;
                    case "-o": case "--outside": outside = true; break;
                    case "-h": case "--help": case "help": return Help;
                    default: return "ERROR: Unknown option '" + raw + "'.\n\n" + Help;
                }
            }
            // This is checked after parsing, so help still works while merging is off.
            if (!Plugin.Cfg.MergeEnabled)
                return "Merge Mode is off, so /merge does nothing.\n" +
                       "Set [Merge] Merge Mode to Random or an item name in the config.\n";
            return Run(all, outside);
        }

        // Everything but the typed command, so the automatic merge can call it too.
        public static string Run(bool ignoreBlacklist, bool includeOutside)
        {
            try { return RunInner(ignoreBlacklist, includeOutside); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Merge failed: " + e);
                return "ERROR: Merge failed unexpectedly; see the BepInEx log. Items that were not yet removed are untouched.\n";
            }
        }
        static string RunInner(bool ignoreBlacklist, bool includeOutside)
        {
            // These checks run before the lock is taken, so their early returns need no Unlock. A
            // sale in progress or a held Ledger lock rejects the merge instead of waiting.
            if (!HostCheck.IsHost) return "ERROR: Only the lobby host can merge.\n";
            if (Seller.Active) return "ERROR: A sale is in progress. Try again when it has finished.\n";
            var sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null) return "ERROR: The ship is not loaded.\n";
            if (!Ledger.TryLock()) return "ERROR: A deposit/restore is already in progress. Try again in a moment.\n";
            try
            {
                var cands = Gather(sor, ignoreBlacklist, includeOutside);
                if (cands.Count < 2)
                    return "Nothing to merge: need at least 2 scrap items" +
                           (ignoreBlacklist ? "" : " (blacklist applied; -a ignores it)") + ".\n";

                // Pick the merged item. Random keeps one original loose piece; a typed
                // name, or a deposited pick, spawns a fresh object.
                Cand keep = null;
                GrabbableObject merged = null;
                int keepBase = 0; // value of the kept piece
                string name = Plugin.Cfg.MergeItemName; // null = Random
                // A configured name that FindItemIndex cannot resolve falls back to Random, with a
                // logged warning.
                int namedIdx = name != null ? FindItemIndex(name, sor) : -1;
                if (name != null && namedIdx < 0)
                    Plugin.Log.LogWarning("Merge Mode item '" + name + "' not found; using Random.");
                if (namedIdx >= 0)
                {
                    // A named item is spawned fresh at the first candidate's position, so no
                    // candidate is kept. Every candidate can feed it, and its final value is set
                    // later from the removed pieces alone.
                    merged = Ledger.SpawnNew(namedIdx, 1, cands[0].Pos);
                }
                else
                {
                    // Random picks one candidate uniformly. A loose pick stays where it is, and
                    // its value becomes the base. A deposited pick has no object, so a fresh one
                    // of its item is spawned at its saved position, and the entry itself is
                    // consumed in the loop below like any other.
                    var pick = cands[rng.Next(cands.Count)];
                    if (pick.Obj != null) { keep = pick; keepBase = pick.Value; }
                    else merged = Ledger.SpawnNew(pick.ItemIndex, 1, pick.Pos);
                }
                GrabbableObject target = keep != null ? keep.Obj : merged;

                // Remove the rest. Only items that are really removed feed the new one;
                // everything else stays exactly where it is.
                long gained = 0; int removedCount = 0, failed = 0, fromLedger = 0;
                var consume = new List<LedgerEntry>();
                // Loose pieces are removed immediately, and their value counts only if removal
                // succeeds. Deposited entries are only collected here and are consumed after the
                // new value is set, so an exception before that point leaves them in the Ledger.
                foreach (var c in cands)
                {
                    if (c == keep) continue;
                    if (c.Obj != null)
                    {
                        try { Ledger.RemoveFromWorld(c.Obj); gained += c.Value; removedCount++; }
                        catch (Exception e) { failed++; Plugin.Log.LogError("Merge: could not remove " + c.Name + ": " + e.Message); }
                    }
                    else
                    {
                        consume.Add(c.Entry); gained += c.Value; removedCount++; fromLedger++;
                    }
                }
                // If a fresh target was spawned but nothing could feed it, it is removed again so
                // the ship stays as it was. With a kept piece this branch is skipped.
                if (merged != null && removedCount == 0)
                {
                    try { Ledger.RemoveFromWorld(merged); } catch { }
                    return "ERROR: Nothing could be merged (no item could be removed). Nothing changed.\n";
                }

                // The new value is the kept value plus everything removed, capped at 1073741823.
                // For example, a kept $40 piece plus removed $25 and $35 pieces gives $100.
                int newValue = (int)Math.Min(keepBase + gained, 1073741823L);
                target.SetScrapValue(newValue);
                Ledger.ConsumeEntries(consume);
                Ledger.SyncValues(new List<NetworkObjectReference> { target.NetworkObject }, new List<int> { newValue });

                var sb = new StringBuilder("MERGED\n");
                // The count includes the kept piece, so three removed pieces plus a kept one
                // report "4 items".
                sb.Append((removedCount + (keep != null ? 1 : 0))).Append(" items");
                if (fromLedger > 0) sb.Append(" (").Append(fromLedger).Append(" were deposited)");
                sb.Append(" into 1 ").Append(target.itemProperties.itemName)
                  .Append(" worth $").Append(newValue).Append(".\n");
                if (failed > 0)
                    sb.Append("WARNING: ").Append(failed)
                      .Append(" item(s) could not be removed; they were left as they are and not added.\n");
                Plugin.Log.LogInfo("Merge: " + removedCount + " sources into " + target.itemProperties.itemName
                    + " ($" + newValue + "), failed " + failed + ".");
                return sb.ToString();
            }
            finally
            {
                Ledger.Unlock();
            }
        }

        /// <summary>
        /// One merge candidate is either a loose object in Obj or a deposited Ledger entry in
        /// Entry. ItemIndex is the item's position in allItemsList, used to spawn a fresh object
        /// when a deposited candidate becomes the target; for a loose object IndexOf leaves it at
        /// -1 when the item is not in the list.
        /// </summary>
        sealed class Cand
        {
            public GrabbableObject Obj;   // loose scrap; null when Entry is used
            public LedgerEntry Entry;     // deposited scrap
            public int Value;
            public string Name;
            public Vector3 Pos;
            public int ItemIndex = -1;
        }

        // Scrap eligible for a merge: loose items (inside the ship only, unless
        // includeOutside) plus the currently deposited ones.
        static List<Cand> Gather(StartOfRound sor, bool ignoreBlacklist, bool includeOutside)
        {
            var list = new List<Cand>();
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            // Each object is checked inside its own try, so one that throws is logged and skipped
            // without ending the scan.
            foreach (var g in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                try
                {
                    if (g == null || g.itemProperties == null) continue;
                    if (!g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                    if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                    // Skips anything a player or enemy is holding or carrying, as well as
                    // deactivated objects and items still on the deposit desk counter.
                    if (g.isHeld || g.isPocketed || g.isHeldByEnemy || g.heldByPlayerOnServer) continue;
                    if (g.deactivated) continue;
                    // Still on the desk counter: leave it alone.
                    if (desk != null && desk.itemsOnCounter.Contains(g)) continue;
                    // Without shipInnerRoomBounds nothing counts as inside, so only -o brings
                    // loose scrap in.
                    bool inside = (sor.shipInnerRoomBounds != null) && sor.shipInnerRoomBounds.bounds.Contains(g.transform.position);
                    if (!inside && !includeOutside) continue;
                    // Never pull gift boxes into a merge.
                    if (PluginConfig.Norm(g.itemProperties.name).Contains("giftbox")) continue;
                    string scan = null;
                    var node = g.GetComponentInChildren<ScanNodeProperties>();
                    if (node != null) scan = node.headerText;
                    // The scan node's header text, when present, is one more identifier the
                    // blacklist can match.
                    if (!ignoreBlacklist && Plugin.Cfg.IsBlacklisted(ItemIds.For(g, scan))) continue;
                    list.Add(new Cand
                    {
                        Obj = g,
                        Value = g.scrapValue,
                        Name = g.itemProperties.itemName,
                        Pos = g.transform.position,
                        ItemIndex = sor.allItemsList.itemsList.IndexOf(g.itemProperties)
                    });
                }
                catch (Exception e) { Plugin.Log.LogWarning("Merge: skipped an item: " + e.Message); }
            }
            foreach (var e in Ledger.Entries)
            {
                if (!e.IsScrap || e.Value <= 0) continue;
                // A deposited gift box is never merged either.
                if (PluginConfig.Norm(e.AssetName).Contains("giftbox")) continue;
                if (!ignoreBlacklist && Plugin.Cfg.IsBlacklisted(ItemIds.For(e))) continue;
                list.Add(new Cand
                {
                    Entry = e,
                    Value = e.Value,
                    Name = e.Name,
                    Pos = e.Position,
                    ItemIndex = e.ItemIndex
                });
            }
            // Deposited candidates with no valid item index are dropped, because no fresh object
            // could be spawned for them if picked. Loose objects stay whatever their index.
            list.RemoveAll(c => c.Obj == null && (c.ItemIndex < 0 || c.ItemIndex >= sor.allItemsList.itemsList.Count));
            return list;
        }

        // Merge Mode item name lookup: full match first, then substring.
        static int FindItemIndex(string name, StartOfRound sor)
        {
            // Returns the index of the first scrap item with a spawn prefab whose asset, display
            // or prefab name equals the normalized name. Failing that, it returns the first whose
            // names contain it, if it has at least three characters, and otherwise -1. For example
            // "Zed dog" becomes "zeddog", and an exact match wins over an earlier partial one.
            string want = PluginConfig.Norm(name);
            if (want.Length == 0) return -1;
            int partial = -1;
            for (int i = 0; i < sor.allItemsList.itemsList.Count; i++)
            {
                var it = sor.allItemsList.itemsList[i];
                if (it == null || !it.isScrap || it.spawnPrefab == null) continue;
                string a = PluginConfig.Norm(it.name), b = PluginConfig.Norm(it.itemName), c = PluginConfig.Norm(it.spawnPrefab.name);
                if (a == want || b == want || c == want) return i;
                if (partial < 0 && want.Length >= 3 && (a.Contains(want) || b.Contains(want) || c.Contains(want))) partial = i;
            }
            return partial;
        }

        /// <summary>
        /// One generator is shared by all merges in the process.
        /// </summary>
        static readonly System.Random rng = new System.Random();
    }
}
