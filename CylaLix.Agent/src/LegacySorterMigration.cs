/*
 * Checks for an AutoSorter folder under the mods directory and records whether it carries its own
 * runtime, without changing any file in it. Callers read ExternalRuntimePresent after calling
 * Prepare.
 */
using System;
using System.IO;

namespace CylaLix.Agent
{
    /// <summary>Preserves an independently installed AutoSorter folder.</summary>
    internal static class LegacySorterMigration
    {
        internal const string FolderName = "ZZ_RenteTia_AutoSorter";
        internal static bool ExternalRuntimePresent { get; private set; }

        internal static void Prepare(string modFolder, Action<string> log = null)
        {
            // Reset first, so a missing folder or an exception leaves the flag false.
            ExternalRuntimePresent = false;
            try
            {
                var paths = AgentInstallPaths.FromModDirectory(modFolder);
                var target = Path.Combine(paths.ModsDirectory, FolderName);
                if (!Directory.Exists(target)) return;
                if (File.Exists(Path.Combine(target, "AutoSorter.dll")))
                {
                    // AutoSorter.dll is the only test. A folder without it counts as data-only and
                    // the flag stays false.
                    ExternalRuntimePresent = true;
                    if (log != null)
                        log("External AutoSorter runtime detected. Its complete operator-owned folder was left unchanged and CylaLix's built-in sorter will remain off.");
                    return;
                }
                if (log != null)
                    log("Data-only AutoSorter sibling detected. Its complete operator-owned folder was left unchanged; CylaLix's guarded fallback runtime will handle the existing definitions.");
            }
            catch (Exception ex)
            {
                // The log callback is optional; when it is null, failures pass silently.
                if (log != null)
                    log("Could not reconcile the external " + FolderName + " folder. Its files were left in place: " + ex.Message);
            }
        }
    }
}
