/*
 * Drives the tool commands end to end through a test world: each test builds a World from TestHost
 * with a keep setting, spawns items in chosen places, types chat commands and then checks the
 * reply text, the static Ledger counts, the terminal's credits and orders, and where each item
 * ended up. The helpers build the two common ship layouts, read item places in sorted order, find
 * a store index, and rewrite the tool config the way a player would. Buy commands only preview and
 * queue a Pending action, so a test must type /c before anything is spent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace LocalDeposit.Tests
{
    public class ToolTests
    {
        // Issue 3's ship: Flashlight keep 2, four flashlights on the ship and one in the cruiser.
        static World FlashlightShip()
        {
            // Five flashlights against a keep of 2, so three are above keep, but only the four on
            // the ship can be taken.
            World w = TestHost.NewWorld(toolKeep: "Flashlight = 2");
            // The cruiser's first, so the deposit meets it before the ship's.
            w.Spawn("Flashlight", 0, World.Place.Cruiser);
            for (int i = 0; i < 4; i++) w.Spawn("Flashlight", 0);
            return w;
        }

        static string[] Places(World w, string item)
        {
            // Places are sorted so the expected arrays don't depend on spawn or deposit order; the
            // length gives how many of that item still exist in the world.
            return w.Items().Where(g => g.itemProperties.itemName == item).Select(w.PlaceOf).OrderBy(p => p).ToArray();
        }

        // As a player changes a keep amount: edit the tool config file, which the plug-in then
        // reads as it does when it loads.
        static void SetKeep(string tool, int keep)
        {
            string path = Path.Combine(Paths.ConfigPath, "LorlaRo.LocalDeposit.ToolDeposit.cfg");
            // (?m) lets ^ and $ match each line, and Regex.Escape keeps the tool name literal; if
            // no line for the tool exists, the file is written back unchanged and the keep stays
            // as it was.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^" + Regex.Escape(tool) + " = .*$", tool + " = " + keep));
            // A new ConfigFile is read from the edited file and swapped into Plugin.ToolCfg,
            // because the commands read keeps from there; editing the file alone would leave the
            // old values in use.
            Plugin.ToolCfg = new ToolConfig(new ConfigFile(path, true));
        }

        // ---- Job 6: /tools -l | -d | -u | -r ----

        [Fact]
        public void ToolsListShowsShipKeepAndStoredPerTool()
        {
            World w = FlashlightShip();

            string reply = w.Type("/tools -l");
            // The row reads ship/keep (stored); the 5 includes the cruiser's flashlight, and a
            // tool with no keep line still gets a row shown as skip.
            Assert.Contains("  Flashlight 5/2 (0)\n", reply);
            Assert.Contains("  Shovel 0/skip (0)\n", reply);
            Assert.Contains("Tools stored: 0.", reply);
            // Listing moves nothing.
            Assert.Equal(5, Places(w, "Flashlight").Length);
        }

        [Fact]
        public void ToolsDepositStoresThoseAboveKeepAndLeavesTheCruisers()
        {
            World w = FlashlightShip();

            string reply = w.Type("/tools -d");
            // 5 counted minus keep 2 gives 3, all taken from the ship's four, which leaves one on
            // the ship beside the cruiser's.
            Assert.Contains("Deposited 3 tools:\n  3x Flashlight\n", reply);
            // The table shows what is left on the ship after the deposit.
            Assert.Contains("  Flashlight 2/2 (3)\n", reply);
            Assert.Equal(3, Ledger.ToolCount);
            Assert.Equal(0, Ledger.TotalValue);
            Assert.Equal(new[] { "cruiser", "ship" }, Places(w, "Flashlight"));
        }

        [Fact]
        public void DepositToolsThenListNamesTheStoredTools()
        {
            World w = FlashlightShip();
            // /deposit -t reaches the same tool deposit as /tools -d.
            Assert.Contains("Deposited 3 tools:", w.Type("/deposit -t"));

            string reply = w.Type("/deposit -t -l");
            Assert.StartsWith("Deposited tools:\n  3x Flashlight\nTotal: 3.\n", reply);
            Assert.Equal(2, Places(w, "Flashlight").Length);
        }

        [Fact]
        public void RestockBringsToolsBackUpToTheNewKeepThenUndepositReturnsTheRest()
        {
            World w = FlashlightShip();
            w.Type("/tools -d");
            // After the deposit 2 are on hand and 3 stored; raising the keep to 4 makes the
            // restock bring back 4 - 2 = 2 and leave 1 stored.
            SetKeep("Flashlight", 4);

            string reply = w.Type("/tools -r");
            Assert.Contains("Restocked 2 tools:\n  2x Flashlight\n", reply);
            Assert.Contains("  Flashlight 4/4 (1)\n", reply);
            Assert.Equal(1, Ledger.ToolCount);
            Assert.Equal(new[] { "cruiser", "ship", "ship", "ship" }, Places(w, "Flashlight"));

            reply = w.Type("/undeposit -t");
            Assert.Contains("Restored 1 tool.\nTools still deposited: 0.\n", reply);
            // Ledger.Count covers every entry, so zero means nothing of any kind is left stored.
            Assert.Equal(0, Ledger.Count);
            Assert.Equal(5, Places(w, "Flashlight").Length);
        }

        [Fact]
        public void ToolsUndepositBringsEveryStoredToolBack()
        {
            World w = FlashlightShip();
            w.Type("/tools -d");

            string reply = w.Type("/tools -u");
            Assert.Contains("Restored 3 tools.", reply);
            Assert.Equal(0, Ledger.ToolCount);
            // Restored tools land on the ship; the cruiser's flashlight was never taken.
            Assert.Equal(new[] { "cruiser", "ship", "ship", "ship", "ship" }, Places(w, "Flashlight"));
        }

        // ---- Job 6: /tools -b (issue 4: Flashlight keep 3, one on the ship) ----

        static World ShortOfTwoFlashlights()
        {
            // One on hand against a keep of 3 leaves the ship two flashlights short.
            World w = TestHost.NewWorld(toolKeep: "Flashlight = 3");
            w.Spawn("Flashlight", 0);
            return w;
        }

        static int StoreIndex(World w, string item)
        {
            // The store index keys buyableItemsList, itemSalesPercentages and
            // orderedItemsFromTerminal alike; -1 means the item is not sold.
            return Array.FindIndex(w.Terminal.buyableItemsList, i => i.itemName == item);
        }

        [Fact]
        public void ToolsBuyPreviewsAtTheTerminalsPriceThenConfirmBuys()
        {
            World w = ShortOfTwoFlashlights();
            int flashlight = StoreIndex(w, "Flashlight");
            // On sale at 60%: $15 becomes $9.
            w.Terminal.itemSalesPercentages[flashlight] = 60;

            string reply = w.Type("/tools -b");
            Assert.StartsWith("preview", reply);
            // 2 x $9 = $18, and the world's $60 less $18 leaves $42; the preview spends nothing
            // and orders nothing.
            Assert.Contains("Would buy 2 tools for $18:\n  2x Flashlight ($9 each)\nCredits left: $42.\n", reply);
            Assert.Contains(Pending.Prompt, reply);
            Assert.Equal(60, w.Terminal.groupCredits);
            Assert.Empty(w.Terminal.orderedItemsFromTerminal);

            reply = w.Type("/c");
            Assert.Contains("Bought 2 tools for $18:", reply);
            Assert.Equal(42, w.Terminal.groupCredits);
            // An order is one store index per item bought, and the dropship count rises by the
            // same two.
            Assert.Equal(new[] { flashlight, flashlight }, w.Terminal.orderedItemsFromTerminal);
            Assert.Equal(2, w.Terminal.numberOfItemsInDropship);
            Assert.False(Pending.Active);

            // The two on order count, so nothing is bought twice; with a keep of 4 one is still short.
            Assert.StartsWith("Nothing to buy.", w.Type("/tools -b"));
            Assert.Equal(42, w.Terminal.groupCredits);
            // With keep 4, one on the ship plus two on order makes 3, so one more is bought, still
            // at the sale price.
            SetKeep("Flashlight", 4);
            Assert.Contains("Would buy 1 tool for $9:\n  1x Flashlight ($9 each)\n", w.Type("/tools -b"));
        }

        [Fact]
        public void ToolsBuyWithACapBelowThePriceBuysNothingAndSaysWhy()
        {
            World w = ShortOfTwoFlashlights();

            string reply = w.Type("/tools -b:10");
            // The cap of $10 is below the full $15 price, so the reply names both figures and
            // nothing is queued.
            Assert.StartsWith("Not enough credits: you can spend $10 of your $60 and the cheapest tool you are short of costs $15. Nothing was bought.\n", reply);
            Assert.False(Pending.Active);
            Assert.Equal(60, w.Terminal.groupCredits);
            Assert.Equal(0, w.Terminal.numberOfItemsInDropship);
        }

        [Fact]
        public void ToolsBuyLeavingCreditsCountsTheOvertime()
        {
            World w = ShortOfTwoFlashlights();
            w.Terminal.groupCredits = 100;
            // $2500 over the $130 quota with 3 days left (2 real): 2500 / 5 + 15 * 2 = $530 overtime.
            w.Time.quotaFulfilled = 2630;

            // A negative amount keeps that many credits back: 100 - 600 leaves nothing to spend
            // without overtime, shown as $0.
            Assert.StartsWith("Not enough credits: you can spend $0", w.Type("/tools -b:-600"));
            // 100 + 530 - 600 = $30 may be spent: both flashlights.
            string reply = w.Type("/tools -bo:-600");
            // 2 x $15 = $30 fits the $30 allowed; credits left count only the real $100, not the
            // overtime.
            Assert.Contains("Would buy 2 tools for $30:", reply);
            Assert.Contains("Credits left: $70.", reply);
        }

        [Fact]
        public void ToolsBuyWithAMalformedAmountAnswersTheProblemAndTheUsage()
        {
            World w = ShortOfTwoFlashlights();

            string reply = w.Type("/tools -b:x");
            // A malformed amount is answered with the problem and the usage, and no purchase is
            // queued.
            Assert.StartsWith("'-b:x' needs a whole number of credits after the colon.\n", reply);
            Assert.Contains("/tools -l   list every tool: ship/keep (stored)\n", reply);
            Assert.False(Pending.Active);
            Assert.Equal(60, w.Terminal.groupCredits);
        }

        // ---- The rules the tool jobs rest on ----

        [Fact]
        public void ToolWithKeepMinusOneShowsSkipAndIsNeverStored()
        {
            World w = TestHost.NewWorld(toolKeep: "Shovel = -1");
            w.Spawn("Shovel", 0);
            w.Spawn("Shovel", 0);

            // A keep of -1 means the tool is never stored, however many are on the ship.
            string reply = w.Type("/tools -d");
            Assert.StartsWith("Nothing to deposit.", reply);
            Assert.Contains("  Shovel 2/skip (0)\n", reply);
            Assert.Equal(0, Ledger.Count);
            Assert.Equal(2, Places(w, "Shovel").Length);
        }

        [Fact]
        public void AnEmptyBatteryIsLeftOnTheShipWithItsOwnLine()
        {
            World w = TestHost.NewWorld(toolKeep: "Flashlight = 0");
            GrabbableObject dead = w.Spawn("Flashlight", 0);
            // With keep 0 both would go; the empty one is held back and reported on its own line.
            dead.insertedBattery.empty = true;
            w.Spawn("Flashlight", 0);

            string reply = w.Type("/deposit -t");
            Assert.Contains("Deposited 1 tool:\n  1x Flashlight\n", reply);
            Assert.Contains("Left on ship (empty battery):\n  1x Flashlight\n", reply);
            // The flashlight with the empty battery is still among the world's items.
            Assert.Contains(dead, w.Items());
            Assert.Equal(1, Ledger.ToolCount);
        }

        [Fact]
        public void AScrapTypeToolKeepsItsScrapValueThroughTheLedger()
        {
            // A shotgun spawned with scrap value 80 is stored as a tool entry that carries that
            // value, and gets it back on undeposit.
            World w = TestHost.NewWorld(toolKeep: "Shotgun = 0");
            w.Spawn("Shotgun", 80);

            Assert.Contains("1x Shotgun", w.Type("/deposit -t"));
            LedgerEntry e = Assert.Single(Ledger.Entries);
            Assert.True(e.Tool);
            Assert.Equal(80, e.Value);

            w.Type("/undeposit -t");
            Assert.Equal(80, Assert.Single(w.Items(), g => g.itemProperties.itemName == "Shotgun").scrapValue);
        }

        [Fact]
        public void AToolInABeltBagCountsTowardKeepButStays()
        {
            World w = TestHost.NewWorld(toolKeep: "Flashlight = 2");
            // Spawned first, so the deposit meets it before the ship's flashlights.
            GrabbableObject inBag = w.Spawn("Flashlight", 0, World.Place.Bag);
            w.Spawn("Flashlight", 0);
            w.Spawn("Flashlight", 0);

            Assert.Contains("  Flashlight 3/2 (0)\n", w.Type("/tools -l"));
            string reply = w.Type("/tools -d");
            Assert.Contains("Deposited 1 tool:\n  1x Flashlight\n", reply);
            Assert.Contains("in a belt bag 1", reply);
            Assert.Equal("bag", w.PlaceOf(inBag));
            Assert.Equal(new[] { "bag", "ship" }, Places(w, "Flashlight"));
        }

        [Fact]
        public void BuyingStopsAtTheDropshipsTwelveItems()
        {
            World w = ShortOfTwoFlashlights();
            // With 11 already in the dropship only one more fits; the second flashlight is
            // reported as still short.
            w.Terminal.numberOfItemsInDropship = 11;

            string reply = w.Type("/tools -b");
            Assert.Contains("Would buy 1 tool for $15:", reply);
            Assert.Contains("Still short (credits or dropship room): 1x Flashlight.", reply);
        }

        [Fact]
        public void ToolsTakesOneOptionAtATime()
        {
            World w = FlashlightShip();

            // Two options are refused before any of them runs, so nothing is stored.
            string reply = w.Type("/tools -d -r");
            Assert.StartsWith("Use one option at a time.\n/tools -l", reply);
            Assert.Equal(0, Ledger.Count);
            Assert.Equal(5, Places(w, "Flashlight").Length);
        }

        [Fact]
        public void StoredToolsArePutBackWhenTheShipGetsReadyToLand()
        {
            World w = FlashlightShip();
            w.Spawn("Bell", 40);
            // The bell is stored as scrap first, then the three spare flashlights as tools.
            w.Type("/deposit");
            w.Type("/tools -d");

            // Getting ready to land returns only tool entries; the message goes to TestHost.Output
            // rather than to a command reply.
            w.Round.SetShipReadyToLand();
            Assert.Equal(0, Ledger.ToolCount);
            // Scrap stays stored.
            Assert.Equal(1, Ledger.ScrapCount);
            Assert.Equal(5, Places(w, "Flashlight").Length);
            Assert.Contains("3 tools put back on the ship.", TestHost.Output.ToString());
        }
    }
}
