/*
 * Harmony prefixes drop Log.Error quest-load failures, but only while Quest.Read runs on the
 * current thread, and drop local telnet 'lp' poll lines from Log.Out. QuestReadGuard opens that
 * window through the InQuestRead flag, and LogErrorGuard checks it.
 */
using System;
using HarmonyLib;

namespace CylaLix.Agent
{
    public static class QuestLogNoisePatch
    {
        internal const string QuestLoadPrefix = "Loading player quests: Quest with ID ";

        /// <summary>
        /// Being per thread, a quest read on one thread never hides errors logged by another.
        /// </summary>
        [ThreadStatic]
        internal static bool InQuestRead;

        public static void RunSelfTestIfEnabled(string modFolder)
        {
            // The test runs only when the variable is exactly "1" or a file named
            // RB_PATCH_SELFTEST exists in modFolder. An exception while checking for the file
            // leaves it off.
            bool wanted = Environment.GetEnvironmentVariable("RB_PATCH_SELFTEST") == "1";
            if (!wanted)
            {
                try
                {
                    if (!string.IsNullOrEmpty(modFolder) &&
                        System.IO.File.Exists(System.IO.Path.Combine(modFolder, "RB_PATCH_SELFTEST")))
                        wanted = true;
                }
                catch { }
            }
            if (!wanted)
                return;

            Log.Out("[CylaLix] RB-SELFTEST: begin (expect SWALLOW-ME absent, both CONTROL lines present)");
            // Restoring the saved value in finally keeps a test run inside a real quest read from
            // closing that outer window.
            bool saved = InQuestRead;
            try
            {
                InQuestRead = true;
                RbLog.Error("Loading player quests: Quest with ID RB-SELFTEST SWALLOW-ME: Failed loading objectives");
                RbLog.Error("[CylaLix] RB-SELFTEST CONTROL-A: unrelated error inside window must appear");
            }
            finally
            {
                InQuestRead = saved;
            }
            RbLog.Error("Loading player quests: Quest with ID RB-SELFTEST CONTROL-B: Failed loading objectives (outside window, must appear)");
            Log.Out("[CylaLix] RB-SELFTEST: end");
        }

        [HarmonyPatch(typeof(Quest), nameof(Quest.Read))]
        public static class QuestReadGuard
        {
            public static void Prefix(out bool __state)
            {
                // __state hands the earlier value to the finalizer, so a nested read restores the
                // outer value instead of clearing it.
                __state = InQuestRead;
                InQuestRead = true;
            }

            /// <summary>
            /// Harmony runs finalizers even when Quest.Read throws, so the flag is reset after a
            /// failed read too.
            /// </summary>
            public static void Finalizer(bool __state)
            {
                InQuestRead = __state;
            }
        }

        public static class LogErrorGuard
        {
            public static bool Prefix(string _txt)
            {
                // All four tests must hold. Returning false makes Harmony skip the original call,
                // so an unrelated error inside the window, or a matching one outside it, still
                // gets written.
                if (InQuestRead
                    && _txt != null
                    && _txt.StartsWith(QuestLoadPrefix, StringComparison.Ordinal)
                    && _txt.IndexOf("Failed loading", StringComparison.Ordinal) >= 0)
                    return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(Log), nameof(Log.Out), new Type[] { typeof(string) })]
        public static class TelnetPollNoiseGuard
        {
            public static bool Prefix(string _txt)
            {
                // This is an ordinal, case-sensitive prefix match, so every other Log.Out line
                // passes through.
                if (_txt != null
                    && _txt.StartsWith("Executing command 'lp' by Telnet from 127.0.0.1", StringComparison.Ordinal))
                    return false;
                return true;
            }
        }
    }
}
