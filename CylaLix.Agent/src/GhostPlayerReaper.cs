using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace CylaLix.Agent
{
    /// <summary>
    /// Removes "ghost players": clients that hold a ClientInfo slot on the server
    /// but whose peer has been gone for a while (ping == -1). They occupy a slot
    /// until the server is restarted.
    ///
    /// Candidates come from vanilla LiteNetLib "requested for unknown client …
    /// ClientNumber='N'" warnings and from a periodic ConnectionManager.Clients.List
    /// snapshot. A confirmed rule then decides:
    ///   • loginDone AND peer-gone for ≥4s (not disconnecting) → kick;
    ///   • phantom slot that NEVER logged in (loginDone false) peer-gone ≥90s;
    ///   • stuck `disconnecting` peer-gone ≥15s.
    /// Uses the game's native world.RemoveEntity, ConnectionManager.DisconnectClient
    /// and Clients.Remove.
    /// Fork-hygiene comments mark VANILLA_BASELINE vs RB_ADDITION.
    /// </summary>
    public static class GhostPlayerReaper
    {
        /// <summary>
        /// Kept for the SetEnabled signature; the graceSeconds argument passed there is never read,
        /// so the wait times come only from the constants below.
        /// </summary>
        public const int DefaultGraceSeconds = 0;
        private const int IntervalMs = 3000;        // periodic authoritative check
        /// <summary>
        /// Shortest wait of the three rules; it applies only once loginDone is true and the client
        /// is not disconnecting.
        /// </summary>
        private const long ConfirmAfterMs = 4000;   // peer-gone while loginDone+ping<0 before kick
        private const long StuckDisconnectConfirmMs = 15000; // mid-disconnect + peer-gone for this long → kick
        private const long PhantomConfirmMs = 90000; // loginDone=false + peer-gone slot never logged in → kick
        /// <summary>
        /// Checked against _lastActionMs, which is only cleared by disabling, so a reused client
        /// number that turns ghost within 20s of the last kick is not kicked again in that cycle.
        /// </summary>
        private const long KickCooldownMs = 20000;  // don't re-kick same client within this

        private static Thread _thread;
        private static volatile bool _running;
        private static volatile bool _enabled = true;
        private static readonly object _lock = new object();

        // clientNumber -> last kick time
        private static readonly Dictionary<int, long> _lastActionMs = new Dictionary<int, long>();
        // clientNumber -> firstSeenUnixMs while peer-gone
        private static readonly Dictionary<int, long> _candidateSinceMs = new Dictionary<int, long>();

        private static readonly Regex UnknownClientLine = new Regex(
            @"requested for unknown client.*?ClientNumber='(?<cn>-?\d+)'",
            RegexOptions.Compiled);

        // RB_ADDITION: when the reaper kicks a ghost it records the kicked client's
        // identity here for a short window so a later lookup can tell that the
        // teardown was caused by the reaper.
        // Keyed by whatever identity we have: platformId, ClientNumber, or name.
        private static readonly Dictionary<string, long> _reaperKickKeys = new Dictionary<string, long>();
        private static readonly object _reaperKickLock = new object();
        /// <summary>
        /// A recorded kick answers WasReaperKick for this long; older entries are purged on the
        /// next call.
        /// </summary>
        private const long ReaperKickTtlMs = 60000;

        // ---------------------------------------------------------------- API

        public static void SetEnabled(bool enabled, int graceSeconds)
        {
            // Volatile so the worker thread and OnLog see the change without taking _lock.
            _enabled = enabled;
            Log.Out("[CylaLix] GhostPlayerReaper: " + (enabled ? "ENABLED" : "DISABLED")
                    + " by Service (warning candidates and periodic peer-gone checks).");
            if (!enabled)
            {
                // Clearing on disable means that, once re-enabled, every client starts a fresh
                // peer-gone streak instead of being kicked at once on an old timestamp.
                lock (_lock)
                {
                    _lastActionMs.Clear();
                    _candidateSinceMs.Clear();
                }
            }
        }

        public static void Start()
        {
            // This check-then-set is not atomic, so Start is assumed to be called from one thread
            // only.
            if (_running) { return; }
            _running = true;
            // Subscribed before the thread starts so warnings logged during the first interval are
            // not missed.
            Log.LogCallbacksExtended += OnLog;          // seed candidate set from warnings
            _thread = new Thread(Loop) { IsBackground = true, Name = "CylaLix.GhostPlayerReaper" };
            _thread.Start();
            Log.Out("[CylaLix] GhostPlayerReaper started — tracks warning candidates and "
                    + "peer-gone snapshots; confirms state before disconnecting.");
        }

        public static void Stop()
        {
            // The worker exits after its current sleep, up to IntervalMs later; Stop does not join
            // it.
            _running = false;
            try { Log.LogCallbacksExtended -= OnLog; } catch { }
            _thread = null;
        }

        // ------------------------------------------------------------- worker

        // Very cheap: only mark candidates on "unknown client" warnings.
        // No GameManager / Clients scans on this thread.
        private static void OnLog(string formatted, string plain, string trace,
                                  UnityEngine.LogType type, DateTime ts, long uptime)
        {
            try
            {
                // The substring test before the regex keeps the common case, every unrelated log
                // line, to one ordinal scan.
                if (!_enabled || string.IsNullOrEmpty(plain)) { return; }
                if (plain.IndexOf("requested for unknown client", StringComparison.Ordinal) < 0)
                {
                    return;
                }
                Match m = UnknownClientLine.Match(plain);
                if (!m.Success) { return; }
                // The pattern allows a leading minus, so negative client numbers also become
                // candidates; they are dropped on the next pass when no matching client is found.
                if (!int.TryParse(m.Groups["cn"].Value, out int cn)) { return; }

                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (_lock)
                {
                    // Only the first sighting is stored, so repeated warnings never restart the
                    // streak that the confirm timers measure.
                    if (!_candidateSinceMs.ContainsKey(cn))
                    {
                        _candidateSinceMs[cn] = now;
                    }
                }
            }
            catch { }
        }

        private static void Loop()
        {
            while (_running)
            {
                try
                {
                    if (_enabled)
                    {
                        // All ClientInfo reads and kicks happen on the game's main thread; this
                        // thread only schedules the work and sleeps.
                        MainThread.Run(ProcessOnMainThread);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("[CylaLix] GhostPlayerReaper worker: " + e.Message);
                }
                Thread.Sleep(IntervalMs);
            }
        }

        private static void ProcessOnMainThread()
        {
            ReadOnlyCollection<ClientInfo> list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
            if (list == null) { return; }

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The copy keeps the decisions below working on one consistent list even if DoKick
            // removes clients from the live collection.
            List<ClientInfo> snap = list.ToList();

            // RB_ADDITION (independent identification): do not depend on seeing a
            // warning. Every peer-gone client becomes a candidate directly from the
            // snapshot; the rules below decide which to kick:
            //   ghost rule (loginDone): peer-gone, not disconnecting, ≥4s.
            //   phantom  (loginDone=false): slot never logged in, peer-gone ≥90s.
            //   stuck disconnecting: mid-disconnect + peer-gone ≥15s.
            foreach (ClientInfo c in snap)
            {
                if (c == null) { continue; }
                if (c.ping == -1) // peer gone
                {
                    lock (_lock)
                    {
                        if (!_candidateSinceMs.ContainsKey(c.ClientNumber))
                        {
                            _candidateSinceMs[c.ClientNumber] = now;
                        }
                    }
                }
            }

            List<int> candidates;
            // Keys are copied so entries can be removed while looping; each is re-read under the
            // lock because OnLog may have changed the map in between.
            lock (_lock) { candidates = _candidateSinceMs.Keys.ToList(); }

            foreach (int cn in candidates)
            {
                long since;
                lock (_lock)
                {
                    if (!_candidateSinceMs.TryGetValue(cn, out since)) { continue; }
                }

                ClientInfo c = snap.FirstOrDefault(x => x != null && x.ClientNumber == cn);
                bool dropCandidate = false;   // not (still) peer-gone → drop seen candidate
                bool kick = false;
                string reason = null;
                // Example: first seen peer-gone at 10000 ms and now 14500 ms gives a 4500 ms
                // streak, enough for the ghost rule but not for the 15s or 90s rules.
                long streakMs = now - since;

                if (c == null)
                {
                    // Candidates that came from a warning for a client number not in the table
                    // also end up here and are dropped.
                    dropCandidate = true;     // gone by itself
                }
                else if (c.ping != -1)
                {
                    dropCandidate = true;     // alive
                }
                else if (!c.loginDone)
                {
                    // RB_ADDITION (phantom slot). A client that holds a ClientInfo
                    // slot but never completed login yet stays peer-gone is a
                    // phantom slot; the ghost rule below requires loginDone, so it
                    // would otherwise occupy a client number forever.
                    if (streakMs >= PhantomConfirmMs)
                    {
                        kick = true;
                        reason = $"phantom slot (never logged in) peer-gone ≥{PhantomConfirmMs/1000}s";
                    }
                }
                else if (c.disconnecting)
                {
                    // RB_ADDITION (stuck mid-disconnect). If the vanilla disconnect
                    // stalls, disconnecting stays true while the ClientInfo stays in
                    // the client list. A disconnecting client that has been
                    // peer-gone for ≥15s is stuck → kick.
                    if (streakMs >= StuckDisconnectConfirmMs)
                    {
                        kick = true;
                        reason = $"stuck mid-disconnect (vanilla DisconnectClient failed) ≥{StuckDisconnectConfirmMs/1000}s";
                    }
                }
                else if (streakMs >= ConfirmAfterMs)
                {
                    // RB_ADDITION (confirmed ghost, platform-agnostic). loginDone
                    // (has entered the game) + peer-gone for ≥4s.
                    kick = true;
                    // This rule is reached only when loginDone is true and disconnecting is false.
                    reason = $"confirmed ghost: loginDone + peer-gone ≥{ConfirmAfterMs}ms";
                }

                if (dropCandidate)
                {
                    lock (_lock) { _candidateSinceMs.Remove(cn); }
                    continue;
                }

                if (kick)
                {
                    lock (_lock)
                    {
                        // The candidate is removed even when the cooldown skips the kick, so a
                        // still-gone client must build a new streak before being tried again.
                        _candidateSinceMs.Remove(cn);
                        // cooldown
                        if (_lastActionMs.TryGetValue(cn, out long last) && now - last < KickCooldownMs)
                        {
                            continue;
                        }
                        _lastActionMs[cn] = now;
                    }
                    DoKick(c, reason);
                }
            }
        }

        private static IEnumerable<string> KeysFor(ClientInfo c)
        {
            // Key formats here must match the ones WasReaperKick builds, or the lookup can never
            // match.
            string pid = c.PlatformId?.ReadablePlatformUserIdentifier;
            if (!string.IsNullOrEmpty(pid)) { yield return pid; }
            yield return "cn:" + c.ClientNumber;
            if (!string.IsNullOrEmpty(c.playerName)) { yield return "name:" + c.playerName; }
        }

        // RB_ADDITION: returns true if this client was just kicked by the reaper,
        // and consumes the matching entries. Entries expire after ~60s.
        public static bool WasReaperKick(string platformId, int clientNumber, string name)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            List<string> keys = new List<string>(3);
            if (!string.IsNullOrEmpty(platformId)) { keys.Add(platformId); }
            keys.Add("cn:" + clientNumber);
            if (!string.IsNullOrEmpty(name)) { keys.Add("name:" + name); }
            lock (_reaperKickLock)
            {
                if (_reaperKickKeys.Count > 0)
                {
                    // Expired entries are purged first so the map cannot grow without bound from
                    // kicks that are never looked up.
                    foreach (string k in _reaperKickKeys.Where(kv => now - kv.Value > ReaperKickTtlMs)
                                                        .Select(kv => kv.Key).ToList())
                    {
                        _reaperKickKeys.Remove(k);
                    }
                }
                bool match = false;
                foreach (string k in keys)
                {
                    if (_reaperKickKeys.TryGetValue(k, out long at) && now - at <= ReaperKickTtlMs)
                    {
                        match = true;
                    }
                }
                if (match)
                {
                    // A match on any one key consumes all of the caller's keys, so each kick is
                    // reported once.
                    foreach (string k in keys) { _reaperKickKeys.Remove(k); }  // consume
                }
                return match;
            }
        }

        private static void DoKick(ClientInfo c, string reason)
        {
            // Copied before teardown because the log lines after step 2 still need these values.
            int entityId = c.entityId;
            int cn = c.ClientNumber;
            // RB_ADDITION: record that this client identity was kicked by us.
            long kickNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Recorded before any teardown step so that a lookup triggered during DisconnectClient
            // already sees the kick.
            lock (_reaperKickLock)
            {
                foreach (string k in KeysFor(c))
                {
                    _reaperKickKeys[k] = kickNow;
                }
            }
            Log.Warning($"[CylaLix] GhostPlayerReaper: kicking ghost client #{cn} "
                        + $"(name='{c.playerName}', {c.InternalId?.CombinedString}, entityId={entityId}) — {reason}.");

            // 1) remove entity the server still tracks (native)
            if (entityId >= 0)
            {
                try
                {
                    World world = GameManager.Instance?.World;
                    if (world != null && world.GetEntity(entityId) != null)
                    {
                        // Guarded by GetEntity so that an entity already gone is not removed
                        // twice.
                        world.RemoveEntity(entityId, EnumRemoveEntityReason.Unloaded);
                    }
                }
                catch (Exception rex)
                {
                    Log.Warning($"[CylaLix] GhostPlayerReaper.RemoveEntity({entityId}): {rex}");
                }
            }

            // 2) disconnect that client (native)
            try { SingletonMonoBehaviour<ConnectionManager>.Instance.DisconnectClient(c, false, false); }
            catch (Exception dex) { Log.Warning($"[CylaLix] GhostPlayerReaper.DisconnectClient(#{cn}): {dex}"); }

            // 3) RB_ADDITION (client-number leak). If the vanilla disconnect left
            //    the ClientInfo in the client table, force-remove it so its client
            //    number is freed.
            try
            {
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                // The force-free runs only if DisconnectClient left the ClientInfo in place, so a
                // normal disconnect is not repeated.
                if (cm?.Clients != null && cm.Clients.Contains(c))
                {
                    ForceRemoveClientInfo(c);
                    Log.Warning($"[CylaLix] GhostPlayerReaper: vanilla disconnect left client #{cn} in the table — force-freed the slot.");
                }
            }
            catch (Exception vfex) { Log.Warning($"[CylaLix] GhostPlayerReaper.ForceRemove(#{cn}): {vfex}"); }
        }

        // RB_ADDITION: forcibly remove a ClientInfo from the server's client table so
        // its client number becomes reusable: Clients.Remove, disconnecting=true,
        // network.DropClient.
        private static void ForceRemoveClientInfo(ClientInfo c)
        {
            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Each step has its own try so that a failure in one still lets the others run.
            try { cm?.Clients?.Remove(c); }
            catch (Exception ex) { Log.Warning($"[CylaLix] GhostPlayerReaper.Clients.Remove: {ex}"); }
            try
            {
                c.disconnecting = true;
            }
            catch { }
            try { c.network?.DropClient(c, false); }
            catch (Exception ex) { Log.Warning($"[CylaLix] GhostPlayerReaper.DropClient: {ex}"); }
        }

        // RB_ADDITION. Startup-only, gated self-test: (a) the ghost-warning regex
        // parses a sample "requested for unknown client … ClientNumber='1'" line,
        // and (b) the forced-teardown helper removes a synthetic ClientInfo from
        // the client table.
        // Runs only if the RB_GHOST_SELFTEST env var is "1" or a file of that name
        // exists in the mod folder.
        public static void RunSelfTestIfEnabled(string modFolder)
        {
            // Only the exact string "1" enables the test; any other value falls through to the
            // file marker.
            bool enabled = string.Equals(Environment.GetEnvironmentVariable("RB_GHOST_SELFTEST"), "1",
                                         StringComparison.Ordinal);
            if (!enabled)
            {
                // file marker works without env var across hosts
                try
                {
                    if (!string.IsNullOrEmpty(modFolder)
                        && System.IO.File.Exists(System.IO.Path.Combine(modFolder, "RB_GHOST_SELFTEST")))
                    {
                        enabled = true;
                    }
                }
                catch { }
            }
            if (!enabled)
            {
                return;
            }
            try
            {
                // (a) parser
                Match m = UnknownClientLine.Match(
                    $"NET: LiteNetLib: IP requested for unknown client EntityID=6865, PltfmId='Steam_00000000000000000', CrossId='EOS_x', OwnerID='Steam_x', PlayerName='SamplePlayer', ClientNumber='1'");
                Log.Out($"[CylaLix] RB-GHOSTTEST: regex on sample → match={m.Success} "
                        + $"ClientNumber='{(m.Success ? m.Groups["cn"].Value : "?")}' (expect 1).");
                Match nm = UnknownClientLine.Match(
                    $"Player connected, clientNumber='1', name='RealPlayer'");
                Log.Out($"[CylaLix] RB-GHOSTTEST: regex on a normal connect line → match={nm.Success} (expect False).");

                // (b) on the main thread: insert a synthetic ClientInfo, run the
                // forced teardown on it and check that it left the table.
                MainThread.Run(() =>
                {
                    ClientInfoCollection cc = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients;
                    if (cc == null)
                    {
                        Log.Out("[CylaLix] RB-GHOSTTEST: ConnectionManager.Clients null — slot test skipped.");
                        return;
                    }
                    int before = cc.Count;
                    bool added = false, removed = false;
                    int afterAdd = before, countAfterRemove = before;
                    try
                    {
                        // entityId -1 keeps this synthetic client clear of the entity paths, and
                        // ping -1 with loginDone false matches the phantom shape.
                        ClientInfo synth = new ClientInfo { playerName = "RB_GHOST_SELFTEST", entityId = -1,
                                                            ping = -1, loginDone = false };
                        cc.Add(synth);
                        added = cc.Contains(synth);
                        afterAdd = cc.Count;
                        // exercise the same forced teardown the reaper applies to a
                        // confirmed ghost
                        ForceRemoveClientInfo(synth);
                        removed = !cc.Contains(synth);
                        countAfterRemove = cc.Count;
                    }
                    catch (Exception tex)
                    {
                        Log.Warning($"[CylaLix] RB-GHOSTTEST: synthetic-ghost teardown threw: {tex}");
                    }
                    // Pass also requires the count to return to its starting value, which catches
                    // a removal that took out some other entry.
                    bool pass = added && removed && countAfterRemove == before;
                    Log.Out($"[CylaLix] RB-GHOSTTEST: synthetic-ghost teardown — added={added} "
                            + $"(count {before}→{afterAdd}), removed={removed} (count {afterAdd}→{countAfterRemove}). "
                            + (pass ? "PASS" : "FAIL") + ".");
                    // report the ghost set the production reaper would also clear
                    ReadOnlyCollection<ClientInfo> l = cc.List;
                    int live = l?.Count ?? -1;
                    int ghosts = l == null ? 0 : l.Count(c => c != null && !c.disconnecting && c.ping == -1);
                    Log.Out($"[CylaLix] RB-GHOSTTEST: live clients={live}, peer-gone(ghosts)={ghosts}. "
                            + "Real path: OnLog parses ClientNumber → RemoveEntity + DisconnectClient + force-free slot. end.");
                });
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] RB-GHOSTTEST failed: " + e.Message);
            }
        }
    }
}
