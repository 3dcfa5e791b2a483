/*
 * Defines a chat command that passes its argument text to Commands.ExecuteFromText under the
 * "merge" key and posts the reply to chat.
 */
namespace LocalDeposit
{
    public class MergeCommand : ChatCommandAPI.Command
    {
        public override string Name { get { return "Merge"; } }
        public override string Description { get { return "Combine scrap into one item worth the total (host only; needs Merge Mode in the config)."; } }
        public override string[] Syntax { get { return new[] { "", "-o", "-a" }; } }
        public override void Invoke(string args) { ChatOut.Say(Commands.ExecuteFromText("merge", args)); }
    }
}
