namespace LocalDeposit
{
    internal static class ItemIds
    {
        // Strip "(Clone)"
        public static string CleanObjectName(string name)
        {
            // Null or empty input gives null. Example: "Bottles(Clone) " becomes "Bottles".
            return string.IsNullOrEmpty(name) ? null : name.Replace("(Clone)", "").Trim();
        }

        // All spellings of an item we can match against an allow/deny entry:
        //   [0] short game object name
        //   [1] its spawn prefab's name
        //   [2] item asset name
        //   [3] item name
        //   [4] the scan-node header text
        public static string[] For(GrabbableObject g, string scanHeader)
        {
            Item item = g.itemProperties;
            // Any missing part gives a null slot, so callers must tolerate null entries.
            string prefabName = (item != null && item.spawnPrefab != null) ? item.spawnPrefab.name : null;
            return new[] { CleanObjectName(g.name), prefabName, item != null ? item.name : null,
                           item != null ? item.itemName : null, scanHeader };
        }

        public static string[] For(LedgerEntry e)
        {
            // Only three spellings survive in a ledger entry, ordered prefab, asset, then item
            // name.
            return new[] { e.PrefabName, e.AssetName, e.Name };
        }
    }
}
