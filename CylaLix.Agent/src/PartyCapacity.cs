/*
 * Reports the party size limit as the largest of the default of 8, any static setting found by
 * reflection in assemblies that look like party or mod assemblies, and the live member count plus
 * one for a pending join. The reflection scan runs lazily under a lock and its result is cached
 * until another assembly loads. Values found by the scan are accepted only within 2 to 128.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class PartyCapacity
    {
        internal const int VanillaMaximumPartySize = 8;
        private static readonly string[] CandidateNames =
            { "MaximumPartySize", "MaxPartySize", "PartySizeLimit", "MaxPartyMembers" };

        private static int _cached = VanillaMaximumPartySize;
        /// <summary>
        /// Starts true so the first call scans; volatile so that a flag set by the load handler on
        /// another thread is seen by the check outside the lock.
        /// </summary>
        private static volatile bool _dirty = true;
        private static readonly object ScanGate = new object();

        static PartyCapacity()
        {
            // Any later assembly load could bring a new limit, so it only marks the cache stale
            // and the next CurrentLimit call rescans.
            AppDomain.CurrentDomain.AssemblyLoad += (_, __) => _dirty = true;
        }

        internal static int CurrentLimit(Party party)
        {
            if (_dirty)
            {
                lock (ScanGate)
                {
                    // Checked again inside the lock so that threads waiting on the lock do not
                    // repeat a scan another thread has just finished.
                    if (_dirty)
                    {
                        _cached = DetectMaximum(AppDomain.CurrentDomain.GetAssemblies()
                            .Where(IsCandidateAssembly));
                        _dirty = false;
                    }
                }
            }

            int live = 0;
            bool full = false;
            // Party access failures are ignored and fall back to 0 members and not full.
            try { live = party?.MemberList?.Count ?? 0; } catch { }
            try { full = party?.IsFull() ?? false; } catch { }
            // Counts one extra slot while the party still has room, e.g. 9 members and not full
            // gives 10, so the limit never falls below the size the party is about to reach.
            int inFlight = live + (party != null && !full ? 1 : 0);
            return Math.Max(_cached, Math.Max(VanillaMaximumPartySize, inFlight));
        }

        /// <summary>
        /// Returns the largest accepted value of any static field or property named in
        /// CandidateNames, never less than 8.
        /// </summary>
        internal static int DetectMaximum(IEnumerable<Assembly> assemblies)
        {
            int maximum = VanillaMaximumPartySize;
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the types that did load are still scanned; any
                    // other failure skips the assembly.
                    types = ex.Types.Where(t => t != null).Cast<Type>().ToArray();
                }
                catch { continue; }

                foreach (Type type in types)
                {
                    foreach (string name in CandidateNames)
                    {
                        try
                        {
                            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                            if (field != null && TryBounded(field.GetValue(null), out int value))
                                maximum = Math.Max(maximum, value);
                        }
                        catch { }
                        try
                        {
                            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                            // Indexed and write-only properties are skipped because they cannot be
                            // read without arguments.
                            if (property != null && property.GetIndexParameters().Length == 0
                                && property.GetMethod != null
                                && TryBounded(property.GetValue(null, null), out int value))
                                maximum = Math.Max(maximum, value);
                        }
                        catch { }
                    }
                }
            }
            return maximum;
        }

        private static bool IsCandidateAssembly(Assembly assembly)
        {
            try
            {
                string name = assembly.GetName().Name ?? "";
                // An assembly qualifies if its name contains "Party" or its path runs through a
                // Mods folder, with either path separator.
                return name.IndexOf("Party", StringComparison.OrdinalIgnoreCase) >= 0
                    || ((assembly.Location ?? "").IndexOf("/Mods/", StringComparison.OrdinalIgnoreCase) >= 0
                        || (assembly.Location ?? "").IndexOf("\\Mods\\", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts only values that convert to an int between 2 and 128; e.g. 0 or 200 are
        /// rejected, as is anything Convert.ToInt32 cannot handle.
        /// </summary>
        private static bool TryBounded(object value, out int result)
        {
            try
            {
                result = Convert.ToInt32(value);
                return result >= 2 && result <= 128;
            }
            catch { result = 0; return false; }
        }
    }
}
