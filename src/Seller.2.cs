using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalDeposit;

// Host-only: "/sell ..." takes items off the ship (deposited or not) and puts them on the
// company buy desk, then wakes the desk so the company takes them.
internal static class Seller
{
    private static bool active;                 // a sale is in progress
    internal static bool Active => active;
    private static FieldInfo sellingAnimField;  // vanilla flag for the company pickup animation
    /// <summary>
    /// Looked up by name on first use and cached in this field; later placements reuse it.
    /// </summary>
    private static MethodInfo placeRpc;         // non-public PlaceObjectServerRpc

    /// <summary>
    /// Reads the desk's non-public selling flag. Any failure counts as not selling, so a missing
    /// field never blocks a sale.
    /// </summary>
    private static bool IsSellingAnimation(DepositItemsDesk desk)
    {
        try
        {
            if (sellingAnimField == null)
            {
                sellingAnimField = AccessTools.Field(typeof(DepositItemsDesk), "inSellingItemsAnimation");
            }
            return sellingAnimField != null && (bool)sellingAnimField.GetValue(desk);
        }
        catch
        {
            return false; // field missing in another game version; don't block on it
        }
    }

    public const string Help =
"SELL (host only, at the Company)\n" +
"  /sell quota        sell just enough scrap to fulfil the remaining quota\n" +
"  /sell all          sell all scrap\n" +
"  /sell <amount>     sell scrap worth at least <amount> (1500, 2k, 1k+500)\n" +
"  /sell item <name>  sell every item whose name contains <name>\n" +
"  add -a or --all to ignore the sell blacklist\n" +
"  /sell bl | pr                 show the blacklist / priority list\n" +
"  /sell bl + [name] | bl - [name]   add/remove (no name = item in your hands)\n" +
"  /sell pr + [name] | pr - [name]   same for the priority list\n" +
"Deposited scrap is included: chosen deposited items are undeposited, then sold.\n" +
"Amounts are what you RECEIVE (after the Company's buying rate). Overtime is not calculated.\n";

