using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LocalDeposit
{
    /// <summary>
    /// Chat API entry point; the arguments pass through the same parsing as typed commands.
    /// </summary>
    public class MergeCommand : ChatCommandAPI.Command
    {
        public override string Name { get { return "Merge"; } }
        public override string Description { get { return "Combine scrap into one item worth the total (host only; needs Merge Mode in the config)."; } }
        public override string[] Syntax { get { return new[] { "", "-o", "-a" }; } }
        public override void Invoke(string args) { ChatOut.Say(Commands.ExecuteFromText("merge", args)); }
    }

    // Prints the result in the chat, one line per message
    internal static class ChatOut
    {
        /// <summary>
        /// Looked up by reflection once and cached, because it is not called directly.
        /// </summary>
        private static MethodInfo addChat;

        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                HUDManager hud = HUDManager.Instance;
                // Without a HUD, output is dropped silently rather than logged.
                if (hud == null) return;
                if (addChat == null)
                    addChat = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
                // If the method is not found, the text goes to the log instead of the chat.
                if (addChat == null) { Plugin.Log.LogInfo(text); return; }

                // Each non-blank line goes out as its own chat message. CR is removed so CRLF text
                // does not leave stray characters.
                foreach (string line in text.Replace("\r", "").Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    addChat.Invoke(hud, new object[] { line, "", -1, false });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Chat output failed: " + ex.Message);
            }
        }
    }
}
