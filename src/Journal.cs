/*
 * Serializes deposited ledger entries and tool counts to a line-based text format and parses it
 * back. Serialize writes a header "LDJ4|save|count", then a "TOOLS|" line of name=count pairs
 * joined by ';', then one '|'-separated line of 15 fields per entry. TryParse also accepts LDJ3
 * and LDJ2 headers, whose entry lines carry 12 and 11 fields. It rejects the whole text on any
 * malformed field or a count mismatch. Checklist compares the parsed tool counts with the ship's
 * current ones, and the report classes below are plain result holders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LocalDeposit;

/// <summary>A text copy of the deposited items and tool counts, with their save name.</summary>
internal static class Journal
{
    public const string Magic = "LDJ4";

    const string Magic3 = "LDJ3";

    const string OldMagic = "LDJ2";

    /// <summary>
    /// Replaces every separator character so a name can never add a field or a line; for example
    /// "a|b;c=d" becomes "a/b,c:d".
    /// </summary>
    static string Clean(string? s) => (s ?? "").Replace('|', '/').Replace(';', ',').Replace('=', ':').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// "R" with the invariant culture writes floats with a '.' separator in a form that parses back
    /// to the same value.
    /// </summary>
    static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    public static string Serialize(string saveName, IList<LedgerEntry> entries, IDictionary<string, int> tools)
    {
        var sb = new StringBuilder();
        // The entry count is written so TryParse can check that no entry line was lost.
        sb.Append(Magic).Append('|').Append(Clean(saveName)).Append('|').Append(entries.Count).Append('\n');
        sb.Append("TOOLS|");
        bool first = true;
        if (tools != null)
        {
            foreach (var kv in tools)
            {
                // A ';' goes before every pair but the first; with no tools the line is just
                // "TOOLS|".
                if (!first) sb.Append(';');
                first = false;
                sb.Append(Clean(kv.Key)).Append('=').Append(kv.Value);
            }
        }
        sb.Append('\n');
        foreach (LedgerEntry e in entries)
        {
            // Field order: index, value, position x/y/z, scrap flag, tool flag, saves-variable
            // flag, save data, asset, prefab and item name, then rotation x/y/z, which makes 15
            // fields.
            sb.Append(e.ItemIndex).Append('|').Append(e.Value).Append('|').Append(F(e.Position.x)).Append('|').Append(F(e.Position.y)).Append('|').Append(F(e.Position.z))
              .Append('|').Append(e.IsScrap ? 1 : 0).Append('|').Append(e.Tool ? 1 : 0).Append('|').Append(e.SavesVariable ? 1 : 0).Append('|').Append(e.SaveData)
              .Append('|').Append(Clean(e.AssetName)).Append('|').Append(Clean(e.PrefabName)).Append('|').Append(Clean(e.Name))
              .Append('|').Append(F(e.Euler.x)).Append('|').Append(F(e.Euler.y)).Append('|').Append(F(e.Euler.z)).Append('\n');
        }
        return sb.ToString();
    }

    public static bool TryParse(string text, out string saveName, out List<LedgerEntry> entries, out SortedDictionary<string, int> tools)
    {
        // All outputs are null whenever false is returned.
        saveName = null;
        entries = null;
        tools = null;
        if (string.IsNullOrEmpty(text)) return false;

        // The trailing newline from Serialize leaves an empty last element, which the entry loop
        // skips.
        string[] lines = text.Split('\n');
        string[] head = lines[0].Split('|');
        bool old = head.Length == 3 && head[0] == OldMagic;
        bool v3 = head.Length == 3 && head[0] == Magic3;
        // NumberStyles.None accepts digits only, so a signed or padded count fails the parse.
        if (head.Length != 3 || (head[0] != Magic && !old && !v3) ||
            !int.TryParse(head[2], NumberStyles.None, CultureInfo.InvariantCulture, out int count))
            return false;
        // The TOOLS line is required even when it holds no pairs.
        if (lines.Length < 2 || !lines[1].StartsWith("TOOLS|", System.StringComparison.Ordinal)) return false;

        var toolMap = new SortedDictionary<string, int>();
        string toolText = lines[1].Substring("TOOLS|".Length);
        if (toolText.Length > 0)
        {
            foreach (string kv in toolText.Split(';'))
            {
                string[] p = kv.Split('=');
                // One malformed pair rejects the whole text; a repeated name keeps the last count.
                if (p.Length != 2 || p[0].Length == 0 || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return false;
                toolMap[p[0]] = n;
            }
        }

        var list = new List<LedgerEntry>();
        for (int i = 2; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] p = lines[i].Split('|');
            // LDJ2 lines have 11 fields (no tool flag), LDJ3 lines 12, LDJ4 lines add the rotation for 15.
            if (p.Length != (old ? 11 : v3 ? 12 : 15)) return false;
            if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx) ||
                !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int val) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                !int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int scrap)) return false;
            // LDJ2 lines have no tool flag, so later fields sit one slot earlier: the
            // saves-variable flag is p[6] in LDJ2 and p[7] otherwise, and the asset name is p[8]
            // versus p[9].
            int offs = !old ? 1 : 0;
            int tool = 0;
            if (!old && !int.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out tool)) return false;
            if (!int.TryParse(p[6 + offs], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sv) ||
                !int.TryParse(p[7 + offs], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sd)) return false;
            // A zero value is only valid on a tool entry; since LDJ2 never sets the tool flag, a
            // zero-value LDJ2 entry always fails.
            if (idx < 0 || val < 0 || (val == 0 && tool != 1)) return false;
            // LDJ2 and LDJ3 entries carry no rotation and keep 0,0,0.
            float rx = 0, ry = 0, rz = 0;
            if (!old && !v3 && (!float.TryParse(p[12], NumberStyles.Float, CultureInfo.InvariantCulture, out rx) ||
                !float.TryParse(p[13], NumberStyles.Float, CultureInfo.InvariantCulture, out ry) ||
                !float.TryParse(p[14], NumberStyles.Float, CultureInfo.InvariantCulture, out rz))) return false;

            list.Add(new LedgerEntry
            {
                ItemIndex = idx,
                Value = val,
                Position = new UnityEngine.Vector3(x, y, z),
                IsScrap = scrap == 1,
                Tool = tool == 1,
                SavesVariable = sv == 1,
                SaveData = sd,
                AssetName = p[8 + offs],
                PrefabName = p[9 + offs],
                Name = p[10 + offs],
                Euler = new UnityEngine.Vector3(rx, ry, rz),
            });
        }
        // The header count must equal the number of non-empty entry lines actually parsed.
        if (list.Count != count) return false;

        // The save name is returned as stored, so it already has Clean's substitutions applied.
        saveName = head[1];
        entries = list;
        tools = toolMap;
        return true;
    }

    /// <summary>What fell short relative to what the journal recorded, item by item.</summary>
    public static List<string> Checklist(IDictionary<string, int> journalTools, IDictionary<string, int> shipNow, out int mismatches)
    {
        var lines = new List<string>();
        mismatches = 0;
        // Only tools named in the journal are listed; extra tools on the ship add no line, and
        // having more than recorded still counts as ok.
        foreach (KeyValuePair<string, int> kv in journalTools)
        {
            // A tool missing from the ship counts as 0; for example, journal 3 and nothing aboard
            // gives "[!!] name: journal 3, ship now 0" and adds one mismatch.
            shipNow.TryGetValue(kv.Key, out int have);
            bool ok = have >= kv.Value;
            if (!ok) mismatches++;
            lines.Add((ok ? "[ok] " : "[!!] ") + kv.Key + ": journal " + kv.Value + ", ship now " + have);
        }
        return lines;
    }
}

/// <summary>
/// Result of a deposit run; Skipped counts skipped items by name, kept in sorted key order.
/// </summary>
internal sealed class DepositReport
{
    public int Count, Value, Failed, IgnoredOutsideShip;
    public readonly SortedDictionary<string, int> Skipped = new SortedDictionary<string, int>();
    public bool Refused;
    public string RefusedReason;
}

/// <summary>
/// Result of a tool deposit; each dictionary maps a tool name to a count, sorted by name.
/// </summary>
internal sealed class ToolReport
{
    public int Total, Failed, Errors;
    public bool Refused;
    public string RefusedReason;
    public readonly SortedDictionary<string, int> Deposited = new SortedDictionary<string, int>();
    public readonly SortedDictionary<string, int> SkippedEmpty = new SortedDictionary<string, int>();
    public readonly SortedDictionary<string, int> OnShip = new SortedDictionary<string, int>();
    public readonly SortedDictionary<string, int> KeepOf = new SortedDictionary<string, int>();
    public readonly SortedDictionary<string, int> Skipped = new SortedDictionary<string, int>();
}

internal sealed class RestockReport
{
    public bool Refused;
    public string RefusedReason;
    public int Restocked, Failed;
    public readonly SortedDictionary<string, int> RestockedBy = new SortedDictionary<string, int>();
}

/// <summary>
/// Result of restoring entries; Problem holds a text explanation, and the value totals sit beside
/// the counts.
/// </summary>
internal sealed class RestoreReport
{
    public int Restored, RestoredValue, Failed, FailedValue;
    public string Problem;
}
