/*
 * Watches the game's log callback for entity sync errors and removes a vehicle or drone after
 * repeated failures. Initialize subscribes OnLog; Shutdown and SetEnabled(false) clear the
 * counters and bump a generation number. OnLog parses each matching line and counts errors per
 * entity id under one lock. At the threshold, if the debounce allows, it queues a removal on the
 * main thread. That queued work only acts if its generation and counter entry are still current
 * and the live entity still matches the logged type, name and owner.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CylaLix.Agent
{
    // Removes a vehicle or drone whose client sync keeps failing. The game
    // logs "Error syncing data for entity [type=..., name=..., id=...]" for
    // such an entity; this watches the game's log callback for those lines,
    // counts them per entity identity and, once RemoveThreshold is reached,
    // removes the entity from the world on the main thread.
    public static class VehicleSyncReaper
    {
        // Sync errors for the same entity identity before removal.
        public const int RemoveThreshold = 3;
        /// <summary>
        /// Group 1 is the type, optional group 2 the name, group 3 the id and optional group 4 a
        /// possibly negative belongsPlayerId; "[type=EntityMinibike, id=42]" yields type
        /// EntityMinibike, an empty name, id 42 and an unmatched group 4.
        /// </summary>
        private static readonly Regex _syncErrRegex = new Regex(
            @"Error syncing data for entity \[type=([^,\]]+),\s*(?:name=([^,\]]+),\s*)?id=(\d+)(?:,\s*belongsPlayerId=(-?\d+))?\]",
            RegexOptions.Compiled);

        // Minimum gap between removal attempts for the same entity.
        private const long RemoveDebounceMs = 30000;
        /// <summary>
        /// When the dictionary is full and a new id arrives, the entry with the smallest LastSeenMs
        /// is evicted first.
        /// </summary>
        private const int MaxTrackedEntities = 256;
        private static readonly object _lock = new object();
        private static bool _initialized;
        /// <summary>
        /// Volatile so the unlocked early exit in OnLog sees SetEnabled's writes; the deciding
        /// check is repeated under the lock.
        /// </summary>
        private static volatile bool _enabled = true;
        private static readonly Dictionary<int, SyncErrors> _errors = new Dictionary<int, SyncErrors>();
        /// <summary>
        /// OnLog captures this value and its dispatch compares it again, so work queued before a
        /// Shutdown, re-Initialize or disable is dropped.
        /// </summary>
        private static long _generation;

        public static void Initialize()
        {
            lock (_lock)
            {
                // A repeated call returns here, so OnLog is never subscribed twice.
                if (_initialized) return;
                Log.LogCallbacksExtended += OnLog;
                _initialized = true;
                _generation++;
            }
            Log.Out($"[CylaLix] VehicleSyncReaper initialized (threshold={RemoveThreshold})");
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                // There is no _initialized guard, so each call still clears the counters and bumps
                // the generation.
                Log.LogCallbacksExtended -= OnLog;
                _initialized = false;
                _errors.Clear();
                _generation++;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                _enabled = enabled;
                // Only disabling resets state; re-enabling keeps nothing from before because the
                // counters were already cleared.
                if (!enabled)
                {
                    _errors.Clear();
                    _generation++;
                }
            }
            Log.Out($"[CylaLix] VehicleSyncReaper: {(enabled ? "ENABLED" : "DISABLED")} by Service.");
        }

        private static void OnLog(
            string _formattedMessage,
            string _plainMessage,
            string _trace,
            UnityEngine.LogType _type,
            DateTime _timestamp,
            long _uptime)
        {
            // Runs on whichever Unity/engine thread logged. Cheap prefix
            // filter first; the regex only runs on genuine sync-error lines.
            if (!_enabled) return;
            // Taken before parsing so a reset that happens while the regex runs is caught by the
            // generation check further down.
            long generation;
            lock (_lock)
            {
                if (!_initialized) return;
                generation = _generation;
            }
            if (string.IsNullOrEmpty(_plainMessage)) return;
            if (_plainMessage.IndexOf(
                    "Error syncing data for entity",
                    StringComparison.Ordinal) < 0)
                return;

            Match m = _syncErrRegex.Match(_plainMessage);
            if (!m.Success) return;
            string type = m.Groups[1].Value.Trim();
            string name = m.Groups[2].Value.Trim();
            if (!int.TryParse(m.Groups[3].Value, out int eid)) return;
            // NUL-separated type, name and owner; an absent group contributes an empty string, so
            // lines with and without an owner id give different identities.
            string identity = type + "\0" + name + "\0" + m.Groups[4].Value;
            if (!IsVehicle(type, name)) return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool dispatch = false;
            SyncErrors errors;
            int count;
            lock (_lock)
            {
                if (!_initialized || !_enabled || generation != _generation) return;

                // A new id, or a known id logged with a different identity, gets a fresh counter
                // starting from zero.
                if (!_errors.TryGetValue(eid, out errors) || errors.Identity != identity)
                {
                    // A reused id starts as new evidence; the old identity
                    // does not keep its removal counter. The bound is a total
                    // entry cap, not a time window.
                    if (!_errors.ContainsKey(eid) && _errors.Count >= MaxTrackedEntities)
                    {
                        // Linear scan over at most MaxTrackedEntities entries; on equal LastSeenMs
                        // the first one enumerated is evicted.
                        int oldestId = 0;
                        long oldest = long.MaxValue;
                        foreach (KeyValuePair<int, SyncErrors> kv in _errors)
                        {
                            if (kv.Value.LastSeenMs < oldest)
                            {
                                oldestId = kv.Key;
                                oldest = kv.Value.LastSeenMs;
                            }
                        }
                        _errors.Remove(oldestId);
                    }
                    errors = new SyncErrors { Identity = identity };
                    _errors[eid] = errors;
                }

                // Clamped at RemoveThreshold: errors 1, 2 and 3 give counts 1, 2, 3, and any later
                // error keeps it at 3.
                count = errors.Count = Math.Min(
                    RemoveThreshold,
                    errors.Count + 1);
                errors.LastSeenMs = now;
                if (count >= RemoveThreshold
                    && now - errors.LastAttemptMs >= RemoveDebounceMs)
                {
                    errors.LastAttemptMs = now;
                    dispatch = true;
                }
            }
            // The removal is queued outside the lock, so the lock is never held while
            // MainThread.Run executes.
            if (!dispatch) return;

            try
            {
                MainThread.Run(() =>
                {
                    try
                    {
                        // Re-check that this dispatch still owns the entry.
                        lock (_lock)
                        {
                            // The closure holds the exact SyncErrors object; if the entry was
                            // cleared or replaced since, this dispatch is stale and does nothing.
                            if (!_initialized || !_enabled || generation != _generation
                                || !_errors.TryGetValue(eid, out SyncErrors live)
                                || !ReferenceEquals(live, errors))
                                return;
                        }
                        World w = GameManager.Instance?.World;
                        if (w == null) return;
                        // Looked up on the main thread at run time, since the entity may have
                        // changed after the log line was written.
                        Entity e = w.GetEntity(eid);
                        // Gone already. Clear so a later id reuse re-arms.
                        if (e == null)
                        {
                            Log.Out($"[CylaLix] VehicleSyncReaper: {type} id={eid} already gone; clearing counter.");
                            lock (_lock)
                            {
                                if (_errors.TryGetValue(eid, out SyncErrors gone)
                                    && ReferenceEquals(gone, errors))
                                    _errors.Remove(eid);
                            }
                            return;
                        }
                        // The live entity must be a vehicle or drone whose
                        // class name matches the logged type exactly.
                        bool supportedLiveType = e is EntityVehicle || e is EntityDrone;
                        // Compared ordinally and case-sensitively, while IsVehicle ignores case; a
                        // logged "entityminibike" passes the filter but is never removed.
                        if (!supportedLiveType
                            || !string.Equals(e.GetType().Name, type, StringComparison.Ordinal))
                        {
                            Log.Warning($"[CylaLix] VehicleSyncReaper: ignored stale {type} id={eid}; live type is {e.GetType().Name}.");
                            return;
                        }

                        EntityAlive alive = e as EntityAlive;
                        // A non-EntityAlive entity has an empty live name, so any non-empty logged
                        // name fails the match below.
                        string liveName = alive == null
                            ? string.Empty
                            : GameUtils.SafeStringFormat(alive.EntityName);
                        // The owner is checked only when it was logged; belongsPlayerId=-1
                        // requires the live entity's belongsPlayerId to be -1.
                        bool hasOwnerIdentity = m.Groups[4].Success;
                        bool validOwnerIdentity = !hasOwnerIdentity
                            || (int.TryParse(m.Groups[4].Value, out int expectedOwner)
                                && e.belongsPlayerId == expectedOwner);
                        if ((name.Length > 0 && !string.Equals(liveName, name, StringComparison.Ordinal))
                            || !validOwnerIdentity)
                        {
                            Log.Warning($"[CylaLix] VehicleSyncReaper: ignored stale identity for {type} id={eid}.");
                            return;
                        }

                        w.RemoveEntity(eid, EnumRemoveEntityReason.Unloaded);
                        Log.Out($"[CylaLix] VehicleSyncReaper: removed desynced {type} "
                            + $"(name={name}, id={eid}) after {count} sync errors.");
                        // Resetting Count means three fresh errors are needed again; LastAttemptMs
                        // is kept, so the debounce still applies.
                        lock (_lock)
                        {
                            // A later error can start a new count before
                            // this callback returns.
                            if (_errors.TryGetValue(eid, out SyncErrors removed)
                                && ReferenceEquals(removed, errors))
                                errors.Count = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[CylaLix] VehicleSyncReaper.RemoveEntity({eid}): {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Allow a retry, but only when this dispatch still owns the
                // entry.
                lock (_lock)
                {
                    // Clearing LastAttemptMs lets the next error, whose count is still at the
                    // threshold, dispatch again right away.
                    if (_errors.TryGetValue(eid, out SyncErrors pending)
                        && ReferenceEquals(pending, errors))
                        errors.LastAttemptMs = 0;
                }
                Log.Warning($"[CylaLix] VehicleSyncReaper dispatch({eid}): {ex.Message}");
            }
        }

        // Only observations with a vehicle type or a name starting with
        // "vehicle" are eligible.
        private static readonly HashSet<string> _vehicleTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "EntityVehicle", "EntityMotorcycle", "EntityMinibike", "EntityBicycle",
                "EntityGyrocopter", "Entity4x4Truck", "EntityJunkDrone", "EntityDrone",
            };

        /// <summary>
        /// "EntityVehicleTruck" passes through the prefix test, and a type outside the set with a
        /// name such as "vehicleMinibike" passes through the name test.
        /// </summary>
        private static bool IsVehicle(string type, string name)
        {
            if (!string.IsNullOrEmpty(type)
                && (_vehicleTypes.Contains(type)
                    || type.StartsWith("EntityVehicle", StringComparison.OrdinalIgnoreCase)))
                return true;
            if (!string.IsNullOrEmpty(name)
                && name.StartsWith("vehicle", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        // Per-entity error counter, tied to the logged identity.
        private sealed class SyncErrors
        {
            /// <summary>
            /// Stays between 0 and RemoveThreshold.
            /// </summary>
            public int Count;
            /// <summary>
            /// Updated on every error; used only to choose which entry to evict.
            /// </summary>
            public long LastSeenMs;
            /// <summary>
            /// Starts at 0, so the first time the threshold is reached now minus 0 exceeds
            /// RemoveDebounceMs and a removal is dispatched.
            /// </summary>
            public long LastAttemptMs;
            /// <summary>
            /// Set from the parsed line; a mismatch on the next error for this id replaces the
            /// whole entry.
            /// </summary>
            public string Identity = "";
        }
    }
}
