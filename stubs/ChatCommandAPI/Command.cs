// Stand-in for the ChatCommandAPI plug-in: the Command base that chat commands override, and
// the dispatch of a chat line "/name args" to the loaded plug-ins' command of that name.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ChatCommandAPI
{
    public abstract class Command
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string[] Syntax { get; }
        public abstract void Invoke(string args);
    }

    public static class Chat
    {
        // Returns false when the line is no command of a loaded plug-in; the game then treats it
        // as a plain chat message.
        public static bool Submit(string line)
        {
            string text = (line ?? "").Trim();
            if (!text.StartsWith("/")) return false;
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            string name = space < 0 ? text.Substring(1) : text.Substring(1, space - 1);
            string args = space < 0 ? "" : text.Substring(space + 1).Trim();
            foreach (Command command in Commands())
            {
                if (!string.Equals(command.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                command.Invoke(args);
                return true;
            }
            return false;
        }

        static IEnumerable<Command> Commands()
        {
            HashSet<Assembly> seen = new HashSet<Assembly>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null || !seen.Add(info.Instance.GetType().Assembly)) continue;
                foreach (Type type in info.Instance.GetType().Assembly.GetTypes())
                    if (!type.IsAbstract && typeof(Command).IsAssignableFrom(type))
                        yield return (Command)Activator.CreateInstance(type);
            }
        }
    }
}
