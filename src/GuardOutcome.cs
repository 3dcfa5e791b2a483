using System.Collections.Generic;

namespace LocalDeposit
{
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
