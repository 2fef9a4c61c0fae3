/*
 * Keeps per-player chat overrides and an optional server chat name in one Store, loaded from the
 * first readable candidate file and written back on every change. All access goes through _sync.
 * Each mutator copies the store with CopyStore, edits the copy, persists it and only then swaps it
 * into _store. A Persist that throws therefore leaves the live state unchanged, and Entry objects
 * already returned by Get are never modified afterwards. Initialize must run first, since loading
 * and writing use the paths it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>Live per-player chat overrides (mute, display name, color).
    /// Persisted to chatState.json so they survive restart; also exported and
    /// imported as JSON.</summary>
    public static class ChatState
    {
        /// <summary>Mutable overrides for one player. Null/false = no override.</summary>
        public sealed class Entry
        {
            [JsonProperty("muted")]
            public bool Muted { get; set; }
            [JsonProperty("name")]
            public string NameOverride { get; set; }
            [JsonProperty("color")]
            public string Color { get; set; }

            /// <summary>
            /// The setters use this to drop entries that carry no override, so the player table
            /// holds only real overrides.
            /// </summary>
            public bool IsEmpty => !Muted && string.IsNullOrEmpty(NameOverride) && string.IsNullOrEmpty(Color);
        }

        /// <summary>Persistence container. `players` keeps the per-platform
        /// mute/name/color table. `serverChatName` is an optional server chat name.</summary>
        public sealed class Store
        {
            [JsonProperty("serverChatName")]
            public string ServerChatName { get; set; }
            [JsonProperty("players")]
            public Dictionary<string, Entry> Players { get; set; } = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaced as a whole rather than edited in place. It starts empty so lookups work before
        /// Initialize loads anything.
        /// </summary>
        private static Store _store = new Store();
        private static readonly object _sync = new object();
        private static string _primary;
        private static string _backup;
        private static string _legacyBackup;

        /// <summary>Set the persistence paths once the mod folder is known.</summary>
        public static void Initialize(string modFolder)
        {
            try
            {
                _primary = Path.Combine(modFolder, "chatState.json");
                _backup = CylaLixPaths.DataFile(modFolder, "chatState.json");
                _legacyBackup = CylaLixPaths.LegacyServerRootFile(modFolder, "chatState.json");
                Load();
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ChatState init failed: " + ex.Message); }
        }

        public static void Load()
        {
            lock (_sync)
            {
                // Candidates are tried in the order ReadCandidates yields them, and the first that
                // parses into a valid store wins. If none does, the current store is kept.
                foreach (string path in PlayerStateFiles.ReadCandidates(_primary, _backup, _legacyBackup))
                {
                    try
                    {
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                        var parsed = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));
                        if (parsed == null) continue;
                        // A missing players table or any null entry makes the whole file invalid.
                        // The throw is caught below, logged with the path, and the next candidate
                        // is tried.
                        if (parsed.Players == null || parsed.Players.Values.Any(entry => entry == null))
                            throw new JsonSerializationException("invalid chat state store");
                        // Rebuilding the dictionary makes its keys case-insensitive whatever
                        // comparer the deserializer used. Two keys that differ only in case make
                        // this constructor throw, which also falls through to the next candidate.
                        parsed.Players = new Dictionary<string, Entry>(parsed.Players, StringComparer.OrdinalIgnoreCase);
                        _store = parsed;
                        return;
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] ChatState load (" + path + "): " + ex.Message); }
                }
            }
        }

        public static void Save()
        {
            lock (_sync) Persist(_store);
        }

        private static void Persist(Store store)
        {
            PlayerStateFiles.Write(JsonConvert.SerializeObject(store, Formatting.Indented), _primary, _backup, "ChatState");
        }

        private static Store CopyStore()
        {
            var copy = new Store { ServerChatName = _store.ServerChatName };
            foreach (var pair in _store.Players)
            {
                var source = pair.Value;
                copy.Players[pair.Key] = new Entry { Muted = source.Muted, NameOverride = source.NameOverride, Color = source.Color };
            }
            return copy;
        }

        /// <summary>True when any override or the server chat name has
        /// been registered; lets callers skip lookups entirely when the map is empty.</summary>
        public static bool HasAny
        {
            get { lock (_sync) return _store.Players.Count > 0 || !string.IsNullOrEmpty(_store.ServerChatName); }
        }

        /// <summary>Full container serialized (player entries + serverChatName).</summary>
        public static string ExportJson()
        {
            lock (_sync) return JsonConvert.SerializeObject(_store, Formatting.None);
        }

        internal static void ResetPlayerData()
        {
            lock (_sync)
            {
                // Only the player table is cleared. The server chat name is carried into the
                // replacement store, which goes live only after ReplaceStore returns.
                Store copy = CopyStore();
                copy.Players.Clear();
                PlayerDataReset.ReplaceStore(JsonConvert.SerializeObject(copy), _primary, _backup, _legacyBackup);
                _store = copy;
            }
        }

        /// <summary>Restore state from an exported container; returns imported count.
        /// The server chat name is only taken when none is set yet.
        /// replace=true clears players first; existing player entries are not overwritten.</summary>
        public static int ImportJson(string json, bool replace)
        {
            Store incoming = null;
            // Unparseable JSON is logged and treated like null input: the method returns 0 without
            // touching state or files.
            try { incoming = JsonConvert.DeserializeObject<Store>(json); }
            catch (Exception ex) { Log.Warning("[CylaLix] ChatState ImportJson parse: " + ex.Message); }
            if (incoming == null) return 0;
            int restored = 0;
            lock (_sync)
            {
                Store copy = CopyStore();
                if (!string.IsNullOrEmpty(incoming.ServerChatName) && string.IsNullOrEmpty(copy.ServerChatName))
                    copy.ServerChatName = incoming.ServerChatName;
                // Example: current players {abc}, incoming {ABC, def}. With replace=false, ABC
                // matches abc case-insensitively and is skipped, def is added, and the result is
                // 1. With replace=true, both are added and the result is 2.
                if (replace) copy.Players.Clear();
                if (incoming.Players != null) foreach (var kv in incoming.Players)
                {
                    // Skipping empty keys and null entries keeps the imported store in a shape
                    // Load accepts.
                    if (string.IsNullOrEmpty(kv.Key) || kv.Value == null || copy.Players.ContainsKey(kv.Key)) continue;
                    copy.Players[kv.Key] = kv.Value;
                    restored++;
                }
                Persist(copy);
                _store = copy;
            }
            return restored;
        }

        public static Entry Get(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) return null;
            // Returns the entry from the current snapshot. Because setters install fresh copies,
            // the caller sees the values as they were at lookup time.
            lock (_sync) return _store.Players.TryGetValue(platformId, out var e) ? e : null;
        }

        /// <summary>Optional server chat name.</summary>
        public static string ServerChatName
        {
            get { lock (_sync) return _store.ServerChatName; }
            set
            {
                lock (_sync)
                {
                    Store next = CopyStore();
                    next.ServerChatName = string.IsNullOrEmpty(value) ? null : value;
                    Persist(next);
                    _store = next;
                }
            }
        }

        /// <summary>
        /// A null id throws ArgumentNullException from the dictionary before anything is persisted.
        /// </summary>
        private static Entry Upsert(Store store, string platformId)
        {
            if (!store.Players.TryGetValue(platformId, out var e))
            {
                e = new Entry();
                store.Players[platformId] = e;
            }
            return e;
        }

        public static void SetMuted(string platformId, bool muted)
        {
            lock (_sync)
            {
                Store next = CopyStore();
                var e = Upsert(next, platformId); e.Muted = muted;
                // Example: unmuting a player who has no name or color leaves an empty entry. It is
                // removed here, so HasAny can drop back to false.
                if (e.IsEmpty) next.Players.Remove(platformId);
                Persist(next); _store = next;
            }
        }

        public static void SetNameOverride(string platformId, string name)
        {
            lock (_sync)
            {
                Store next = CopyStore();
                var e = Upsert(next, platformId); e.NameOverride = string.IsNullOrEmpty(name) ? null : name;
                if (e.IsEmpty) next.Players.Remove(platformId);
                Persist(next); _store = next;
            }
        }

        public static void SetColor(string platformId, string color)
        {
            lock (_sync)
            {
                Store next = CopyStore();
                // Brackets are stripped so the value fits the "[color]text[-]" wrapping used for
                // chat. "[FF0000]" becomes "FF0000", and repeated brackets at either end are all
                // removed.
                var e = Upsert(next, platformId); e.Color = string.IsNullOrEmpty(color) ? null : color.TrimStart('[').TrimEnd(']');
                if (e.IsEmpty) next.Players.Remove(platformId);
                Persist(next); _store = next;
            }
        }

        public static void Clear(string platformId)
        {
            lock (_sync)
            {
                Store next = CopyStore();
                next.Players.Remove(platformId);
                Persist(next); _store = next;
            }
        }
    }
}
