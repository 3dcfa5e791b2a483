/*
 * Tests the host's terminal commands in a test world: w.Type returns the reply each command
 * prints, checked together with the ledger, the items on the ship and the [chat] lines in
 * TestHost.Output. They cover deposit filters and options, batched restores, emptying bags, crash
 * recovery, the /c and /d preview step, the top-right readout and its colours, the parsers behind
 * command matching, and the HQoL and host-only lockouts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LocalDeposit.Tests
{
    public class TerminalTests
    {
        static string Recovery { get { return Path.Combine(Paths.ConfigPath, "LocalDeposit.recovery.txt"); } }

        [Fact]
        public void DepositSkipsBlacklistedAndGiftBoxUnlessAllListsAndReports()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Kitchen knife", 30);
            GrabbableObject gift = w.Spawn("Gift box", 20);

            // The kitchen knife is on the deposit blacklist by default, and the gift box is kept
            // whatever the lists say; both are named in the report.
            string reply = w.Type("/deposit");
            Assert.Contains("Deposited 1 item worth $40.", reply);
            Assert.Contains("  1x blacklisted: Kitchen knife\n", reply);
            Assert.Contains("  1x Gift Box (always kept): Gift box\n", reply);
            Assert.Equal(40, Ledger.TotalValue);

            // -a also takes blacklisted items, here the $30 knife, yet still keeps the gift box.
            reply = w.Type("/deposit -a");
            Assert.Contains("Deposited 1 item worth $30.", reply);
            Assert.Contains("Gift Box (always kept)", reply);
            Assert.Equal(new[] { gift }, w.Items());

            w.Spawn("Kitchen knife", 25);
            // With -b the blacklist applies again, so the new $25 knife stays and nothing is
            // deposited.
            reply = w.Type("/deposit -b");
            Assert.Contains("Nothing to deposit.", reply);
            Assert.Contains("1x blacklisted: Kitchen knife", reply);
            Assert.Equal(2, w.Items().Count);

            // -l lists what is deposited, not what is on the ship: $40 + $30 = $70.
            reply = w.Type("/deposit -l");
            Assert.Contains("  1x Bell  $40\n  1x Kitchen knife  $30\nTotal: 2 items, $70.", reply);

            reply = w.Type("/deposit -diag");
            Assert.Contains("Game members: all found", reply);
            Assert.Contains("Deposited: 2 items, $70, 0 tools", reply);
            // Clashing or unknown options change nothing, as the unchanged $70 at the end shows;
            // -x also prints the help text.
            Assert.Equal("Use -diag on its own.\n\n", w.Type("/deposit -diag -l"));

            Assert.StartsWith("/deposit   deposit ship scrap", w.Type("/deposit -h"));
            reply = w.Type("/deposit -x");
            Assert.StartsWith("Unknown option '-x'.\n/deposit   deposit ship scrap", reply);
            Assert.Equal("Use either -a or -b, not both.\n\n", w.Type("/deposit -a -b"));
            Assert.Equal(70, Ledger.TotalValue);
        }

        [Fact]
        public void UndepositAbove150RunsInBatchesOverFramesThenSaysSoInChat()
        {
            World w = TestHost.NewWorld();
            // 201 items are above the 150 limit, so the restore is split over frames.
            for (int i = 0; i < 201; i++) w.Spawn("Gold bar", 10);
            w.Type("/deposit");
            Assert.Equal(201, Ledger.ScrapCount);

            string reply = w.Type("/undeposit");
            Assert.StartsWith("Restoring 201 items in batches. A chat message shows when done.", reply);
            // Two batches have run (at once and in the frame Type ran); the last one is still due.
            Assert.True(Ledger.BatchActive);
            // Two batches took 200 of the 201, leaving 1; while one runs, /deposit is refused and
            // no Undeposited message is sent.
            Assert.Equal(1, Ledger.ScrapCount);
            Assert.Equal("A restore is still running.\n\n", w.Type("/deposit"));
            Assert.DoesNotContain("Undeposited", TestHost.Output.ToString());

            // Running the loop twice more finishes the last batch; every item is on the ship and
            // the chat message appears in yellow.
            Loop.Run(2);
            Assert.False(Ledger.BatchActive);
            Assert.Equal(0, Ledger.ScrapCount);
            Assert.Equal(201, w.Items().Count(g => w.PlaceOf(g) == "ship"));
            Assert.Contains("[chat] <color=#FFFF00>[LD] Undeposited 201 items</color>", TestHost.Output.ToString());
        }

        [Fact]
        public void UndepositBagsDropsTheBagContentsOnTheShip()
        {
            World w = TestHost.NewWorld();
            GrabbableObject bar = w.Spawn("Gold bar", 90, World.Place.Bag);

            // -b must stand alone, and the refused call leaves the bar in its bag.
            Assert.Equal("Use -b on its own.\n\n", w.Type("/undeposit -b -t"));
            Assert.Equal("bag", w.PlaceOf(bar));

            // Emptying a bag drops its items onto the ship as active objects and also reports in
            // chat; a second run finds no bags.
            string reply = w.Type("/undeposit -b");
            Assert.StartsWith("[EmptyBag] Emptied 1 bag(s), 1 item(s)", reply);
            Assert.Equal("ship", w.PlaceOf(bar));
            Assert.True(bar.gameObject.activeInHierarchy);
            Assert.Contains("[chat] <color=#FFFF00>[EmptyBag] Emptied 1 bag(s), 1 item(s)</color>", TestHost.Output.ToString());

            Assert.StartsWith("[EmptyBag] No bags to empty", w.Type("/undeposit -b"));
        }

        [Fact]
        public void RecoverAfterCrashPreviewsThenConfirmsAndDiscardDropsIt()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);
            w.Type("/deposit");

            // The game dies without leaving (no Disconnect): the next session starts in the same
            // BepInEx folder with the journal still there.
            w = World.Build();
            // StartSession finds the journal, leaves the ledger empty and writes the recovery
            // file.
            w.StartSession();
            Assert.Equal(0, Ledger.Count);
            Assert.Contains("2 deposited items ($100) from a session that did not end normally were found for save 'LCSaveFile1'", TestHost.Output.ToString());
            Assert.True(File.Exists(Recovery));

            // -r only previews; nothing enters the ledger until /c, which stores the items as
            // deposited and deletes the recovery file.
            string reply = w.Type("/undeposit -r");
            Assert.StartsWith("preview - nothing would be recovered yet\nFound 2 items worth $100 (save 'LCSaveFile1').", reply);
            Assert.Contains("confirm or deny type /c or /d in terminal", reply);
            Assert.Equal(0, Ledger.Count);

            Assert.StartsWith("Recovered 2 items worth $100 as deposited.", w.Type("/c"));
            Assert.Equal(100, Ledger.TotalValue);
            Assert.False(File.Exists(Recovery));

            // Another crash, this time thrown away.
            w = World.Build();
            // After the recovery the ledger held $100 again, so this crash leaves a new journal;
            // --discard deletes its recovery file, and a second -r or --discard finds nothing.
            w.StartSession();
            Assert.Equal("Discarded 2 items.\n\n", w.Type("/undeposit --discard"));
            Assert.False(File.Exists(Recovery));
            Assert.Equal("Nothing to recover.\n\n", w.Type("/undeposit -r"));
            Assert.Equal("Nothing to discard.\n\n", w.Type("/undeposit --discard"));
        }

        [Fact]
        public void ConfirmRunsTheWaitingPreviewDenyCancelsAndAPreviewExpires()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);

            Assert.StartsWith("preview - nothing would be merged yet", w.Type("/merge"));
            Assert.Equal("Cancelled.\n\n", w.Type("/d"));
            // Nothing waits now, so /c is not ours and the terminal answers it.
            Assert.Contains("\"/c\" is not a command.", w.Type("/c"));
            Assert.Equal(2, w.Items().Count);

            w.Type("/merge");
            // Moving the private expires field one second into the past makes the preview lapse,
            // so /c goes to the terminal again and nothing merges; the field is found by its name
            // through reflection.
            typeof(Pending).GetField("expires", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.UtcNow.AddSeconds(-1));
            Assert.Contains("\"/c\" is not a command.", w.Type("/c"));
            Assert.Equal(2, w.Items().Count);

            w.Type("/merge");
            Assert.StartsWith("Merged 2 items into 1 Heart container worth $100.", w.Type("/c"));
            GrabbableObject heart = Assert.Single(w.Items());
            Assert.Equal(100, heart.scrapValue);
            Assert.False(Pending.Active);
        }

        [Fact]
        public void TopRightShowsTheDepositTotalInTheConfiguredColourOrRainbow()
        {
            World w = TestHost.NewWorld();
            Plugin.Cfg.DepositColor.Value = "0f0";
            w.Spawn("Bell", 40);
            w.Type("/deposit -l");
            // -l only lists, so the readout shows just its first line, $60; the deposited $40 is
            // then added as a second line, with 0f0 widened to #00FF00.
            Assert.Equal("$60", w.TopRight);

            w.Type("/deposit");
            Assert.Equal("$60\n<color=#00FF00>$40", w.TopRight);

            Plugin.Cfg.DepositColor.Value = "Rainbow";
            Plugin.Cfg.RainbowSpeed.Value = 0f;
            w.Type("/deposit -l");
            // With speed 0 the rainbow does not move: each character gets its own tag, the hue
            // stepping by 0.08 from red, so $, 4 and 0 take hues 0, 0.08 and 0.16.
            Assert.Equal("$60\n<color=#FF0000>$<color=" + Rainbow.Hex(0.08f) + ">4<color=" + Rainbow.Hex(0.16f) + ">0", w.TopRight);
        }

        [Fact]
        public void ConfirmParserAnswersOnlyPrefixesOfConfirmOrDenyAndYesNo()
        {
            // Input is trimmed, case is ignored and a leading / is optional; any non-empty start
            // of confirm or deny answers, as do yes and no, but extra words or a longer word do
            // not.
            Assert.Equal(Answer.None, ConfirmParser.Parse(null));
            Assert.Equal(Answer.None, ConfirmParser.Parse(" / "));
            Assert.Equal(Answer.Confirm, ConfirmParser.Parse(" /CO "));
            Assert.Equal(Answer.Deny, ConfirmParser.Parse("de"));
            Assert.Equal(Answer.Confirm, ConfirmParser.Parse("yes"));
            Assert.Equal(Answer.Deny, ConfirmParser.Parse("no"));
            Assert.Equal(Answer.None, ConfirmParser.Parse("/c now"));
            Assert.Equal(Answer.None, ConfirmParser.Parse("confirmed"));
        }

        [Fact]
        public void IsOursTakesWholeCommandWordsAndAnswersOnlyWhileAPreviewWaits()
        {
            Pending.Clear();
            // Pending is static, so it is cleared first. A command word must start with / and
            // match whole, and a tab may separate it from its options.
            Assert.True(Commands.IsOurs("/deposit"));
            Assert.True(Commands.IsOurs("/deposit\t-l"));
            Assert.True(Commands.IsOurs("/announce"));
            Assert.False(Commands.IsOurs("/deposits"));
            Assert.False(Commands.IsOurs("deposit"));
            Assert.False(Commands.IsOurs("/c"));
            try
            {
                // While a preview waits, /c and a bare d are taken, but not /c with words after
                // it; finally clears the preview for later tests.
                Pending.Set("merge", null);
                Assert.True(Commands.IsOurs("/c"));
                Assert.True(Commands.IsOurs("d"));
                Assert.False(Commands.IsOurs("/c now"));
            }
            finally { Pending.Clear(); }
        }

        [Fact]
        public void RainbowHexWrapsTheHue()
        {
            // The hue wraps into [0, 1): 1.5 and -0.5 both land on 0.5, cyan, while 1/6 is yellow
            // and 5/6 magenta.
            Assert.Equal("#FF0000", Rainbow.Hex(0f));
            Assert.Equal("#00FFFF", Rainbow.Hex(0.5f));
            Assert.Equal("#00FFFF", Rainbow.Hex(1.5f));
            Assert.Equal("#00FFFF", Rainbow.Hex(-0.5f));
            Assert.Equal("#FFFF00", Rainbow.Hex(1f / 6f));
            Assert.Equal("#FF00FF", Rainbow.Hex(5f / 6f));
            // -1e-9 wraps to a hue that rounds to exactly 1, the sixth sector: red again.
            Assert.Equal("#FF0000", Rainbow.Hex(-1e-9f));
        }

        [Fact]
        public void WhileHqolIsLoadedEveryCommandPointsToIt()
        {
            World w = TestHost.NewWorld();
            GrabbableObject bell = w.Spawn("Bell", 40);
            Chainloader.PluginInfos["someone.HQoL"] = new PluginInfo();
            try
            {
                // With this entry loaded every command only answers that HQoL is installed, and
                // the ledger and the bell stay as they were.
                Assert.StartsWith("LocalDeposit is disabled because HQoL is installed.", w.Type("/deposit"));
                Assert.StartsWith("LocalDeposit is disabled because HQoL is installed.", w.Type("/merge"));
                Assert.Equal(0, Ledger.Count);
                Assert.Equal(new[] { bell }, w.Items());
            }
            finally { Chainloader.PluginInfos.Remove("someone.HQoL"); }
        }

        [Fact]
        public void APlayerWhoIsNotTheHostIsTurnedAway()
        {
            World w = TestHost.NewWorld();
            GrabbableObject bell = w.Spawn("Bell", 40);
            // A player who is not the host gets the same refusal for every command, /sell all
            // included, and nothing changes.
            NetworkManager.Singleton.IsHost = false;

            Assert.Equal("Only the host can use LocalDeposit.\n\n", w.Type("/deposit"));
            Assert.Equal("Only the host can use LocalDeposit.\n\n", w.Type("/sell all"));
            Assert.Equal(0, Ledger.Count);
            Assert.Equal(new[] { bell }, w.Items());
        }
    }
}
