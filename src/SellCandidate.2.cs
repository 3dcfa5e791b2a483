using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit
{
    // One item counted for a sale.
    internal sealed class SellCandidate
    {
        /// <summary>
        /// Exactly one of Obj and Entry is set.
        /// </summary>
        public GrabbableObject Obj;   // live item, null if it is already deposited
        public LedgerEntry Entry;     // set instead when it is already deposited
        public int Value;
        public string Name;
        public bool Priority;
        public Vector3 Pos;
        /// <summary>
        /// The index into the game's item list; -1 means it is not known.
        /// </summary>
        public int ItemIndex = -1;
    }
}
