using UnityEngine;

namespace LocalDeposit
{
    // One thing that may be put into the area. Does nothing by itself.
    internal sealed class SellCandidate
    {
        public GrabbableObject Obj;
        public LedgerEntry Entry;
        /// <summary>
        /// Only ItemIndex has a starting value, so Value starts at 0.
        /// </summary>
        public int Value, ItemIndex = -1;      // ItemIndex: -1 = none
        public string Name;
        // On the Sell Priority list.
        public bool Priority;
        public Vector3 Pos;
    }
}
