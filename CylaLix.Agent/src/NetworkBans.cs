/*
 * Holds the network ban list sent in sync requests and checks players against it at login and
 * after each enabled sync. Apply builds a complete State aside and swaps it in under Sync. Readers
 * copy the reference under the same lock and then read it unlocked; this code never changes a
 * State after it is published. Expired bans are dropped when a list is applied and again at
 * lookup, since a ban can lapse after its sync.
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
            public Dictionary<string, NetworkBanEntry> ByIdentity = new Dictionary<string, NetworkBanEntry>(StringComparer.OrdinalIgnoreCase);
        }

        public static void Apply(SyncNetworkBansRequest request)
        {
            if (request == null) return;
            var state = new State
            {
                Enabled = request.Enabled,
                Revision = request.Revision
            };
            DateTime now = DateTime.UtcNow;
            foreach (NetworkBanEntry ban in request.Bans ?? new List<NetworkBanEntry>())
            {
                if (ban == null) continue;
                if (ban.ExpiresAtUtc.HasValue && ban.ExpiresAtUtc.Value <= now) continue;
                // Each ban is indexed under every candidate key derived from its identifiers plus
                // its platform id. When two bans share a key, the later one in the list replaces
                // the earlier.
                foreach (string key in NetworkBanIdentity.CandidateKeys((ban.Identifiers ?? new List<string>()).Concat(new[] { ban.PlatformId }).ToArray()))
                {
                    state.ByIdentity[key] = ban;
                }
            }
            lock (Sync)
            {
                // A request older than the installed revision is discarded, while an equal
                // revision replaces the current list.
                if (request.Revision < _state.Revision) return;
                _state = state;
            }
            // The sweep runs only when the new list is enabled, so applying a disabled list never
            // kicks anyone.
            if (state.Enabled) MainThread.Run(SweepOnline);
        }

        public static string EvaluateLogin(ClientInfo client)
        {
            try
            {
                NetworkBanEntry ban = Find(client);
                return ban == null ? null : RejectMessage(ban);
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] NetworkBans login gate failed open: " + ex.Message);
                // Any failure lets the player in, because a null result means no rejection.
                return null;
            }
        }

        private static NetworkBanEntry Find(ClientInfo client)
        {
            if (client == null) return null;
            State state;
            lock (Sync) state = _state;
            if (!state.Enabled || state.ByIdentity.Count == 0) return null;
            foreach (string key in NetworkBanIdentity.CandidateKeys(
                client.PlatformId?.CombinedString,
                client.PlatformId?.ReadablePlatformUserIdentifier,
                client.CrossplatformId?.CombinedString,
                client.CrossplatformId?.ReadablePlatformUserIdentifier,
                client.InternalId?.CombinedString,
                client.InternalId?.ReadablePlatformUserIdentifier))
            {
                if (!state.ByIdentity.TryGetValue(key, out var ban)) continue;
                if (ban.ExpiresAtUtc.HasValue && ban.ExpiresAtUtc.Value <= DateTime.UtcNow) continue;
                return ban;
            }
            return null;
        }

        private static void SweepOnline()
        {
            try
            {
                // The client list is copied with ToArray, so kicks made during the loop act on a
                // snapshot. A missing connection manager or client list yields an empty sweep.
                foreach (ClientInfo client in (SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List
                    ?? new System.Collections.ObjectModel.ReadOnlyCollection<ClientInfo>(Array.Empty<ClientInfo>())).ToArray())
                {
                    NetworkBanEntry ban = Find(client);
                    if (ban == null) continue;
                    try
                    {
                        GameUtils.KickPlayerForClientInfo(client, new GameUtils.KickPlayerData(
                            GameUtils.EKickReason.ManualKick, 0, default, RejectMessage(ban)));
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] NetworkBans online kick failed: " + ex.Message); }
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] NetworkBans sweep failed: " + ex.Message); }
        }

        private static string RejectMessage(NetworkBanEntry ban)
        {
            string reason = string.IsNullOrWhiteSpace(ban.Reason) ? "No reason provided." : ban.Reason.Trim();
            // Brackets are stripped and the reason is cut to 300 characters; for example " [x]
            // spam " becomes "x spam".
            reason = reason.Replace("[", "").Replace("]", "");
            if (reason.Length > 300) reason = reason.Substring(0, 300);
            string expiry = ban.ExpiresAtUtc.HasValue
                ? " Expires " + ban.ExpiresAtUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'.")
                : " This ban is permanent.";
            return "Blocked by the CylaLix network ban list. Reason: " + reason + expiry;
        }
    }
}
