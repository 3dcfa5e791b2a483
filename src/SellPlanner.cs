using System;
using System.Collections.Generic;

namespace LocalDeposit;

// Pure selection logic for /sell, kept free of Unity, game and network types.
// A handle is simply the item's index in the candidate list.
internal static class SellPlanner
{
    // The company pays this fraction of an item's scrap value when you SELL it, so what the
    // player receives for a raw value v is v * rate, truncated.
    public static int CreditsFor(int rawSum, float rate)
    {
        // Truncates: 999 * 0.8 = 799.2 gives 799.
        return (int)(rawSum * rate);
    }

    // Smallest raw total R with CreditsFor(R, rate) >= credits: the smallest selection whose
    // sale pays at least what was requested. CreditsFor(R - 1, rate) is then below the request.
    // Returns int.MaxValue when no selection can get there; 0 credits needs nothing.
    public static int MinRawFor(int credits, float rate)
    {
        if (credits <= 0) return 0;
        if (rate <= 0f) return int.MaxValue;
        double c = Math.Ceiling(credits / (double)rate);
        // Values above half of int.MaxValue are refused, so later sums of r with an item value
        // stay inside int.
        if (c > int.MaxValue / 2) return int.MaxValue;
        int r = (int)c;
        while (CreditsFor(r, rate) < credits) r++;          // guard floating point
        while (r > 0 && CreditsFor(r - 1, rate) >= credits) r--; // never sell more than needed
        return r;
    }

    // The sale never goes under target; as close as possible over it (overtime not computed).
    // values: raw value per candidate (<= 0 candidates ignored);
    // priority (optional): when two selections reach the same total, the one holding more
    // priority items wins; no one is ever added just to gain priority.
    // Finds a subset whose sum is in [target, target + maxRaw]: exact DP over the sums that
    // can still matter, falling back to a largest-first pass only when the item count times
    // the table size would be too heavy.
    // Returns indices into values, or null when even taking everything stays below target.
    public static List<int> Pick(IList<int> values, int target, IList<bool> priority = null)
    {
        var result = new List<int>();
        if (target <= 0) return result;

        int n = values.Count;
        long total = 0;
        int maxRaw = 0;
        for (int i = 0; i < n; i++)
        {
            if (values[i] <= 0) continue;
            total += values[i];
            if (values[i] > maxRaw) maxRaw = values[i];
        }
        if (total < target) return null;

        // Any subset that reaches target without a needless item ends below target + maxRaw, so
        // sums above cap never need tracking.
        long cap = (long)target + maxRaw;
        // The take table has n * (cap + 1) bits. At 200M bits it is about 25 MB, and larger tables
        // use the greedy pass instead.
        if (cap > int.MaxValue / 2 || (long)n * (cap + 1) > 200_000_000L)
        {
            return Greedy(values, target, priority);
        }

        int cap32 = (int)cap;
        // bestCount[s] = most priority items among selections summing exactly s, -1 = unreachable
        var bestCount = new int[cap32 + 1];
        for (int i = 0; i <= cap32; i++) bestCount[i] = -1;
        bestCount[0] = 0;
        long stride = cap32 + 1;
        // One bit per item and sum marks whether item i improved sum s. Backtracking reads these
        // bits.
        var take = new ulong[(int)((n * stride + 63) / 64)];

        for (int i = 0; i < n; i++)
        {
            int v = values[i];
            if (v <= 0) continue;
            int p = priority != null && priority[i] ? 1 : 0;
            // Going downward over s uses each item at most once (0/1 knapsack).
            for (int s = cap32; s >= v; s--)
            {
                int prev = bestCount[s - v];
                // A strictly better priority count is needed, so ties keep the earlier item and
                // each path stays consistent.
                if (prev < 0 || prev + p <= bestCount[s]) continue;
                bestCount[s] = prev + p;
                long bit = i * stride + s;
                take[(int)(bit >> 6)] |= 1UL << (int)(bit & 63);
            }
        }

        int chosenSum = -1;
        // The first reachable sum at or above target is the smallest overshoot.
        for (int s = target; s <= cap32; s++)
        {
            if (bestCount[s] >= 0) { chosenSum = s; break; }
        }
        if (chosenSum < 0) return Greedy(values, target, priority);

        // Going backward from the last item, a set bit means item i was the last update for s.
        // Subtracting its value rebuilds the subset.
        for (int i = n - 1, s = chosenSum; i >= 0 && s > 0; i--)
        {
            long bit = i * stride + s;
            if ((take[(int)(bit >> 6)] & 1UL << (int)(bit & 63)) == 0) continue;
            result.Add(i);
            s -= values[i];
        }
        return result;
    }

    // Fallback for large inputs: largest first, then drop anything the rest cover.
    private static List<int> Greedy(IList<int> values, int target, IList<bool> priority)
    {
        // Priority items come first, then larger values. Items are taken until target is covered.
        var pool = new List<int>();
        for (int i = 0; i < values.Count; i++) if (values[i] > 0) pool.Add(i);
        pool.Sort((x, y) =>
        {
            int px = priority != null && priority[x] ? 0 : 1;
            int py = priority != null && priority[y] ? 0 : 1;
            if (px != py) return px.CompareTo(py);
            return values[y].CompareTo(values[x]); // then largest first
        });
        var chosen = new List<int>();
        long sum = 0;
        foreach (var i in pool)
        {
            if (sum >= target) break;
            chosen.Add(i);
            sum += values[i];
        }
        // unprioritized first, then smallest first, to drop any the rest already cover
        chosen.Sort((x, y) =>
        {
            int px = priority != null && priority[x] ? 1 : 0;
            int py = priority != null && priority[y] ? 1 : 0;
            if (px != py) return px.CompareTo(py);
            return values[x].CompareTo(values[y]);
        });
        for (int k = 0; k < chosen.Count; )
        {
            if (sum - values[chosen[k]] >= target)
            {
                sum -= values[chosen[k]];
                chosen.RemoveAt(k);
            }
            else k++;
        }
        return chosen;
    }

