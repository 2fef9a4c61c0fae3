/*
 * Keeps one Config instance, loaded from JSON and replaced whole under _sync. Every announcement
 * takes a snapshot, checks the Prisma flag where present, its own toggle and the online count,
 * builds a token dictionary and expands the chosen template. The result goes out as a broadcast
 * through ChatNative, and join, leave, death and kill also send a whispered copy to staff.
 * Initialize sets the three file paths before Load reads them. Apply normalizes a new config and
 * Save writes it to the primary and data-folder paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    // Configurable event announcements: join / leave / death / kill /
    // nightfall / blood moon, each with its own template, optional copies
    // whispered to staff, plus the chat-wide toggles for the game's own
    // death and join/leave messages. All settings live in eventMessages.json
    // (hand-editable) and can be replaced at runtime through Apply.
    //
    // Templates substitute {token} placeholders:
    //   {player} {server} {killer} {victim} {cause} {weapon} {count} {day} {hours}
    public static class EventMessages
    {
        /// <summary>
        /// Used by Pick whenever the configured template is blank; {eta}, {minutes} and {plural}
        /// are filled only by their own blood-moon methods.
        /// </summary>
        public const string DefJoin = "[00FF7F]{player}[-] wandered in from the wasteland. Welcome, survivor.";
        public const string DefLeave = "[FFCC33]{player}[-] slipped back into the dark. Stay safe out there.";
        public const string DefDeath = "[FF4040]{player}[-] {cause}. The wasteland claims another.";
        public const string DefKill = "[FF4040]{killer}[-] put [FF4040]{victim}[-] in the dirt.";
        public const string DefNightfall = "[66CCFF]Night falls in ~{hours}h. Lock it down.[-]";
        public const string DefBloodmoonTonight = "[FF3333]TONIGHT[-] -- the horde rises at dusk (~{eta} real). Fortify your base!";
        public const string DefBloodmoonWarning = "[FF6633]~{minutes} minute{plural}[-] until the horde -- get to safety!";
        public const string DefBloodmoonStart = "[FF0000]THE BLOOD MOON RISES.[-]  Good luck, survivors!";
        public const string DefBloodmoonEnd = "[FFCC33]The sun rises -- you survived the night.[-]";

        /// <summary>
        /// Json.NET sets only the keys present in the file, so missing keys keep these initializer
        /// values.
        /// </summary>
        public sealed class Config
        {
            /// <summary>
            /// Join, leave, kill and nightfall default to off; death defaults to on.
            /// </summary>
            [JsonProperty("joinEnabled")]      public bool JoinEnabled { get; set; }
            [JsonProperty("leaveEnabled")]     public bool LeaveEnabled { get; set; }
            [JsonProperty("deathEnabled")]     public bool DeathEnabled { get; set; } = true;
            [JsonProperty("killEnabled")]      public bool KillEnabled { get; set; }
            [JsonProperty("deathToDiscord")]   public bool DeathToDiscord { get; set; } = true;
            [JsonProperty("nightfallEnabled")] public bool NightfallEnabled { get; set; }

            [JsonProperty("sender")]           public string Sender { get; set; } = "Server";

            /// <summary>
            /// Empty templates mean "use the matching Def* constant".
            /// </summary>
            [JsonProperty("joinTemplate")]     public string JoinTemplate { get; set; } = "";
            [JsonProperty("leaveTemplate")]    public string LeaveTemplate { get; set; } = "";
            [JsonProperty("deathTemplate")]    public string DeathTemplate { get; set; } = "";
            [JsonProperty("killTemplate")]     public string KillTemplate { get; set; } = "";

            [JsonProperty("suppressLeaveOnShutdown")] public bool SuppressLeaveOnShutdown { get; set; } = true;

            [JsonProperty("nightfallWarnHours")] public int NightfallWarnHours { get; set; } = 2;
            [JsonProperty("nightfallTemplate")]  public string NightfallTemplate { get; set; } = "";

            [JsonProperty("bloodmoonTonightEnabled")]   public bool BloodmoonTonightEnabled { get; set; } = true;
            [JsonProperty("bloodmoonTonightTemplate")]  public string BloodmoonTonightTemplate { get; set; } = "";
            [JsonProperty("bloodmoonWarningEnabled")]   public bool BloodmoonWarningEnabled { get; set; } = true;
            [JsonProperty("bloodmoonWarningTemplate")]  public string BloodmoonWarningTemplate { get; set; } = "";
            [JsonProperty("bloodmoonStartEnabled")]     public bool BloodmoonStartEnabled { get; set; } = true;
            [JsonProperty("bloodmoonStartTemplate")]    public string BloodmoonStartTemplate { get; set; } = "";
            [JsonProperty("bloodmoonEndEnabled")]       public bool BloodmoonEndEnabled { get; set; } = true;
            [JsonProperty("bloodmoonEndTemplate")]      public string BloodmoonEndTemplate { get; set; } = "";
            [JsonProperty("bloodmoonSender")]           public string BloodmoonSender { get; set; } = "BLOOD MOON";

            /// <summary>
            /// 0 or below turns staff whispers off; NotifyAdminEvents holds lowercase keys matching
            /// the "join", "leave", "death" and "kill" passed to NotifyAdmins.
            /// </summary>
            [JsonProperty("notifyAdminLevel")]  public int NotifyAdminLevel { get; set; } = 0;
            [JsonProperty("notifyAdminEvents")] public string[] NotifyAdminEvents { get; set; } = new[] { "death", "kill" };
            [JsonProperty("prismaDeathLogs")]   public bool PrismaDeathLogs { get; set; } = true;

            /// <summary>
            /// Read only by AllowGameMessage to filter the game's own chat messages.
            /// </summary>
            [JsonProperty("gmsgPlayerDiedEnabled")]   public bool GmsgPlayerDiedEnabled { get; set; } = true;
            [JsonProperty("gmsgPlayerKilledEnabled")] public bool GmsgPlayerKilledEnabled { get; set; } = true;
            [JsonProperty("gmsgPlayerJoinedEnabled")] public bool GmsgPlayerJoinedEnabled { get; set; } = true;
            [JsonProperty("gmsgPlayerLeftEnabled")]   public bool GmsgPlayerLeftEnabled { get; set; } = true;
        }

        /// <summary>
        /// Used until a file loads or Apply runs; unlike a fresh Config, its NotifyAdminEvents list
        /// is empty.
        /// </summary>
        private static Config _cfg = new Config { NotifyAdminEvents = Array.Empty<string>() };
        /// <summary>
        /// Guards reads and swaps of _cfg; Snapshot returns the shared instance, so callers must
        /// treat it as read-only.
        /// </summary>
        private static readonly object _sync = new object();

        private static string _primaryPath;  // modPath/eventMessages.json
        private static string _backupPath;
        private static string _legacyBackupPath;

        public static void Initialize(string modFolder)
        {
            try {
                // The paths must be set before Load, which reads them; any exception skips the
                // ready log.
                _primaryPath = Path.Combine(modFolder, "eventMessages.json");
                _backupPath = CylaLixPaths.DataFile(modFolder, "eventMessages.json");
                _legacyBackupPath = CylaLixPaths.LegacyServerRootFile(modFolder, "eventMessages.json");
                Load();
                var c = Snapshot();
                Log.Out(string.Format(
                    "[CylaLix] EventMessages ready: join={0} leave={1} death={2} kill={3} nightfall={4} notifyAdmin={5}",
                    c.JoinEnabled, c.LeaveEnabled, c.DeathEnabled, c.KillEnabled, c.NightfallEnabled, c.NotifyAdminLevel));
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages init failed: " + ex.Message);
            }
        }

        // Load order: the mod-folder file, then the data-folder backup, then
        // the legacy backup; the first readable one wins.
        public static void Load()
        {
            lock (_sync) {
                // The first path that exists and parses to a non-null Config wins; if none does,
                // _cfg keeps its current value.
                foreach (var path in new[] { _primaryPath, _backupPath, _legacyBackupPath }) {
                    try {
                        if (string.IsNullOrEmpty(path) || !File.Exists(path))
                            continue;
                        var c = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                        if (c != null) {
                            // Normalize edits the freshly deserialized object in place before it
                            // becomes current.
                            _cfg = Normalize(c);
                            return;
                        }
                    }
                    catch (Exception ex) {
                        Log.Warning("[CylaLix] EventMessages load (" + path + "): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes under the lock, then writes outside it; the legacy path is only read, never
        /// written.
        /// </summary>
        public static void Save()
        {
            string json;
            lock (_sync) {
                json = JsonConvert.SerializeObject(_cfg, Formatting.Indented);
            }
            foreach (var path in new[] { _primaryPath, _backupPath }) {
                try {
                    if (string.IsNullOrEmpty(path))
                        continue;
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    // Each path is written independently, so a failure on one still lets the other
                    // be written.
                    File.WriteAllText(path, json);
                }
                catch (Exception ex) {
                    Log.Warning("[CylaLix] EventMessages save (" + path + "): " + ex.Message);
                }
            }
        }

        public static Config Snapshot()
        {
            lock (_sync) return _cfg;
        }

        public static void Apply(Config cfg)
        {
            if (cfg == null)
                return;
            lock (_sync) {
                _cfg = Normalize(cfg);
            }
            Save();
        }

        private static Config Normalize(Config cfg)
        {
            // Example: [" Death ", "", null, "KILL"] becomes ["death", "kill"], matching the
            // lowercase keys used by NotifyAdmins.
            cfg.NotifyAdminEvents = (cfg.NotifyAdminEvents ?? Array.Empty<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().ToLowerInvariant())
                .ToArray();
            if (string.IsNullOrEmpty(cfg.Sender))
                cfg.Sender = "Server";
            if (string.IsNullOrEmpty(cfg.BloodmoonSender))
                cfg.BloodmoonSender = "BLOOD MOON";
            // The blood-moon sender is trimmed and capped at 32 characters; the main Sender only
            // gets its empty fallback.
            cfg.BloodmoonSender = cfg.BloodmoonSender.Trim();
            if (cfg.BloodmoonSender.Length > 32)
                cfg.BloodmoonSender = cfg.BloodmoonSender.Substring(0, 32);
            // Only the blood-moon templates are capped at 500 characters; null becomes "", which
            // Pick treats as blank.
            cfg.BloodmoonTonightTemplate = ClampTemplate(cfg.BloodmoonTonightTemplate);
            cfg.BloodmoonWarningTemplate = ClampTemplate(cfg.BloodmoonWarningTemplate);
            cfg.BloodmoonStartTemplate = ClampTemplate(cfg.BloodmoonStartTemplate);
            cfg.BloodmoonEndTemplate = ClampTemplate(cfg.BloodmoonEndTemplate);
            return cfg;
        }

        private static string ClampTemplate(string value)
        {
            var t = value ?? "";
            return t.Length <= 500 ? t : t.Substring(0, 500);
        }

        // --- Event entry points -------------------------------------------------

        public static void OnPlayerJoined(ClientInfo ci)
        {
            // Each entry point catches everything and logs a warning, so an announcement failure
            // never reaches the caller.
            try {
                // Prisma owns every event announcement while it is present.
                if (PrismaCompat.Enabled)
                    return;
                if (ci == null)
                    return;
                var cfg = Snapshot();
                if (!cfg.JoinEnabled)
                    return;
                // With no clients connected there is nobody to tell, so nothing is sent.
                if (SafeOnline() <= 0)
                    return;
                var tokens = BaseTokens();
                tokens["player"] = ci.playerName ?? "";
                var message = Format(Pick(cfg.JoinTemplate, DefJoin), tokens);
                Broadcast(cfg, message);
                NotifyAdmins("join", message);
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages join: " + ex.Message);
            }
        }

        public static void OnPlayerLeft(ClientInfo ci, bool gameShuttingDown)
        {
            try {
                // Prisma owns every event announcement while it is present.
                if (PrismaCompat.Enabled)
                    return;
                if (ci == null)
                    return;
                var cfg = Snapshot();
                if (!cfg.LeaveEnabled)
                    return;
                // Leave messages during shutdown are dropped only when both the shutdown flag and
                // the config option are set.
                if (gameShuttingDown && cfg.SuppressLeaveOnShutdown)
                    return;
                if (SafeOnline() <= 0)
                    return;
                var tokens = BaseTokens();
                tokens["player"] = ci.playerName ?? "";
                var message = Format(Pick(cfg.LeaveTemplate, DefLeave), tokens);
                Broadcast(cfg, message);
                NotifyAdmins("leave", message);
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages leave: " + ex.Message);
            }
        }

        // killerName null or empty -> death event; otherwise kill event for killerName.
        public static void OnPlayerDeath(
            string victimName,
            string killerName,
            Entity killerEntity,
            EntityPlayer deadPlayer,
            string weapon = null)
        {
            try {
                // Prisma owns every event announcement while it is present.
                if (PrismaCompat.Enabled)
                    return;
                var cfg = Snapshot();
                // A killer name selects the kill event and its toggle; otherwise the death toggle
                // decides.
                bool hasKiller = !string.IsNullOrEmpty(killerName);
                if (hasKiller ? !cfg.KillEnabled : !cfg.DeathEnabled)
                    return;
                if (SafeOnline() <= 0)
                    return;

                var tokens = BaseTokens();
                // Both {player} and {victim} are set, so either name works in either template.
                tokens["player"] = victimName ?? "";
                tokens["victim"] = victimName ?? "";
                string template;
                string kind;
                if (hasKiller) {
                    tokens["killer"] = killerName ?? "";
                    // {weapon} is only filled for kills and {cause} only for deaths; the other
                    // stays as literal text.
                    tokens["weapon"] = string.IsNullOrEmpty(weapon) ? "unknown" : weapon;
                    template = Pick(cfg.KillTemplate, DefKill);
                    kind = "kill";
                }
                else {
                    tokens["cause"] = ResolveCause(killerEntity, deadPlayer);
                    template = Pick(cfg.DeathTemplate, DefDeath);
                    kind = "death";
                }
                var message = Format(template, tokens);
                Broadcast(cfg, message);
                NotifyAdmins(kind, message);
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages death: " + ex.Message);
            }
        }

        // warnHours: the threshold (hours until nightfall) that triggered this.
        public static void AnnounceNightfall(int warnHours)
        {
            try {
                var cfg = Snapshot();
                // Unlike join/leave/death, nightfall has no Prisma check and no staff copy.
                if (!cfg.NightfallEnabled)
                    return;
                if (SafeOnline() <= 0)
                    return;
                var tokens = BaseTokens();
                tokens["hours"] = warnHours.ToString();
                Broadcast(cfg, Format(Pick(cfg.NightfallTemplate, DefNightfall), tokens));
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages nightfall: " + ex.Message);
            }
        }

        // eta: pre-formatted time the horde hits tonight.
        public static void AnnounceBloodmoonTonight(string eta)
        {
            BroadcastBloodmoon(c => c.BloodmoonTonightEnabled, c => c.BloodmoonTonightTemplate,
                DefBloodmoonTonight, new Dictionary<string, string> { { "eta", eta } });
        }

        // minutes: real-time minutes until the horde.
        public static void AnnounceBloodmoonWarning(int minutes)
        {
            BroadcastBloodmoon(c => c.BloodmoonWarningEnabled, c => c.BloodmoonWarningTemplate,
                DefBloodmoonWarning, new Dictionary<string, string> {
                    { "minutes", minutes.ToString() },
                    { "plural", minutes == 1 ? "" : "s" }});
        }

        public static void AnnounceBloodmoonStart()
        {
            BroadcastBloodmoon(c => c.BloodmoonStartEnabled, c => c.BloodmoonStartTemplate,
                DefBloodmoonStart, new Dictionary<string, string>());
        }

        public static void AnnounceBloodmoonEnd()
        {
            BroadcastBloodmoon(c => c.BloodmoonEndEnabled, c => c.BloodmoonEndTemplate,
                DefBloodmoonEnd, new Dictionary<string, string>());
        }

        // Shared path for every blood-moon broadcast: the event's own toggle and
        // template, its own public sender, the same {server}/{count}/{day}
        // substitutions the other events use.
        private static void BroadcastBloodmoon(
            Func<Config, bool> enabled,
            Func<Config, string> template,
            string fallback,
            Dictionary<string, string> tokens)
        {
            try {
                var cfg = Snapshot();
                // Blood-moon broadcasts use BloodmoonSender, skip the Prisma check and staff
                // whispers, and have no empty-message check.
                if (!enabled(cfg) || SafeOnline() <= 0)
                    return;
                // Base tokens overwrite same-named keys in the caller's dictionary.
                foreach (var kv in BaseTokens())
                    tokens[kv.Key] = kv.Value;
                ChatNative.Broadcast(cfg.BloodmoonSender, Format(Pick(template(cfg), fallback), tokens));
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages bloodmoon: " + ex.Message);
            }
        }

        // Filter for the chat-wide GameMessage2 broadcast:
        //   EntityWasKilled with no killer -> gmsgPlayerDiedEnabled
        //   EntityWasKilled with a killer  -> gmsgPlayerKilledEnabled
        //   JoinedGame                     -> gmsgPlayerJoinedEnabled
        //   LeftGame                       -> gmsgPlayerLeftEnabled
        // Other game message types always pass through.
        public static bool AllowGameMessage(string messageTypeName, bool hasKiller)
        {
            // Any exception lets the message through, so game messages keep flowing if the config
            // cannot be read.
            try {
                var cfg = Snapshot();
                switch (messageTypeName) {
                    case "EntityWasKilled":
                        return hasKiller ? cfg.GmsgPlayerKilledEnabled : cfg.GmsgPlayerDiedEnabled;
                    case "JoinedGame":
                        return cfg.GmsgPlayerJoinedEnabled;
                    case "LeftGame":
                        return cfg.GmsgPlayerLeftEnabled;
                    default:
                        return true;
                }
            }
            catch {
                return true;
            }
        }

        // Whisper a copy of a relevant event to staff at permission <= NotifyAdminLevel.
        public static void NotifyAdmins(string eventKey, string message)
        {
            try {
                var cfg = Snapshot();
                if (cfg.NotifyAdminLevel <= 0)
                    return;
                // An exact, case-sensitive match against the normalized list, so callers pass
                // lowercase keys.
                if (cfg.NotifyAdminEvents == null
                        || !cfg.NotifyAdminEvents.Contains(eventKey))
                    return;
                var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                if (clients == null)
                    return;
                foreach (var c in clients) {
                    if (c == null)
                        continue;
                    int level;
                    try {
                        // A client whose permission lookup throws is skipped instead of aborting
                        // the loop.
                        level = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(c);
                    }
                    catch {
                        continue;
                    }
                    // Example: with NotifyAdminLevel 1, clients at levels 0 and 1 get the orange
                    // copy and level 2 does not.
                    if (level <= cfg.NotifyAdminLevel)
                        ChatNative.Whisper(c, "ADMIN", "[FF8800]" + message + "[-]");
                }
            }
            catch (Exception ex) {
                Log.Warning("[CylaLix] EventMessages notifyAdmins: " + ex.Message);
            }
        }

        // --- Internals ----------------------------------------------------------

        private static void Broadcast(Config c, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            ChatNative.Broadcast(c.Sender ?? "Server", message);
        }

        private static string Pick(string template, string fallback)
        {
            // Whitespace-only templates also fall back to the default.
            return string.IsNullOrWhiteSpace(template) ? fallback : template;
        }

        private static Dictionary<string, string> BaseTokens()
        {
            // Ordinal keys make tokens case-sensitive: {Player} is not replaced.
            return new Dictionary<string, string>(StringComparer.Ordinal) {
                { "server", SafeServerName() },
                { "count", SafeOnline().ToString() },
                { "day", SafeGameDay().ToString() },
            };
        }

        // Single-pass token expansion: unknown {tokens} are left untouched.
        private static string Format(string template, Dictionary<string, string> tokens)
        {
            // Example: "{player} hit {x} {oops" with player=Ann gives "Ann hit {x} {oops";
            // substituted values are not scanned again.
            if (string.IsNullOrEmpty(template))
                return "";
            var sb = new System.Text.StringBuilder(template.Length + 32);
            for (int i = 0; i < template.Length; i++) {
                char ch = template[i];
                if (ch == '{') {
                    // The match is the first '}' after the brace; -1, when there is none, fails
                    // end > i and the brace is copied.
                    int end = template.IndexOf('}', i + 1);
                    if (end > i) {
                        // For "{a{player}}" the key is "a{player", which misses, so the '{' is
                        // copied and the scan resumes inside and still replaces {player}.
                        var key = template.Substring(i + 1, end - i - 1);
                        string value;
                        if (tokens.TryGetValue(key, out value)) {
                            sb.Append(value);
                            i = end;
                            continue;
                        }
                    }
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        // Best-effort cause-of-death string from whatever the engine still has.
        private static string ResolveCause(Entity killerEntity, EntityPlayer deadPlayer)
        {
            try {
                // 1) live killer entity
                var className = killerEntity?.EntityClass?.entityClassName;
                if (!string.IsNullOrEmpty(className))
                    return DeathFlavor.ForEntity(className);

                if (deadPlayer != null) {
                    // 2) the player's own record of what they were last damaged by
                    int lastSrc;
                    try {
                        // -1 stands for "no recorded source", including when reading it throws.
                        lastSrc = deadPlayer.lastDamageResponse.Source?.getEntityId() ?? -1;
                    }
                    catch {
                        lastSrc = -1;
                    }
                    // A player's own id is excluded, so self-inflicted damage falls through to the
                    // damage-type mapping.
                    if (lastSrc >= 0 && lastSrc != deadPlayer.entityId) {
                        try {
                            var ent = GameManager.Instance?.World?.GetEntity(lastSrc);
                            var cls = ent?.EntityClass?.entityClassName;
                            if (!string.IsNullOrEmpty(cls))
                                return DeathFlavor.ForEntity(cls);
                        }
                        catch {
                            // fall through to damage-type mapping
                        }
                    }

                    // 3) the player's last damage type
                    var dmg = DeathFlavor.ForDamageType(V3Compat.DeathDamageType(deadPlayer));
                    if (dmg != null)
                        return dmg;

                    // 4) out of options
                    return DeathFlavor.Generic();
                }
            }
            catch {
                // best effort - fall through
            }
            // Reached when there is no dead player and no killer class, or when an exception
            // escapes the steps above.
            return "didn't make it";
        }

        private static int SafeOnline()
        {
            // Client count, or 0 if the connection manager or its list is not available.
            try { return SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.Count ?? 0; }
            catch { return 0; }
        }

        private static string SafeServerName()
        {
            try {
                // Tries the preference value first, then the config value, then the fixed text
                // "the server".
                var v = WorldStatsHelper.PrefString("ServerName");
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            catch {
                // fall through
            }
            try {
                var v = WorldStatsHelper.ConfigValue("ServerName");
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            catch {
                // fall through
            }
            return "the server";
        }

        private static int SafeGameDay()
        {
            try {
                var w = GameManager.Instance?.World;
                if (w != null)
                    return GameUtils.WorldTimeToDays(w.worldTime);
            }
            catch {
                // best effort
            }
            return 0;
        }

        public static string Status()
        {
            var c = Snapshot();
            return string.Format(
                "join={0} leave={1} death={2} kill={3} ",
                c.JoinEnabled, c.LeaveEnabled, c.DeathEnabled, c.KillEnabled)
                + string.Format("nightfall={0}(warn {1}h) ", c.NightfallEnabled, c.NightfallWarnHours)
                + "notifyAdmin=" + (c.NotifyAdminLevel > 0
                    ? "<=" + c.NotifyAdminLevel + " [" + string.Join(",", c.NotifyAdminEvents ?? Array.Empty<string>()) + "]"
                    : "off");
        }
    }
}
