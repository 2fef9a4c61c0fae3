using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    // ==============================================================================================
    // ChatModConfig — native Chat Manager config + the name‑check enforcement logic.
    //
    // Load/save/snapshot of chatMod.json, the profanity pattern, special character and UTF‑8 name
    // blocks, per-player message colours, command prefixes and per-command permission levels.
    // If no file is found, every behaviour keeps its defaults below.
    //
    // Read order: <modFolder>/chatMod.json, then the data-folder copy, then the legacy server-root copy.
    // Saves go to the first two.
    // ==============================================================================================
    public static class ChatModConfig
    {
        /// <summary>One consolidated chatMod.json‑backed configuration for every native Chat Manager behaviour.</summary>
        public sealed class Config
        {
            /// <summary>
            /// Zero or below means no length limit; HasAny counts only a positive value as an
            /// active rule.
            /// </summary>
            [JsonProperty("maxChatLength")] public int MaxChatLength { get; set; }
            [JsonProperty("maxLenAction")]  public string MaxLenAction { get; set; } = "block";

            [JsonProperty("profanityEnabled")] public bool ProfanityEnabled { get; set; }
            [JsonProperty("profanityAction")]  public string ProfanityAction { get; set; } = "censor"; // "censor"|"block"
            [JsonProperty("profanityWords")]   public List<string> ProfanityWords { get; set; } = new List<string>();
            [JsonProperty("profanityMask")]    public string ProfanityMask { get; set; } = "***";

            [JsonProperty("specialCharsNameBlock")]     public bool SpecialCharsNameBlock { get; set; }
            [JsonProperty("specialChars")]              public string SpecialChars { get; set; } = "!@#$%^&*(),.?\":;|<>'";
            [JsonProperty("specialCharsKickMessage")]   public string SpecialCharsKickMessage { get; set; } = "Your player name contains forbidden characters. {forbiddenChars} are not allowed.";

            [JsonProperty("blockUtf8Names")]            public bool BlockUtf8Names { get; set; }
            [JsonProperty("utf8KickMessage")]           public string Utf8KickMessage { get; set; } = "Only ASCII characters are allowed in player names on this server.";

            [JsonProperty("botName")]           public string BotName { get; set; } = "";
            [JsonProperty("commandPrefix")]   public string CommandPrefix { get; set; } = "/";
            [JsonProperty("commandReceivedColor")] public string CommandReceivedColor { get; set; } = "00FF88";
            [JsonProperty("ackEnabled")] public bool AckEnabled { get; set; } = true;
            [JsonProperty("hidePrefixesEnabled")] public bool HidePrefixesEnabled { get; set; }
            [JsonProperty("hidePrefixes")]    public string HidePrefixes { get; set; } = "/,$";
            [JsonProperty("defaultMessageColor")] public string DefaultMessageColor { get; set; } = "";
            [JsonProperty("messageColorOverrides")] public Dictionary<string,string> MessageColorOverrides { get; set; } = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

            [JsonProperty("commandPerms")]    public Dictionary<string, int> CommandPerms      { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            [JsonProperty("notAllowedMessage")] public string NotAllowedMessage { get; set; } =
                "[F7FE2E]That command's above your pay grade, survivor.[-]";
        }

        // ------------------------------------------------------------------ file I/O
        private static Config _cfg = new Config();
        private static readonly object _sync = new object();

        private static Regex _profanityRegex;
        private static volatile bool _haveConfig;

        private static string _primaryPath;
        private static string _backupPath;
        private static string _legacyBackupPath;

        /// <summary>Resolve the chatMod.json paths and load it.</summary>
        public static void Initialize(string modFolder)
        {
            try
            {
                _primaryPath    = Path.Combine(modFolder, "chatMod.json");
                _backupPath     = CylaLixPaths.DataFile(modFolder, "chatMod.json");
                _legacyBackupPath = CylaLixPaths.LegacyServerRootFile(modFolder, "chatMod.json");

                Load();

                var cfg = Snapshot();
                Log.Out($"[CylaLix] ChatModConfig ready: maxLen={cfg.MaxChatLength} profanity={cfg.ProfanityEnabled}/{cfg.ProfanityWords.Count} " +
                    $"specialChars={cfg.SpecialCharsNameBlock} utf8={cfg.BlockUtf8Names} commandPrefix={cfg.CommandPrefix} hidePrefix={cfg.HidePrefixesEnabled} perms={cfg.CommandPerms.Count}.");
            }
            catch (Exception e) { Log.Warning("[CylaLix] ChatModConfig init failed: " + e.Message); }
        }

        /// <summary>Primary → backup chatMod.json; keeps current values on any read failure.</summary>
        public static void Load()
        {
            // Stops at the first file that parses to a non-null Config; a missing, unreadable or
            // malformed file falls through to the next path, and if none succeeds the current
            // values stay.
            foreach (string path in new[] { _primaryPath, _backupPath, _legacyBackupPath })
            {
                try
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    var cfg = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                    if (cfg != null) { Adopt(cfg); break; }
                }
                catch (Exception e) { Log.Warning("[CylaLix] ChatModConfig load (" + path + "): " + e.Message); }
            }
        }

        /// <summary>Write the current config to the primary and backup chatMod.json.</summary>
        public static void Save()
        {
            string json;
            // The JSON is built under the lock and written outside it, so slow disk writes never
            // hold up readers.
            lock (_sync) { json = JsonConvert.SerializeObject(_cfg, Formatting.Indented); }
            // Only the primary and data-folder copies are written; the legacy server-root copy is
            // read but never refreshed.
            foreach (string path in new[] { _primaryPath, _backupPath })
            {
                try
                {
                    if (string.IsNullOrEmpty(path)) continue;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(path, json);
                }
                catch (Exception e) { Log.Warning("[CylaLix] ChatModConfig save (" + path + "): " + e.Message); }
            }
        }

        /// <summary>
        /// Adopt a parsed Config: default its list/dict, normalise the command prefix, clone its dict,
        /// and (re)build the profanity regex — all under the lock, then publish atomically.
        /// </summary>
        private static void Adopt(Config cfg)
        {
            // All normalising happens before the lock is taken, so readers never see a
            // half-prepared Config.
            cfg.ProfanityWords ??= new List<string>();
            cfg.CommandPrefix = NormalizePrefix(cfg.CommandPrefix);
            cfg.DefaultMessageColor = NormalizeHexColor(cfg.DefaultMessageColor);
            // The dictionaries are copied with a case-insensitive comparer because the
            // deserialiser creates its own dictionary, which would lose the comparer set in the
            // property initialiser.
            cfg.MessageColorOverrides = new Dictionary<string,string>(cfg.MessageColorOverrides ?? new Dictionary<string,string>(), StringComparer.OrdinalIgnoreCase);
            // Keys are copied to an array first because assigning through the indexer while
            // enumerating Keys would invalidate the enumerator.
            foreach (var key in cfg.MessageColorOverrides.Keys.ToArray()) cfg.MessageColorOverrides[key] = NormalizeHexColor(cfg.MessageColorOverrides[key]);
            cfg.CommandPerms = new Dictionary<string, int>(cfg.CommandPerms ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
            Regex rx = BuildProfanityRegex(cfg);
            lock (_sync)
            {
                _cfg = cfg;
                _profanityRegex = rx; // may be null when profanity is off / empty
            }
            // Set only after the first successful adopt; it is never cleared again.
            _haveConfig = true;
        }

        private static string NormalizeHexColor(string value)
        {
            // Accepts "#ff8800", "[ff8800]" and "ff8800"; each becomes "FF8800".
            string clean = (value ?? "").Trim().TrimStart('#').TrimStart('[').TrimEnd(']');
            // Anything other than exactly six hex digits becomes "", meaning no colour.
            return clean.Length == 6 && clean.All(Uri.IsHexDigit) ? clean.ToUpperInvariant() : "";
        }

        private static Regex BuildProfanityRegex(Config cfg)
        {
            if (!cfg.ProfanityEnabled || cfg.ProfanityWords == null || cfg.ProfanityWords.Count == 0) return null;

            var parts = new List<string>();
            foreach (var raw in cfg.ProfanityWords)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var t = raw.Trim();

                // Modifiers: leading '*' → prefix‑allowed   trailing '*' → suffix‑allowed
                bool leadingWild = t.StartsWith("*"), trailingWild = t.EndsWith("*");
                // Trims every asterisk on both ends, so "**word*" behaves like "*word*"; a word
                // made only of asterisks is dropped.
                t = t.Trim('*');
                if (t.Length == 0) continue;

                // A modifier allows its side: a wildcard may be preceded by anything (prefix) or followed
                // by anything (suffix). Un-modified sides keep a \b boundary. This enables *word, word*, *word*.
                string core   = Regex.Escape(t);
                // Example: "*cat" gives "cat\b", matching "bobcat" but not "cats"; "cat" alone
                // gives "\bcat\b".
                string prefix = leadingWild  ? "" : "\\b";
                string suffix = trailingWild ? "" : "\\b";
                parts.Add(prefix + core + suffix);
            }
            if (parts.Count == 0) return null;
            try
            {
                // A single alternation group keeps the whole word list to one match pass per
                // message.
                return new Regex("(" + string.Join("|", parts) + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            }
            catch (Exception e) { Log.Warning("[CylaLix] ChatModConfig profanity regex build failed: " + e.Message); return null; }
        }

        // ------------------------------------------------------------------ accessors used by the features & the panel
        public static Config Snapshot() { lock (_sync) { return _cfg; } }
        /// <summary>
        /// A null or blank configured name falls back to "CylaLix", and surrounding spaces are
        /// trimmed.
        /// </summary>
        public static string BotName => Snapshot().BotName is { } b && b.Trim().Length != 0 ? b.Trim() : "CylaLix";
        public static string DefaultMessageColor => Snapshot().DefaultMessageColor ?? "";
        /// <summary>
        /// Looks up the exact platform id first, then the id without its platform prefix, so
        /// "Steam_123" also matches an override keyed as "123"; otherwise the default colour
        /// applies.
        /// </summary>
        public static string MessageColorFor(string platformId)
        {
            Config cfg = Snapshot();
            string id = (platformId ?? "").Trim();
            // Override values were normalised on adopt, so an invalid entry yields "" (no colour)
            // rather than the default.
            if (cfg.MessageColorOverrides.TryGetValue(id, out string exact)) return exact ?? "";
            foreach (string prefix in new[] { "Steam_", "EOS_", "XBL_", "PSN_" })
                if (id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && cfg.MessageColorOverrides.TryGetValue(id.Substring(prefix.Length), out string bare)) return bare ?? "";
            return cfg.DefaultMessageColor ?? "";
        }

        public static bool HaveConfig => _haveConfig;
        public static bool HasNameRules { get { lock (_sync) { return _cfg.SpecialCharsNameBlock || _cfg.BlockUtf8Names; } } }
        public static bool HasAny
        {
            get
            {
                // In Prisma compatibility mode every chat rule reports as inactive, whatever the
                // file contains.
                if (PrismaCompat.Enabled) return false;
                lock (_sync)
                {
                    return _cfg.MaxChatLength > 0
                        || (_cfg.ProfanityEnabled && _cfg.ProfanityWords.Count > 0)
                        || _cfg.CommandPrefix != "/" || _cfg.HidePrefixesEnabled || _cfg.CommandPerms.Count > 0;
                }
            }
        }

        /// <summary>
        /// Adopt runs before Save because Save serialises the adopted config; a null argument
        /// resets every setting to its default.
        /// </summary>
        public static void Apply(Config cfg) { Adopt(cfg ?? new Config()); Save(); }
        public static void ApplyJson(string json)
        {
            Config cfg = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Blank input leaves cfg null, and Apply then stores and saves the defaults; a parse
                // failure keeps the current settings.
                try { cfg = JsonConvert.DeserializeObject<Config>(json); }
                catch (Exception e) { Log.Warning("[CylaLix] ChatModConfig ApplyJson parse failed: " + e.Message); return; }
            }
            Apply(cfg ?? new Config());
        }
        // ------------------------------------------------------------------ profanity access
        public static Regex ProfanityRegex { get { lock (_sync) { return _profanityRegex; } } }
        public static string NotAllowedMessage => Snapshot().NotAllowedMessage ?? "";

        // ------------------------------------------------------------------ CommandPerms
        /// <summary>min required PermissionLevel for a (lower‑cased) canonical command head, or false if ungated.</summary>
        public static bool TryGetCommandPerm(string head, out int minLevel)
        {
            minLevel = 0; if (string.IsNullOrEmpty(head)) return false;
            Dictionary<string, int> perms;
            // The dictionary reference is read under the lock; lookups run on it afterwards
            // because Adopt replaces the dictionary instead of changing it in place.
            lock (_sync) { perms = _cfg.CommandPerms; }
            if (perms.Count == 0) return false;
            // A command and its aliases share one grant.
            foreach (var alias in CanonicalNames(head))
                if (perms.TryGetValue(alias, out minLevel)) return true;
            return false;
        }

        /// <summary>Canonical head plus the aliases of its command group.</summary>
        private static IEnumerable<string> CanonicalNames(string head)
        {
            // A head that is not in a group is looked up by itself.
            if (_aliasGroups.TryGetValue(head, out string[] group)) foreach (string name in group) yield return name;
            else yield return head;
        }
        /// <summary>Commands answered under several names; each name maps to its whole group.</summary>
        private static readonly Dictionary<string, string[]> _aliasGroups = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["stats"] = new[] { "stats", "day7" },
            ["day7"] = new[] { "stats", "day7" },
            ["players"] = new[] { "players", "who" },
            ["who"] = new[] { "players", "who" },
            ["return"] = new[] { "return", "back" },
            ["back"] = new[] { "return", "back" },
        };

        /// <summary>Scan the live name against the forbidden‑chars set / UTF‑8 rule. Returns true if the player was removed.</summary>
        public static bool CheckNameOnSpawn(ClientInfo ci)
        {
            if (ci == null) return false;
            // Name validation is skipped in Prisma compatibility mode.
            if (PrismaCompat.Enabled) return false;

            var cfg = Snapshot();
            if (!cfg.SpecialCharsNameBlock && !cfg.BlockUtf8Names) return false;

            string name = ci.playerName ?? "";

            // The non-ASCII check runs first, so a name that breaks both rules gets the UTF-8 kick
            // message.
            if (cfg.BlockUtf8Names && HasNonAscii(name))
            {
                Kick(ci, BracketClean(cfg.Utf8KickMessage));
                Log.Out($"[CylaLix] ChatMod: kicked {name} ({ci.PlatformId?.CombinedString}) — non-ASCII name.");
                return true;
            }
            if (cfg.SpecialCharsNameBlock && !string.IsNullOrEmpty(cfg.SpecialChars))
            {
                // Example: name "a!b?!" with the default set gives "!?", one entry per forbidden
                // character in set order.
                string matched = MatchedSpecialChars(name, cfg.SpecialChars);
                if (matched.Length > 0)
                {
                    // The {forbiddenChars} placeholder is substituted before brackets are
                    // stripped, so a '<' or ':' from the set stays in the message.
                    string msg = (cfg.SpecialCharsKickMessage ?? "").Replace("{forbiddenChars}", matched);
                    Kick(ci, BracketClean(msg));
                    Log.Out($"[CylaLix] ChatMod: kicked {name} ({ci.PlatformId?.CombinedString}) — forbidden chars '{matched}'.");
                    return true;
                }
            }
            return false;
        }

        private static string MatchedSpecialChars(string name, string specialChars)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var seen = new HashSet<char>(); var sb = new StringBuilder();
            foreach (char c in specialChars)
                if (!seen.Contains(c) && name.IndexOf(c) >= 0) { sb.Append(c); seen.Add(c); }
            return sb.ToString();
        }

        private static bool HasNonAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Any UTF-16 code unit above 127 counts, so every non-ASCII character, including
            // surrogate pairs, is caught.
            foreach (char c in s) if (c > 127) return true;
            return false;
        }

        /// <summary>Strip square brackets from a kick reason.</summary>
        private static string BracketClean(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("[", "").Replace("]", "");

        private static void Kick(ClientInfo ci, string reason)
        {
            try
            {
                GameUtils.KickPlayerForClientInfo(ci, new GameUtils.KickPlayerData(
                    GameUtils.EKickReason.ManualKick, 0, default, reason));
            }
            catch (Exception e) { Log.Warning("[CylaLix] ChatMod kick failed: " + e.Message); }
        }

        /// <summary>Toggle the UTF‑8 name block from the panel (persists immediately).</summary>
        public static void SetBlockUtf8Names(bool on) { var c = Snapshot(); c.BlockUtf8Names = on; Apply(c); }

        /// <summary>A non-alphanumeric printable first character becomes the command prefix; otherwise keep the slash.</summary>
        public static string NormalizePrefix(string value)
        {
            // Only the first non-space character counts: ">>" becomes ">", while "a" or "1" falls
            // back to "/".
            if (string.IsNullOrWhiteSpace(value)) return "/";
            char c = value.Trim()[0];
            return char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) ? "/" : c.ToString();
        }

        /// <summary>Prefixes the parser and/or chat UI should treat as command routing (custom first-character + '/').</summary>
        public static char[] ActivePrefixes()
        {
            // '/' is always included, so the slash keeps working after a custom prefix is set.
            var cfg = Snapshot(); var values = new HashSet<char>{'/', NormalizePrefix(cfg.CommandPrefix)[0]};
            // HidePrefixes is read one character at a time with commas and whitespace skipped, so
            // "/,$" yields '/' and '$'.
            if (cfg.HidePrefixesEnabled && !string.IsNullOrEmpty(cfg.HidePrefixes)) foreach (char c in cfg.HidePrefixes) if (!char.IsWhiteSpace(c) && c != ',') values.Add(c);
            return values.ToArray();
        }
    }
}
