/*
 * Holds the blood moon spawner settings from a sync request. Set clamps them and publishes them as
 * volatile static fields under a lock. Read takes a snapshot under the same lock, so the spawner
 * patch never sees half of an update. StatusLine formats that snapshot.
 */
using HarmonyLib;

namespace CylaLix.Agent
{
    using CylaLix.Protocol;

    public static class BloodMoonSpawnerConfig
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// The spawner patch does nothing unless this is set. BloodMoonEvents reads
        /// DespawnAllOnStart directly, without the lock.
        /// </summary>
        public static volatile bool Override;
        public static volatile int  EnemyCountPerPlayer = 2;
        public static volatile bool ScaleToOnlinePlayers = true;
        public static volatile int  AddMaxAlive = 0;
        public static volatile bool DespawnAllOnStart;

        public static void Set(SyncBloodMoonSpawnerRequest r)
        {
            // A null request is replaced with a freshly constructed one rather than rejected.
            if (r == null) r = new SyncBloodMoonSpawnerRequest();
            // Counts are clamped before being stored. Example: a per-player value of −5 becomes 0,
            // and an AddMaxAlive of 500 becomes 200.
            Settings next = new Settings(r.Override, Clamp(r.EnemyCountPerPlayer, 0, 64),
                r.ScaleToOnlinePlayers, Clamp(r.AddMaxAlive, 0, 200), r.DespawnAllOnStart);
            // All five fields change inside one lock, so Read's snapshot is internally consistent.
            lock (Sync)
            {
                Override = next.Override; EnemyCountPerPlayer = next.EnemyCountPerPlayer;
                ScaleToOnlinePlayers = next.ScaleToOnlinePlayers; AddMaxAlive = next.AddMaxAlive;
                DespawnAllOnStart = next.DespawnAllOnStart;
            }
            // The log line uses the local snapshot, after the lock is released.
            Log.Out($"[CylaLix] BloodMoonSpawner cfg: override={next.Override} perPlayer={next.EnemyCountPerPlayer} " +
                    $"scaleOnline={next.ScaleToOnlinePlayers} addMaxAlive={next.AddMaxAlive} despawnStart={next.DespawnAllOnStart}");
        }

        /// <summary>
        /// An immutable copy of all five settings, taken at once.
        /// </summary>
        internal readonly struct Settings
        {
            internal readonly bool Override, ScaleToOnlinePlayers, DespawnAllOnStart;
            internal readonly int EnemyCountPerPlayer, AddMaxAlive;
            internal Settings(bool enabled, int count, bool scale, int bonus, bool despawn)
            { Override = enabled; EnemyCountPerPlayer = count; ScaleToOnlinePlayers = scale; AddMaxAlive = bonus; DespawnAllOnStart = despawn; }
        }
        internal static Settings Read() { lock (Sync) return new Settings(
            Override, EnemyCountPerPlayer, ScaleToOnlinePlayers, AddMaxAlive, DespawnAllOnStart); }

        public static string StatusLine()
        {
            // With override off, the line reports vanilla and hides the other values.
            Settings s = Read(); if (!s.Override) return "spawner: vanilla (override OFF)";
            return $"spawner: override ON, perPlayer={s.EnemyCountPerPlayer}, " +
                   $"scaleOnline={s.ScaleToOnlinePlayers}, addMaxAlive={s.AddMaxAlive}, " +
                   $"despawnStart={s.DespawnAllOnStart}";
        }
        /// <summary>
        /// This assumes lo ≤ hi; it returns lo or hi for any value outside that range.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
