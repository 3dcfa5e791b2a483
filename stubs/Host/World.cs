// The world builder, shared by the console host and the tests: it sets up what the game would
// have loaded — the item catalogue (items.txt), the ship with its room, terminal and cruiser,
// the quota, the local host player — and does what the game does when a player spawns an item,
// goes to the Company or types at the terminal.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class World
{
    public enum Place { Ship, Outside, Cruiser, Bag, Held }

    public AllItemsList Catalogue;
    public StartOfRound Round;
    public Transform Elevator;
    public Terminal Terminal;
    public TimeOfDay Time;
    public GameNetworkManager Network;
    public PlayerControllerB Player;
    public VehicleController Cruiser;
    public DepositItemsDesk Desk;

    // Destroys what a previous world left (all but the plug-in loader's objects) and builds a
    // new one, with the session not yet started. The catalogue defaults to items.txt beside the
    // program.
    public static World Build(string catalogue = null)
    {
        Loop.DestroyAll(go => go == Chainloader.ManagerObject);
        World w = new World();
        w.Catalogue = LoadCatalogue(catalogue ?? Path.Combine(AppContext.BaseDirectory, "items.txt"));

        NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        net.IsHost = true;
        net.IsServer = true;
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();

        GameObject ship = new GameObject("HangarShip");
        w.Elevator = ship.transform;
        GameObject room = new GameObject("ShipInnerRoom");
        room.transform.SetParent(ship.transform, false);
        BoxCollider roomBounds = room.AddComponent<BoxCollider>();
        roomBounds.center = new Vector3(0f, 2.5f, 0f);
        roomBounds.size = new Vector3(8f, 5f, 14f);

        GameObject terminal = new GameObject("Terminal");
        terminal.transform.SetParent(ship.transform, false);
        terminal.transform.localPosition = new Vector3(3f, 1f, -6f);
        w.Terminal = terminal.AddComponent<Terminal>();
        w.Terminal.screenText = terminal.AddComponent<TMP_InputField>();
        w.Terminal.topRightText = terminal.AddComponent<TextMeshProUGUI>();
        w.Terminal.groupCredits = 60;
        List<Item> store = w.Catalogue.itemsList.FindAll(i => !i.isScrap && i.creditsWorth > 0);
        w.Terminal.buyableItemsList = store.ToArray();
        w.Terminal.itemSalesPercentages = new int[store.Count];
        for (int i = 0; i < store.Count; i++) w.Terminal.itemSalesPercentages[i] = 100;

        w.Time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        w.Time.profitQuota = 130;
        w.Time.daysUntilDeadline = 3;
        w.Time.UpdateProfitQuotaCurrentTime();

        GameObject cruiser = new GameObject("Cruiser");
        cruiser.transform.position = new Vector3(0f, 0f, -20f);
        w.Cruiser = cruiser.AddComponent<VehicleController>();
        w.Cruiser.magnetedToShip = true;

        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 0.5f, 0f);
        w.Player = player.AddComponent<PlayerControllerB>();
        w.Player.playerUsername = "Host";
        w.Network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        w.Network.localPlayerController = w.Player;
        w.Network.currentSaveFileName = "LCSaveFile1";
        w.Network.gameVersionNum = 81;

        // Inactive until the session starts, so that its Awake runs then, with its fields set.
        GameObject round = new GameObject("StartOfRound");
        round.SetActive(false);
        w.Round = round.AddComponent<StartOfRound>();
        w.Round.allItemsList = w.Catalogue;
        w.Round.shipInnerRoomBounds = roomBounds;
        w.Round.elevatorTransform = ship.transform;
        w.Round.companyBuyingRate = 1f;
        return w;
    }

    // The session starts (StartOfRound.Awake) and its first frame runs (Start loads the save).
    public void StartSession()
    {
        Round.gameObject.SetActive(true);
        Loop.Step();
    }

    static AllItemsList LoadCatalogue(string path)
    {
        AllItemsList list = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (string raw in File.ReadAllLines(path))
        {
            if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
            string[] f = raw.Split('|');
            for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
            string extras = f.Length > 4 ? f[4] : "";
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = f[1];
            item.itemName = f[0];
            item.isScrap = f[2] == "scrap";
            item.creditsWorth = int.Parse(f[3]);
            item.saveItemVariable = extras.Contains("saves");
            item.verticalOffset = 0.1f;

            GameObject prefab = new GameObject(f[1]);
            prefab.isPrefab = true;
            GrabbableObject g = (GrabbableObject)prefab.AddComponent(extras.Contains("BeltBagItem") ? typeof(BeltBagItem) : typeof(GrabbableObject));
            g.itemProperties = item;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<ScanNodeProperties>().headerText = item.itemName;
            item.spawnPrefab = prefab;
            list.itemsList.Add(item);
        }
        return list;
    }

    // The catalogue entry with this display or asset name (any case).
    public Item Find(string name)
    {
        Item item = Catalogue.itemsList.Find(i => string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));
        if (item == null) throw new ArgumentException("No item '" + name + "' in the catalogue.");
        return item;
    }

    // Spawns a catalogue item worth value at the place, as the game spawns one there.
    public GrabbableObject Spawn(string name, int value, Place place = Place.Ship)
    {
        Item item = Find(name);
        Vector3 at;
        Transform parent = null;
        switch (place)
        {
            case Place.Ship:
                parent = Elevator;
                at = Elevator.position + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0.5f, UnityEngine.Random.Range(-6f, 6f));
                break;
            case Place.Cruiser:
                parent = Cruiser.transform;
                at = parent.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 1f, UnityEngine.Random.Range(-2f, 2f));
                break;
            case Place.Outside:
                at = new Vector3(30f + UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
                break;
            case Place.Held:
                parent = Player.transform;
                at = parent.position + Vector3.up;
                break;
            default:
                BeltBagItem bag = BagOnShip();
                parent = bag.transform;
                at = parent.position;
                break;
        }
        GrabbableObject g = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, parent).GetComponent<GrabbableObject>();
        g.SetScrapValue(value);
        g.isInShipRoom = g.isInElevator = place == Place.Ship || place == Place.Bag || place == Place.Held;
        g.NetworkObject.Spawn();
        if (place == Place.Bag)
        {
            BeltBagItem bag = parent.GetComponent<BeltBagItem>();
            bag.objectsInBag.Add(g);
            if (g is BeltBagItem inner) inner.insideAnotherBeltBag = bag;
            g.gameObject.SetActive(false);
        }
        else if (place == Place.Held)
        {
            g.isHeld = true;
            g.heldByPlayerOnServer = true;
            g.playerHeldBy = Player;
            Player.currentlyHeldObjectServer = g;
        }
        return g;
    }

    // A belt bag lying on the ship; one is spawned there if there is none.
    BeltBagItem BagOnShip()
    {
        foreach (BeltBagItem bag in Object.FindObjectsOfType<BeltBagItem>())
            if (bag.insideAnotherBeltBag == null && !bag.isHeld && Round.shipInnerRoomBounds.bounds.Contains(bag.transform.position))
                return bag;
        return (BeltBagItem)Spawn("Belt bag", 0, Place.Ship);
    }

    // Landed at the Company: its desk appears (once), and the Company buys at this rate.
    public DepositItemsDesk GoToCompany(float rate = 1f)
    {
        Round.companyBuyingRate = rate;
        Round.inShipPhase = false;
        if (Desk != null) return Desk;
        GameObject desk = new GameObject("DepositCounter");
        desk.transform.position = new Vector3(0f, 0f, 40f);
        Desk = desk.AddComponent<DepositItemsDesk>();
        BoxCollider trigger = desk.AddComponent<BoxCollider>();
        trigger.center = new Vector3(0f, 1f, 0f);
        trigger.size = new Vector3(2f, 0.2f, 1f);
        Desk.triggerCollider = trigger;
        GameObject container = new GameObject("DeskObjects");
        container.transform.SetParent(desk.transform, false);
        Desk.deskObjectsContainer = container.AddComponent<NetworkObject>();
        Desk.deskObjectsContainer.Spawn();
        return Desk;
    }

    // Types a line at the terminal as the game does: the typed text is added to the screen, the
    // terminal parses it and shows the node it answers with, then a frame runs with the terminal
    // in use. Returns the node's text.
    public string Type(string line)
    {
        Terminal.terminalInUse = true;
        Terminal.screenText.text = Terminal.screenText.text + line;
        Terminal.textAdded = line.Length;
        TerminalNode node = Terminal.ParsePlayerSentence();
        Terminal.screenText.text = node.clearPreviousText ? node.displayText : Terminal.screenText.text + node.displayText;
        Terminal.textAdded = 0;
        Loop.Step();
        return node.displayText;
    }

    public string TopRight { get { return Terminal.topRightText.text; } }

    // Every item in the world: the live ones and those inside belt bags.
    public List<GrabbableObject> Items()
    {
        List<GrabbableObject> all = new List<GrabbableObject>();
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>()) AddWithBagContents(all, g);
        return all;
    }

    static void AddWithBagContents(List<GrabbableObject> all, GrabbableObject g)
    {
        all.Add(g);
        if (g is BeltBagItem bag)
            foreach (GrabbableObject inner in bag.objectsInBag)
                if (inner != null) AddWithBagContents(all, inner);
    }

    public string PlaceOf(GrabbableObject g)
    {
        if (g.isHeld) return "held";
        Transform parent = g.transform.parent;
        if (parent != null && parent.GetComponent<BeltBagItem>() != null) return "bag";
        if (Desk != null && parent == Desk.deskObjectsContainer.transform) return "desk";
        if (g.GetComponentInParent<VehicleController>() != null) return "cruiser";
        if (Round.shipInnerRoomBounds.bounds.Contains(g.transform.position)) return "ship";
        return "outside";
    }
}
