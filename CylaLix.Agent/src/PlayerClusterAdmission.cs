using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Agent-side admission enforcement for the one-character-per-cluster rule.
    /// Central pushes the cluster-wide presence registry; the host rejects a
    /// connection while another server in the same cluster still holds the
    /// character.
    /// </summary>
    internal static class PlayerClusterAdmission
    {
        private static readonly object Gate = new object();
        private static HashSet<string> _blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _clusterId = "";
        private static string _message = "Your character is still online on another server in this cluster. Leave that server, wait a moment, then reconnect.";
        private static bool _enabled;
        internal static bool Enabled { get { lock (Gate) return _enabled; } }

        /// <summary>
        /// The new blocked set is built outside the lock and swapped in whole, so RejectReason
        /// always sees either the old registry or the new one, never a partly filled set. When the
        /// registry is disabled, the set is empty.
        /// </summary>
        internal static SyncPlayerClusterPresenceResponse Apply(SyncPlayerClusterPresenceRequest request)
        {
            if (request == null)
                request = new SyncPlayerClusterPresenceRequest();

            // Expand each active key to its variant forms so either representation matches.
            HashSet<string> next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (request.Enabled)
            {
                foreach (string key in request.BlockedIdentityKeys ?? Array.Empty<string>())
                    foreach (string variant in Variants(key))
                        next.Add(variant);
            }

            lock (Gate)
            {
                _enabled = request.Enabled;
                // Values are cleaned and capped (cluster id at 64 characters, message at 220)
                // because the message is shown to the player. An empty message falls back to the
                // default text.
                _clusterId = Clean(request.ClusterId, 64);
                _message = Clean(request.Message, 220);
                if (_message.Length == 0)
                    _message = "Your character is still online on another server in this cluster. Leave that server, wait a moment, then reconnect.";
                _blocked = next;

                return new SyncPlayerClusterPresenceResponse
                {
                    Ok = true,
                    ClusterId = _clusterId,
                    BlockedIdentityCount = _blocked.Count,
                };
            }
        }

        /// <summary>
        /// Returns the denial text when this connection may not play, otherwise
        /// null. A failure here must never block a join.
        /// </summary>
        internal static string RejectReason(ClientInfo client)
        {
            if (client == null) return null;

            string[] ids;
            try
            {
                // Both the platform id and the cross-platform id are checked. Blank ids are
                // dropped so they cannot match anything.
                ids = new[] { client.PlatformId?.ReadablePlatformUserIdentifier,
                              client.CrossplatformId?.ReadablePlatformUserIdentifier }
                      .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x).ToArray();
            }
            catch
            {
                return null; // can't read ids, admit — never block a player on error
            }

            lock (Gate)
            {
                // Returns null when the check is disabled or the registry is empty, so joins go
                // through without matching.
                if (!_enabled || _blocked.Count == 0)
                    return null;

                foreach (string id in ids)
                    foreach (string key in Variants(id))
                        if (_blocked.Contains(key))
                            return _message;
            }
            return null;
        }

        /// <summary>One key expanded to {raw, stripped, steam-prefixed} forms.</summary>
        private static IEnumerable<string> Variants(string value)
        {
            string raw = (value ?? "").Trim();
            if (raw.Length == 0) yield break;

            yield return raw;
            int us = raw.IndexOf('_');
            // Only an underscore with text on both sides splits the value. A leading or trailing
            // underscore leaves just the raw form.
            if (us > 0 && us < raw.Length - 1)
            {
                yield return raw.Substring(us + 1);
            }
            else if (raw.Length >= 15 && raw.Length <= 20 && raw.All(char.IsDigit))
            {
                yield return "Steam_" + raw;
            }
        }

        /// <summary>Strip brackets and line breaks and cap the length.</summary>
        private static string Clean(string value, int max)
        {
            // Brackets are removed because chat uses "[RRGGBB]" and "[-]" colour tags. Line breaks
            // become spaces to keep the text on one chat line.
            string clean = (value ?? "").Replace("[", "").Replace("]", "")
                .Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length > max ? clean.Substring(0, max) : clean;
        }
    }
}
