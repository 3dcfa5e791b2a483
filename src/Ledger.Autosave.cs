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
    internal static partial class Ledger
    {
        private static AutosaveGuard guard;

        /// <summary>The autosave hook's state, built on first use.</summary>
        private static AutosaveGuard Guard
        {
            get
            {
                // The guard is built once and holds the live entries list, so later deposits and
                // removals are seen by the same guard on every save.
                if (guard == null)
                {
                    guard = new AutosaveGuard(entries, new UnityShipWorld());
                }
                return guard;
            }
        }

        private sealed class UnityShipWorld : IShipWorld
        {
            /// <summary>
            /// Throws instead of returning null when there is no round, no item catalogue, no ship
            /// transform, no network manager, or this process is not the server.
            /// </summary>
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
                // A handle that is not a GrabbableObject, or whose network object is gone or no
                // longer spawned, counts as not alive.
                return g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned;
            }

            public void Despawn(object handle)
            {
                // The cast throws for any handle that is not a GrabbableObject.
                RemoveFromWorld((GrabbableObject)handle);
            }
        }

        /// <summary>Host-only pre-save hook.</summary>
        public static void BeforeSave()
        {
            // Nothing to do when the ledger is empty, a save cycle is already open, or this is not
            // the host.
            if (entries.Count == 0 || Busy || !HostCheck.IsHost)
            {
                return;
            }
            // Busy is set before the guard runs, so a second BeforeSave returns early; it stays
            // set until AfterSave clears it.
            Busy = true;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            GuardOutcome outcome = Guard.Before();
            // A skipped guard opens no cycle, so Busy is reset here to let the next save try
            // again.
            if (outcome.Skipped)
            {
                Busy = false;
                return;
            }
            // Entries whose respawn failed stay unsaved; for example, 5 entries with 2 failures
            // give UnsavedCount 2.
            UnsavedCount = outcome.RestoreFailed;
            Plugin.Log.LogInfo("Autosave: restored " + outcome.Restored + " deposited items for the save ("
                + sw.ElapsedMilliseconds + " ms), " + outcome.RestoreFailed + " failed.");
            Report(outcome);
        }

        /// <summary>Host-only post-save hook, paired with BeforeSave.</summary>
        public static void AfterSave()
        {
            // Without an active guard there is nothing to re-deposit, and Busy is left as it is.
            if (!Guard.Active)
            {
                return;
            }
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            GuardOutcome outcome = Guard.After();
            // Recount runs after the re-deposit so that the Count and TotalValue logged below
            // reflect it.
            Recount();
            Busy = false;
            Plugin.Log.LogInfo("Autosave: re-deposited " + outcome.Redeposited + " items (" + sw.ElapsedMilliseconds
                + " ms). Ledger " + Count + " items, $" + TotalValue + ".");
            Report(outcome);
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
            // The warnings are already logged, so a failing HUD tip is ignored.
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
    }
}
