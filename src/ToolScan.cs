using System.Collections.Generic;
using UnityEngine;

namespace LocalDeposit;

// Where a found tool lies. The ship comes first, so a failed Place lookup reads as the ship.
internal enum ToolPlace { Ship, Cruiser, Bag }

/// <summary>
/// One pass over the tools on the ship, shared by the tool deposit, restock, buying and the
/// ship/keep table, so their counts agree.
/// </summary>
internal sealed class ToolScan
{
    // One list per ToolConfig.Names index; null where none was found.
    public readonly List<GrabbableObject>[] Lists = new List<GrabbableObject>[ToolConfig.Names.Length];
    public readonly Dictionary<GrabbableObject, ToolPlace> Place = new Dictionary<GrabbableObject, ToolPlace>();

    public int Count(int index) { return Lists[index] != null ? Lists[index].Count : 0; }

    public static ToolScan Run(StartOfRound sor, ToolConfig cfg)
    {
        ToolScan scan = new ToolScan();
        foreach (GrabbableObject g in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            if (!Spawned(g) || !Ledger.OnShip(sor, g)) continue;
            scan.Add(cfg, g, g.GetComponentInParent<VehicleController>() != null ? ToolPlace.Cruiser : ToolPlace.Ship);
            // Items in a belt bag are inactive, so the search above never returns them; they are
            // reached through their bag.
            BeltBagItem bag = g as BeltBagItem;
            if (bag == null || bag.objectsInBag == null) continue;
            foreach (GrabbableObject inBag in bag.objectsInBag)
                if (Spawned(inBag)) scan.Add(cfg, inBag, ToolPlace.Bag);
        }
        return scan;
    }

    static bool Spawned(GrabbableObject g)
    {
        return g != null && g.itemProperties != null && g.NetworkObject != null && g.NetworkObject.IsSpawned;
    }

    void Add(ToolConfig cfg, GrabbableObject g, ToolPlace place)
    {
        int t = cfg.IndexOf(g.itemProperties.itemName);
        if (t < 0) return;
        if (Lists[t] == null) Lists[t] = new List<GrabbableObject>();
        Lists[t].Add(g);
        Place[g] = place;
    }
}
