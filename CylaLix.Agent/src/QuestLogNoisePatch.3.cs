/*
 * Harmony patches that silence specific log lines. A prefix and finalizer on Quest.Read mark the
 * current thread as reading a quest, and while that mark is set, quest-load "Failed loading"
 * errors are skipped. Log.Out lines from one fixed Telnet command source are always dropped.
 * RunSelfTestIfEnabled exercises the error filter on demand.
 */
using HarmonyLib;
using System;
using System.IO;

namespace CylaLix.Agent
{
    public static class QuestLogNoisePatch
    {
        /// <summary>
        /// Per-thread, so a quest read on one thread never hides errors logged by another.
        /// </summary>
        [ThreadStatic]
        internal static bool InQuestRead;

        internal const string QuestLoadPrefix = "Loading player quests: Quest with ID ";

        public static void RunSelfTestIfEnabled(string modFolder)
        {
            // Opt-in: the variable must be exactly "1"; otherwise a marker file in the mod folder
            // is checked.
            bool enabled = Environment.GetEnvironmentVariable("RB_PATCH_SELFTEST") == "1";
            if (!enabled)
            {
                try
                {
                    if (!string.IsNullOrEmpty(modFolder) && File.Exists(Path.Combine(modFolder, "RB_PATCH_SELFTEST")))
                        enabled = true;
                }
                catch
                {
                }
            }
            if (!enabled)
                return;

            Log.Out("[CylaLix] RB-SELFTEST: begin (expect SWALLOW-ME absent, both CONTROL lines present)");
            bool previous = InQuestRead;
            try
            {
                InQuestRead = true;
                // Should be swallowed because the flag is set, the prefix matches and the text
                // contains "Failed loading"; CONTROL-A lacks the prefix, and CONTROL-B is logged
                // after the flag is restored.
                Log.Error("Loading player quests: Quest with ID RB-SELFTEST SWALLOW-ME: Failed loading objectives");
                Log.Error("[CylaLix] RB-SELFTEST CONTROL-A: unrelated error inside window must appear");
            }
            finally
            {
                InQuestRead = previous;
            }
            Log.Error("Loading player quests: Quest with ID RB-SELFTEST CONTROL-B: Failed loading objectives (outside window, must appear)");
            Log.Out("[CylaLix] RB-SELFTEST: end");
        }

        [HarmonyPatch(typeof(Quest), "Read")]
        public static class QuestReadGuard
        {
            /// <summary>
            /// Saves the prior flag so that nested reads restore it instead of clearing it.
            /// </summary>
            public static void Prefix(out bool __state)
            {
                __state = QuestLogNoisePatch.InQuestRead;
                QuestLogNoisePatch.InQuestRead = true;
            }

            /// <summary>
            /// Harmony runs finalizers even when Read throws, so the flag is not left set after a
            /// failed read.
            /// </summary>
            public static void Finalizer(bool __state)
            {
                QuestLogNoisePatch.InQuestRead = __state;
            }
        }

        [HarmonyPatch(typeof(Log), "Error", new Type[] { typeof(string) })]
        public static class LogErrorGuard
        {
            // Returning false skips the original Log.Error. All four conditions must hold, and
            // both text checks are ordinal and case-sensitive.
            public static bool Prefix(string _txt)
            {
                if (QuestLogNoisePatch.InQuestRead
                    && _txt != null
                    && _txt.StartsWith(QuestLogNoisePatch.QuestLoadPrefix, StringComparison.Ordinal)
                    && _txt.IndexOf("Failed loading", StringComparison.Ordinal) >= 0)
                    return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(Log), "Out", new Type[] { typeof(string) })]
        public static class TelnetPollNoiseGuard
        {
            public static bool Prefix(string _txt)
            {
                if (_txt != null
                    && _txt.StartsWith("Executing command 'lp' by Telnet from 127.0.0.1", StringComparison.Ordinal))
                    return false;
                return true;
            }
        }
    }
}
