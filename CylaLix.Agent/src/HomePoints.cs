using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaLix.Protocol;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>
    /// Named teleport slots per player (/settp, /tp, set_home, list_homes). Persisted to
    /// homes.json like the other per-player stores, together with the slot tiers the panel sends
    /// through sync_donor_tiers and a short history of set/delete actions.
    ///
    /// Thread model: every mutator builds the next store off to the side, persists it and only
    /// then swaps it in under <c>_sync</c>, so a failed write leaves memory unchanged.
    /// </summary>
    public static class HomePoints
    {
        /// <summary>One saved slot. SetAtUtc is written in round-trip "o" format by list_homes.</summary>
        public sealed class Home
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("x")] public int X { get; set; }
            [JsonProperty("y")] public int Y { get; set; }
            [JsonProperty("z")] public int Z { get; set; }
            [JsonProperty("setAtUtc")] public DateTime SetAtUtc { get; set; }
        }

        /// <summary>Serialized shape of homes.json. Homes is what homes_export sends; tiers and
        /// history stay local.</summary>
        private sealed class Store
        {
            [JsonProperty("homes")]
            public Dictionary<string, List<Home>> Homes { get; set; } = new Dictionary<string, List<Home>>(StringComparer.OrdinalIgnoreCase);
            [JsonProperty("defaultSlots")]
            public int DefaultSlots { get; set; } = DefaultSlotsBeforeSync;
            [JsonProperty("tiers")]
            public Dictionary<string, int> Tiers { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            [JsonProperty("history")]
            public List<HomeLocationChange> History { get; set; } = new List<HomeLocationChange>();
        }

        /// <summary>
        /// Slots a player has before the panel has sent any donor tiers.
        /// </summary>
        private const int DefaultSlotsBeforeSync = 1;
        /// <summary>Only the newest history records are kept; older ones drop off the front.</summary>
        private const int MaxHistory = 500;

        private static Store _store = new Store();
        private static readonly object _sync = new object();
        private static string _primary, _backup, _legacyBackup;

        public static void Initialize(string modFolder)
        {
            try
            {
                _primary = Path.Combine(modFolder, "homes.json");
                _backup = CylaLixPaths.DataFile(modFolder, "homes.json");
                _legacyBackup = CylaLixPaths.LegacyServerRootFile(modFolder, "homes.json");
                Load();
            }
            catch (Exception ex) { Log.Warning("[CylaLix] HomePoints init failed: " + ex.Message); }
        }

        private static void Load()
        {
            lock (_sync)
            {
                foreach (string path in PlayerStateFiles.ReadCandidates(_primary, _backup, _legacyBackup))
                {
                    try
                    {
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                        var loaded = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));
                        if (loaded == null) continue;
                        // A null map or a null slot counts as a corrupt file, so the next candidate
                        // is tried instead.
                        if (loaded.Homes == null || loaded.Homes.Values.Any(l => l == null || l.Any(h => h == null || string.IsNullOrEmpty(h.Name))))
                            throw new JsonSerializationException("invalid homes store");
                        // Json.NET does not keep the case-insensitive comparers of the initializers.
                        loaded.Homes = new Dictionary<string, List<Home>>(loaded.Homes, StringComparer.OrdinalIgnoreCase);
                        loaded.Tiers = new Dictionary<string, int>(loaded.Tiers ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
                        loaded.History = loaded.History ?? new List<HomeLocationChange>();
                        _store = loaded;
                        return;
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] HomePoints load (" + path + "): " + ex.Message); }
                }
            }
        }

        private static void Persist(Store store)
        {
            PlayerStateFiles.Write(JsonConvert.SerializeObject(store, Formatting.Indented), _primary, _backup, "HomePoints");
        }

        private static Home CopyHome(Home h) => new Home { Name = h.Name, X = h.X, Y = h.Y, Z = h.Z, SetAtUtc = h.SetAtUtc };

        /// <summary>Deep copy of the live store; callers hold _sync.</summary>
        private static Store CopyStore()
        {
            var copy = new Store
            {
                DefaultSlots = _store.DefaultSlots,
                Tiers = new Dictionary<string, int>(_store.Tiers, StringComparer.OrdinalIgnoreCase),
                History = new List<HomeLocationChange>(_store.History),
            };
            foreach (var pair in _store.Homes)
                copy.Homes[pair.Key] = pair.Value.Select(CopyHome).ToList();
            return copy;
        }

        private static void Record(Store store, string action, string platformId, Home home, Home previous)
        {
            store.History.Add(new HomeLocationChange
            {
                Id = Guid.NewGuid().ToString("N"),
                AtUtc = DateTime.UtcNow,
                Action = action,
                PlatformId = platformId ?? "",
                Name = home.Name,
                X = home.X, Y = home.Y, Z = home.Z,
                PreviousX = previous?.X, PreviousY = previous?.Y, PreviousZ = previous?.Z,
            });
            if (store.History.Count > MaxHistory) store.History.RemoveRange(0, store.History.Count - MaxHistory);
        }

        /// <summary>Slot cap of a player: the donor tier synced for them, else the default.</summary>
        public static int GetCapFor(string pid)
        {
            lock (_sync)
            {
                if (!string.IsNullOrEmpty(pid) && _store.Tiers.TryGetValue(pid, out int slots)) return slots;
                return _store.DefaultSlots;
            }
        }

        /// <summary>Copy of the player's slots in the order they were first saved; never null.</summary>
        public static List<Home> List(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return new List<Home>();
            lock (_sync)
                return _store.Homes.TryGetValue(pid, out var list) ? list.Select(CopyHome).ToList() : new List<Home>();
        }

        /// <summary>Slot by name, ignoring case; null when there is none.</summary>
        public static Home Get(string pid, string name)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(name)) return null;
            lock (_sync)
            {
                if (!_store.Homes.TryGetValue(pid, out var list)) return null;
                var home = list.Find(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return home == null ? null : CopyHome(home);
            }
        }

        /// <summary>
        /// Saves or overwrites a slot. Returns false only when the name is new and every slot of
        /// the player's cap is in use; an existing name is overwritten even when the cap is full.
        /// </summary>
        public static bool Set(string pid, string name, int x, int y, int z)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(name)) return false;
            int cap = GetCapFor(pid);
            lock (_sync)
            {
                Store next = CopyStore();
                if (!next.Homes.TryGetValue(pid, out var list))
                {
                    list = new List<Home>();
                    next.Homes[pid] = list;
                }
                int index = list.FindIndex(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                var home = new Home { Name = name, X = x, Y = y, Z = z, SetAtUtc = DateTime.UtcNow };
                if (index >= 0)
                {
                    Home previous = list[index];
                    list[index] = home;
                    Record(next, "update", pid, home, previous);
                }
                else
                {
                    if (list.Count >= cap) return false;
                    list.Add(home);
                    Record(next, "set", pid, home, null);
                }
                Persist(next);
                _store = next;
                return true;
            }
        }

        /// <summary>Deletes a slot by name, ignoring case; false when the player has no such slot.</summary>
        public static bool Remove(string pid, string name)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(name)) return false;
            lock (_sync)
            {
                Store next = CopyStore();
                if (!next.Homes.TryGetValue(pid, out var list)) return false;
                int index = list.FindIndex(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                Home removed = list[index];
                list.RemoveAt(index);
                // A player left without slots is dropped, so the export holds only real entries.
                if (list.Count == 0) next.Homes.Remove(pid);
                Record(next, "delete", pid, removed, null);
                Persist(next);
                _store = next;
                return true;
            }
        }

        /// <summary>All slots as a JSON map platformId → list of homes (homes_export).</summary>
        public static string ExportJson()
        {
            lock (_sync) return JsonConvert.SerializeObject(_store.Homes, Formatting.None);
        }

        /// <summary>The recorded set/update/delete actions, oldest first.</summary>
        public static HomeLocationChange[] History()
        {
            lock (_sync) return _store.History.ToArray();
        }

        /// <summary>
        /// Restores an export. replace=true drops every slot first; a merge keeps existing slots
        /// and adds only names the player does not have yet. The cap is not applied to a restore.
        /// Returns the number of players that got at least one slot and the slots added.
        /// </summary>
        public static (int players, int homes) ImportJson(string json, bool replace)
        {
            Dictionary<string, List<Home>> incoming = null;
            try { incoming = JsonConvert.DeserializeObject<Dictionary<string, List<Home>>>(json); }
            catch (Exception ex) { Log.Warning("[CylaLix] HomePoints ImportJson parse: " + ex.Message); }
            if (incoming == null) return (0, 0);
            int players = 0, homes = 0;
            lock (_sync)
            {
                Store next = CopyStore();
                if (replace) next.Homes.Clear();
                foreach (var pair in incoming)
                {
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value == null) continue;
                    if (!next.Homes.TryGetValue(pair.Key, out var list)) list = new List<Home>();
                    int added = 0;
                    foreach (Home h in pair.Value)
                    {
                        if (h == null || string.IsNullOrEmpty(h.Name)) continue;
                        if (list.Exists(e => e.Name.Equals(h.Name, StringComparison.OrdinalIgnoreCase))) continue;
                        list.Add(CopyHome(h));
                        added++;
                    }
                    if (list.Count > 0) next.Homes[pair.Key] = list;
                    if (added > 0) { players++; homes += added; }
                }
                Persist(next);
                _store = next;
            }
            return (players, homes);
        }

        /// <summary>
        /// Donor tiers from the panel. A full snapshot replaces every tier; a partial sync only
        /// updates the players it names. The default applies to players without a tier.
        /// </summary>
        public static void ApplyTierSync(List<(string platformId, int tpSlots)> tiers, int defaultTpSlots, bool isFullSnapshot)
        {
            lock (_sync)
            {
                Store next = CopyStore();
                next.DefaultSlots = Math.Max(0, defaultTpSlots);
                if (isFullSnapshot) next.Tiers.Clear();
                foreach (var (platformId, tpSlots) in tiers ?? new List<(string, int)>())
                {
                    if (string.IsNullOrEmpty(platformId)) continue;
                    next.Tiers[platformId] = Math.Max(0, tpSlots);
                }
                Persist(next);
                _store = next;
            }
        }

        /// <summary>
        /// Season reset: drops every slot and the history but keeps the panel's tiers. The store on
        /// disk is replaced before memory, so a throwing write keeps the old state.
        /// </summary>
        internal static void ResetPlayerData()
        {
            lock (_sync)
            {
                Store next = CopyStore();
                next.Homes.Clear();
                next.History.Clear();
                PlayerDataReset.ReplaceStore(JsonConvert.SerializeObject(next), _primary, _backup, _legacyBackup);
                _store = next;
            }
        }
    }
}
