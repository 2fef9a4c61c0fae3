using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Lifts bot players back onto solid terrain when they fall through a hole in
    /// the world.
    ///
    /// Detection (player Y below AbsFloorY and at least DepthBelowTerrain
    /// below the terrain height reported by WorldBase.GetHeight at that XZ).
    ///
    /// Rescue sequence (in order, single MainThread.Run tick):
    /// 1. Grant godmode, remembering the player's prior godmode state, and
    ///    schedule a restore for GodModeMs from now.
    /// 2. Issue SdtdConsole "teleportplayer &lt;eid&gt; &lt;x&gt; &lt;lift_y&gt; &lt;z&gt;".
    ///
    /// Stuck detection:
    /// - A single fall-through → simple rescue to LiftBaseY (debounced per
    ///   player by RescueDebounceMs).
    /// - EscalateCount or more rescues within EscalateWindowMs lift the player
    ///   to successively higher Y heights (LiftBaseY + LiftStep * n), capped
    ///   at LiftMaxY, and log every escalation.
    /// - The rescue that reaches EscalateCount opens a circuit: no further
    ///   rescue/godmode commands are sent for that player until the player is
    ///   observed back above AbsFloorY.
    /// </summary>
    public static class FellThroughRescue
    {
        private static Thread _thread;
        private static volatile bool _running;

        private static readonly Dictionary<int, long> _lastRescueMs = new Dictionary<int, long>();
        private static readonly Dictionary<int, long> _windowStartMs = new Dictionary<int, long>();
        private static readonly Dictionary<int, int> _windowCount = new Dictionary<int, int>();
        private static readonly HashSet<int> _circuitOpen = new HashSet<int>();
        /// <summary>
        /// These collections are only touched from Tick and the methods it calls, never directly
        /// from the polling thread.
        /// </summary>
        private static readonly Dictionary<int, (World world, EntityPlayer player, long restoreMs, bool priorGod)> _godRestore =
            new Dictionary<int, (World, EntityPlayer, long, bool)>();

        /// <summary>
        /// Absolute floor: a player must be below this Y to be considered fallen.
        /// Relative gap: must also be this deep below the column terrain height.
        /// </summary>
        private const int AbsFloorY = -5;
        private const int DepthBelowTerrain = 20;

        /// <summary>Base/initial lift height.</summary>
        private const int LiftBaseY = 150;

        /// <summary>Each persistent-fall escalation adds this after the first rescue.</summary>
        private const int LiftStep = 60;

        /// <summary>Hard Y cap for escalations.</summary>
        private const int LiftMaxY = 400;

        /// <summary>Godmode window applied around every rescue.</summary>
        private const long GodModeMs = 10000;

        /// <summary>
        /// Persistent underground = EscalateCount or more rescues for the same
        /// entity within EscalateWindowMs. Reaching this threshold also opens a
        /// circuit that pauses commands until the entity rises above the
        /// absolute floor.
        /// </summary>
        private const int EscalateCount = 3;
        private const long EscalateWindowMs = 20000;

        /// <summary>Don't re-issue rescues for the same entity inside this
        ///  cooldown.</summary>
        private const long RescueDebounceMs = 4000;

        private const int PollIntervalMs = 500;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.FellThroughRescue" };
            _thread.Start();
            Log.Out("[CylaLix] FellThroughRescue started (absFloorY=" + AbsFloorY + " depth=" + DepthBelowTerrain + " liftY=" + LiftBaseY + " god=" + GodModeMs / 1000 + "s debounce=" + RescueDebounceMs / 1000 + "s).");
        }

        public static void Stop()
        {
            // The loop sees the flag only after its current sleep, so it can run one more tick.
            _running = false;
            _thread = null;
        }

        private static void Loop()
        {
            while (_running)
            {
                try { MainThread.Run(Tick); }
                catch (Exception ex) { Log.Warning("[CylaLix] FellThroughRescue tick: " + ex.Message); }
                // A failing tick is logged and polling continues.
                Thread.Sleep(PollIntervalMs);
            }
        }

        private static void Tick()
        {
            // Do nothing at all while Prisma compatibility is enabled.
            if (PrismaCompat.Enabled) return;
            var world = GameManager.Instance?.World;
            if (world == null) return;
            long now = (long)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);

            // Due restores run before the scan, so a player rescued again in this tick starts a
            // fresh entry.
            ProcessGodRestores(world, now);

            foreach (var kvp in world.Players.dict)
            {
                EntityPlayer p = kvp.Value;
                if (p == null || !p.IsSpawned()) continue;
                if (p.AttachedToEntity != null) continue; // riding: let vanilla mount logic run

                Vector3 pos;
                try { pos = p.GetPosition(); } catch { continue; }

                // The player is above the absolute floor: if the circuit was
                // open, close it so future drops are rescued again.
                if (pos.y >= AbsFloorY)
                {
                    // Closing the circuit leaves the window count alone, so a new drop within the
                    // window keeps escalating.
                    _circuitOpen.Remove(p.entityId);
                    continue;
                }

                // Once persistent-underground has opened the circuit, send no
                // further rescue/godmode commands while the player is still
                // under the floor.
                if (_circuitOpen.Contains(p.entityId)) continue;

                int wh;
                try { wh = world.GetHeight((int)pos.x, (int)pos.z); } catch { wh = 0; }
                // If GetHeight throws, the height is taken as 0, so the player must be at Y -20 or
                // lower. Example: terrain 60 and Y -10 gives a gap of 70, which is 20 or more, so
                // the player is rescued.
                if (wh - (int)pos.y < DepthBelowTerrain) continue;
                long last;
                if (_lastRescueMs.TryGetValue(p.entityId, out last) && now - last < RescueDebounceMs) continue;
                // The cooldown is stamped before Rescue runs, so a failed teleport is also not
                // retried for RescueDebounceMs.
                _lastRescueMs[p.entityId] = now;
                Rescue(world, p, pos, now);
            }
        }

        private static void Rescue(World world, EntityPlayer p, Vector3 pos, long nowMs)
        {
            int eid = p.entityId;
            // The casts truncate toward zero, so X -3.7 becomes -3.
            int tx = (int)pos.x;
            int tz = (int)pos.z;

            // Track whether this is a persistent-underground entity so repeat
            // rescues escalate the lift height.
            long ws;
            // The window is fixed from its first rescue, not sliding. Once it is older than
            // EscalateWindowMs, the count restarts, and this rescue then counts as 1.
            if (!_windowStartMs.TryGetValue(eid, out ws) || nowMs - ws > EscalateWindowMs) { _windowStartMs[eid] = nowMs; _windowCount[eid] = 0; }
            int count;
            _windowCount[eid] = (_windowCount.TryGetValue(eid, out count) ? count : 0) + 1;
            bool persistent = _windowCount[eid] >= EscalateCount;
            bool circuitJustOpened = _windowCount[eid] == EscalateCount;
            // The circuit opens on exactly the EscalateCount-th rescue, and that rescue's teleport
            // is still sent. Later counts only occur if the player rises above the floor and drops
            // again inside the same window.
            if (circuitJustOpened) _circuitOpen.Add(eid);

            // Counts 1 and 2 lift to 150. Count 3 lifts to 210, 4 to 270, 5 to 330, 6 to 390, and
            // 7 or more to 400, capped by LiftMaxY.
            int escLevel = persistent ? _windowCount[eid] - EscalateCount + 1 : 0;
            int liftY = Math.Min(LiftMaxY, LiftBaseY + escLevel * LiftStep);

            try
            {
                // Grant godmode, schedule a restore. We remember the player's prior state so we don't
                // clobber a server admin's godmode.
                bool priorGod = TrySetGodMode(p, true);
                // A repeat rescue finds the player already in godmode from the earlier grant, so
                // TrySetGodMode returns true. Keeping the first recorded prior state stops that
                // grant from being saved as the player's own godmode and never removed.
                if (_godRestore.TryGetValue(eid, out var existing) && existing.world == world && existing.player == p)
                {
                    // A restore is already scheduled for this same player; keep its original prior state.
                    priorGod = existing.priorGod;
                }
                // Each rescue pushes the restore time out to GodModeMs after the latest rescue, so
                // back-to-back rescues share one protection window.
                _godRestore[eid] = (world, p, nowMs + GodModeMs, priorGod);

                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                    string.Format("teleportplayer {0} {1} {2} {3}", eid, tx, liftY, tz), null);

                if (circuitJustOpened)
                {
                    Log.Warning(
                        "[CylaLix] FellThroughRescue: eid " + eid + " '" + SafeName(p) +
                        "' still below world at " + "(" + tx + "," + tz + ") after " + _windowCount[eid] +
                        " attempts — pausing rescue commands until the server " +
                        "observes the player above the floor. Manual move/reconnect may be required.");
                }
                else if (persistent)
                {
                    Log.Warning(
                        "[CylaLix] FellThroughRescue: eid " + eid + " '" + SafeName(p) +
                        "' STUCK at " + "broken column (" + tx + "," + tz + ") — rescue #" + _windowCount[eid] +
                        " in " + EscalateWindowMs / 1000 + "s, " +
                        "lifting to Y=" + liftY + " with godmode. Column likely corrupt.");
                }
                else
                {
                    Log.Out(
                        "[CylaLix] FellThroughRescue: lifted eid " + eid + " '" + SafeName(p) +
                        "' from " + "(" + (int)pos.x + "," + (int)pos.y + "," + (int)pos.z + ") to (Y=" + liftY + ") with " + GodModeMs / 1000 + "s godmode.");
                }

                // The whisper is sent only when a connected client owns this entity id.
                var ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(eid);
                if (ci != null)
                {
                    GameManager.Instance.ChatMessageServer(
                        ci, EChatType.Whisper, -1,
                        "[" + ChatModConfig.BotName + "] You fell through the world — lifting you back up (you're protected for a few seconds).",
                        new List<int> { ci.entityId }, EMessageSender.Server, GeneratedTextManager.BbCodeSupportMode.Supported);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] FellThroughRescue teleport failed for eid " + eid + ": " + ex.Message);
            }
        }

        private static void ProcessGodRestores(World world, long nowMs)
        {
            if (_godRestore.Count == 0) return;
            List<int> done = null;
            foreach (var kvp in _godRestore)
            {
                if (nowMs >= kvp.Value.restoreMs)
                {
                    (done = done ?? new List<int>()).Add(kvp.Key);
                    // Godmode is turned off only if we granted it, and only on the same world and
                    // the same player object. This leaves alone a new entity that reuses the id.
                    // Entries for another world are dropped untouched.
                    if (!kvp.Value.priorGod && (object)kvp.Value.world == world)
                    {
                        EntityPlayer cur;
                        if (world.Players.dict.TryGetValue(kvp.Key, out cur) && (object)kvp.Value.player == cur)
                            TrySetGodMode(cur, false);
                    }
                }
            }
            // Keys are removed after the loop because removing from a Dictionary while enumerating
            // it throws.
            if (done != null) foreach (int eid in done) _godRestore.Remove(eid);
        }

        private static bool TrySetGodMode(EntityPlayer p, bool value)
        {
            // IsGodMode is a field holding a wrapper with a Value property; it is
            // reached by reflection because its concrete type is not known here.
            try
            {
                object wrapper = p.GetType()
                    .GetField("IsGodMode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                    ?.GetValue(p);
                if (wrapper == null) return false;
                PropertyInfo vp = wrapper.GetType().GetProperty("Value");
                if (vp == null) return false;
                bool prior = false;
                // A null or unreadable Value counts as not in godmode.
                try { prior = (bool)(vp.GetValue(wrapper) ?? (object)false); } catch { }
                vp.SetValue(wrapper, value);
                // Returns the state before the change. Any reflection failure returns false, which
                // schedules a later turn-off.
                return prior;
            }
            catch { return false; }
        }

        private static string SafeName(EntityPlayer p)
        {
            try { return ((EntityAlive)p).EntityName ?? "?"; } catch { return "?"; }
        }
    }
}
