/*
 * Locks unlocked vehicles, drones, doors, workstations and storage blocks that sit inside their
 * owner's land claim, working in small budgeted slices on each call to Tick. Tick rebuilds a list
 * of square claim areas from persistent player data once 30000 units of now have passed since the
 * last rebuild. It then checks a round-robin batch of vehicle and drone entities, and walks each
 * claim chunk by chunk. Static cursors let that walk resume on the next call where the last one
 * stopped. TryLock re-checks ownership and coverage before locking, and the counters feed
 * StatusLine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CylaLix.Agent
{
    // Periodically stamp claim-protected doors, workstations, containers, and vehicles as locked for their
    // owner. Deliberately dumb (anything unrecognized is skipped).
    public static class ClaimAutoLock
    {
        /// <summary>
        /// Square claim area around one land-claim block; Contains tests only x and z, so any
        /// height inside the square counts.
        /// </summary>
        private sealed class Claim
        {
            public PlatformUserIdentifierAbs Owner;
            /// <summary>
            /// Claim size 41 gives half 20, so a block at x=100 yields W=80 and E=120.
            /// </summary>
            public int W, E, S, N;   // inclusive world bounds
            public bool Contains(Vector3i p)
                => p.x >= W && p.x <= E && p.z >= S && p.z <= N;
        }
        private static readonly List<Claim> Claims = new List<Claim>();
        private static long _refreshAt;
        /// <summary>
        /// Sweep cursors shared by every Tick call, holding the current claim, chunk, tile and
        /// vehicle positions between ticks.
        /// </summary>
        private static int _claimIndex;
        private static int _chunkX, _chunkZ;
        private static int _tileIndex;
        private static int _vehicleIndex;
        private static bool _chunkInitialized;
        private static long _locked;
        private static long _unsupported;
        private static long _errors;

        public static bool Enabled => WorldProtectionConfig.ClaimAutoLockDoors
                                   || WorldProtectionConfig.ClaimAutoLockWorkstations
                                   || WorldProtectionConfig.ClaimAutoLockVehicles;
        /// <summary>
        /// Evaluated once when the type is initialized, not per tick.
        /// </summary>
        public static bool NativeSupported { get; } = HasNativeApi(typeof(World));

        public static string StatusLine()
            => $"autoLockDoors={WorldProtectionConfig.ClaimAutoLockDoors} autoLockWorkstations={WorldProtectionConfig.ClaimAutoLockWorkstations} autoLockVehicles={WorldProtectionConfig.ClaimAutoLockVehicles} autoLockNativeSupported={NativeSupported} autoLockActive={Enabled && NativeSupported} autoLocked={_locked} autoLockUnsupported={_unsupported} autoLockErrors={_errors}";

        internal static bool HasNativeApi(Type worldType)
        {
            // Any reflection failure is reported as unsupported rather than thrown.
            try { return NativeWorldLookup.CanRead(worldType) && worldType.Assembly.GetType("TEFeatureLockable", false) != null; }
            catch { return false; }
        }

        public static void Tick(World world, long now)
        {
            // Resetting _refreshAt makes the claim list rebuild at once when a setting is turned
            // back on.
            if (!Enabled) { Claims.Clear(); _refreshAt = 0; return; }
            try
            {
                if (now >= _refreshAt)
                {
                    // The next refresh is scheduled before the size check, so an invalid size
                    // still waits the full interval.
                    _refreshAt = now + 30000L;
                    Claims.Clear();
                    _claimIndex = 0;
                    _chunkInitialized = false;
                    int size = GamePrefs.GetInt(EnumGamePrefs.LandClaimSize);
                    // An out-of-range size leaves Claims empty, so nothing is locked until the
                    // next refresh.
                    if (size < 1 || size > 1001) return;
                    // Integer division: size 41 gives half 20, and size 40 gives half 19.
                    int half = (size - 1) / 2;

                    var players = GameManager.Instance?.GetPersistentPlayerList();
                    if (players == null) return;
                    foreach (var kv in players.Players)
                    {
                        if (!world.IsLandProtectionValidForPlayer(kv.Value)) continue;
                        foreach (Vector3i b in kv.Value.GetLandProtectionBlocks())
                            Claims.Add(new Claim { Owner = kv.Key,
                                W = b.x - half, E = b.x + half, S = b.z - half, N = b.z + half });
                    }
                }
                if (Claims.Count == 0) return;

                // A single budget of about 2 ms covers both the vehicle pass and the tile pass.
                var budget = Stopwatch.StartNew();
                if (WorldProtectionConfig.ClaimAutoLockVehicles)
                {
                    var entities = world.Entities.list;
                    int examined = 0;
                    // Examines at most 64 entities per tick, and the index wraps because the list
                    // can shrink between ticks.
                    while (examined++ < 64 && entities.Count > 0 && budget.ElapsedMilliseconds < 2L)
                    {
                        if (_vehicleIndex >= entities.Count) _vehicleIndex = 0;
                        Entity e = entities[_vehicleIndex++];
                        if (!(e is EntityVehicle || e is EntityDrone)) continue;
                        var lock_ = e as ILockable;
                        if (lock_ == null) continue;
                        Vector3 position = e.GetPosition();
                        // A null claim makes TryLock accept coverage by any of the owner's own
                        // claims.
                        TryLock(lock_, new Vector3i((int)Math.Floor(position.x),
                            (int)Math.Floor(position.y), (int)Math.Floor(position.z)), null);
                    }
                }
                if (!WorldProtectionConfig.ClaimAutoLockDoors && !WorldProtectionConfig.ClaimAutoLockWorkstations) return;
                int chunks = 0, blocks = 0;
                while (chunks < 16 && blocks < 128 && budget.ElapsedMilliseconds < 2L)
                {
                    // After the last claim, the walk restarts from the first claim on the next
                    // tick.
                    if (_claimIndex >= Claims.Count) { _claimIndex = 0; _chunkInitialized = false; break; }
                    Claim claim = Claims[_claimIndex];
                    if (!_chunkInitialized)
                    {
                        // Shifting right by 4 turns a block coordinate into a 16-block chunk
                        // coordinate and floors negatives, so W=80 gives chunk 5 and W=-1 gives
                        // chunk -1.
                        _chunkX = claim.W >> 4; _chunkZ = claim.S >> 4; _tileIndex = 0; _chunkInitialized = true;
                    }

                    // An unloaded or missing chunk yields null and is passed over, still counting
                    // toward the 16-chunk limit.
                    var entities = V3Compat.CachedChunk(world, _chunkX, _chunkZ)?.GetTileEntities()?.list;
                    if (entities != null)
                    {
                    while (_tileIndex < entities.Count && blocks < 128 && budget.ElapsedMilliseconds < 2L)
                    {
                    TileEntity te = entities[_tileIndex++];
                    blocks++;
                    if (te == null) continue;
                    Vector3i m = te.ToWorldPos();
                    // Chunks at the claim edge hold tiles outside the square, so every tile is
                    // re-checked.
                    if (!claim.Contains(m)) continue;

                    string blockName = te.blockValue.Block?.GetType().Name ?? "";
                    var composite = te as TileEntityComposite;
                    // Classification goes by class names and features, so a block that matches
                    // nothing is skipped.
                    bool door = blockName.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0
                             || HasDoorFeature(composite);
                    bool workstation = blockName.IndexOf("Workstation", StringComparison.OrdinalIgnoreCase) >= 0
                                    || blockName.IndexOf("Forge", StringComparison.OrdinalIgnoreCase) >= 0
                                    || te.GetType().Name.IndexOf("Workstation", StringComparison.OrdinalIgnoreCase) >= 0
                                    || V3Compat.TryGetStorageContainer(te, out _)
                                    || composite?.GetFeature<TEFeatureStorage>() != null;
                    if (!((door && WorldProtectionConfig.ClaimAutoLockDoors)
                        || (workstation && WorldProtectionConfig.ClaimAutoLockWorkstations))) continue;

                    // Composite tile entities are locked through their lockable feature rather
                    // than directly.
                    ILockable item = composite == null ? te as ILockable
                                   : composite.GetFeature<TEFeatureLockable>() as ILockable;
                    if (item == null) { _unsupported++; continue; }

                    TryLock(item, m, claim);
                    }
                    }
                    // If the tile loop stopped early because of the block or time budget, the same
                    // chunk and tile index are kept for the next tick.
                    if (entities != null && _tileIndex < entities.Count) break;
                    chunks++;
                    _tileIndex = 0;
                    // Walks z first and then x across the claim's chunk range, moving to the next
                    // claim once x passes the east edge.
                    if (++_chunkZ > claim.N >> 4)
                    {
                        _chunkZ = claim.S >> 4;
                        _chunkX++;
                    }
                    if (_chunkX > claim.E >> 4)
                    {
                        _claimIndex++;
                        _chunkInitialized = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _errors++;
                // Logs the first three failures and then every 60th, so a repeating fault does not
                // flood the log.
                if (_errors <= 3 || _errors % 60 == 0) Log.Warning("[CylaLix] Claim auto-lock sweep: " + ex.Message);
            }
        }

        private static MethodInfo _doorFeature;
        private static bool _doorFeatureResolved;
        private static bool HasDoorFeature(TileEntityComposite composite)
        {
            if (composite == null) return false;
            // Resolution runs once; if the feature type is absent, _doorFeature stays null and
            // every later call returns false.
            if (!_doorFeatureResolved)
            {
                _doorFeatureResolved = true;
                Type door = typeof(TileEntityComposite).Assembly.GetType("TEFeatureDoor", false);
                // Single throws unless exactly one matching overload exists; the resolved flag is
                // already set by then, so later calls simply return false.
                if (door != null) _doorFeature = typeof(TileEntityComposite).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Single(m => m.Name == "GetFeature" && m.IsGenericMethodDefinition
                              && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 0)
                    .MakeGenericMethod(door);
            }
            return _doorFeature?.Invoke(composite, null) != null;
        }

        private static void TryLock(ILockable item, Vector3i pos, Claim knownClaim)
        {
            // Already-locked items are left alone and are not counted.
            if (item.IsLocked()) return;
            PlatformUserIdentifierAbs owner = item.GetOwner();
            if (owner == null) return;
            PersistentPlayerData player = GameManager.Instance?.GetPersistentPlayerList()?.GetPlayerData(owner);
            if (player == null || !GameManager.Instance.World.IsLandProtectionValidForPlayer(player)) return;
            int half = (GamePrefs.GetInt(EnumGamePrefs.LandClaimSize) - 1) / 2;
            // The long casts keep the subtraction from overflowing at extreme coordinates.
            bool covered = player.GetLandProtectionBlocks().Any(b => Math.Abs((long)pos.x - b.x) <= half
                                                                  && Math.Abs((long)pos.z - b.z) <= half);
            // Tile entities must also belong to the owner of the claim being swept, while vehicles
            // need only lie inside one of their owner's own claims.
            if (!covered || (knownClaim != null && !owner.Equals(knownClaim.Owner))) return;
            item.SetLocked(true);
            // Counts only when the lock actually took effect.
            if (item.IsLocked()) _locked++;
        }
    }
}
