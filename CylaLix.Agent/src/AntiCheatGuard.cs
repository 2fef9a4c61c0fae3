/*
 * Runs a background loop that hands a Tick to MainThread.Run at a clamped interval. Each tick
 * checks every spawned, connected player against the detections the current configuration enables,
 * and keeps per-player state between ticks for movement, level and inventory or buff comparisons.
 * SetConfig swaps the configuration object under a lock and rebuilds the exemption and deny-list
 * sets as fresh volatile references, so readers take a set once and use it without locking. Damage
 * is not polled: a Harmony postfix on entity damage processing filters on DamageActive and
 * DamageMin and then calls OnDamage. Every detection goes through Trigger, which debounces, runs
 * an optional templated console command, logs, and raises an event through AgentMod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// Polls online players for flying, god mode, spectator mode, speed, teleport, level jumps and denied
    /// items/buffs; damage is reported by the Harmony patch below. Each detection runs the configured
    /// console command (debounced per player and kind) and raises an anti-cheat event.
    public static class AntiCheatGuard
    {
        /// <summary>
        /// Reference to the polling thread. Stop only drops this reference and never joins the
        /// thread.
        /// </summary>
        private static Thread _thread;
        /// <summary>
        /// Loop checks this flag once per iteration, so after Stop clears it the thread still
        /// finishes its current tick and sleep before it exits.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Mirrors cfg.DamageEnabled so the damage postfix can return early on every hit without
        /// taking _lock.
        /// </summary>
        private static volatile bool _damageActive;

        /// <summary>
        /// Kind ordinals are packed into the low 4 bits of the debounce key in Trigger, so every
        /// value here must stay below 16.
        /// </summary>
        private const int KFlying = 0;
        private const int KLevelJump = 1;
        private const int KDamage = 2;
        private const int KGod = 3;
        private const int KSpectator = 4;
        private const int KSpeed = 5;
        private const int KTeleport = 6;
        private const int KInvalidItem = 7;
        private const int KInvalidBuff = 8;

        /// <summary>
        /// Guards swapping the _cfg reference and the check-and-set of debounce times in Trigger.
        /// </summary>
        private static readonly object _lock = new object();
        private static SyncAntiCheatRequest _cfg = new SyncAntiCheatRequest();
        /// <summary>
        /// The postfix ignores any hit whose strength is below this value. It is 5000 until
        /// SetConfig supplies DamageMinAmount.
        /// </summary>
        private static volatile int _damageMin = 5000;
        /// <summary>
        /// Exemption sets of platform identifiers, matched case-insensitively. An empty set does
        /// not mean "nobody is exempt": Tick then falls back to the admin-level threshold for that
        /// kind. The fields are volatile so a reference replaced by SetConfig is seen by the
        /// polling code.
        /// </summary>
        private static volatile HashSet<string> _flyingExempt = NewSet(null);
        private static volatile HashSet<string> _damageExempt = NewSet(null);
        private static volatile HashSet<string> _lvlExempt = NewSet(null);
        private static volatile HashSet<string> _godExempt = NewSet(null);
        private static volatile HashSet<string> _specExempt = NewSet(null);
        private static volatile HashSet<string> _movementExempt = NewSet(null);
        private static volatile HashSet<string> _inventoryBuffExempt = NewSet(null);
        /// <summary>
        /// Deny lists of internal item and buff names. SetConfig keeps at most 64 entries that pass
        /// ValidToken.
        /// </summary>
        private static volatile HashSet<string> _invalidItems = NewSet(null);
        private static volatile HashSet<string> _invalidBuffs = NewSet(null);
        /// <summary>
        /// Level seen on the previous tick, keyed by entity id. A player needs one tick of history
        /// before a level jump can be measured.
        /// </summary>
        private static readonly Dictionary<int, int> _lastLevel = new Dictionary<int, int>();
        /// <summary>
        /// Last position and timestamps per entity id. The snapshot is mutated in place on each
        /// tick after the first sighting.
        /// </summary>
        private static readonly Dictionary<int, MovementSnapshot> _lastMovement = new Dictionary<int, MovementSnapshot>();
        private static readonly Dictionary<int, InventoryBuffSnapshot> _inventoryBuffSnapshots = new Dictionary<int, InventoryBuffSnapshot>();
        /// <summary>
        /// Last fire time in Unix milliseconds, keyed by (entityId &lt;&lt; 4 | kind). Trigger
        /// reads and writes it under _lock.
        /// </summary>
        private static readonly Dictionary<long, long> _lastFireMs = new Dictionary<long, long>();

        public static bool DamageActive
        {
            get { return _damageActive; }
        }

        public static int DamageMin
        {
            get { return _damageMin; }
        }

        /// <summary>
        /// A null input becomes an empty set. The OrdinalIgnoreCase comparer makes "Abc_1" and
        /// "abc_1" the same entry, for both exemption ids and deny-list names.
        /// </summary>
        private static HashSet<string> NewSet(string[] ids = null)
        {
            return new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A player counts as exempt if any of the platform, cross-platform or internal readable
        /// identifiers is in the set. An empty set or a null client is never exempt.
        /// </summary>
        private static bool IsExempt(HashSet<string> set, ClientInfo ci)
        {
            if (set.Count == 0 || ci == null) return false;
            return IsIn(set, ci.PlatformId?.ReadablePlatformUserIdentifier)
                || IsIn(set, ci.CrossplatformId?.ReadablePlatformUserIdentifier)
                || IsIn(set, ci.InternalId?.ReadablePlatformUserIdentifier);
        }

        private static bool IsIn(HashSet<string> set, string id)
        {
            // Null or empty ids are rejected before the lookup, so a missing identifier cannot
            // match anything.
            return !string.IsNullOrEmpty(id) && set.Contains(id);
        }

        /// <summary>
        /// A null configuration is replaced by a default request. The _cfg reference is swapped
        /// under the lock first and the volatile fields are assigned afterwards, so a tick that
        /// runs in between can briefly see the new configuration alongside the previous sets.
        /// </summary>
        public static void SetConfig(SyncAntiCheatRequest cfg)
        {
            if (cfg == null) cfg = new SyncAntiCheatRequest();
            lock (_lock)
            {
                _cfg = cfg;
            }
            _damageActive = cfg.DamageEnabled;
            _damageMin = cfg.DamageMinAmount;
            _flyingExempt = NewSet(cfg.FlyingExemptIds);
            _damageExempt = NewSet(cfg.DamageExemptIds);
            _lvlExempt = NewSet(cfg.LevelJumpExemptIds);
            _godExempt = NewSet(cfg.GodExemptIds);
            _specExempt = NewSet(cfg.SpectatorExemptIds);
            _movementExempt = NewSet(cfg.MovementExemptIds);
            _inventoryBuffExempt = NewSet(cfg.InventoryBuffExemptIds);
            // Invalid names are filtered out before Take(64), so rejected entries do not use up
            // any of the 64 slots. For example, 70 names of which 10 fail ValidToken leave 60
            // entries.
            _invalidItems = NewSet((cfg.InvalidItemNames ?? Array.Empty<string>()).Where(ValidToken).Take(64).ToArray());
            _invalidBuffs = NewSet((cfg.InvalidBuffNames ?? Array.Empty<string>()).Where(ValidToken).Take(64).ToArray());
            // Logs a single-line summary of the applied thresholds, list sizes and exemption
            // counts.
            Log.Out(string.Format("[CylaLix] AntiCheatGuard config: fly={0}/{1} ", cfg.FlyingEnabled, cfg.FlyingTriggerHeight)
                + string.Format("lvl={0}/{1} dmg={2}/{3} ", cfg.LevelJumpEnabled, cfg.LevelJumpTrigger, cfg.DamageEnabled, cfg.DamageMinAmount)
                + string.Format("god={0} spec={1} debounce={2}s ", cfg.GodEnabled, cfg.SpectatorEnabled, cfg.DebounceSeconds)
                + string.Format("move={0}/{1:0.#}mps/{2:0.#}m ", cfg.MovementEnabled, cfg.SpeedMaxMetersPerSecond, cfg.TeleportDistanceMeters)
                + string.Format("inventory={0}/{1} buffs={2}/{3} ", cfg.InvalidItemEnabled, _invalidItems.Count, cfg.InvalidBuffEnabled, _invalidBuffs.Count)
                + string.Format("exempt(fly/dmg/lvl/god/spec)={0}/{1}/{2}/{3}/{4}.", _flyingExempt.Count, _damageExempt.Count, _lvlExempt.Count, _godExempt.Count, _specExempt.Count));
        }

        /// <summary>
        /// Does nothing while a loop is already running. The thread is a background thread, so it
        /// does not keep the process alive on shutdown.
        /// </summary>
        public static void Start()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.AntiCheatGuard" };
            _thread.Start();
            Log.Out("[CylaLix] AntiCheatGuard started.");
        }

        /// <summary>
        /// Only signals the loop to stop. The loop may still run one more tick and sleep for up to
        /// the clamped 10 s interval.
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
                int interval;
                try
                {
                    // Any exception from the tick is logged and the loop keeps going, so one bad
                    // tick does not end polling.
                    MainThread.Run(Tick);
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] AntiCheatGuard tick: " + ex.Message);
                }
                // The interval is re-read after every tick, so a new PollIntervalMs takes effect
                // from the next sleep.
                lock (_lock)
                {
                    interval = _cfg.PollIntervalMs;
                }
                // Clamps the interval to 250–10000 ms. For example, 0 or 100 becomes 250 and 30000
                // becomes 10000.
                if (interval < 250) interval = 250;
                else if (interval > 10000) interval = 10000;
                Thread.Sleep(interval);
            }
        }

        private static void Tick()
        {
            // While PrismaCompat.Enabled is set the tick does nothing. The damage postfix checks
            // the same flag.
            if (PrismaCompat.Enabled) return;
            // The configuration is read once per tick, so every check in this pass uses the same
            // settings even if SetConfig runs concurrently.
            SyncAntiCheatRequest cfg;
            lock (_lock)
            {
                cfg = _cfg;
            }
            // When every polled detection is off, per-player history is discarded. Re-enabling
            // later then starts from fresh samples instead of comparing against old levels or
            // positions, which could otherwise show up as a large jump.
            if (!(cfg.FlyingEnabled || cfg.GodEnabled || cfg.SpectatorEnabled || cfg.LevelJumpEnabled
                  || cfg.MovementEnabled || cfg.InvalidItemEnabled || cfg.InvalidBuffEnabled))
            {
                if (_lastLevel.Count > 0) _lastLevel.Clear();
                if (_lastMovement.Count > 0) _lastMovement.Clear();
                if (_inventoryBuffSnapshots.Count > 0) _inventoryBuffSnapshots.Clear();
                return;
            }
            World world = GameManager.Instance?.World;
            if (world == null) return;

            foreach (KeyValuePair<int, EntityPlayer> entry in world.Players.dict)
            {
                EntityPlayer player = entry.Value;
                // Only spawned players that also have a ClientInfo are examined. Others are
                // skipped without touching their stored state.
                if (player == null || !player.IsSpawned()) continue;
                ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(player.entityId);
                if (ci == null) continue;

                // Lower permission levels are treated as more privileged: a check is skipped when
                // adminLevel <= its configured maximum. If the lookup throws, 1000 is used, which
                // only counts as privileged when a threshold is at least 1000.
                int adminLevel;
                try
                {
                    adminLevel = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci);
                }
                catch
                {
                    adminLevel = 1000;
                }

                // Each volatile set is read into a local once, so the Count test and the
                // membership test below use the same set even if SetConfig replaces the fields
                // mid-tick.
                HashSet<string> flyingExempt = _flyingExempt;
                HashSet<string> godExempt = _godExempt;
                HashSet<string> specExempt = _specExempt;
                HashSet<string> lvlExempt = _lvlExempt;
                HashSet<string> movementExempt = _movementExempt;
                HashSet<string> inventoryBuffExempt = _inventoryBuffExempt;
                // A non-empty exemption list replaces the admin rule for that kind. For example,
                // with flying exemptions ["a"], an admin whose ids are not "a" is still checked
                // for flying.
                bool skipFlying = flyingExempt.Count > 0 ? IsExempt(flyingExempt, ci) : adminLevel <= cfg.FlyingMaxAdminLevel;
                bool skipGod = godExempt.Count > 0 ? IsExempt(godExempt, ci) : adminLevel <= cfg.GodMaxAdminLevel;
                bool skipSpec = specExempt.Count > 0 ? IsExempt(specExempt, ci) : adminLevel <= cfg.SpectatorMaxAdminLevel;
                bool skipLevel = lvlExempt.Count > 0 ? IsExempt(lvlExempt, ci) : adminLevel <= cfg.LevelJumpExcludeAdmin;
                bool skipMovement = movementExempt.Count > 0 ? IsExempt(movementExempt, ci) : adminLevel <= cfg.MovementMaxAdminLevel;
                bool skipInventoryBuff = inventoryBuffExempt.Count > 0 ? IsExempt(inventoryBuffExempt, ci) : adminLevel <= cfg.InventoryBuffMaxAdminLevel;

                // This call does its own grace and poll throttling, so it may do nothing on most
                // ticks.
                if ((cfg.InvalidItemEnabled || cfg.InvalidBuffEnabled) && !skipInventoryBuff)
                    ObserveInventoryAndBuffEvidence(player, ci, cfg);

                // Players attached to another entity are left out of movement checks.
                if (cfg.MovementEnabled && !skipMovement && player.AttachedToEntity == null)
                {
                    // Spectators and god-mode players are excluded from speed and teleport checks.
                    // If reading either flag throws, the player is treated as not privileged.
                    bool privileged = false;
                    try
                    {
                        privileged = player.IsSpectator || player.IsGodMode.Value;
                    }
                    catch
                    {
                    }
                    if (!privileged)
                    {
                        try
                        {
                            long now = NowMs();
                            Vector3 pos = player.GetPosition();
                            MovementSnapshot snap;
                            if (_lastMovement.TryGetValue(player.entityId, out snap))
                            {
                                // Elapsed time is at least 1 ms, so the speed division below never
                                // divides by zero.
                                long elapsedMs = Math.Max(1L, now - snap.LastMs);
                                float distance = Vector3.Distance(pos, snap.Position);
                                // Grace is clamped to 0–120 s. For example, 300 gives 120 000 ms
                                // and -5 gives 0, which disables the grace period.
                                long graceMs = Math.Max(0, Math.Min(120, cfg.MovementGraceSeconds)) * 1000L;
                                // Grace is measured from the first sighting. During grace no
                                // movement detection fires, but the snapshot is still advanced, so
                                // the first check after grace compares against a recent position.
                                if (now - snap.FirstSeenMs >= graceMs)
                                {
                                    // Teleport takes precedence. If the distance reaches the
                                    // teleport threshold, speed is not evaluated for this sample.
                                    // A threshold of 0 or less disables teleport detection.
                                    if (cfg.TeleportDistanceMeters > 0f && distance >= cfg.TeleportDistanceMeters)
                                    {
                                        Trigger(KTeleport, "teleport", player, ci, string.Format("distance={0:0.0};elapsedMs={1}", distance, elapsedMs), cfg.TeleportCommand, cfg);
                                    }
                                    else
                                    {
                                        // Speed is distance per elapsed second. For example, 30 m
                                        // over 1200 ms gives 25 m/s, which fires when
                                        // SpeedMaxMetersPerSecond is 25 or lower.
                                        float speed = distance / (elapsedMs / 1000f);
                                        if (cfg.SpeedMaxMetersPerSecond > 0f && speed >= cfg.SpeedMaxMetersPerSecond)
                                            Trigger(KSpeed, "speed", player, ci, string.Format("speed={0:0.0};distance={1:0.0};elapsedMs={2}", speed, distance, elapsedMs), cfg.SpeedCommand, cfg);
                                    }
                                }
                                // Updating the stored object in place also updates the dictionary
                                // entry, because MovementSnapshot is a class.
                                snap.Position = pos;
                                snap.LastMs = now;
                            }
                            else
                            {
                                _lastMovement[player.entityId] = new MovementSnapshot { Position = pos, LastMs = now, FirstSeenMs = now };
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (cfg.FlyingEnabled && cfg.FlyingTriggerHeight > 0 && !skipFlying && player.AttachedToEntity == null)
                {
                    try
                    {
                        Vector3 pos = player.GetPosition();
                        // Height is the truncated player y minus the terrain height of the
                        // truncated x/z column. For example, y = 80.7 over ground 64 gives 16,
                        // which fires when FlyingTriggerHeight is 16 or lower. A trigger height of
                        // 0 disables this check.
                        int ground = world.GetHeight((int)pos.x, (int)pos.z);
                        int height = (int)pos.y - ground;
                        if (height >= cfg.FlyingTriggerHeight)
                            Trigger(KFlying, "flying", player, ci, string.Format("height={0}", height), cfg.FlyingCommand, cfg);
                    }
                    catch
                    {
                    }
                }

                if (cfg.GodEnabled && !skipGod)
                {
                    bool god = false;
                    try
                    {
                        god = player.IsGodMode.Value;
                    }
                    catch
                    {
                    }
                    if (god) Trigger(KGod, "god", player, ci, "godmode", cfg.GodCommand, cfg);
                }

                if (cfg.SpectatorEnabled && !skipSpec)
                {
                    bool spectator = false;
                    try
                    {
                        spectator = player.IsSpectator;
                    }
                    catch
                    {
                    }
                    if (spectator) Trigger(KSpectator, "spectator", player, ci, "spectator", cfg.SpectatorCommand, cfg);
                }

                int level = 1;
                try
                {
                    // Falls back to level 1 when progression is missing or unreadable.
                    level = player.Progression?.Level ?? 1;
                }
                catch
                {
                }
                int lastLevel;
                // Fires only when a previous level exists and the gain reaches a positive trigger.
                // For example, 5 → 12 with trigger 5 gives delta 7, which fires. A level drop
                // never fires.
                if (_lastLevel.TryGetValue(player.entityId, out lastLevel) && cfg.LevelJumpEnabled && !skipLevel
                    && level - lastLevel >= cfg.LevelJumpTrigger && cfg.LevelJumpTrigger > 0)
                {
                    Trigger(KLevelJump, "leveljump", player, ci, string.Format("delta={0}", level - lastLevel), cfg.LevelJumpCommand, cfg);
                }
                // The current level is stored on every tick, even when the check is disabled or
                // skipped, so a later enable compares against the present level.
                _lastLevel[player.entityId] = level;
            }

            // After the scan, per-player state for entity ids no longer in the world's player list
            // is dropped, so state does not pile up across disconnects.
            if (_lastLevel.Count > 0 || _lastMovement.Count > 0 || _inventoryBuffSnapshots.Count > 0 || _lastFireMs.Count > 0)
            {
                var online = new HashSet<int>();
                foreach (KeyValuePair<int, EntityPlayer> entry in world.Players.dict)
                    online.Add(entry.Key);

                if (_lastLevel.Count > 0)
                {
                    var stale = new List<int>();
                    foreach (KeyValuePair<int, int> kv in _lastLevel)
                        if (!online.Contains(kv.Key)) stale.Add(kv.Key);
                    foreach (int id in stale) _lastLevel.Remove(id);
                }
                if (_lastMovement.Count > 0)
                {
                    var stale = new List<int>();
                    foreach (KeyValuePair<int, MovementSnapshot> kv in _lastMovement)
                        if (!online.Contains(kv.Key)) stale.Add(kv.Key);
                    foreach (int id in stale) _lastMovement.Remove(id);
                }
                if (_inventoryBuffSnapshots.Count > 0)
                {
                    var stale = new List<int>();
                    foreach (KeyValuePair<int, InventoryBuffSnapshot> kv in _inventoryBuffSnapshots)
                        if (!online.Contains(kv.Key)) stale.Add(kv.Key);
                    foreach (int id in stale) _inventoryBuffSnapshots.Remove(id);
                }
                // The debounce map is only pruned once it holds more than 256 keys. It then drops
                // entries older than 60 s.
                if (_lastFireMs.Count > 256)
                {
                    long now = NowMs();
                    var stale = new List<long>();
                    foreach (KeyValuePair<long, long> kv in _lastFireMs)
                        if (now - kv.Value > 60000L) stale.Add(kv.Key);
                    foreach (long key in stale) _lastFireMs.Remove(key);
                }
            }
        }

        /// <summary>
        /// Attributes damage to the attacker, not the victim. The attacker must be in the world's
        /// player list and have a ClientInfo. Exemption works like the polled checks: a non-empty
        /// damage exemption list decides, otherwise the admin-level threshold does.
        /// </summary>
        public static void OnDamage(int attackerEid, EntityPlayer victim, int strength)
        {
            SyncAntiCheatRequest cfg;
            lock (_lock)
            {
                cfg = _cfg;
            }
            if (!cfg.DamageEnabled) return;
            World world = GameManager.Instance?.World;
            if (world == null) return;
            EntityPlayer attacker;
            // Attackers that are not players, such as creatures, end here without any event.
            if (!world.Players.dict.TryGetValue(attackerEid, out attacker) || attacker == null) return;
            ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(attackerEid);
            if (ci == null) return;
            HashSet<string> exempt = _damageExempt;
            if (exempt.Count > 0)
            {
                if (IsExempt(exempt, ci)) return;
            }
            else
            {
                int adminLevel;
                try
                {
                    adminLevel = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(ci);
                }
                catch
                {
                    adminLevel = 1000;
                }
                if (adminLevel <= cfg.DamageExcludeAdmin) return;
            }
            Trigger(KDamage, "damage", attacker, ci, string.Format("strength={0}", strength), cfg.DamageCommand, cfg);
        }

        private static void Trigger(int kindOrd, string kind, EntityPlayer player, ClientInfo ci, string detail, string command, SyncAntiCheatRequest cfg)
        {
            try
            {
                // Packs entity id and kind into one key. For example, entity 171 with kind 5
                // (speed) gives 171 × 16 + 5 = 2741.
                long key = (long)player.entityId << 4 | (uint)kindOrd;
                long now = NowMs();
                // A debounce of zero or less is treated as 10 s.
                long debounceMs = (cfg.DebounceSeconds <= 0 ? 10 : cfg.DebounceSeconds) * 1000L;
                lock (_lock)
                {
                    long last;
                    // The check and the store happen under one lock, so two detections of the same
                    // kind for the same player within the window produce only one action.
                    if (_lastFireMs.TryGetValue(key, out last) && now - last < debounceMs) return;
                    _lastFireMs[key] = now;
                }
                // The player id prefers the platform identifier, then the internal one, else an
                // empty string. This value fills {steamid} and the event's PlatformId.
                string platformId = ci.PlatformId?.ReadablePlatformUserIdentifier ?? ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
                string name = player.EntityName ?? ci.playerName ?? "";
                string commandRun = "";
                // An empty command or "none" (any case) means detection only: a log line and an
                // event, but no console command.
                if (!string.IsNullOrEmpty(command) && !command.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // Fills the placeholders {steamid}, {name}, {eid} and {detail}. Only the name
                    // passes through CommandSafe.
                    commandRun = command.Replace("{steamid}", platformId).Replace("{name}", CommandSafe(name)).Replace("{eid}", player.entityId.ToString()).Replace("{detail}", detail);
                    try
                    {
                        // A failing console command is logged, and the event below is still
                        // raised.
                        SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(commandRun, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] AntiCheat " + kind + " command '" + commandRun + "': " + ex.Message);
                    }
                }
                Log.Out("[CylaLix] AntiCheat " + kind + ": " + name + " (" + platformId + ") " + detail + (commandRun != "" ? " -> " + commandRun : ""));
                // The event carries the command actually run, or an empty string when none ran.
                AgentMod.RaiseAntiCheatEvent(new AntiCheatDetectedEvent
                {
                    TimestampUnixMs = now,
                    Kind = kind,
                    EntityId = player.entityId,
                    PlatformId = platformId,
                    Name = name,
                    Detail = detail,
                    CommandRun = commandRun
                });
            }
            catch (Exception ex)
            {
                // Debouncing has already recorded this fire, so a failure after that point still
                // suppresses repeats within the window.
                Log.Warning("[CylaLix] AntiCheatGuard.Trigger(" + kind + "): " + ex.Message);
            }
        }

        /// Strips characters that would let a player name break out of a console command argument.
        private static string CommandSafe(string value)
        {
            return value.Replace("\"", "").Replace(";", "").Replace("\r", "").Replace("\n", "");
        }

        private static long NowMs()
        {
            // Wall-clock Unix milliseconds. Debounce, grace and movement timing all share this
            // clock.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Requires the same non-empty deny-list hits on several consecutive scans before firing,
        /// so a listed item or buff seen only briefly does not trigger. Item and buff evidence are
        /// tracked separately on one per-player snapshot.
        /// </summary>
        private static void ObserveInventoryAndBuffEvidence(EntityPlayer player, ClientInfo ci, SyncAntiCheatRequest cfg)
        {
            long now = NowMs();
            InventoryBuffSnapshot snap;
            if (!_inventoryBuffSnapshots.TryGetValue(player.entityId, out snap))
            {
                snap = new InventoryBuffSnapshot { FirstSeenMs = now };
                _inventoryBuffSnapshots[player.entityId] = snap;
            }
            // Grace is clamped to 0–120 s and the scan interval to 5–60 s. For example,
            // InventoryBuffPollSeconds = 1 still scans at most every 5 s.
            long graceMs = Math.Max(0, Math.Min(120, cfg.InventoryBuffGraceSeconds)) * 1000L;
            long pollMs = Math.Max(5, Math.Min(60, cfg.InventoryBuffPollSeconds)) * 1000L;
            // LastScanMs starts at 0, so the first scan happens on the first tick after grace
            // ends.
            if (now - snap.FirstSeenMs < graceMs || now - snap.LastScanMs < pollMs) return;
            snap.LastScanMs = now;
            // Confirmation samples are clamped to 2–5, so a single scan can never fire.
            int samplesNeeded = Math.Max(2, Math.Min(5, cfg.InventoryBuffConfirmationSamples));

            if (cfg.InvalidItemEnabled && _invalidItems.Count > 0)
            {
                // Hits come back sorted, so identical contents always produce an identical
                // signature string.
                string signature = string.Join(",", InvalidItemHits(player, _invalidItems));
                // With 3 samples needed, three scans returning "belt:itemAx1" count 1, 2, 3 and
                // then fire. A different non-empty signature restarts the count at 1, and no hits
                // sets it to 0.
                snap.ItemSamples = signature.Length > 0 && signature == snap.ItemSignature ? snap.ItemSamples + 1 : signature.Length > 0 ? 1 : 0;
                snap.ItemSignature = signature;
                if (snap.ItemSamples >= samplesNeeded)
                {
                    // A null command means these kinds only log and raise an event. The count
                    // resets, so a persisting hit needs a full new run of samples, on top of the
                    // debounce window.
                    Trigger(KInvalidItem, "invalid_item", player, ci, "exactDenyList=" + signature, null, cfg);
                    snap.ItemSamples = 0;
                }
            }
            else
            {
                // Disabling the check, or having an empty list, clears the progress so a later
                // enable starts counting from zero.
                snap.ItemSignature = "";
                snap.ItemSamples = 0;
            }

            if (cfg.InvalidBuffEnabled && _invalidBuffs.Count > 0)
            {
                string signature = string.Join(",", InvalidBuffHits(player, _invalidBuffs));
                snap.BuffSamples = signature.Length > 0 && signature == snap.BuffSignature ? snap.BuffSamples + 1 : signature.Length > 0 ? 1 : 0;
                snap.BuffSignature = signature;
                if (snap.BuffSamples >= samplesNeeded)
                {
                    Trigger(KInvalidBuff, "invalid_buff", player, ci, "exactDenyList=" + signature, null, cfg);
                    snap.BuffSamples = 0;
                }
            }
            else
            {
                snap.BuffSignature = "";
                snap.BuffSamples = 0;
            }
        }

        /// <summary>
        /// Collects up to 8 hits as "location:namexcount" across belt, bag and equipment. Stack
        /// counts are capped at 100000 in the text. The case-insensitive sorted set removes
        /// duplicate strings.
        /// </summary>
        private static string[] InvalidItemHits(EntityPlayer player, HashSet<string> denied)
        {
            var hits = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            // Local scanner that shares the hits set with the outer method. It returns as soon as
            // 8 hits exist.
            void Scan(ItemStack[] stacks, string location)
            {
                if (stacks == null) return;
                foreach (ItemStack stack in stacks)
                {
                    ItemValue item = V3Compat.StackItem(stack);
                    // Only stacks that are non-empty, have an item and have a positive count are
                    // checked.
                    if (stack != null && !stack.IsEmpty() && item != null && V3Compat.StackCount(stack) > 0)
                    {
                        string name = InternalItemName(item);
                        if (denied.Contains(name))
                            hits.Add(location + ":" + name + "x" + Math.Min(V3Compat.StackCount(stack), 100000).ToString());
                        if (hits.Count >= 8) return;
                    }
                }
            }

            try
            {
                // Each source is scanned in its own try block, so a failure reading one container
                // does not skip the others.
                Scan(V3Compat.ContainerItems(player.inventory, out _), "belt");
            }
            catch
            {
            }
            try
            {
                if (hits.Count < 8)
                    Scan(V3Compat.ContainerItems(V3Compat.EntityBag(player), out _), "bag");
            }
            catch
            {
            }
            try
            {
                // Equipment slots hold single items, so every equipment hit is recorded with count
                // 1.
                Equipment equipment = player.equipment;
                int slots = equipment?.GetSlotCount() ?? 0;
                for (int i = 0; i < slots && hits.Count < 8; i++)
                {
                    ItemValue item = equipment.GetSlotItem(i);
                    if (V3Compat.IsEmptyItem(item)) continue;
                    string name = InternalItemName(item);
                    if (denied.Contains(name))
                        hits.Add("equipment:" + name + "x1");
                }
            }
            catch
            {
            }
            // The cap is applied again because the sorted set can exceed 8 entries only if a
            // source adds more before it checks. Take keeps the 8 entries that sort first.
            return hits.Take(8).ToArray();
        }

        private static string[] InvalidBuffHits(EntityPlayer player, HashSet<string> denied)
        {
            var hits = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Buff names are matched exactly, case-insensitively, against the deny list. A
                // null buff yields an empty name, which never matches because ValidToken rejects
                // empty entries.
                List<BuffValue> buffs = player.Buffs?.ActiveBuffs;
                if (buffs != null)
                {
                    foreach (BuffValue buff in buffs)
                    {
                        string name = buff?.BuffName ?? "";
                        if (denied.Contains(name)) hits.Add(name);
                        if (hits.Count >= 8) break;
                    }
                }
            }
            catch
            {
            }
            return hits.Take(8).ToArray();
        }

        /// <summary>
        /// Resolves the internal item name from the item's class, then from the class registered
        /// for its type id. It returns an empty string when neither works, which matches no
        /// deny-list entry.
        /// </summary>
        private static string InternalItemName(ItemValue value)
        {
            try
            {
                string name = value.ItemClass?.Name;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch
            {
            }
            try
            {
                string name = ItemClass.GetForId(V3Compat.ItemType(value))?.Name;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch
            {
            }
            return "";
        }

        private static bool ValidToken(string value)
        {
            // Accepts non-blank names of up to 80 characters made of letters, digits, underscore
            // and hyphen. For example, "gunPistol_T1" passes, while "a b" and "x;y" are rejected.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80) return false;
            return value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        /// <summary>
        /// Per-player movement state. FirstSeenMs anchors the grace period, while Position and
        /// LastMs are advanced on every sampled tick.
        /// </summary>
        private sealed class MovementSnapshot
        {
            public Vector3 Position;
            public long LastMs;
            public long FirstSeenMs;
        }

        /// <summary>
        /// Per-player confirmation state. The signatures are the last seen hit strings and the
        /// sample counters count consecutive identical non-empty scans.
        /// </summary>
        private sealed class InventoryBuffSnapshot
        {
            public long FirstSeenMs;
            public long LastScanMs;
            public int ItemSamples;
            public int BuffSamples;
            public string ItemSignature = "";
            public string BuffSignature = "";
        }
    }

    /// <summary>
    /// Harmony runs Postfix after EntityAlive.ProcessDamageResponse on every damaged entity, so the
    /// body is kept to cheap filters before any lookup.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "ProcessDamageResponse")]
    public static class AntiCheatDamagePatch
    {
        /// <summary>
        /// Only player victims, hits with strength at or above DamageMin, and sources with a
        /// non-negative entity id reach OnDamage. Every exception is swallowed so damage processing
        /// continues.
        /// </summary>
        public static void Postfix(EntityAlive __instance, DamageResponse _dmResponse)
        {
            try
            {
                if (PrismaCompat.Enabled) return;
                if (!AntiCheatGuard.DamageActive) return;
                EntityPlayer victim = __instance as EntityPlayer;
                if (victim == null) return;
                int strength = _dmResponse.Strength;
                if (strength < AntiCheatGuard.DamageMin) return;
                int attackerEid = _dmResponse.Source != null ? _dmResponse.Source.getEntityId() : -1;
                if (attackerEid < 0) return;
                AntiCheatGuard.OnDamage(attackerEid, victim, strength);
            }
            catch
            {
            }
        }
    }
}
