/*
 * Keeps the synced network ban list and uses it to reject logins and to kick connected players
 * whose identifiers match. Apply builds a complete new State from a request and swaps it in under
 * a lock unless its revision is older. When the new state is enabled, it then sweeps online
 * clients. Readers copy the State reference under the same lock and read it unlocked, which relies
 * on a published State never being modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class NetworkBans
    {
        private static readonly object Sync = new object();
        private static State _state = new State();

        private sealed class State
        {
            public bool Enabled;
            public long Revision;
            /// <summary>
            /// Keys compare case-insensitively, so identifiers that differ only in letter case hit
            /// the same entry.
            /// </summary>
            public Dictionary<string, NetworkBanEntry> ByIdentity =
                new Dictionary<string, NetworkBanEntry>(StringComparer.OrdinalIgnoreCase);
        }

        public static void Apply(SyncNetworkBansRequest request)
        {
            if (request == null) return;
            var next = new State {Enabled = request.Enabled, Revision = request.Revision};
            var now = DateTime.UtcNow;
            foreach (var ban in request.Bans ?? new List<NetworkBanEntry>())
            {
                if (ban == null) continue;
                // Bans already expired at sync time are dropped; bans that expire later are caught
                // by the expiry check in Find.
                if (ban.ExpiresAtUtc.HasValue && ban.ExpiresAtUtc.Value <= now) continue;
                // The platform id is appended to the identifier list. When two bans yield the same
                // key, the later one in the request wins.
                foreach (var key in NetworkBanIdentity.CandidateKeys((ban.Identifiers ?? new List<string>())
                    .Concat(new[] {ban.PlatformId}).ToArray()))
                    next.ByIdentity[key] = ban;
            }
            lock (Sync)
            {
                // Only strictly older revisions are rejected, so a request with the same revision
                // still replaces the current list.
                if (request.Revision < _state.Revision) return;
                _state = next;
            }
            // Already-connected players are swept only when the new state is enabled; disabling
            // the list kicks nobody.
            if (next.Enabled) MainThread.Run(SweepOnline);
        }

        public static string EvaluateLogin(ClientInfo client)
        {
            try
            {
                var ban = Find(client);
                return ban == null ? null : RejectMessage(ban);
            }
            catch (Exception exception)
            {
                // Any exception lets the player in, because the method falls through to return
                // null, which means no rejection.
                Log.Warning("[CylaLix] NetworkBans login gate failed open: " + exception.Message);
            }
            return null;
        }

        private static NetworkBanEntry Find(ClientInfo client)
        {
            if (client == null) return null;
            State snapshot;
            lock (Sync) snapshot = _state;
            // A disabled or empty list skips key generation entirely.
            if (!snapshot.Enabled || snapshot.ByIdentity.Count == 0) return null;
            foreach (var key in NetworkBanIdentity.CandidateKeys(
                client.PlatformId?.CombinedString,
                client.PlatformId?.ReadablePlatformUserIdentifier,
                client.CrossplatformId?.CombinedString,
                client.CrossplatformId?.ReadablePlatformUserIdentifier,
                client.InternalId?.CombinedString,
                client.InternalId?.ReadablePlatformUserIdentifier))
            {
                if (!snapshot.ByIdentity.TryGetValue(key, out var ban)) continue;
                if (!ban.ExpiresAtUtc.HasValue || ban.ExpiresAtUtc.Value > DateTime.UtcNow) return ban;
            }
            return null;
        }

        private static void SweepOnline()
        {
            try
            {
                var manager = SingletonMonoBehaviour<ConnectionManager>.Instance;
                // The client list is copied with ToArray, so changes to it during the loop don't
                // affect enumeration. A missing manager or list yields nothing to sweep.
                foreach (var client in manager?.Clients?.List?.ToArray() ?? Array.Empty<ClientInfo>())
                {
                    var ban = Find(client);
                    if (ban == null) continue;
                    // Each kick is caught on its own, so one failure does not stop the sweep for
                    // the remaining clients.
                    try
                    {
                        GameUtils.KickPlayerForClientInfo(client,
                            new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default(DateTime), RejectMessage(ban)));
                    }
                    catch (Exception exception)
                    {
                        Log.Warning("[CylaLix] NetworkBans online kick failed: " + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Warning("[CylaLix] NetworkBans sweep failed: " + exception.Message);
            }
        }

        private static string RejectMessage(NetworkBanEntry ban)
        {
            var reason = string.IsNullOrWhiteSpace(ban.Reason) ? "No reason provided." : ban.Reason.Trim();
            // Square brackets are removed and the reason is capped at 300 characters, so a
            // 450-character reason keeps only its first 300.
            reason = reason.Replace("[", "").Replace("]", "");
            if (reason.Length > 300) reason = reason.Substring(0, 300);
            var expiry = ban.ExpiresAtUtc.HasValue
                ? " Expires " + ban.ExpiresAtUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'.")
                : " This ban is permanent.";
            return "Blocked by the CylaLix network ban list. Reason: " + reason + expiry;
        }
    }
}
