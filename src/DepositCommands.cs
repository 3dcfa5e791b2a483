/*
 * Defines two chat commands. Each forwards its raw argument text to Commands.ExecuteFromText under
 * a fixed command key and posts the returned text to chat through ChatOut.Say.
 */
namespace LocalDeposit
{
    public class DepositCommand : ChatCommandAPI.Command
    {
        public override string Name { get { return "Deposit"; } }
        public override string Description { get { return "Deposit ship scrap into LocalDeposit's ledger (host only)."; } }
        /// <summary>
        /// Lists the accepted argument forms, where the empty string stands for no arguments.
        /// </summary>
        public override string[] Syntax { get { return new[] { "", "-b", "-a", "--list", "--help" }; } }
        public override void Invoke(string args) { ChatOut.Say(Commands.ExecuteFromText("deposit", args)); }
    }

    public class UndepositCommand : ChatCommandAPI.Command
    {
        public override string Name { get { return "Undeposit"; } }
        public override string Description { get { return "Restore everything LocalDeposit stored (host only)."; } }
        public override string[] Syntax { get { return new[] { "" }; } }
        public override void Invoke(string args) { ChatOut.Say(Commands.ExecuteFromText("undeposit", args)); }
    }
}
