// Stand-in for the game's RoundManager: sends scrap values to the clients, picks a random
// point in an area, and clears items away at the end of a round.
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    void Awake() { Instance = this; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject no)) continue;
            GrabbableObject g = no.GetComponent<GrabbableObject>();
            if (g != null) g.SetScrapValue(allScrapValue[i]);
        }
    }

    public static Vector3 RandomPointInBounds(Bounds bounds)
    {
        return new Vector3(Random.Range(bounds.min.x, bounds.max.x), Random.Range(bounds.min.y, bounds.max.y), Random.Range(bounds.min.z, bounds.max.z));
    }

    // At the end of a round: when everyone died, the scrap on the ship is lost; despawnAllItems
    // clears every item.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        StartOfRound sor = StartOfRound.Instance;
        bool wiped = sor != null && sor.allPlayersDead;
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
        {
            if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
            if (despawnAllItems || (wiped && g.itemProperties != null && g.itemProperties.isScrap && sor.InShipRoom(g)))
                g.NetworkObject.Despawn(true);
        }
    }
}
