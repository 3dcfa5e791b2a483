// Stand-in for the game's ship terminal: the screen text the player types on, the group's
// credits (shown top right while the terminal is in use), and the store: the items it sells
// with their sale percentages, and the order waiting for the dropship. It knows no words of its
// own, so every sentence it parses gets its unknown-command node.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    // How many characters the player typed since the last node was shown.
    public int textAdded;
    public bool terminalInUse;
    public TextMeshProUGUI topRightText;

    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages = new int[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string screen = screenText.text ?? "";
        int n = System.Math.Max(0, System.Math.Min(textAdded, screen.Length));
        string typed = screen.Substring(screen.Length - n).Trim();
        string word = typed.Split(' ')[0];
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "\n\"" + word + "\" is not a command.\n\n";
        node.clearPreviousText = true;
        return node;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (terminalInUse && topRightText != null) topRightText.text = "$" + groupCredits;
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

// A page the terminal shows.
public class TerminalNode : ScriptableObject
{
    public string displayText;
    // The page replaces the screen rather than adding to it.
    public bool clearPreviousText;
}
