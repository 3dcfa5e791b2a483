// Stand-in for the game's HUD: chat lines and tips. With no screen to draw on, each line is
// printed to the console as it comes ("[chat] ..." / "[tip] ...").
using System;
using System.Collections.Generic;
using Unity.Netcode;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    string lastChatMessage = "";
    // The tips already shown once, by their key (useSave tips are shown only once).
    readonly HashSet<string> tipsShown = new HashSet<string>();

    void Awake() { Instance = this; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Sends a chat line to everyone; playerId -1 means no speaker.
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        string name = "";
        if (playerId >= 0 && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
            name = GameNetworkManager.Instance.localPlayerController.playerUsername;
        AddChatMessage(chatMessage, name, playerId, false);
    }

    void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && chatMessage == lastChatMessage) return;
        lastChatMessage = chatMessage;
        Console.Out.WriteLine("[chat] " + (string.IsNullOrEmpty(nameOfUserWhoTyped) ? "" : nameOfUserWhoTyped + ": ") + chatMessage);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = null)
    {
        if (useSave && !tipsShown.Add(prefsKey ?? headerText)) return;
        Console.Out.WriteLine("[tip] " + (isWarning ? "(warning) " : "") + headerText + ": " + bodyText);
    }
}
