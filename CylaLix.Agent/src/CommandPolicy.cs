/*
 * Decides, by name, whether a command is known, disabled, switchable locally or has its
 * acknowledgement suppressed. Each configurable set is rebuilt into a fresh collection and swapped
 * in through a volatile field, so readers see either the old set or the new one. Names are
 * compared case-insensitively after stripping leading slashes and spaces, and checks use only the
 * first word of a command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// Central gate for every command the bot can run. Holds the disabled, known,
    /// acknowledgement-suppressed and alias sets, each replaced wholesale when updated.
    /// </summary>
    public static class CommandPolicy
    {
        /// <summary>
        /// Replaced as a whole by Set, never changed in place.
        /// </summary>
        private static volatile HashSet<string> _disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static volatile HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Commands whose acknowledgement is suppressed.
        private static volatile HashSet<string> _ackSuppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys and values are stored trimmed and lowercased by SetAliases.
        /// </summary>
        private static volatile Dictionary<string, string> _aliases = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);

        // Cmds handled inside ExecuteCommandLocal (never sent to the server).
        private static readonly HashSet<string> _localCmds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "settp", "tp", "tplist", "deletetp", "deltp", "adventure", "heal", "repair",
            "stats", "day7", "bed", "bag", "players", "who", "time",
            "return", "back", "rt", "nearby", "loctrack", "lastseen", "seen"
        };
        // Field-specific entertainment commands.
        private static readonly HashSet<string> _fieldOpsCommands = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "ops", "slots", "games", "wgame" };

        // Local commands that the disabled set can switch off.
        private static readonly HashSet<string> _local = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "settp", "tp", "tplist", "deletetp", "adventure", "bed" };

        /// <summary>
        /// A null list gives an empty set; for example "/TP " is stored as "TP" and still matches
        /// "tp".
        /// </summary>
        public static void Set(IEnumerable<string> disabled)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (disabled != null)
            {
                foreach (var c in disabled)
                    if (!string.IsNullOrWhiteSpace(c)) { set.Add(c.TrimStart('/').Trim()); }
            }
            _disabled = set;
        }

        public static void SetKnown(IEnumerable<string> known)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (known != null)
            {
                foreach (var c in known)
                    if (!string.IsNullOrWhiteSpace(c)) { set.Add(c.TrimStart('/').Trim()); }
            }
            _known = set;
        }

        public static void SetAckSuppressed(IEnumerable<string> commands)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (commands != null)
            {
                foreach (var c in commands)
                    if (!string.IsNullOrWhiteSpace(c)) { set.Add(c.TrimStart('/').Trim()); }
            }
            _ackSuppressed = set;
        }

        /// <summary>True only when the resolved command's acknowledgement is suppressed.</summary>
        public static bool IsAckSuppressed(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) { return false; }
            // The whole trimmed and lowercased string goes through the alias map first; the first
            // word is taken afterwards.
            var resolved = ResolveAlias(command);
            var space = resolved.IndexOf(' ');
            if (space > 0) { resolved = resolved.Substring(0, space); }
            return _ackSuppressed.Contains(resolved);
        }

        /// <summary>Stable public names resolve to the installed console token before enqueue.</summary>
        public static void SetAliases(IDictionary<string, string> aliases)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (aliases != null)
            {
                foreach (var pair in aliases)
                {
                    var from = (pair.Key ?? "").TrimStart('/').Trim().ToLowerInvariant();
                    var to = (pair.Value ?? "").TrimStart('/').Trim().ToLowerInvariant();
                    // Self-mappings and empty names are dropped; a later pair with the same key
                    // overwrites the earlier one.
                    if (from.Length > 0 && to.Length > 0 && from != to) { map[from] = to; }
                }
            }
            _aliases = map;
        }

        public static string ResolveAlias(string command)
        {
            var head = (command ?? "").TrimStart('/').Trim().ToLowerInvariant();
            string token;
            // A head with no alias comes back trimmed and lowercased.
            return _aliases.TryGetValue(head, out token) ? token : head;
        }

        /// <summary>
        /// False until SetKnown supplies at least one name.
        /// </summary>
        public static bool HasKnown { get { return _known.Count > 0; } }

        public static bool IsKnown(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) { return false; }
            var trimmed = cmd.TrimStart('/').Trim();
            var space = trimmed.IndexOf(' ');
            if (space > 0) { trimmed = trimmed.Substring(0, space); }
            // Alias keys count as known in their own right, without being resolved first.
            return _aliases.ContainsKey(trimmed) || _localCmds.Contains(trimmed)
                || _fieldOpsCommands.Contains(trimmed) || _known.Contains(trimmed);
        }

        public static bool IsDisabled(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) { return false; }
            var trimmed = cmd.TrimStart('/').Trim();
            var space = trimmed.IndexOf(' ');
            if (space > 0) { trimmed = trimmed.Substring(0, space); }
            // A local copy makes Count and Contains read the same set even if Set swaps it between
            // the two calls.
            var disabled = _disabled;
            return disabled.Count > 0 && disabled.Contains(trimmed);
        }

        /// <summary>True when a switchable local command is in the disabled set.</summary>
        public static bool IsLocalDisabled(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) { return false; }
            var trimmed = cmd.TrimStart('/').Trim();
            var space = trimmed.IndexOf(' ');
            if (space > 0) { trimmed = trimmed.Substring(0, space); }
            // Maps deltp to deletetp, so disabling deletetp also switches off its short form.
            if (string.Equals(trimmed, "deltp", StringComparison.OrdinalIgnoreCase)) { trimmed = "deletetp"; }
            // A disabled command outside _local, such as heal, still returns false here.
            return _local.Contains(trimmed) && IsDisabled(trimmed);
        }
    }
}
