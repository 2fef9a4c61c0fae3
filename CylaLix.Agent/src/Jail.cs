using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// In-game jail: a set jail spot + timed arrests. A jailed player who spawns in
    /// or drifts away is set straight back inside until their timer runs out or an
    /// admin frees them. State persists to jail.json so a restart doesn't spring anyone.
    ///
    /// Thread model: the ~10 s tick lives in an async task and is marshalled via
    /// MainThread.Run(). The plain <c>lock (_sync)</c> below guards the store.
    /// </summary>
    public static class Jail
    {
        /// <summary>
        /// Serialized shape of jail.json; JailPos is either null or exactly three ints, and Players
        /// is never null once loaded.
        /// </summary>
        public sealed class Store
        {
            [JsonProperty("jailPos")] public int[] JailPos { get; set; }                                  // [x,y,z]
            /// <summary>
            /// Release time is stored as UTC DateTime ticks; 0 means no automatic expiry.
            /// </summary>
            [JsonProperty("players")] public Dictionary<string, long> Players { get; set; }              // platformid -> release ticks (0 = permanent)
                = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaced wholesale under _sync after each successful persist, never edited in place,
        /// except for the expiry removal in IsJailed.
        /// </summary>
        static Store _store = new Store();
        static readonly object _sync = new object();
        static string _primary, _backup, _legacyBackup;
        static CancellationTokenSource _tick;
        /// <summary>
        /// Compared with the straight-line distance to the jail spot, so a player 6.0 m or closer
        /// is left alone.
        /// </summary>
        const double WanderRadius = 6.0;   // metres drifted before yanking back

        // ---- lifecycle ------------------------------------------------------

        public static void Initialize(string modFolder)
        {
            try
            {
                _primary = Path.Combine(modFolder, "jail.json");
                _backup = CylaLixPaths.DataFile(modFolder, "jail.json");
                _legacyBackup = CylaLixPaths.LegacyServerRootFile(modFolder, "jail.json");
                Load();
                StartTick();
            }
            catch (Exception ex) { Log.Warning("[CylaLix] Jail init failed: " + ex.Message); }
        }

        // ---- persistence ----------------------------------------------------

        public static void Load()
        {
            // Candidates are tried in order and the first file that parses and validates wins. If
            // all fail, the current _store stays, which is empty on first start.
            lock (_sync)
                foreach (var path in PlayerStateFiles.ReadCandidates(_primary, _backup, _legacyBackup))
                    try
                    {
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                        var loaded = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));
                        if (loaded != null)
                        {
                            // A bad file throws so that the catch logs it and the next candidate
                            // is tried.
                            if (loaded.Players == null || (loaded.JailPos != null && loaded.JailPos.Length != 3))
                                throw new JsonSerializationException("invalid jail store");
                            // Re-wraps the dictionary because Json.NET builds it with the default
                            // case-sensitive comparer, and lookups here ignore case.
                            loaded.Players = new Dictionary<string, long>(
                                loaded.Players, StringComparer.OrdinalIgnoreCase);
                            _store = loaded;
                            return;
                        }
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] Jail load (" + path + "): " + ex.Message); }
        }

        public static void Save()
        {
            lock (_sync) { Persist(_store); }
        }

        static void Persist(Store store)
        {
            PlayerStateFiles.Write(JsonConvert.SerializeObject(store, Formatting.Indented),
                _primary, _backup, "Jail");
        }

        /// <summary>Shallow copy for the build-persist-swap transaction. Snapshot never
        /// aliases the Players dictionary.</summary>
        static Store CopyStore() => new Store
        {
            JailPos = _store.JailPos == null ? null : (int[])_store.JailPos.Clone(),
            Players = new Dictionary<string, long>(_store.Players, StringComparer.OrdinalIgnoreCase),
        };

        /// <summary>Compact store JSON for the web panel's jailpos/player overview
        /// ({"jailPos":[x,y,z]|null,"players":{platformid:releaseTicks}}).</summary>
        public static string ExportJson()
        {
            lock (_sync) { return JsonConvert.SerializeObject(_store, Formatting.None); }
        }

        /// <summary>
        /// Clears every sentence but keeps the jail spot. The swap happens only after ReplaceStore
        /// returns, so a failed write leaves memory unchanged.
        /// </summary>
        internal static void ResetPlayerData()
        {
            lock (_sync)
            {
                var updated = CopyStore();
                updated.Players.Clear();
                PlayerDataReset.ReplaceStore(
                    JsonConvert.SerializeObject(updated), _primary, _backup, _legacyBackup);
                _store = updated;
            }
        }

        /// <summary>
        /// Merge a jail backup. Records are (platformId, releaseTicks). Unknown players
        /// are added; a permanent sentence in the backup replaces an existing timed one.
        /// Replace clears the jail board first when true.
        /// Returns how many player records changed.
        /// </summary>
        public static int ImportJson(string json, bool replace)
        {
            Store incoming;
            try { incoming = JsonConvert.DeserializeObject<Store>(json); }
            catch (Exception ex) { Log.Warning("[CylaLix] Jail ImportJson parse: " + ex.Message); return 0; }
            if (incoming == null) return 0;

            int changed = 0;
            lock (_sync)
            {
                // Works on a copy so that a throwing Persist leaves _store as it was.
                var updated = CopyStore();
                // Ignores a malformed jail position instead of rejecting the whole import.
                if (incoming.JailPos != null && incoming.JailPos.Length == 3)
                    updated.JailPos = incoming.JailPos;
                // With replace, every incoming record counts as changed because the board starts
                // empty.
                if (replace) updated.Players.Clear();
                if (incoming.Players != null)
                    foreach (var kv in incoming.Players)
                    {
                        if (string.IsNullOrEmpty(kv.Key)) continue;
                        // Merge rule: a new player is added. An existing timed sentence becomes
                        // permanent only when the incoming value is 0. Otherwise the existing
                        // value wins, even if the incoming timed value is longer.
                        if (!updated.Players.TryGetValue(kv.Key, out var existing))
                        { updated.Players[kv.Key] = kv.Value; ++changed; }
                        else if (kv.Value == 0 && existing != 0)
                        { updated.Players[kv.Key] = 0; ++changed; }
                    }
                // Persists before swapping, so memory never shows state that wasn't written.
                Persist(updated);
                _store = updated;
            }
            return changed;
        }

        /// <summary>Where jailed players get frog-marched to. Null until 'jailpos' is set.</summary>
        public static Vector3i? JailPos
        {
            get
            {
                lock (_sync)
                {
                    if (_store.JailPos == null || _store.JailPos.Length != 3) return null;
                    return new Vector3i(_store.JailPos[0], _store.JailPos[1], _store.JailPos[2]);
                }
            }
        }

        public static void SetJailPos(int x, int y, int z)
        {
            lock (_sync)
            {
                var updated = CopyStore();
                updated.JailPos = new[] { x, y, z };
                Persist(updated);
                _store = updated;
            }
        }

        // ---- arrest / release ------------------------------------------------

        /// <summary>
        /// Jail a player for <paramref name="minutes"/> (0 = until an admin releases them — won't expire on its own).
        /// Teleports them in immediately. Returns false + err if the jail position hasn't been set.
        /// </summary>
        public static bool Arrest(ClientInfo ci, int minutes, out string err)
        {
            err = "";
            // Read before taking _sync, because the JailPos getter takes the same lock.
            var jp = JailPos;
            if (!jp.HasValue) { err = "jail position not set (use 'jailpos <x> <y> <z>' first)"; return false; }

            // A client without a platform id is stored under the empty-string key.
            string pid = ci.PlatformId?.ReadablePlatformUserIdentifier ?? "";
            // For example, minutes = 30 stores now + 30 min in UTC ticks. Zero or negative minutes
            // mean permanent.
            long until = minutes > 0 ? DateTime.UtcNow.AddMinutes(minutes).Ticks : 0;
            lock (_sync)
            {
                var updated = CopyStore();
                updated.Players[pid] = until;
                Persist(updated);
                _store = updated;
            }

            // Runs outside the lock. It must be called on the main thread, per TeleportTo.
            TeleportTo(ci, jp.Value);
            ChatNative.Whisper(ci, "Jail",
                minutes > 0
                    ? string.Format("Behind bars for {0} minute(s). Sit tight, survivor.", minutes)
                    : "Behind bars until an admin springs you. Sit tight.");
            return true;
        }

        /// <summary>Set a jailed player free. False if they weren't jailed.</summary>
        public static bool Release(string platformId)
        {
            lock (_sync)
            {
                if (!_store.Players.ContainsKey(platformId)) return false;
                var updated = CopyStore();
                updated.Players.Remove(platformId);
                Persist(updated);
                _store = updated;
                return true;
            }
        }

        public static bool IsJailed(string platformId)
        {
            lock (_sync)
            {
                if (!_store.Players.TryGetValue(platformId, out long until)) return false;
                // Expiry check: the player is released once the UTC tick count reaches the stored
                // value. A value of 0 never expires.
                if (until != 0 && DateTime.UtcNow.Ticks >= until)
                {
                    // Removes in place without persisting, so the file keeps the record until the
                    // next Save or store swap.
                    _store.Players.Remove(platformId);   // timed out — let them go
                    return false;
                }
                return true;
            }
        }

        /// <summary>Puts a jailed player straight back in the jail when they spawn in.</summary>
        public static void OnPlayerSpawned(ClientInfo ci)
        {
            // Stands aside while the Prisma compatibility mode is on.
            if (PrismaCompat.Enabled) return;
            var jp = JailPos;
            if (!jp.HasValue || ci == null) return;
            if (IsJailed(ci.PlatformId?.ReadablePlatformUserIdentifier ?? "")) TeleportTo(ci, jp.Value);
        }

        /// <summary>teleportplayer through the native sdtd command path. Must run on main thread.</summary>
        static void TeleportTo(ClientInfo ci, Vector3i p)
        {
            try { SdtdConsole.Instance.ExecuteSync(string.Format("teleportplayer {0} {1} {2} {3}", ci.entityId, p.x, p.y, p.z), null); }
            catch { /* player gone mid-command */ }
        }

        // ---- background enforcement tick -------------------------------------

        static void StartTick()
        {
            // Cancels any earlier loop so a second Initialize doesn't run two ticks.
            _tick?.Cancel();
            _tick = new CancellationTokenSource();
            var ct = _tick.Token;
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // Cancellable wait: a plugin reload stops this stray task
                    // instead of stacking a second loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
                    catch { break; }
                    // TickOnce touches the world and sends console commands, so it is marshalled
                    // to the main thread.
                    try { MainThread.Run(TickOnce); } catch { }
                }
            });
        }

        /// <summary>One enforcement pass (main thread). Re-jails drifters, sets expired sentences free.</summary>
        static void TickOnce()
        {
            if (PrismaCompat.Enabled) return;
            var jp = JailPos;
            if (!jp.HasValue) return;

            List<string> keys;
            // Snapshot of the keys, because IsJailed may remove entries while the loop runs.
            lock (_sync) keys = new List<string>(_store.Players.Keys);

            foreach (var pid in keys)
            {
                var online = FindOnline(pid);
                // IsJailed also prunes expired entries, so this call must come before the
                // enforcement below.
                if (!IsJailed(pid))            // expired (also removes it)
                {
                    if (online != null)
                    {
                        ChatNative.Whisper(online, "Jail", "Time served — you're free. Stay out of trouble out there.");
                        // Persists the removal only when the freed player is online. Expired
                        // offline records are dropped from memory but stay in the file until some
                        // later save.
                        Save();
                    }
                    continue;
                }
                if (online == null) continue;    // offline → re-jailed on next spawn
                try
                {
                    if (GameManager.Instance.World.Players.dict.TryGetValue(online.entityId, out EntityPlayer ep) && ep != null)
                    {
                        // Aims at the block coordinates as-is, with no half-block centring.
                        var jpV = new Vector3((float)jp.Value.x, (float)jp.Value.y, (float)jp.Value.z);
                        if (Vector3.Distance(ep.position, jpV) > WanderRadius)
                            TeleportTo(online, jp.Value);
                    }
                }
                catch { /* player gone */ }
            }
        }

        static ClientInfo FindOnline(string pid)
        {
            try
            {
                // Matches either the platform id or the internal id, because records may have been
                // keyed by either.
                return SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List
                    .FirstOrDefault(c => c?.PlatformId?.ReadablePlatformUserIdentifier == pid
                                      || c?.InternalId?.ReadablePlatformUserIdentifier == pid);
            }
            catch { return null; }
        }
    }
}
