using BepInEx.Logging;
using UnityEngine;

namespace LocalDeposit
{
    // /undeposit -b: drop every item loose from every belt bag that sits in the ship.
    // The bag items themselves stay where they are.
    internal static class BagEmptier
    {
        public const string Prefix = "[EmptyBag]";

        // true when the bag is in the ship: on a vehicle magneted to the ship, or in the ship room / elevator
        internal static bool IsInShip(BeltBagItem bag)
        {
            var vc = bag.GetComponentInParent<VehicleController>();
            if (vc != null) return vc.magnetedToShip;
            return bag.isInShipRoom || bag.isInElevator;
        }

        // every item in the ship's belt bags lands next to its bag
        internal static void EmptyBags(out int bagsEmptied, out int itemCount)
        {
            int bags = 0, items = 0;
            foreach (var bag in Object.FindObjectsOfType<BeltBagItem>())
            {
                // skip nested bags, bags on a player, and bags outside the ship
                if (bag.insideAnotherBeltBag != null) continue;
                // Bags a player is carrying are left alone.
                if (bag.isHeld || bag.playerHeldBy != null) continue;
                if (!IsInShip(bag)) continue;

                // Computed once from the outer bag, so items from nested bags land around it too.
                Vector3 spot = bag.transform.position + Vector3.up * 0.2f; // the bag item itself stays put
                var queue = new System.Collections.Generic.Queue<BeltBagItem>();
                queue.Enqueue(bag);

                // Caps bags visited per top-level bag at 500, so bags that end up queued again
                // cannot loop forever.
                int guard = 0;
                while (queue.Count > 0 && guard++ < 500)
                {
                    var b = queue.Dequeue();
                    if (b == null || b.objectsInBag == null) continue;
                    // Counts every bag that held items, nested ones included; empty bags are not
                    // counted.
                    if (b.objectsInBag.Count > 0) bags++;

                    int spins = 0;
                    // Caps ejections per bag at 500.
                    while (b.objectsInBag.Count > 0 && spins++ < 500)
                    {
                        var item = b.objectsInBag[0];
                        // Null entries are dropped without being counted as items.
                        if (item == null) { b.objectsInBag.RemoveAt(0); continue; }

                        // scatter the items in a small ring just above the bag
                        Vector2 ring = Random.insideUnitCircle * 0.25f;
                        // A random point within 0.25 of the spot, for example (0.1, 0, -0.2) from
                        // it, so dropped items do not stack exactly.
                        item.transform.position = spot + new Vector3(ring.x, 0f, ring.y);

                        int before = b.objectsInBag.Count;
                        b.RemoveObjectFromBag(0);
                        // Stops on this bag and leaves its remaining items inside; other queued
                        // bags still run.
                        if (b.objectsInBag.Count >= before) break; // the bag refused to eject it

                        items++;
                        var nested = item as BeltBagItem;
                        // Nested bags are emptied in turn after they are dropped.
                        if (nested != null) queue.Enqueue(nested);
                    }
                }
            }
            Plugin.Log.LogInfo($"Dropped {items} item(s) from {bags} bag(s)");
            bagsEmptied = bags; itemCount = items;
        }

        internal static string Run()
        {
            int bags, items;
            try
            {
                EmptyBags(out bags, out items);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("/undeposit -b failed: " + ex);
                return Prefix + " Could not empty the bags: " + ex.Message + " (see LogOutput.log)\n";
            }
            // Also reached when bags exist but all were already empty.
            if (bags == 0) return Prefix + " No bags to empty\n";

            string text = $"Emptied {bags} bag(s), {items} item(s)";
            ChatOut.Announce(text, Prefix);
            return Prefix + " " + text + "\n";
        }
    }
}
