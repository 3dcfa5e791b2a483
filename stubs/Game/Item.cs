// Stand-in for the game's item catalogue (ScriptableObjects): an Item describes one kind of
// item (its asset name is the object name, its display name, whether it is scrap, its store
// price and the prefab spawned for it); AllItemsList holds every kind, by item index.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int creditsWorth;
    public GameObject spawnPrefab;
    // The item keeps a number across saves (GrabbableObject.GetItemDataToSave).
    public bool saveItemVariable;
    // Height above the surface it is placed on.
    public float verticalOffset;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
