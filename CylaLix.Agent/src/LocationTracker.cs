/*
 * Samples online players' positions on a timer and ships them in batches. A background thread
 * wakes every RecordingIntervalSeconds. While LocTrackConfig.Enabled is set, Tick runs the world
 * scan on the game main thread through MainThread.Run and queues a sample for each identified
 * player who has moved at least 5m in X/Z since their last recorded sample. Samples build up in
 * _pending under _lock. MaybeFlush then hands them off as one LocationBatchEvent through
 * AgentMod.RaiseLocationBatch, once a minute or as soon as 200 are waiting. LocTrackConfig holds
 * the volatile settings that Set clamps and StatusLine reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>Background thread that records each online player's position on a
    /// timer and batches the samples into a location batch event raised through
    /// AgentMod.RaiseLocationBatch.</summary>
    public static class LocationTracker
    {
        private static Thread _thread;
        /// <summary>
        /// Volatile so that a Stop on another thread is seen at Loop's next while check; Loop
        /// leaves only after its current sleep ends.
        /// </summary>
        private static volatile bool _running;

        // Buffered until the next flush, then handed off as one event.
        private static readonly object _lock = new object();
        private static readonly List<LocationSampleDto> _pending = new List<LocationSampleDto>();

        // Last XZ each player was recorded at - not cleared on flush, so a player
        // standing still across many ticks isn't re-sampled every time.
        private static readonly Dictionary<int, (int X, int Z)> _lastXZ = new Dictionary<int, (int, int)>();
        /// <summary>
        /// Compared against the squared XZ distance: a move from (0,0) to (3,4) gives 9+16=25,
        /// which is not below 25, so it is recorded; a move to (3,3) gives 18 and is skipped.
        /// </summary>
        private const float MovedThresholdSq = 25f; // 5m radius (squared, to avoid a sqrt per player per tick)

        private const long FlushIntervalMs = 60000;
        private const int FlushMaxPending = 200; // also flush early if this many samples pile up
        /// <summary>
        /// Starts at 0, so the first tick that has any samples flushes at once, since now minus 0
        /// is far past 60000.
        /// </summary>
        private static long _lastFlushMs;

        public static void Start()
        {
            // A second Start while the loop is running returns without creating another thread.
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.LocationTracker" };
            _thread.Start();
            Log.Out("[CylaLix] LocationTracker started.");
        }

        public static void Stop()
        {
            _running = false;
            _thread = null;
        }

        private static void Loop()
        {
            while (_running)
            {
                // Read once per pass, so the sleep below uses the value in force when this tick
                // began; Set clamps it to 5..3600, and Math.Max keeps a 5s floor even if the field
                // is written directly, e.g. 15 sleeps 15000ms.
                int interval = LocTrackConfig.RecordingIntervalSeconds;
                // A failing tick, including a MainThread.Run timeout, is logged and the loop keeps
                // going, so one bad pass doesn't stop sampling.
                try
                {
                    if (LocTrackConfig.Enabled) Tick();
                }
                catch (Exception ex) { Log.Warning("[CylaLix] LocationTracker tick: " + ex.Message); }
                Thread.Sleep(Math.Max(5, interval) * 1000);
            }
        }

        private static void Tick()
        {
            // One timestamp for the whole pass, taken before the main-thread dispatch, so every
            // sample shares it and MaybeFlush judges the interval against the same value.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The player scan and _lastXZ are touched only inside this main-thread callback; Run
            // blocks the tracker thread until it finishes, so MaybeFlush afterwards sees this
            // pass's samples.
            MainThread.Run(() =>
            {
                World w = GameManager.Instance?.World;
                if (w == null) return;
                // Holds every non-null player seen this pass, including those skipped for lacking
                // an id, so the pruning below forgets only players who left the world.
                var alive = new HashSet<int>();
                foreach (KeyValuePair<int, EntityPlayer> kv in w.Players.dict)
                {
                    EntityPlayer p = kv.Value;
                    if (p == null) continue;
                    int entityId = p.entityId;
                    alive.Add(entityId);
                    ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(entityId);
                    // Prefers the platform id, then the internal id; a player with neither is
                    // never sampled.
                    string pid = ci?.PlatformId?.ReadablePlatformUserIdentifier
                               ?? ci?.InternalId?.ReadablePlatformUserIdentifier
                               ?? "";
                    if (string.IsNullOrEmpty(pid)) continue;
                    Vector3 pos = p.GetPosition();
                    // The casts truncate toward zero, so -2.7 becomes -2.
                    int x = (int)pos.x, y = (int)pos.y, z = (int)pos.z;
                    // Only record when the player has moved some meters since last
                    // recorded, so a player standing still doesn't log an identical
                    // row every tick. X/Z only, not Y - stairs and ledges change Y a
                    // lot while barely changing where they are on the map.
                    if (_lastXZ.TryGetValue(entityId, out (int, int) prev))
                    {
                        float dx = x - prev.Item1, dz = z - prev.Item2;
                        if (dx * dx + dz * dz < MovedThresholdSq) continue; // hasn't moved enough
                    }
                    // Updated only when a sample is recorded, so the 5m test is always made
                    // against the last recorded spot rather than the last polled one; a player
                    // creeping 1m per tick is recorded about every fifth tick.
                    _lastXZ[entityId] = (x, z);
                    lock (_lock)
                    {
                        _pending.Add(new LocationSampleDto
                        {
                            PlatformId   = pid,
                            Name         = p.EntityName ?? ci?.playerName ?? "",
                            X            = x,
                            Y            = y,
                            Z            = z,
                            TimestampUnixMs = ts,
                        });
                    }
                }
                // Drop last-XZ entries for players who are no longer online, so a
                // fresh login at the same position is recorded again.
                if (_lastXZ.Count > 0)
                {
                    // Keys are gathered first and removed after the loop, because a Dictionary
                    // can't be changed while it is enumerated; the list is allocated only when
                    // someone has gone.
                    List<int> gone = null;
                    foreach (KeyValuePair<int, (int X, int Z)> kv in _lastXZ)
                        if (!alive.Contains(kv.Key)) (gone ?? (gone = new List<int>())).Add(kv.Key);
                    if (gone != null) foreach (int id in gone) _lastXZ.Remove(id);
                }
            });
            // Runs on the tracker thread after the main-thread work returns, so the flush and the
            // event raise never run on the game thread.
            MaybeFlush(ts);
        }

        private static void MaybeFlush(long nowMs)
        {
            LocationSampleDto[] batch;
            lock (_lock)
            {
                if (_pending.Count == 0) return;
                // Example: 150 samples 30s after the last flush keep waiting; at 60s, or as soon
                // as 200 are queued, the whole list goes out.
                if (nowMs - _lastFlushMs < FlushIntervalMs && _pending.Count < FlushMaxPending) return;
                // Copied and cleared under the lock, then raised outside it, so a slow
                // RaiseLocationBatch never holds _lock.
                batch = _pending.ToArray();
                _pending.Clear();
                _lastFlushMs = nowMs;
            }
            AgentMod.RaiseLocationBatch(new LocationBatchEvent { Samples = batch });
        }
    }

    /// LocationTracker's settings and the options of the in-game location command.
    public static class LocTrackConfig
    {
        /// <summary>
        /// Off by default; Loop still wakes on its interval but skips Tick while this is false.
        /// </summary>
        public static volatile bool Enabled = false;                 // default OFF until deliberately enabled
        public static volatile int RecordingIntervalSeconds = 15;    // how often LocationTracker polls online players
        public static volatile int MaximumDataAgeHours = 72;         // 0 = keep forever
        public static volatile int NearDistance = 200;               // metres, default for the in-game command's "near" filter
        public static volatile string ChatCommand = "/loctrack";     // what players type in-game to query
        public static volatile bool ChatCommandEnabled = true;
        public static volatile string ResponseColor = "4DA6FF";      // 6-hex, no '#'
        public static volatile int PermLevel = 0;                    // permission level floor to allow the in-game command, 0 = everyone

        public static void Set(bool enabled, int interval, int maxAge, int near,
                               string chatCmd, bool chatEnabled, string color, int perm)
        {
            Enabled = enabled;
            // Clamps to 5..3600 seconds, so 2 becomes 5 and 7200 becomes 3600.
            int iv = interval < 5 ? 5 : (interval > 3600 ? 3600 : interval);
            RecordingIntervalSeconds = iv;
            // Negative ages become 0, which StatusLine shows as forever.
            int ma = maxAge < 0 ? 0 : maxAge;
            MaximumDataAgeHours = ma;
            int nd = near < 1 ? 1 : near;
            NearDistance = nd;
            // A blank command keeps the current one; otherwise a leading slash is ensured, so
            // "loctrack" is stored as "/loctrack".
            if (!string.IsNullOrWhiteSpace(chatCmd))
            {
                string c = chatCmd.StartsWith("/") ? chatCmd : ("/" + chatCmd);
                ChatCommand = c;
            }
            ChatCommandEnabled = chatEnabled;
            // Leading '#' characters are stripped, so "#4DA6FF" is stored as "4DA6FF"; a blank
            // value keeps the current colour.
            if (!string.IsNullOrWhiteSpace(color)) ResponseColor = color.TrimStart('#');
            int pl = perm < 0 ? 0 : perm;
            PermLevel = pl;
        }

        public static string StatusLine()
        {
            // One line of key=value pairs; a zero max age prints as "forever" rather than "0h".
            return "enabled=" + Enabled + " interval=" + RecordingIntervalSeconds + "s"
                + " maxAge=" + (MaximumDataAgeHours == 0 ? "forever" : MaximumDataAgeHours + "h")
                + " nearDistance=" + NearDistance + "m"
                + " chatCommand=" + ChatCommand + (ChatCommandEnabled ? "" : " (disabled)")
                + " responseColor=" + ResponseColor + " permLevel=" + PermLevel;
        }
    }
}
