using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CylaLix.Agent {
    /// <summary>
    /// A fresh player's world location is read from save data by PlayerDataFile.ToPlayer.
    /// Patch it so a never-before-seen player spawns at a configured point. Existing players
    /// load their saved location untouched.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDataFile), "ToPlayer")]
    public static class SpawnPatch {
        /// <summary>
        /// Volatile fields only make each read fresh. A reader racing SetSpawn may see new
        /// coordinates mixed with old ones, or _hasSpawn before the coordinates.
        /// </summary>
        private static volatile bool _hasSpawn;
        private static volatile int _x;
        private static volatile int _y;
        private static volatile int _z;
        // pid (platform id without a "Steam_" prefix) → (x, y, z).
        private static readonly Dictionary<string, Vector3i> _pendingByPid =
            new Dictionary<string, Vector3i>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _sync = new object();

        /// <summary>
        /// A spawn is set only when all three coordinates are given; any missing one clears it.
        /// </summary>
        public static void SetSpawn(int? x, int? y, int? z) {
            if (x.HasValue && y.HasValue && z.HasValue) {
                _x = x.Value; _y = y.Value; _z = z.Value; _hasSpawn = true;
                Log.Out($"[CylaLix] SpawnPatch: first-join spawn set to ({_x}, {_y}, {_z})");
            } else {
                _hasSpawn = false;
                Log.Out("[CylaLix] SpawnPatch: first-join spawn cleared");
            }
        }

        /// <summary>Queue one pending teleport for a player.</summary>
        public static void QueuePending(string platformId, int x, int y, int z) {
            if (string.IsNullOrEmpty(platformId)) return;
            var pid = NormalizePid(platformId);
            // A later queue for the same player overwrites the earlier target, so at most one
            // teleport is pending per player.
            lock (_sync) _pendingByPid[pid] = new Vector3i(x, y, z);
            Log.Out($"[CylaLix] SpawnPatch: queued pending teleport for {pid} -> ({x}, {y}, {z})");
        }

        /// <summary>Remove a pending teleport without consuming it.</summary>
        public static void ClearPending(string platformId) {
            if (string.IsNullOrEmpty(platformId)) return;
            var pid = NormalizePid(platformId);
            lock (_sync) _pendingByPid.Remove(pid);
        }

        /// <summary>Apply a server `teleport_pending_sync` inbound push. Set-diff semantics.</summary>
        public static void ApplySync(IEnumerable<(string pid, int x, int y, int z, bool clear)> entries, bool isFullSnapshot) {
            lock (_sync) {
                if (isFullSnapshot) _pendingByPid.Clear();
                if (entries == null) return;
                foreach (var (pid, x, y, z, clear) in entries) {
                    if (string.IsNullOrEmpty(pid)) continue;
                    var key = NormalizePid(pid);
                    if (clear) _pendingByPid.Remove(key); else _pendingByPid[key] = new Vector3i(x, y, z);
                }
            }
        }

        /// <summary>
        /// Stripping the prefix case-insensitively, combined with the case-insensitive dictionary,
        /// makes "Steam_123" and "steam_123" the same key as "123".
        /// </summary>
        private static string NormalizePid(string pid) =>
            (!string.IsNullOrEmpty(pid) && pid.StartsWith("Steam_", System.StringComparison.OrdinalIgnoreCase))
                ? pid.Substring("Steam_".Length)
                : pid;

        /// <summary>Postfix: apply config spawn (if set) and a pending teleport for this player.</summary>
        public static void Postfix(PlayerDataFile __instance, EntityPlayer _player) {
            try {
                if (_player == null || __instance.ecd == null) return;

                // 1) Config first-join spawn. Only for a brand-new save (no per-player
                //    data yet) — never yank a returning player who has one.
                if (_hasSpawn && !__instance.bLoaded) {
                    var pos = new UnityEngine.Vector3(_x, _y, _z);
                    __instance.ecd.pos = pos;
                    _player.InitLocation(pos, __instance.ecd.rot);
                    Log.Out($"[CylaLix] SpawnPatch: injected first-join spawn ({_x}, {_y}, {_z}) for {_player.EntityName}");
                }

                // 2) Pending teleport for this player's platform id.
                bool any;
                // A cheap check under the lock skips the connection lookup on the common path
                // where nothing is queued.
                lock (_sync) any = _pendingByPid.Count > 0;
                if (!any) return;

                string pid = null;
                try {
                    var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                    var ci = cm?.Clients?.ForEntityId(_player.entityId);
                    // The cross-platform id is preferred, with the platform id as fallback; the
                    // queued key must match whichever id resolves here.
                    pid = ci?.CrossplatformId?.ReadablePlatformUserIdentifier
                          ?? ci?.PlatformId?.ReadablePlatformUserIdentifier;
                } catch { }
                if (string.IsNullOrEmpty(pid)) return;

                var key = NormalizePid(pid);
                Vector3i target;
                bool found;
                lock (_sync) {
                    found = _pendingByPid.TryGetValue(key, out target);
                    // The lookup and removal share one lock, so each pending teleport is used by
                    // at most one join.
                    if (found) _pendingByPid.Remove(key);
                }
                if (!found) return;

                var destV = new UnityEngine.Vector3(target.x, target.y, target.z);
                // A pending teleport runs after the first-join spawn and overrides it when both
                // apply.
                __instance.ecd.pos = destV;

                _player.InitLocation(destV, __instance.ecd.rot);
                Log.Out($"[CylaLix] SpawnPatch: consumed pending teleport for {key} -> ({target.x}, {target.y}, {target.z})");
                // Raised with the unnormalized id.
                try { AgentMod.RaisePendingTeleportConsumed(pid); } catch { /* must never throw into join */ }
            } catch (Exception e) {
                Log.Warning("[CylaLix] SpawnPatch.Postfix: " + e.Message);
            }
        }
    }
}
