/*
 * Holds process-wide settings that decide where a player may place the shop crate and who besides
 * its owner may use it. Set fills the static fields from a synced request. CanPlace and
 * GetClaimRelation ask the world, through reflection, how a position's land claim relates to a
 * player. ResolveAllowedUsers lists extra identities according to AccessMode. Missing game data or
 * exceptions produce an empty result or a reason string instead of propagating.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CylaLix.Protocol;

/// <summary>Native claim and owner access policy for the shop crate.</summary>
public static class MarketCratePolicy {
	/// <summary>
	/// These defaults hold until Set runs; volatile makes each read see the latest reference
	/// written.
	/// </summary>
	public static volatile string ClaimMode = "anywhere";
	public static volatile string AccessMode = "owner";
	public static volatile string ItemName = "";
	public static volatile string ItemDescription = "";

	/// <summary>
	/// Any mode other than "anywhere", in any letter case, needs a claim; for example "owner" gives
	/// true.
	/// </summary>
	public static bool RequiresClaim => !string.Equals(ClaimMode, "anywhere", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Returns "self", "ally", "other" or "none", or "" when there is no identity, world, player
	/// list or query method, the relation is unexpected, or anything throws.
	/// </summary>
	public static string GetClaimRelation(Vector3i position, PlatformUserIdentifierAbs playerId, PlatformUserIdentifierAbs alternatePlayerId = null) {
		if (playerId is null && alternatePlayerId is null) return "";
		try {
			var world = GameManager.Instance?.World;
			var players = GameManager.Instance?.GetPersistentPlayerList();
			if (world is null || players is null) return "";
			var currentIdentity = ResolvePlayerData(players, playerId, alternatePlayerId);
			if (currentIdentity is null) return "";
			// The first public two-parameter instance method named GetLandClaimOwner is used; it
			// is looked up again on every call.
			var query = world.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
				.FirstOrDefault(m => m.Name == "GetLandClaimOwner" && m.GetParameters().Length == 2);
			if (query is null) return "";
			// A null result from the query counts as "none".
			var relation = query.Invoke(world, [position, currentIdentity])?.ToString()?.ToLowerInvariant() ?? "none";
			// The relation is lowercased, so "Self" becomes "self"; any other name yields "".
			return relation is "self" or "ally" or "other" or "none" ? relation : "";
		} catch { return ""; }
	}

	/// <summary>
	/// Tries a direct lookup for each identifier in order, ignoring lookup exceptions, then scans
	/// every player comparing PrimaryId and NativeId with each identifier; returns null when
	/// nothing matches.
	/// </summary>
	static PersistentPlayerData ResolvePlayerData(PersistentPlayerList players, params PlatformUserIdentifierAbs[] identifiers) {
		foreach (var id in identifiers) {
			if (id is null) continue;
			try { var data = players.GetPlayerData(id); if (data is not null) return data; } catch { }
		}
		try {
			foreach (var data in players.Players.Values) {
				if (data is null) continue;
				foreach (var id in identifiers)
					if (SameIdentity(data.PrimaryId, id) || SameIdentity(data.NativeId, id)) return data;
			}
		} catch { }
		return null;
	}

	/// <summary>
	/// Falls back to case-insensitive comparison of CombinedString or
	/// ReadablePlatformUserIdentifier when Equals is false; null or throwing inputs give false.
	/// </summary>
	static bool SameIdentity(PlatformUserIdentifierAbs left, PlatformUserIdentifierAbs right) {
		if (left is null || right is null) return false;
		try { if (left.Equals(right)) return true; } catch { }
		try {
			return string.Equals(left.CombinedString, right.CombinedString, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(left.ReadablePlatformUserIdentifier, right.ReadablePlatformUserIdentifier, StringComparison.OrdinalIgnoreCase);
		} catch { return false; }
	}

	/// <summary>
	/// A null request acts as a default one; an unknown ClaimMode falls back to "anywhere", so no
	/// claim is required, and an unknown AccessMode falls back to "owner".
	/// </summary>
	public static void Set(SyncMarketPolicyRequest request) {
		request ??= new SyncMarketPolicyRequest();
		ClaimMode = Normalize(request.ClaimMode, ["anywhere", "owner", "allies", "party"], "anywhere");
		AccessMode = Normalize(request.AccessMode, ["owner", "allies", "party"], "owner");
		// Names are cut to 48 characters and descriptions to 500.
		ItemName = Clean(request.ItemName, 48);
		ItemDescription = Clean(request.ItemDescription, 500);
	}

	/// <summary>Validate native land claim ownership; distinguish an unusable check from far land.</summary>
	public static bool CanPlace(Vector3i position, PlatformUserIdentifierAbs playerId, out string reason) {
		// reason stays "" whenever placement is allowed.
		reason = "";
		if (!RequiresClaim) return true;
		// Only playerId is used, looked up directly, with no alternate identity or list scan as in
		// GetClaimRelation.
		if (playerId is null) { reason = "no player identity"; return false; }
		try {
			var world = GameManager.Instance?.World;
			var players = GameManager.Instance?.GetPersistentPlayerList();
			if (world is null || players is null) { reason = "claim data unavailable"; return false; }
			var playerData = players.GetPlayerData(playerId);
			if (playerData is null) { reason = "player claim identity unavailable"; return false; }

			object value = null;
			var query = world.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
				.FirstOrDefault(m => m.Name == "GetLandClaimOwner" && m.GetParameters().Length == 2);
			// If the query method is missing, value stays null, the relation becomes "none", and
			// placement is refused as outside a claim.
			if (query is not null) value = query.Invoke(world, new object[] { position, playerData });
			var relation = value?.ToString()?.ToLowerInvariant()
				?? "none";
			// Standing on one's own claim passes in every mode; in "owner" mode nothing else does.
			if (relation == "self") return true;
			if (ClaimMode == "allies" && relation == "ally") return true;
			// In party mode an ally relation alone is not enough: GetLandClaimOwnerInParty must
			// return true for the player's live entity.
			if (ClaimMode == "party" && relation == "ally") {
				var player = world.GetEntity(playerData.EntityId) as EntityPlayer;
				var claimOwnerInParty = world.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
					.FirstOrDefault(m => m.Name == "GetLandClaimOwnerInParty" && m.GetParameters().Length == 2);
				if (player != null && claimOwnerInParty?.Invoke(world, [player, playerData]) is true) return true;
			}
			// For example relation "other" gives "claim belongs to other".
			reason = relation == "none" ? "outside an active land claim" : $"claim belongs to {relation}";
			return false;
		} catch (Exception ex) { reason = $"claim check failed: {ex.GetType().Name}"; return false; }
	}

	/// <summary>
	/// Returns identities allowed beyond the owner: empty for "owner" mode, a null or unknown
	/// owner, or a missing list; on an exception the ids gathered so far are still returned.
	/// </summary>
	public static IReadOnlyList<PlatformUserIdentifierAbs> ResolveAllowedUsers(PlatformUserIdentifierAbs ownerId) {
		var users = new List<PlatformUserIdentifierAbs>();
		if (ownerId is null || AccessMode == "owner") return users;
		try {
			var persistent = GameManager.Instance?.GetPersistentPlayerList();
			if (persistent is null) return users;
			var owner = persistent.GetPlayerData(ownerId);
			if (owner is null) return users;
			if (AccessMode == "allies") {
				// Allies is read as a public field or, failing that, a property, then
				// EnumerateAllies(ownerId) is invoked; items that are not identifiers are skipped
				// and repeats are dropped.
				var allies = persistent.GetType().GetField("Allies", BindingFlags.Instance | BindingFlags.Public)?.GetValue(persistent)
					?? persistent.GetType().GetProperty("Allies", BindingFlags.Instance | BindingFlags.Public)?.GetValue(persistent, null);
				var enumerate = allies?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
					.FirstOrDefault(m => m.Name == "EnumerateAllies" && m.GetParameters().Length == 1);
				if (enumerate?.Invoke(allies, new object[] { ownerId }) is System.Collections.IEnumerable enumerable)
					foreach (var item in enumerable)
						if (item is PlatformUserIdentifierAbs id && !users.Contains(id)) users.Add(id);
			} else if (AccessMode == "party") {
				// Party mode needs the owner's entity in the current world; without it the list
				// stays empty.
				var owningPlayer = GameManager.Instance?.World?.GetEntity(owner.EntityId) as EntityPlayer;
				var members = owningPlayer?.Party?.MemberList;
				if (members is not null)
					foreach (var member in members) {
						// The owner itself is skipped so only other members are added.
						if (member == null || member.entityId == owner.EntityId) continue;
						var data = persistent.GetPlayerDataFromEntityID(member.entityId);
						// Only PrimaryId is added for a party member.
						if (data?.PrimaryId is not null && !users.Contains(data.PrimaryId)) users.Add(data.PrimaryId);
					}
			}
		} catch { }
		return users;
	}

	static string Normalize(string value, string[] allowed, string fallback) {
		// Trims and lowercases, so " Allies " becomes "allies"; null or unlisted values give the
		// fallback.
		var normalized = (value ?? "").Trim().ToLowerInvariant();
		return allowed.Contains(normalized, StringComparer.OrdinalIgnoreCase) ? normalized : fallback;
	}

	static string Clean(string value, int max) {
		// CR and LF become spaces and NULs are dropped before trimming, so "a\r\nb" becomes "a
		// b"; the cut counts UTF-16 characters.
		var clean = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\0", "").Trim();
		return clean.Length <= max ? clean : clean.Substring(0, max);
	}
}
