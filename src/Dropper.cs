using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LocalDeposit;

/// <summary>
/// /drop: split a scrap item so that a new item is worth exactly a given amount, or exactly what the quota
/// still needs at the current buying rate.
///
/// The smallest item worth more than the target is chosen; the new item gets the target value and the
/// original keeps the rest.
/// </summary>
internal static class Dropper
{
    const string Usage = "/drop -q   drop an item worth what the quota still needs\n/drop 1000   drop an item worth 1000\n";

    /// <summary>Returns the chat message; never throws (the caller wants a message either way).</summary>
    public static string Run(string[] args)
    {
        // The full exception goes to the log. Chat gets only its message.
        try { return RunInner(args); }
        catch (Exception e)
        {
            Plugin.Log.LogError("/drop failed: " + e);
            return "Could not drop: " + e.Message + " (see LogOutput.log)\n";
        }
    }

    static string RunInner(string[] args)
    {
        // -q and a number may come in either order; they cannot both be given.
        bool quota = false;
        int amount = 0;
        foreach (string raw in args)
        {
            // Trimmed and lower-cased, so "-Q" and " quota " both count.
            string arg = raw.Trim().ToLowerInvariant();
            if (arg == "-q" || arg == "--quota" || arg == "quota")
            {
                quota = true;
                continue;
            }
            if (arg == "-h" || arg == "--help" || arg == "help")
                return Usage;
            // A leading '-' or '$' is dropped, so "$1000", "-1000" and "1000" all mean 1000. Zero
            // is rejected as unknown. If several numbers are given, the last one wins.
            string digits = arg.TrimStart('-', '$');
            if (digits.Length > 0 && int.TryParse(digits, out int n) && n > 0)
            {
                amount = n;
                continue;
            }
            return "Unknown option '" + raw + "'.\n" + Usage;
        }
        // True when both are given or neither is. Both is an error, and neither just shows usage.
        if (quota == (amount > 0))
        {
            return quota
                ? "Use either -q or an amount, not both.\n" + Usage
                : Usage;
        }

        var start = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        if (start == null || start.allItemsList == null || tod == null) return "The ship is not loaded.\n";

        if (Seller.Active) return "A sale is running. Try again in a moment.\n";

        int target = amount;
        string note = "";
        if (quota)
        {
            // For example, a quota of 300 with 180 fulfilled gives 120.
            int needed = tod.profitQuota - tod.quotaFulfilled;
            if (needed <= 0) return "The quota is already met (" + tod.quotaFulfilled + "/" + tod.profitQuota + ").\n";
            // int.MaxValue is taken to mean no value can cover the shortfall at this rate.
            target = SellPlanner.MinRawFor(needed, start.companyBuyingRate);
            if (target == int.MaxValue) return "At this buying rate no item can cover the quota.\n";
            note = " (the quota needs $" + needed + ")";
            // Away from a 100% rate, say what the item actually sells for.
            float rate = start.companyBuyingRate;
            // Rates within 0.0005 of 1 count as 100%, so float noise does not add the extra note.
            if (Math.Abs(rate - 1f) > 0.0005f)
                note = " (the quota needs $" + needed + "; the Company pays " + Math.Round(rate * 100f) + "% right now, so an item worth $" + target + " sells for $" + SellPlanner.CreditsFor(target, rate) + ")";
        }

        var candidates = Seller.Gather(UnityEngine.Object.FindObjectOfType<DepositItemsDesk>(), start, false, null);
        SellCandidate? source = null;
        int top = 0;
        foreach (SellCandidate c in candidates)
        {
            // A candidate needs an item index, because SpawnNew builds the new piece from it.
            if (c.ItemIndex < 0) continue;
            // This tracks the largest value of all, even those at or below the target, for the
            // message below.
            if (c.Value > top) top = c.Value;
            // Only items strictly above the target can be split, because an equal item would leave
            // nothing behind.
            if (c.Value <= target) continue;
            // Prefer the smallest item above the target; on a tie prefer real scrap over a stored record.
            if (source == null || c.Value < source.Value
                || (c.Value == source.Value && source.Obj == null && c.Obj != null))
                source = c;
        }

        if (source == null)
        {
            // An exact match is only offered when nothing larger exists.
            foreach (SellCandidate c in candidates)
                if (c.Value == target) return "An item worth exactly $" + target + " is already here. Pick it up.\n";
            return "No item is worth more than $" + target + " to split." + (top > 0 ? " The biggest is $" + top + "." : " There is no scrap.") + "\n";
        }

        // Put the new item where the local player is, at chest height.
        int rest = source.Value - target;
        Vector3 pos = source.Pos;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null) pos = player.transform.position + Vector3.up * 1.2f;
        Vector3 euler = source.Obj != null ? source.Obj.transform.eulerAngles : source.Entry.Euler;

        // Value is conserved. For example, splitting $500 for a $120 target spawns $120 and leaves
        // $380 on the source.
        GrabbableObject fresh = Ledger.SpawnNew(source.ItemIndex, target, pos, euler);
        var refs = new List<NetworkObjectReference> { fresh.NetworkObject };
        var values = new List<int> { target };

        if (source.Obj != null)
        {
            source.Obj.SetScrapValue(rest);
            refs.Add(source.Obj.NetworkObject);
            values.Add(rest);
        }
        else
        {
            // A stored record: change the number, keep the saved position.
            source.Entry.Value = rest;
            // A stored record has no live object to sync, so the ledger totals are recounted
            // instead.
            Ledger.RecountNow();
        }
        // Every live object whose value changed is sent to all clients.
        Ledger.SyncValues(refs, values);

        string itemName = fresh.itemProperties != null ? fresh.itemProperties.itemName : source.Name;
        var sb = new StringBuilder();
        sb.Append("Dropped a ").Append(itemName).Append(" worth $").Append(target).Append(note).Append(".\n");
        sb.Append("The ").Append(itemName).Append(" it came from has $").Append(rest).Append(" left")
          .Append(source.Obj == null ? " (still deposited)" : "").Append(".\n");
        Plugin.Log.LogInfo("/drop: " + itemName + " $" + target + " split from $" + source.Value + (source.Obj == null ? " (deposited)" : ""));
        return sb.ToString();
    }

}
