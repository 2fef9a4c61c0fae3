/*
 * Holds the reserved-seat config in one shared object and decides at login whether a player may
 * take one of the last seats. Initialize loads the first candidate file that parses. Each change
 * builds a new Config and hands it to Commit, which writes it before making it current. The
 * current object is never edited in place, so a reader holding the old reference sees a consistent
 * config. EvaluateLogin adds players admitted into held seats to _heldSeatUsers, WelcomePlayer
 * reads that set to choose its greeting, and OnPlayerDisconnected takes them out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>
    /// Reserved slots: the last <c>BufferSlots</c> seats of the server are held for listed players
    /// (donors) and for admins at or below <c>AdminBypassLevel</c>. When only held seats are left,
    /// everyone else is refused at login. The config comes from the panel (sync_reserved_slots,
    /// JSON text) or the rb-reserve console command and is persisted to reservedSlots.json.
    ///
    /// The login gate fails OPEN: any exception admits the player.
    /// </summary>
    public static class ReservedSlots
    {
        /// <summary>One reserved player. ExpiresUtc null or empty = never expires.</summary>
        public sealed class Entry
        {
            [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
            [JsonProperty("label")] public string Label { get; set; } = "";
            /// <summary>
            /// AddOrUpdate writes a round-trip UTC timestamp here; any text DateTime.TryParse
            /// accepts is honoured by Expired.
            /// </summary>
            [JsonProperty("expiresUtc")] public string ExpiresUtc { get; set; }
        }

        /// <summary>Persisted and synced shape; also what Snapshot returns.</summary>
        public sealed class Config
        {
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("bufferSlots")] public int BufferSlots { get; set; }
            [JsonProperty("adminBypassLevel")] public int AdminBypassLevel { get; set; }
            [JsonProperty("entries")] public List<Entry> Entries { get; set; } = new List<Entry>();
        }

        /// <summary>
        /// Replaced by Commit or Initialize, never edited after it becomes current; Normalize only
        /// edits configs not yet installed.
        /// </summary>
        private static Config _config = new Config();
        private static readonly object _sync = new object();
        /// <summary>
        /// Commit writes to _primary and _backup; _legacyBackup is only a load candidate.
        /// </summary>
        private static string _primary, _backup, _legacyBackup;
        /// <summary>Platform ids of players who got in through a held seat, until they leave.</summary>
        private static readonly HashSet<string> _heldSeatUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Initialize(string modFolder)
        {
            try
            {
                _primary = Path.Combine(modFolder, "reservedSlots.json");
                _backup = CylaLixPaths.DataFile(modFolder, "reservedSlots.json");
                _legacyBackup = CylaLixPaths.LegacyServerRootFile(modFolder, "reservedSlots.json");
                lock (_sync)
                {
                    // The first candidate that exists and parses to a non-null config wins; a
                    // failing file is logged and the next is tried, and with none the default
                    // disabled config stays.
                    foreach (string path in PlayerStateFiles.ReadCandidates(_primary, _backup, _legacyBackup))
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                            var loaded = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                            if (loaded == null) continue;
                            _config = Normalize(loaded);
                            break;
                        }
                        catch (Exception ex) { Log.Warning("[CylaLix] ReservedSlots load (" + path + "): " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ReservedSlots init failed: " + ex.Message); }
        }

        private static Config Normalize(Config c)
        {
            // A negative buffer becomes 0, which EvaluateLogin treats as no reservation.
            c.BufferSlots = Math.Max(0, c.BufferSlots);
            // Entries that are null or have a blank platform id are dropped, so later code can
            // call Trim and Equals on PlatformId.
            c.Entries = (c.Entries ?? new List<Entry>()).Where(e => e != null && !string.IsNullOrWhiteSpace(e.PlatformId)).ToList();
            foreach (var e in c.Entries) { e.PlatformId = e.PlatformId.Trim(); e.Label = e.Label ?? ""; }
            return c;
        }

        /// <summary>
        /// Entries are copied one by one so edits to the copy never reach the live config.
        /// </summary>
        private static Config Copy(Config c) => new Config
        {
            Enabled = c.Enabled,
            BufferSlots = c.BufferSlots,
            AdminBypassLevel = c.AdminBypassLevel,
            Entries = c.Entries.Select(e => new Entry { PlatformId = e.PlatformId, Label = e.Label, ExpiresUtc = e.ExpiresUtc }).ToList(),
        };

        /// <summary>Persist then swap; callers hold _sync.</summary>
        private static void Commit(Config next)
        {
            // If the write throws, _config keeps its old value and the exception reaches the
            // caller.
            PlayerStateFiles.Write(JsonConvert.SerializeObject(next, Formatting.Indented), _primary, _backup, "ReservedSlots");
            _config = next;
        }

        /// <summary>Replaces the whole config with the panel's JSON text; blank text is ignored.</summary>
        public static void ApplyJson(string configJson)
        {
            if (string.IsNullOrWhiteSpace(configJson)) return;
            // Malformed JSON throws from here to the caller; a literal null is ignored like blank
            // text.
            var incoming = JsonConvert.DeserializeObject<Config>(configJson);
            if (incoming == null) return;
            lock (_sync) Commit(Normalize(incoming));
            Log.Out("[CylaLix] ReservedSlots synced: enabled=" + incoming.Enabled + " buffer=" + incoming.BufferSlots + " reserved=" + incoming.Entries.Count);
        }

        public static void SetEnabled(bool enabled)
        {
            lock (_sync) { var next = Copy(_config); next.Enabled = enabled; Commit(next); }
        }

        public static void SetBuffer(int slots)
        {
            lock (_sync) { var next = Copy(_config); next.BufferSlots = Math.Max(0, slots); Commit(next); }
        }

        /// <summary>Adds or updates a reserved player; days &lt;= 0 never expires.</summary>
        public static void AddOrUpdate(string platformId, string name, int days)
        {
            if (string.IsNullOrWhiteSpace(platformId)) return;
            lock (_sync)
            {
                var next = Copy(_config);
                // Matching is on the trimmed id, case-insensitively, so re-adding a player updates
                // their existing entry instead of duplicating it.
                var entry = next.Entries.Find(e => e.PlatformId.Equals(platformId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (entry == null) { entry = new Entry { PlatformId = platformId.Trim() }; next.Entries.Add(entry); }
                entry.Label = name ?? "";
                // For example, days 30 stores now plus 30 days; 0 or less clears any earlier
                // expiry.
                entry.ExpiresUtc = days > 0 ? DateTime.UtcNow.AddDays(days).ToString("o", CultureInfo.InvariantCulture) : null;
                Commit(next);
            }
        }

        public static bool Remove(string platformId)
        {
            if (string.IsNullOrWhiteSpace(platformId)) return false;
            lock (_sync)
            {
                var next = Copy(_config);
                // Removes every entry that matches case-insensitively; with no match nothing is
                // written and false is returned.
                if (next.Entries.RemoveAll(e => e.PlatformId.Equals(platformId.Trim(), StringComparison.OrdinalIgnoreCase)) == 0) return false;
                Commit(next);
                return true;
            }
        }

        /// <summary>Copy of the settings (Entries included).</summary>
        public static Config Snapshot()
        {
            lock (_sync) return Copy(_config);
        }

        public static List<Entry> ListEntries()
        {
            // Returns a copied list, so caller edits do not reach the live config.
            lock (_sync) return Copy(_config).Entries;
        }

        /// <summary>
        /// Null admits the player, else the kick text. Public seats are the server's max players
        /// minus the buffer; once they are taken only reserved players and bypassing admins get in.
        /// </summary>
        public static string EvaluateLogin(ClientInfo client)
        {
            try
            {
                Config cfg;
                // Only the reference is read under the lock; since the current config is never
                // edited in place, it is used afterwards without the lock.
                lock (_sync) cfg = _config;
                // A disabled config, a null client or a zero buffer admits at once.
                if (!cfg.Enabled || client == null || cfg.BufferSlots <= 0) return null;
                int max = WorldStatsHelper.PrefInt("ServerMaxPlayerCount");
                // An unknown or zero max player count admits, since no public seat count can be
                // worked out.
                if (max <= 0) return null;
                // The joining client may already be listed, so it is left out of the count.
                int online = (SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List ?? new List<ClientInfo>().AsReadOnly())
                    .Count(c => c != null && !ReferenceEquals(c, client));
                // With max 8 and buffer 2 there are 6 public seats; a joiner who finds 6 others
                // online needs a reservation or admin bypass.
                int publicSeats = Math.Max(0, max - cfg.BufferSlots);
                if (online < publicSeats) return null;
                string id = Id(client);
                if (IsReserved(cfg, client) || IsBypassAdmin(cfg, client))
                {
                    // Recorded so WelcomePlayer can tell the player they came in through a held
                    // seat.
                    lock (_sync) if (!string.IsNullOrEmpty(id)) _heldSeatUsers.Add(id);
                    Log.Out("[CylaLix] ReservedSlots: admitted " + (client.playerName ?? id) + " into a held seat (" + online + "/" + max + ").");
                    return null;
                }
                // Bypassing admins are not counted in the message; the text names only the buffer
                // size.
                return "Server is full. The remaining " + cfg.BufferSlots + " slot(s) are reserved for supporters. Please try again later.";
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] ReservedSlots login gate failed open: " + ex.Message);
                return null;
            }
        }

        /// <summary>Greets a reserved player on spawn.</summary>
        public static void WelcomePlayer(ClientInfo client)
        {
            if (client == null) return;
            Config cfg;
            lock (_sync) cfg = _config;
            // Only players with a current reservation are greeted; bypassing admins without an
            // entry get no message.
            if (!cfg.Enabled || !IsReserved(cfg, client)) return;
            bool heldSeat;
            lock (_sync) heldSeat = _heldSeatUsers.Contains(Id(client) ?? "");
            ChatNative.Whisper(client, "CylaLix", heldSeat
                ? "Welcome, " + (client.playerName ?? "") + "! You joined through your reserved slot."
                : "Welcome, " + (client.playerName ?? "") + "! You have a reserved slot on this server.");
        }

        public static void OnPlayerDisconnected(ClientInfo client)
        {
            string id = Id(client);
            if (string.IsNullOrEmpty(id)) return;
            lock (_sync) _heldSeatUsers.Remove(id);
        }

        /// <summary>
        /// The platform id is preferred, with the cross-platform id as fallback, matching the key
        /// used in _heldSeatUsers.
        /// </summary>
        private static string Id(ClientInfo client) =>
            client?.PlatformId?.CombinedString ?? client?.CrossplatformId?.CombinedString;

        private static bool IsReserved(Config cfg, ClientInfo client)
        {
            // Each of the four identifier forms can match an entry, so the panel may list either
            // the combined or the readable id.
            var keys = new[]
            {
                client.PlatformId?.CombinedString, client.PlatformId?.ReadablePlatformUserIdentifier,
                client.CrossplatformId?.CombinedString, client.CrossplatformId?.ReadablePlatformUserIdentifier,
            }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
            foreach (var e in cfg.Entries)
            {
                if (!keys.Any(k => k.Equals(e.PlatformId, StringComparison.OrdinalIgnoreCase))) continue;
                // An expired match does not end the search, so a later entry for the same player
                // that is still valid counts.
                if (!Expired(e)) return true;
            }
            return false;
        }

        /// <summary>A date-only expiry lasts through that whole UTC day, as rb-reserve list shows it.</summary>
        private static bool Expired(Entry e)
        {
            if (string.IsNullOrWhiteSpace(e.ExpiresUtc)) return false;
            // Text that cannot be parsed counts as never expiring, so a bad value keeps the
            // reservation.
            if (!DateTime.TryParse(e.ExpiresUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)) return false;
            // An expiry at exactly 00:00 UTC is moved to 23:59:59 the same day.
            if (dt.TimeOfDay == TimeSpan.Zero) dt = dt.AddDays(1).AddSeconds(-1);
            return dt <= DateTime.UtcNow;
        }

        private static bool IsBypassAdmin(Config cfg, ClientInfo client)
        {
            // Permission levels at or below AdminBypassLevel pass; any error reading the level
            // counts as no bypass.
            try { return GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client) <= cfg.AdminBypassLevel; }
            catch { return false; }
        }
    }
}
