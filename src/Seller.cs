/*
 * Runs the /sell chat command at the Company desk. Handle reads the flags and an amount form. It
 * gathers scrap that lies loose on the ship or in a truck, plus deposited scrap from the Ledger,
 * and asks SellPlanner which items reach the target, with at most one item split in two. It then
 * returns a preview or announces the sale and starts RunSale. That coroutine spawns the split
 * piece, restores deposited entries, places every item on the desk through server RPCs, and holds
 * the shared active flag so that Handle refuses a second sale meanwhile. The bl and pr words skip
 * all of this and edit config lists through ManageList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace LocalDeposit
{
    // Desk selling.
    static class Seller
    {
        // Only one request of one player at a time.
        static bool active;
        /// <summary>
        /// Reflection handle for the desk's "inSellingItemsAnimation" field, looked up on first
        /// use; if the lookup finds nothing it stays null and is tried again on the next call.
        /// </summary>
        static FieldInfo sellingAnimField;

        /// <summary>
        /// Returned for an empty command or help words, and appended to the error for an amount
        /// that cannot be parsed.
        /// </summary>
        public const string Help =
            "/sell quota   sell enough for the quota\n" +
            "/sell all   sell everything\n" +
            "/sell <amount>   sell that much (1500, 2k, 400+300-200, 1k*2)\n" +
            "/sell item <name>   sell items matching the name\n" +
            "-a  ignore blacklist   -e  count your credits   -o  count overtime (sells less)\n" +
            "-eo  both: credits and overtime\n" +
            "/sell bl | pr   show blacklist / priority list\n" +
            "/sell bl + [name] | bl - [name]   add / remove (no name = item in hand)\n" +
            "/sell pr + [name] | pr - [name]   same for priority\n" +
            "Deposited scrap is sold too.\n";

        /// <summary>
        /// Read-only view of the flag, which only RunSale sets and clears.
        /// </summary>
        internal static bool Active => active;

        static bool IsSellingAnimation(DepositItemsDesk desk)
        {
            try
            {
                if (sellingAnimField == null)
                {
                    sellingAnimField = typeof(DepositItemsDesk).GetField("inSellingItemsAnimation",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                // Any failure, such as a missing field or a failed cast, counts as "not
                // animating", so the desk check in Handle does not block on it.
                return sellingAnimField != null && (bool)sellingAnimField.GetValue(desk);
            }
            catch
            {
                return false;
            }
        }

        // Executes /sell .... Returns chat feedback.
        public static string Handle(string[] args, bool execute)
        {
            // Flags may appear after or between the amount words.
            // Flags accepted by /sell commands.
            bool all = false, overtimeOnly = false, existingOnly = false, preview = !execute;
            // Non-flag words in their original order, since flags may appear anywhere: args
            // ["-eo","2k"] set both existingOnly and overtimeOnly and leave words ["2k"]. Dashed
            // words that match no flag also land here.
            var words = new List<string>();
            foreach (var a in args)
            {
                if (a == "-a" || a == "--all") all = true;
                else if (a == "-o" || a == "--overtime") overtimeOnly = true;
                else if (a == "-e" || a == "--existing") existingOnly = true;
                else if (a == "-eo" || a == "-oe") { existingOnly = true; overtimeOnly = true; }
                else words.Add(a);
            }
            // Checked before the active and desk tests, so help works anywhere and during a sale.
            if (words.Count == 0 || words[0] == "help" || words[0] == "-h" || words[0] == "--help")
                return Help;

            // /sell bl + [name] and /sell bl - [name].
            string listKind = (words[0] == "bl" || words[0] == "blacklist") ? "bl"
                : (words[0] == "pr" || words[0] == "priority") ? "pr" : null;
            // List editing returns before the active and desk checks, so it works away from the
            // Company and while a sale runs.
            if (listKind != null)
                return ManageList(listKind, words);

            if (active)
                return "A sale is already running.\n";

            // With no desk in the scene, selling is refused outright.
            var desk = Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null) return "No sell desk here. You can only sell at the Company.\n";
            // Items already on the counter, an open door or either desk animation all count as
            // busy, so a new batch is never mixed with an earlier one.
            if (desk.itemsOnCounter.Count > 0 || desk.doorOpen || desk.inGrabbingObjectsAnimation
                || IsSellingAnimation(desk))
                return "The desk is busy. Wait for it to finish.\n";

            var sor = StartOfRound.Instance;
            var td = TimeOfDay.Instance;
            if (sor == null || td == null) return "The game is not ready.\n";

            // A fraction, shown later as a percent: 0.8 prints as 80%.
            float rate = sor.companyBuyingRate;

            // What is being sold: the whole quota, everything, or an amount?
            string q = words[0];
            string itemFilter = null;
            int target = 0;
            string planNote = null;

            // Anything other than the three keywords is treated as an amount expression.
            bool amountForm = q != "quota" && q != "all" && q != "item";
            if ((overtimeOnly || existingOnly) && !amountForm)
                return "-e, -o and -eo only work with /sell <amount>.\n";

            if (q == "quota")
            {
                // Credits still missing from the quota: quota 1000 with 600 fulfilled gives a
                // target of 400.
                target = td.profitQuota - td.quotaFulfilled;
                if (target <= 0) return "The quota is already met.\n";
            }
            else if (q == "all")
            {
                // A target of 0 means no planning; the else branch further down sells every
                // candidate.
                target = 0;
            }
            else if (q == "item")
            {
                if (words.Count < 2)
                    return "Use /sell item <name>, e.g. /sell item clock\n";
                // The name words are joined without spaces before Norm, so "/sell item gold bar"
                // filters on Norm("goldbar"), which Allowed matches as a substring of each
                // normalized id.
                itemFilter = PluginConfig.Norm(string.Join("", words.GetRange(1, words.Count - 1).ToArray()));
            }
            else
            {
                // The words are joined without spaces, so "400 + 300" parses the same as
                // "400+300".
                if (!SellPlanner.TryParseAmount(string.Join("", words.ToArray()), out target))
                    return "'" + string.Join(" ", words.ToArray()) + "' is not a valid amount.\n"
                        + Help;

                // Plan with the terminal cash and overtime.
                if (overtimeOnly || existingOnly)
                {
                    var terminal = Object.FindObjectOfType<Terminal>();
                    // Terminal credits count only with -e; with no terminal found they count as 0.
                    int existing = terminal != null ? terminal.groupCredits : 0;
                    int actual = target;
                    int days = SellPlanner.RealDays(td.daysUntilDeadline, td.globalTimeAtEndOfDay);
                    // Existing overtime is already known.
                    int alreadyOwed = (existingOnly && overtimeOnly)
                        ? SellPlanner.OvertimeFor(td.profitQuota, td.quotaFulfilled, days) : 0;

                    // From here on target is the credits still to be sold, while actual keeps the
                    // requested total for the messages.
                    target = SellPlanner.CreditsNeeded(actual, existing, existingOnly, overtimeOnly,
                        td.profitQuota, td.quotaFulfilled, days);

                    // Nothing is gathered or sold when terminal credits and known overtime already
                    // cover the amount.
                    if (target <= 0)
                        return "You already have enough for $" + actual + ": $" + existing
                            + " in the terminal" + (alreadyOwed > 0 ? " + $" + alreadyOwed + " overtime already earned" : "") + ".\n";

                    int paid = 0;
                    // Estimated new overtime is what remains of the total after the sale, the
                    // terminal credits and earlier overtime: actual 1000, existing 300,
                    // alreadyOwed 0 and target 500 with -eo give paid 200.
                    if (overtimeOnly)
                        paid = Math.Max(0, actual - target - (existingOnly ? existing : 0) - alreadyOwed);
                    var parts = new List<string>();
                    if (existingOnly) parts.Add("$" + existing + " in terminal");
                    if (alreadyOwed > 0) parts.Add("$" + alreadyOwed + " overtime already earned");
                    parts.Add("$" + target + " sold now");
                    if (overtimeOnly) parts.Add("about $" + paid + " new overtime");
                    planNote = "Plan: " + string.Join(" + ", parts.ToArray()) + " = $" + actual
                        + ". Overtime is only paid when the quota period ends.\n";
                }
            }

            // Candidates come back scene items first, then ledger entries; the indices from Pick
            // refer to this order.
            var candidates = Gather(desk, sor, all, itemFilter);
            if (candidates.Count == 0)
                return "Nothing to sell" + (all ? "" : " (blacklist applied, -a ignores it)") + ".\n";

            // Exact amount: whole items plus one optional split item.
            var chosen = new List<SellCandidate>();
            SellCandidate split = null;
            int keep = 0;

            if (target > 0)
            {
                // The smallest raw scrap value whose payout at this rate reaches the target.
                // int.MaxValue is handled as "no pick possible" and leads to the not-enough
                // message.
                int minRaw = SellPlanner.MinRawFor(target, rate);
                var vals = new List<int>();
                var prio = new List<bool>();
                // Parallel lists indexed like candidates, so Pick can return candidate indices.
                foreach (var c in candidates) { vals.Add(c.Value); prio.Add(c.Priority); }
                List<int> pick = minRaw == int.MaxValue ? null : SellPlanner.Pick(vals, minRaw, prio);
                if (pick == null)
                {
                    // The raw total is summed as a long and capped at int.MaxValue / 2 before
                    // conversion, so the estimate shown cannot overflow.
                    long raws = 0;
                    foreach (var c in candidates) raws += c.Value;
                    return "Not enough scrap: you can sell about $" + SellPlanner.CreditsFor((int)Math.Min(raws, int.MaxValue / 2), rate)
                        + " but need $" + target + ". Nothing was sold.\n";
                }
                foreach (int i in pick) chosen.Add(candidates[i]);

                {
                    var rawsC = new List<int>();
                    var prioC = new List<bool>();
                    var map = new List<int>();
                    // map is the identity, so the splitIdx returned by TrySplit indexes chosen
                    // directly.
                    for (int i = 0; i < chosen.Count; i++) { rawsC.Add(chosen[i].Value); prioC.Add(chosen[i].Priority); map.Add(i); }
                    // A split is accepted only for a known item type (ItemIndex >= 0), because
                    // RunSale spawns the sold part from that index. k is the raw value that stays
                    // behind.
                    if (SellPlanner.TrySplit(rawsC, prioC, map, minRaw, out int splitIdx, out int k) && chosen[splitIdx].ItemIndex >= 0)
                    {
                        split = chosen[splitIdx];
                        keep = k;
                    }
                }
            }
            else
            {
                // With no target, as with all or item, every gathered candidate is sold.
                chosen.AddRange(candidates);
            }

            // Raw value sold, minus the part of a split item that stays. The split item is not
            // counted among the deposited ones, even when it came from the ledger.
            int sellValue = 0, depositedSold = 0;
            foreach (var c in chosen)
            {
                sellValue += c.Value;
                if (c.Entry != null && c != split) depositedSold++;
            }
            sellValue -= keep;
            int payout = SellPlanner.CreditsFor(sellValue, rate);

            var sb = new StringBuilder(preview ? "preview - nothing would be sold yet\nWould sell "
                                               : "Selling ");
            sb.Append(chosen.Count).Append(chosen.Count == 1 ? " item" : " items");
            if (depositedSold > 0) sb.Append(" (").Append(depositedSold).Append(" deposited)");
            sb.Append(" for $").Append(payout).Append(" at ").Append((int)Math.Round(rate * 100f)).Append("%");
            if (split != null)
                sb.Append(". Part of a ").Append(split.Name).Append(": $")
                  .Append(SellPlanner.CreditsFor(split.Value - keep, rate)).Append(" sold, ")
                  .Append(keep).Append(" stays");
            sb.Append(".\n");

            // Whole items often overshoot, so the requested amount is repeated whenever the payout
            // differs.
            if (target > 0 && payout != target)
                sb.Append("You asked for $").Append(target).Append(".\n");

            if (planNote != null) sb.Append(planNote);

            // A preview stops here with no side effects; only an executed command announces and
            // sells.
            if (preview) return sb.ToString();

            int overtimeDays = SellPlanner.RealDays(td.daysUntilDeadline, td.globalTimeAtEndOfDay);
            // Overtime is estimated as if this payout were already added to quotaFulfilled.
            int overtime = SellPlanner.OvertimeFor(td.profitQuota, td.quotaFulfilled + payout, overtimeDays);
            int splitKeep = split != null ? SellPlanner.CreditsFor(split.Value - keep, rate) : 0;
            int splitSellValue = split != null ? split.Value : 0;
            // -1 tells SoldText to leave out the quota line, which happens when that setting is
            // off or there is no quota.
            long qAfter = Plugin.Cfg.AnnounceQuota.Value && td.profitQuota > 0
                ? (long)td.quotaFulfilled + payout : -1;
            // The announcement goes out before the coroutine runs, so it reflects the plan, not
            // the final placement count.
            ChatOut.Announce(ChatOut.SoldText(payout, chosen.Count, overtime, splitKeep, splitSellValue, qAfter, td.profitQuota));

            // Handle returns right away; placing the items happens over later frames in RunSale.
            CoroutineRunner.Run(RunSale(desk, chosen, split, keep));
            return sb.ToString();
        }

        // Edit /sell bl and /sell pr.
        static string ManageList(string kind, List<string> words)
        {
            // kind is already reduced to "bl" or "pr" by Handle, so anything else means the
            // priority list.
            ConfigEntry<string> cfg = kind == "bl" ? Plugin.Cfg.SellBlacklist : Plugin.Cfg.SellPriority;
            string title = kind == "bl" ? "Sell blacklist" : "Sell priority list";
            // A bare "bl" or "pr" only shows the current value, with "(empty)" for blank.
            if (words.Count == 1)
            {
                string v = cfg.Value;
                return title + ": " + (string.IsNullOrWhiteSpace(v) ? "(empty)" : v) + "\n";
            }
            string mode = words[1];
            bool add = mode == "+" || mode == "add" || mode == "a";
            bool remove = mode == "-" || mode == "remove" || mode == "rm" || mode == "r";
            if (!add && !remove)
                return "Use /sell " + kind + " + [name] or /sell " + kind + " - [name].\n";

            // Words after the mode are joined with spaces as typed. With no name, the held item's
            // cleaned object name is used.
            string item = words.Count > 2
                ? string.Join(" ", words.GetRange(2, words.Count - 2).ToArray())
                : HeldItemName();
            if (string.IsNullOrWhiteSpace(item)) return "Give an item name, or hold the item.\n";

            if (add)
            {
                // Add reports false when the name is already present; no duplicate is written.
                if (!PluginConfig.Add(cfg, item)) return "'" + item + "' is already in the " + title.ToLowerInvariant() + ".\n";
                return "Added '" + item + "' to the " + title.ToLowerInvariant() + ".\n";
            }
            if (!PluginConfig.Remove(cfg, item))
                return "'" + item + "' is not in the " + title.ToLowerInvariant() + " (use the exact entry name).\n";
            return "Removed '" + item + "' from the " + title.ToLowerInvariant() + ".\n";
        }

        // Held item name.
        static string HeldItemName()
        {
            try
            {
                // Any failure, including no local player or no held object, yields null, and
                // ManageList then asks for a name.
                var p = GameNetworkManager.Instance.localPlayerController;
                var held = p != null ? p.currentlyHeldObjectServer : null;
                return held != null ? ItemIds.CleanObjectName(held.name) : null;
            }
            catch { return null; }
        }

        // Sellable scrap: loose and already deposited.
        internal static List<SellCandidate> Gather(DepositItemsDesk desk, StartOfRound sor, bool ignoreBlacklist, string itemFilter)
        {
            var list = new List<SellCandidate>();

            // Every grabbable object in the scene is scanned; the checks below narrow them to
            // sellable scrap.
            foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                try
                {
                    if (item == null || item.itemProperties == null) continue;
                    if (!item.itemProperties.isScrap || item.scrapValue <= 0) continue;
                    var no = item.NetworkObject;
                    // Only network-spawned objects can be sent through the desk RPCs.
                    if (no == null || !no.IsSpawned) continue;

                    // Keep held, pocketed, and deactivated items.
                    if (item.isHeld || item.isPocketed || item.isHeldByEnemy || item.heldByPlayerOnServer
                        || item.deactivated)
                        continue;

                    // Only ship and truck scrap.
                    bool onShip = sor.shipInnerRoomBounds != null
                        && sor.shipInnerRoomBounds.bounds.Contains(item.transform.position);
                    // Scrap counts as in a truck when any parent carries a VehicleController.
                    bool inTruck = item.GetComponentInParent<VehicleController>() != null;
                    if (!onShip && !inTruck) continue;

                    // Skip items already on the desk.
                    if (desk != null && desk.itemsOnCounter.Contains(item)) continue;

                    // The scan node's header is passed to ItemIds.For as one more source of ids
                    // for blacklist, priority and filter matching.
                    string header = null;
                    var node = item.GetComponentInChildren<ScanNodeProperties>();
                    if (node != null) header = node.headerText;

                    string[] ids = ItemIds.For(item, header);

                    if (!Allowed(ids, ignoreBlacklist, itemFilter)) continue;

                    // ItemIndex is -1 when the item type is missing from allItemsList, which rules
                    // the item out as a split target.
                    list.Add(new SellCandidate
                    {
                        Obj = item, Value = item.scrapValue,
                        Name = item.itemProperties.itemName,
                        Priority = Plugin.Cfg.IsSellPriority(ids),
                        ItemIndex = sor.allItemsList.itemsList.IndexOf(item.itemProperties),
                        Pos = item.transform.position
                    });
                }
                catch (Exception e)
                {
                    // A failing item is only logged and skipped, so one bad object does not stop
                    // the gathering.
                    Plugin.Log.LogWarning("Sell: skipped an item: " + e.Message);
                }
            }

            // Deposited scrap has Entry set and Obj null; tools, non-scrap and zero-value entries
            // are left out, as for scene items.
            foreach (var e in Ledger.Entries)
            {
                if (e.Tool || !e.IsScrap || e.Value <= 0) continue;
                var ids = ItemIds.For(e);
                if (!Allowed(ids, ignoreBlacklist, itemFilter)) continue;
                list.Add(new SellCandidate
                {
                    Entry = e, Value = e.Value, Name = e.Name,
                    Priority = Plugin.Cfg.IsSellPriority(ids), ItemIndex = e.ItemIndex,
                    Pos = e.Position
                });
            }

            return list;
        }

        // Blacklist and item filters.
        static bool Allowed(string[] ids, bool ignoreBlacklist, string itemFilter)
        {
            // The blacklist applies first unless -a was given; the item filter then applies on its
            // own.
            if (!ignoreBlacklist && Plugin.Cfg.IsSellBlacklisted(ids)) return false;
            if (itemFilter != null)
            {
                bool hit = false;
                // One matching id is enough to let the item through.
                foreach (var id in ids)
                    if (PluginConfig.Norm(id).Contains(itemFilter)) { hit = true; break; }
                if (!hit) return false;
            }
            return true;
        }

        // Places selected items on the desk and runs normal sale.
        static IEnumerator RunSale(DepositItemsDesk desk, List<SellCandidate> chosen, SellCandidate split, int keep)
        {
            // Cleared in the finally block below when the iterator finishes or throws.
            active = true;
            try
            {
                var items = new List<GrabbableObject>();
                var toRestore = new List<LedgerEntry>();
                foreach (var c in chosen)
                {
                    // The split item is never placed as it is; the freshly spawned piece takes its
                    // place on the desk.
                    if (c == split) continue;
                    if (c.Obj != null) items.Add(c.Obj);
                    else if (c.Entry != null) toRestore.Add(c.Entry);
                }

                bool splitDone = false;
                bool splitFailed = false;
                if (split != null)
                {
                    try
                    {
                        // Split example: Value 120 with keep 45 spawns a new 75 item to sell, and
                        // the original drops to 45.
                        int sellPart = split.Value - keep;
                        var fresh = Ledger.SpawnNew(split.ItemIndex, sellPart, split.Pos, Vector3.zero);
                        var nos = new List<NetworkObjectReference> { fresh.NetworkObject };
                        var vals = new List<int> { sellPart };
                        // A scene item gets its value lowered and is added to the sync. A
                        // deposited one only changes its ledger value, followed by a recount.
                        if (split.Obj != null)
                        {
                            split.Obj.SetScrapValue(keep);
                            nos.Add(split.Obj.NetworkObject);
                            vals.Add(keep);
                        }
                        else
                        {
                            split.Entry.Value = keep;
                            Ledger.RecountNow();
                        }
                        items.Add(fresh);
                        Ledger.SyncValues(nos, vals);
                        splitDone = true;
                    }
                    catch (Exception e)
                    {
                        // On failure the fresh piece is not added to items; the rest of the sale
                        // goes on and the summary reports that less was sold.
                        splitFailed = true;
                        Plugin.Log.LogError("Could not split " + split.Name + ": " + e.Message
                            + " (nothing changed for that item)");
                    }
                }

                int notRestored = 0;
                if (toRestore.Count > 0)
                {
                    // Entries are restored in batches of 100 with a frame between batches: 250
                    // entries take three frames (100, 100, 50). nr counts the entries of a batch
                    // that could not be restored.
                    const int per = 100;
                    int i = 0;
                    while (i < toRestore.Count)
                    {
                        var part = toRestore.GetRange(i, Math.Min(per, toRestore.Count - i));
                        items.AddRange(Ledger.RestoreEntries(part, out int nr));
                        notRestored += nr;
                        yield return null;
                        i += per;
                    }
                }

                // The half-second wait happens only when objects were spawned or restored in this
                // run, before any of them are placed.
                if (toRestore.Count > 0 || splitDone)
                    yield return new WaitForSeconds(0.5f);

                int placed = 0, failed = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    // Items that were destroyed or are not spawned count as failed and are not
                    // placed.
                    if (it == null || it.NetworkObject == null || !it.NetworkObject.IsSpawned) { failed++; continue; }

                    if (PlaceOnDesk(desk, it)) placed++; else failed++;

                    // Yields a frame after every 40 items: 100 items pause after the 40th and the
                    // 80th.
                    if ((i + 1) % 40 == 0) yield return null;
                }

                // Called only when something was placed and the desk door is still closed.
                if (placed > 0 && !desk.doorOpen)
                    desk.SetTimesHeardNoiseServerRpc(5f);

                // The quota refresh runs as its own coroutine, separate from this one.
                if (placed > 0)
                    CoroutineRunner.Run(QuotaMonitor.RefreshAfterSale(desk));

                var sb = new StringBuilder(placed + " items on the desk.");
                if (failed > 0) sb.Append(" " + failed + " could not be placed.");
                if (splitFailed) sb.Append(" Could not split an item, so less was sold.");
                if (notRestored > 0) sb.Append(" " + notRestored + " deposited items could not be restored (not sold).");
                // The summary always goes to the log. It reaches chat only when something went
                // wrong or ChatOut.Broadcasting is off.
                if (failed > 0 || splitFailed || notRestored > 0 || !ChatOut.Broadcasting) ChatOut.Say(sb.ToString());
                Plugin.Log.LogInfo(sb.ToString());
            }
            finally
            {
                active = false;
            }
        }

        // Places one item on the desk like the client desk.
        static bool PlaceOnDesk(DepositItemsDesk desk, GrabbableObject item)
        {
            try
            {
                PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
                if (p == null) return false;

                // Picks a random point at the bottom of the trigger bounds, then casts down from 3
                // units above, over 8 units, with the fixed mask and ignoring triggers. A hit
                // moves the point onto the surface found.
                var tb = desk.triggerCollider.bounds;
                Vector3 point = RoundManager.RandomPointInBounds(tb);
                point.y = tb.min.y;
                if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out var hit,
                    8f, 1048640, QueryTriggerInteraction.Ignore))
                    point = hit.point;

                point.y += item.itemProperties.verticalOffset;
                Transform parent = desk.deskObjectsContainer.transform;
                // The point is converted into the desk container's local space; that local point
                // goes to both the local placement and the RPC.
                point = parent.InverseTransformPoint(point);

                // The order is: register the object with the desk via its server RPC, place it
                // locally, then send PlaceObjectServerRpc through reflection.
                desk.AddObjectToDeskServerRpc(item.NetworkObject);
                p.PlaceGrabbableObject(parent, point, false, item);
                if (placeRpc == null)
                    placeRpc = typeof(PlayerControllerB).GetMethod("PlaceObjectServerRpc",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                placeRpc.Invoke(p, new object[] { (NetworkObjectReference)item.NetworkObject, (NetworkObjectReference)desk.deskObjectsContainer,
                                          point, false });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not place " + (item != null ? item.name : "?")
                                    + " on the desk: " + e);
                // Any exception counts as one failed placement, and RunSale carries on with the
                // next item.
                return false;
            }
        }
        /// <summary>
        /// Cached on the first placement and reused for every later item.
        /// </summary>
        static MethodInfo placeRpc;
    }
}
