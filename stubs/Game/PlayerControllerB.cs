// Stand-in for the game's player: the local host player, who holds an item and places items
// on a surface (such as the Company's desk).
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public GrabbableObject currentlyHeldObjectServer;

        // Places the item at positionOffset under parentObject, out of the player's hands.
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            if (currentlyHeldObjectServer == placeObject) currentlyHeldObjectServer = null;
            placeObject.isHeld = false;
            placeObject.isPocketed = false;
            placeObject.heldByPlayerOnServer = false;
            placeObject.playerHeldBy = null;
            placeObject.transform.SetParent(parentObject, true);
            placeObject.transform.localPosition = positionOffset;
            if (matchRotationOfParent) placeObject.transform.rotation = parentObject.rotation;
        }

        // The server's side of a placement: the same placement, from network references.
        void PlaceObjectServerRpc(NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset, bool matchRotationOfParent)
        {
            if (!grabbedObject.TryGet(out NetworkObject item) || !parentObject.TryGet(out NetworkObject parent)) return;
            GrabbableObject g = item.GetComponent<GrabbableObject>();
            if (g != null) PlaceGrabbableObject(parent.transform, placePositionOffset, matchRotationOfParent, g);
        }
    }
}
