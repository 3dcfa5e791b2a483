using System.Collections.Generic;
using Xunit;

namespace LocalDeposit.Tests
{
    public class SellPlannerTests
    {
        static List<int> Sorted(List<int> l) { l.Sort(); return l; }

        [Fact]
        public void PickTakesTheClosestOvershootPrefersPriorityOnATieAndIsNullWhenShort()
        {
            // 60 + 45 = 105 beats 100 + 45 = 145 and 100 + 60 = 160.
            Assert.Equal(new[] { 0, 1 }, Sorted(SellPlanner.Pick(new[] { 60, 45, 100 }, 104)));
            // 60 + 40 and 100 both make 100 exactly; the priority item decides.
            Assert.Equal(new[] { 0, 1 }, Sorted(SellPlanner.Pick(new[] { 60, 40, 100 }, 100)));
            Assert.Equal(new[] { 2 }, SellPlanner.Pick(new[] { 60, 40, 100 }, 100, new[] { false, false, true }));
            Assert.Null(SellPlanner.Pick(new[] { 10, 20 }, 31));
            Assert.Empty(SellPlanner.Pick(new[] { 10 }, 0));
            // Sums too large for the exact table go through the largest-first pass, which drops
            // the 5 the billion already covers.
            Assert.Equal(new[] { 0 }, SellPlanner.Pick(new[] { 1_000_000_000, 5 }, 600_000_000));
        }

        [Fact]
        public void TrySplitKeepsTheOvershootOnTheSmallestUnprioritizedItemBigEnough()
        {
            int[] values = { 300, 120, 30 };
            Assert.True(SellPlanner.TrySplit(values, null, new[] { 0, 1 }, 380, out int idx, out int keep));
            Assert.Equal((1, 40), (idx, keep));
            Assert.True(SellPlanner.TrySplit(values, new[] { false, true, false }, new[] { 0, 1 }, 380, out idx, out keep));
            Assert.Equal((0, 40), (idx, keep));
            // No overshoot, or no item worth more than it.
            Assert.False(SellPlanner.TrySplit(values, null, new[] { 0, 1 }, 420, out _, out _));
            Assert.False(SellPlanner.TrySplit(new[] { 30, 30 }, null, new[] { 0, 1 }, 25, out _, out _));
        }

        [Fact]
        public void MinRawForIsTheSmallestRawThatPaysTheRequest()
        {
            // At 77% (a float just under 0.77) 1000 credits need 1299 raw: 1298 pays 999.
            int r = SellPlanner.MinRawFor(1000, 0.77f);
            Assert.Equal(1299, r);
            Assert.True(SellPlanner.CreditsFor(r, 0.77f) >= 1000);
            Assert.True(SellPlanner.CreditsFor(r - 1, 0.77f) < 1000);
            Assert.Equal(0, SellPlanner.MinRawFor(0, 0.77f));
            Assert.Equal(int.MaxValue, SellPlanner.MinRawFor(10, 0f));
            Assert.Equal(int.MaxValue, SellPlanner.MinRawFor(1_000_000_000, 0.5f));
        }

        [Fact]
        public void TryParseAmountReadsSumsProductsAndKAndRefusesTheRest()
        {
            int Parse(string text) => SellPlanner.TryParseAmount(text, out int amount) ? amount : -1;
            // '*' binds tighter than '+' and '-'; each part is rounded to a whole credit.
            Assert.Equal(5, Parse("10-2*3+1"));
            Assert.Equal(24, Parse("2*3*4"));
            Assert.Equal(1202, Parse("1.2k + 1.6"));
            Assert.Equal(1073741823, Parse("1073741823"));
            // A total of 0 or less, a number, term or total over the cap, and malformed text.
            Assert.Equal(-1, Parse("0.4"));
            Assert.Equal(-1, Parse("100-200"));
            Assert.Equal(-1, Parse("1073741824"));
            Assert.Equal(-1, Parse("40000*40000"));
            Assert.Equal(-1, Parse("600000000+600000000"));
            Assert.Equal(-1, Parse(""));
            Assert.Equal(-1, Parse("1++2"));
            Assert.Equal(-1, Parse("5x"));
        }

        [Fact]
        public void OvertimeAndRealDaysFollowTheGamesFormula()
        {
            Assert.Equal(2, SellPlanner.RealDays(3, 0f));
            Assert.Equal(0, SellPlanner.RealDays(0, 0f));
            Assert.Equal(0, SellPlanner.OvertimeFor(130, 130, 3));
            // 107 over: 107 / 5 = 21 in whole credits, + 15 per day.
            Assert.Equal(51, SellPlanner.OvertimeFor(130, 237, 2));
            Assert.Equal(0, SellPlanner.OvertimeFor(130, 135, -1));
        }

        [Fact]
        public void CreditsNeededCountsCreditsOvertimeOrBoth()
        {
            Assert.Equal(1000, SellPlanner.CreditsNeeded(1000, 300, false, false, 130, 200, 2));
            Assert.Equal(700, SellPlanner.CreditsNeeded(1000, 300, true, false, 130, 200, 2));
            Assert.Equal(0, SellPlanner.CreditsNeeded(1000, 1200, true, false, 130, 200, 2));
            // Under the quota of 500, a sale of 892 passes it by 392: 892 + 392/5 + 30 = 1000,
            // and 891 falls one short.
            Assert.Equal(892, SellPlanner.CreditsNeeded(1000, 300, false, true, 500, 0, 2));
            // 300 in the terminal + 44 overtime earned + 547 sold + (617/5 + 30 - 44 = 109) = 1000.
            Assert.Equal(547, SellPlanner.CreditsNeeded(1000, 300, true, true, 130, 200, 2));
        }
    }
}
