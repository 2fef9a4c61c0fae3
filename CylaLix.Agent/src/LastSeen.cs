using System;
using System.Collections.Generic;

namespace CylaLix.Agent
{
    /// <summary>
    /// Tracks who is currently online (and how long ago the others left) so the
    /// "seen" chat command can answer with the freshest knowledge we have.
    ///
    /// Memory only — nothing is written to the server files.
    /// </summary>
    public static class LastSeen
    {
        sealed class Entry
        {
            public bool Online;
            public DateTime AtUtc;       // for offline players: when they left
            public string Name = "";     // last known display name (echo back, + search)
        }

        static readonly object _lock = new object();
        /// <summary>
        /// Keyed by platform id, ignoring case. Entries are never removed and the data doesn't
        /// survive a restart.
        /// </summary>
        static readonly Dictionary<string, Entry> _byPid = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static void MarkOnline(string pid, string name)
        {
            if (string.IsNullOrEmpty(pid)) return;
            lock (_lock)
            {
                if (!_byPid.TryGetValue(pid, out var e)) { e = new Entry(); _byPid[pid] = e; }
                if (!string.IsNullOrEmpty(name)) e.Name = name;   // don't blank an existing name on a reconnect
                e.Online = true;
                // While online, AtUtc is the connect time, and Describe ignores it.
                e.AtUtc = DateTime.UtcNow;
            }
        }

        public static void MarkOffline(string pid, string name)
        {
            if (string.IsNullOrEmpty(pid)) return;
            lock (_lock)
            {
                if (!_byPid.TryGetValue(pid, out var e)) { e = new Entry(); _byPid[pid] = e; }
                // Creates an entry even without a prior MarkOnline, so a player seen only leaving
                // is still found later.
                if (!string.IsNullOrEmpty(name)) e.Name = name;
                e.Online = false;
                e.AtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>One-line answer for the seen lookup: matches by platform id, then by
        /// exact name, then by partial name (case-insensitive). Null if nobody matched.</summary>
        public static string Describe(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            string q = query.Trim();
            Entry found = null;
            string foundName = "";
            lock (_lock)
            {
                // Exact platform id match first.
                if (_byPid.TryGetValue(q, out var byPid)) { found = byPid; foundName = byPid.Name; }
                else
                {
                    // Then exact (case-insensitive) name match, falling back to the first partial match.
                    Entry partial = null;
                    string partialName = "";
                    foreach (var kv in _byPid)
                    {
                        var n = kv.Value.Name ?? "";
                        if (string.Equals(n, q, StringComparison.OrdinalIgnoreCase))
                        { found = kv.Value; foundName = n; break; }
                        // The first partial match depends on dictionary enumeration order, so with
                        // several partial hits the choice isn't defined.
                        if (partial == null && n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        { partial = kv.Value; partialName = n; }
                    }
                    if (found == null && partial != null) { found = partial; foundName = partialName; }
                }
            }
            if (found == null) return null;

            // Echoes the query back when the entry has no stored name.
            string who = string.IsNullOrEmpty(foundName) ? q : foundName;
            if (found.Online) return AgentMessages.T("agent.seen_online",
                new System.Collections.Generic.Dictionary<string, object> { ["name"] = who });
            var ago = DateTime.UtcNow - found.AtUtc;
            return AgentMessages.T("agent.seen_last",
                new System.Collections.Generic.Dictionary<string, object> { ["name"] = who, ["ago"] = HumanAgo(ago) });
        }

        static string HumanAgo(TimeSpan t)
        {
            // Clamps clock skew. Seconds show under 1 m, minutes under 1 h; for example 1.5 h
            // gives "1h 30m" and 26 h gives "1d 2h".
            if (t.TotalSeconds < 0) t = TimeSpan.Zero;
            if (t.TotalMinutes < 1) return ((int)t.TotalSeconds) + "s";
            if (t.TotalHours < 1) return ((int)t.TotalMinutes) + "m";
            if (t.TotalDays < 1)
            {
                int h = (int)t.TotalHours, mm = t.Minutes;
                return mm > 0 ? h + "h " + mm + "m" : h + "h";
            }
            int d = (int)t.TotalDays, hh = t.Hours;
            return hh > 0 ? d + "d " + hh + "h" : d + "d";
        }
    }
}
