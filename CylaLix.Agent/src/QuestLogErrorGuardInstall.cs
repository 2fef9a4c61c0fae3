/*
 * Finds a public static Log.Error overload at runtime and attaches
 * QuestLogNoisePatch.LogErrorGuard.Prefix to it with Harmony, so matching quest-load errors can be
 * dropped before they are written. Any failure while searching or patching becomes a warning and
 * never reaches the caller.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace CylaLix.Agent
{
    internal static class QuestLogErrorGuardInstall
    {
        public static void Install()
        {
            try
            {
                MethodInfo target = null;
                foreach (MethodInfo m in typeof(Log).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name != "Error")
                        continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // Only overloads whose first parameter is the message string qualify, because
                    // the prefix inspects that string.
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string))
                        continue;
                    bool hasRef = false;
                    foreach (ParameterInfo p in ps)
                    {
                        if (p.ParameterType.IsByRef)
                        {
                            hasRef = true;
                            break;
                        }
                    }

                    if (hasRef)
                        continue;

                    // The overload with the fewest parameters wins, so with Error(string) and
                    // Error(string, object[]) both present, Error(string) is kept because 1 < 2.
                    // On a tie the one found first stays, because the test is strict.
                    if (target == null || ps.Length < target.GetParameters().Length)
                        target = m;
                }

                // With no candidate the guard is simply not installed, and errors are logged
                // unfiltered.
                if (target == null)
                {
                    Log.Warning("[CylaLix] QuestLogNoisePatch: no patchable Log.Error overload found; quest log noise guard not installed.");
                    return;
                }

                Harmony h = new Harmony("com.dorvodex.cylalix.questlognoise");
                h.Patch(target,
                    prefix: new HarmonyMethod(typeof(QuestLogNoisePatch.LogErrorGuard), nameof(QuestLogNoisePatch.LogErrorGuard.Prefix)));
                Log.Out("[CylaLix] QuestLogNoisePatch: Log.Error guard installed (" + target + ").");
            }
            catch (Exception e)
            {
                // The inner try keeps a failing warning call from escaping the install as well.
                try { Log.Warning("[CylaLix] QuestLogNoisePatch: Log.Error guard install failed: " + e.Message); } catch { }
            }
        }
    }
}
