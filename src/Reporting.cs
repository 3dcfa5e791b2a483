/*
 * Holds results as plain data. DepositReport tallies a deposit run, and its Skipped counts are
 * kept in key order. RestoreReport tallies restored and failed items with their values.
 */
using System.Collections.Generic;

namespace LocalDeposit
{
    internal sealed class DepositReport
    {
        public int Count;
        public int Value;
        public int Failed;
        public int IgnoredOutsideShip;
        public bool Refused;
        public string RefusedReason;
        public readonly SortedDictionary<string, int> Skipped = new SortedDictionary<string, int>();
    }

    internal sealed class RestoreReport
    {
        public int Restored;
        public int RestoredValue;
        public int Failed;
        public int FailedValue;
        public string Problem;
    }
}
