using BepInEx.Logging;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LocalDeposit
{
    // One /save, no matter who is playing. The job: say what will happen, do it
    // with the game's own save method, and then put back what the player had
    // put into storage.
    internal static class SaveCommand
    {
        public const string Usage =
            "/save   save now (orbit only)\n"
            + "/save -1 ... -9   save to a slot\n"
            + "/save -9 -n:\"Name\"   slot with a name\n";

        // The game's own save routine.
        private static MethodInfo saveValues;

        // Returns the text for the terminal.
        public static string Handle(string rawArgs, bool confirmed)
        {
            var round = StartOfRound.Instance;
            var gnm = GameNetworkManager.Instance;
            // These state checks come before argument parsing, so their messages win over option
            // errors.
            if (round == null || gnm == null) { return "The ship is not loaded.\n"; }
            if (round.isChallengeFile) { return "A challenge file cannot be saved.\n"; }
            if (!round.inShipPhase) { return "You can only save in orbit.\n"; }

            int slot; string name; string argError;
            if (!SaveArgs.TryParse(rawArgs, out slot, out name, out argError))
            {
                return argError + "\n" + Usage;
            }
            // A name alone is refused because a plain /save writes the current file, which has no
            // name.
            if (slot == 0 && name != null) { return "Add a slot, like /save -9 -n:\"Name\".\n"; }

            string original = gnm.currentSaveFileName;
            // A slot whose file is the one being played makes target equal original. That slot is
            // then saved like a plain /save, with no confirmation.
            string target = slot == 0 ? original : SaveArgs.FileName(slot, name);
            string dir = Application.persistentDataPath;
            string targetPath = Path.Combine(dir, target);

            // Writing over another existing file needs confirming first.
            if (target != original && File.Exists(targetPath) && !confirmed)
            {
                // Returns before anything is put back or written, so a preview changes nothing.
                return "preview - " + target + " already exists and would be overwritten.\n";
            }

            int put = 0;
            if (Ledger.Count > 0)
            {
                // Refused before anything is put back.
                if (Ledger.Busy || Ledger.BatchActive) { return "Busy. Try again in a moment.\n"; }
                // The count that is put back also feeds the log line and the reply.
                put = Ledger.RestoreAll("/save").Restored;
                // If any item could not be put back, saving in this state would
                // make the loss permanent.
                if (Ledger.Count > 0)
                {
                    return "Could not put " + Ledger.Count + " deposited items back, so nothing was saved.\n";
                }
            }

            // Done before AutoDepositSave.
            Ledger.UnsavedCount = 0;

            try
            {
                if (target == original)
                {
                    SaveNow(gnm);
                }
                else
                {
                    // Copy the current save to the slot, then write the slot under its own name.
                    string src = Path.Combine(dir, original);
                    // If the current file is not on disk yet, it is written first so there is
                    // something to copy.
                    if (!File.Exists(src)) { SaveNow(gnm); }
                    // Overwrites, because by now the target either did not exist or was confirmed.
                    if (File.Exists(src)) { File.Copy(src, targetPath, true); }
                    // The game's save routine writes to the current name, so swapping it sends the
                    // save to the slot. The finally block restores the name even when the save
                    // throws.
                    gnm.currentSaveFileName = target;
                    try { SaveNow(gnm); }            // writes LCSaveFileN
                    finally { gnm.currentSaveFileName = original; }
                }
            }
            catch (Exception e)
            {
                // Copy errors and a missing save method also end here, and AutoDeposit.AfterSave
                // is then not called.
                Plugin.Log.LogError("/save failed: " + e);
                return "The save failed (see the log).\n";
            }

            Plugin.Log.LogInfo("/save: saved to " + target
                + (put > 0 ? " (" + put + " deposited items put back first)" : "") + ".");

            // Deposit again what was put back.
            string depositNote = AutoDeposit.AfterSave("/save");

            return "Saved to " + target + ".\n"
                + (put > 0 ? put + " deposited items were put back first.\n" : "")
                + depositNote;
        }

        // Shows the save icon, then runs the game's own save routine.
        private static void SaveNow(GameNetworkManager gnm)
        {
            try
            {
                object hud = HUDManager.Instance;
                // A missing field or method throws inside this try and is ignored, and the save
                // goes on.
                var icons = hud == null ? null : hud.GetType().GetField("saveDataIconAnimatorB").GetValue(hud);
                if (icons != null) { icons.GetType().GetMethod("SetTrigger", new Type[] { typeof(string) }).Invoke(icons, new object[] { "save" }); }
            }
            catch { /* cosmetic only */ }
            // Cached after the first successful lookup. While it is not found, the lookup is
            // repeated on every save.
            if (saveValues == null)
            {
                saveValues = typeof(GameNetworkManager).GetMethod("SaveGameValues",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            if (saveValues == null) { throw new MissingMethodException("GameNetworkManager", "SaveGameValues"); }
            try
            {
                saveValues.Invoke(gnm, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;      // a game exception stays visible in the log
            }
        }
    }
}
