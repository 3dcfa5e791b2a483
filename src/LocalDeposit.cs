/*
 * Starts the plugin and keeps its settings. Awake stores the plugin, its logger and a PluginConfig
 * in static fields that the rest of the code reads, then applies every loadable class marked with
 * a Harmony patch attribute. PluginConfig binds the config entries and keeps normalized name sets
 * built from the deposit blacklist, the sell blacklist and the sell priority list. Those sets are
 * rebuilt whenever one of the three entries changes. Lookups normalize the given identifiers the
 * same way and match them exactly or by substring, while Add and Remove edit the raw comma list,
 * which in turn triggers the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit
{
    // =========================================================================
    // PLUGIN
    // =========================================================================
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("baer1.ChatCommandAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.deposit.lethalcompany";
        public const string Name = "LocalDeposit";
        public const string Version = "1.4.2";

        /// <summary>
        /// These static handles are filled in Awake, and other classes reach the logger, the plugin
        /// and the settings through them, so they are null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static PluginConfig Cfg;

        /// <summary>
        /// Returns the assembly's types even when some cannot load. On ReflectionTypeLoadException
        /// the exception's Types array holds null for each type that failed, so only the non-null
        /// ones are kept, and a warning with the first loader error is logged.
        /// </summary>
        private static List<Type> LoadableTypes(Assembly asm)
        {
            try
            {
                return new List<Type>(asm.GetTypes());
            }
            catch (ReflectionTypeLoadException e)
            {
                var list = new List<Type>();
                foreach (var t in e.Types) if (t != null) list.Add(t);
                Log.LogWarning("Some LocalDeposit types could not load (" + list.Count
                    + " ok). Chat commands need the ChatCommandAPI mod; terminal commands still work. First problem: "
                    + (e.LoaderExceptions != null && e.LoaderExceptions.Length > 0 ? e.LoaderExceptions[0].Message : e.Message));
                return list;
            }
        }

        void Start()
        {
            // Start runs after Awake, so Log is already set; this only logs a warning and changes
            // nothing itself.
            if (HqolCheck.IsLoaded)
                Log.LogWarning("HQoL detected: LocalDeposit commands are disabled. HQoL is more important and takes precedence.");
        }

        void Awake()
        {
            Instance = this;
            // Log must be set before LoadableTypes runs, because its catch path writes a warning.
            // Cfg must exist before any patch can fire and read Plugin.Cfg.
            Log = Logger;
            Cfg = new PluginConfig(Config);

            var harmony = new Harmony(Guid);
            foreach (var t in LoadableTypes(typeof(Plugin).Assembly))
            {
                // Only classes carrying a HarmonyPatch attribute are processed. Each is patched in
                // its own try, so a failing class is logged and the rest are still applied.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { harmony.CreateClassProcessor(t).Patch(); Log.LogInfo("Patched " + t.Name); }
                catch (Exception e) { Log.LogError("Patch " + t.Name + " FAILED: " + e.Message); }
            }
            Log.LogInfo(Name + " " + Version + " loaded. Host-side only; clients need nothing installed.");
        }

    }

    // =========================================================================
    // CONFIG
    // =========================================================================
    internal sealed class PluginConfig
    {
        public readonly ConfigEntry<string> DepositBlacklist;
        public readonly ConfigEntry<string> SellBlacklist;
        public readonly ConfigEntry<string> SellPriority;
        public readonly ConfigEntry<string> MergeMode;
        public readonly ConfigEntry<bool> MergeAlways;
        public readonly ConfigEntry<bool> LogItemIdentifiers;

        private HashSet<string> depositSet = new HashSet<string>();
        private HashSet<string> sellSet = new HashSet<string>();
        private HashSet<string> prioritySet = new HashSet<string>();
        const string DefaultList = "ShotgunItem, KnifeItem, GiftBox";

        public PluginConfig(ConfigFile cfg)
        {
            DepositBlacklist = cfg.Bind("Blacklist", "Items", DefaultList,
                "Items /deposit skips (use -a to ignore this list). Comma-separated item names; "
                + "partial matches count (knife matches KnifeItem). ");
            SellBlacklist = cfg.Bind("Sell", "Blacklist", "ShotgunItem, KnifeItem, ZeddogPlushie, GiftBox",
                "Items /sell skips (use -a to ignore this list). Comma-separated item names; "
                + "partial matches count (knife matches KnifeItem). ");
            SellPriority = cfg.Bind("Sell", "Priority", "FancyLamp, LungApparatusTurnedOff, Clock, EasterEgg, ComedyMask, Tragedy, Heartcontainer",
                "Items /sell prefers when several combinations fit the amount. Comma-separated item names; "
                + "partial matches count (knife matches KnifeItem). ");
            MergeMode = cfg.Bind("Merge", "Merge Mode", "False",
                "False = /merge does nothing. Random = /merge combines everything into one random item. "
                + "Any item name (e.g. Zeddog) = /merge always makes that item. A wrong name falls back to Random. "
                + "When on, /sell can also sell part of an item's value.");
            MergeAlways = cfg.Bind("Merge", "Merge Always", false,
                "true = merge automatically before the end of every day. Ignored while Merge Mode is False.");
            LogItemIdentifiers = cfg.Bind("Debug", "LogItemIdentifiers", false,
                "Log every item's name at lobby load, to find names for the lists.");

            // Editing any list, in the config or through Add and Remove, rebuilds all three sets
            // so lookups see the new value at once.
            DepositBlacklist.SettingChanged += delegate { Rebuild(); };
            SellBlacklist.SettingChanged += delegate { Rebuild(); };
            SellPriority.SettingChanged += delegate { Rebuild(); };
            Rebuild();
        }

        /// <summary>
        /// Drops whitespace, underscores and hyphens and lowercases the rest, so "Knife_Item",
        /// "knife item" and "KnifeItem" all become "knifeitem". Null or empty input gives an empty
        /// string.
        /// </summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsWhiteSpace(c) && c != '_' && c != '-')
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        private static HashSet<string> Parse(string raw)
        {
            var set = new HashSet<string>();
            // Commas and semicolons both separate entries. Pieces that normalize to nothing are
            // skipped, and duplicates collapse in the set.
            foreach (var part in (raw ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var n = Norm(part);
                if (n.Length > 0) set.Add(n);
            }
            return set;
        }

        private void Rebuild()
        {
            depositSet = Parse(DepositBlacklist.Value);
            sellSet = Parse(SellBlacklist.Value);
            prioritySet = Parse(SellPriority.Value);
        }

        // The Merge Mode text: "False" (default, off), "Random", or an item name.
        private string ModeText
        {
            get { return (MergeMode.Value ?? "").Trim(); }
        }

        public bool MergeEnabled
        {
            get
            {
                // Empty text turns merging off, as do false, off, no and 0 in any case; any other
                // text turns it on.
                string m = ModeText;
                if (m.Length == 0) return false;
                string l = m.ToLowerInvariant();
                return l != "false" && l != "off" && l != "no" && l != "0";
            }
        }

        // null = Random; otherwise the item name typed.
        public string MergeItemName
        {
            get
            {
                // Returns null both when merging is off and for Random or its aliases true, on,
                // yes and 1, so callers check MergeEnabled first. Any other text is returned
                // trimmed, keeping its original case.
                if (!MergeEnabled) return null;
                string l = ModeText.ToLowerInvariant();
                return (l == "random" || l == "true" || l == "on" || l == "yes" || l == "1") ? null : ModeText;
            }
        }

        public bool IsBlacklisted(params string[] ids) { return Matches(depositSet, ids); }
        public bool IsSellBlacklisted(params string[] ids) { return Matches(sellSet, ids); }
        public bool IsSellPriority(params string[] ids) { return Matches(prioritySet, ids); }

        /// <summary>
        /// An id matches when its normalized form equals a set entry, or contains an entry of at
        /// least three characters. For example "knife" matches the id "KnifeItem" through
        /// "knifeitem", but a two-letter entry "ax" would only match "ax" exactly, not "Axe". Empty
        /// ids are ignored, and the first matching id returns true.
        /// </summary>
        private static bool Matches(HashSet<string> set, string[] ids)
        {
            foreach (string raw in ids)
            {
                string n = Norm(raw);
                if (n.Length == 0) continue;
                if (set.Contains(n)) return true;
                foreach (var b in set)
                    if (b.Length >= 3 && n.Contains(b)) return true; // "knife" matches "KnifeItem"
            }
            return false;
        }

        /// <summary>
        /// Appends the name unless it normalizes to nothing or is already present in normalized
        /// form. A trailing comma is trimmed first, so "A, B," plus "C" becomes "A, B, C".
        /// Assigning a new Value raises SettingChanged, which rebuilds the sets.
        /// </summary>
        public static bool Add(ConfigEntry<string> list, string name)
        {
            var set = Parse(list.Value);
            string n = Norm(name);
            if (n.Length == 0 || set.Contains(n)) return false;
            list.Value = string.IsNullOrWhiteSpace(list.Value) ? name.Trim() : list.Value.Trim().TrimEnd(',') + ", " + name.Trim();
            return true;
        }

        /// <summary>
        /// Drops every entry whose normalized form equals the normalized name, so all duplicates
        /// go, and rejoins the rest with ", ". The entry is rewritten only when something was
        /// removed.
        /// </summary>
        public static bool Remove(ConfigEntry<string> list, string name)
        {
            string n = Norm(name);
            var kept = new List<string>();
            bool removed = false;
            foreach (var part in (list.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Norm(part) == n) removed = true;
                else kept.Add(part.Trim());
            }
            if (removed) list.Value = string.Join(", ", kept.ToArray());
            return removed;
        }
    }
}
