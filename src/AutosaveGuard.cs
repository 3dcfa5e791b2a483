/*
 * Brackets a save so that ledger items get written into it. Before respawns every ledger entry
 * into the world and records each handle. After despawns those handles again. The Active flag
 * pairs the two calls: a second Before while active, or an After with no open Before, returns at
 * once with Skipped set. Each call reports counts and warnings in a fresh GuardOutcome.
 */
using System;
using System.Collections.Generic;

namespace LocalDeposit
{
    internal sealed class AutosaveGuard
    {
        /// <summary>
        /// Holds only the entries whose Respawn succeeded, so After never touches entries that
        /// failed to restore.
        /// </summary>
        private readonly List<Temp> temps = new List<Temp>();
        /// <summary>
        /// This is the caller's ledger list, shared with the guard, and After can remove entries
        /// from it.
        /// </summary>
        private readonly IList<LedgerEntry> entries;
        private readonly IShipWorld world;

        public bool Active { get; private set; }

        public AutosaveGuard(IList<LedgerEntry> entries, IShipWorld world)
        {
            this.entries = entries;
            this.world = world;
        }

        public GuardOutcome Before()
        {
            var o = new GuardOutcome();
            if (Active) { o.Skipped = true; return o; }   // nested before, leave alone
            Active = true;
            // Iterates over a copy so that a change to the shared ledger during Respawn can't
            // break the enumeration.
            foreach (LedgerEntry e in new List<LedgerEntry>(entries))
            {
                try
                {
                    object handle = world.Respawn(e);
                    temps.Add(new Temp { Entry = e, Handle = handle });
                    o.Restored++;
                }
                catch (Exception ex)
                {
                    // That entry is missing from this save; we warn
                    o.RestoreFailed++;
                    o.Warnings.Add("could not restore " + e.Name + " for the save (" + ex.Message
                                   + "); it is NOT in this save");
                }
            }
            return o;
        }

        public GuardOutcome After()
        {
            var o = new GuardOutcome();
            if (!Active) { o.Skipped = true; return o; }   // nothing restored
            foreach (Temp t in temps)
            {
                // A handle that is no longer alive is counted as Vanished and skipped, and its
                // entry stays in the ledger.
                if (!world.IsAlive(t.Handle)) { o.Vanished++; continue; }
                try
                {
                    world.Despawn(t.Handle);
                    o.Redeposited++;
                }
                catch (Exception ex)
                {
                    // If removal fails and the item is still there, it stays on the ship and leaves the ledger
                    if (world.IsAlive(t.Handle))
                    {
                        // The item is still in the world, so it is dropped from the ledger and the
                        // ledger no longer lists an item that is on the ship.
                        entries.Remove(t.Entry);
                        o.Stranded++;
                        o.Warnings.Add(t.Entry.Name + " ($" + t.Entry.Value + ") could not be re-deposited (" + ex.Message
                                       + ") and was left on the ship");
                    }
                    else
                    {
                        o.Vanished++;
                    }
                }
            }
            // Clearing temps and resetting Active readies the guard for the next Before/After
            // pair.
            temps.Clear();
            Active = false;
            return o;
        }

        private sealed class Temp
        {
            public LedgerEntry Entry;
            public object Handle;
        }
    }
}
