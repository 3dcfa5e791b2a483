using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LocalDeposit
{
    // Reads the options of /save. The game's file name is "LCSaveFile" + slot.
    // Kept free of game types.
    internal static class SaveArgs
    {
        // -n:"Name", -n:'Name' or -n:Name. Quotes keep the spaces inside the name.
        private static readonly Regex NamePart = new Regex(
            @"(?:^|\s)-n:(?:""([^""]*)""|'([^']*)'|(\S+))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Takes the text after "/save" and checks it.
        //  "/save" -> 0, null   (normal save)
        //  "/save -3 -n:\"Base camp\"" -> 3, "Base camp"
        // error is the message to send when this returns false.
        public static bool TryParse(string raw, out int slot, out string name, out string error)
        {
            slot = 0;
            name = null;
            error = null;
            // Typographic quotes count as plain ones.
            string rest = (raw ?? "").Replace('“', '"').Replace('”', '"').Trim();

            // Both may be added: -1 ... -9 and -n:"Name", in either order.
            Match m = NamePart.Match(rest);
            // Only the first -n: is read. A second one stays in rest and is rejected as an unknown
            // option.
            if (m.Success)
            {
                // Group 1 is double-quoted, 2 single-quoted, 3 unquoted. An unquoted name ends at
                // the first space, so -n:Base camp gives "Base" and "camp" is then reported as
                // unknown.
                name = m.Groups[1].Success ? m.Groups[1].Value
                       : m.Groups[2].Success ? m.Groups[2].Value
                       : m.Groups[3].Value;
                // The matched name, with its leading space, is removed so the slot scan below
                // never sees it.
                rest = rest.Remove(m.Index, m.Length).Trim();
                name = CleanName(name);
                // Also catches a name made only of removed characters, like -n:"???".
                if (name.Length == 0) { error = "The name is empty."; return false; }
            }
            // Anything but -1 ... -9 is an unknown option.
            foreach (string t in rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only -1 to -9. "-0" and "-10" are unknown options. Repeating the same slot is
                // allowed.
                if (t.Length == 2 && t[0] == '-' && t[1] >= '1' && t[1] <= '9')
                {
                    int s = t[1] - '0';
                    if (slot != 0 && slot != s) { error = "Use only one slot."; return false; }
                    slot = s;
                }
                else { error = "Unknown option '" + t + "'."; return false; }
            }
            // slot 0 means no slot was given.
            return true;
        }

        // The name as it may stand in a file name: characters a file name may not
        // hold and control characters are removed, runs of white space become one
        // space, dots at the end are dropped, and at most 40 characters are kept.
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (char ch in name)
            {
                // Path.GetInvalidFileNameChars differs by platform, so this fixed list is removed
                // everywhere as well.
                if (Array.IndexOf(bad, ch) < 0 && "<>:\"/\\|?*".IndexOf(ch) < 0 && !char.IsControl(ch)) { sb.Append(ch); }
            }
            // "a   b.." becomes "a b".
            string n = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
            return n.Length <= 40 ? n : n.Substring(0, 40).TrimEnd();
        }

        // What the save file is called on disk. With no name: "LCSaveFile3".
        public static string FileName(int slot, string name)
        {
            string n = CleanName(name);
            // Slot 3 with "Base camp" gives "LCSaveFile3 Base camp". The name is cleaned again, so
            // a raw name may be passed.
            return "LCSaveFile" + slot + (n.Length > 0 ? " " + n : "");
        }
    }
}
