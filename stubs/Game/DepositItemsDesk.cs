// Stand-in for the game's Company desk: items put on its counter are taken by the Company a
// few seconds after it hears a noise, and paid for at the day's buying rate, into the group's
// credits and the quota.
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    // Where an item is put on the counter, and the object items on the desk are parented to.
    public Collider triggerCollider;
    public NetworkObject deskObjectsContainer;

    public bool doorOpen;
    public bool inGrabbingObjectsAnimation;
#pragma warning disable CS0414 // read through reflection
    bool inSellingItemsAnimation;
#pragma warning restore CS0414

    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject)
    {
        if (!grabbableObjectNetObject.TryGet(out NetworkObject no)) return;
        GrabbableObject item = no.GetComponent<GrabbableObject>();
        if (item != null && !itemsOnCounter.Contains(item)) itemsOnCounter.Add(item);
    }

    public void SetTimesHeardNoiseServerRpc(float valueChange)
    {
        if (!inGrabbingObjectsAnimation && itemsOnCounter.Count > 0) StartCoroutine(TakeCounter());
    }

    IEnumerator TakeCounter()
    {
        inGrabbingObjectsAnimation = true;
        yield return new WaitForSeconds(2f);
        doorOpen = true;
        yield return new WaitForSeconds(2f);
        inSellingItemsAnimation = true;
        SellItemsOnServer();
        yield return new WaitForSeconds(1f);
        inSellingItemsAnimation = false;
        doorOpen = false;
        inGrabbingObjectsAnimation = false;
    }

    void SellItemsOnServer()
    {
        int sum = 0;
        foreach (GrabbableObject item in itemsOnCounter)
            if (item != null) sum += item.scrapValue;
        int pay = (int)(sum * StartOfRound.Instance.companyBuyingRate);
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits += pay;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.quotaFulfilled += pay;
        foreach (GrabbableObject item in itemsOnCounter)
            if (item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
        itemsOnCounter.Clear();
    }
}