    /// <summary>
    /// Flags "-a" and "--all" may appear anywhere and are removed before the mode word is read.
    /// List commands are handled before the in-progress check, so lists can be edited during a
    /// sale.
    /// </summary>
    public static string Handle(string[] args)
    {
        bool ignoreBlacklist = false;
        var words = new List<string>();
        foreach (var w in args)
        {
            if (w == "-a" || w == "--all") ignoreBlacklist = true;
            else words.Add(w);
        }

        if (words.Count == 0 || words[0] == "help" || words[0] == "-h" || words[0] == "--help")
        {
            return Help;
        }
        string listKind = words[0] == "bl" || words[0] == "blacklist" ? "bl"
            : words[0] == "pr" || words[0] == "priority" ? "pr" : null;
        if (listKind != null)
        {
            return ManageList(listKind, words);
        }
        if (active)
        {
            return "ERROR: A sale is already in progress.\n";
        }

        var desk = Object.FindObjectOfType<DepositItemsDesk>();
        if (desk == null)
        {
            return "ERROR: No Company sell desk found. You can only sell while at the Company.\n";
        }
        // A sale only starts on an idle desk, so the company pickup never takes items left over
        // from another sale.
        if (desk.itemsOnCounter.Count > 0 || desk.doorOpen || desk.inGrabbingObjectsAnimation
            || IsSellingAnimation(desk))
        {
            return "ERROR: The Company desk is busy (items on it or the door is open). Wait for it to finish, then try again.\n";
        }
        var sor = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        if (sor == null || tod == null) return "ERROR: The game is not ready.\n";

        float rate = sor.companyBuyingRate;
        string mode = words[0];
        string itemFilter = null;
        int target = 0;
        if (mode == "quota")
        {
            // The remaining quota. Zero or less means nothing is owed.
            target = tod.profitQuota - tod.quotaFulfilled;
            if (target <= 0)
            {
                return "The quota is already fulfilled. Use /sell all or /sell <amount> to sell more.\n";
            }
        }
        else if (mode == "all")
        {
            target = 0; // everything eligible, no minimum
        }
        else if (mode == "item")
        {
            if (words.Count < 2) return "ERROR: /sell item needs a name, e.g. /sell item clock\n";
            // The name words are joined with no spaces and normalized, so "/sell item gold bar"
            // matches the same way as "goldbar".
            itemFilter = PluginConfig.Norm(string.Join("", words.GetRange(1, words.Count - 1).ToArray()));
        }
        else if (!SellPlanner.TryParseAmount(string.Join("", words.ToArray()), out target))
        {
            return "ERROR: '" + string.Join(" ", words.ToArray()) + "' is not a valid amount.\n\n" + Help;
        }

        var candidates = Gather(desk, sor, ignoreBlacklist, itemFilter);
        if (candidates.Count == 0)
        {
            return "Nothing to sell: no matching scrap" + (ignoreBlacklist ? "" : " (blacklist applied; use -a to ignore it)") + ".\n";
        }

        // Choose which to sell and whether one must split so the credits land as close to the
        // request as possible without going under (it can still go slightly OVER).
        var chosen = new List<SellCandidate>();
        SellCandidate split = null;
        int keep = 0;
        if (target > 0)
        {
            // Converts credits into the raw scrap value needed. With rate 0.5 and a target of 301,
            // this is 602, since 601 * 0.5 = 300.5 truncates to 300. int.MaxValue means the target
            // cannot be reached.
            int minRaw = SellPlanner.MinRawFor(target, rate);
            var values = new List<int>();
            var priority = new List<bool>();
            foreach (var c in candidates)
            {
                values.Add(c.Value);
                priority.Add(c.Priority);
            }
            var pick = minRaw == int.MaxValue ? null : SellPlanner.Pick(values, minRaw, priority);
            if (pick == null)
            {
                long raw = 0; foreach (var c in candidates) raw += c.Value;
                // The raw sum is capped at half of int.MaxValue before the cast, so rate * raw
                // cannot overflow int.
                return "Not enough scrap: you can sell about $" + SellPlanner.CreditsFor((int)Math.Min(raw, int.MaxValue / 2), rate)
                    + " but need $" + target + ". Nothing was sold.\n";
            }
            foreach (int idx in pick) chosen.Add(candidates[idx]);

            // Merge: split only the LOWEST-value item needed, keeping the rest whole.
            if (Plugin.Cfg.MergeEnabled)
            {
                var pv = new List<int>();
                var pp = new List<bool>();
                var orig = new List<int>();
                // orig is the identity index list, so TrySplit's splitIndex is a position in
                // chosen.
                for (int i = 0; i < chosen.Count; i++) { pv.Add(chosen[i].Value); pp.Add(chosen[i].Priority); orig.Add(i); }
                if (SellPlanner.TrySplit(pv, pp, orig, minRaw, out int si, out int kp))
                {
                    var c = chosen[si];
                    // A ledger entry with no known item index gets -1 and is sold whole, so the
                    // overshoot stays.
                    if (c.ItemIndex >= 0) // only vanilla items can be split
                    {
                        split = c;
                        keep = kp;
                    }
                }
            }
        }
        else
        {
            chosen.AddRange(candidates); // sell all: everything eligible, no minimum
        }

        long kept = 0;
        int undepCount = 0;
        foreach (var c in chosen)
        {
            kept += c.Value;
            // The split item is not counted as undeposited, because it stays in the ledger with
            // its kept value.
            if (c.Entry != null && c != split) undepCount++;
        }
        // Example: chosen items worth 300 + 120 with a target of 380 give keep 40, so kept = 380.
        kept -= keep; // the part of a split item that stays behind
        int keptCredits = SellPlanner.CreditsFor((int)kept, rate);
        var summary = new StringBuilder("SELLING\n");
        summary.Append(chosen.Count).Append(chosen.Count == 1 ? " item" : " items");
        if (undepCount > 0) summary.Append(" (").Append(undepCount).Append(" undeposited first)");
        if (split != null)
        {
            summary.Append(" (sells $").Append(SellPlanner.CreditsFor(split.Value - keep, rate))
                .Append(" of a ").Append(split.Name).Append(" worth ").Append(split.Value)
                .Append("; the other ").Append(keep).Append(" stays)");
        }
        summary.Append(" worth $").Append(keptCredits).Append(" at ")
            .Append((int)Math.Round(rate * 100f)).Append("% rate.\n");
        if (target > 0)
        {
            summary.Append("Requested: $").Append(target)
                .Append(keptCredits == target ? " (exact)" : " (smallest overshoot possible)")
                .Append(".\n");
        }
        summary.Append("Placing on the desk now; the Company will take it in a moment.\n");

        // The sale runs over several frames. The summary is returned now, before any item is
        // placed.
        CoroutineRunner.Run(RunSale(desk, chosen, split, keep));
        return summary.ToString();
    }

