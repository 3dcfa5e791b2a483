/*
 * Drives the plug-in through whole game sessions in a test world: saving while items are
 * deposited, the game's own save, landing, leaving, a ship reset, an unclean end, plug-in load,
 * config migration and chat commands. Most tests start from DepositBellAndClock, two items worth
 * $40 and $60 stored as $100, then check the save files, the ledger, the journal file and the text
 * the host printed. The ledger and the config are reached statically, and each test begins with a
 * new world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChatCommandAPI;
using Xunit;

namespace LocalDeposit.Tests
{
    public class SessionTests
    {
        static string ConfigFile(string name) { return Path.Combine(Paths.ConfigPath, name); }

        static string JournalFile { get { return ConfigFile("LocalDeposit.journal.txt"); } }

        // The scrap values a save file holds, sorted.
        static int[] SavedValues(string file)
        {
            // Only lines starting with item count, and the third space-separated word is read as
            // the value.
            return File.ReadAllLines(Path.Combine(UnityEngine.Application.persistentDataPath, file))
                .Where(l => l.StartsWith("item ")).Select(l => int.Parse(l.Split(' ')[2])).OrderBy(v => v).ToArray();
        }

        static World DepositBellAndClock()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);
            Assert.Contains("Deposited 2 items worth $100.", w.Type("/deposit"));
            return w;
        }

        [Fact]
        public void SavePutsDepositsBackForTheFileThenDepositsThemAgain()
        {
            World w = DepositBellAndClock();

            string reply = w.Type("/save");
            Assert.Contains("Saved to LCSaveFile1.", reply);
            // Saving puts the deposited items back so the file holds them, then AutoDepositSave
            // stores them again: the file has 40 and 60, the ledger still holds 2 and the ship is
            // empty.
            Assert.Contains("2 deposited items were put back first.", reply);
            Assert.Contains("AutoDepositSave: deposited 2 items ($100) again.", reply);
            Assert.Equal(new[] { 40, 60 }, SavedValues("LCSaveFile1"));
            Assert.Equal(2, Ledger.Count);
            Assert.Empty(w.Items());
        }

        [Fact]
        public void SaveToASlotWithANameAsksBeforeOverwritingIt()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            // Slot 3 had no file yet, so it saves at once without a preview.
            Assert.Contains("Saved to LCSaveFile3.", w.Type("/save -3"));
            Assert.Equal(new[] { 40 }, SavedValues("LCSaveFile3"));
            Assert.Contains("Saved to LCSaveFile4 Base camp.", w.Type("/save -4 -n:\"Base camp\""));

            w.Spawn("Clock", 60);
            // Slot 4 now exists, so the same command only previews and the file keeps just the 40;
            // /c then writes both values.
            string reply = w.Type("/save -4 -n:\"Base camp\"");
            Assert.Contains("preview - LCSaveFile4 Base camp already exists and would be overwritten.", reply);
            Assert.Equal(new[] { 40 }, SavedValues("LCSaveFile4 Base camp"));

            Assert.Contains("Saved to LCSaveFile4 Base camp.", w.Type("/c"));
            Assert.Equal(new[] { 40, 60 }, SavedValues("LCSaveFile4 Base camp"));
            // The game goes on writing its own file.
            Assert.Equal("LCSaveFile1", w.Network.currentSaveFileName);
        }

        [Fact]
        public void BroadcastFlipsChatBroadcastsAndSavesTheSetting()
        {
            World w = TestHost.NewWorld();
            string cfg = ConfigFile("LorlaRo.LocalDeposit.cfg");

            // /broadcast and /announce flip the same setting, which starts on, and each flip is
            // written to the config file at once.
            Assert.Contains("Broadcast is OFF.", w.Type("/broadcast"));
            Assert.Contains("\nBroadcast = false\n", File.ReadAllText(cfg));
            w.Spawn("Bell", 40);
            w.Type("/deposit");
            Assert.DoesNotContain("[chat]", TestHost.Output.ToString());

            Assert.Contains("Broadcast is ON.", w.Type("/announce"));
            Assert.Contains("\nBroadcast = true\n", File.ReadAllText(cfg));
            w.Type("/undeposit");
            // Plain strips the colour tags so the chat text can be matched.
            Assert.Contains("[chat] [LD] Undeposited 1 items", TestHost.Plain(TestHost.Output.ToString()));
        }

        [Fact]
        public void GameSavePutsDepositsBackAndIsSkippedIfOneCannotComeBack()
        {
            World w = DepositBellAndClock();

            // The game's own save also puts the deposits back for the file and stores them again
            // afterwards.
            w.Network.SaveGame();
            Assert.Equal(new[] { 40, 60 }, SavedValues("LCSaveFile1"));
            Assert.Equal(2, Ledger.Count);
            Assert.Empty(w.Items());

            // The bell's kind can no longer be spawned, so it cannot be put back.
            w.Find("Bell").spawnPrefab = null;
            // One item that cannot come back makes the save be skipped: the file still holds the
            // first save's 40 and 60, the clock stays on the ship and only the bell is left in the
            // ledger.
            w.Network.SaveGame();
            Assert.Contains("so this save was SKIPPED", TestHost.Output.ToString());
            Assert.Equal(new[] { 40, 60 }, SavedValues("LCSaveFile1"));
            Assert.Equal(60, Assert.Single(w.Items()).scrapValue);
            Assert.Equal(1, Ledger.Count);
        }

        [Fact]
        public void MergeAlwaysMergesTheShipScrapWhenTheShipGetsReadyToLand()
        {
            World w = TestHost.NewWorld();
            Plugin.Cfg.MergeAlways.Value = true;
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);

            // With MergeAlways on, getting ready to land merges all ship scrap into one Heart
            // container with the summed value, 40 + 60 = 100.
            w.Round.SetShipReadyToLand();
            GrabbableObject merged = Assert.Single(w.Items());
            Assert.Equal("Heart container", merged.itemProperties.itemName);
            Assert.Equal(100, merged.scrapValue);
            Assert.Contains("[LD] Merged 2 items into 1 Heart container worth $100", TestHost.Plain(TestHost.Output.ToString()));
        }

        [Fact]
        public void LeavingTheGamePutsDepositsBack()
        {
            World w = DepositBellAndClock();

            w.Network.Disconnect();
            // The checks come after one loop step: the restored items are in the save, the ledger
            // is empty and, with nothing deposited, the journal is deleted.
            UnityEngine.Loop.Step();
            Assert.Contains("RestoreAll(leaving game): restored 2, failed 0.", TestHost.Log);
            Assert.Equal(new[] { 40, 60 }, SavedValues("LCSaveFile1"));
            Assert.Equal(0, Ledger.Count);
            Assert.False(File.Exists(JournalFile));
        }

        [Fact]
        public void EveryoneDeadDropsStoredScrapButKeepsTools()
        {
            // The Shovel entry in toolKeep is 0, and /deposit -t then stores the one shovel, as
            // the ledger count of 2 shows.
            World w = TestHost.NewWorld(toolKeep: "Shovel = 0");
            w.Spawn("Bell", 40);
            w.Spawn("Shovel", 0);
            w.Type("/deposit");
            w.Type("/deposit -t");
            Assert.Equal(2, Ledger.Count);

            w.Round.allPlayersDead = true;
            // When every player died, the end-of-round despawn drops stored scrap from the ledger
            // but keeps stored tools.
            RoundManager.Instance.DespawnPropsAtEndOfRound();
            Assert.Equal(0, Ledger.ScrapCount);
            Assert.Equal(1, Ledger.ToolCount);
            Assert.Contains("Everyone died: 1 stored scrap items were lost.", TestHost.Plain(TestHost.Output.ToString()));
        }

        [Fact]
        public void ShipResetClearsTheLedgerAndDeletesTheJournal()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Type("/deposit");
            Assert.True(File.Exists(JournalFile));

            // A ship reset empties the ledger and deletes the journal the first deposit wrote.
            w.Round.ResetShip();
            Assert.Equal(0, Ledger.Count);
            Assert.False(File.Exists(JournalFile));
        }

        [Fact]
        public void SessionEndKeepsTheJournalAndTheNextStartWarnsOfIt()
        {
            DepositBellAndClock();

            // The game stops without leaving (a crash): building the next world ends this session.
            World next = World.Build();
            // The ledger in memory is cleared, but the journal file stays behind.
            Assert.Equal(0, Ledger.Count);
            Assert.True(File.Exists(JournalFile));

            next.Network.gameVersionNum = 80;
            Plugin.Cfg.LogItemIdentifiers.Value = true;
            // On start the journal is turned into the recovery file and announced; the version
            // check compares the game's 80 with the built-for 81, and LogItemIdentifiers logs a
            // line per item kind.
            next.StartSession();
            string shown = TestHost.Output.ToString();
            Assert.Contains("2 deposited items ($100) from a session that did not end normally were found for save 'LCSaveFile1'. Type /undeposit -r to review.", shown);
            Assert.False(File.Exists(JournalFile));
            Assert.True(File.Exists(ConfigFile("LocalDeposit.recovery.txt")));
            Assert.Contains("[tip] (warning) LocalDeposit warning: LocalDeposit was built for game v81 but this is v80.", shown);
            Assert.Contains("GoldBar | Gold bar | True", TestHost.Log);
        }

        // The plug-in is loaded once per run, so its load-time log lines are in the first test's
        // folder only: the patches are read back from Harmony, and Start (which the loader calls
        // on the first frame) is run again here to see its log lines.
        [Fact]
        public void PluginLoadPatchesEveryPatchClassOnceAndSelfTests()
        {
            TestHost.NewWorld();
            // Every type carrying HarmonyPatch, sorted by name; the TerminalParsePatch check makes
            // sure the attribute lookup found any at all.
            string[] classes = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                .Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            List<MethodInfo> applied = new List<MethodInfo>();
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(m);
                // Only prefixes and postfixes owned by the plug-in's Guid are gathered, so each
                // patch class needs at least one of those.
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes))
                    if (p.owner == Plugin.Guid) applied.Add(p.PatchMethod);
            }
            Assert.Contains("TerminalParsePatch", classes);
            // The class sets must match, every patch class applied and no other, and no patch
            // method may be applied twice.
            Assert.Equal(classes, applied.Select(m => m.DeclaringType.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(applied.Count, applied.Distinct().Count());

            MethodInfo start = typeof(Plugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic);
            start.Invoke(Plugin.Instance, null);
            Assert.Contains("Self-test: all game members LocalDeposit needs were found.", TestHost.Log);
            Assert.DoesNotContain("HQoL detected", TestHost.Log);

            // A plug-in entry under this key is taken as HQoL; finally removes it so other tests
            // don't see it.
            Chainloader.PluginInfos["test.hqol"] = new PluginInfo();
            try { start.Invoke(Plugin.Instance, null); }
            finally { Chainloader.PluginInfos.Remove("test.hqol"); }
            Assert.Contains("HQoL detected: LocalDeposit commands are disabled.", TestHost.Log);
        }

        // Plugin.OpenConfig is what Awake opens the config with; run here on an old file.
        [Fact]
        public void PluginLoadMigratesAnOldConfigOnce()
        {
            TestHost.NewWorld();
            string cfgFile = ConfigFile("LorlaRo.LocalDeposit.cfg");
            string oldFile = ConfigFile(Plugin.Guid + ".cfg");
            File.Delete(cfgFile);
            // An old file under the Guid name: its prefix carries over, but Broadcast comes back
            // true and the deposit colour Rainbow, and the old file is left in place.
            File.WriteAllText(oldFile, "[Chat]\nBroadcast = false\nBroadcast Prefix = [Old]\n\n[Deposit]\nValue Color = #ff00ff\n");
            MethodInfo open = typeof(Plugin).GetMethod("OpenConfig", BindingFlags.Static | BindingFlags.NonPublic);

            PluginConfig cfg = new PluginConfig((ConfigFile)open.Invoke(null, null));
            Assert.Equal("[Old]", cfg.BroadcastPrefix.Value);
            Assert.True(cfg.Announce.Value);
            Assert.Equal("Rainbow", cfg.DepositColor.Value);
            Assert.True(File.Exists(oldFile));
            string text = File.ReadAllText(cfgFile);
            Assert.Contains("\nBroadcast = true\n", text);
            Assert.Contains("\nConfig Version = 2\n", text);

            // Migrated once: what the player sets afterwards stays.
            cfg.Announce.Value = false;
            cfg.DepositColor.Value = "#FF00FF";
            // The second open keeps the settings made after migrating, even though the old file is
            // still there.
            cfg = new PluginConfig((ConfigFile)open.Invoke(null, null));
            Assert.False(cfg.Announce.Value);
            Assert.Equal("#FF00FF", cfg.DepositColor.Value);
        }

        [Fact]
        public void ChatCommandsAnswerInChat()
        {
            World w = TestHost.NewWorld();
            w.Spawn("Bell", 40);
            w.Spawn("Clock", 60);

            // Submit returns true for these commands, and the answers are printed as [chat] lines.
            Assert.True(Chat.Submit("/deposit"));
            Assert.Equal(2, Ledger.Count);
            Assert.Contains("[chat] Deposited 2 items worth $100.", TestHost.Output.ToString());

            Assert.True(Chat.Submit("/undeposit"));
            Assert.Equal(2, w.Items().Count);
            Assert.Contains("[chat] Restored 2 items worth $100.", TestHost.Output.ToString());

            // In chat /merge only tells what it would merge, and both items stay.
            Assert.True(Chat.Submit("/merge"));
            Assert.Contains("[chat] Would merge 2 items into 1 Heart container worth $100.", TestHost.Output.ToString());
            Assert.Equal(2, w.Items().Count);
        }
    }
}