    // When the selection overshoots target, ONE chosen item can instead be split: the
    // overshoot stays on the ship as 'keep' and the rest of that item is sold. Only items
    // worth more than the overshoot qualify; unprioritized ones are preferred, then the
    // smallest. splitIndex is the chosen entry of 'pick'.
    public static bool TrySplit(IList<int> values, IList<bool> priority,
        IList<int> pick, int target, out int splitIndex, out int keep)
    {
        splitIndex = -1;
        keep = 0;
        if (pick == null) return false;

        long chosen = 0;
        foreach (int i in pick) chosen += values[i];
        // Example: a pick of 300 + 120 with a target of 380 gives an overshoot of 40.
        long over = chosen - target;
        if (over <= 0 || over >= int.MaxValue) return false; // nothing to gain, or too large

        int best = -1;
        for (int j = 0; j < pick.Count; j++)
        {
            int i = pick[j];
            // The item must be worth more than the overshoot, so the sold part stays positive.
            if (values[i] <= over) continue; // the item is not worth more than the overshoot
            if (best < 0)
            {
                best = j;
                continue;
            }
            int cur = pick[best];
            bool ip = priority != null && priority[i];
            bool cp = priority != null && priority[cur];
            if (ip != cp)
            {
                if (!ip) best = j; // a prioritized item is never preferred for splitting
            }
            else if (values[i] < values[cur]) best = j;
        }
        if (best < 0) return false;

        splitIndex = pick[best];
        keep = (int)over;
        return true;
    }

    // Amounts with an optional "k" suffix ("1.2k"); '+' and '-' join several parts, '*'
    // binding tighter ("1k*2+500-200").
    public static bool TryParseAmount(string text, out int amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        long total = 0;
        long term = 0;
        int at = 0;
        foreach (var part in text.Split('+', '-', '*'))
        {
            // The sign or '*' in front of this number; the first number has none.
            char op = at == 0 ? '+' : text[at - 1];
            at += part.Length + 1;
            var p = part.Trim().ToLowerInvariant();
            if (p.Length == 0) return false;
            double mult = 1;
            if (p.EndsWith("k"))
            {
                mult = 1000;
                p = p.Substring(0, p.Length - 1);
            }
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) || d < 0)
            {
                return false;
            }
            // Each part is rounded to a whole credit, so "1.2k" gives 1200 and "0.4" gives 0. A
            // total of 0 or less returns false.
            double n = Math.Round(d * mult);
            // A '*' scales the last term, so that term comes off the total and goes back on
            // multiplied. Numbers and terms share the cap below, which keeps the product in long.
            if (n > int.MaxValue / 2) return false;
            if (op == '*') { total -= term; term *= (long)n; }
            else term = op == '-' ? -(long)n : (long)n;
            if (Math.Abs(term) > int.MaxValue / 2) return false;
            total += term;
            // The total is capped at half of int.MaxValue, the same limit MinRawFor and Pick use.
            if (total > int.MaxValue / 2) return false;
        }
        amount = (int)total;
        return amount > 0;
    }

    // The days the overtime formula counts. The bonus the game pays comes out 15 short of the
    // formula with the days the terminal shows, so one day fewer is counted, never below 0.
    public static int RealDays(int daysUntilDeadline, float globalTimeAtEndOfDay)
    {
        return Math.Max(0, daysUntilDeadline - 1);
    }

    // The overtime bonus paid when the quota period ends: (fulfilled - quota) / 5 + 15 per day,
    // in whole credits; 0 while the quota is not exceeded.
    public static int OvertimeFor(int profitQuota, int quotaFulfilled, int days)
    {
        long over = (long)quotaFulfilled - profitQuota;
        if (over <= 0) return 0;
        return (int)Math.Max(0, Math.Min(int.MaxValue, over / 5 + 15L * days));
    }

    // The credits to sell now so that what counts reaches amount: -e counts the terminal's
    // credits; -o counts the new overtime this sale adds; -eo counts both and the overtime
    // already earned. 0 or less means nothing needs selling. Seller's plan line is
    // existing + overtime already earned + this + new overtime = amount.
    public static int CreditsNeeded(int amount, int existing, bool existingOnly, bool overtimeOnly,
        int profitQuota, int quotaFulfilled, int days)
    {
        long need = amount;
        if (existingOnly) need -= existing;
        int earned = OvertimeFor(profitQuota, quotaFulfilled, days);
        if (existingOnly && overtimeOnly) need -= earned;
        if (need <= 0) return 0;
        if (!overtimeOnly) return (int)need;
        // Selling more never lowers the overtime, so the smallest sale that reaches the need is
        // found by halving: sold + new overtime >= need holds at need itself.
        int lo = 0, hi = (int)need;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            long counted = (long)mid + OvertimeFor(profitQuota, (int)Math.Min(int.MaxValue, (long)quotaFulfilled + mid), days) - earned;
            if (counted >= need) hi = mid;
            else lo = mid + 1;
        }
        return lo;
    }
}
