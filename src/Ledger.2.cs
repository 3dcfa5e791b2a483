using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit
{
    /// <summary>
    /// The deposit store: scrap despawned host-side and kept in a host-process list.
    /// </summary>
    internal static class Ledger
    {
        private static readonly List<LedgerEntry> entries = new List<LedgerEntry>();
        private static int nextId = 1;
        private static int totalValue;

        /// <summary>
        /// True while a deposit, restore or save operation is running. Cleared when the operation ends.
        /// </summary>
        public static bool Busy { get; private set; }

        /// <summary>Entries not restored for the last save.</summary>
        public static int UnsavedCount { get; set; }

        private static AutosaveGuard guard;

        /// <summary>The autosave hook's state, built on first use.</summary>
        private static AutosaveGuard Guard
        {
            get
            {
                // The guard is created lazily and holds the live entries list, so it sees later
                // adds and removes.
                if (guard == null)
                {
                    guard = new AutosaveGuard(entries, new UnityShipWorld());
                }
                return guard;
            }
        }

        public static int Count { get { return entries.Count; } }
        public static int TotalValue { get { return totalValue; } }

        /// <summary>Live view of current entries for commands/diagnostics.</summary>
        public static IList<LedgerEntry> Entries { get { return entries; } }

        /// <summary>Authoritative recount of the total value.</summary>
        private static void Recount()
        {
            // The total is rebuilt from the list and never adjusted step by step, so it cannot
            // drift after a partial failure.
            int v = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                v += entries[i].Value;
            }
            totalValue = v;
        }

        private enum Verdict { Eligible, SilentSkip, ReportedSkip, OutsideShip }

        /// <summary>The removal eligibility checklist, in order.</summary>
        private static Verdict Classify(GrabbableObject g, bool useBlacklist, StartOfRound sor, out string reason)
        {
            reason = null;
            if (g == null || g.itemProperties == null)
            {
                return Verdict.SilentSkip;
            }
            Item item = g.itemProperties;
            if (!item.isScrap)
            {
                return Verdict.SilentSkip;
            }
            NetworkObject no = g.NetworkObject;
            if (no == null || !no.IsSpawned)
            {
                return Verdict.SilentSkip;
            }
            if (g.isHeld || g.isPocketed || g.isHeldByEnemy || g.heldByPlayerOnServer)
            {
                reason = "being held";
                return Verdict.ReportedSkip;
            }
            if (g.deactivated || g.itemUsedUp)
            {
                return Verdict.SilentSkip;
            }
            if (g.scrapValue <= 0)
            {
                reason = "no scrap value";
                return Verdict.ReportedSkip;
            }
            // A missing ship-room bounds counts as outside the ship, so nothing is deposited when
            // it cannot be placed.
            if (sor.shipInnerRoomBounds == null || !sor.shipInnerRoomBounds.bounds.Contains(g.transform.position))
            {
                return Verdict.OutsideShip;
            }
            // The name is normalised before the substring test, so the gift box check depends on
            // how Norm rewrites the asset name.
            if (PluginConfig.Norm(item.name).Contains("giftbox"))
            {
                reason = "Gift Box (always kept)";
                return Verdict.ReportedSkip;
            }
            Transform parent = g.transform.parent;
            // Items parented to objects that carry AutoParentToShip are left in place.
            if (parent != null && parent.gameObject.GetComponent<AutoParentToShip>() != null)
            {
                reason = "attached to ship furniture";
                return Verdict.ReportedSkip;
            }
            // An item absent from allItemsList or lacking a prefab could never be respawned by
            // SpawnEntry, so it is refused before removal.
            if (sor.allItemsList == null || sor.allItemsList.itemsList.IndexOf(item) < 0 || item.spawnPrefab == null)
            {
                reason = "cannot be respawned (not in game item list / no prefab)";
                return Verdict.ReportedSkip;
            }
            if (useBlacklist)
            {
                string headline = null;
                ScanNodeProperties node = g.GetComponentInChildren<ScanNodeProperties>();
                if (node != null)
                {
                    headline = node.headerText;
                }
                if (Plugin.Cfg.IsBlacklisted(ItemIds.For(g, headline)))
                {
                    reason = "blacklisted";
                    return Verdict.ReportedSkip;
                }
            }
            return Verdict.Eligible;
        }

        /// <summary>
        /// Deposits every eligible scrap item on the ship. Host only.
        /// </summary>
        public static DepositReport Deposit(bool useBlacklist)
        {
            DepositReport report = new DepositReport();
            // The checks run in order, and none of them changes state. A refused report has Count
            // 0 and leaves the ledger unchanged.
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

            Busy = true;
            try
            {
                SortedDictionary<string, int> deposited = new SortedDictionary<string, int>();
                GrabbableObject[] all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
                foreach (GrabbableObject g in all)
                {
                    string reason;
                    Verdict v;
                    // A throw while classifying one object skips only that object, so one broken
                    // item cannot stop the whole deposit.
                    try { v = Classify(g, useBlacklist, sor, out reason); }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Classify failed: " + ex.Message);
                        continue;
                    }
                    if (v == Verdict.SilentSkip)
                    {
                        continue;
                    }
                    if (v == Verdict.OutsideShip)
                    {
                        report.IgnoredOutsideShip++;
                        continue;
                    }
                    if (v == Verdict.ReportedSkip)
                    {
                        // Skips are counted per reason and item name. Three held shovels become
                        // one key with count 3.
                        string key = reason + ": " + DisplayName(g);
                        int cur;
                        report.Skipped.TryGetValue(key, out cur);
                        report.Skipped[key] = cur + 1;
                        continue;
                    }

                    LedgerEntry e;
                    try
                    {
                        e = new LedgerEntry();
                        e.Id = nextId++;
                        e.Name = DisplayName(g);
                        e.AssetName = g.itemProperties.name;
                        e.PrefabName = ItemIds.CleanObjectName(g.name);
                        // The stored index is the item's position in allItemsList, which
                        // SpawnEntry later uses to find the prefab.
                        e.ItemIndex = sor.allItemsList.itemsList.IndexOf(g.itemProperties);
                        e.Value = g.scrapValue;
                        e.Position = g.transform.position;
                        e.IsScrap = g.itemProperties.isScrap;
                        e.SavesVariable = g.itemProperties.saveItemVariable;
                        if (e.SavesVariable)
                        {
                            e.SaveData = g.GetItemDataToSave();
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Could not capture " + DisplayName(g) + ": " + ex.Message);
                        string key2 = "state could not be read: " + DisplayName(g);
                        int c;
                        report.Skipped.TryGetValue(key2, out c);
                        report.Skipped[key2] = c + 1;
                        continue;
                    }

                    // An entry whose despawn fails is removed again.
                    entries.Add(e);
                    try
                    {
                        RemoveFromWorld(g);
                        report.Count++;
                        report.Value += e.Value;
                        string id = e.PrefabName + " (" + e.AssetName + ")";
                        int cur;
                        deposited.TryGetValue(id, out cur);
                        deposited[id] = cur + 1;
                    }
                    catch (Exception ex)
                    {
                        entries.Remove(e);
                        report.Failed++;
                        Plugin.Log.LogError("Despawn failed for " + e.Name + ", entry rolled back: " + ex);
                    }
                }

                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> kv in deposited)
                {
                    parts.Add(kv.Key + " x" + kv.Value);
                }
                Plugin.Log.LogInfo("Deposited types: " + (parts.Count == 0 ? "(none)" : string.Join(", ", parts.ToArray())));
            }
            finally
            {
                // This runs in finally so a throw mid-loop still leaves totalValue matching the
                // list and clears Busy. Without it every later deposit or restore would be refused
                // as busy.
                Recount();
                Busy = false;
            }

            Plugin.Log.LogInfo("Deposit (blacklist " + (useBlacklist ? "applied" : "ignored") + "): "
                + report.Count + " items, $" + report.Value + ". Ledger now " + Count + " items, $" + TotalValue + ".");
            return report;
        }

        /// <summary>Respawns every entry. Host only.</summary>
        public static RestoreReport RestoreAll(string reason)
        {
            RestoreReport report = new RestoreReport();
            // An empty ledger returns an empty report with no Problem, even for a non-host.
            if (entries.Count == 0)
            {
                return report;
            }
            if (!HostCheck.IsHost)
            {
                report.Problem = "not the host";
                return report;
            }
            if (Busy)
            {
                report.Problem = "busy";
                return report;
            }
            StartOfRound sor = StartOfRound.Instance;
            NetworkManager nm = NetworkManager.Singleton;
            if (sor == null || sor.allItemsList == null || sor.elevatorTransform == null || nm == null || !nm.IsServer)
            {
                report.Problem = "ship/network not available - " + entries.Count + " items stay in the ledger";
                Plugin.Log.LogWarning("RestoreAll(" + reason + ") skipped: " + report.Problem);
                return report;
            }

            Busy = true;
            List<NetworkObjectReference> syncRefs = new List<NetworkObjectReference>();
            List<int> syncValues = new List<int>();
            try
            {
                // The loop iterates a copy because entries.Remove inside it would invalidate an
                // enumerator over the live list.
                List<LedgerEntry> pending = new List<LedgerEntry>(entries);
                foreach (LedgerEntry e in pending)
                {
                    try
                    {
                        GrabbableObject spawned = SpawnEntry(e, sor);
                        Item item = spawned.itemProperties;
                        // An entry is removed only after its spawn succeeded. A failed spawn keeps
                        // the entry, so no item is lost from both the world and the ledger.
                        entries.Remove(e);
                        report.Restored++;
                        report.RestoredValue += e.Value;
                        if (item.isScrap)
                        {
                            // Only scrap gets its value re-sent to clients, since SpawnEntry sets
                            // a value only on scrap.
                            syncRefs.Add(spawned.NetworkObject);
                            syncValues.Add(e.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Failed++;
                        report.FailedValue += e.Value;
                        Plugin.Log.LogError("Could not restore " + e.Name + " ($" + e.Value + "): " + ex.Message
                            + " - entry kept.");
                    }
                }
            }
            finally
            {
                Recount();
                Busy = false;
            }

            if (syncRefs.Count > 0)
            {
                CoroutineRunner.Run(SyncValuesToClients(syncRefs, syncValues));
            }

            Plugin.Log.LogInfo("RestoreAll(" + reason + "): restored " + report.Restored + ", failed " + report.Failed + ".");
            return report;
        }

        /// <summary>
        /// Respawns only the chosen entries and removes them from the ledger; the rest stay deposited. Host only.
        /// </summary>
        public static List<GrabbableObject> RestoreEntries(IList<LedgerEntry> chosen, out int failed)
        {
            failed = 0;
            List<GrabbableObject> spawned = new List<GrabbableObject>();
            StartOfRound sor = StartOfRound.Instance;
            if (chosen.Count == 0)
            {
                return spawned;
            }
            if (!HostCheck.IsHost || sor == null || sor.allItemsList == null || sor.elevatorTransform == null)
            {
                // All refusals report every chosen entry as failed and spawn nothing.
                failed = chosen.Count;
                return spawned;
            }
            if (Busy)
            {
                failed = chosen.Count;
                return spawned;
            }

            Busy = true;
            List<NetworkObjectReference> syncRefs = new List<NetworkObjectReference>();
            List<int> syncValues = new List<int>();
            try
            {
                // Copying chosen protects the loop if the caller passed the live Entries list,
                // since Remove would otherwise break enumeration.
                foreach (LedgerEntry e in new List<LedgerEntry>(chosen))
                {
                    try
                    {
                        GrabbableObject g = SpawnEntry(e, sor);
                        entries.Remove(e);
                        spawned.Add(g);
                        if (e.IsScrap)
                        {
                            syncRefs.Add(g.NetworkObject);
                            syncValues.Add(e.Value);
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

            if (syncRefs.Count > 0)
            {
                CoroutineRunner.Run(SyncValuesToClients(syncRefs, syncValues));
            }
            return spawned;
        }

        /// <summary>Takes the busy guard for a multi-step operation; pair with Unlock().</summary>
        internal static bool TryLock()
        {
            if (Busy)
            {
                return false;
            }
            Busy = true;
            return true;
        }

        internal static void Unlock()
        {
            Recount();
            Busy = false;
        }

        internal static void RecountNow()
        {
            Recount();
        }

        /// <summary>
        /// Removes the given entries from the ledger; totals are recounted.
        /// </summary>
        internal static void ConsumeEntries(IEnumerable<LedgerEntry> consumed)
        {
            // Entries not present in the ledger are ignored by List.Remove.
            foreach (LedgerEntry e in consumed)
            {
                entries.Remove(e);
            }
            Recount();
        }

        /// <summary>Spawns one new item from a prefab index + value. Host only.</summary>
        internal static GrabbableObject SpawnNew(int itemIndex, int value, Vector3 position)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null || sor.elevatorTransform == null)
            {
                throw new InvalidOperationException("ship not available");
            }
            // This entry is used only to spawn the item. It is never added to the ledger and has
            // no save data.
            LedgerEntry e = new LedgerEntry
            {
                ItemIndex = itemIndex,
                Value = value,
                Position = position,
                IsScrap = true,
                Name = "new item"
            };
            return SpawnEntry(e, sor);
        }

        /// <summary>Queues a chunked ClientRPC re-stamp for already-spawned server items.</summary>
        internal static void SyncValues(List<NetworkObjectReference> refs, List<int> values)
        {
            if (refs.Count > 0)
            {
                CoroutineRunner.Run(SyncValuesToClients(refs, values));
            }
        }

        private static IEnumerator SyncValuesToClients(List<NetworkObjectReference> refs, List<int> values)
        {
            // Clients need a frame to spawn the restored objects; sending the value RPC in the
            // same frame could target objects they have not yet created.
            yield return null; // let the restored items network-spawn on clients first
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                yield break;
            }
            // Values go out in chunks of 100 per frame, so 250 restored items take three RPCs over
            // three frames. The two lists must be index-aligned and equal in length.
            const int Chunk = 100;
            for (int i = 0; i < refs.Count; i += Chunk)
            {
                int n = Math.Min(Chunk, refs.Count - i);
                try
                {
                    rm.SyncScrapValuesClientRpc(refs.GetRange(i, n).ToArray(), values.GetRange(i, n).ToArray());
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Value sync failed: " + ex.Message);
                    // The first failed chunk ends the sync. Later chunks are not sent, so those
                    // clients keep their prefab default values.
                    yield break;
                }
                yield return null; // spread across frames
            }
        }

        /// <summary>Spawns one entry under the ship and network-spawns it. Host only.</summary>
        internal static GrabbableObject SpawnEntry(LedgerEntry e, StartOfRound sor)
        {
            // ItemIndex was taken from allItemsList at deposit time. If the list changed since,
            // the index may point elsewhere or be out of range, and the entry stays in the ledger.
            if (e.ItemIndex < 0 || e.ItemIndex >= sor.allItemsList.itemsList.Count)
            {
                throw new InvalidOperationException("item index " + e.ItemIndex + " no longer valid");
            }
            Item item = sor.allItemsList.itemsList[e.ItemIndex];
            if (item == null || item.spawnPrefab == null)
            {
                throw new InvalidOperationException("no spawn prefab");
            }

            // The item is parented to the elevator transform so it moves with the ship.
            GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, e.Position, Quaternion.identity, sor.elevatorTransform);
            try
            {
                GrabbableObject g = go.GetComponent<GrabbableObject>();
                if (g == null)
                {
                    throw new InvalidOperationException("prefab has no GrabbableObject");
                }

                g.fallTime = 0f;
                g.scrapPersistedThroughRounds = true;
                if (g.radarIcon != null)
                {
                    UnityEngine.Object.Destroy(g.radarIcon.gameObject);
                }
                g.isInElevator = true;
                g.isInShipRoom = true;
                if (item.isScrap)
                {
                    // The value is set only for scrap items. Non-scrap entries keep the prefab's
                    // value, and RestoreEntries does not sync them.
                    g.SetScrapValue(e.Value);
                }

                // Save data is loaded only if it was captured at deposit time and the item type
                // still saves a variable; otherwise SaveData may be unset.
                if (e.SavesVariable && item.saveItemVariable)
                {
                    g.LoadItemSaveData(e.SaveData);
                }

                g.NetworkObject.Spawn(false);
                return g;
            }
            catch
            {
                // A throw between Instantiate and the network spawn would orphan the object.
                try
                {
                    NetworkObject no = go.GetComponent<NetworkObject>();
                    if (no != null && no.IsSpawned)
                    {
                        no.Despawn(true);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                catch
                {
                    // Cleanup is best-effort; the original exception is what the caller needs.
                }
                // A bare throw rethrows the original exception with its stack trace intact, not
                // any cleanup exception.
                throw;
            }
        }

        /// <summary>
        /// Despawns and deactivates one object.
        /// </summary>
        internal static void RemoveFromWorld(GrabbableObject g)
        {
            // The despawn comes first. If it throws, the object stays active and networked and the
            // exception reaches the caller.
            g.NetworkObject.Despawn(true);
            try
            {
                // A failed deactivation is swallowed because the network despawn already
                // succeeded.
                g.gameObject.SetActive(false);
            }
            catch
            {
                // Still visually present but no longer networked; the ledger owns it regardless.
            }
        }

        private sealed class UnityShipWorld : IShipWorld
        {
            public object Respawn(LedgerEntry entry)
            {
                StartOfRound sor = StartOfRound.Instance;
                NetworkManager nm = NetworkManager.Singleton;
                if (sor == null || sor.allItemsList == null || sor.elevatorTransform == null || nm == null || !nm.IsServer)
                {
                    throw new InvalidOperationException("ship/network not available");
                }
                return SpawnEntry(entry, sor);
            }

            public bool IsAlive(object handle)
            {
                GrabbableObject g = handle as GrabbableObject;
                return g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned;
            }

            public void Despawn(object handle)
            {
                RemoveFromWorld((GrabbableObject)handle);
            }
        }

        /// <summary>Host-only pre-save hook.</summary>
        public static void BeforeSave()
        {
            if (entries.Count == 0 || Busy || !HostCheck.IsHost)
            {
                return;
            }
            // Busy stays set after a successful Before and is cleared only in AfterSave, so no
            // deposit or restore can run between the two save hooks. It is cleared here only when
            // the guard skipped.
            Busy = true;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            GuardOutcome outcome = Guard.Before();
            if (outcome.Skipped)
            {
                Busy = false;
                return;
            }
            // UnsavedCount records how many entries could not be put back for this save.
            UnsavedCount = outcome.RestoreFailed;
            Plugin.Log.LogInfo("Autosave: restored " + outcome.Restored + " deposited items for the save ("
                + sw.ElapsedMilliseconds + " ms), " + outcome.RestoreFailed + " failed.");
            Report(outcome);
        }

        /// <summary>Host-only post-save hook, paired with BeforeSave.</summary>
        public static void AfterSave()
        {
            // AfterSave does nothing unless BeforeSave activated the guard, so a save with an
            // empty ledger, or one that started while busy, leaves Busy untouched.
            if (!Guard.Active)
            {
                return;
            }
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            GuardOutcome outcome = Guard.After();
            Recount();
            Busy = false;
            Plugin.Log.LogInfo("Autosave: re-deposited " + outcome.Redeposited + " items (" + sw.ElapsedMilliseconds
                + " ms). Ledger " + Count + " items, $" + TotalValue + ".");
            Report(outcome);
        }

        /// <summary>The mod's warning surface: log + tip.</summary>
        internal static void Warn(string text)
        {
            // The log is written before the tip so the warning survives even without a HUD.
            Plugin.Log.LogWarning(text);
            try
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip("LocalDeposit warning", text, true, false, "LC_LocalDepositWarn");
                }
            }
            catch
            {
                // Tips need the HUD; the log (written first) is the durable warning.
            }
        }

        private static void Report(GuardOutcome o)
        {
            if (o.Warnings.Count == 0)
            {
                return;
            }
            foreach (string w in o.Warnings)
            {
                Plugin.Log.LogWarning("Autosave: " + w);
            }
            try
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip("LocalDeposit warning",
                        o.Warnings.Count + " deposited item problem(s) during autosave. Check the terminal / log; "
                        + "use /undeposit if unsure.", true, false, "LC_LocalDepositWarn");
                }
            }
            catch
            {
                // Tips need the HUD; the log is the durable warning.
            }
        }

        public static void Clear(string reason)
        {
            if (entries.Count > 0)
            {
                Plugin.Log.LogWarning("Ledger cleared (" + reason + "): dropping " + entries.Count
                    + " items worth $" + totalValue + ".");
            }
            // Clear drops entries without respawning them and forces Busy off even mid-operation.
            // nextId is not reset, so ids stay unique across clears.
            entries.Clear();
            totalValue = 0;
            Busy = false;
        }

        private static string DisplayName(GrabbableObject g)
        {
            string name = g.itemProperties != null ? g.itemProperties.itemName : null;
            if (string.IsNullOrEmpty(name) && g.itemProperties != null)
            {
                name = g.itemProperties.name;
            }
            // The display name falls back from itemName to the asset name, then to "Unknown item".
            return string.IsNullOrEmpty(name) ? "Unknown item" : name;
        }
    }
}
