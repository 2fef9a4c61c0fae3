using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CylaLix.Agent
{
    /// <summary>
    /// Caches vehicle entries parsed from the game's own VehicleManager log
    /// lines, received through Log.LogCallbacksExtended. Entries are
    /// collected per read/write group and published when the group's
    /// summary line arrives.
    /// </summary>
    public static class VehicleTracker
    {
        /// <summary>
        /// Raw fields from one native VehicleManager log line.
        /// </summary>
        public sealed class VehicleEntry
        {
            /// <summary>Entity id as logged.</summary>
            public int EntityId;
            /// <summary>Raw world X as logged.</summary>
            public double X;
            /// <summary>Raw world Y as logged.</summary>
            public double Y;
            /// <summary>Raw world Z as logged.</summary>
            public double Z;
            /// <summary>
            /// Third logged field, trimmed; it cannot contain a comma.
            /// </summary>
            public string Name = "";
        }

        /// <summary>Returns a copy of the vehicles from the last complete log group.</summary>
        public static List<VehicleEntry> GetVehicles()
        {
            // Shallow copy: the list is new but the entries are the cached objects.
            lock (_lock) return new List<VehicleEntry>(_vehicles);
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Only ever replaced wholesale, never changed in place.
        /// </summary>
        private static List<VehicleEntry> _vehicles = new List<VehicleEntry>();
        /// <summary>
        /// Null means no group is open, and entry lines are then ignored.
        /// </summary>
        private static List<VehicleEntry> _pending = null;
        private static bool _initialized;

        /// <summary>
        /// Groups: 1 index, 2 id, 3 name, 4-6 coordinates. Example: "VehicleManager read #0, id
        /// 171, vehicleBicycle, (12.5, 40.0, -300.25)".
        /// </summary>
        private static readonly Regex _entryRegex = new Regex(
            @"VehicleManager (?:read|write) #(\d+), id (\d+), ([^,]+), \(([^,]+),\s*([^,]+),\s*([^)]+)\)",
            RegexOptions.Compiled);
        /// <summary>
        /// Either "..., loaded N" or "saved N bytes". For the saved form the loaded group is empty.
        /// </summary>
        private static readonly Regex _summaryRegex = new Regex(
            @"VehicleManager (?:.+, loaded (?<loaded>\d+)|saved \d+ bytes)",
            RegexOptions.Compiled);
        private static readonly Regex _savingRegex = new Regex(
            @"VehicleManager saving (\d+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Registers on LogCallbacksExtended. Safe to call more than once.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized) return;
                Log.LogCallbacksExtended += OnLog;
                _initialized = true;
            }
            Log.Out("[CylaLix] VehicleTracker initialized");
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (!_initialized) return;
                Log.LogCallbacksExtended -= OnLog;
                _initialized = false;
            }
        }

        private static void OnLog(
            string _formattedMessage,
            string _plainMessage,
            string _trace,
            UnityEngine.LogType _type,
            DateTime _timestamp,
            long _uptime)
        {
            // This runs on whichever Unity thread logged the message.
            // Cheap prefix filter first; the regexes only run on
            // VehicleManager lines.
            if (string.IsNullOrEmpty(_plainMessage)) return;
            if (!_plainMessage.Contains("VehicleManager")) return;

            lock (_lock)
            {
            // Entry lines are handled first and return, so they are never tested as summaries.
            Match m = _entryRegex.Match(_plainMessage);
            if (m.Success)
            {
                // Index 0 starts a new group.
                if (int.Parse(m.Groups[1].Value) == 0)
                    _pending = new List<VehicleEntry>();

                // A line with any unparsable number is dropped, and the rest of the group still
                // publishes.
                if (_pending != null
                    && int.TryParse(m.Groups[2].Value, out int eid)
                    && double.TryParse(m.Groups[4].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double rx)
                    && double.TryParse(m.Groups[5].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double ry)
                    && double.TryParse(m.Groups[6].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double rz))
                {
                    _pending.Add(new VehicleEntry
                    {
                        EntityId = eid,
                        Name = m.Groups[3].Value.Trim(),
                        X = rx, Y = ry, Z = rz,
                    });
                }
                return;
            }

            // A summary reporting zero loaded vehicles starts an empty group.
            Match summary = _summaryRegex.Match(_plainMessage);
            // Zero loaded means no entry lines come, so this opens an empty group that publishes
            // an empty cache.
            if (summary.Success && summary.Groups["loaded"].Value == "0")
                _pending = new List<VehicleEntry>();

            // Only a completed read/write group replaces the public cache.
            if (_pending != null && summary.Success)
            {
                _vehicles = new List<VehicleEntry>(_pending);
                Log.Out($"[CylaLix] VehicleTracker: cached {_vehicles.Count} vehicles");
                _pending = null;
                return;
            }

            // A "saving" line starts an empty group when it reports zero and
            // discards any pending group otherwise.
            Match saving = _savingRegex.Match(_plainMessage);
            if (saving.Success)
                _pending = saving.Groups[1].Value == "0" ? new List<VehicleEntry>() : null;
            }
        }
    }
}
