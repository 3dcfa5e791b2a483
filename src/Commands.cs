/*
 * Turns typed chat or console lines into LocalDeposit actions and returns the text to show. IsOurs
 * decides whether a line is claimed at all. Run splits it into lower-case words and keeps the
 * typed capitals for /save. Execute then applies its gates (HQoL, host, confirm answers, restore
 * and busy state) and sends each command to its handler. A result beginning "preview" is stored in
 * Pending, and a later c, d, yes or no either reruns it with confirmed set or cancels it.
 * CoroutineRunner gives coroutines a persistent object to run on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace LocalDeposit
{
    internal static partial class Commands
    {
        /// <summary>
        /// Returned for an empty line and for -h or help. It is also appended to unknown-option
        /// errors from /deposit and /undeposit.
        /// </summary>
        private const string Usage =
            "/deposit   deposit ship scrap (-a ignores the blacklist)\n" +
            "/deposit -l   list what is deposited\n" +
            "/deposit -diag   short health check\n" +
            "/undeposit   restore deposited scrap\n" +
            "/deposit -t   deposit extra tools (see the ToolDeposit config)\n" +
            "/undeposit -t   restore deposited tools\n" +
            "/undeposit -b   empty the belt bags on the ship\n" +
            "/tools -l   list every tool: ship/keep (stored)\n" +
            "/tools -r   refill tools to the keep amount from storage\n" +
            "/tools -b   buy the tools you are short of\n" +
            "/undeposit -r   recover deposits after a crash\n" +
            "/sell help   sell at the Company\n" +
            "/merge   merge scrap into one item\n" +
            "/drop -q   split an item: drop one worth the quota (or /drop 1000)\n" +
            "/broadcast   turn chat broadcasts on or off\n" +
            "c / d   confirm or deny a preview\n";

        /// <summary>
        /// Returned by Tools when no option is given, for help, after an unknown or malformed
        /// option, and when more than one option is chosen.
        /// </summary>
        private const string ToolsUsage =
            "/tools -l   list every tool: ship/keep (stored)\n" +
            "/tools -d   deposit tools above the keep amount\n" +
            "/tools -u   bring deposited tools back\n" +
            "/tools -r   refill tools to the keep amount from storage\n" +
            "/tools -b   buy the tools you are short of\n" +
            "  -b:600   spend at most 600     -b:-600 (or -b:l600)   leave 600 credits\n" +
            "  -bo:-600   leave 600 credits counting overtime\n";

        // True when the typed line is one of LocalDeposit's commands.
        // The c / d answers count only while a preview is waiting.
        public static bool IsOurs(string lowerInput)
        {
            // Each word must match whole through MatchesWord, so "/deposits" is not claimed. A
            // bare "c", "d", "yes" or "no" is claimed only while Pending.Active is set, so
            // ordinary chat like "no" is left alone when nothing is waiting.
            return MatchesWord(lowerInput, "/deposit")
                || MatchesWord(lowerInput, "/undeposit")
                || MatchesWord(lowerInput, "/sell")
                || MatchesWord(lowerInput, "/merge")
                || MatchesWord(lowerInput, "/save")
                || MatchesWord(lowerInput, "/tools")
                || MatchesWord(lowerInput, "/drop")
                || MatchesWord(lowerInput, "/announce")
                || MatchesWord(lowerInput, "/broadcast")
                || (Pending.Active && ConfirmParser.Parse(lowerInput) != Answer.None);
        }

        // The word alone or followed by arguments; never a prefix of another word.
        private static bool MatchesWord(string s, string word)
        {
            // The comparison is ordinal and case-sensitive, so the caller must pass an already
            // lower-cased line.
            if (!s.StartsWith(word, StringComparison.Ordinal)) return false;
            // For "/deposit -a" the character after the word is a space, so it matches. For
            // "/deposits" it is 's', so it does not.
            return s.Length == word.Length || char.IsWhiteSpace(s[word.Length]);
        }

        // The typed line as lower case words. Used by Run.
        private static string[] Tokens(string text)
        {
            // A null line becomes empty and splits into no words, which makes Run return Usage.
            // RemoveEmptyEntries turns runs of spaces or tabs into a single break.
            return (text ?? "").ToLowerInvariant().Split(
                new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The whole typed line, including its command word.
        public static string Run(string lowerInput)
        {
            // The lower-case line also serves as the raw line, so a /save word arriving here has
            // already lost its capitals.
            return Run(lowerInput, lowerInput);
        }

        // rawInput may carry capital letters for commands holding a word like
        // /save that came from the console.
        public static string Run(string lowerInput, string rawInput)
        {
            string[] words = Tokens(lowerInput);
            if (words.Length == 0) return Usage;
            // TrimStart removes every leading slash, so "/deposit" and "//deposit" both become
            // "deposit", and a bare "c" stays "c".
            string command = words[0].TrimStart('/');
            // rest holds the words after the command. It is empty when only the command was typed.
            string[] rest = new string[words.Length - 1];
            Array.Copy(words, 1, rest, 0, rest.Length);
            if (command == "save")
            {
                // The word may be a label the host typed, and its meaning can be
                // case-dependent, so it arrives with the capitals the host typed.
                string full = (rawInput ?? "").Trim();
                // The raw line is split once, at the first space or tab. Everything after that
                // point becomes a single argument, inner spaces included. For example, "/save My
                // Slot" gives ["My Slot"].
                int sep = full.IndexOfAny(new[] { ' ', '\t' });
                string word = sep < 0 ? "" : full.Substring(sep + 1).Trim();
                // No text after the command gives an empty argument array, the same as a bare
                // "/save".
                rest = word.Length == 0 ? new string[0] : new[] { word };
            }
            return Execute(command, rest);
        }

        /// <summary>
        /// confirmed is true only on the rerun at the Confirm branch, where the stored command runs
        /// again. Every other call leaves it false, so preview-capable handlers answer with a
        /// preview first.
        /// </summary>
        public static string Execute(string command, string[] args, bool confirmed = false)
        {
            // Any exception from a handler is logged with its full text. The caller gets a short
            // message instead, so a failing command never escapes to the chat code.
            try
            {
                // LocalDeposit stands aside while HQoL is loaded.
                if (HqolCheck.IsLoaded)
                    return HqolCheck.Message;
                // Everything below changes the shared ship, so only the host may run it.
                if (!HostCheck.IsHost) return "Only the host can use LocalDeposit.\n";
                // Answers are recognised only as a bare word with no arguments, so "d" counts as
                // Deny but "/drop 1000" is an ordinary command.
                if (args.Length == 0)
                {
                    Answer answer = ConfirmParser.Parse(command);
                    if (answer == Answer.Deny)
                    {
                        // Deny clears and replies "Cancelled." even when nothing was waiting.
                        Pending.Clear();
                        return "Cancelled.\n";
                    }
                    if (answer == Answer.Confirm)
                    {
                        // Confirm with nothing active still calls Pending.Clear before replying.
                        if (!Pending.Active) { Pending.Clear(); return "Nothing to confirm.\n"; }
                        // Run the stored command again, now confirmed.
                        string storedCommand = Pending.Command;
                        string[] storedArgs = Pending.Args;
                        Pending.Clear();
                        // The rerun goes through every gate again, including the host, restore and
                        // busy checks. AskToConfirm returns text unchanged when confirmed is set,
                        // so a second preview is never stored and the rerun cannot loop.
                        return Execute(storedCommand, storedArgs, confirmed: true);
                    }
                }
                // No options: flips the chat broadcast and says so. Not an error.
                if (command == "announce" || command == "broadcast") return ToggleAnnounce();

                // A new command cancels whatever was waiting. The one being confirmed right
                // now was picked up above, so clearing is safe.
                if (!confirmed) Pending.Clear();

                // Sell and merge are refused during a batched restore but are not blocked by
                // Ledger.Busy.
                if (command == "sell" || command == "merge")
                {
                    if (Ledger.BatchActive) return "A restore is still running.\n";
                    string result = command == "sell"
                        ? Seller.Handle(args, confirmed)
                        : Merger.Handle(args, confirmed);
                    return AskToConfirm(command, args, result, confirmed);
                }
                if (command == "save")
                {
                    if (Ledger.BatchActive) return "A restore is still running.\n";
                    // args holds at most one element here, so joining rebuilds the word typed
                    // after /save.
                    string result = SaveCommand.Handle(string.Join(" ", args), confirmed);
                    return AskToConfirm(command, args, result, confirmed);
                }
                // Tools makes its own restore and busy checks, and the list option runs even while
                // a restore is going on.
                if (command == "tools") return AskToConfirm(command, args, Tools(args, confirmed), confirmed);
                // Every command below, namely drop, undeposit and deposit, is refused while a
                // batched restore runs or while the ledger is busy.
                if (Ledger.BatchActive) return "A restore is still running.\n";
                if (Ledger.Busy) return "Busy. Try again in a moment.\n";
                // Drop results skip AskToConfirm and never become a pending preview.
                if (command == "drop") return Dropper.Run(args);
                if (command == "undeposit")
                {
                    bool recover = false;
                    bool discard = false;
                    bool tools = false;
                    bool bags = false;
                    foreach (string arg in args)
                    {
                        switch (arg)
                        {
                            case "-t": case "--tools": tools = true; break;
                            case "-b": case "--bags": bags = true; break;
                            case "-r": case "--recover": recover = true; break;
                            case "--discard": discard = true; break;
                            default:
                                // An unknown option stops the command before anything runs, even
                                // when valid options come with it.
                                return "Unknown option '" + arg + "'.\n" + Usage;
                        }
                    }
                    if (bags)
                    {
                        // args.Length > 1 also rejects a repeat, so "-b --bags" is refused.
                        if (tools || recover || discard || args.Length > 1) return "Use -b on its own.\n";
                        return BagEmptier.Run();
                    }
                    // -r and --discard may be given together. Discard is checked first, so it wins
                    // and the recovery is not run.
                    if (tools && (recover || discard)) return "Use -t on its own.\n";
                    if (tools) return UndepositTools();
                    if (discard) return Ledger.DiscardRecovery();
                    // Recovery is the only undeposit path that goes through the preview and
                    // confirm step.
                    if (recover) return AskToConfirm(command, args, Ledger.Recover(confirmed), confirmed);
                    return Undeposit();
                }

                // The blacklist is on by default. -b only restates it, and only -a turns it off.
                bool useBlacklist = true;
                bool blacklist = false;
                bool all = false;
                bool list = false;
                bool tool = false;
                bool diag = false;
                foreach (string arg in args)
                {
                    switch (arg)
                    {
                        case "-b": case "--blacklist": blacklist = true; break;
                        case "-a": case "--all": all = true; break;
                        case "-l": case "--list": list = true; break;
                        case "-t": case "--tools": tool = true; break;
                        case "-diag": case "--diag": diag = true; break;
                        // Help returns at once. Options after it are not checked, while an unknown
                        // option before it has already returned an error.
                        case "-h": case "--help": case "help": return Usage;
                        default: return "Unknown option '" + arg + "'.\n" + Usage;
                    }
                }
                if (diag)
                    return args.Length == 1 ? Diagnostics.Report() : "Use -diag on its own.\n";
                if (all && blacklist) return "Use either -a or -b, not both.\n";
                if (blacklist) useBlacklist = true;
                if (all) useBlacklist = false;
                // -t may be combined with -l, which lists stored tools instead of depositing them.
                // Combining -t with -a or -b is refused.
                if (tool && (all || blacklist)) return "Use -t on its own.\n";
                if (tool) return list ? ListTools() : DepositTools();
                // -l with -a still just lists the stored scrap, because the blacklist choice only
                // matters for a deposit.
                if (list) return List();
                return Deposit(useBlacklist);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Command failed: " + e);
                return "Something went wrong (see the log).\n";
            }
        }

        // A preview waits for the yes. Any other result means nothing needs one.
        private static string AskToConfirm(string command, string[] args, string text, bool confirmed)
        {
            if (confirmed) return text;
            if (!text.StartsWith("preview", StringComparison.OrdinalIgnoreCase)) return text;
            Pending.Set(command, args);
            return text + Pending.Prompt;
        }

        private static string Deposit(bool blacklist)
        {
            // A refused deposit returns before ArmScrap, so the automatic deposit is armed only
            // once a deposit was allowed, even one that moved nothing.
            DepositReport report = Ledger.Deposit(blacklist);
            if (report.Refused) return "Cannot deposit: " + report.RefusedReason + ".\n";

            // Arms the automatic scrap deposit with the same blacklist setting.
            AutoDeposit.ArmScrap(blacklist);

            StringBuilder sb = new StringBuilder();
            if (report.Count == 0)
            {
                sb.Append("Nothing to deposit.\n");
            }
            else
            {
                sb.Append("Deposited ").Append(report.Count).Append(report.Count == 1 ? " item" : " items")
                    .Append(" worth $").Append(report.Value).Append(".\n");
                // The chat announcement is sent only when at least one item moved.
                ChatOut.Announce("Deposited " + report.Count + (report.Count == 1 ? " item" : " items")
                    + " worth " + ChatOut.Money(report.Value));
            }
            if (report.Skipped.Count > 0)
            {
                sb.Append("Skipped:\n");
                foreach (KeyValuePair<string, int> k in report.Skipped)
                    sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append('\n');
            }
            if (report.IgnoredOutsideShip > 0)
                sb.Append(report.IgnoredOutsideShip).Append(" outside the ship ignored.\n");
            if (report.Failed > 0) sb.Append(report.Failed).Append(" could not be removed.\n");
            // The totals are read from Ledger after the deposit, so they include items stored by
            // earlier deposits.
            sb.Append("Deposited total: ").Append(Ledger.ScrapCount).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");
            return sb.ToString();
        }

        /// <summary>
        /// The automatic scrap deposit is switched off before the empty check, so even "/undeposit"
        /// with nothing stored disarms it.
        /// </summary>
        private static string Undeposit()
        {
            // Undepositing turns off the automatic scrap deposit.
            AutoDeposit.ScrapArmed = false;
            if (Ledger.ScrapCount == 0) return "Nothing is deposited.\n";
            // A big load is restored in batches over several frames.
            if (Ledger.ScrapCount > 150)
            {
                // The count is captured before the batched restore starts, so the reply reports
                // how many items were queued.
                int count = Ledger.ScrapCount;
                Ledger.RestoreAllBatched();
                return "Restoring " + count + " items in batches. A chat message shows when done.\n";
            }
            RestoreReport report = Ledger.RestoreScrap("/undeposit");
            // Problem becomes the whole reply only when nothing was restored and nothing failed. A
            // partial result prints its counts instead.
            if (report.Problem != null && report.Restored == 0 && report.Failed == 0)
                return "Could not restore: " + report.Problem + ".\n";

            StringBuilder sb = new StringBuilder();
            if (report.Restored > 0)
                ChatOut.Announce("Undeposited " + report.Restored + " items");
            sb.Append("Restored ").Append(report.Restored).Append(report.Restored == 1 ? " item" : " items")
                .Append(" worth $").Append(report.RestoredValue).Append(".\n");
            if (report.Failed > 0) sb.Append(report.Failed).Append(" could not be restored. Run /undeposit again.\n");
            sb.Append("Still deposited: ").Append(Ledger.ScrapCount).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");
            return sb.ToString();
        }

        // Why a tool was left on the ship, as a label per reason.
        private static string SkipLabel(string reason)
        {
            switch (reason)
            {
                case "held": return "held by someone";
                case "used": return "used up";
                case "no prefab": return "cannot respawn";
                case "in the cruiser": return "in the cruiser";
                case "in a belt bag": return "in a belt bag";
                default: return reason;
            }
        }

        // Only tools above their keep amount go to storage. The rest stay on the
        // ship, with a reason for each.
        private static string DepositTools()
        {
            ToolReport report = Ledger.DepositTools();
            // As with scrap, a refused deposit returns before the automatic tool deposit is armed.
            if (report.Refused) return "Cannot deposit: " + report.RefusedReason + ".\n";
            AutoDeposit.ArmTools();
            StringBuilder sb = new StringBuilder();
            if (report.Total == 0)
            {
                sb.Append("Nothing to deposit. Only tools above their keep amount are deposited.\n");
            }
            else
            {
                sb.Append("Deposited ").Append(report.Total).Append(report.Total == 1 ? " tool:\n" : " tools:\n");
                foreach (KeyValuePair<string, int> k in report.Deposited)
                    sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append('\n');
                ChatOut.Announce("Deposited " + report.Total + (report.Total == 1 ? " tool" : " tools"));
            }
            if (report.SkippedEmpty.Count > 0)
            {
                sb.Append("Left on ship (empty battery):\n");
                foreach (KeyValuePair<string, int> k in report.SkippedEmpty)
                    sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append('\n');
            }
            if (report.Skipped.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> k in report.Skipped) parts.Add(SkipLabel(k.Key) + " " + k.Value);
                sb.Append("Left on ship: ").Append(string.Join(", ", parts.ToArray())).Append('\n');
            }
            if (report.Failed > 0) sb.Append(report.Failed).Append(" could not be removed.\n");
            if (report.Errors > 0) sb.Append(report.Errors).Append(report.Errors == 1 ? " tool" : " tools")
                .Append(" could not be read (see LogOutput.log).\n");
            // For example, with 5 shovels on the ship and 2 deposited now, the row shows 3. A name
            // missing from either map counts as 0 because TryGetValue leaves the default.
            AppendToolTable(sb, name => // What is left on the ship, not what was stored before this.
            {
                int shipCount, dep;
                report.OnShip.TryGetValue(name, out shipCount);
                report.Deposited.TryGetValue(name, out dep);
                return shipCount - dep;
            });
            sb.Append("Tools deposited total: ").Append(Ledger.ToolCount).Append(".\n");
            return sb.ToString();
        }

        // Sorted by name so it reads the same every time. Each row is the name,
        // how many are on the ship, the keep amount, and how many are stored.
        private static void AppendToolTable(StringBuilder sb, Func<string, int> shipCount)
        {
            ToolConfig cfg = Plugin.ToolCfg;
            // Without a loaded tool config the table is left out entirely.
            if (cfg == null) return;
            // The names are copied into a new list, so sorting does not reorder ToolConfig.Names
            // itself.
            List<string> names = new List<string>(ToolConfig.Names);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            sb.Append("Ship/keep (stored):\n");
            foreach (string name in names)
            {
                // A negative keep amount is printed as "skip".
                int keep = cfg.Keep(cfg.IndexOf(name));
                sb.Append("  ").Append(name).Append(' ').Append(shipCount(name)).Append('/')
                  .Append(keep < 0 ? "skip" : keep.ToString())
                  .Append(" (").Append(Ledger.StoredToolCount(name)).Append(")\n");
            }
        }

        // One option at a time.
        private static string Tools(string[] args, bool confirmed)
        {
            // Buy options may carry a value, such as -b:600, so ToolBuyer inspects them before the
            // switch runs. If several are given, each one overwrites opts and the last one wins. A
            // malformed one stops with its problem text.
            bool restock = false, list = false, buy = false;
            bool deposit = false, undeposit = false;
            BuyOptions opts = default(BuyOptions);
            foreach (string arg in args)
            {
                if (ToolBuyer.IsBuyOption(arg))
                {
                    string problem;
                    if (!ToolBuyer.TryParse(arg, out opts, out problem))
                        return problem + "\n" + ToolsUsage;
                    buy = true;
                    continue;
                }
                switch (arg)
                {
                    case "-r": case "--restock": restock = true; break;
                    case "-l": case "--list": list = true; break;
                    case "-d": case "--deposit": deposit = true; break;
                    case "-u": case "--undeposit": undeposit = true; break;
                    case "-ar": case "--autorestock":
                        return "/tools -ar is gone. AutoDepositSave (in the config) "
                            + "deposits your tools again after every save.\n";
                    case "-h": case "--help": case "help": return ToolsUsage;
                    default: return "Unknown option '" + arg + "'.\n" + ToolsUsage;
                }
            }
            // Repeating the same option still counts once. For example, "-d -d" gives selected =
            // 1, while "-d -u" gives 2 and is refused.
            int selected = (restock ? 1 : 0) + (list ? 1 : 0) + (buy ? 1 : 0)
                         + (deposit ? 1 : 0) + (undeposit ? 1 : 0);
            if (selected == 0) return ToolsUsage;
            if (selected > 1) return "Use one option at a time.\n" + ToolsUsage;
            if (Plugin.ToolCfg == null) return "The tool config did not load.\n";
            // Listing is read-only, so it is allowed even during a restore.
            if (list) return ListToolTable();
            if (buy)
            {
                if (Ledger.BatchActive) return "A restore is still running.\n";
                // Buying is checked against a running restore but not against Ledger.Busy.
                // confirmed is passed on, so a buy can preview first.
                return ToolBuyer.Handle(confirmed, opts);
            }
            if (Ledger.BatchActive) return "A restore is still running.\n";
            if (Ledger.Busy) return "Busy. Try again in a moment.\n";
            if (deposit) return DepositTools();
            if (undeposit) return UndepositTools();
            // Restock is the only option left once the checks above have passed.
            return RestockTools();
        }

        // One row per tool: name, how many are on the ship, the keep amount, and
        // how many are stored. The keep amount is what -r brings back to. Then
        // AutoDepositSave's state and what it will deposit again after saving.
        private static string ListToolTable()
        {
            StringBuilder sb = new StringBuilder();
            // The ship counts are indexed by the tool's config index, so each row's count comes
            // from ToolShipCounts at IndexOf(name).
            int[] ship = Ledger.ToolShipCounts();
            AppendToolTable(sb, name => ship[Plugin.ToolCfg.IndexOf(name)]);
            sb.Append("Tools stored: ").Append(Ledger.ToolCount).Append(". AutoDepositSave: ")
              .Append(Plugin.Cfg.AutoDepositSave.Value ? "ON" : "OFF");
            List<string> armed = new List<string>();
            if (AutoDeposit.ScrapArmed) armed.Add("scrap");
            if (AutoDeposit.ToolsArmed) armed.Add("tools");
            // The part about what will be deposited again is added only while AutoDepositSave is
            // on.
            if (Plugin.Cfg.AutoDepositSave.Value)
                sb.Append(armed.Count > 0
                    ? " (will deposit " + string.Join(" and ", armed.ToArray()) + " again after saving)"
                    : " (nothing deposited by you yet)");
            sb.Append(".\n");
            return sb.ToString();
        }

        // Puts stored tools back on the ship up to their keep amount.
        private static string RestockTools()
        {
            if (Ledger.BatchActive) return "A restore is still running.\n";
            if (Ledger.Busy) return "Busy. Try again in a moment.\n";
            // With nothing stored there is nothing to restock, so Ledger.RestockTools is not
            // called.
            if (Ledger.ToolCount == 0) return "No tools are deposited. Nothing to restock.\n";

            RestockReport report = Ledger.RestockTools("/tools -r");
            if (report.Refused) return "Cannot restock: " + report.RefusedReason + ".\n";

            StringBuilder sb = new StringBuilder();
            if (report.Restocked == 0)
            {
                sb.Append("Nothing to restock. Every tool is at its keep amount, or nothing is stored for it.\n");
            }
            else
            {
                sb.Append("Restocked ").Append(report.Restocked).Append(report.Restocked == 1 ? " tool:\n" : " tools:\n");
                foreach (KeyValuePair<string, int> k in report.RestockedBy)
                    sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append('\n');
                ChatOut.Announce("Restocked " + report.Restocked + (report.Restocked == 1 ? " tool" : " tools"));
            }
            if (report.Failed > 0)
                sb.Append(report.Failed).Append(" could not be restored. Run /tools -r again.\n");
            // The ship counts are read again after restocking, so the table shows the new state.
            int[] ship = Ledger.ToolShipCounts();
            AppendToolTable(sb, name => ship[Plugin.ToolCfg.IndexOf(name)]);
            sb.Append("Tools still stored: ").Append(Ledger.ToolCount).Append(".\n");
            return sb.ToString();
        }

        // All stored tools return to the ship in one go, matching how scrap works.
        private static string UndepositTools()
        {
            // Undepositing turns off the automatic tool deposit.
            AutoDeposit.ToolsArmed = false;
            // The automatic tool deposit was already disarmed above, even when no tools are
            // stored.
            if (Ledger.ToolCount == 0) return "No tools are deposited.\n";
            RestoreReport report = Ledger.RestoreTools("/undeposit -t");
            // As with scrap, Problem is the whole reply only when nothing was restored and nothing
            // failed.
            if (report.Problem != null && report.Restored == 0 && report.Failed == 0)
                return "Could not restore: " + report.Problem + ".\n";

            StringBuilder sb = new StringBuilder();
            if (report.Restored > 0)
                ChatOut.Announce("Undeposited " + report.Restored + (report.Restored == 1 ? " tool" : " tools"));
            sb.Append("Restored ").Append(report.Restored).Append(report.Restored == 1 ? " tool.\n" : " tools.\n");
            if (report.Failed > 0) sb.Append(report.Failed).Append(" could not be restored. Run /undeposit -t again.\n");
            sb.Append("Tools still deposited: ").Append(Ledger.ToolCount).Append(".\n");
            return sb.ToString();
        }

        private static string ListTools()
        {
            if (Ledger.ToolCount == 0) return "No tools are deposited.\n";
            // Only ledger entries marked Tool are counted. Each one adds 1 to its name, and the
            // SortedDictionary prints the names in order.
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            foreach (LedgerEntry e in Ledger.Entries)
            {
                if (!e.Tool) continue;
                int prev;
                counts.TryGetValue(e.Name, out prev);
                counts[e.Name] = prev + 1;
            }
            StringBuilder sb = new StringBuilder("Deposited tools:\n");
            foreach (KeyValuePair<string, int> k in counts)
                sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append('\n');
            sb.Append("Total: ").Append(Ledger.ToolCount).Append(".\n");
            return sb.ToString();
        }

        private static string ToggleAnnounce()
        {
            // Each call flips the setting, so two calls in a row leave it as it was.
            Plugin.Cfg.Announce.Value = !Plugin.Cfg.Announce.Value;
            return "Broadcast is " + (Plugin.Cfg.Announce.Value ? "ON" : "OFF") + ".\n";
        }

        private static string List()
        {
            if (Ledger.ScrapCount == 0) return "Nothing is deposited.\n";
            // Scrap entries are counted and their values summed per name. For example, two entries
            // named "Gold bar" worth 40 and 60 print as "2x Gold bar  $100".
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            Dictionary<string, int> values = new Dictionary<string, int>();
            foreach (LedgerEntry e in Ledger.Entries)
            {
                if (e.Tool) continue;
                int prev;
                counts.TryGetValue(e.Name, out prev);
                counts[e.Name] = prev + 1;
                values.TryGetValue(e.Name, out prev);
                values[e.Name] = prev + e.Value;
            }
            StringBuilder sb = new StringBuilder("Deposited:\n");
            foreach (KeyValuePair<string, int> k in counts)
                sb.Append("  ").Append(k.Value).Append("x ").Append(k.Key).Append("  $").Append(values[k.Key]).Append('\n');
            sb.Append("Total: ").Append(Ledger.ScrapCount).Append(" items, $").Append(Ledger.TotalValue).Append(".\n");
            return sb.ToString();
        }
    }

    // What ConfirmParser makes of a typed word: None when it answers nothing.
    internal enum Answer { None, Confirm, Deny }

    // What /c and /d say. Anything else is not an answer and changes nothing.
    internal static class ConfirmParser
    {
        /// <summary>
        /// A word counts when it is a non-empty prefix of "confirm" or "deny", or exactly "yes" or
        /// "no". So "c" and "co" confirm, "d" and "de" deny, and "y" or "n" count as nothing.
        /// </summary>
        public static Answer Parse(string text)
        {
            if (text == null) return Answer.None;
            string word = text.Trim().TrimStart('/').ToLowerInvariant();
            // A word with a space in it, such as "c now", is not an answer, so an answer must be
            // typed on its own.
            if (word.Length == 0 || word.IndexOf(' ') >= 0) return Answer.None;
            if ("confirm".StartsWith(word, StringComparison.Ordinal)) return Answer.Confirm;
            if ("deny".StartsWith(word, StringComparison.Ordinal)) return Answer.Deny;
            if (word == "yes") return Answer.Confirm;
            if (word == "no") return Answer.Deny;
            return Answer.None;
        }
    }

    // Runs coroutines on a hidden helper object that survives scene loads.
    internal sealed class CoroutineRunner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Unity's == treats a destroyed object as null, so a runner lost at any point is created
        /// again on the next Run.
        /// </summary>
        private static CoroutineRunner instance;

        public static Coroutine Run(IEnumerator routine)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("LocalDepositRunner");
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
                // DontDestroyOnLoad keeps it through scene changes, so coroutines started here
                // continue.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<CoroutineRunner>();
            }
            // The returned Coroutine handle lets a caller stop the routine later.
            return instance.StartCoroutine(routine);
        }
    }
}
