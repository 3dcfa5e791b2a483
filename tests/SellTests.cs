using System.Linq;
using UnityEngine;
using Xunit;

namespace LocalDeposit.Tests
{
    public class SellTests
    {
        [Fact]
        public void SellQuotaPreviewsThenTheDeskSellsLooseAndDepositedScrap()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Clock", 100);
            w.Type("/deposit");
            GrabbableObject bell = w.Spawn("Bell", 150);
            w.GoToCompany(0.77f);

            // Quota 130 needs $169 raw at 77%. Clock 100 (deposited) + Bell 150 overshoot by 81,
            // so the Bell (not on the priority list, unlike the Clock) is split and keeps 81.
            string reply = w.Type("/sell quota");
            Assert.Contains("preview - nothing would be sold yet\nWould sell 2 items (1 deposited) for $130 at 77%. Part of a Bell: $53 sold, 81 stays.", reply);
            Assert.Equal(1, Ledger.Count);
            Assert.Equal(150, bell.scrapValue);

            Assert.Contains("Selling 2 items (1 deposited) for $130 at 77%.", w.Type("/c"));
            Assert.Equal(60, w.Terminal.groupCredits);
            Loop.RunSeconds(8f);

            // The desk got the sold part of the Bell (69) and the Clock: (int)(169 * 0.77) = 130.
            Assert.Equal(190, w.Terminal.groupCredits);
            Assert.Equal(130, w.Time.quotaFulfilled);
            Assert.Equal(0, Ledger.Count);
            Assert.Equal(new[] { bell }, w.Items());
            Assert.Equal(81, bell.scrapValue);
            Assert.False(Seller.Active);
        }

        [Fact]
        public void SellListsAddAndRemoveNamesOrTheHeldItem()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40, World.Place.Held);

            Assert.Contains("Added 'Bell' to the sell blacklist.", w.Type("/sell bl +"));
            Assert.True(Plugin.Cfg.IsSellBlacklisted("Bell"));
            Assert.Contains("Added 'gold bar' to the sell priority list.", w.Type("/sell pr + gold bar"));
            Assert.True(Plugin.Cfg.IsSellPriority("GoldBar"));
            Assert.Contains("Removed 'clock' from the sell priority list.", w.Type("/sell pr - clock"));
            Assert.False(Plugin.Cfg.IsSellPriority("Clock"));
            Assert.Contains("'clock' is not in the sell priority list", w.Type("/sell pr - clock"));
            Assert.StartsWith("Sell blacklist: ShotgunItem, KnifeItem, GiftBox, Bell\n", w.Type("/sell bl"));
        }

        // Issue 5: the amount forms /sell's help names, planned at the Company.
        [Fact]
        public void SellAmountFormsPlanForTheirTotal()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 5000);
            w.GoToCompany();

            Assert.Contains("Would sell 1 item for $500 at 100%. Part of a Bell: $500 sold, 4500 stays.", w.Type("/sell 400+300-200"));
            Assert.Contains("Would sell 1 item for $2000 at 100%.", w.Type("/sell 1k*2"));
            Assert.Contains("'1k**2' is not a valid amount.", w.Type("/sell 1k**2"));
            Assert.Equal(5000, w.Items().Single().scrapValue);
        }

        // Issue 5: over the quota with days left, -o counts the overtime a sale adds; -e counts
        // the terminal's credits.
        [Fact]
        public void SellAmountWithOvertimeOrCreditsSellsLess()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 5000);
            w.GoToCompany();
            w.Time.profitQuota = 130;
            w.Time.quotaFulfilled = 200;
            w.Time.daysUntilDeadline = 3;

            Assert.Contains("Would sell 1 item for $1000 at 100%.", w.Type("/sell 1000"));
            // 2 days counted: overtime goes from 70/5 + 30 = 44 to (70 + 834)/5 + 30 = 210, so the
            // sale of 834 earns 166 more and the plan adds up to 1000.
            string reply = w.Type("/sell 1000 -o");
            Assert.Contains("Would sell 1 item for $834 at 100%.", reply);
            Assert.Contains("Plan: $834 sold now + about $166 new overtime = $1000.", reply);

            w.Terminal.groupCredits = 1000;
            Assert.StartsWith("You already have enough for $1000: $1000 in the terminal.\n", w.Type("/sell 1000 -e"));
            Assert.False(Pending.Active);
            Assert.Equal(5000, w.Items().Single().scrapValue);
        }

        [Fact]
        public void MergeOutsidePreviewsThenMakesOneItemWorthTheTotal()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Rubber ducky", 20);
            w.Type("/deposit");
            w.Spawn("Bell", 70);
            w.Spawn("Clock", 60, World.Place.Outside);
            GrabbableObject knife = w.Spawn("Kitchen knife", 30);

            // The knife is blacklisted and stays; -o takes the Clock lying outside. The new item
            // appears where the most valuable source was (the Bell, on the ship).
            string reply = w.Type("/merge -o");
            Assert.Contains("preview - nothing would be merged yet\nWould merge 3 items (1 deposited) into 1 Heart container worth $150.", reply);
            Assert.Equal(3, w.Items().Count);

            Assert.Contains("Merged 3 items into 1 Heart container worth $150.", w.Type("/c"));
            Loop.Step();
            Assert.Equal(0, Ledger.Count);
            GrabbableObject merged = w.Items().Single(g => g != knife);
            Assert.Equal("Heart container", merged.itemProperties.itemName);
            Assert.Equal(150, merged.scrapValue);
            Assert.Equal("ship", w.PlaceOf(merged));
        }

        [Fact]
        public void DropSplitsAnItemAndConservesValue()
        {
            World w = TestHost.NewWorld();
            GrabbableObject bell = w.Spawn("Bell", 500);
            GrabbableObject clock = w.Spawn("Clock", 100);

            // Quota 130 at 100%: the smallest item worth more is the Bell.
            Assert.StartsWith("Dropped a Bell worth $130 (the quota needs $130).\nThe Bell it came from has $370 left.\n", w.Type("/drop -q"));
            Assert.Equal(370, bell.scrapValue);
            GrabbableObject dropped = w.Items().Single(g => g != bell && g != clock);
            Assert.Equal(130, dropped.scrapValue);
            Assert.Equal("Bell", dropped.itemProperties.itemName);

            Assert.StartsWith("Dropped a Clock worth $60.\nThe Clock it came from has $40 left.\n", w.Type("/drop 60"));
            Assert.Equal(600, w.Items().Sum(g => g.scrapValue));
            Assert.Contains("No item is worth more than $1000 to split. The biggest is $370.", w.Type("/drop 1000"));
            Assert.Equal(4, w.Items().Count);
        }
    }
}
