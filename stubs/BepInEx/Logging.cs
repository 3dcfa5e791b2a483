// Stand-in for BepInEx's logging: each line goes to LogOutput.log in the BepInEx folder;
// warnings and errors are also shown on the console.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data, false); }
        public void LogWarning(object data) { Log("Warning", data, true); }
        public void LogError(object data) { Log("Error", data, true); }

        void Log(string level, object data, bool console)
        {
            string line = "[" + level.PadRight(7) + ":" + sourceName + "] " + data;
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            if (console) Console.WriteLine(line);
        }
    }
}
