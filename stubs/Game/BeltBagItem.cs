// Stand-in for the game's belt bag: a tool that carries other items. An item in the bag is an
// inactive object parented to the bag; taking it out drops it into the world where it is.
using System.Collections.Generic;

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
    // The bag this bag is carried in, if any.
    public BeltBagItem insideAnotherBeltBag;

    public void RemoveObjectFromBag(int objectID)
    {
        GrabbableObject item = objectsInBag[objectID];
        objectsInBag.RemoveAt(objectID);
        if (item == null) return;
        item.transform.SetParent(null, true);
        item.isInShipRoom = isInShipRoom;
        item.isInElevator = isInElevator;
        if (item is BeltBagItem bag) bag.insideAnotherBeltBag = null;
        item.gameObject.SetActive(true);
    }
}
