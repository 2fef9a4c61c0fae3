/*
 * Decides where a market crate may be placed and who besides its owner may use it, based on
 * land-claim relations and modes pushed in through Set. Set normalizes the request into four
 * shared volatile fields, which CanPlace, RequiresClaim and ResolveAllowedUsers then read on every
 * call. Claim relations come from the world's GetLandClaimOwner, found by reflection, and come
 * back as lowercase words such as "self" or "ally". Player lookups fall back from a direct
 * identifier lookup to a scan that compares primary and native ids. Failures become empty results
 * or a refusal reason rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class MarketCratePolicy
    {
        /// <summary>
        /// Placement mode; Set only stores "anywhere", "owner", "allies" or "party", always
        /// lowercase, so the plain == checks in CanPlace match.
        /// </summary>
        public static volatile string ClaimMode = "anywhere";
        /// <summary>
        /// Who else may use a crate; "owner" means nobody else, and unlike ClaimMode there is no
        /// "anywhere" value.
        /// </summary>
        public static volatile string AccessMode = "owner";
        public static volatile string ItemName = "";
        public static volatile string ItemDescription = "";
        /// <summary>
        /// Any mode other than "anywhere" makes CanPlace consult land claims.
        /// </summary>
        public static bool RequiresClaim => !String.Equals(ClaimMode, "anywhere", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns "self", "ally", "other" or "none" for the first resolvable identity, or "" when
        /// no identity, world, player data or claim method is found, the game returns another word,
        /// or anything throws.
        /// </summary>
        public static string GetClaimRelation(Vector3i position, PlatformUserIdentifierAbs playerId, PlatformUserIdentifierAbs alternatePlayerId = null)
        {
            if (playerId == null && alternatePlayerId == null) return "";
            try
            {
                var world = GameManager.Instance?.World;
                var players = GameManager.Instance?.GetPersistentPlayerList();
                if (world == null || players == null) return "";
                var playerData = ResolvePlayerData(players, playerId, alternatePlayerId);
                if (playerData == null) return "";
                var method = world.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "GetLandClaimOwner" && m.GetParameters().Length == 2);
                if (method == null) return "";
                // A null result from the game counts as "none", as it does in CanPlace.
                var value = method.Invoke(world, new object[] { position, playerData })?.ToString()?.ToLowerInvariant() ?? "none";
                return value == "self" || value == "ally" || value == "other" || value == "none" ? value : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Tries a direct lookup for each identifier in order, then scans every known player for a
        /// primary or native id match; exceptions in either pass are swallowed, and null means no
        /// match.
        /// </summary>
        private static PersistentPlayerData ResolvePlayerData(PersistentPlayerList players, params PlatformUserIdentifierAbs[] identifiers)
        {
            foreach (var identity in identifiers)
            {
                if (identity == null) continue;
                try { var playerData = players.GetPlayerData(identity); if (playerData != null) return playerData; }
                catch { }
            }
            try
            {
                foreach (var data in players.Players.Values)
                {
                    if (data == null) continue;
                    foreach (var identity in identifiers)
                    {
                        if (SameIdentity(data.PrimaryId, identity) || SameIdentity(data.NativeId, identity)) return data;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matches on Equals first, then on CombinedString or the readable identifier ignoring
        /// case, so ids differing only in letter case still match.
        /// </summary>
        private static bool SameIdentity(PlatformUserIdentifierAbs left, PlatformUserIdentifierAbs right)
        {
            if (left == null || right == null) return false;
            try { if (left.Equals(right)) return true; } catch { }
            try
            {
                return String.Equals(left.CombinedString, right.CombinedString, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(left.ReadablePlatformUserIdentifier, right.ReadablePlatformUserIdentifier, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null request resets everything to defaults: "anywhere", "owner" and empty name and
        /// description.
        /// </summary>
        public static void Set(SyncMarketPolicyRequest request)
        {
            request = request ?? new SyncMarketPolicyRequest();
            ClaimMode = Normalize(request.ClaimMode, new[] { "anywhere", "owner", "allies", "party" }, "anywhere");
            AccessMode = Normalize(request.AccessMode, new[] { "owner", "allies", "party" }, "owner");
            // Name is capped at 48 characters and description at 500, after Clean has stripped
            // line breaks.
            ItemName = Clean(request.ItemName, 48);
            ItemDescription = Clean(request.ItemDescription, 500);
        }

        /// <summary>
        /// Unlike GetClaimRelation, this looks only at playerId with no fallback scan; a missing
        /// GetLandClaimOwner method leaves the relation at "none" and so refuses placement.
        /// </summary>
        public static bool CanPlace(Vector3i position, PlatformUserIdentifierAbs playerId, out string reason)
        {
            reason = "";
            if (!RequiresClaim) return true;
            if (playerId == null) { reason = "no player identity"; return false; }
            try
            {
                var world = GameManager.Instance?.World;
                var players = GameManager.Instance?.GetPersistentPlayerList();
                if (world == null || players == null) { reason = "claim data unavailable"; return false; }
                var playerData = players.GetPlayerData(playerId);
                if (playerData == null) { reason = "player claim identity unavailable"; return false; }
                object output = null;
                var method = world.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "GetLandClaimOwner" && m.GetParameters().Length == 2);
                if (method != null) output = method.Invoke(world, new object[] { position, playerData });
                var relation = output?.ToString()?.ToLowerInvariant() ?? "none";
                // Standing inside your own claim passes in every claim-requiring mode.
                if (relation == "self") return true;
                if (ClaimMode == "allies" && relation == "ally") return true;
                // Party mode needs an ally relation plus a true result from
                // GetLandClaimOwnerInParty; anything else, such as a null return, falls through to
                // the refusal.
                if (ClaimMode == "party" && relation == "ally")
                {
                    var entity = world.GetEntity(playerData.EntityId) as EntityPlayer;
                    var party = world.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "GetLandClaimOwnerInParty" && m.GetParameters().Length == 2);
                    if (entity != null && party?.Invoke(world, new object[] { entity, playerData }) is bool same && same) return true;
                }
                // For example, an "ally" relation in "owner" mode yields "claim belongs to ally",
                // and "none" yields "outside an active land claim".
                reason = relation == "none" ? "outside an active land claim" : $"claim belongs to {relation}";
                return false;
            }
            catch (Exception ex) { reason = $"claim check failed: {ex.GetType().Name}"; return false; }
        }

        /// <summary>
        /// Lists extra users, never the owner, who may use the owner's crate; "owner" mode, a null
        /// owner or missing data give an empty list, and an exception returns whatever was gathered
        /// before it.
        /// </summary>
        public static IReadOnlyList<PlatformUserIdentifierAbs> ResolveAllowedUsers(PlatformUserIdentifierAbs ownerId)
        {
            var allowed = new List<PlatformUserIdentifierAbs>();
            if (ownerId == null || AccessMode == "owner") return allowed;
            try
            {
                var manager = GameManager.Instance;
                var players = manager?.GetPersistentPlayerList();
                if (players == null) return allowed;
                var owner = players.GetPlayerData(ownerId);
                if (owner == null) return allowed;
                if (AccessMode == "allies")
                {
                    // Reads Allies as a field first, then as a property, and calls its
                    // one-argument EnumerateAllies with the owner id; values that aren't platform
                    // ids and duplicates are skipped.
                    var sets = players.GetType().GetField("Allies", BindingFlags.Public | BindingFlags.Instance)?.GetValue(players) ??
                        players.GetType().GetProperty("Allies", BindingFlags.Public | BindingFlags.Instance)?.GetValue(players, null);
                    var enumerate = sets?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "EnumerateAllies" && m.GetParameters().Length == 1);
                    if (enumerate?.Invoke(sets, new object[] { ownerId }) is System.Collections.IEnumerable values)
                    {
                        foreach (var value in values)
                        {
                            if (value is PlatformUserIdentifierAbs id && !allowed.Contains(id)) allowed.Add(id);
                        }
                    }
                }
                else if (AccessMode == "party")
                {
                    var entity = manager?.World?.GetEntity(owner.EntityId) as EntityPlayer;
                    var party = entity?.Party?.MemberList;
                    if (party != null)
                    {
                        foreach (var member in party)
                        {
                            // The owner's own membership is skipped, and members are mapped to
                            // their primary id, so unknown members are dropped.
                            if (member == null || member.entityId == owner.EntityId) continue;
                            var data = players.GetPlayerDataFromEntityID(member.entityId);
                            if (data?.PrimaryId != null && !allowed.Contains(data.PrimaryId)) allowed.Add(data.PrimaryId);
                        }
                    }
                }
            }
            catch { }
            return allowed;
        }


        /// <summary>
        /// Trims and lowercases before checking, so " Allies " becomes "allies"; an unknown or null
        /// value returns the fallback.
        /// </summary>
        private static string Normalize(string value, string[] allowed, string fallback)
        {
            var normalized = (value ?? "").Trim().ToLowerInvariant();
            return allowed.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : fallback;
        }
        private static string Clean(string value, int max)
        {
            // For example "  Crate\r\nA  " becomes "Crate  A": CR and LF turn into spaces, NUL is
            // removed, then the ends are trimmed before the length cap.
            var clean = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\0", "").Trim();
            return clean.Length <= max ? clean : clean.Substring(0, max);
        }
    }
}
