// The console host: it does the game's part around the plug-in. It builds a world in a folder
// (BepInEx/config, BepInEx/LogOutput.log and the saves), loads LocalDeposit through the
// stand-in Chainloader, starts the session, then reads lines: a plain line is typed at the
// terminal, a line starting with '!' is a game action (see Help). Piped lines work the same.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    const string Help =
        "A plain line is typed at the terminal. Game actions:\n" +
        "!spawn <item> <value> [ship|outside|cruiser|bag]   spawn a catalogue item\n" +
        "!hold <item> <value>   the player holds a new item\n" +
        "!items   the world's items, values and places\n" +
        "!company [rate]   land at the Company (buying rate, default 1)\n" +
        "!quota <n> [fulfilled]   set the quota (and what is sold toward it)\n" +
        "!credits <n>   set the group's credits\n" +
        "!days <n>   set the days until the deadline\n" +
        "!wait <seconds>   let the game run\n" +
        "!save   the game saves\n" +
        "!land   the ship is readied to land (a new day)\n" +
        "!die   everyone dies; the round ends\n" +
        "!fired   the ship is reset (fired)\n" +
        "!leave   leave the game, then exit\n" +
        "!crash   exit at once, no clean-up\n" +
        "!chat <line>   say a line in chat\n" +
        "!help, !quit\n";

    static World world;

    static int Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "LocalDepositWorld"));
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Unity's Application.persistentDataPath is read-only, but here the host sets it, so the
        // session's save file is looked for in this world folder.
        Application.persistentDataPath = folder;

        world = World.Build();
        Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "LocalDeposit.dll"));
        Loop.Step();
        world.StartSession();
        Console.WriteLine("World in " + folder + ". Type !help for the game actions.");

        bool piped = Console.IsInputRedirected;
        while (true)
        {
            if (!piped) Console.Write("> ");
            string line = Console.ReadLine();
            if (line == null) return 0;
            if (piped) Console.WriteLine("> " + line);
            if (line.Trim().Length == 0) continue;
            try
            {
                if (!line.StartsWith("!")) TypeAtTerminal(line);
                else if (!Act(line.Substring(1).Trim())) return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }
    }

    static void TypeAtTerminal(string line)
    {
        string reply = world.Type(line);
        Console.WriteLine(reply.Trim('\n'));
        Console.WriteLine("[top right] " + world.TopRight.Replace("\n", " "));
    }

    // Runs one game action; false when the host is to exit.
    static bool Act(string action)
    {
        string[] w = action.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string verb = w.Length > 0 ? w[0].ToLowerInvariant() : "";
        string rest = action.Length > verb.Length ? action.Substring(verb.Length).Trim() : "";
        switch (verb)
        {
            case "spawn":
            case "hold":
                Spawn(w, verb == "hold");
                break;
            case "items":
                foreach (GrabbableObject g in world.Items())
                    Console.WriteLine(g.itemProperties.itemName + " $" + g.scrapValue + " " + world.PlaceOf(g));
                break;
            case "company":
                world.GoToCompany(w.Length > 1 ? Number(w[1]) : 1f);
                Console.WriteLine("At the Company; buying rate " + StartOfRound.Instance.companyBuyingRate + ".");
                break;
            case "quota":
                world.Time.profitQuota = (int)Number(w[1]);
                if (w.Length > 2) world.Time.quotaFulfilled = (int)Number(w[2]);
                world.Time.UpdateProfitQuotaCurrentTime();
                Console.WriteLine(world.Time.profitQuotaText);
                break;
            case "credits":
                world.Terminal.groupCredits = (int)Number(w[1]);
                break;
            case "days":
                world.Time.daysUntilDeadline = (int)Number(w[1]);
                world.Time.UpdateProfitQuotaCurrentTime();
                break;
            case "wait":
                Loop.RunSeconds(Number(w[1]));
                return true;
            case "save":
                GameNetworkManager.Instance.SaveGame();
                break;
            case "land":
                StartOfRound.Instance.SetShipReadyToLand();
                break;
            case "die":
                StartOfRound.Instance.allPlayersDead = true;
                RoundManager.Instance.DespawnPropsAtEndOfRound();
                break;
            case "fired":
                StartOfRound.Instance.ResetShip();
                break;
            case "leave":
                GameNetworkManager.Instance.Disconnect();
                Loop.Step();
                return false;
            case "crash":
                Environment.Exit(1);
                break;
            case "chat":
                if (!ChatCommandAPI.Chat.Submit(rest)) HUDManager.Instance.AddTextToChatOnServer(rest, 0);
                break;
            case "quit":
                return false;
            case "help":
                Console.Write(Help);
                return true;
            default:
                Console.WriteLine("Unknown action '!" + verb + "'. Type !help.");
                return true;
        }
        Loop.Step();
        return true;
    }

    // !spawn <item> <value> [place] and !hold <item> <value>: the value is the last number, the
    // item's name (which may have spaces) comes before it.
    static void Spawn(string[] w, bool hold)
    {
        World.Place place = hold ? World.Place.Held : World.Place.Ship;
        int end = w.Length;
        if (!hold && end > 3 && !int.TryParse(w[end - 1], out _))
        {
            if (!Enum.TryParse(w[end - 1], true, out place) || place == World.Place.Held)
                throw new ArgumentException("The place is ship, outside, cruiser or bag.");
            end--;
        }
        if (end < 3 || !int.TryParse(w[end - 1], out int value))
            throw new ArgumentException("Use !" + w[0] + " <item> <value>" + (hold ? "" : " [ship|outside|cruiser|bag]") + ".");
        string name = string.Join(" ", w.Skip(1).Take(end - 2));
        GrabbableObject g = world.Spawn(name, value, place);
        Console.WriteLine("Spawned " + g.itemProperties.itemName + " $" + g.scrapValue + " " + world.PlaceOf(g) + ".");
    }

    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
}
