using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LocalDeposit
{
    internal static class Commands
    {
        /// <summary>
        /// Help text shown for help flags, empty input and any option error.
        /// </summary>
        private const string Usage =
            "USAGE\n" +
            "  /deposit               deposit eligible ship scrap (blacklist applied by default; Gift Boxes never touched)\n" +
            "  /deposit -b            same, explicitly applying the blacklist (alias --blacklist)\n" +
            "  /deposit -a            deposit IGNORING the blacklist (alias --all). Gift Boxes are still never touched\n" +
            "  /deposit --list        show what is currently deposited (alias -l)\n" +
            "  /deposit --help        this text (alias -h)\n" +
            "  /undeposit             restore everything you deposited\n" +
            "  /sell help             selling at the Company (terminal only)\n" +
            "  /merge                 combine scrap into one item (needs [Merge] Merge Mode); -o outside ship, -a ignore blacklist\n";

        // True when the input is one of our chat commands (exact token, so "/sell" doesn't match "/sello")
        public static bool IsOurs(string lowerInput)
        {
            // Expects input already lowercased, because matching is ordinal.
            return MatchesWord(lowerInput, "/deposit")
                || MatchesWord(lowerInput, "/undeposit")
                || MatchesWord(lowerInput, "/sell")
                || MatchesWord(lowerInput, "/merge");
        }

        private static bool MatchesWord(string s, string word)
        {
            if (!s.StartsWith(word, StringComparison.Ordinal)) return false;
            // The command must be followed by whitespace or end the string, so "/deposit" does not
            // match "/depositx".
            return s.Length == word.Length || char.IsWhiteSpace(s[word.Length]);
        }

        private static string[] Tokens(string text)
        {
            // Null becomes no tokens. Lowercasing here makes option matching case-insensitive for
            // both entry paths.
            return (text ?? "").ToLowerInvariant()
                .Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // cmd-split path
        public static string Run(string lowerInput)
        {
            string[] w = Tokens(lowerInput);
            // Whitespace-only input has no command word, so it gets the usage text.
            if (w.Length == 0) return Usage;
            string command = w[0].TrimStart('/');
            var args = new string[w.Length - 1];
            Array.Copy(w, 1, args, 0, args.Length);
            return Execute(command, args);
        }

        // API path
        public static string ExecuteFromText(string command, string argText) { return Execute(command, Tokens(argText)); }

        public static string Execute(string command, string[] args)
        {
            try
            {
                // Checked before the host check, so with HQoL present even the host gets only the
                // HQoL message.
                if (HqolCheck.IsLoaded) return HqolCheck.Message;   // HQoL takes precedence

                // Only the host may change the shared ship
                if (!HostCheck.IsHost)
                    return "ERROR: Only the lobby host can use LocalDeposit.\nClients cannot change the shared ship, so these commands are disabled for you.\n";

                // Sell and merge handle their own arguments and are not blocked by Ledger.Busy.
                if (command == "sell") return Seller.Handle(args);
                if (command == "merge") return Merger.Handle(args);
                
                // Refuses to start a deposit, restore or list while another ledger operation is
                // running.
                if (Ledger.Busy)
                    return "ERROR: A deposit/restore is already in progress. Try again in a moment.\n";
                
                if (command == "undeposit")
                {
                    if (args.Length != 0) return "ERROR: /undeposit takes no options.\n\n" + Usage;
                    return Undeposit();
                }

                bool blacklist = true;
                bool seenB = false, seenA = false, seenL = false;
                foreach (string a in args)
                {
                    switch (a)
                    {
                        case "-b": case "--blacklist": seenB = true; break;
                        case "-a": case "--all": seenA = true; break;
                        case "-l": case "--list": seenL = true; break;
                        case "-h": case "--help": case "help": return Usage;
                        // Parsing stops at the first unknown token; a help flag anywhere before it
                        // wins over everything else.
                        default: return "ERROR: Unknown option '" + a + "'.\n\n" + Usage;
                    }
                }
                if (seenA && seenB) return "ERROR: -a (ignore blacklist) and -b (apply blacklist) cannot be combined.\n";
                // The blacklist is on by default; only -a turns it off. Both given together was
                // rejected just above.
                if (seenB) blacklist = true; if (seenA) blacklist = false;
                // --list wins over -a/-b and deposits nothing.
                if (seenL) return List();

                return Deposit(blacklist);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Command failed: " + ex);
                // Every exception becomes this chat message; the full trace goes only to the log.
                return "ERROR: Something went wrong; nothing was changed unexpectedly. See BepInEx log.\n";
            }
        }

        private static string Deposit(bool blacklist)
        {
            DepositReport r = Ledger.Deposit(blacklist);

            if (r.Refused) return "ERROR: Cannot deposit: " + r.RefusedReason + ".\n";

            var sb = new StringBuilder();
            if (r.Count == 0)
            {
                sb.Append("Nothing to deposit: no eligible scrap found on the ship.\n");
            }
            else
            {
                sb.Append("DEPOSIT COMPLETE\n");
                sb.Append("Deposited ").Append(r.Count).Append(r.Count == 1 ? " item" : " items")
                  .Append(" worth $").Append(r.Value)
                  .Append(blacklist ? " (blacklist applied)" : " (blacklist ignored)").Append(".\n");
            }
            
            if (r.Skipped.Count > 0)
            {
                sb.Append("\nSkipped:\n");
                foreach (var kv in r.Skipped) sb.Append("  ").Append(kv.Value).Append("x ").Append(kv.Key).Append('\n');
            }
            
            if (r.IgnoredOutsideShip > 0)
                sb.Append("\n").Append(r.IgnoredOutsideShip).Append(" scrap item(s) outside the ship were ignored.\n");
            
            if (r.Failed > 0)
                sb.Append("\nWARNING: ").Append(r.Failed).Append(" item(s) could not be removed and were left on the ship.\n");

            // Totals come from the whole ledger, so they include earlier deposits, not only this
            // one.
            sb.Append("\nTotal deposited: ").Append(Ledger.Count).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");
            if (Ledger.Count > 0) sb.Append("Deposited scrap cannot be sold until you /undeposit.\n");
            return sb.ToString();
        }

        private static string Undeposit()
        {
            if (Ledger.Count == 0) return "Nothing is deposited.\n";

            RestoreReport r = Ledger.RestoreAll("/undeposit");

            var sb = new StringBuilder();
            // Reported as an error only when nothing moved at all. Partial results still print the
            // summary plus a warning.
            if (r.Problem != null && r.Restored == 0 && r.Failed == 0)
                return "ERROR: Could not restore: " + r.Problem + ".\n";

            sb.Append("UNDEPOSIT COMPLETE\n");
            sb.Append("Restored ").Append(r.Restored).Append(r.Restored == 1 ? " item" : " items")
              .Append(" worth $").Append(r.RestoredValue).Append(".\n");

            if (r.Failed > 0)
                sb.Append("\nWARNING: ").Append(r.Failed).Append(" item(s) worth $").Append(r.FailedValue)
                  .Append(" could NOT be restored and are still stored. Run /undeposit again.\n");

            sb.Append("\nStill deposited: ").Append(Ledger.Count).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");
            return sb.ToString();
        }

        private static string List()
        {
            if (Ledger.Count == 0) return "Nothing is deposited.\n";
            
            // Sorted so the list comes out alphabetically by name; values are summed per name in
            // step. Example: two "Bottles" at $30 and $45 show as "2x Bottles  $75".
            var counts = new SortedDictionary<string, int>();
            var values = new Dictionary<string, int>();
            foreach (LedgerEntry e in Ledger.Entries)
            {
                counts.TryGetValue(e.Name, out int n);
                counts[e.Name] = n + 1;
                values.TryGetValue(e.Name, out int v);
                values[e.Name] = v + e.Value;
            }
            
            var sb = new StringBuilder("DEPOSITED SCRAP\n");
            foreach (var kv in counts)
                sb.Append("  ").Append(kv.Value).Append("x ").Append(kv.Key).Append("  $").Append(values[kv.Key]).Append('\n');
            sb.Append("\nTotal: ").Append(Ledger.Count).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");

            return sb.ToString();
        }
    }
}