    // /sell bl | pr [+/-] [name]; with no name, adds/removes the item in your hands.
    private static string ManageList(string kind, List<string> words)
    {
        var entry = kind == "bl" ? Plugin.Cfg.SellBlacklist : Plugin.Cfg.SellPriority;
        string label = kind == "bl" ? "Sell blacklist" : "Sell priority list";
        if (words.Count == 1) return label + ": " + (string.IsNullOrWhiteSpace(entry.Value) ? "(empty)" : entry.Value) + "\n";
        string op = words[1];
        bool add = op == "+" || op == "add" || op == "a";
        bool remove = op == "-" || op == "remove" || op == "rm" || op == "r";
        if (!add && !remove)
        {
            return "ERROR: Use /sell " + kind + " to show, or /sell " + kind + " + / - [name].\n";
        }
        // A name given in words keeps its spaces, unlike the item filter.
        string name = words.Count > 2 ? string.Join(" ", words.GetRange(2, words.Count - 2).ToArray()) : HeldItemName();
        if (string.IsNullOrWhiteSpace(name))
        {
            return "ERROR: Give an item name, or hold the item in your hands.\n";
        }
        if (add)
        {
            if (!PluginConfig.Add(entry, name)) return "'" + name + "' is already in the " + label.ToLowerInvariant() + ".\n";
            return "Added '" + name + "' to the " + label.ToLowerInvariant() + ".\n";
        }
        if (!PluginConfig.Remove(entry, name))
        {
            return "'" + name + "' is not in the " + label.ToLowerInvariant() + " (use the exact entry name).\n";
        }
        return "Removed '" + name + "' from the " + label.ToLowerInvariant() + ".\n";
    }

