/*
 * Connects login, enter-game, disconnect and tick events to one PlayerOwnershipLease, and enforces
 * it only when the player data directory is shared. Login claims the character's lease and refuses
 * the player with a message if the claim is not admitted. Enter-game repeats the check for a
 * client that does not own its lease, and kicks it. Disconnect starts the release grace. Tick
 * sweeps at most once a second, treating an owner as present while it is in the client list or in
 * the authorization manager's pending set, which is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    // A shared character is one save stored where several cluster servers can
    // reach it. A lease on that save keeps one character from being played on
    // two servers at once: it is claimed at login and released a short grace
    // after the player has left this server.
    internal static class PlayerOwnershipGate
    {
        /// <summary>
        /// One lease table for the process, read and written by every handler below.
        /// </summary>
        internal static readonly PlayerOwnershipLease Lease = new PlayerOwnershipLease();

        /// <summary>
        /// The lease key is InternalId.CombinedString when present, otherwise
        /// PlayerResolve.SaveFileToken. LockPath later refuses keys with characters other than
        /// ASCII letters, digits, '_' and '-'.
        /// </summary>
        internal static string SaveToken(ClientInfo client)
        {
            try
            {
                string id = client?.InternalId?.CombinedString;
                if (!string.IsNullOrEmpty(id)) return id;
            }
            catch
            {
                // The name fallback covers it.
            }
            return PlayerResolve.SaveFileToken(client);
        }

        // Refuses a login whose shared character is owned by another server.
        internal static string LoginRejectReason(ClientInfo client)
        {
            // A null client is let through without a claim.
            if (client == null) return null;
            PlayerOwnershipLease.Result claim = Claim(client);
            // Null admits the login. Otherwise this is the text shown to the refused player.
            return claim.Admitted ? null : Message(claim);
        }

        // Backstop at enter-game: a player that reached it without owning its
        // shared character is kicked before its save loads.
        internal static void OnJoinedGame(ClientInfo client)
        {
            if (client == null) return;
            try
            {
                if (!PlayerOwnershipLease.IsShared(GameIO.GetPlayerDataDir())) return;
                // The owner is compared by reference, so a lease held by an earlier connection of
                // the same character is re-claimed below for this client.
                if (Lease.IsOwnedBy(SaveToken(client), client)) return;

                PlayerOwnershipLease.Result claim = Claim(client);
                if (claim.Admitted) return;
                Log.Warning("[CylaLix] Shared character " + SaveToken(client) +
                    " reached RequestToEnterGame without ownership; " +
                    "disconnecting before its save loads.");
                // The kick text is the same message the login check would show.
                GameUtils.KickPlayerForClientInfo(client,
                    new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick,
                        0, default(DateTime), Message(claim)));
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the player is not kicked when the check
                // itself fails.
                Log.Warning("[CylaLix] Shared character ownership check at enter-game: " + e.Message);
            }
        }

        internal static void OnDisconnected(ClientInfo client)
        {
            if (client == null) return;
            // Starts the grace only if this client still owns the lease; a newer connection that
            // re-claimed it is unaffected.
            try { Lease.MarkLeft(SaveToken(client), client, DateTime.UtcNow); }
            catch { }
        }

        // Releases leases whose owner is neither in the game nor still in
        // authorization; runs at most once a second.
        internal static void Tick()
        {
            // Skips everything, including the throttle, while no lease is held.
            if (Lease.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            if (now < _nextSweepUtc) return;
            _nextSweepUtc = now.AddSeconds(1);
            try
            {
                var clients = ConnectionManager.Instance?.Clients?.List;
                // Null when the authorization set cannot be read. Sweep then treats every owner as
                // possibly still authorizing.
                HashSet<ClientInfo> authorizing = InAuthorization();
                foreach (string released in Lease.Sweep(now,
                    owner => owner is ClientInfo kept && clients != null && clients.Contains(kept),
                    owner => authorizing == null
                        ? (bool?)null  // unknown: never release what cannot be judged
                        : owner is ClientInfo kept && authorizing.Contains(kept)))
                    Log.Out("[CylaLix] Shared character " + released + " released.");
            }
            catch (Exception e) { Log.Warning("[CylaLix] Shared character ownership sweep: " + e.Message); }
        }

        /// <summary>
        /// MinValue lets the first Tick sweep at once.
        /// </summary>
        private static DateTime _nextSweepUtc = DateTime.MinValue;

        /// <summary>
        /// Any exception becomes a Failed result, and refusals are logged here, so login and
        /// enter-game share the same log lines.
        /// </summary>
        private static PlayerOwnershipLease.Result Claim(ClientInfo client)
        {
            PlayerOwnershipLease.Result result;
            try
            {
                string playerDir = GameIO.GetPlayerDataDir();
                result = Lease.Claim(playerDir, PlayerOwnershipLease.IsShared(playerDir),
                    SaveToken(client), client);
            }
            catch (Exception e)
            {
                result = new PlayerOwnershipLease.Result(PlayerOwnershipLease.Outcome.Failed, e.Message);
            }
            if (result.Value == PlayerOwnershipLease.Outcome.HeldElsewhere)
                Log.Out("[CylaLix] Shared character " + SaveToken(client) + " is owned by another cluster server; login refused.");
            else if (result.Value == PlayerOwnershipLease.Outcome.Failed)
                Log.Warning("[CylaLix] Shared character " + SaveToken(client) +
                    " ownership could not be verified (" + result.Detail + "); login refused.");
            return result;
        }

        private static string Message(PlayerOwnershipLease.Result result)
        {
            return result.Value == PlayerOwnershipLease.Outcome.HeldElsewhere
                ? PlayerOwnershipLease.HeldElsewhereMessage
                : PlayerOwnershipLease.FailedMessage;
        }

        /// <summary>
        /// The FieldInfo lookup runs once and is cached. A missing field or a failed read yields
        /// null, and so does a field of another type, through the as cast.
        /// </summary>
        private static HashSet<ClientInfo> InAuthorization()
        {
            if (!_inAuthorizationResolved)
            {
                _inAuthorizationResolved = true;
                _inAuthorizationField = typeof(AuthorizationManager).GetField(
                    "clientsInAuthorization",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_inAuthorizationField == null)
                    Log.Warning("[CylaLix] AuthorizationManager.clientsInAuthorization not found; " +
                        "a shared character refused during login stays locked until this server restarts.");
            }
            try { return _inAuthorizationField?.GetValue(AuthorizationManager.Instance) as HashSet<ClientInfo>; }
            catch { return null; }
        }

        private static FieldInfo _inAuthorizationField;
        private static bool _inAuthorizationResolved;
    }
}
