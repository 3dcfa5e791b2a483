// Stand-ins for small parts of the game's ship and items: the scan node that names an item
// (header) and shows its value (sub text), the marker on ship furniture that items may be
// attached to, and the cruiser, which can be magneted to the ship.
using Unity.Netcode;
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

// Carries nothing: its presence marks an object as ship furniture.
public class AutoParentToShip : MonoBehaviour
{
}

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
}