    private static string HeldItemName()
    {
        try
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            var held = player != null ? player.currentlyHeldObjectServer : null;
            return held != null ? ItemIds.CleanObjectName(held.name) : null;
        }
        catch
        {
            return null;
        }
    }

    // Everything sellable: scrap not already on the desk, inside the ship, not held, with a
    // known item, and (unless ignored) not blacklisted. Deposited items come from the ledger.
    private static List<SellCandidate> Gather(
        DepositItemsDesk desk,
        StartOfRound sor,
        bool ignoreBlacklist,
        string itemFilter)
    {
        var result = new List<SellCandidate>();
        foreach (var go in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            try
            {
                // Only scrap with a positive value is sold. Zero-value items would only add work
                // to the planner.
                if (go == null || go.itemProperties == null || !go.itemProperties.isScrap || go.scrapValue <= 0)
                {
                    continue;
                }
                if (go.NetworkObject == null || !go.NetworkObject.IsSpawned)
                {
                    continue;
                }
                if (go.isHeld || go.isPocketed || go.isHeldByEnemy || go.heldByPlayerOnServer || go.deactivated)
                {
                    continue;
                }
                // Without ship bounds nothing on the floor qualifies. Ledger entries are still
                // added below.
                if (sor.shipInnerRoomBounds == null || !sor.shipInnerRoomBounds.bounds.Contains(go.transform.position))
                {
                    continue;
                }
                // Items already on the desk are skipped so they are not placed again.
                if (desk.itemsOnCounter.Contains(go))
                {
                    continue;
                }
                string scanName = null;
                var scan = go.GetComponentInChildren<ScanNodeProperties>();
                if (scan != null) scanName = scan.headerText;
                var ids = ItemIds.For(go, scanName);
                if (!Allowed(ids, ignoreBlacklist, itemFilter))
                {
                    continue;
                }
                result.Add(new SellCandidate
                {
                    Obj = go,
                    Value = go.scrapValue,
                    Name = go.itemProperties.itemName,
                    Priority = Plugin.Cfg.IsSellPriority(ids),
                    ItemIndex = sor.allItemsList.itemsList.IndexOf(go.itemProperties),
                    Pos = go.transform.position,
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sell: skipped an item: " + e.Message);
            }
        }
        foreach (var e in Ledger.Entries)
        {
            if (!e.IsScrap || e.Value <= 0) continue;
            var ids = ItemIds.For(e);
            if (!Allowed(ids, ignoreBlacklist, itemFilter)) continue;
            result.Add(new SellCandidate
            {
                Entry = e,
                Value = e.Value,
                Name = e.Name,
                Priority = Plugin.Cfg.IsSellPriority(ids),
                ItemIndex = e.ItemIndex,
                Pos = e.Position,
            });
        }
        return result;
    }

    // Blacklist (bypassable with -a) and the optional /sell item name filter.
    private static bool Allowed(string[] ids, bool ignoreBlacklist, string itemFilter)
    {
        if (!ignoreBlacklist && Plugin.Cfg.IsSellBlacklisted(ids))
        {
            return false;
        }
        if (itemFilter != null)
        {
            bool match = false;
            foreach (var id in ids)
            {
                if (PluginConfig.Norm(id).Contains(itemFilter)) { match = true; break; }
            }
            if (!match) return false;
        }
        return true;
    }

    /// <summary>
    /// The active flag is set for the whole coroutine and cleared in finally, so a second /sell is
    /// refused until this one ends, even if it throws.
    /// </summary>
    private static IEnumerator RunSale(
        DepositItemsDesk desk,
        List<SellCandidate> chosen,
        SellCandidate split,
        int keep)
    {
        active = true;
        try
        {
            var items = new List<GrabbableObject>();       // ship items to put on the desk
            var undep = new List<LedgerEntry>();           // deposited items to undeposit
            foreach (var c in chosen)
            {
                // The split item itself is never placed. Only the new piece spawned from it is
                // sold.
                if (c == split) continue;
                if (c.Obj != null) items.Add(c.Obj);
                else if (c.Entry != null) undep.Add(c.Entry);
            }

            // Split the last item: keep part of its scrap value and sell the other part.
            bool splitMade = false;
            bool splitFailed = false;
            if (split != null)
            {
                try
                {
                    // The sold piece is a new object worth portion. The original keeps keep, so
                    // together they still equal split.Value.
                    int portion = split.Value - keep;
                    var piece = Ledger.SpawnNew(split.ItemIndex, portion, split.Pos);
                    // every scrapValue change goes to the clients too
                    var refs = new List<NetworkObjectReference> { piece.NetworkObject };
                    var vals = new List<int> { portion };
                    if (split.Obj != null)
                    {
                        split.Obj.SetScrapValue(keep);
                        refs.Add((NetworkObjectReference)split.Obj.NetworkObject);
                        vals.Add(keep);
                    }
                    else
                    {
                        split.Entry.Value = keep;
                        // A deposited item keeps its value in the ledger, so the totals are
                        // recounted at once.
                        Ledger.RecountNow();
                    }
                    items.Add(piece);
                    // The new piece and the original's new value are sent together, so clients see
                    // the split with matching values.
                    Ledger.SyncValues(refs, vals);
                    splitMade = true;
                }
                catch (Exception e)
                {
                    // note that the whole point of splitting is to sell LESS than requested,
                    // so a failed split is never a reason to sell the full item instead
                    splitFailed = true;
                    Plugin.Log.LogError("Could not split " + split.Name + ": " + e.Message
                        + " (nothing changed for that item)");
                }
            }

            int notRestored = 0;
            if (undep.Count > 0)
            {
                var restored = Ledger.RestoreEntries(undep, out notRestored);
                items.AddRange(restored);
            }
            // Newly spawned or restored objects get half a second before they are placed on the
            // desk.
            if (undep.Count > 0 || splitMade)
            {
                yield return new WaitForSeconds(0.5f);
            }

            int placed = 0;
            int failed = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var go = items[i];
                if (go == null || go.NetworkObject == null || !go.NetworkObject.IsSpawned)
                {
                    failed++;
                    continue;
                }
                if (PlaceOnDesk(desk, go)) placed++; else failed++;
                if ((i + 1) % 40 == 0) yield return null; // spread the burst over frames
            }

            // wake the buy animation
            if (placed > 0 && !desk.doorOpen)
            {
                // Sets the desk's heard-noise level to 5 to start the company pickup. This is
                // skipped when the door is already open or nothing was placed.
                desk.SetTimesHeardNoiseServerRpc(5f);
            }

            var msg = new StringBuilder("SALE STARTED: " + placed + " items on the desk.");
            if (failed > 0) msg.Append(" " + failed + " could not be placed.");
            if (splitFailed) msg.Append(" The item to split could not be split, so less than requested was sold.");
            if (notRestored > 0) msg.Append(" " + notRestored + " deposited items could not be restored and were not sold (still deposited).");
            ChatOut.Say(msg.ToString());
            Plugin.Log.LogInfo(msg.ToString());
        }
        finally
        {
            active = false;
        }
    }

    // Puts an item on the desk without a sound or a player animation.
    private static bool PlaceOnDesk(DepositItemsDesk desk, GrabbableObject item)
    {
        try
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            if (player == null) return false;

            var b = desk.triggerCollider.bounds;
            var pos = RoundManager.RandomPointInBounds(b);
            // The point starts at the bottom of the trigger. The ray from 3 units above snaps it
            // to the desk surface on layers 6 and 20, and on a miss the bottom is kept.
            pos.y = b.min.y;
            if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out var hit, 8f,
                    1 << 6 | 1 << 20, QueryTriggerInteraction.Ignore))
            {
                pos = hit.point;
            }
            pos.y += item.itemProperties.verticalOffset;

            var parent = desk.deskObjectsContainer.transform;
            // Placement RPCs take the position in the container's local space.
            pos = parent.InverseTransformPoint(pos);

            // The desk records the item before it is moved, so itemsOnCounter includes it when the
            // pickup runs.
            desk.AddObjectToDeskServerRpc(item.NetworkObject);
            player.PlaceGrabbableObject(parent, pos, false, item);
            if (placeRpc == null)
            {
                placeRpc = AccessTools.Method(typeof(PlayerControllerB), "PlaceObjectServerRpc");
            }
            placeRpc.Invoke(player, new object[] { (NetworkObjectReference)item.NetworkObject, (NetworkObjectReference)desk.deskObjectsContainer, pos, false });
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not place " + (item != null ? item.name : "?") + " on the desk: " + e);
            return false;
        }
    }
}
