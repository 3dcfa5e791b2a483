namespace LocalDeposit;

/// <summary>
/// The names an item might be called by: its object name without Unity's "(Clone)" suffix, its prefab name,
/// its asset name, its item name and its scan header.
/// </summary>
internal static class ItemIds
{
    public static string CleanObjectName(string? name)
    {
        // Null or empty gives null. Every "(Clone)" is removed, for example "Bottle(Clone)"
        // becomes "Bottle".
        return string.IsNullOrEmpty(name) ? null : name!.Replace("(Clone)", "").Trim();
    }

    public static string[] For(GrabbableObject g, string? scanHeader)
    {
        Item item = g.itemProperties;
        string obj = CleanObjectName(g.name);
        string prefab = item != null && item.spawnPrefab != null ? item.spawnPrefab.name : null;
        // The order is fixed, and entries are null where a name is not available.
        return new[] { obj, prefab, item != null ? item.name : null, item != null ? item.itemName : null, scanHeader };
    }

    public static string[] For(LedgerEntry e)
    {
        // The record order is prefab, asset, then name, which is not the order used for live
        // objects.
        return new[] { e.PrefabName, e.AssetName, e.Name };
    }
}
