/*
 * A background thread wakes every RecordingIntervalSeconds and, while tracking is enabled, reads
 * online players' positions inside a MainThread.Run callback. It adds a sample only when a player
 * has moved at least 5 blocks in X/Z since their last sample. Samples collect in a pending list
 * shared under a lock between that callback and the worker. MaybeFlush hands the samples to
 * AgentMod.RaiseLocationBatch once a minute has passed or 200 are waiting. Last positions are kept
 * by entity id and dropped when the player is no longer in the world's player list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Samples online players' locations on the server and batches the samples to the bot.
    /// Emits only on movement past an XZ threshold, so players standing still add no samples.
    /// The worker thread reads positions inside MainThread.Run (Unity-safe).
    /// </summary>
    public static class LocationTracker
    {
        /// <summary>
        /// Stop clears this reference, but the running loop does not depend on it.
        /// </summary>
        private static Thread _thread;
        private static volatile bool _running;
        private static readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock because the main-thread callback fills it and MaybeFlush drains it on
        /// the worker.
        /// </summary>
        private static readonly List<LocationSampleDto> _pending = new List<LocationSampleDto>();
        /// <summary>
        /// Last sampled X/Z per entity id. It is touched only inside the MainThread.Run callback,
        /// so it takes no lock.
        /// </summary>
        private static readonly Dictionary<int, (int X, int Z)> _lastXZ = new Dictionary<int, (int, int)>();
        /// <summary>
        /// Starts at 0, so the first flush check after startup is due as soon as any sample is
        /// pending.
        /// </summary>
        private static long _lastFlushMs;

        // Movement threshold in blocks; below this a player is treated as stationary (no sample).
        private const float MovedThresholdSq = 25f;  // 5m
        private const long FlushIntervalMs = 60000;
        private const int FlushMaxPending = 200;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.LocationTracker" };
            _thread.Start();
            Log.Out("[CylaLix] LocationTracker started.");
        }

        /// <summary>
        /// Only clears the flag. The thread finishes its current tick and sleep before it leaves
        /// the loop.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            _thread = null;
        }

        private static void Loop()
        {
            while (_running)
            {
                int interval = LocTrackConfig.RecordingIntervalSeconds; // re-read each iteration so config changes apply live
                try
                {
                    if (LocTrackConfig.Enabled) Tick();
                }
                catch (Exception ex) { Log.Warning("[CylaLix] LocationTracker tick: " + ex.Message); }
                // Sleeps at least 5 seconds even if the value read is lower. Because the flag is
                // checked only after the sleep, Stop can take up to one interval to take effect.
                Thread.Sleep(Math.Max(5, interval) * 1000);
            }
        }

        private static void Tick()
        {
            // Taken once before dispatch, so every sample of one tick shares a timestamp and the
            // same value drives the flush decision.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            MainThread.Run(() =>
            {
                World w = GameManager.Instance?.World;
                if (w == null) return;
                var online = new HashSet<int>();
                foreach (var kv in w.Players.dict)
                {
                    EntityPlayer p = kv.Value;
                    if (p == null) continue;
                    int eid = p.entityId;
                    online.Add(eid);
                    ClientInfo ci = ConnectionManager.Instance?.Clients?.ForEntityId(eid);
                    // Prefers the platform identifier and falls back to the internal one. A player
                    // with neither is skipped for sampling but was already added to the online
                    // set.
                    string platformId = ci?.PlatformId?.ReadablePlatformUserIdentifier
                        ?? ci?.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    // Skip players without a usable identity.
                    if (string.IsNullOrEmpty(platformId)) continue;

                    Vector3 pos = p.GetPosition();
                    // The int cast truncates toward zero, so -3.7 becomes -3, not -4.
                    int x = (int)pos.x, y = (int)pos.y, z = (int)pos.z;
                    if (_lastXZ.TryGetValue(eid, out var prev))
                    {
                        float dx = x - prev.X, dz = z - prev.Z;
                        // Example: with the last sample at (100, 100), a position of (103, 103)
                        // gives 9 + 9 = 18 < 25, so no sample is taken. A position of (103, 104)
                        // gives 9 + 16 = 25, so a sample is taken. A player with no entry is
                        // always sampled.
                        if (dx * dx + dz * dz < MovedThresholdSq) continue;
                    }
                    // The reference moves only when a sample is taken, so small steps add up until
                    // they reach 5 blocks from the last sample.
                    _lastXZ[eid] = (x, z);
                    lock (_lock)
                    {
                        _pending.Add(new LocationSampleDto
                        {
                            PlatformId = platformId,
                            Name = p.EntityName ?? ci?.playerName ?? "",
                            X = x, Y = y, Z = z,
                            TimestampUnixMs = ts,
                        });
                    }
                }
                // Drop movement memory for players who logged off so a rejoin is sampled fresh.
                if (_lastXZ.Count > 0)
                {
                    // Keys are collected first and removed after the loop, because changing a
                    // Dictionary while enumerating it throws.
                    List<int> gone = null;
                    foreach (int eid in _lastXZ.Keys)
                        if (!online.Contains(eid)) (gone ?? (gone = new List<int>())).Add(eid);
                    if (gone != null)
                        foreach (int eid in gone) _lastXZ.Remove(eid);
                }
            });
            // Runs on the worker after Run returns, so flushing and raising the batch happen off
            // the main thread.
            MaybeFlush(ts);
        }

        private static void MaybeFlush(long nowMs)
        {
            LocationSampleDto[] snapshot;
            lock (_lock)
            {
                if (_pending.Count == 0) return;
                // With samples pending, a flush happens once 60000 ms have passed since the last
                // flush or once 200 samples are waiting, whichever comes first.
                bool due = nowMs - _lastFlushMs >= FlushIntervalMs || _pending.Count >= FlushMaxPending;
                if (!due) return;
                snapshot = _pending.ToArray();
                _pending.Clear();
                _lastFlushMs = nowMs;
            }
            // Raised outside the lock, so the batch handler never holds up the callback that adds
            // samples.
            AgentMod.RaiseLocationBatch(new LocationBatchEvent { Samples = snapshot });
        }
    }
}
