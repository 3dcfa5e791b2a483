using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Text;

namespace LocalDeposit
{
    // All the options in BepInEx's config file.
    internal sealed class PluginConfig
    {
        // What a fresh install blacklists, for both Deposit and Sell.
        private const string DefaultList = "ShotgunItem, KnifeItem, GiftBox";

        // yellow
        public const string DefaultColor = "#FFFF00";

        // Default of [Deposit] Value Color, and what a value that is not valid falls back to.
        public const string DefaultDepositColor = "Rainbow";

        // The former default of [Deposit] Value Color; replaced once by Rainbow.
        public const string OldDepositDefault = "#FF00FF";

        // How many color values had to be replaced since this process started.
        internal static int ColorWarnCount;

        // Config files older than this are updated once at startup.
        public const int CurrentConfigVersion = 2;
        // Both lists use the same format: names separated by commas.
        public readonly ConfigEntry<string> DepositBlacklist;
        public readonly ConfigEntry<string> SellBlacklist;
        // Comma-separated sell order: these names are sold first.
        public readonly ConfigEntry<string> SellPriority;
        // What /merge makes: an item name, "Random" (a scrap kind from this ship),
        // or "TrueRandom" (from all of the game's items).
        public readonly ConfigEntry<string> MergeItem;
        public readonly ConfigEntry<bool> MergeAlways;
        // Chat results: [Chat] Broadcast.
        public readonly ConfigEntry<bool> Announce;
        // "FFFF00" or "#FFFF00". BroadcastHex repairs it for display.
        public readonly ConfigEntry<string> BroadcastColor;
        public readonly ConfigEntry<string> BroadcastPrefix;
        public readonly ConfigEntry<bool> AnnounceQuota;
        // Number used when updating settings after an update. Do not change this.
        public readonly ConfigEntry<int> ConfigVersion;
        // [Deposit] Value: "Rainbow", "#RRGGBB" or "RRGGBB".
        public readonly ConfigEntry<string> DepositColor;
        // Rainbow hue cycles per second. Zero stands still; negative values count
        // as zero. Capped at 20.
        public readonly ConfigEntry<float> RainbowSpeed;
        // /save AutoDepositSave: deposit again after the game writes its save.
        public readonly ConfigEntry<bool> AutoDepositSave;
        // true = announce the repeated deposit in the chat (default off)
        public readonly ConfigEntry<bool> BroadcastDepositSave;
        public readonly ConfigEntry<bool> LogItemIdentifiers;

        // "FA0" -> "#FFAA00", "FFFF00" -> "#FFFF00", anything else -> fallback.
        public static string ColorOrDefault(string raw, string fallback = DefaultColor)
        {
            // Null counts as empty, and every leading '#' is dropped, so "##FF0" still reads as
            // "FF0".
            string h = (raw ?? "").Trim().TrimStart('#');
            // Three-digit shorthand doubles each digit: "F0A" becomes "FF00AA".
            if (h.Length == 3) { h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2]; }
            if (h.Length != 6) { return fallback; }
            // Upper-casing at the end makes "ffff00" and "#FFFF00" give the same result.
            foreach (char c in h) { if (!Uri.IsHexDigit(c)) { return fallback; } }
            return "#" + h.ToUpperInvariant();
        }

        // One warning per [section] Key per different raw value.
        private static readonly Dictionary<string, string> warnedColors = new Dictionary<string, string>();

