using BepInEx.Configuration;

namespace LocalDeposit;

/// <summary>
/// The keep amount of each tool, from its own config file (LorlaRo.LocalDeposit.ToolDeposit.cfg).
/// </summary>
internal sealed class ToolConfig
{
    // The tools by the item name the game shows: the store's tools, then the two scrap-type
    // tools. Indices into this array are the tool indices used everywhere else.
    public static readonly string[] Names =
    {
        "Boombox", "Extension ladder", "Flashlight", "Jetpack", "Lockpicker", "Pro-flashlight",
        "Radar-booster", "Shovel", "Spray paint", "Stun grenade", "TZP-Inhalant", "Walkie-talkie",
        "Weed killer", "Zap gun", "Shotgun", "Kitchen knife",
    };

    private readonly ConfigEntry<int>[] keep = new ConfigEntry<int>[Names.Length];

    public ToolConfig(ConfigFile cfg)
    {
        for (int i = 0; i < Names.Length; i++)
            keep[i] = cfg.Bind("Tools", Names[i], -1,
                "How many to keep on the ship. A negative number skips this tool.");
    }

    // A negative keep amount means the tool is skipped: never stored, restocked or bought.
    public int Keep(int index) { return keep[index].Value; }

    // Names compare as the config lists do, so "pro flashlight" finds "Pro-flashlight".
    public int IndexOf(string name)
    {
        string n = PluginConfig.Norm(name);
        for (int i = 0; i < Names.Length; i++)
            if (PluginConfig.Norm(Names[i]) == n) return i;
        return -1;
    }
}
