/*
 * Keeps an in-memory ledger of items taken off the ship on the host and puts them back later.
 * Deposit and DepositTools classify ship items, capture each one's item index, value, pose and
 * saved data into a LedgerEntry, then despawn it. The restore methods respawn entries through
 * SpawnEntry and drop only the entries that spawned, then push scrap values to clients a frame
 * later. Changes to the list, other than Clear, end in Recount, which recomputes the total and
 * rewrites the crash journal; CheckForCrashedSession turns a leftover journal into pending data
 * that Recover or DiscardRecovery resolve. The Busy flag, set and cleared around each mutating
 * operation, keeps deposits, restores and TryLock users from overlapping, while BatchActive marks
 * a chunked restore spread over frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LocalDeposit
{
    static partial class Ledger
    {
        /// <summary>
        /// The live ledger in deposit order; restore and restock walk it front to back, so the
        /// oldest matching entries come back first. Entries returns this same list object, so
        /// callers can see and change it directly.
        /// </summary>
        static readonly List<LedgerEntry> entries = new List<LedgerEntry>();

        /// <summary>
        /// Id counter starting at 1 and only ever incremented; Clear does not reset it, so ids stay
        /// unique for the running process, and recovered entries draw new ids from it.
        /// </summary>
        static int nextId = 1;

        /// <summary>
        /// Cached sum of the values of non-tool entries, refreshed by Recount and zeroed by Clear;
        /// TotalValue returns it without recomputing.
        /// </summary>
        static int totalValue;

        /// <summary>
        /// Re-entrancy guard: deposit, restore and TryLock set it, and the finally blocks or Unlock
        /// clear it; callers that find it set refuse or report failure rather than wait.
        /// </summary>
        public static bool Busy { get; private set; }

        public static int UnsavedCount { get; set; }

        public static int Count { get { return entries.Count; } }

        /// <summary>
        /// Counted again on every read by a full pass over the ledger, so it always reflects the
        /// list as it is at that moment.
        /// </summary>
        public static int ToolCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < entries.Count; i++)
                    if (entries[i].Tool) count++;
                return count;
            }
        }

        /// <summary>
        /// Derived as all entries minus tools, e.g. 10 entries with 3 tools gives 7.
        /// </summary>
        public static int ScrapCount { get { return entries.Count - ToolCount; } }
        public static int TotalValue { get { return totalValue; } }

        public static IList<LedgerEntry> Entries { get { return entries; } }

        /// <summary>
        /// Outcome of Classify: SilentSkip drops an item with no report line, ReportedSkip counts
        /// it under its reason in Skipped, OutsideShip only bumps IgnoredOutsideShip, and Eligible
        /// goes on to capture.
        /// </summary>
        enum Verdict { Eligible, SilentSkip, ReportedSkip, OutsideShip }

        // ------------- totals -------------
        static void Recount()
        {
            // Sums only non-tool entries, so a scrap-type tool's value stays out of the total even
            // though its entry carries one; e.g. scrap worth 40 and 60 plus a tool entry of 25
            // gives 100. The journal rewrite follows, which also deletes the journal when the
            // ledger is empty.
            int v = 0;
            for (int i = 0; i < entries.Count; i++)
                if (!entries[i].Tool) v += entries[i].Value;   // tools are worth $0
            totalValue = v;
            WriteJournal();
        }

        // -------------------------------------------------------------------
        // Crash journal
        //
        // The ledger lives only in memory, so a hard crash would lose it.
        // The journal mirrors the ledger to a file in BepInEx/config after
        // every recount, written via .tmp + move.  On the next start a
        // leftover journal becomes the recovery file, which is cleared only
        // by a confirmed recovery or an explicit discard.
        // -------------------------------------------------------------------

        static string JournalPath
        {
            // Both files sit in the plugin loader's config folder: the journal is the live mirror,
            // and the recovery file is where a leftover journal is moved at the next host start.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "LocalDeposit.journal.txt"); }
        }

        static string RecoveryPath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "LocalDeposit.recovery.txt"); }
        }

        /// <summary>
        /// An item counts as on the ship when it is inside the inner room bounds or has a
        /// VehicleController among its parents; since &amp;&amp; binds tighter than ||, missing
        /// bounds still let the vehicle test decide. Classify does not call this and requires the
        /// room bounds alone.
        /// </summary>
        internal static bool OnShip(StartOfRound sor, GrabbableObject g)
        {
            return sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(g.transform.position)
                || g.GetComponentInParent<VehicleController>() != null;   // inside the cruiser
        }

        /// <summary>Name -> count of the tools on the ship. Read-only.</summary>
        internal static SortedDictionary<string, int> ToolCensus()
        {
            // Counts non-scrap, spawned items on the ship by cleaned object name; the sorted
            // dictionary keeps names in order for the journal and the checklist. An exception is
            // logged and whatever was counted so far, possibly nothing, is returned.
            SortedDictionary<string, int> d = new SortedDictionary<string, int>();
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return d;
                GrabbableObject[] all = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                {
                    GrabbableObject g = all[i];
                    if (g == null || g.itemProperties == null) continue;
                    if (g.itemProperties.isScrap) continue;
                    if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                    if (!OnShip(sor, g)) continue;
                    // Items whose cleaned name comes back null are grouped under one Unknown key.
                    string name = ItemIds.CleanObjectName(g.name) ?? "Unknown";
                    int c;
                    // TryGetValue leaves c at 0 for a name not yet seen, so the first sighting
                    // stores 1.
                    d.TryGetValue(name, out c);
                    d[name] = c + 1;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tool census failed: " + e.Message); }
            return d;
        }

        internal static int ScrapOnShip()
        {
            // Uses the same OnShip test, so scrap in the vehicle counts too; Recover refuses on
            // any nonzero result. There is no try here, so an exception reaches the caller.
            int n = 0;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return 0;
            GrabbableObject[] all = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                GrabbableObject g = all[i];
                if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                if (OnShip(sor, g)) n++;
            }
            return n;
        }

        // The journal holds the ledger and the tool census of the ship;
        // an empty ledger deletes it.
        static void WriteJournal()
        {
            // The text goes to a .tmp sibling first, then the old journal is deleted and the temp
            // file moved into place, because File.Move throws when the target already exists.
            // Failures are logged and not thrown, so Recount and its callers carry on.
            try
            {
                string path = JournalPath;
                if (entries.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "";
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, Journal.Serialize(save, entries, ToolCensus()));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the crash journal: " + e.Message); }
        }

        static void DeleteJournalFiles()
        {
            // Deletes only the live journal; the recovery file and any .tmp, .old or .unreadable
            // copies stay, and errors are swallowed.
            try { if (File.Exists(JournalPath)) File.Delete(JournalPath); } catch { }
        }

        /// <summary>
        /// Recovery data parsed from the recovery file; a non-null pendingEntries is what Recover
        /// and DiscardRecovery treat as an open recovery, and the three fields are always cleared
        /// together.
        /// </summary>
        static string pendingSave;

        static List<LedgerEntry> pendingEntries;

        static SortedDictionary<string, int> pendingTools;

        internal static void CheckForCrashedSession()
        {
            try
            {
                // Only the host touches the journal files; other players return before reading
                // anything.
                if (!HostCheck.IsHost) return;

                string j = JournalPath;
                string rec = RecoveryPath;

                // A journal left from a session that ended abnormally.
                if (File.Exists(j))
                {
                    string save; List<LedgerEntry> list; SortedDictionary<string, int> tools;
                    // TryParse gives back the same three parts WriteJournal serialized: the save
                    // name, the entries and the tool census.
                    if (!Journal.TryParse(File.ReadAllText(j), out save, out list, out tools))
                    {
                        // An unreadable journal is kept aside, never loaded.
                        string copy = j + ".unreadable";
                        // Copy with overwrite then delete, so a later unreadable journal replaces
                        // an earlier .unreadable copy instead of failing on it.
                        File.Copy(j, copy, true);
                        File.Delete(j);
                        Plugin.Log.LogWarning("The crash journal was unreadable and was ignored (kept as " + copy + ").");
                    }
                    else if (File.Exists(rec))
                    {
                        // Two unresolved sessions: never overwrite either.
                        string older = j + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old";
                        // The timestamp gives each set-aside journal its own name, and the
                        // existing recovery file stays the one that gets loaded.
                        File.Move(j, older);
                        Plugin.Log.LogWarning("An older unresolved recovery file exists; the newer journal was kept as " + older + ".");
                    }
                    else
                    {
                        // Moving the journal into the recovery file means this session's next
                        // WriteJournal cannot overwrite the crashed session's data.
                        File.Copy(j, rec, true);
                        File.Delete(j);
                    }
                }

                string rsave; List<LedgerEntry> ritems; SortedDictionary<string, int> rtools;
                // The pendingEntries check keeps a second call from replacing data already loaded;
                // a recovery file that fails to parse or holds no entries stays on disk but is not
                // loaded.
                if (File.Exists(rec) && pendingEntries == null
                    && Journal.TryParse(File.ReadAllText(rec), out rsave, out ritems, out rtools)
                    && ritems.Count > 0)
                {
                    pendingEntries = ritems; pendingSave = rsave; pendingTools = rtools;
                    // Summed as long so a large ledger cannot overflow int in the message; unlike
                    // TotalValue this sum includes scrap-type tool values.
                    long v = 0;
                    foreach (LedgerEntry e in ritems) v += e.Value;
                    Warn(ritems.Count + " deposited items ($" + v + ") from a session that did not end normally were found for save '" + rsave
                        + "'. Type /undeposit -r to review.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Crash-journal check failed: " + e.Message); }
        }

        internal static string Recover(bool apply)
        {
            // With apply false this builds a preview and changes nothing; with apply true it
            // imports the pending entries into the live ledger. Both paths first pass the same
            // checks: something pending, ship loaded, same save, no scrap on the ship.
            if (pendingEntries == null || pendingEntries.Count == 0) return "Nothing to recover.\n";

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null) return "The ship is not loaded.\n";

            string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "";
            // Plain string equality, so recovery only proceeds in the save that wrote the journal.
            if (pendingSave != save)
                return "These deposits are from save '" + pendingSave + "' but you are in '" + save + "'.\n"
                       + "Load that save, or use /undeposit --discard.\n";

            // Refuse when there is already scrap on the ship, because then a
            // correct save probably already holds these items and recovery
            // would duplicate them.
            int loose = ScrapOnShip();
            // A single loose scrap item is enough to refuse, and the count is shown in the reply.
            if (loose > 0)
                return "Recovery needs a ship with NO scrap (" + loose + " found).\n"
                       + "That scrap is probably your saved items, so recovering would duplicate them. "
                       + "Nothing changed.\n";

            // Preview and applied result quote this same total, scrap-type tool values included.
            long totalVal = 0;
            foreach (LedgerEntry e in pendingEntries) totalVal += e.Value;

            if (apply)
            {
                // Checked only when applying, since the preview changes nothing; BatchActive is
                // checked as well so an import cannot interleave with a chunked restore.
                if (Busy || BatchActive) return "Busy. Try again in a moment.\n";
                // The entries get fresh ids, as ids are per session.
                int imported = 0;
                foreach (LedgerEntry e in pendingEntries)
                {
                    e.Id = nextId++;
                    // Entries are added as they are, not respawned; they become ordinary deposited
                    // items that a later undeposit brings back.
                    entries.Add(e);
                    imported++;
                }
                // Pending state and the recovery file go before Recount, so the following
                // WriteJournal writes the imported entries into a fresh journal and a crash after
                // this point recovers them again.
                pendingEntries = null; pendingSave = null; pendingTools = null;
                try { if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath); } catch { }
                Recount();
                Plugin.Log.LogInfo("Recovery: imported " + imported + " items worth $" + totalVal + ".");
                return "Recovered " + imported + " items worth $" + totalVal
                       + " as deposited. Use /undeposit to restore them.\n";
            }

            StringBuilder b = new StringBuilder("preview - nothing would be recovered yet\n");
            b.Append("Found ").Append(pendingEntries.Count).Append(" items worth $").Append(totalVal)
                .Append(" (save '").Append(pendingSave).Append("').\n");
            // Tool checklist: the tools then against the tools now.
            if (pendingTools != null && pendingTools.Count > 0)
            {
                int missing;
                // Compares the recorded census with a fresh one; missing is reported as a number
                // of tool types that fall short.
                System.Collections.Generic.List<string> lines =
                    Journal.Checklist(pendingTools, ToolCensus(), out missing);
                int then = 0;
                // Totals the recorded counts across all tool names, e.g. {A:2, B:3} gives 5.
                foreach (KeyValuePair<string, int> e in pendingTools) then += e.Value;
                b.Append("Tools then: ").Append(then).Append("\n");
                // At most 12 checklist lines are shown; with 15 lines the last three collapse into
                // "... 3 more".
                for (int i = 0; i < lines.Count && i < 12; i++) b.Append("  ").Append(lines[i]).Append('\n');
                if (lines.Count > 12) b.Append("  ... ").Append(lines.Count - 12).Append(" more\n");
                b.Append(missing == 0 ? "All tools are back.\n" : missing + " tool type(s) missing.\n");
            }
            return b.ToString();
        }

        /// <summary>Explicitly discard an unresolved recovery (asked for by the user).</summary>
        internal static string DiscardRecovery()
        {
            // Also works when the recovery file exists but was never loaded, e.g. because it
            // failed to parse; then n is 0 and the reply names no count.
            if (pendingEntries == null && !File.Exists(RecoveryPath)) return "Nothing to discard.\n";
            int n = pendingEntries != null ? pendingEntries.Count : 0;
            pendingEntries = null; pendingSave = null; pendingTools = null;
            try { if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath); } catch { }
            return "Discarded" + (n > 0 ? " " + n + " items" : "") + ".\n";
        }

        // Returns Eligible or a non-null reason when it's excluded.
        static Verdict Classify(GrabbableObject g, bool useBlacklist, StartOfRound sor, out string reason)
        {
            // The first matching check decides the verdict, so order matters: a held gift box
            // outside the ship reports "being held", because the held check runs before both the
            // bounds and the gift box checks.
            reason = null;

            if (g == null || g.itemProperties == null) return Verdict.SilentSkip;

            Item item = g.itemProperties;
            if (!item.isScrap) return Verdict.SilentSkip;                 // only real scrap, never tools

            NetworkObject no = g.NetworkObject;
            if (no == null || !no.IsSpawned) return Verdict.SilentSkip;   // silent: ghost entries

            if (g.isHeld || g.isPocketed || g.isHeldByEnemy || g.heldByPlayerOnServer) { reason = "being held"; return Verdict.ReportedSkip; }
            // Deactivated or used-up items are dropped without a report line.
            if (g.deactivated || g.itemUsedUp) return Verdict.SilentSkip;

            // Items worth zero or less are reported rather than stored, since their entry would
            // add nothing.
            if (g.scrapValue <= 0) { reason = "no scrap value"; return Verdict.ReportedSkip; }

            // Strict: inside the ship bounds, so the inverse operation is reliable.
            if (sor.shipInnerRoomBounds == null || !sor.shipInnerRoomBounds.bounds.Contains(g.transform.position))
                return Verdict.OutsideShip;

            if (PluginConfig.Norm(item.name).Contains("giftbox")) { reason = "Gift Box (always kept)"; return Verdict.ReportedSkip; }

            Transform p = g.transform.parent;
            // Only the direct parent is checked for AutoParentToShip.
            if (p != null && p.gameObject.GetComponent<AutoParentToShip>() != null) { reason = "attached to ship furniture"; return Verdict.ReportedSkip; }

            // Mirrors what SpawnEntry needs: the stored value is the item's index in allItemsList,
            // and a spawn prefab must exist, or the deposit could never be undone.
            if (sor.allItemsList == null || sor.allItemsList.itemsList.IndexOf(item) < 0 || item.spawnPrefab == null)
            { reason = "cannot be respawned (not in game item list / no prefab)"; return Verdict.ReportedSkip; }

            if (useBlacklist)
            {
                string headerText = null;
                // The scan node header, when one exists, is passed to ItemIds.For with the object,
                // so the blacklist key can take the scanned name into account.
                ScanNodeProperties scan = g.GetComponentInChildren<ScanNodeProperties>();
                if (scan != null) headerText = scan.headerText;
                if (Plugin.Cfg.IsBlacklisted(ItemIds.For(g, headerText))) { reason = "blacklisted"; return Verdict.ReportedSkip; }
            }

            return Verdict.Eligible;
        }

        public static DepositReport Deposit(bool useBlacklist)
        {
            // Every refusal returns before Busy is set, so a refused call changes no state.
            DepositReport report = new DepositReport();

            if (HqolCheck.IsLoaded)
            {
                report.Refused = true;
                report.RefusedReason = "HQoL is installed and takes precedence";
                return report;
            }

            if (!HostCheck.IsHost)
            {
                report.Refused = true;
                report.RefusedReason = "only the lobby host can deposit";
                return report;
            }

            if (Busy)
            {
                report.Refused = true;
                report.RefusedReason = "another deposit/restore is still running";
                return report;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null)
            {
                report.Refused = true;
                report.RefusedReason = "the ship is not loaded";
                return report;
            }

            // From here every path, including an exception escaping the loop, ends in the finally
            // with Recount and Busy cleared.
            Busy = true;
            try
            {
                SortedDictionary<string, int> perType = new SortedDictionary<string, int>();
                GrabbableObject[] all = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);

                for (int i = 0; i < all.Length; i++)
                {
                    GrabbableObject g = all[i];
                    string reason;
                    Verdict v;
                    // A throwing Classify skips only that one item and the loop continues.
                    try { v = Classify(g, useBlacklist, sor, out reason); }
                    catch (Exception e) { Plugin.Log.LogWarning("Classify failed: " + e.Message); continue; }

                    if (v == Verdict.SilentSkip) continue;

                    if (v == Verdict.OutsideShip) { report.IgnoredOutsideShip++; continue; }
                    if (v == Verdict.ReportedSkip)
                    {
                        // Skips are grouped by reason plus display name, e.g. two held items named
                        // Bottle give "being held: Bottle" with count 2.
                        string key = reason + ": " + DisplayName(g);
                        int c; report.Skipped.TryGetValue(key, out c);
                        report.Skipped[key] = c + 1;
                        continue;
                    }

                    LedgerEntry e2;
                    try
                    {
                        // The captured fields are what SpawnEntry needs to rebuild the item in
                        // place: list index, value, position, rotation, and saved item data when
                        // the item type saves a variable.
                        e2 = new LedgerEntry();
                        e2.Id = nextId++;
                        e2.Name = DisplayName(g);
                        e2.AssetName = g.itemProperties.name;
                        e2.PrefabName = ItemIds.CleanObjectName(g.name);
                        e2.ItemIndex = sor.allItemsList.itemsList.IndexOf(g.itemProperties);
                        e2.Value = g.scrapValue;
                        e2.Position = g.transform.position;
                        e2.Euler = g.transform.eulerAngles;
                        e2.IsScrap = g.itemProperties.isScrap;
                        e2.SavesVariable = g.itemProperties.saveItemVariable;
                        if (e2.SavesVariable) e2.SaveData = g.GetItemDataToSave();
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not capture " + DisplayName(g) + ": " + e.Message);
                        string key = "state could not be read: " + DisplayName(g);
                        int c; report.Skipped.TryGetValue(key, out c);
                        report.Skipped[key] = c + 1;
                        continue;
                    }

                    // The entry is added before the despawn, so an item that leaves the world
                    // already has its entry; if RemoveFromWorld throws, the entry is removed again
                    // and the item counts as Failed instead.
                    entries.Add(e2);
                    try
                    {
                        RemoveFromWorld(g);
                        report.Count++;
                        report.Value += e2.Value;
                        // The per-type log key combines the cleaned prefab name and the asset
                        // name.
                        string tname = e2.PrefabName + " (" + e2.AssetName + ")";
                        int c3; perType.TryGetValue(tname, out c3);
                        perType[tname] = c3 + 1;
                    }
                    catch (Exception e)
                    {
                        entries.Remove(e2);
                        report.Failed++;
                        Plugin.Log.LogError("Despawn failed for " + e2.Name + ", entry rolled back: " + e);
                    }
                }

                List<string> list = new List<string>();
                foreach (KeyValuePair<string, int> kv in perType) list.Add(kv.Key + " x" + kv.Value);
                Plugin.Log.LogInfo("Deposited types: " + (list.Count == 0 ? "(none)" : string.Join(", ", list.ToArray())));
            }
            finally
            {
                Recount();
                Busy = false;
            }

            Plugin.Log.LogInfo("Deposit (blacklist " + (useBlacklist ? "applied" : "ignored") + "): "
                         + report.Count + " items, $" + report.Value + ". Ledger now " + Count + " items, $" + TotalValue + ".");
            return report;
        }

        // -------------------------------------------------------------------
        // Tools: surplus tools above each tool's keep amount go into the
        // ledger; tools with an empty battery are skipped.
        // -------------------------------------------------------------------
        // The battery is read by reflection; any failure counts as not empty.
        static FieldInfo batteryField;

        static FieldInfo emptyField;

        /// <summary>
        /// Set on the first lookup whether or not the fields were found, so reflection runs once
        /// per process; if a field is missing, BatteryEmpty returns false from then on.
        /// </summary>
        static bool batteryLooked;

        static bool BatteryEmpty(GrabbableObject g)
        {
            try
            {
                if (!batteryLooked)
                {
                    batteryLooked = true;
                    batteryField = typeof(GrabbableObject).GetField("insertedBattery");
                    if (batteryField != null) emptyField = batteryField.FieldType.GetField("empty");
                }
                if (batteryField == null || emptyField == null) return false;
                // A null battery counts as not empty; a failed read or bool cast lands in the
                // catch and also counts as not empty.
                object battery = batteryField.GetValue(g);
                return battery != null && (bool)emptyField.GetValue(battery);
            }
            catch { return false; }
        }

        static string ToolSkip(GrabbableObject g, StartOfRound sor)
        {
            // Returns a short reason or null when the tool may go; DepositTools matches the
            // literal "empty" to file it under SkippedEmpty, so both places must use the same
            // string.
            Item item = g.itemProperties;
            if (g.isHeld || g.isPocketed || g.isHeldByEnemy || g.heldByPlayerOnServer) return "held";
            if (g.deactivated || g.itemUsedUp) return "used";
            if (sor.allItemsList.itemsList.IndexOf(item) < 0 || item.spawnPrefab == null) return "no prefab";
            if (BatteryEmpty(g)) return "empty";
            return null;
        }

        public static ToolReport DepositTools()
        {
            ToolReport report = new ToolReport();
            if (HqolCheck.IsLoaded) { report.Refused = true; report.RefusedReason = "HQoL is installed and takes precedence"; return report; }
            if (!HostCheck.IsHost) { report.Refused = true; report.RefusedReason = "only the lobby host can deposit"; return report; }
            if (Busy) { report.Refused = true; report.RefusedReason = "another deposit/restore is still running"; return report; }

            StartOfRound sor = StartOfRound.Instance;
            ToolConfig tc = Plugin.ToolCfg;
            if (sor == null || sor.allItemsList == null) { report.Refused = true; report.RefusedReason = "the ship is not loaded"; return report; }
            if (tc == null) { report.Refused = true; report.RefusedReason = "the tool config did not load"; return report; }

            Busy = true;
            try
            {
                // Detection and the deposit use ONE scan, so the counts
                // shown can never differ from what gets deposited.
                ToolScan scan = ToolScan.Run(sor, tc);
                // One list per tool type, indexed like ToolConfig.Names; a null list leaves that
                // type out of the report entirely.
                List<GrabbableObject>[] onShip = scan.Lists;

                for (int t = 0; t < onShip.Length; t++)
                {
                    List<GrabbableObject> found = onShip[t];
                    if (found == null) continue;
                    // A keep below zero means no limit is set: the type still shows its counts but
                    // nothing is removed. E.g. 5 found with keep 2 gives toRemove 3.
                    int keep = tc.Keep(t);
                    report.OnShip[ToolConfig.Names[t]] = found.Count;
                    report.KeepOf[ToolConfig.Names[t]] = keep;
                    int toRemove = found.Count - keep;
                    if (keep < 0 || toRemove <= 0) continue;

                    string name = ToolConfig.Names[t];
                    foreach (GrabbableObject g in found)
                    {
                        // toRemove drops only on a successful despawn, so skipped or failed tools
                        // do not use up the quota; with 5 found, keep 2 and one empty battery, the
                        // other four are tried until three have left.
                        if (toRemove <= 0) break;
                        string skip;
                        ToolPlace place;
                        // TryGetValue leaves place at the enum's default when the scan recorded no
                        // place for this tool.
                        scan.Place.TryGetValue(g, out place);
                        if (place == ToolPlace.Cruiser) skip = "in the cruiser";
                        else if (place == ToolPlace.Bag) skip = "in a belt bag";
                        else
                        {
                            // A throwing check counts one error and skips only this tool.
                            try { skip = ToolSkip(g, sor); }
                            catch (Exception e) { report.Errors++; Plugin.Log.LogWarning("Tool check failed: " + e.Message); continue; }
                        }

                        if (skip == "empty")
                        {
                            int v; report.SkippedEmpty.TryGetValue(name, out v);
                            report.SkippedEmpty[name] = v + 1;
                            continue;
                        }
                        if (skip != null)
                        {
                            int v; report.Skipped.TryGetValue(skip, out v);
                            report.Skipped[skip] = v + 1;
                            continue;
                        }

                        LedgerEntry e2;
                        try
                        {
                            e2 = new LedgerEntry();
                            e2.Id = nextId++;
                            e2.Tool = true;
                            e2.Name = name;
                            e2.AssetName = g.itemProperties.name;
                            e2.PrefabName = ItemIds.CleanObjectName(g.name);
                            e2.ItemIndex = sor.allItemsList.itemsList.IndexOf(g.itemProperties);
                            // Tools start at value 0; only scrap-type tools take their scrap value
                            // below, and Recount still leaves those out of TotalValue.
                            e2.Value = 0;
                            e2.Position = g.transform.position;
                            e2.Euler = g.transform.eulerAngles;
                            e2.IsScrap = g.itemProperties.isScrap;
                            e2.SavesVariable = g.itemProperties.saveItemVariable;
                            if (e2.SavesVariable) e2.SaveData = g.GetItemDataToSave();
                            // Scrap-type tools keep their scrap value, like
                            // the ordinary deposit.
                            if (e2.IsScrap) e2.Value = g.scrapValue;
                        }
                        catch (Exception e)
                        {
                            report.Errors++;
                            Plugin.Log.LogWarning("Could not capture " + name + ": " + e.Message);
                            continue;
                        }

                        // Added before the despawn and removed again if it fails, the same pattern
                        // as Deposit.
                        entries.Add(e2);
                        try
                        {
                            RemoveFromWorld(g);
                            report.Total++;
                            int c; report.Deposited.TryGetValue(name, out c);
                            report.Deposited[name] = c + 1;
                            toRemove--;
                        }
                        catch (Exception e)
                        {
                            entries.Remove(e2);        // never lose an item that never left the world
                            report.Failed++;
                            Plugin.Log.LogError("Despawn failed for tool " + name + ", entry rolled back: " + e);
                        }
                    }
                }
            }
            finally
            {
                Recount();
                Busy = false;
            }

            Plugin.Log.LogInfo("Tool deposit: " + report.Total + " tools. Ledger now " + Count + " entries (" + ToolCount + " tools).");
            return report;
        }

        // The ship count per tool, from the same scan as the tool deposit.
        internal static int[] ToolShipCounts()
        {
            // Returns all zeros when the ship or tool config is missing; RestockTools checks both
            // before calling this.
            int[] counts = new int[ToolConfig.Names.Length];
            StartOfRound sor = StartOfRound.Instance;
            ToolConfig tc = Plugin.ToolCfg;
            if (sor == null || tc == null) return counts;
            ToolScan scan = ToolScan.Run(sor, tc);
            for (int t = 0; t < counts.Length; t++) counts[t] = scan.Count(t);
            return counts;
        }

        // How many of this tool are stored.
        internal static int StoredToolCount(string name)
        {
            // Matches on Name, which DepositTools sets to the ToolConfig name, so passing one of
            // ToolConfig.Names counts that type.
            int n = 0;
            foreach (LedgerEntry e in entries)
                if (e.Tool && e.Name == name) n++;
            return n;
        }

        // Restore stored tools until the ship holds each tool's keep amount
        // again (only for tools with a keep amount set).
        public static RestockReport RestockTools(string reason)
        {
            // Also refuses while BatchActive, so it cannot restore during a chunked restore; with
            // no tools stored it returns an empty report without logging.
            RestockReport r = new RestockReport();
            if (HqolCheck.IsLoaded) { r.Refused = true; r.RefusedReason = "HQoL is installed and takes precedence"; return r; }
            if (!HostCheck.IsHost) { r.Refused = true; r.RefusedReason = "only the lobby host can restock"; return r; }
            if (Busy || BatchActive) { r.Refused = true; r.RefusedReason = "another deposit/restore is still running"; return r; }
            StartOfRound sor = StartOfRound.Instance;
            ToolConfig tc = Plugin.ToolCfg;
            if (sor == null || sor.allItemsList == null) { r.Refused = true; r.RefusedReason = "the ship is not loaded"; return r; }
            if (tc == null) { r.Refused = true; r.RefusedReason = "the tool config did not load"; return r; }
            if (ToolCount == 0) return r;
            int[] onShip = ToolShipCounts();
            List<LedgerEntry> chosen = new List<LedgerEntry>();
            for (int t = 0; t < ToolConfig.Names.Length; t++)
            {
                int keep = tc.Keep(t);
                if (keep < 0) continue;
                // The shortfall is keep minus the ship count, e.g. keep 4 with 1 on the ship picks
                // up to 3 stored entries of that name, oldest first; with fewer stored, all of
                // them are picked.
                int toRestore = keep - onShip[t];
                if (toRestore <= 0) continue;
                string name = ToolConfig.Names[t];
                foreach (LedgerEntry e in entries)
                {
                    if (toRestore <= 0) break;
                    if (e.Tool && e.Name == name) { chosen.Add(e); toRestore--; }
                }
            }
            if (chosen.Count == 0) return r;                 // target full
            int failed;
            // RestoreEntries does the spawning under Busy and removes exactly the entries that
            // spawned.
            RestoreEntries(chosen, out failed);
            r.Failed = failed;
            // Count what ACTUALLY came back (a failed spawn leaves its
            // entry in the ledger).
            foreach (LedgerEntry e in chosen)
                if (!entries.Contains(e))
                {
                    r.Restocked++;
                    int c; r.RestockedBy.TryGetValue(e.Name, out c);
                    r.RestockedBy[e.Name] = c + 1;
                }
            Plugin.Log.LogInfo("Restock(" + reason + "): restocked " + r.Restocked
                + ", failed " + r.Failed + ", still stored " + ToolCount + ".");
            return r;
        }

        public static RestoreReport RestoreAll(string reason)
        {
            return RestoreWhere(reason, 0);
        }

        public static RestoreReport RestoreTools(string reason)
        {
            return RestoreWhere(reason, 2);
        }

        public static RestoreReport RestoreScrap(string reason)
        {
            return RestoreWhere(reason, 1);
        }

        static RestoreReport RestoreWhere(string reason, int which)   // 0 all, 1 scrap, 2 tools
        {
            // An empty ledger or empty selection returns a blank report before the host and Busy
            // checks, so such a call never reports a Problem.
            RestoreReport report = new RestoreReport();
            if (entries.Count == 0) return report;

            List<LedgerEntry> chosen = new List<LedgerEntry>();
            foreach (LedgerEntry e in entries)
                if (which == 0 || (which == 1 && !e.Tool) || (which == 2 && e.Tool)) chosen.Add(e);
            if (chosen.Count == 0) return report;

            if (!HostCheck.IsHost) { report.Problem = "not the host"; return report; }
            if (Busy) { report.Problem = "busy"; return report; }

            StartOfRound sor = StartOfRound.Instance;
            NetworkManager net = NetworkManager.Singleton;
            if (sor == null || sor.allItemsList == null || sor.elevatorTransform == null || net == null || !net.IsServer)
            {
                // The message counts the whole ledger, not only the selected subset.
                report.Problem = "ship/network not available - " + entries.Count + " items stay in the ledger";
                Plugin.Log.LogWarning("RestoreAll(" + reason + ") skipped: " + report.Problem);
                return report;
            }

            Busy = true;
            // Spawned scrap adds its network reference and value in matching order for the later
            // client value sync.
            List<NetworkObjectReference> valueRefs = new List<NetworkObjectReference>();
            List<int> values = new List<int>();

            try
            {
                foreach (LedgerEntry e in chosen)
                {
                    GrabbableObject spawned;
                    try
                    {
                        spawned = SpawnEntry(e, sor);
                        Item item = spawned.itemProperties;
                        // Removal happens only after SpawnEntry has returned, so an entry whose
                        // spawn threw stays stored for a later attempt.
                        entries.Remove(e);                                // success -> drop the entry
                        report.Restored++;
                        report.RestoredValue += e.Value;
                        if (item.isScrap)
                        {
                            valueRefs.Add(spawned.NetworkObject);
                            values.Add(e.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Failed++;
                        report.FailedValue += e.Value;
                        Plugin.Log.LogError("Could not restore " + e.Name + " ($" + e.Value + "): " + ex.Message + " - entry kept.");
                    }
                }
            }
            finally
            {
                Recount();
                Busy = false;
            }

            // Started after Busy is cleared; the coroutine waits one frame before sending
            // anything.
            if (valueRefs.Count > 0) CoroutineRunner.Run(SyncValuesToClients(valueRefs, values));
            Plugin.Log.LogInfo("RestoreAll(" + reason + "): restored " + report.Restored + ", failed " + report.Failed + ".");
            return report;
        }

        /// <summary>Respawn the chosen deposited items for sale, removing them from the ledger.</summary>
        public static List<GrabbableObject> RestoreEntries(IList<LedgerEntry> chosen, out int failed)
        {
            // Returns the spawned objects so callers see what actually came back. When the host or
            // ship checks fail or the ledger is busy, nothing is spawned and failed equals the
            // whole chosen count.
            failed = 0;
            List<GrabbableObject> spawnedItems = new List<GrabbableObject>();
            StartOfRound sor = StartOfRound.Instance;
            if (chosen.Count == 0) return spawnedItems;
            if (!HostCheck.IsHost || sor == null || sor.allItemsList == null || sor.elevatorTransform == null)
            {
                failed = chosen.Count;
                return spawnedItems;
            }
            if (Busy) { failed = chosen.Count; return spawnedItems; }

            Busy = true;
            List<NetworkObjectReference> valueRefs = new List<NetworkObjectReference>();
            List<int> values = new List<int>();
            try
            {
                // Loops over a copy because a caller may pass the live Entries list, which
                // entries.Remove changes during the loop.
                foreach (LedgerEntry e in new List<LedgerEntry>(chosen))
                {
                    // Entries no longer in the ledger, e.g. restored by an earlier call, are
                    // skipped without counting as failed.
                    if (!entries.Contains(e)) continue;
                    try
                    {
                        GrabbableObject spawned = SpawnEntry(e, sor);
                        entries.Remove(e);
                        spawnedItems.Add(spawned);
                        if (e.IsScrap)
                        {
                            valueRefs.Add(spawned.NetworkObject);
                            values.Add(e.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Plugin.Log.LogError("Could not restore " + e.Name + " for sale: " + ex.Message + " - entry kept.");
                    }
                }
            }
            finally
            {
                Recount();
                Busy = false;
            }
            if (valueRefs.Count > 0) CoroutineRunner.Run(SyncValuesToClients(valueRefs, values));
            return spawnedItems;
        }

        /// <summary>
        /// True from RestoreAllBatched until BatchRoutine finishes; Recover and RestockTools refuse
        /// while it is set, and a second RestoreAllBatched call does nothing.
        /// </summary>
        internal static bool BatchActive { get; private set; }

        /// <summary>/undeposit in chat with many items: restore ~100 per step,
        /// so the host does not freeze while every item is respawned at once.</summary>
        internal static void RestoreAllBatched()
        {
            if (BatchActive) return;
            BatchActive = true;
            CoroutineRunner.Run(BatchRoutine());
        }

        static System.Collections.IEnumerator BatchRoutine()
        {
            // Takes one snapshot of non-tool entries, then restores 100 at a time with a yield
            // between chunks, so 250 entries go as 100, 100 and 50 over three frames. Entries
            // added after the snapshot are not included, and a chunk that finds Busy set counts
            // entirely as failed and stays stored.
            int restored = 0, failed = 0;
            long value = 0;
            try
            {
                List<LedgerEntry> snapshot = new List<LedgerEntry>();
                foreach (LedgerEntry e in entries) if (!e.Tool) snapshot.Add(e);   // tools stay stored
                for (int i = 0; i < snapshot.Count; i += 100)
                {
                    int failedThis;
                    List<GrabbableObject> done = RestoreEntries(snapshot.GetRange(i, Math.Min(100, snapshot.Count - i)), out failedThis);
                    restored += done.Count;
                    failed += failedThis;
                    // Sums the spawned objects' scrap values, which SpawnEntry set from the
                    // entries.
                    foreach (GrabbableObject g in done) value += g.scrapValue;
                    yield return null;
                }
            }
            finally { BatchActive = false; }

            string msg = "UNDEPOSIT COMPLETE: restored " + restored + " items worth $" + value + "." +
                         (failed > 0 ? " " + failed + " could NOT be restored and are still deposited; run /undeposit again." : "") +
                         " Still deposited: " + ScrapCount + " items, $" + TotalValue + ".";
            // The full message goes to chat only when something failed, nothing came back, or
            // ChatOut is not broadcasting; otherwise the short announcement covers it.
            if (failed > 0 || restored == 0 || !ChatOut.Broadcasting) ChatOut.Say(msg);
            if (restored > 0) ChatOut.Announce("Undeposited " + restored + " items");
            Plugin.Log.LogInfo(msg);
        }

        // -------------------------------------------------------------------
        // helpers for other parts of the mod
        // -------------------------------------------------------------------

        internal static bool TryLock()
        {
            // Lets other code hold the Busy lock; each successful TryLock must be paired with
            // Unlock, which also recounts so edits made under the lock reach the total and the
            // journal.
            if (Busy) return false;
            Busy = true;
            return true;
        }

        internal static void Unlock()
        {
            Recount();
            Busy = false;
        }

        /// <summary>
        /// For code that edits the ledger through the Entries list and needs the total and journal
        /// brought up to date.
        /// </summary>
        internal static void RecountNow() { Recount(); }

        internal static void ConsumeEntries(IEnumerable<LedgerEntry> consumed)
        {
            // Removes entries without spawning anything; entries not in the ledger are simply not
            // found by List.Remove.
            foreach (LedgerEntry e in consumed) entries.Remove(e);
            Recount();
        }

        internal static GrabbableObject SpawnNew(int itemIndex, int value, Vector3 position, Vector3 euler = default(Vector3))
        {
            // Builds a throwaway scrap entry so a new item goes through the same spawn path; it
            // never enters the ledger, and with SavesVariable false no saved data is loaded.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null || sor.elevatorTransform == null)
                throw new InvalidOperationException("ship not available");
            LedgerEntry e = new LedgerEntry(); e.ItemIndex = itemIndex; e.Value = value; e.Position = position; e.Euler = euler; e.IsScrap = true; e.Name = "new item";
            return SpawnEntry(e, sor);
        }

        /// <summary>Syncs the values of spawns made elsewhere.</summary>
        internal static void SyncValues(List<NetworkObjectReference> refs, List<int> values)
        {
            // The two lists are parallel: the value at each index belongs to the reference at the
            // same index.
            if (refs.Count > 0) CoroutineRunner.Run(SyncValuesToClients(refs, values));
        }

        static System.Collections.IEnumerator SyncValuesToClients(List<NetworkObjectReference> refs, List<int> values)
        {
            yield return null;                               // let clients spawn them first
            RoundManager rm = RoundManager.Instance;
            if (rm == null) yield break;
            // Sends chunks of 100, one RPC per frame; a failed send logs and stops the remaining
            // chunks.
            for (int i = 0; i < refs.Count; i += 100)
            {
                int n = Math.Min(100, refs.Count - i);
                try { rm.SyncScrapValuesClientRpc(refs.GetRange(i, n).ToArray(), values.GetRange(i, n).ToArray()); }
                catch (Exception e) { Plugin.Log.LogWarning("Value sync failed: " + e.Message); yield break; }
                yield return null;
            }
        }

        internal static GrabbableObject SpawnEntry(LedgerEntry e, StartOfRound sor)
        {
            // The stored index is range-checked against the current item list, since recovered
            // entries carry indices from an earlier session.
            if (e.ItemIndex < 0 || e.ItemIndex >= sor.allItemsList.itemsList.Count)
                throw new InvalidOperationException("item index " + e.ItemIndex + " no longer valid");

            Item item = sor.allItemsList.itemsList[e.ItemIndex];
            if (item == null || item.spawnPrefab == null) throw new InvalidOperationException("no spawn prefab");

            // Created as a child of the elevator transform at the stored world position and
            // rotation.
            GameObject go = Object.Instantiate(item.spawnPrefab, e.Position, Quaternion.Euler(e.Euler), sor.elevatorTransform);
            try
            {
                GrabbableObject g = go.GetComponent<GrabbableObject>();
                if (g == null) throw new InvalidOperationException("prefab has no GrabbableObject");

                // Spawned in place: no falling.
                g.fallTime = 0f;
                g.scrapPersistedThroughRounds = true;   // only affects scrap
                // The copy gets no radar blip.
                if (g.radarIcon != null) Object.Destroy(g.radarIcon.gameObject);
                // The copy counts as inside the ship.
                g.isInElevator = true; g.isInShipRoom = true;
                if (item.isScrap) g.SetScrapValue(e.Value);   // scrap only - a tool keeps its own price
                // Saved data is loaded only when the entry recorded it and the item type still
                // saves a variable.
                if (e.SavesVariable && item.saveItemVariable) g.LoadItemSaveData(e.SaveData);
                // Spawn(false) spawns the network object without tying its lifetime to the scene;
                // everything before this runs on the unspawned instance.
                g.NetworkObject.Spawn(false);
                return g;
            }
            catch
            {
                // Roll a failed spawn fully back.
                try
                {
                    // Cleanup depends on how far it got: a spawned object is despawned over the
                    // network, otherwise the local instance is destroyed; cleanup errors are
                    // swallowed so the original exception is what gets rethrown.
                    NetworkObject no = go.GetComponent<NetworkObject>();
                    if (no != null && no.IsSpawned) no.Despawn(true);
                    else Object.Destroy(go);
                }
                catch { }
                throw;
            }
        }

        internal static void RemoveFromWorld(GrabbableObject g)
        {
            // Despawn(true) also destroys the object; only the despawn can throw to the caller,
            // since a failing SetActive is swallowed.
            g.NetworkObject.Despawn(true);
            try { g.gameObject.SetActive(false); } catch { }
        }

        internal static void Warn(string text)
        {
            // The log line is always written; the on-screen tip is best effort and skipped when
            // the HUD is absent.
            Plugin.Log.LogWarning(text);
            try
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("LocalDeposit warning", text, true, false, "LC_LocalDepositWarn");
            }
            catch { }
        }

        static bool EveryoneDied()
        {
            // After one failed read, wipeCheckBroken stays set for the process and every later
            // call reports no wipe, so stored scrap is not dropped on an unreadable flag.
            if (wipeCheckBroken) return false;
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                return sor != null && ReadAllPlayersDead(sor);
            }
            catch (Exception e)
            {
                wipeCheckBroken = true;
                Plugin.Log.LogError("Could not read StartOfRound.allPlayersDead (" + e.GetType().Name + "). Wipe handling is off: " + e.Message);
                return false;
            }
        }

        // Separate method so the missing field is caught here instead of at class load.
        static bool ReadAllPlayersDead(StartOfRound sor)
        {
            return sor.allPlayersDead;
        }

        static bool wipeCheckBroken;

        /// <summary>When every player has died, the stored scrap (scrap-type
        /// tools included) is lost; it is dropped from the ledger and the
        /// loss is reported.</summary>
        public static int DropStoredScrapIfWiped(string reason)
        {
            // Walks backward so RemoveAt does not shift entries not yet visited, and removes by
            // IsScrap, so ordinary tools stay stored; e.g. 5 scrap entries, 1 scrap-type tool and
            // 2 ordinary tools leave the 2 tools and report 6 lost, 1 of them a tool.
            if (!EveryoneDied()) return 0;
            int scrap = 0, tools = 0;
            for (int i = entries.Count - 1; i >= 0; i--)
                if (entries[i].IsScrap)
                {
                    if (entries[i].Tool) tools++;   // scrap-type tools
                    entries.RemoveAt(i);
                    scrap++;
                }
            // With no stored scrap nothing is recounted, logged or announced.
            if (scrap == 0) return 0;
            Recount();
            Plugin.Log.LogWarning("Everyone died (" + reason + "): " + scrap + " stored scrap items were lost, including " + tools + " scrap-type tools (shotguns, knives).");
            ChatOut.Notify("Everyone died: " + scrap + " stored scrap items were lost" + (tools > 0 ? " (" + tools + " shotguns/knives)" : "") + ".");
            return scrap;
        }

        /// <summary>
        /// No Recount here. totalValue is zeroed directly. confirmedEnd (a new session, or a
        /// session that ended) keeps the journal on disk for a later recovery; a ship reset
        /// deletes it.
        /// </summary>
        public static void Clear(string reason, bool confirmedEnd = false)
        {
            // Busy is forced false and auto deposit disarmed; pending recovery data and nextId are
            // left as they are.
            if (entries.Count > 0)
                Plugin.Log.LogWarning("Ledger cleared (" + reason + "): dropping " + entries.Count + " items worth $" + totalValue + ".");
            entries.Clear();
            totalValue = 0;
            if (!confirmedEnd) DeleteJournalFiles();
            Busy = false;
            AutoDeposit.Disarm();
        }

        static string DisplayName(GrabbableObject g)
        {
            // Prefers the item's display name, then its asset name, then a fixed placeholder when
            // both are empty or the item has no properties.
            string n = g.itemProperties != null ? g.itemProperties.itemName : null;
            if (string.IsNullOrEmpty(n) && g.itemProperties != null) n = g.itemProperties.name;
            if (!string.IsNullOrEmpty(n)) return n;
            return "Unknown item";
        }
    }
}
