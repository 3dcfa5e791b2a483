// Stand-in for the game's StartOfRound: the session on the ship. It holds the item catalogue,
// the ship's room and elevator, the Company's buying rate and the round's state; a new session
// loads the current save file (see GameNetworkManager); it readies the ship to land, and resets
// the ship when the crew is fired.
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public AllItemsList allItemsList;
    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform;
    public float companyBuyingRate = 1f;
    public bool allPlayersDead;
    public bool isChallengeFile;
    // In orbit (not landed on a moon).
    public bool inShipPhase = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Instance = this; }

    void Start() { LoadShipFromSave(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    internal bool InShipRoom(GrabbableObject g)
    {
        return shipInnerRoomBounds != null && shipInnerRoomBounds.bounds.Contains(g.transform.position);
    }

    // Back in orbit, ready for the next day's landing, with the whole crew: the moon (and the
    // Company's desk) is left behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        allPlayersDead = false;
        foreach (DepositItemsDesk desk in FindObjectsOfType<DepositItemsDesk>()) Destroy(desk.gameObject);
    }

    // Fired: every item is cleared away and a new run starts with the first quota.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        allPlayersDead = false;
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(true);
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            time.profitQuota = 130;
            time.quotaFulfilled = 0;
            time.daysUntilDeadline = 3;
            time.UpdateProfitQuotaCurrentTime();
        }
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = 60;
    }

    void LoadShipFromSave()
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (gnm == null) return;
        string path = Path.Combine(Application.persistentDataPath, gnm.currentSaveFileName);
        if (!File.Exists(path)) return;
        TimeOfDay time = TimeOfDay.Instance;
        Terminal terminal = FindObjectOfType<Terminal>();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] w = line.Split(' ');
            switch (w[0])
            {
                case "credits": if (terminal != null) terminal.groupCredits = int.Parse(w[1]); break;
                case "quota": if (time != null) time.profitQuota = int.Parse(w[1]); break;
                case "fulfilled": if (time != null) time.quotaFulfilled = int.Parse(w[1]); break;
                case "days": if (time != null) time.daysUntilDeadline = int.Parse(w[1]); break;
                case "item": LoadItem(w); break;
            }
        }
        if (time != null) time.UpdateProfitQuotaCurrentTime();
    }

    void LoadItem(string[] w)
    {
        int index = int.Parse(w[1]);
        if (index < 0 || index >= allItemsList.itemsList.Count) return;
        Item item = allItemsList.itemsList[index];
        Vector3 pos = new Vector3(Float(w[3]), Float(w[4]), Float(w[5]));
        GrabbableObject g = Instantiate(item.spawnPrefab, pos, Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
        g.isInElevator = true;
        g.isInShipRoom = true;
        g.scrapPersistedThroughRounds = true;
        if (item.isScrap) g.SetScrapValue(int.Parse(w[2]));
        if (item.saveItemVariable) g.LoadItemSaveData(int.Parse(w[6]));
        g.NetworkObject.Spawn();
    }

    static float Float(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
}
