// Stand-in for the game's GrabbableObject: an item in the world (scrap or tool) with its
// catalogue entry, scrap value, held/placed state and inserted battery.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;

    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;

    public bool deactivated;
    public bool itemUsedUp;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public float fallTime;
    public Transform radarIcon;

    public Battery insertedBattery = new Battery(false, 1f);

    // The number an item of a saveItemVariable kind keeps across saves.
    int itemData;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null) node.subText = "Value: $" + setValueTo;
    }

    public virtual int GetItemDataToSave() { return itemData; }

    public virtual void LoadItemSaveData(int saveData) { itemData = saveData; }
}

// The battery inserted in an item; an empty one no longer powers it.
[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}
