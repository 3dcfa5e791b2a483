// Loads the plug-in once per run through the stand-in Chainloader (so Harmony patches once) and
// gives each test a fresh world in a fresh BepInEx folder.
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LocalDeposit;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalDeposit.Tests
{
    internal static class TestHost
    {
        static bool loaded;

        // Tool keep amounts go into the tool config before the plug-in reads it.
        public static World NewWorld(string toolKeep = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "LocalDepositTests", Guid.NewGuid().ToString("N"));
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Application.persistentDataPath = root;
            if (toolKeep != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "LorlaRo.LocalDeposit.ToolDeposit.cfg"), "[Tools]\n" + toolKeep + "\n");
            }
            World world = World.Build();
            if (!loaded)
            {
                Chainloader.LoadPlugin(typeof(Plugin).Assembly);
                loaded = true;
            }
            else
            {
                Plugin.Cfg = new PluginConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "LorlaRo.LocalDeposit.cfg"), true));
                Plugin.ToolCfg = new ToolConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "LorlaRo.LocalDeposit.ToolDeposit.cfg"), true));
            }
            Pending.Clear();
            // A recovery set loaded by an earlier test outlives its world.
            Ledger.DiscardRecovery();
            Output = new StringWriter();
            Console.SetOut(Output);
            world.StartSession();
            return world;
        }

        // What the stand-in HUD printed (chat lines, tips) and the log's warnings, since NewWorld.
        public static StringWriter Output { get; private set; }

        // Text without its colour tags.
        public static string Plain(string text) { return Regex.Replace(text, "<[^>]*>", ""); }

        public static string Log { get { return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")); } }
    }
}
