/*
 * Tests the plug-in rules that need no game world: the deposit journal's three text formats and
 * its tool checklist, the /save argument parser and file names, and the config helpers for name
 * lists and colours. Serialize and TryParse are tested as a pair, so changing the field order on
 * one side breaks the round trip. Each config test opens a new PluginConfig on its own file, but
 * the colour-warning counter is static and carries over from test to test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace LocalDeposit.Tests
{
    public class RuleTests
    {
        // ---- Journal ----

        [Fact]
        public void JournalReadsAllThreeFormats()
        {
            // A journal is a header of format tag, save name and entry count, a TOOLS line of
            // Name=count pairs split by ;, and one |-separated line per entry: index, value, x, y,
            // z, scrap flag, tool flag (from LDJ3), save flag, save data, asset, prefab and item
            // name, then Euler x, y, z (LDJ4only), giving 11, 12 and 15 fields.
            string save; List<LedgerEntry> e; SortedDictionary<string, int> tools;

            // LDJ2: no tool flag, no rotation.
            Assert.True(Journal.TryParse("LDJ2|Old|1\nTOOLS|\n17|40|1.5|0|2|1|0|0|Bell|Bell|Bell\n", out save, out e, out tools));
            Assert.Equal("Old", save);
            Assert.Empty(tools);
            Assert.Equal((17, 40, 1.5f, false, "Bell"), (e[0].ItemIndex, e[0].Value, e[0].Position.x, e[0].Tool, e[0].Name));

            // LDJ3: the tool flag shifts the later fields; a tool may be worth nothing.
            Assert.True(Journal.TryParse("LDJ3|S|1\nTOOLS|Shovel=1\n7|0|0|0|0|0|1|0|0|Shovel|ShovelPrefab|Shovel", out save, out e, out tools));
            Assert.Equal((true, "Shovel", "ShovelPrefab", "Shovel"), (e[0].Tool, e[0].AssetName, e[0].PrefabName, e[0].Name));
            Assert.Equal(1, tools["Shovel"]);

            // LDJ4: the rotation comes last.
            Assert.True(Journal.TryParse("LDJ4|S|1\nTOOLS|Flashlight=2;Shovel=1\n15|80|1|2|3|1|1|1|5|ShotgunItem|ShotgunItem|Shotgun|0|90|0\n", out save, out e, out tools));
            // Fields 6 to 9 of 15|80|1|2|3|1|1|1|5 are the scrap, tool and save flags and save
            // data 5; the trailing 0|90|0 gives Euler y = 90.
            Assert.Equal((true, true, true, 5, 90f), (e[0].IsScrap, e[0].Tool, e[0].SavesVariable, e[0].SaveData, e[0].Euler.y));
            Assert.Equal(2, tools["Flashlight"]);
        }

        [Fact]
        public void JournalRefusesAWrongCountOrABadField()
        {
            // A valid 15-field LDJ4 entry; each case below breaks one thing in the header, the
            // TOOLS line or this line.
            const string line = "17|40|1|2|3|1|0|0|0|Bell|Bell|Bell|0|45|0";
            string[] bad =
            {
                "LDJ4|S|2\nTOOLS|\n" + line,                             // count says 2, one line
                "LDJ4|S|-1\nTOOLS|\n",                                   // signed count
                "LDJ5|S|1\nTOOLS|\n" + line,                             // unknown format
                "LDJ4|S|1\n" + line,                                     // no tools line
                "LDJ4|S|0\nTOOLS|Shovel\n",                              // tool pair without a count
                "LDJ4|S|1\nTOOLS|\n" + line.Replace("|40|", "|x|"),      // value not a number
                "LDJ4|S|1\nTOOLS|\n" + line.Replace("|40|", "|0|"),      // scrap worth nothing
                "LDJ4|S|1\nTOOLS|\n" + line.Replace("17|", "-1|"),       // negative index
                "LDJ4|S|1\nTOOLS|\n" + line.Replace("|0|45|0", ""),      // LDJ3 line under LDJ4
                "LDJ4|S|1\nTOOLS|\n" + line.Replace("|45|", "|r|"),      // rotation not a number
            };
            foreach (string text in bad)
            {
                Assert.False(Journal.TryParse(text, out string save, out List<LedgerEntry> e, out _), text);
                // A refused journal leaves the entry list null, never partly filled.
                Assert.Null(e);
            }
        }

        [Fact]
        public void JournalRoundTripsEntriesAndTools()
        {
            // Entry b is a tool worth 0, which is accepted for tools though refused for scrap; the
            // name of entry a holds all three separators.
            LedgerEntry a = new LedgerEntry
            {
                ItemIndex = 15, Value = 71, Position = new UnityEngine.Vector3(0.1f, -2.5f, 1e-3f), Euler = new UnityEngine.Vector3(0f, 33.3f, 0f),
                IsScrap = true, Tool = true, SavesVariable = true, SaveData = 2, AssetName = "ShotgunItem", PrefabName = "ShotgunItem", Name = "Shot|gun;x=y",
            };
            LedgerEntry b = new LedgerEntry { ItemIndex = 2, Value = 0, Tool = true, AssetName = "Flashlight", PrefabName = "Flashlight", Name = "Flashlight" };
            string text = Journal.Serialize("LCSaveFile2", new[] { a, b }, new Dictionary<string, int> { { "Flashlight", 3 } });

            Assert.True(Journal.TryParse(text, out string save, out List<LedgerEntry> e, out SortedDictionary<string, int> tools));
            Assert.Equal("LCSaveFile2", save);
            Assert.Equal(3, tools["Flashlight"]);
            Assert.Equal(2, e.Count);
            // Floats are compared exactly, so the written numbers must parse back to the same
            // values; in names | becomes /, ; becomes , and = becomes :.
            Assert.Equal((15, 71, a.Position, a.Euler, true, true, true, 2), (e[0].ItemIndex, e[0].Value, e[0].Position, e[0].Euler, e[0].IsScrap, e[0].Tool, e[0].SavesVariable, e[0].SaveData));
            // Separators in free text are swapped so they cannot split a field.
            Assert.Equal("Shot/gun,x:y", e[0].Name);
            Assert.Equal((true, 0, "Flashlight"), (e[1].Tool, e[1].Value, e[1].Name));
        }

        [Fact]
        public void JournalChecklistFlagsToolsThatFellShort()
        {
            var then = new SortedDictionary<string, int> { { "Flashlight", 3 }, { "Shovel", 1 }, { "Jetpack", 1 } };
            var now = new SortedDictionary<string, int> { { "Flashlight", 2 }, { "Shovel", 1 }, { "Boombox", 5 } };

            // Only tools in the journal get a line, sorted by name: Boombox, found only now, is
            // left out, and Jetpack, gone now, counts 0. Flashlight 3 to 2 and Jetpack 1 to 0 fall
            // short, so mismatches is 2.
            List<string> lines = Journal.Checklist(then, now, out int mismatches);
            Assert.Equal(new[] { "[!!] Flashlight: journal 3, ship now 2", "[!!] Jetpack: journal 1, ship now 0", "[ok] Shovel: journal 1, ship now 1" }, lines);
            Assert.Equal(2, mismatches);
        }

        // ---- SaveArgs ----

        [Fact]
        public void SaveArgsReadSlotAndNameForms()
        {
            // No arguments mean slot 0 and no name; a repeated identical slot, either order, an
            // upper-case N and double, single or curly quotes are all accepted, and inner runs of
            // spaces collapse to one.
            var cases = new (string raw, int slot, string name)[]
            {
                ("", 0, null),
                ("-3", 3, null),
                ("-3 -3", 3, null),
                ("-9 -n:\"Base  camp\"", 9, "Base camp"),
                ("-n:'Base camp' -2", 2, "Base camp"),
                ("-1 -N:Camp", 1, "Camp"),
                ("-4 -n:“Moon run”", 4, "Moon run"),
            };
            foreach (var c in cases)
            {
                Assert.True(SaveArgs.TryParse(c.raw, out int slot, out string name, out string error), c.raw + ": " + error);
                Assert.Equal((c.slot, c.name), (slot, name));
            }
        }

        [Fact]
        public void SaveArgsRefuseWhatIsNoSlotOrName()
        {
            // Only slots 1 to 9 exist. A name that cleans to nothing is refused, an unquoted name
            // ends at the first space and leaves camp as a stray option, and a second -n: is not
            // read as a name.
            var cases = new (string raw, string error)[]
            {
                ("-0", "Unknown option '-0'."),
                ("-10", "Unknown option '-10'."),
                ("now", "Unknown option 'now'."),
                ("-3 -4", "Use only one slot."),
                ("-3 -n:\"???\"", "The name is empty."),
                ("-3 -n:Base camp", "Unknown option 'camp'."),
                ("-3 -n:a -n:b", "Unknown option '-n:b'."),
            };
            foreach (var c in cases)
            {
                Assert.False(SaveArgs.TryParse(c.raw, out _, out _, out string error), c.raw);
                Assert.Equal(c.error, error);
            }
        }

        [Fact]
        public void SaveArgsCleanNamesForTheFileName()
        {
            Assert.Equal("a b", SaveArgs.CleanName(" a \t  b.. "));
            // Characters barred from file names and control characters are dropped, not replaced;
            // names are also trimmed, runs of spaces and tabs collapse to one space, trailing dots
            // go and the length is cut to 40.
            Assert.Equal("Base camp", SaveArgs.CleanName("Ba<s>e: c\"a/m\\p|?*\u0001"));
            Assert.Equal(new string('x', 40), SaveArgs.CleanName(new string('x', 50)));
            Assert.Equal("", SaveArgs.CleanName(null));

            // A name that cleans to nothing adds no suffix, as ?? shows; otherwise the cleaned
            // name follows the slot after one space.
            Assert.Equal("LCSaveFile3", SaveArgs.FileName(3, null));
            Assert.Equal("LCSaveFile3", SaveArgs.FileName(3, "??"));
            Assert.Equal("LCSaveFile7 Base camp", SaveArgs.FileName(7, "  Base   camp. "));
        }

        // ---- PluginConfig ----

        static PluginConfig NewConfig()
        {
            // A new folder per call keeps each test's config file apart; true makes BepInEx write
            // the file as soon as it is created.
            string dir = Path.Combine(Path.GetTempPath(), "LocalDepositTests", Guid.NewGuid().ToString("N"));
            return new PluginConfig(new ConfigFile(Path.Combine(dir, "LorlaRo.LocalDeposit.cfg"), true));
        }

        [Fact]
        public void NormDropsCaseSpacesUnderscoresAndHyphens()
        {
            Assert.Equal("giftbox", PluginConfig.Norm(" Gift_Box "));
            Assert.Equal("giftbox", PluginConfig.Norm("gift-\tBOX"));
            Assert.Equal("", PluginConfig.Norm(null));
        }

        [Fact]
        public void ListsMatchWholeNamesAndEntriesOfThreeLettersInsideANames()
        {
            PluginConfig cfg = NewConfig();
            // The entries split on ; and , and normalise to bo, box, kitchenknife and an empty one
            // left by -.
            cfg.DepositBlacklist.Value = "Bo; box , Kitchen_Knife, -";

            // Entries of three or more letters also match inside a name, so box catches GiftBox
            // and Toolbox; shorter ones must equal the whole name.
            Assert.True(cfg.IsBlacklisted("GiftBox"));           // "box" inside the name
            Assert.True(cfg.IsBlacklisted("bo"));                // two letters: whole name only
            // Bottle also shows that the empty entry left by - matches nothing.
            Assert.False(cfg.IsBlacklisted("Bottle"));
            Assert.True(cfg.IsBlacklisted("Kitchen knife"));
            Assert.False(cfg.IsBlacklisted("Kitchen"));          // never the name inside an entry
            Assert.True(cfg.IsBlacklisted(null, "", "Clock", "Toolbox"));  // any one of the ids
            Assert.False(cfg.IsBlacklisted());
            // Each list keeps its own names.
            Assert.False(cfg.IsBlacklisted("ShotgunItem"));
            Assert.True(cfg.IsSellBlacklisted("ShotgunItem"));
            Assert.True(cfg.IsSellPriority("Fancy lamp"));
            Assert.False(cfg.IsSellPriority("GiftBox"));
        }

        [Fact]
        public void ColorsAreReadOrFallBack()
        {
            // Spaces and leading # signs are stripped, and three digits widen by doubling each, so
            // FA0 gives #FFAA00; anything but three or six hex digits gives #FFFF00, or the second
            // argument when one is given.
            Assert.Equal("#FFAA00", PluginConfig.ColorOrDefault("FA0"));
            Assert.Equal("#00FF00", PluginConfig.ColorOrDefault(" ##00ff00 "));
            Assert.Equal("#FFFF00", PluginConfig.ColorOrDefault("GGGGGG"));
            Assert.Equal("#FFFF00", PluginConfig.ColorOrDefault("FFFF"));
            Assert.Equal("#FFFF00", PluginConfig.ColorOrDefault(null));
            Assert.Equal("x", PluginConfig.ColorOrDefault("#12345", "x"));

            PluginConfig cfg = NewConfig();
            cfg.BroadcastColor.Value = "green";
            cfg.DepositColor.Value = "#F0A";
            Assert.Equal("#FFFF00", cfg.BroadcastHex);
            Assert.Equal("#FF00AA", cfg.DepositHex);
            Assert.False(cfg.DepositIsRainbow);
            cfg.DepositColor.Value = "nope";
            // A bad deposit colour falls back to Rainbow rather than yellow, and Rainbow itself is
            // read regardless of case and surrounding spaces.
            Assert.Equal("Rainbow", cfg.DepositHex);
            cfg.DepositColor.Value = " RAINBOW ";
            Assert.True(cfg.DepositIsRainbow);

            // A bad value warns once, however often it is read.
            int warned = PluginConfig.ColorWarnCount;
            // The counter is static, so it is compared with the value just taken; blue is a new
            // bad value and warns once although it is read twice.
            cfg.BroadcastColor.Value = "blue";
            Assert.Equal("#FFFF00", cfg.BroadcastHex);
            Assert.Equal("#FFFF00", cfg.BroadcastHex);
            Assert.Equal(warned + 1, PluginConfig.ColorWarnCount);
            cfg.BroadcastColor.Value = "00ff00";
            Assert.Equal("#00FF00", cfg.BroadcastHex);
        }

        [Fact]
        public void AddAndRemoveCompareNormalisedNames()
        {
            PluginConfig cfg = NewConfig();
            ConfigEntry<string> list = cfg.DepositBlacklist;

            // Add compares normalised names, so Gift Box is already present as GiftBox, and a
            // blank name is refused; a new name is trimmed and appended after ", ".
            Assert.False(PluginConfig.Add(list, "Gift Box"));
            Assert.False(PluginConfig.Add(list, " "));
            Assert.True(PluginConfig.Add(list, "  Bell "));
            Assert.Equal("ShotgunItem, KnifeItem, GiftBox, Bell", list.Value);
            Assert.True(cfg.IsBlacklisted("Bell"));

            Assert.True(PluginConfig.Remove(list, "knife_item"));
            Assert.Equal("ShotgunItem, GiftBox, Bell", list.Value);
            Assert.False(cfg.IsBlacklisted("KnifeItem"));
            Assert.False(PluginConfig.Remove(list, "Clock"));

            list.Value = "Bell;Clock; bell";
            // Every entry matching the normalised name is removed, here both Bell and bell.
            Assert.True(PluginConfig.Remove(list, "BELL"));
            Assert.Equal("Clock", list.Value);
            list.Value = "";
            Assert.True(PluginConfig.Add(list, "Bell"));
            Assert.Equal("Bell", list.Value);
        }
    }
}
