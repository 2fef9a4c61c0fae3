/*
 * Uses Harmony patches to silence two kinds of log noise: quest-load "Failed loading" errors
 * raised while Quest.Read runs on the current thread, and echoes of the 'lp' command arriving over
 * Telnet from 127.0.0.1. The Quest.Read prefix and finalizer open and close a per-thread window
 * flag, and the Log.Error prefix reads that flag to decide whether to skip the original call. An
 * opt-in self-test sets the same flag directly and logs one error that should vanish and two that
 * should remain.
 */
using System;
using System.IO;
using HarmonyLib;

namespace CylaLix.Agent
{
    public static class QuestLogNoisePatch
    {
        /// <summary>
        /// Per-thread, so a quest read on one thread never hides errors logged by another thread.
        /// </summary>
        [ThreadStatic]
        internal static bool InQuestRead;

        [HarmonyPatch(typeof(Quest), "Read")]
        public static class QuestReadGuard
        {
            /// <summary>
            /// Saves the prior flag in __state before raising it, so a nested Read restores true
            /// rather than clearing the outer window.
            /// </summary>
            public static void Prefix(out bool __state) { __state = InQuestRead; InQuestRead = true; }

            /// <summary>
            /// A Harmony finalizer runs even if Read throws, so the window cannot stay open after a
            /// failure.
            /// </summary>
            public static void Finalizer(bool __state) { InQuestRead = __state; }
        }

        [HarmonyPatch(typeof(Log), "Error", new Type[] { typeof(string) })]
        public static class LogErrorGuard
        {
            public static bool Prefix(string _txt)
            {
                // Returning false skips the original Log.Error; all four conditions must hold, so
                // a matching message outside a read, or an in-window message lacking either text,
                // is still logged.
                return !(InQuestRead
                         && _txt != null
                         && _txt.StartsWith(QuestLoadPrefix, StringComparison.Ordinal)
                         && _txt.IndexOf("Failed loading", StringComparison.Ordinal) >= 0);
            }
        }

        [HarmonyPatch(typeof(Log), "Out", new Type[] { typeof(string) })]
        public static class TelnetPollNoiseGuard
        {
            public static bool Prefix(string _txt)
            {
                return !(_txt != null && _txt.StartsWith("Executing command 'lp' by Telnet from 127.0.0.1", StringComparison.Ordinal));
            }
        }

        // Deploy/load self-test (explicit opt-in only; NO boot behavior change
        // without RB_PATCH_SELFTEST=1 or the mod-local flag file): in-process
        // run of the exact mechanism -- suppress the character-prefixed quest
        // error inside the read window, keep a CONTROL error AND a CONTROL
        // prefix-match outside it; grep CONTROL-A/-B, no SWALLOW-ME, under
        // logs/.
        public static void RunSelfTestIfEnabled(string modFolder)
        {
            bool opted = Environment.GetEnvironmentVariable("RB_PATCH_SELFTEST") == "1";
            if (!opted)
            {
                try
                {
                    // Errors from the file probe are swallowed, so the check leaves the self-test
                    // off instead of failing.
                    if (!string.IsNullOrEmpty(modFolder) && File.Exists(Path.Combine(modFolder, "RB_PATCH_SELFTEST")))
                        opted = true;
                }
                catch { }
            }
            if (!opted) return;

            Log.Out("[CylaLix] RB-SELFTEST: begin (expect SWALLOW-ME absent, both CONTROL lines present)");
            // Restoring prev rather than false keeps any enclosing window intact.
            bool prev = InQuestRead;
            try
            {
                InQuestRead = true;
                Log.Error("Loading player quests: Quest with ID RB-SELFTEST SWALLOW-ME: Failed loading objectives");
                Log.Error("[CylaLix] RB-SELFTEST CONTROL-A: unrelated error inside window must appear");
            }
            finally { InQuestRead = prev; }
            Log.Error("Loading player quests: Quest with ID RB-SELFTEST CONTROL-B: Failed loading objectives (outside window, must appear)");
            Log.Out("[CylaLix] RB-SELFTEST: end");
        }

        internal const string QuestLoadPrefix = "Loading player quests: Quest with ID ";
    }
}
