using System.Collections.Generic;
using UnityEngine;

namespace LocalDeposit
{
    /// <summary>
    /// Enough state to respawn an item: item index, value, position and optional save data. Id
    /// distinguishes entries that share a name.
    /// </summary>
    internal sealed class LedgerEntry
    {
        public int Id;
        public int ItemIndex;
        public string Name;
        public string AssetName;
        public string PrefabName;
        public int Value;
        public Vector3 Position;
        public bool IsScrap;
        public bool SavesVariable;
        /// <summary>
        /// Only meaningful when SavesVariable is true.
        /// </summary>
        public int SaveData;
    }

    // Result of the autosave bracket: Before() before the save, After() after it
    internal sealed class GuardOutcome
    {
        public int Restored;
        public int RestoreFailed;
        public int Redeposited;
        public int Stranded;           // entry removed, item left on the ship
        public int Vanished;           // temp already gone
        public bool Skipped;           // nested call, no-op
        public readonly List<string> Warnings = new List<string>();
    }
}
