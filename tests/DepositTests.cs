/*
 * Runs one full deposit and undeposit cycle: ship scrap worth $40 and $60 enters the ledger as
 * $100 and leaves the ship, then comes back with the same two values, leaving the ledger empty.
 */
using System.Linq;
using Xunit;

namespace LocalDeposit.Tests
{
    public class DepositTests
    {
        [Fact]
        public void DepositThenUndepositMovesShipScrapThroughTheLedger()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);

            string reply = w.Type("/deposit");
            Assert.Contains("Deposited 2 items worth $100.", reply);
            Assert.Equal(100, Ledger.TotalValue);
            Assert.Empty(w.Items());
            // The default colour is Rainbow: a tag before every character.
            Assert.EndsWith("$100", TestHost.Plain(w.TopRight));

            reply = w.Type("/undeposit");
            Assert.Contains("Restored 2 items worth $100.", reply);
            Assert.Equal(0, Ledger.Count);
            // The values are sorted, so the check does not depend on the order the items come back
            // in.
            Assert.Equal(new[] { 40, 60 }, w.Items().Select(g => g.scrapValue).OrderBy(v => v));
        }
    }
}
