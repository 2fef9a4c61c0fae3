/*
 * Three Harmony patches on EntityBuffs work together around custom variables whose name is two
 * GUIDs back to back. The SetCustomVar prefix refuses such names unless a Read is in progress; a
 * thread-static flag tracks this, set by the Read prefix and restored by its finalizer. After an
 * outermost Read, the malformed names already loaded are recorded per EntityBuffs in a weak table.
 * The Write prefix then removes any other malformed names from the CVar collections before the
 * original Write runs. Error logs from the blocking and write paths are capped at eight each by
 * interlocked counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Containment for malformed CVars whose name is two adjoined GUIDs (72 characters) instead of one.
    /// Such names are blocked in SetCustomVar outside of reads; names already present after a read are
    /// recorded, and any new ones are quarantined before EntityBuffs.Write. Normal buff CVars are left
    /// untouched and diagnostics are bounded.
    /// </summary>
    public static class MalformedCVarGuardPatch
    {
        private const int MaxOriginLogs = 8;
        private const int MaxSaveBoundaryLogs = 8;
        /// <summary>
        /// These counters only grow. Past the cap, events are still blocked or quarantined but no
        /// longer logged.
        /// </summary>
        private static int originLogs;
        private static int saveBoundaryLogs;
        /// <summary>
        /// Marked ThreadStatic so a Read on one thread does not open the bypass for SetCustomVar
        /// calls on another thread.
        /// </summary>
        [ThreadStatic] private static bool inRead;
        /// <summary>
        /// ConditionalWeakTable ties each snapshot to its EntityBuffs without keeping that object
        /// alive, so an entry goes away with its buffs.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityBuffs, CVarSnapshot> snapshots =
            new ConditionalWeakTable<EntityBuffs, CVarSnapshot>();

        private sealed class CVarSnapshot
        {
            internal readonly object Gate = new object();
            /// <summary>
            /// Case-insensitive, the same as the comparison used when clearing the send queue.
            /// </summary>
            internal readonly HashSet<string> KnownMalformed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal static bool IsMalformed(string name)
        {
            // Example: 36 + 36 = 72 characters, and each 36-character half must parse as a GUID. A
            // single GUID, or a name of any other length, returns false without parsing.
            if (name == null || name.Length != 72) return false;
            Guid first, second;
            return Guid.TryParse(name.Substring(0, 36), out first)
                && Guid.TryParse(name.Substring(36, 36), out second);
        }

        [HarmonyPatch]
        public static class SetCustomVarObserver
        {
            /// <summary>
            /// Picks the first instance SetCustomVar overload taking (string, float, bool,
            /// CVarOperation) with an optional fifth bool. It throws MissingMethodException if no
            /// overload matches.
            /// </summary>
            public static MethodBase TargetMethod()
            {
                foreach (MethodInfo method in typeof(EntityBuffs).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "SetCustomVar") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 4 || parameters.Length > 5) continue;
                    if (parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(float)) continue;
                    if (parameters[2].ParameterType != typeof(bool) || parameters[3].ParameterType != typeof(CVarOperation)) continue;
                    if (parameters.Length == 4 || parameters[4].ParameterType == typeof(bool)) return method;
                }
                throw new MissingMethodException(typeof(EntityBuffs).FullName, "SetCustomVar");
            }

            /// <summary>
            /// Returning false skips the original SetCustomVar, so the value is never stored. All
            /// other names, and malformed names set during a Read on this thread, go through
            /// unchanged.
            /// </summary>
            public static bool Prefix(EntityBuffs __instance, string _name, float _value)
            {
                if (inRead || !IsMalformed(_name)) return true;
                // Incrementing before the comparison means only the first eight blocked calls log,
                // even across threads.
                if (Interlocked.Increment(ref originLogs) <= MaxOriginLogs)
                {
                    int entity = __instance != null && __instance.parent != null ? __instance.parent.entityId : -1;
                    Log.Error("[CylaLix:TTPDiagnostic] Blocked malformed two-GUID CVar entity="
                        + entity.ToString() + " value=" + _value.ToString() + " name=" + _name
                        + Environment.NewLine + Environment.StackTrace);
                }
                return false;
            }
        }

        [HarmonyPatch]
        public static class ReadScope
        {
            public static MethodBase TargetMethod()
            {
                // Matches a void Read taking one reader, comparing the pooled reader type by name
                // only.
                MethodInfo method = Array.Find(
                    typeof(EntityBuffs).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                    delegate(MethodInfo candidate)
                    {
                        if (candidate.Name != "Read" || candidate.ReturnType != typeof(void)) return false;
                        ParameterInfo[] parameters = candidate.GetParameters();
                        return parameters.Length == 1 &&
                            (parameters[0].ParameterType == typeof(BinaryReader) ||
                             parameters[0].ParameterType.Name == "PooledBinaryReader");
                    });
                return method ?? throw new MissingMethodException(typeof(EntityBuffs).FullName, "Read");
            }

            /// <summary>
            /// __state keeps the previous flag value, so a nested Read restores true rather than
            /// clearing the bypass for its outer Read.
            /// </summary>
            public static void Prefix(out bool __state)
            {
                __state = inRead;
                inRead = true;
            }

            /// <summary>
            /// A Harmony finalizer runs whether or not Read throws, so the flag is always restored.
            /// The baseline is seeded only when the outermost Read ends.
            /// </summary>
            public static void Finalizer(EntityBuffs __instance, bool __state)
            {
                inRead = __state;
                if (!__state) SeedHistoricalBaseline(__instance);
            }
        }

        [HarmonyPatch]
        public static class WriteBoundaryObserver
        {
            public static MethodBase TargetMethod()
            {
                // Matches a void Write taking a writer and a bool, comparing the pooled writer
                // type by name only.
                MethodInfo method = Array.Find(
                    typeof(EntityBuffs).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                    delegate(MethodInfo candidate)
                    {
                        if (candidate.Name != "Write" || candidate.ReturnType != typeof(void)) return false;
                        ParameterInfo[] parameters = candidate.GetParameters();
                        return parameters.Length == 2 &&
                            (parameters[0].ParameterType == typeof(BinaryWriter) ||
                             parameters[0].ParameterType.Name == "PooledBinaryWriter") &&
                            parameters[1].ParameterType == typeof(bool);
                    });
                return method ?? throw new MissingMethodException(typeof(EntityBuffs).FullName, "Write");
            }

            public static void Prefix(EntityBuffs __instance, bool _netSync)
            {
                if (__instance == null || __instance.CVars == null) return;
                // Any exception inside the guard is logged as a warning, and the original Write
                // still runs.
                try
                {
                    // Buffs never read get an empty known set here, so every malformed name on
                    // them counts as new and is removed.
                    CVarSnapshot snapshot = snapshots.GetOrCreateValue(__instance);
                    int malformedPresent = 0;
                    int malformedNew = 0;
                    string newExamples = "";
                    List<string> removeNow = new List<string>();
                    // Names are only collected while enumerating CVars; the removals happen after
                    // the loop.
                    lock (snapshot.Gate)
                    {
                        foreach (KeyValuePair<string, float> buff in __instance.CVars)
                        {
                            if (!IsMalformed(buff.Key)) continue;
                            malformedPresent++;
                            if (!snapshot.KnownMalformed.Contains(buff.Key))
                            {
                                malformedNew++;
                                // Only the first three new names are kept as comma-separated
                                // examples, while the counters keep counting.
                                if (malformedNew <= 3) newExamples += (newExamples.Length == 0 ? "" : ",") + buff.Key;
                                removeNow.Add(buff.Key);
                            }
                        }
                    }
                    // Each quarantined name is taken out of every companion collection that
                    // exists, so it is neither written nor queued for network sync.
                    foreach (string key in removeNow)
                    {
                        __instance.CVars.Remove(key);
                        if (__instance.CVarsLastNetSync != null) __instance.CVarsLastNetSync.Remove(key);
                        if (__instance.TrackedCVars != null) __instance.TrackedCVars.Remove(key);
                        if (__instance.CVarsToSend != null) __instance.CVarsToSend.RemoveAll(delegate(string queued) { return string.Equals(queued, key, StringComparison.OrdinalIgnoreCase); });
                    }
                    // Log only when new malformed names were quarantined.
                    if (malformedNew <= 0) return;
                    // Counted only on writes that quarantined something, and capped at eight logs
                    // across all entities.
                    if (Interlocked.Increment(ref saveBoundaryLogs) > MaxSaveBoundaryLogs) return;
                    int entity = __instance.parent != null ? __instance.parent.entityId : -1;
                    Log.Error("[CylaLix:TTPDiagnostic] New malformed CVars detected at EntityBuffs.Write entity="
                        + entity.ToString() + " new=" + malformedNew.ToString() + " total=" + malformedPresent.ToString()
                        + " quarantined=" + removeNow.Count.ToString()
                        + " netSync=" + _netSync.ToString()
                        + " examples=" + newExamples + Environment.NewLine + Environment.StackTrace);
                }
                catch (Exception ex) { Log.Warning("[CylaLix:TTPDiagnostic] save-boundary guard failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Record the malformed names already present after a read, so only names that appear
        /// later are quarantined at the write boundary.
        /// </summary>
        private static void SeedHistoricalBaseline(EntityBuffs buffs)
        {
            if (buffs == null || buffs.CVars == null) return;
            // Creates the snapshot if the buffs have none yet, so the Write prefix later finds
            // this baseline.
            CVarSnapshot snapshot = snapshots.GetOrCreateValue(buffs);
            lock (snapshot.Gate)
            {
                // Each completed outermost Read replaces the baseline. Example: after a Read loads
                // malformed names A and B, a later Write keeps A and B but removes a new name C.
                snapshot.KnownMalformed.Clear();
                foreach (KeyValuePair<string, float> buff in buffs.CVars)
                    if (IsMalformed(buff.Key)) snapshot.KnownMalformed.Add(buff.Key);
            }
        }

    }
}
