// Stand-in for the game's GameNetworkManager: the local player, the game version, the current
// save file, saving the game, and leaving it. The save is a plain text file under
// Application.persistentDataPath: the credits, the quota, what was sold toward it, the days
// left, and one line per item on the ship (item index, value, position, save data).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public int gameVersionNum;
    public string currentSaveFileName;
    public bool isDisconnecting;

    void Awake() { Instance = this; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.isChallengeFile) return;
        SaveGameValues();
    }

    void SaveGameValues()
    {
        StartOfRound sor = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        Terminal terminal = FindObjectOfType<Terminal>();
        List<string> lines = new List<string>
        {
            "credits " + (terminal != null ? terminal.groupCredits : 0),
            "quota " + (time != null ? time.profitQuota : 0),
            "fulfilled " + (time != null ? time.quotaFulfilled : 0),
            "days " + (time != null ? time.daysUntilDeadline : 0),
        };
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
        {
            int index = sor.allItemsList.itemsList.IndexOf(g.itemProperties);
            if (index < 0 || g.NetworkObject == null || !g.NetworkObject.IsSpawned || !sor.InShipRoom(g)) continue;
            Vector3 p = g.transform.position;
            int data = g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0;
            lines.Add(string.Join(" ", "item", index, g.scrapValue, Num(p.x), Num(p.y), Num(p.z), data));
        }
        File.WriteAllLines(Path.Combine(Application.persistentDataPath, currentSaveFileName), lines);
    }

    static string Num(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

    // Leaving the game: the host saves, then the session ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        isDisconnecting = true;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) return;
        SaveGame();
        Destroy(sor.gameObject);
    }
}
