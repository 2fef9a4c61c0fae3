/*
 * Tracks each logged-in player's latency and idleness against a policy, and when a rule trips it
 * reports, warns or kicks. Apply normalizes and installs the policy. Start runs a background loop
 * that passes Tick to MainThread.Run once per second while any rule is on. Hook methods (join,
 * chat, build, combat) and Tick's own sampling of position, inventory and menu state refresh a
 * per-player State. EvaluatePing and EvaluateAfk count bad samples into strikes, and Act and Emit
 * turn a tripped rule into a whisper, kick or SafetyIncidentEvent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CylaLix.Protocol;
using UnityEngine;
using System.Reflection;

namespace CylaLix.Agent
{
    public static class SafetyMonitor
    {
        /// <summary>
        /// Every read or write of States, _config and _exempt in this class happens under this
        /// lock, including the per-player updates inside Tick.
        /// </summary>
        private static readonly object ConfigLock = new object();
        /// <summary>
        /// Keyed by readable platform id, ignoring case, so ids that differ only in case share one
        /// State.
        /// </summary>
        private static readonly Dictionary<string, State> States = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        private static System.Threading.Thread _thread;
        /// <summary>
        /// Read by the loop thread without taking ConfigLock, so both flags are volatile.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Cached from the policy so Loop and Activity can skip all work without locking when both
        /// rules are off.
        /// </summary>
        private static volatile bool _anyEnabled;
        private static SyncSafetyPolicyRequest _config = new SyncSafetyPolicyRequest();
        private static HashSet<string> _exempt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Start()
        {
            // Repeat calls return early, so only one loop thread is started while _running stays
            // true.
            if (_running)
                return;
            _running = true;
            _thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "CylaLix.SafetyMonitor" };
            _thread.Start();
        }

        public static void Apply(SyncSafetyPolicyRequest config)
        {
            config = config ?? new SyncSafetyPolicyRequest();
            config.HighPing = Normalize(config.HighPing, "off");
            config.Afk = Normalize(config.Afk, "observe");
            config.HighPingThresholdMs = Clamp(config.HighPingThresholdMs, 100, 2000);
            // The threshold is clamped first, so recovery always sits at least 10 ms below it. For
            // example, threshold 300 gives recovery a range of 50 to 290. With the minimum
            // threshold of 100 the upper bound is 90.
            config.HighPingRecoveryMs = Clamp(config.HighPingRecoveryMs, 50, config.HighPingThresholdMs - 10);
            config.AfkMinutes = Clamp(config.AfkMinutes, 5, 720);
            config.CraftMenuGraceMinutes = Clamp(config.CraftMenuGraceMinutes, 0, 120);
            lock (ConfigLock)
            {
                _config = config;
                // The exemption set is rebuilt from scratch and blank ids are dropped. Tick copies
                // it under the lock before using it.
                _exempt = new HashSet<string>((config.ExemptPlatformIds ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                _anyEnabled = config.HighPing.Mode != "off" || config.Afk.Mode != "off";
                // With both rules off, all tracked state is dropped, so strikes and timers start
                // fresh if a rule is re-enabled.
                if (!_anyEnabled)
                    States.Clear();
            }
            Log.Out($"[CylaLix] SafetyMonitor policy applied: ping={config.HighPing.Mode}, afk={config.Afk.Mode}, revision={config.Revision}");
        }

        private static SafetyRuleWire Normalize(SafetyRuleWire rule, string fallback)
        {
            rule = rule ?? new SafetyRuleWire();
            var mode = (rule.Mode ?? "").Trim().ToLowerInvariant();
            // An unknown or missing mode falls back per rule: ping falls back to "off" and AFK to
            // "observe".
            rule.Mode = mode is "off" or "observe" or "warn" or "enforce" ? mode : fallback;
            rule.SampleSeconds = Clamp(rule.SampleSeconds, 5, 60);
            rule.WindowSamples = Clamp(rule.WindowSamples, 3, 30);
            // Strikes needed can't exceed the window that was just clamped. For example, window 5
            // with strikes 8 becomes 5.
            rule.StrikeSamples = Clamp(rule.StrikeSamples, 1, rule.WindowSamples);
            rule.CooldownSeconds = Clamp(rule.CooldownSeconds, 30, 86400);
            rule.WarningTemplate = Clean(rule.WarningTemplate, 240);
            rule.KickReason = Clean(rule.KickReason, 180);
            return rule;
        }

        private static int Clamp(int x, int lo, int hi) => x < lo ? lo : x > hi ? hi : x;
        private static string Clean(string x, int max)
        {
            // Line breaks become spaces so the text stays on one line in chat or kick messages,
            // then it is cut to max characters.
            var s = (x ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static void Loop()
        {
            while (_running)
            {
                try
                {
                    // An exception from a tick is logged, and the loop keeps running.
                    if (_anyEnabled)
                        MainThread.Run(Tick);
                }
                catch (Exception ex) { Log.Warning($"[CylaLix] SafetyMonitor tick: {ex.Message}"); }
                // Polls every second while a rule is on and every five seconds otherwise, so
                // re-enabling takes effect within about five seconds.
                System.Threading.Thread.Sleep(_anyEnabled ? 1000 : 5000);
            }
        }

        public static void PlayerJoined(ClientInfo ci) { if (ci != null) Activity(Id(ci), "join"); }
        /// <summary>
        /// Removal ignores _anyEnabled, so a player who leaves is always forgotten.
        /// </summary>
        public static void PlayerLeft(ClientInfo ci) { if (ci == null) return; lock (ConfigLock) States.Remove(Id(ci)); }
        public static void ChatOrCommand(ClientInfo ci) { if (ci != null) Activity(Id(ci), "chat_or_command"); }
        public static void Build(string platformId) => Activity(platformId, "building");
        public static void Combat(EntityPlayer player)
        {
            if (player == null) return;
            // Resolves the client from the entity id. Any lookup failure is swallowed, and an
            // empty id is then ignored by Activity.
            try { Activity(Id(ConnectionManager.Instance?.Clients?.ForEntityId(player.entityId)), "combat"); } catch { }
        }

        private static void Activity(string id, string signal)
        {
            if (!_anyEnabled || string.IsNullOrWhiteSpace(id)) return;
            lock (ConfigLock)
            {
                // The first signal for an unknown id creates its State. Any signal resets AFK
                // strikes, and signals build up until Emit clears them.
                if (!States.TryGetValue(id, out var st)) States[id] = st = NewState(Now());
                st.LastActivityMs = Now(); st.Signals.Add(signal); st.AfkStrikes = 0;
            }
        }

        private static State NewState(long now) => new State { LastActivityMs = now };

        private static string Id(ClientInfo ci) => ci?.PlatformId?.ReadablePlatformUserIdentifier ?? "";
        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static void Tick()
        {
            SyncSafetyPolicyRequest cfg; HashSet<string> exempt;
            // The policy and exemptions are copied under the lock, so one tick sees a consistent
            // policy even if Apply runs mid-tick.
            lock (ConfigLock) { cfg = _config; exempt = new HashSet<string>(_exempt, StringComparer.OrdinalIgnoreCase); }
            // Only clients that have finished logging in are judged.
            var players = ConnectionManager.Instance?.Clients?.List?.Where(x => x != null && x.loginDone).ToList();
            if (players == null) return;
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var now = Now();
            foreach (var ci in players)
            {
                var id = Id(ci); if (string.IsNullOrWhiteSpace(id)) continue;
                live.Add(id);
                // Exempt players lose their State every tick, so no strikes build up for them.
                if (IsExempt(ci, exempt)) { lock (ConfigLock) States.Remove(id); continue; }
                State st;
                lock (ConfigLock) if (!States.TryGetValue(id, out st)) States[id] = st = NewState(now);

                EntityPlayer player = null;
                // The entity lookup happens outside the lock. A failure leaves player null, which
                // skips activity sampling for this tick.
                try { player = GameManager.Instance?.World?.GetEntity(ci.entityId) as EntityPlayer; } catch { }
                lock (ConfigLock)
                {
                    // Activity is sampled at the shorter enabled sample period, and a disabled
                    // rule counts as 60 s. For example, ping off and AFK at 15 s gives min(60, 15)
                    // × 1000 = 15000 ms.
                    var observeEvery = Math.Min(cfg.HighPing.Mode == "off" ? 60 : cfg.HighPing.SampleSeconds, cfg.Afk.Mode == "off" ? 60 : cfg.Afk.SampleSeconds) * 1000L;
                    if (now - st.LastActivitySampleMs >= observeEvery)
                    {
                        st.LastActivitySampleMs = now;
                        ObserveActivity(st, player, now, cfg.CraftMenuGraceMinutes);
                    }
                    // Each rule keeps its own sample clock. A new State has zero timestamps, so
                    // the first tick samples at once.
                    if (cfg.HighPing.Mode != "off" && now - st.LastHighSampleMs >= cfg.HighPing.SampleSeconds * 1000L)
                    { st.LastHighSampleMs = now; EvaluatePing(ci, id, st, cfg, now); }
                    if (cfg.Afk.Mode != "off" && now - st.LastAfkSampleMs >= cfg.Afk.SampleSeconds * 1000L)
                    { st.LastAfkSampleMs = now; EvaluateAfk(ci, id, st, cfg, now); }
                }
            }
            // Drops states for ids not seen in this tick's client list, covering players who
            // vanished without PlayerLeft.
            lock (ConfigLock) foreach (var gone in States.Keys.Where(x => !live.Contains(x)).ToList()) States.Remove(gone);
        }

        private static void ObserveActivity(State st, EntityPlayer player, long now, int graceMinutes)
        {
            if (player == null) return;
            try
            {
                var pos = player.GetPosition();
                // A squared distance of 4 means movement of at least 2 units counts as activity.
                // The first observation only records the position.
                if (st.HasPosition && (pos - st.Position).sqrMagnitude >= 4)
                { st.LastActivityMs = now; st.Signals.Add("movement"); st.AfkStrikes = 0; }
                st.Position = pos; st.HasPosition = true;
            }
            catch { }
            var digest = InventoryDigest(player);
            // Both digests must be non-empty before a difference counts, so an unreadable or
            // first-seen inventory never looks like activity.
            if (st.InventoryDigest.Length > 0 && digest.Length > 0 && !string.Equals(st.InventoryDigest, digest, StringComparison.Ordinal))
            { st.LastActivityMs = now; st.Signals.Add("inventory"); st.AfkStrikes = 0; }
            if (digest.Length > 0) st.InventoryDigest = digest;
            if (CraftOrMenuActive(player))
            { st.GraceUntilMs = Math.Max(st.GraceUntilMs, now + graceMinutes * 60000L); st.Signals.Add("craft_or_menu"); }
        }

        private static bool IsExempt(ClientInfo ci, HashSet<string> exempt)
        {
            // Matches the platform id first and then the cross-platform id. An error reading the
            // latter counts as not exempt.
            if (exempt.Contains(Id(ci))) return true;
            try
            {
                var cross = ci.CrossplatformId?.ReadablePlatformUserIdentifier;
                if (!string.IsNullOrWhiteSpace(cross) && exempt.Contains(cross)) return true;
            }
            catch { }
            return false;
        }

        private static string InventoryDigest(EntityPlayer player)
        {
            try
            {
                var inv = player.inventory;
                if (inv == null) return "";
                var hand = inv.holdingItemItemValue;
                // The digest joins the held item's text with the "bag" and "items" collection
                // counts, so it changes when the held item changes or a count changes.
                return (hand == null ? "" : hand.ToString()) + ":" + ReadCount(inv, "bag") + ":" + ReadCount(inv, "items");
            }
            catch { return ""; }
        }

        private static int ReadCount(object target, string name)
        {
            try
            {
                var t = target.GetType();
                // Looks for a field first and then a property, public or not. Anything that isn't
                // an ICollection yields -1.
                var value = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target)
                    ?? t.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target, null);
                if (value is System.Collections.ICollection c) return c.Count;
            }
            catch { }
            return -1;
        }

        private static bool CraftOrMenuActive(EntityPlayer player)
        {
            try
            {
                // The first name that exposes a true parameterless bool method, or a true bool
                // property, wins. Any exception means false.
                foreach (var name in new[] { "IsInMenu", "IsUsingUI", "IsCrafting" })
                {
                    var m = player.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m != null && m.ReturnType == typeof(bool) && (bool)m.Invoke(player, null)) return true;
                    var p = player.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (p != null && p.PropertyType == typeof(bool) && (bool)p.GetValue(player, null)) return true;
                }
            }
            catch { }
            return false;
        }

        private static void EvaluatePing(ClientInfo ci, string id, State st, SyncSafetyPolicyRequest cfg, long now)
        {
            var rule = cfg.HighPing;
            // Clears the ping window and flags. Tick only calls this when the rule is on.
            if (rule.Mode == "off") { st.Pings.Clear(); st.HighStrikes = 0; st.HighActive = false; return; }
            var sample = ci.ping;
            // Negative ping readings are skipped without touching the window.
            if (sample < 0) return;
            st.Pings.Enqueue(sample);
            while (st.Pings.Count > rule.WindowSamples) st.Pings.Dequeue();
            // No verdict until the window is full. For example, 5 samples at 10 s each means about
            // 50 s before the first judgement.
            if (st.Pings.Count < rule.WindowSamples) return;
            var avg = (int)Math.Round(st.Pings.Average());
            var peak = st.Pings.Max();
            // Averages between recovery and threshold leave strikes unchanged. For example, with
            // threshold 300 and recovery 200, an average of 250 neither adds nor clears strikes.
            if (avg >= cfg.HighPingThresholdMs) st.HighStrikes++;
            else if (avg <= cfg.HighPingRecoveryMs) st.HighStrikes = 0;
            // A recovery event is sent only after a flagged period, and only once.
            if (st.HighActive && avg <= cfg.HighPingRecoveryMs)
            {
                st.HighActive = false;
                Emit(ci, id, "high_ping", rule.Mode, "recovered", st, avg, peak, null, "rolling average recovered");
            }
            // Acting needs enough strikes and an elapsed cooldown. Resetting strikes afterwards
            // means the next action must build strikes again.
            if (st.HighStrikes < rule.StrikeSamples || now - st.LastHighActionMs < rule.CooldownSeconds * 1000L) return;
            st.HighActive = true; st.LastHighActionMs = now; st.HighStrikes = 0;
            Act(ci, id, "high_ping", rule, st, avg, peak, null, "rolling average exceeded threshold");
        }

        private static void EvaluateAfk(ClientInfo ci, string id, State st, SyncSafetyPolicyRequest cfg, long now)
        {
            var rule = cfg.Afk;
            if (rule.Mode == "off") { st.AfkStrikes = 0; st.AfkActive = false; return; }
            // An active craft or menu grace window counts as recent activity.
            var lastInteresting = Math.Max(st.LastActivityMs, st.GraceUntilMs);
            var idle = (int)Math.Max(0, (now - lastInteresting) / 1000L);
            // For example, AfkMinutes 30 needs 1800 idle seconds per strike. Any shorter idle
            // clears the strikes.
            if (idle >= cfg.AfkMinutes * 60) st.AfkStrikes++; else st.AfkStrikes = 0;
            // Recovery needs idle below half the limit, for example under 900 s for a 30-minute
            // limit, which stops the flag from flapping at the edge.
            if (st.AfkActive && idle < cfg.AfkMinutes * 30)
            {
                st.AfkActive = false;
                Emit(ci, id, "afk", rule.Mode, "recovered", st, null, null, idle, "multi-signal activity resumed");
            }
            // The same strike and cooldown gate as for ping. AFK strikes are also reset by any
            // activity signal.
            if (st.AfkStrikes < rule.StrikeSamples || now - st.LastAfkActionMs < rule.CooldownSeconds * 1000L) return;
            st.AfkActive = true; st.LastAfkActionMs = now; st.AfkStrikes = 0;
            Act(ci, id, "afk", rule, st, null, null, idle, "no movement, chat, combat, command, inventory, build, craft or menu signal");
        }

        private static void Act(ClientInfo ci, string id, string kind, SafetyRuleWire rule, State st, int? avg, int? peak, int? idle, string reason)
        {
            // "observe" only reports. "warn" whispers, and "enforce" whispers and then kicks.
            var action = "observed";
            if (rule.Mode is "warn" or "enforce")
            {
                action = rule.Mode == "enforce" ? "kicked" : "warned";
                // An empty template falls back to a built-in message for each kind.
                var message = rule.WarningTemplate.Length > 0 ? rule.WarningTemplate : kind == "afk" ? "You appear inactive. Please resume activity." : "Your connection latency is persistently high.";
                try { ChatNative.Whisper(ci, "CylaLix", message); } catch { }
                if (rule.Mode == "enforce")
                {
                    var reasonText = rule.KickReason.Length > 0 ? rule.KickReason : kind == "afk" ? "Removed for inactivity" : "Removed for persistently high latency";
                    try { GameUtils.KickPlayerForClientInfo(ci, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default, reasonText)); }
                    catch (Exception ex) { action = "warned"; reason += "; kick failed: " + ex.GetType().Name; }
                }
            }
            Emit(ci, id, kind, rule.Mode, action, st, avg, peak, idle, reason);
        }

        private static void Emit(ClientInfo ci, string id, string kind, string mode, string action, State st, int? avg, int? peak, int? idle, string reason)
        {
            var now = Now();
            // At most 16 signals are sent, in sorted order. Clearing them means each event reports
            // only signals gathered since the previous event, recovery events included.
            var signals = st.Signals.OrderBy(x => x).Take(16).ToArray();
            st.Signals.Clear();
            // The RequestKey combines kind, id and the millisecond timestamp. SampleCount is the
            // ping window size for ping events and 1 for AFK events.
            var e = new SafetyIncidentEvent
            {
                RequestKey = $"safety:{kind}:{id}:{now}",
                TimestampUnixMs = now,
                PlatformId = id,
                Name = ci.playerName ?? "",
                Kind = kind,
                Mode = mode,
                Action = action,
                SampleCount = kind == "high_ping" ? st.Pings.Count : 1,
                AveragePingMs = avg,
                PeakPingMs = peak,
                IdleSeconds = idle,
                Signals = signals,
                Reason = reason
            };
            AgentMod.RaiseSafetyIncident(e);
        }

        /// <summary>
        /// Per-player tracking. All times are Unix milliseconds, and zero means never.
        /// </summary>
        private sealed class State
        {
            public long LastActivityMs;
            public long GraceUntilMs;
            public long LastActivitySampleMs;
            public long LastHighSampleMs;
            public long LastAfkSampleMs;
            public long LastHighActionMs;
            public long LastAfkActionMs;
            public Vector3 Position;
            public bool HasPosition;
            public int HighStrikes;
            public int AfkStrikes;
            public bool HighActive;
            public bool AfkActive;
            public string InventoryDigest = "";
            public readonly Queue<int> Pings = new Queue<int>();
            public readonly HashSet<string> Signals = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
