using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Object = UnityEngine.Object;

namespace LocalDeposit;

// A /tools -b option as ToolBuyer.TryParse reads it.
internal struct BuyOptions
{
    public bool HasAmount;   // a number followed the colon
    public int Amount;       // the most to spend, or with Leave the credits to leave
    public bool Leave;       // -b:-N or -b:lN
    public bool Overtime;    // -bo: the overtime the quota will pay counts toward what is left
}

/// <summary>
/// /tools -b: buys the tools the ship is short of, the way the terminal's store does. Commands has
/// already done the host and HQoL checks.
/// </summary>
internal static class ToolBuyer
{
    // The game's dropship carries at most this many items, counting those already ordered.
    const int DropshipSize = 12;

    public static bool IsBuyOption(string arg)
    {
        return arg == "-b" || arg == "-bo"
            || arg.StartsWith("-b:", StringComparison.Ordinal) || arg.StartsWith("-bo:", StringComparison.Ordinal);
    }

    // -b, -b:600, -b:-600, -b:l600, -bo:-600, -bo:l600. The words arrive lower case.
    public static bool TryParse(string arg, out BuyOptions opts, out string problem)
    {
        opts = default(BuyOptions);
        problem = null;
        opts.Overtime = arg.StartsWith("-bo", StringComparison.Ordinal);
        int colon = arg.IndexOf(':');
        if (colon >= 0)
        {
            string n = arg.Substring(colon + 1);
            opts.Leave = n.StartsWith("-", StringComparison.Ordinal) || n.StartsWith("l", StringComparison.Ordinal);
            if (opts.Leave) n = n.Substring(1);
            int amount;
            if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out amount))
            {
                problem = "'" + arg + "' needs a whole number of credits after the colon.";
                return false;
            }
            opts.Amount = amount;
            opts.HasAmount = true;
        }
        // Overtime only counts toward the credits left, so -bo needs an amount to leave.
        if (opts.Overtime && !opts.Leave)
        {
            problem = "'" + arg + "': -bo needs an amount to leave, like -bo:-600.";
            return false;
        }
        return true;
    }

    public static string Handle(bool confirmed, BuyOptions opts)
    {
        ToolConfig cfg = Plugin.ToolCfg;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal == null || terminal.buyableItemsList == null) return "No terminal found, so nothing can be bought.\n";

        // Short of a tool: its keep amount less what the ship holds, what is stored and what is
        // already ordered for the next dropship.
        int[] ship = Ledger.ToolShipCounts();
        List<int> store = new List<int>();      // index in buyableItemsList, per tool short of
        List<int> shortBy = new List<int>();
        List<string> notSold = new List<string>();
        for (int t = 0; t < ToolConfig.Names.Length; t++)
        {
            int keep = cfg.Keep(t);
            if (keep < 0) continue;
            string name = ToolConfig.Names[t];
            int i = StoreIndex(terminal, name);
            int missing = keep - ship[t] - Ledger.StoredToolCount(name) - terminal.orderedItemsFromTerminal.FindAll(o => o == i).Count;
            if (missing <= 0) continue;
            if (i < 0) { notSold.Add(name); continue; }
            store.Add(i);
            shortBy.Add(missing);
        }
        if (store.Count == 0 && notSold.Count == 0)
            return "Nothing to buy. Every tool is at its keep amount (stored and ordered ones count).\n";
        if (store.Count == 0)
            return "The terminal does not sell " + string.Join(", ", notSold.ToArray()) + ", so nothing can be bought.\n";

        // The budget: the credits, capped by -b:N; with a leave amount, what stays above it, where
        // -bo counts the overtime the quota will pay. Never more than the credits held.
        int credits = terminal.groupCredits;
        long budget = credits;
        if (opts.HasAmount && !opts.Leave) budget = opts.Amount;
        if (opts.Leave)
        {
            int overtime = 0;
            if (opts.Overtime)
            {
                TimeOfDay td = TimeOfDay.Instance;
                if (td == null) return "The game is not ready.\n";
                overtime = SellPlanner.OvertimeFor(td.profitQuota, td.quotaFulfilled,
                    SellPlanner.RealDays(td.daysUntilDeadline, td.globalTimeAtEndOfDay));
            }
            budget = (long)credits + overtime - opts.Amount;
        }
        int spend = (int)Math.Max(0, Math.Min(credits, budget));
        int room = DropshipSize - terminal.numberOfItemsInDropship;
        if (room <= 0) return "The dropship is full (" + DropshipSize + " items). Nothing was bought.\n";

        // The tools in ToolConfig order, each as many as the budget and the dropship allow.
        List<int> bought = new List<int>();
        int cost = 0, cheapest = int.MaxValue;
        StringBuilder what = new StringBuilder();
        List<string> left = new List<string>();
        for (int k = 0; k < store.Count; k++)
        {
            int price = terminal.buyableItemsList[store[k]].creditsWorth * terminal.itemSalesPercentages[store[k]] / 100;
            cheapest = Math.Min(cheapest, price);
            int n = 0;
            while (n < shortBy[k] && bought.Count < room && cost + price <= spend)
            {
                bought.Add(store[k]);
                cost += price;
                n++;
            }
            string name = terminal.buyableItemsList[store[k]].itemName;
            if (n > 0) what.Append("  ").Append(n).Append("x ").Append(name).Append(" ($").Append(price).Append(" each)\n");
            if (n < shortBy[k]) left.Add((shortBy[k] - n) + "x " + name);
        }
        if (bought.Count == 0)
            return "Not enough credits: you can spend $" + spend + (spend < credits ? " of your $" + credits : "")
                + " and the cheapest tool you are short of costs $" + cheapest + ". Nothing was bought.\n";

        StringBuilder sb = new StringBuilder(confirmed ? "Bought " : "preview - nothing would be bought yet\nWould buy ");
        sb.Append(bought.Count).Append(bought.Count == 1 ? " tool" : " tools").Append(" for $").Append(cost).Append(":\n");
        sb.Append(what);
        sb.Append("Credits left: $").Append(credits - cost).Append(".\n");
        if (left.Count > 0) sb.Append("Still short (credits or dropship room): ").Append(string.Join(", ", left.ToArray())).Append(".\n");
        if (notSold.Count > 0) sb.Append("Not sold by the terminal: ").Append(string.Join(", ", notSold.ToArray())).Append(".\n");
        if (!confirmed) return sb.ToString();

        // As the terminal buys: credits down, the items onto the dropship's order, then the
        // credits and the dropship count sent to every client.
        terminal.groupCredits = credits - cost;
        terminal.orderedItemsFromTerminal.AddRange(bought);
        terminal.numberOfItemsInDropship += bought.Count;
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        ChatOut.Announce("Bought " + bought.Count + (bought.Count == 1 ? " tool" : " tools") + " for " + ChatOut.Money(cost));
        Plugin.Log.LogInfo("Tool buy: " + bought.Count + " tools for $" + cost + ", credits now " + terminal.groupCredits + ".");
        sb.Append("They come with the next dropship.\n");
        return sb.ToString();
    }

    // The tool's index in the terminal's store, by item name; -1 when the store does not sell it.
    static int StoreIndex(Terminal terminal, string name)
    {
        string n = PluginConfig.Norm(name);
        for (int i = 0; i < terminal.buyableItemsList.Length; i++)
            if (terminal.buyableItemsList[i] != null && PluginConfig.Norm(terminal.buyableItemsList[i].itemName) == n) return i;
        return -1;
    }
}
