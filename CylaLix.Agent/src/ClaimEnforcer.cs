/*
 * Keeps an array of claim rectangles and, on a background thread that wakes about once a second,
 * queues a pass onto the game's main thread that checks every online player against those claims.
 * The pass records the claim id each player stands in and fires leave and enter events, entry
 * actions and buffs only when that id changes. Kill-mode reconciliation and access pushes then run
 * on every pass. After the player loop it drops state for ids no longer online and removes enemy
 * entities inside claims whose current behavior is hostilefree. Other callers read the same array
 * directly for edit, placement, chunk-reset and status queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Polices cached claims on a background tick, handing game work to the main thread:
    ///   - tracks claim enter/leave per online player and raises claim events;
    ///   - "reversed" claims keep non-admin players inside;
    ///   - access claims push players without standing to the nearest edge and warn;
    ///   - pvp claims switch the player's kill mode while inside;
    ///   - "hostilefree" claims despawn enemy entities.
    /// </summary>
    public static class ClaimEnforcer
    {
        /// <summary>
        /// Guards replacing _claims and the bulk clears in ResetPlayerData; readers only take the
        /// array reference under it and then iterate that snapshot without holding the lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Replaced as a whole, never resized in place, and starts empty, so a reader that copied
        /// the reference always holds a complete, non-null array.
        /// </summary>
        private static ClaimDto[] _claims = Array.Empty<ClaimDto>();
        private static Thread _thread;
        /// <summary>
        /// Volatile so the loop thread sees the write made by Stop on another thread.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Sleep between passes; the time Tick takes is added on top, so passes are at least this
        /// far apart.
        /// </summary>
        private static int _intervalMs = 1000;
        /// <summary>
        /// The server-wide kill mode read in SetClaims; ReconcilePvp sends it back to a player who
        /// leaves a pvp zone. Written on the SetClaims caller's thread and read in the main-thread
        /// pass.
        /// </summary>
        private static volatile int _serverKillingMode;

        /// <summary>
        /// Entity id to the claim id last recorded for that player; a missing key is read as "",
        /// meaning no claim.
        /// </summary>
        private static readonly Dictionary<int, string> _playerInClaim = new Dictionary<int, string>();
        /// <summary>
        /// The ClaimDto a player entered, kept so leave buffs and the claim_leave type come from
        /// the claim as it was, even after SetClaims replaces or drops it.
        /// </summary>
        private static readonly Dictionary<int, ClaimDto> _playerClaimSnapshot = new Dictionary<int, ClaimDto>();
        /// <summary>
        /// Enemy entity id to the unix ms of its last removal attempt; throttles repeats to one per
        /// 2000 ms and is pruned once it grows past 256 entries.
        /// </summary>
        private static readonly Dictionary<int, long> _lastDespawnMs = new Dictionary<int, long>();
        /// <summary>
        /// Entity ids whose client has been sent a pvp kill mode that still has to be restored on
        /// exit.
        /// </summary>
        private static readonly HashSet<int> _pvpActive = new HashSet<int>();
        /// <summary>
        /// The kill mode last sent to each player in _pvpActive, so an unchanged mode is not resent
        /// every pass.
        /// </summary>
        private static readonly Dictionary<int, int> _pvpModes = new Dictionary<int, int>();
        /// <summary>
        /// The pvp claim each active player was last seen in, used for the exit message after the
        /// claim is no longer found.
        /// </summary>
        private static readonly Dictionary<int, ClaimDto> _pvpSnapshots = new Dictionary<int, ClaimDto>();
        /// <summary>
        /// Unix ms until which a player cannot be moved by another portal.
        /// </summary>
        private static readonly Dictionary<int, long> _portalCooldownUntilMs =
            new Dictionary<int, long>();
        /// <summary>
        /// Last warning whisper time per player, shared by reversed containment and access pushes;
        /// each whispers at most once per 4000 ms.
        /// </summary>
        private static readonly Dictionary<int, long> _lastWarnMs = new Dictionary<int, long>();
        /// <summary>
        /// Set only in SetClaims: true when any cached claim has type "protected"
        /// (case-insensitive), which lets BlocksWorldEdit return without copying the array.
        /// </summary>
        public static bool HasWorldProtection { get; private set; }

        /// <summary>
        /// A null argument is cached as an empty array. The kill mode is read outside the lock,
        /// after the new claims are already visible to readers.
        /// </summary>
        public static void SetClaims(ClaimDto[] claims)
        {
            lock (_lock)
            {
                _claims = claims ?? Array.Empty<ClaimDto>();
                HasWorldProtection = _claims.Any(c => string.Equals(c.Type, "protected", StringComparison.OrdinalIgnoreCase));
            }
            try
            {
                // Any failure reading the preference leaves the cached server mode at 0.
                _serverKillingMode = WorldStatsHelper.PrefInt("PlayerKillingMode");
            }
            catch
            {
                _serverKillingMode = 0;
            }
            Log.Out($"[CylaLix] ClaimEnforcer: {_claims.Length} claim(s) cached (server PlayerKillingMode={_serverKillingMode}).");
            // Protected storage is closed only when a protected claim exists and the
            // world-protection side reports ready.
            if (HasWorldProtection && ClaimWorldProtection.Ready) ClaimWorldProtection.CloseProtectedStorage();
        }

        /// <summary>
        /// Drops claims whose type is exactly "landclaim" or "questreservation" (case-sensitive),
        /// empties every kept claim's denied-id list, and forgets all per-player tracking. The next
        /// pass therefore treats each player as if newly seen: enter events fire again for players
        /// already inside a claim.
        /// </summary>
        internal static void ResetPlayerData()
        {
            lock (_lock)
            {
                _claims = _claims.Where(c => c.Type != "landclaim" && c.Type != "questreservation").ToArray();
                // Mutates the kept ClaimDto objects themselves, so snapshots other threads already
                // copied see the emptied lists too.
                foreach (var claim in _claims) claim.AccessDeniedPlatformIds = Array.Empty<string>();
                _playerInClaim.Clear(); _playerClaimSnapshot.Clear(); _lastDespawnMs.Clear(); _lastWarnMs.Clear();
                _pvpActive.Clear(); _pvpModes.Clear(); _pvpSnapshots.Clear(); _portalCooldownUntilMs.Clear();
            }
        }

        public static void Start()
        {
            // A second Start while the flag is set does not create another thread.
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.ClaimEnforcer" };
            _thread.Start();
            Log.Out("[CylaLix] ClaimEnforcer started.");
        }

        public static void Stop()
        {
            // Only clears the flag; the loop thread is not joined and exits after its current
            // sleep and pass.
            _running = false;
            _thread = null;
        }

        // Total entities despawned by ClaimEnforcer since process start (for panel status).
        private static long _despawnedTotal;
        /// <summary>
        /// Written on the main thread and read by StatusLine on its caller's thread, hence
        /// Interlocked access on both sides.
        /// </summary>
        private static long _lastDespawnUnixMs;

        /// <summary>
        /// Builds one space-separated key=value line. The hostilefree count matches Type
        /// case-insensitively and ignores schedules, while the protected counts use an exact,
        /// case-sensitive Type match.
        /// </summary>
        public static string StatusLine()
        {
            ClaimDto[] snapshot;
            lock (_lock) { snapshot = _claims; }
            int hostileFree = 0;
            for (int i = 0; i < snapshot.Length; i++)
                if (string.Equals(snapshot[i].Type, "hostilefree", StringComparison.OrdinalIgnoreCase)) hostileFree++;
            long last = Interlocked.Read(ref _lastDespawnUnixMs);
            return $"running={_running} cached={snapshot.Length} hostilefree={hostileFree} " +
                   $"prismaCompat={PrismaCompat.Enabled} refugeZonesAlwaysOn=true " +
                   $"despawned={Interlocked.Read(ref _despawnedTotal)} " +
                   $"lastDespawnUnixMs={last} " +
                   $"protected={snapshot.Count(c => c.Type == "protected")} lootHeld={snapshot.Count(c => c.Type == "protected" && c.ProtectLoot)} " +
                   ClaimWorldProtection.StatusLine() +
                   " " + ClaimAutoLock.StatusLine();
        }


        /// <summary>True if an edit/destroy of the block at this world position with the
        /// given permission would be denied by a protected claim.</summary>
        public static bool BlocksWorldEdit(int x, int z, int? permission, bool loot = false)
        {
            // Nothing blocks when no protected claim is cached or a trusted edit is in progress.
            if (!HasWorldProtection || ClaimWorldProtection.TrustedEdit) return false;
            ClaimDto[] snapshot; lock (_lock) { snapshot = _claims; }
            return ClaimProtectionPolicy.Blocks(snapshot, x, z, permission, loot);
        }

        /// <summary>
        /// True only when the named claim is protected, holds loot, has access level 0, and fully
        /// contains the square land-claim footprint centred on x,z. Example: LandClaimSize 41 gives
        /// radius 20, so the claim must span x-20..x+20 and z-20..z+20; an even size of 40 gives
        /// radius 19.
        /// </summary>
        public static bool HasProtectedClaim(string claimId, int x, int z)
        {
            if (string.IsNullOrWhiteSpace(claimId) || !ClaimWorldProtection.Ready) return false;
            ClaimDto[] snapshot;
            lock (_lock) { snapshot = _claims; }
            int raw = GamePrefs.GetInt(EnumGamePrefs.LandClaimSize);
            // Sizes outside 1..1001 are treated as unusable and report no protection.
            if (raw < 1 || raw > 1001) return false;
            int radius = (raw - 1) / 2;
            return snapshot.Any(c => c.ClaimId == claimId && c.Type == "protected" && c.ProtectLoot &&
                c.AccessLevel == 0 && c.WBound <= x - radius && c.EBound >= x + radius &&
                c.SBound <= z - radius && c.NBound >= z + radius);
        }

        /// <summary>Veto block placement inside an "antiblock" claim, and land claim placement inside an "lcbfree" claim.</summary>
        public static bool TryGetPlacementRestriction(int x, int z, bool isLandClaim, out string restriction)
        {
            // The first claim in array order that contains the point and matches wins; bounds are
            // inclusive on all four edges. lcbfree applies only when a land claim is being placed,
            // antiblock applies to any placement.
            restriction = "";
            ClaimDto[] snapshot;
            lock (_lock) { snapshot = _claims; }
            for (int i = 0; i < snapshot.Length; i++)
            {
                var c = snapshot[i]; if (x < c.WBound || x > c.EBound || z < c.SBound || z > c.NBound) continue;
                // Behavior is resolved in local time because claim schedules are evaluated against
                // local time.
                string behavior = EffectiveBehavior(c, DateTime.Now);
                if (string.Equals(behavior, "antiblock", StringComparison.OrdinalIgnoreCase)) { restriction = "antiblock"; return true; }
                if (isLandClaim && string.Equals(behavior, "lcbfree", StringComparison.OrdinalIgnoreCase)) { restriction = "lcbfree"; return true; }
            }
            return false;
        }


        /// <summary>True if the position lies in a claim whose current behavior is "problock".</summary>
        public static bool IsPveProtectedAt(UnityEngine.Vector3 pos)
        {
            // Uses the policy's Contains and the schedule-aware behavior, so a problock claim
            // outside its schedule does not protect.
            ClaimDto[] snapshot; lock (_lock) { snapshot = _claims; }
            var now = DateTime.Now;
            for (int i = 0; i < snapshot.Length; i++)
            {
                var c = snapshot[i];
                if (ClaimProtectionPolicy.Contains(c, pos.x, pos.z) &&
                    string.Equals(EffectiveBehavior(c, now), "problock", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reset and protected claims that a chunk reset request would touch.
        /// </summary>
        public static ChunkResetGuardConflict[] ResetGuardConflicts(ChunkResetRequest request, ChunkResetPlanResponse plan)
        {
            // Picks reset and protected claims, skipping the one named by
            // RetirementProtectionClaimId. For an entire-map plan or scope every such claim
            // conflicts. For saved_regions with areas, a claim conflicts when any non-null area
            // intersects it. Otherwise the plan rectangle is tested with Overlaps. A null ClaimId
            // is reported as "".
            ClaimDto[] snapshot; lock (_lock) { snapshot = _claims; }
            // savedAreas is true only with a non-empty Areas array, which is what lets the
            // Areas.Any call below run without a null check.
            bool savedAreas = string.Equals(request.Scope, "saved_regions", StringComparison.OrdinalIgnoreCase) && request.Areas != null && request.Areas.Length > 0;
            return snapshot.Where(c => (string.Equals(c.Type, "reset", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(c.Type, "protected", StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(request.RetirementProtectionClaimId) ||
                     !string.Equals(c.ClaimId, request.RetirementProtectionClaimId, StringComparison.OrdinalIgnoreCase)) &&
                    (plan.EntireMap || string.Equals(request.Scope, "entire_map", StringComparison.OrdinalIgnoreCase) || savedAreas
                        ? (plan.EntireMap || string.Equals(request.Scope, "entire_map", StringComparison.OrdinalIgnoreCase) || request.Areas.Any(a =>
                            a != null && ChunkResetGeometry.Create(a.X1, a.Z1, a.X2, a.Z2).Intersects(c.WBound, c.SBound, c.EBound, c.NBound)))
                        : Overlaps(plan.X1, plan.Z1, plan.X2, plan.Z2, c)))
                .Select(c => new ChunkResetGuardConflict { ClaimId = c.ClaimId ?? "", X1 = c.WBound, Z1 = c.SBound, X2 = c.EBound, Z2 = c.NBound })
                .ToArray();
        }
        /// <summary>
        /// Inclusive rectangle test, so touching edges count: a plan spanning x 0..10 and a claim
        /// with WBound 10 overlap because 10 &gt;= 10.
        /// </summary>
        internal static bool Overlaps(int ax1,int az1,int ax2,int az2,ClaimDto c)=>ax1<=c.EBound&&ax2>=c.WBound&&az1<=c.NBound&&az2>=c.SBound;

        /// <summary>
        /// Thin wrapper passing the claim's start minute, end minute and day mask to ClaimSchedule
        /// with a local time.
        /// </summary>
        internal static bool IsScheduleActive(ClaimDto claim, DateTime localNow)
        {
            return ClaimSchedule.IsActive(claim.ScheduleStartMinute, claim.ScheduleEndMinute,
                claim.ScheduleDaysMask, localNow);
        }

        /// <summary>
        /// A null or empty result means the claim is currently inactive, which ClaimAt treats as
        /// standing in no claim.
        /// </summary>
        private static string EffectiveBehavior(ClaimDto claim, DateTime localNow)
        {
            return ClaimProtectionPolicy.Behavior(claim, localNow);
        }

        // ---- enforcement tick ----

        private static void Loop()
        {
            // An exception escaping Tick is logged by its message only and the loop keeps running;
            // the sleep follows every pass, failed or not.
            while (_running)
            {
                try { Tick(); }
                catch (Exception e) { Log.Warning("[CylaLix] ClaimEnforcer tick: " + e.Message); }
                Thread.Sleep(_intervalMs);
            }
        }

        /// <summary>
        /// Copies the array reference on the background thread; the queued closure works on that
        /// copy even if SetClaims swaps in a new one before it runs.
        /// </summary>
        private static void Tick()
        {
            ClaimDto[] claims;
            lock (_lock) { claims = _claims; }
            // A pass is still queued while players are tracked or pvp modes are applied with no
            // claims left, so leave events fire and kill modes get restored.
            if (claims.Length == 0 && _playerInClaim.Count == 0 && _pvpActive.Count == 0 && !ClaimAutoLock.Enabled) return;

            MainThread.Run(() =>
            {
                // Nothing to enforce until a world exists.
                var world = GameManager.Instance?.World;
                if (world == null) return;
                // Unix ms in UTC, used for throttles, cooldowns and event timestamps; schedule
                // checks use local DateTime.Now instead.
                var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (ClaimAutoLock.Enabled && ClaimAutoLock.NativeSupported) ClaimAutoLock.Tick(world, now);

                foreach (var kv in world.Players.dict)
                {
                    var p = kv.Value;
                    if (p == null) continue;
                    var pos = p.GetPosition();
                    // With overlapping claims the first active one in array order is the one
                    // recorded for the player.
                    var claim = ClaimAt(pos.x, pos.z, claims, DateTime.Now);
                    ClientInfo ci = null;
                    // Looks up the client once and caches it in ci for the later steps; the id
                    // prefers the platform id, then the internal id, else "".
                    string PidOrEmpty() { if (ci == null) ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(p.entityId); if (ci == null) return ""; return ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? ""; }
                    if (!_playerInClaim.TryGetValue(p.entityId, out var prevId)) prevId = "";
                    var nowId = claim?.ClaimId ?? "";

                    // Prefers the ClaimDto captured on entry; falls back to looking the recorded
                    // id up in the current array.
                    ClaimDto previous = _playerClaimSnapshot.TryGetValue(p.entityId, out var prior)
                        ? prior
                        : ClaimById(prevId, claims);
                    // 'reversed' — a one-way containment claim (e.g. a dungeon): get in freely,
                    // but trying to come back out is bounced back inside. Checked before
                    // the normal transition handling so the bounce-back doesn't raise a
                    // spurious claim_enter/claim_leave.
                    if (!string.IsNullOrEmpty(prevId) && nowId != prevId)
                    {
                        // Looked up in the current array, not the snapshot, so a reversed claim
                        // that SetClaims removed no longer contains anyone.
                        var prevClaim = ClaimById(prevId, claims);
                        if (prevClaim != null && string.Equals(prevClaim.Type, "reversed", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ci == null)
                                ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(p.entityId);
                            int exitPerm;
                            // A failed permission lookup is treated as level 1000, so the player
                            // stays contained.
                            try { exitPerm = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci); }
                            catch { exitPerm = 1000; }
                            if (exitPerm > 0) // level 0 (admins) is not contained
                            {
                                // Sends the player back to the rectangle's centre, with integer
                                // division: WBound 100 and EBound 141 give x 120.
                                int tpX = (prevClaim.WBound + prevClaim.EBound) / 2;
                                int tpZ = (prevClaim.SBound + prevClaim.NBound) / 2;
                                int tpY = prevClaim.ReversedTpHeight;
                                try { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync($"teleportplayer {p.entityId} {tpX} {tpY} {tpZ}", null); } catch { }
                                // Keeps the reversed claim recorded, so the next pass again sees a
                                // leave attempt instead of a completed exit.
                                _playerInClaim[p.entityId] = prevId;
                                long lastWarn;
                                // The warning needs a resolved client and is throttled to once per
                                // 4000 ms per player.
                                if (ci != null && (!_lastWarnMs.TryGetValue(p.entityId, out lastWarn) || now - lastWarn > 4000))
                                {
                                    _lastWarnMs[p.entityId] = now;
                                    var msg = string.IsNullOrEmpty(prevClaim.ReversedMessage)
                                        ? "You are not allowed to leave this area!" : prevClaim.ReversedMessage;
                                    try { ChatNative.Whisper(ci, "Claim", msg); } catch { }
                                }
                                // Also skips pvp reconciliation and access checks for this player
                                // on this pass.
                                continue; // skip updating _playerInClaim to "" — we're pinned inside
                            }
                        }
                    }

                    // Events, actions and buffs run only when the recorded claim id changes, not
                    // on every pass spent inside.
                    if (prevId != nowId)
                    {
                        // The new id is recorded before the events and actions below run.
                        _playerInClaim[p.entityId] = nowId;
                        var platformId = PidOrEmpty();
                        // Falls back to the client's player name, then to "", when the entity has
                        // no name.
                        var name = p.EntityName ?? ci?.playerName ?? "";
                        if (!string.IsNullOrEmpty(prevId))
                        {
                            var prevZone = previous;
                            // Leave buffs come from the snapshot taken on entry, so they still run
                            // after the claim left the cache.
                            if (prevZone != null) ApplyLeaveBuffs(p, prevZone);
                            AgentMod.RaiseClaimEventFromEnforcer("claim_leave", new ClaimTransitionEvent
                            {
                                TimestampUnixMs = now, EntityId = p.entityId, PlatformId = platformId, Name = name,
                                ClaimId = prevId, ClaimType = prevZone?.Type ?? "", X = (int)pos.x, Y = (int)pos.y, Z = (int)pos.z
                            });
                        }
                        if (claim != null)
                        {
                            AgentMod.RaiseClaimEventFromEnforcer("claim_enter", new ClaimTransitionEvent
                            {
                                TimestampUnixMs = now, EntityId = p.entityId, PlatformId = platformId, Name = name,
                                ClaimId = claim.ClaimId, ClaimType = claim.Type, X = (int)pos.x, Y = (int)pos.y, Z = (int)pos.z
                            });
                            // Runs after the claim_enter event, with the same platform id and
                            // name.
                            ApplyEnterAction(p.entityId, platformId, name, claim);
                        }

                        // The snapshot always follows the recorded id: removed when the player is
                        // in no claim, replaced on entry.
                        if (claim == null)
                            _playerClaimSnapshot.Remove(p.entityId);
                        else
                            _playerClaimSnapshot[p.entityId] = claim;
                    }

                    // Checked on every pass, not only on transitions, so a pvp schedule that
                    // starts or ends while the player stands still still switches the mode.
                    var pvp = ClaimProtectionPolicy.PvpClaim(claims, pos.x, pos.z, DateTime.Now);
                    ReconcilePvp(p, pvp);


                    // A point may lie in several access claims. A claim that allows the player
                    // (EnforceAccess false) moves on to the next; the first one that pushes the
                    // player ends the loop. Without a resolved client no claim is enforced.
                    foreach (var claimAccess in ClaimProtectionPolicy.AccessClaims(claims, pos.x, pos.z, DateTime.Now))
                    {
                        if (ci == null)
                            ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(p.entityId);
                        if (ci == null) continue;
                        if (!EnforceAccess(p, ci, claimAccess, pos, now)) continue;
                        break;
                    }
                }

                // Cleanup runs only while some per-player state exists; the online set is the keys
                // of the world's player dictionary.
                if (_playerInClaim.Count > 0 || _pvpActive.Count > 0)
                {
                    var onlineIds = new HashSet<int>();
                    foreach (var kv in world.Players.dict) onlineIds.Add(kv.Key);
                    var removedPlayers = new List<int>();
                    // Ids are collected first and removed afterwards, because a Dictionary cannot
                    // be changed while it is enumerated.
                    foreach (var kv in _playerInClaim) if (!onlineIds.Contains(kv.Key)) removedPlayers.Add(kv.Key);
                    foreach (var id in removedPlayers)
                    {
                        _playerInClaim.Remove(id);
                        _playerClaimSnapshot.Remove(id);
                        _lastWarnMs.Remove(id);
                        _portalCooldownUntilMs.Remove(id);
                    }
                    var removedPvp = new List<int>();
                    foreach (var id in _pvpActive) if (!onlineIds.Contains(id)) removedPvp.Add(id);
                    foreach (var id in removedPvp)
                    {
                        _pvpActive.Remove(id);
                        _pvpModes.Remove(id);
                        _pvpSnapshots.Remove(id);
                    }
                }

                // Resolve all 'hostilefree' claims once, then sweep the whole entity list.
                List<ClaimDto> free = null;
                // Uses the behavior at this moment, so a scheduled hostilefree claim despawns only
                // while its schedule is active.
                for (int i = 0; i < claims.Length; i++)
                    if (string.Equals(EffectiveBehavior(claims[i], DateTime.Now), "hostilefree", StringComparison.OrdinalIgnoreCase)) (free ?? (free = new List<ClaimDto>())).Add(claims[i]);
                // Ends the whole queued closure, which also skips the despawn-map pruning below.
                if (free == null) return;
                var entities = world.Entities.list;
                long claimNow = now;
                for (int i = 0; i < entities.Count; i++)
                {
                    // Only living entities count, and players are excluded before the enemy check.
                    var ea = entities[i] as EntityAlive;
                    if (ea == null || ea is EntityPlayer) continue;
                    EntityClass ec;
                    // An entity class that cannot be read, for example an index not in the list,
                    // skips the entity.
                    try { ec = EntityClass.list[ea.entityClass]; } catch { continue; }
                    if (ec == null || !ec.bIsEnemyEntity) continue;
                    var pos = ea.GetPosition();
                    bool inFree = false;
                    for (int k = 0; k < free.Count; k++) if (ClaimProtectionPolicy.Contains(free[k], pos.x, pos.z)) { inFree = true; break; }
                    if (!inFree) continue;
                    long last;
                    // At most one removal attempt per entity id per 2000 ms; the time is stored
                    // before the attempt, so a failing removal is throttled the same way.
                    if (!_lastDespawnMs.TryGetValue(ea.entityId, out last) || claimNow - last >= 2000)
                    {
                        _lastDespawnMs[ea.entityId] = claimNow;
                        try
                        {
                            world.RemoveEntity(ea.entityId, EnumRemoveEntityReason.Unloaded);
                            // Counters updated with Interlocked because StatusLine reads them from
                            // another thread.
                            Interlocked.Increment(ref _despawnedTotal);
                            Interlocked.Exchange(ref _lastDespawnUnixMs, claimNow);
                        }
                        catch (Exception e) { Log.Warning($"[CylaLix] ClaimEnforcer despawn {ea.entityId}: {e.Message}"); }
                    }
                }
                // Prune stale cooldown entries
                if (_lastDespawnMs.Count > 256)
                {
                    // Only runs once the map exceeds 256 entries, and then drops entries older
                    // than 30000 ms.
                    var stale = new List<int>();
                    foreach (var kv in _lastDespawnMs) if (claimNow - kv.Value > 30000) stale.Add(kv.Key);
                    foreach (var id in stale) _lastDespawnMs.Remove(id);
                }
            });
        }
        /// <summary>
        /// Returns the first claim in array order that contains the point and has a non-empty
        /// behavior now, or null.
        /// </summary>
        private static ClaimDto ClaimAt(double x, double z, ClaimDto[] claims, DateTime localNow)
        {
            for (int i = 0; i < claims.Length; i++)
            {
                var c = claims[i];
                if (ClaimProtectionPolicy.Contains(c, x, z) && !string.IsNullOrEmpty(EffectiveBehavior(c, localNow))) return c;
            }
            return null;
        }

        /// <summary>
        /// Switches on the current behavior with exact, case-sensitive labels; any other non-empty
        /// behavior only applies buffs. One try covers everything, so an exception in an action
        /// also skips the buffs and is logged with the claim type.
        /// </summary>
        private static void ApplyEnterAction(int eid, string pid, string name, ClaimDto claim)
        {
            try
            {
                var action = EffectiveBehavior(claim, DateTime.Now);
                switch (action)
                {
                    case "notify":
                    {
                        // Without a connected client the notify step whispers nothing, but buffs
                        // still apply.
                        var ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(eid);
                        if (ci != null)
                        {
                            // An empty NotifyMessage falls back to a default text that embeds the
                            // claim id; a custom one goes through token substitution.
                            var msg = string.IsNullOrEmpty(claim.NotifyMessage)
                                ? "You've stepped into [4fc3f7]" + claim.ClaimId + "[-]."
                                : SubstituteZoneTokens(claim.NotifyMessage, pid, name, eid, claim.ClaimId);
                            ChatNative.Whisper(ci, "Claim", msg);
                        }
                        break;
                    }
                    case "command":
                    {
                        var template = claim.CommandTemplate;
                        // A command behavior without a template only applies buffs.
                        if (string.IsNullOrEmpty(template)) break;
                        // Double quotes, semicolons and control characters are stripped from the
                        // character name before it goes into the console line; the platform id and
                        // claim id are inserted as they are.
                        var safeName = new string((name ?? "").Where(ch => ch != '"' && ch != ';' && !char.IsControl(ch)).ToArray());
                        var cmd = template
                            .Replace("{player}", pid ?? "")
                            .Replace("{name}", safeName)
                            .Replace("{eid}", eid.ToString())
                            .Replace("{claim}", claim.ClaimId ?? "");
                        // Run as the server console.
                        SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(cmd, null);
                        break;
                    }
                    case "portal":
                        // Portal teleports are gated by their own cooldown inside ApplyPortal.
                        ApplyPortal(eid, claim);
                        break;
                }
                // Enter buffs apply for every non-empty behavior, after the behavior's own action.
                if (!string.IsNullOrEmpty(action)) ApplyEnterBuffs(eid, claim);
            }
            catch (Exception e) { Log.Warning($"[CylaLix] ClaimEnforcer.ApplyEnterAction({claim.Type}): {e.Message}"); }
        }

        /// <summary>
        /// The target is matched by claim id case-insensitively after trimming; a blank target id
        /// matches nothing and only yields the unpaired whisper.
        /// </summary>
        private static void ApplyPortal(int entityId, ClaimDto source)
        {
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // While the cooldown runs, entering another portal claim does nothing, so landing in a
            // target claim that is itself a portal does not send the player straight on.
            if (_portalCooldownUntilMs.TryGetValue(entityId, out var until) && until > now) return;
            ClaimDto[] snapshot; lock (_lock) { snapshot = _claims; }
            var targetId = (source.PortalTargetClaimId ?? "").Trim();
            var target = snapshot.FirstOrDefault(c => targetId.Length > 0 && string.Equals(c.ClaimId, targetId, StringComparison.OrdinalIgnoreCase));
            var ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(entityId);
            if (target == null)
            {
                if (ci != null) ChatNative.Whisper(ci, "Portal", "This portal is not paired yet. Ask an administrator to choose its destination.");
                return;
            }
            // The destination is the centre of the target rectangle, with integer division.
            int x = (target.WBound + target.EBound) / 2, z = (target.SBound + target.NBound) / 2;
            // Any height outside -1..1000 is replaced by -1.
            int y = source.PortalTargetY < -1 || source.PortalTargetY > 1000 ? -1 : source.PortalTargetY;
            // Cooldown clamped to 3..60 seconds: 0 becomes 3, 120 becomes 60.
            int cooldown = Math.Max(3, Math.Min(60, source.PortalCooldownSeconds));
            // The cooldown is recorded before the teleport, so it also runs when the console
            // command throws.
            _portalCooldownUntilMs[entityId] = now + cooldown * 1000L;
            try
            {
                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync($"teleportplayer {entityId} {x} {y} {z}", null);
                if (ci != null) ChatNative.Whisper(ci, "Portal", "Destination: " + target.ClaimId);
            }
            catch (Exception e) { Log.Warning("[CylaLix] portal '" + source.ClaimId + "' teleport: " + e.Message); }
        }

        /// <summary>Applies a claim zone's entry buffs through the game's buff system when
        /// the player enters. Unknown buff names are skipped; failures are logged per buff.</summary>
        private static void ApplyEnterBuffs(int entityId, ClaimDto claim)
        {
            var buffNames = claim.EnterBuffs ?? Array.Empty<string>();
            if (buffNames.Length == 0) return;
            // A player who has already left the world gets no buffs.
            var world = GameManager.Instance?.World; if (world == null) return; var dict = world.Players?.dict;
            EntityPlayer player; if (dict == null || !dict.TryGetValue(entityId, out player) || player == null) return;
            foreach (var buffNameRaw in buffNames)
            {
                var buffName = (buffNameRaw ?? "").Trim();
                // Blank names and names the buff manager does not know are skipped without a log
                // entry.
                if (buffName.Length == 0 || BuffManager.GetBuff(buffName) == null) continue;
                try
                {
                    var status = player.Buffs.AddBuff(buffName, player.entityId, true, false, -1f);
                    // The add result is judged by its text: any status whose name contains
                    // "Failed" is logged as a warning.
                    if (status.ToString().IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0)
                        Log.Warning($"[CylaLix] claim '{claim.ClaimId}' could not apply buff '{buffName}': {status}");
                }
                catch (Exception e) { Log.Warning($"[CylaLix] claim '{claim.ClaimId}' apply buff '{buffName}': {e.Message}"); }
            }
        }

        /// <summary>Removes a claim zone's leave buffs through the player's EntityBuffs.RemoveBuff,
        /// found by reflection and called with default values for any further parameters.</summary>
        private static void ApplyLeaveBuffs(EntityPlayer player, ClaimDto claim)
        {
            var names = claim.LeaveBuffs ?? Array.Empty<string>();
            var buffs = player != null ? player.Buffs : null;
            if (names.Length == 0 || buffs == null) return;
            try
            {
                // Takes the first public RemoveBuff overload whose first parameter is a string.
                var remove = buffs.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(method => method.Name == "RemoveBuff" && method.GetParameters().Length >= 1 &&
                                              method.GetParameters()[0].ParameterType == typeof(string));
                if (remove == null)
                {
                    Log.Warning("[CylaLix] claim leave buffs unavailable: RemoveBuff not found");
                    return;
                }
                var parameters = remove.GetParameters();
                foreach (var raw in names)
                {
                    var name = (raw ?? "").Trim(); if (name.Length == 0) continue;
                    var args = new object[parameters.Length];
                    args[0] = name;
                    // Every parameter after the name gets its declared default, else a zero value
                    // type or null. Example: RemoveBuff(string, bool = true) is called with [name,
                    // true].
                    for (int i = 1; i < parameters.Length; i++)
                        args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                            : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
                    // Each buff is removed separately, so one failure does not stop the rest.
                    try { remove.Invoke(player.Buffs, args); }
                    catch (Exception e) { Log.Warning($"[CylaLix] claim '{claim.ClaimId}' remove buff '{name}': {e.Message}"); }
                }
            }
            catch (Exception e) { Log.Warning($"[CylaLix] claim '{claim.ClaimId}' leave buffs: {e.Message}"); }
        }

        /// <summary>Shared by the zone notify path and the PvP enter/exit
        /// whispers: {player}/{name} = platform id / character name, {eid} = entity id,
        /// {claim} = the claim's own id.</summary>
        private static string SubstituteZoneTokens(string template, string pid, string name, int eid, string claimId)
            => template.Replace("{player}", pid ?? "").Replace("{name}", name ?? "")
                .Replace("{eid}", eid.ToString()).Replace("{claim}", claimId ?? "");

        /// <summary>
        /// Exact ordinal, case-sensitive id match; the first match in array order wins.
        /// </summary>
        private static ClaimDto ClaimById(string id, ClaimDto[] claims)
        {
            for (int i = 0; i < claims.Length; i++) if (claims[i].ClaimId == id) return claims[i];
            return null;
        }

        /// <summary>Teleport the player out of a claim they have no right to be in: +/-3 blocks
        /// from the nearest edge, then a throttled in-world whisper. Returns false if the
        /// player has standing inside the zone.</summary>
        private static bool EnforceAccess(EntityPlayer p, ClientInfo ci, ClaimDto claim,
                                          UnityEngine.Vector3 pos, long nowMs)
        {
            int perm;
            // A failed permission lookup is treated as level 1000.
            try { perm = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci); }
            catch { perm = 1000; }

            // Collects the platform, cross-platform and internal ids, dropping blanks and
            // case-insensitive duplicates.
            var identities = new[]
            {
                ci.PlatformId?.ReadablePlatformUserIdentifier,
                ci.CrossplatformId?.ReadablePlatformUserIdentifier,
                ci.InternalId?.ReadablePlatformUserIdentifier
            }.Where(x => !string.IsNullOrWhiteSpace(x)).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Level, party and ally checks are passed as callbacks; an unreadable level counts as
            // 1.
            var decision = ClaimAccessPolicy.Decide(claim, new ClaimAccessSubject(
                identities, perm, () => { int lvl = 1; try { lvl = p.Progression.Level; } catch { } return lvl; },
                owner => IsCurrentPartyMember(owner, p),
                (owner, id) => IsCurrentAlly(owner, id)));
            // False tells the caller this claim allows the player, so the next access claim is
            // checked.
            if (decision.Allowed) return false;
            // push to the nearer axis
            int posX = (int)pos.x, posZ = (int)pos.z;
            // Distance from the player to each edge. Ties resolve in west, east, south, north
            // order.
            int dWN = posX - claim.WBound, dEN = claim.EBound - posX;
            int dSN = posZ - claim.SBound, dNN = claim.NBound - posZ;
            int targetX = posX, targetZ = posZ;
            // Example: a claim spanning 0..100 on both axes with the player at (90, 40) gives
            // distances 90, 10, 40, 60, so the nearest is east and the target becomes x 103 with z
            // unchanged.
            int m = Math.Min(Math.Min(dWN, dEN), Math.Min(dSN, dNN));
            if (m == dWN) targetX = claim.WBound - 3;
            else if (m == dEN) targetX = claim.EBound + 3;
            else if (m == dSN) targetZ = claim.SBound - 3;
            else targetZ = claim.NBound + 3;
            // Height -1 is passed to the console teleport; a failed command is ignored and the
            // method still reports a push.
            try { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync($"teleportplayer {p.entityId} {targetX} -1 {targetZ}", null); }
            catch { }
            long lw;
            // Uses the same 4000 ms per-player throttle as the reversed-claim warning.
            if (!_lastWarnMs.TryGetValue(p.entityId, out lw) || nowMs - lw > 4000)
            {
                _lastWarnMs[p.entityId] = nowMs;
                var msg = string.IsNullOrEmpty(claim.EnterMessage)
                    ? "This land is spoken for — '" + claim.ClaimId + "' is off-limits to you."
                    : claim.EnterMessage;
                try { ChatNative.Whisper(ci, "Claim", msg); } catch { }
            }
            return true;
        }


        /// <summary>
        /// Keep a player's kill permission synchronized with the pvp claim they're standing
        /// in, whispering on entry and exit.
        /// </summary>
        private static void ReconcilePvp(EntityPlayer player, ClaimDto current)
        {
            // The desired mode is the server mode outside a pvp claim; inside, PvpKillingMode
            // clamped to 1..3, with 0 or less meaning 3. Example: 5 becomes 3 and 2 stays 2.
            int id = player.entityId;
            bool active = _pvpActive.Contains(id);
            int desired = current == null ? _serverKillingMode : Math.Max(1, Math.Min(3,
                current.PvpKillingMode <= 0 ? 3 : current.PvpKillingMode));
            // Outside any pvp claim with nothing applied, there is nothing to restore.
            if (current == null && !active) return;
            // Mode already applied: only refresh the snapshot.
            if (current != null && active && _pvpModes.TryGetValue(id, out int appliedMode) && appliedMode == desired)
            {
                // Keeps the latest ClaimDto so a later exit message uses the current claim's text.
                _pvpSnapshots[id] = current; return;
            }
            // With no client, nothing is sent and no state changes, so the next pass tries again.
            var ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(id);
            if (ci == null) return;
            try
            {
                // The mode is set by sending the client a console command; if sending throws,
                // state is left as it was and the next pass retries.
                var pkg = NetPackageManager.GetPackage<NetPackageConsoleCmdClient>()
                    .Setup("sgs PlayerKillingMode " + desired, true);
                ci.SendPackage(pkg);
            }
            catch { return; }
            string pid = ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
            // Inside a zone the mode is recorded as applied. Only the first entry whispers, so
            // moving between pvp zones with different modes resends the mode silently.
            if (current != null)
            {
                _pvpActive.Add(id); _pvpModes[id] = desired; _pvpSnapshots[id] = current;
                if (!active)
                {
                    var msg = string.IsNullOrEmpty(current.PvpMessage)
                        ? "You entered a PvP zone. Kills are ON here — watch your back."
                        : SubstituteZoneTokens(current.PvpMessage, pid, player.EntityName ?? "", id, current.ClaimId);
                    try { ChatNative.Whisper(ci, "PvP", msg); } catch { }
                }
            }
            else
            {
                // Restore the server mode cached in SetClaims.
                _pvpSnapshots.TryGetValue(id, out var left);
                // All pvp state for the player is cleared on exit; the exit text comes from the
                // last snapshot taken before the clear.
                _pvpActive.Remove(id); _pvpModes.Remove(id); _pvpSnapshots.Remove(id);
                var msg = string.IsNullOrEmpty(left?.PvpExitMessage)
                    ? "You left the PvP zone. The server's normal PvP rules are restored."
                    : SubstituteZoneTokens(left.PvpExitMessage, pid, player.EntityName ?? "", id, left.ClaimId);
                try { ChatNative.Whisper(ci, "PvP", msg); } catch { }
            }
        }

        /// <summary>Compares two identity tokens through ClaimAccessPolicy.</summary>
        private static bool SameIdentity(string a, string b)=>ClaimAccessPolicy.SameIdentity(a,b);

        /// <summary>True if the owner token resolves to an online player who shares a party
        /// with the entrant.</summary>
        private static bool IsCurrentPartyMember(string ownerId, EntityPlayer entrant)
        {
            // Resolves the owner token to a connected client and then its world entity; an offline
            // owner, an owner without a party, or any exception gives false.
            try
            {
                var owner = ConsoleHelper.ParseParamIdOrName(ownerId, true, false);
                var ownerPlayer = owner == null ? null : GameManager.Instance?.World?.GetEntity(owner.entityId) as EntityPlayer;
                // Party membership is decided by sharing the same party object.
                return ownerPlayer != null && ownerPlayer.Party != null && ReferenceEquals(entrant.Party, ownerPlayer.Party);
            }
            catch { return false; }
        }

        /// <summary>Evaluate the claim leader's current live ally list, resolving the
        /// name/entity-id owner token before comparing the intruder with each ally.</summary>
        private static bool IsCurrentAlly(string ownerToken, string entrantToken)
        {
            // Resolves the owner from a connected client (platform id, then internal id), else by
            // parsing the token as a combined id string. The ally list is read by reflection from
            // a public Allies field or property through a one-argument EnumerateAllies, and each
            // ally's combined string is compared with the entrant token. Any failure along the way
            // gives false.
            try
            {
                var persistent = GameManager.Instance?.GetPersistentPlayerList();
                if (persistent == null) return false;
                PlatformUserIdentifierAbs owner = null;
                ClientInfo ownerClient = ConsoleHelper.ParseParamIdOrName(ownerToken, true, false);
                if (ownerClient != null) owner = ownerClient.PlatformId ?? ownerClient.InternalId;
                if (owner == null) owner = PlatformUserIdentifierAbs.FromCombinedString(ownerToken, false);
                if (owner == null) return false;
                var allies = persistent.GetType().GetField("Allies", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(persistent)
                    ?? persistent.GetType().GetProperty("Allies", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(persistent, null);
                var enumerate = allies?.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "EnumerateAllies" && m.GetParameters().Length == 1);
                if (enumerate?.Invoke(allies, new object[] { owner }) is System.Collections.IEnumerable values)
                    foreach (var value in values)
                        if (value is PlatformUserIdentifierAbs ally && SameIdentity(ally.CombinedString, entrantToken)) return true;
            }
            catch { }
            return false;
        }
    }
}