        // ColorOrDefault + a warning that names the section, key and raw value.
        private static string CheckedColor(string setting, string raw, string fallback)
        {
            string resolved = ColorOrDefault(raw, fallback);
            // A valid input always comes back starting with '#', so an empty result means only
            // that raw was not valid.
            if (ColorOrDefault(raw, "") == "")
            {
                string last;
                // The same bad value read again warns once; a different bad value warns again.
                if (!warnedColors.TryGetValue(setting, out last) || last != (raw ?? ""))
                {
                    warnedColors[setting] = raw ?? "";
                    ColorWarnCount++;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("Config " + setting + " = '" + raw
                            + "' is not a valid color (use a hex code like #FFFF00)."
                            + " Using " + fallback + " instead.");
                    }
                }
            }
            else
            {
                // Forgets the last bad value, so it warns again if it comes back.
                warnedColors.Remove(setting); // a fixed value may warn again later
            }
            return resolved;
        }

        /// <summary>
        /// Checked on every read, so an edited config takes effect without a restart.
        /// </summary>
        public string BroadcastHex { get { return CheckedColor("[Chat] Broadcast Color", BroadcastColor.Value, DefaultColor); } }

        // The word "Rainbow", in any case, instead of a hex value.
        public static bool IsRainbowWord(string s) { return string.Equals((s ?? "").Trim(), "rainbow", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// DepositIsRainbow compares this to "Rainbow". A hex result always starts with '#', so it
        /// never matches. A bad value falls back to "Rainbow" and so also counts as rainbow.
        /// </summary>
        public string DepositHex
        {
            get
            {
                // No hex to repair, so no value to warn about.
                if (IsRainbowWord(DepositColor.Value)) { warnedColors.Remove("[Deposit] Value Color"); return DefaultDepositColor; }
                return CheckedColor("[Deposit] Value Color", DepositColor.Value, DefaultDepositColor);
            }
        }
        // Rainbow is a word, not a hex color.
        public bool DepositIsRainbow { get { return DepositHex == DefaultDepositColor; } }

        // NaN and negative speeds become 0 before the cap.
        public float RainbowSpeedValue { get { float s = RainbowSpeed.Value; if (float.IsNaN(s) || s < 0f) { return 0f; } return Math.Min(s, 20f); } }

        // One line: line breaks become spaces.
        public string BroadcastPrefixText { get { return (BroadcastPrefix.Value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim(); } }

        // Normalized names
        private HashSet<string> depositSet = new HashSet<string>();
        private HashSet<string> sellSet = new HashSet<string>();
        private HashSet<string> prioritySet = new HashSet<string>();

        /// <summary>
        /// Migrations run before the version number is raised, and the list handlers are attached
        /// last.
        /// </summary>
        public PluginConfig(ConfigFile cfg)
        {
            DepositBlacklist = cfg.Bind("Blacklist", "Items", DefaultList,
                "Items /deposit skips. Separate names with commas."
                + " Use -a to ignore this list.");
            SellBlacklist = cfg.Bind("Sell", "Blacklist", DefaultList,
                "Items /sell skips. Separate names with commas."
                + " Use -a to ignore this list.");
            SellPriority = cfg.Bind("Sell", "Priority",
                "FancyLamp, LungApparatusTurnedOff, Clock, EasterEgg, ComedyMask, Tragedy, Heartcontainer",
                "Items /sell sells first when it has a choice. Separate names with commas.");
            MergeItem = cfg.Bind("Merge", "Merge Item", "Heartcontainer",
                "What /merge makes. An item name (default Heartcontainer). Random = a"
                + " random scrap kind from the ship. TrueRandom = a random scrap kind of the"
                + " whole game. Neither ever picks a blacklisted item. A wrong name uses"
                + " Random.");
            MergeAlways = cfg.Bind("Merge", "Merge Always", false,
                "true = merge automatically before the end of each day.");
            Announce = cfg.Bind("Chat", "Broadcast", true,
                "true = post short results (sold, merged, undeposited) in everyone's chat."
                + " Host only. Or type /broadcast.");
            BroadcastColor = cfg.Bind("Chat", "Broadcast Color", DefaultColor,
                "Color of broadcast text. A hex code like #FFFF00 (yellow) or #00FF00"
                + " (green). A wrong code uses yellow.");
            BroadcastPrefix = cfg.Bind("Chat", "Broadcast Prefix", "[LD]",
                "Text before every broadcast. Default [LD]. Leave empty for none.");
            AnnounceQuota = cfg.Bind("Chat", "Broadcast Quota", true,
                "true = add quota progress to the sold broadcast, like quota 1285/1500.");
            DepositColor = cfg.Bind("Deposit", "Value Color", DefaultDepositColor,
                "Color of the deposited value shown in the terminal. Rainbow, or a hex"
                + " code like #FF00FF (fuchsia). A wrong code uses Rainbow.");
            RainbowSpeed = cfg.Bind("Deposit", "Rainbow Speed", 1f,
                "Speed of Rainbow (color cycles per second). 0 = stands still.");
            AutoDepositSave = cfg.Bind("Deposit", "AutoDepositSave", true,
                "true = after the game has saved, deposit again what you had deposited"
                + " (scrap and tools). Only if you used /deposit, /deposit -t or /tools -d.");
            BroadcastDepositSave = cfg.Bind("Deposit", "BroadcastDepositSave", false,
                "true = also show a short line in the chat each time AutoDepositSave"
                + " deposits again. Default off (the terminal still shows it for /save).");
            LogItemIdentifiers = cfg.Bind("Debug", "LogItemIdentifiers", false,
                "true = write every item name to the log, to help fill in the lists.");
            ConfigVersion = cfg.Bind("Debug", "Config Version", 0,
                "Do not change. Lets the mod update old settings one time.");

            // Files from before version 1 get Broadcast switched on once, even if the player had
            // turned it off then.
            if (ConfigVersion.Value < 1 && !Announce.Value)
            {
                Announce.Value = true; // one-time migration of a former default
                if (Plugin.Log != null) { Plugin.Log.LogInfo("Config updated: [Chat] Broadcast is now on by default. Turn it off with /broadcast if you do not want it."); }
            }
            // Only this exact old default is replaced; colors the player typed stay.
            if (ConfigVersion.Value < 2 && string.Equals((DepositColor.Value ?? "").Trim(), OldDepositDefault, StringComparison.OrdinalIgnoreCase))
            {
                DepositColor.Value = DefaultDepositColor;
                if (Plugin.Log != null) { Plugin.Log.LogInfo("Config updated: [Deposit] Value Color is Rainbow by default now. Set it to #FF00FF to get fuchsia back."); }
            }
            // Raised only after both migrations, so each runs at most once. A fresh install starts
            // at 0, changes nothing, and is set to 2. A higher number is left as it is.
            if (ConfigVersion.Value < CurrentConfigVersion) { ConfigVersion.Value = CurrentConfigVersion; }

            // Warn about a bad color now, not on the first broadcast.
            BroadcastColorCheck();

            // Changed lists are reloaded without restarting.
            DepositBlacklist.SettingChanged += (s, e) => Rebuild();
            // Any change to one list re-parses all three.
            SellBlacklist.SettingChanged += (s, e) => Rebuild();
            SellPriority.SettingChanged += (s, e) => Rebuild();
            // Fills the sets for the first time. Until this runs they are empty.
            Rebuild();
        }

        // Touch the color getters at startup.
        private void BroadcastColorCheck() { _ = BroadcastHex; _ = DepositHex; }

        // Lower-case; removes spaces, underscores and hyphens
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // "Gift_Box", "gift-box" and "Gift Box" all become "giftbox".
                if (char.IsWhiteSpace(c) || c == '_' || c == '-') { continue; }
                b.Append(char.ToLowerInvariant(c));
            }
            return b.ToString();
        }

        private static HashSet<string> Parse(string raw)
        {
            var set = new HashSet<string>();
            // Semicolons separate names too. Duplicates collapse, and entries that are empty after
            // Norm, like " - ", are dropped.
            foreach (var part in (raw ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = Norm(part);
                if (n.Length > 0) { set.Add(n); }
            }
            return set;
        }

        private void Rebuild()
        {
            // New sets are assigned rather than changed in place, so a Matches call already
            // holding the old set keeps it.
            depositSet = Parse(DepositBlacklist.Value);
            sellSet = Parse(SellBlacklist.Value);
            prioritySet = Parse(SellPriority.Value);
        }

        // /merge: "TrueRandom" picks from all of the game's items, not a named item.
        public bool MergeTrueRandom
        {
            get { return string.Equals((MergeItem.Value ?? "").Trim(), "truerandom", StringComparison.OrdinalIgnoreCase); }
        }

        // null = empty, Random or TrueRandom: no name to look up.
        public string MergeItemName
        {
            get
            {
                string n = (MergeItem.Value ?? "").Trim();
                if (n.Length == 0 || n.Equals("random", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("truerandom", StringComparison.OrdinalIgnoreCase)) { return null; }
                return n;
            }
        }

        // Does the list name any of this item's ids?
        public bool IsBlacklisted(params string[] ids) { return Matches(depositSet, ids); }
        public bool IsSellBlacklisted(params string[] ids) { return Matches(sellSet, ids); }
        public bool IsSellPriority(params string[] ids) { return Matches(prioritySet, ids); }

        private static bool Matches(HashSet<string> set, string[] ids)
        {
            // An empty ids array matches nothing. Null or empty ids are skipped.
            foreach (var id in ids)
            {
                string n = Norm(id);
                if (n.Length == 0) { continue; }
                if (set.Contains(n)) { return true; }
                // So an entry of "Box" still catches "GiftBox"; entries shorter than three letters only match whole names.
                foreach (string e in set)
                {
                    // Only looks for an entry inside the id, never the id inside an entry.
                    if (e.Length >= 3 && n.Contains(e)) { return true; }
                }
            }
            return false;
        }

        // Both: add/remove by name.
        public static bool Add(ConfigEntry<string> list, string name)
        {
            // Duplicates are found by normalized name, so "Gift Box" is already present when
            // "GiftBox" is. Nothing is written for an empty or duplicate name.
            var set = Parse(list.Value);
            string n = Norm(name);
            if (n.Length == 0 || set.Contains(n)) { return false; }
            // The name is stored as typed (trimmed), not normalized. Setting Value fires
            // SettingChanged, which rebuilds the sets.
            list.Value = string.IsNullOrWhiteSpace(list.Value) ? name.Trim() : list.Value.Trim().TrimEnd(',') + ", " + name.Trim();
            return true;
        }

        /// <summary>
        /// Removes every entry that normalizes to the same name. The value is rewritten only if one
        /// was found, and then semicolons become ", ".
        /// </summary>
        public static bool Remove(ConfigEntry<string> list, string name)
        {
            string n = Norm(name);
            var kept = new List<string>();
            bool found = false;
            foreach (var part in (list.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Norm(part) == n) { found = true; continue; }
                kept.Add(part.Trim());
            }
            if (found) { list.Value = string.Join(", ", kept.ToArray()); }
            return found;
        }
    }
}
