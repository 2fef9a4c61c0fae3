/*
 * Holds the JSON request and response bodies of a message protocol, serialized with
 * Newtonsoft.Json. The classes carry data only, with no methods and no shared state. Each
 * JsonProperty attribute fixes the wire key, so renaming a C# property leaves the format
 * unchanged, while editing a key string breaks compatibility with every peer. Requests and
 * responses mostly pair by name, and many responses report an ok flag with an optional error text.
 * Initializers give empty arrays, empty strings or set defaults, so a payload that omits a key
 * still deserializes to usable values; members without initializers stay null or zero.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
	public sealed class ChatToPlayerResponse
	{
		/// <summary>
		/// Error is nullable, and with Newtonsoft's default settings an unset value is written as
		/// JSON null rather than omitted.
		/// </summary>
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class ShowUrlPromptRequest
	{
		[JsonProperty("entityId")] public int EntityId { get; set; }
		[JsonProperty("url")] public string Url { get; set; } = "";
		/// <summary>
		/// When the sender leaves windowGroup out, deserialization keeps this "voteprompt" default
		/// instead of an empty string.
		/// </summary>
		[JsonProperty("windowGroup")] public string WindowGroup { get; set; } = "voteprompt";
		[JsonProperty("osBrowser")] public bool OsBrowser { get; set; }
	}

	public sealed class ShowUrlPromptResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class PlayerListRequest
	{
		/// <summary>
		/// Defaults to an empty array, so a request without customVarNames deserializes to zero
		/// names rather than null.
		/// </summary>
		[JsonProperty("customVarNames")] public string[] CustomVarNames { get; set; } = Array.Empty<string>();
		[JsonProperty("exactCustomVarPresence")] public bool ExactCustomVarPresence { get; set; }
	}

	public sealed class PlayerListResponse
	{
		/// <summary>
		/// PlayerEntry, declared in PlayerEntry.cs, carries the per-player fields; an absent key
		/// leaves the list empty.
		/// </summary>
		[JsonProperty("players")] public PlayerEntry[] Players { get; set; } = Array.Empty<PlayerEntry>();
	}

	public sealed class SyncPlayerClusterPresenceRequest
	{
		[JsonProperty("enabled")] public bool Enabled { get; set; }
		[JsonProperty("clusterId")] public string ClusterId { get; set; } = "";
		[JsonProperty("blockedIdentityKeys")] public string[] BlockedIdentityKeys { get; set; } = Array.Empty<string>();
		/// <summary>
		/// The default text is kept when the message key is absent; an explicit value replaces it
		/// entirely.
		/// </summary>
		[JsonProperty("message")] public string Message { get; set; } = "Your character is still online on another server in this cluster. Leave that server, wait a moment, then reconnect.";
	}

	public sealed class SyncPlayerClusterPresenceResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("clusterId")] public string ClusterId { get; set; } = "";
		/// <summary>
		/// Only the count comes back; the blocked keys themselves are not echoed in the response.
		/// </summary>
		[JsonProperty("blockedIdentityCount")] public int BlockedIdentityCount { get; set; }
	}

	public sealed class XuiStudioSnapshotRequest
	{
		/// <summary>
		/// Both privacy settings travel as free-form strings; the defaults "hidden" and "display"
		/// apply only when the key is missing, and nothing here restricts the allowed values.
		/// </summary>
		[JsonProperty("locationPrivacy")] public string LocationPrivacy { get; set; } = "hidden";
		[JsonProperty("namePrivacy")] public string NamePrivacy { get; set; } = "display";
		[JsonProperty("anonymousNamePrefix")] public string AnonymousNamePrefix { get; set; } = "";
		[JsonProperty("includePing")] public bool IncludePing { get; set; }
	}

	public sealed class XuiStudioSnapshotResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		/// <summary>
		/// Status defaults to "ok" while the separate Ok flag defaults to false, so a response
		/// carrying neither key reads as status "ok" with Ok false.
		/// </summary>
		[JsonProperty("status")] public string Status { get; set; } = "ok";
		[JsonProperty("players")] public XuiStudioPlayerDto[] Players { get; set; } = Array.Empty<XuiStudioPlayerDto>();
		/// <summary>
		/// With no initializer this reads as DateTime.MinValue if the key is absent; Newtonsoft
		/// writes it as an ISO 8601 string by default.
		/// </summary>
		[JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
		/// <summary>
		/// Uses the same keys and defaults as the request's privacy fields, so a response can state
		/// the settings it was built with.
		/// </summary>
		[JsonProperty("locationPrivacy")] public string LocationPrivacy { get; set; } = "hidden";
		[JsonProperty("namePrivacy")] public string NamePrivacy { get; set; } = "display";
		/// <summary>
		/// Nullable, so a snapshot may come without layout data; readers must check for null before
		/// using the dimensions.
		/// </summary>
		[JsonProperty("inventoryLayout")] public XuiStudioInventoryLayoutDto? InventoryLayout { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class XuiStudioInventoryLayoutDto
	{
		/// <summary>
		/// All six dimensions are plain integers with no units or ranges enforced here; a missing
		/// key yields zero.
		/// </summary>
		[JsonProperty("backpackColumns")] public int BackpackColumns { get; set; }
		[JsonProperty("backpackRows")] public int BackpackRows { get; set; }
		[JsonProperty("backpackWidth")] public int BackpackWidth { get; set; }
		[JsonProperty("backpackCellWidth")] public int BackpackCellWidth { get; set; }
		[JsonProperty("backpackCellHeight")] public int BackpackCellHeight { get; set; }
		[JsonProperty("backpackViewportHeight")] public int BackpackViewportHeight { get; set; }
	}

	public sealed class SyncXuiWalletsRequest
	{
		/// <summary>
		/// An empty array is a valid request carrying no balances.
		/// </summary>
		[JsonProperty("players")] public XuiWalletBalanceDto[] Players { get; set; } = Array.Empty<XuiWalletBalanceDto>();
	}

	public sealed class XuiWalletBalanceDto
	{
		[JsonProperty("entityId")] public int EntityId { get; set; }
		[JsonProperty("coins")] public int Coins { get; set; }
		[JsonProperty("gold")] public int Gold { get; set; }
	}

	public sealed class SyncXuiWalletsResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		/// <summary>
		/// Reported apart from the number of entries sent, so a caller can compare it against the
		/// request's Players.Length.
		/// </summary>
		[JsonProperty("playersApplied")] public int PlayersApplied { get; set; }
	}

	public sealed class WhitelistListResponse
	{
		[JsonProperty("entries")] public WhitelistedEntry[] Entries { get; set; } = Array.Empty<WhitelistedEntry>();
		[JsonProperty("source")] public string Source { get; set; } = "";
	}

	public sealed class WhitelistedEntry
	{
		/// <summary>
		/// The wire key is "steamID" with a capital D, unlike "steamId" in PlayerEntry;
		/// serialization writes the exact casing given here, so changing either string changes what
		/// peers receive.
		/// </summary>
		[JsonProperty("steamID")] public string SteamId { get; set; } = "";
		[JsonProperty("name")] public string? Name { get; set; }
		[JsonProperty("platform")] public string? Platform { get; set; }
	}

	public sealed class BlacklistResponse
	{
		[JsonProperty("entries")] public BlacklistedEntry[] Entries { get; set; } = Array.Empty<BlacklistedEntry>();
		[JsonProperty("source")] public string Source { get; set; } = "";
		/// <summary>
		/// NullValueHandling.Ignore drops the key from output while the value is null, so a reader
		/// can see three states: key absent, true or false.
		/// </summary>
		[JsonProperty("readSucceeded", NullValueHandling = NullValueHandling.Ignore)] public bool? ReadSucceeded { get; set; }
	}

	public sealed class BlacklistedEntry
	{
		[JsonProperty("platformId")] public string PlatformId { get; set; } = "";
		[JsonProperty("name")] public string? Name { get; set; }
		[JsonProperty("platform")] public string? Platform { get; set; }
		[JsonProperty("reason")] public string? Reason { get; set; }
		/// <summary>
		/// Kept as a string, so no date parsing or format check happens during deserialization.
		/// </summary>
		[JsonProperty("unbanDate")] public string? UnbanDate { get; set; }
	}

	public sealed class GameAdminsResponse
	{
		[JsonProperty("entries")] public GameAdminEntry[] Entries { get; set; } = Array.Empty<GameAdminEntry>();
		[JsonProperty("source")] public string Source { get; set; } = "";
	}

	public sealed class GameAdminEntry
	{
		[JsonProperty("steamID")] public string SteamId { get; set; } = "";
		/// <summary>
		/// A plain integer with no range enforced at this layer.
		/// </summary>
		[JsonProperty("permissionLevel")] public int PermissionLevel { get; set; }
		[JsonProperty("name")] public string? Name { get; set; }
	}

	public sealed class PlayersKillsResponse
	{
		[JsonProperty("entries")] public PlayerKillsEntry[] Entries { get; set; } = Array.Empty<PlayerKillsEntry>();
		/// <summary>
		/// The wire key is "takenAt" while the C# name is TakenAtUnixMs; the value is a 64-bit
		/// integer.
		/// </summary>
		[JsonProperty("takenAt")] public long TakenAtUnixMs { get; set; }
	}

	public sealed class PlayerKillsEntry
	{
		[JsonProperty("platformId")] public string PlatformId { get; set; } = "";
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("zombieKills")] public int ZombieKills { get; set; }
		[JsonProperty("playerKills")] public int PlayerKills { get; set; }
	}

	public sealed class FriendTeleportRequest
	{
		[JsonProperty("fromEntityId")] public int FromEntityId { get; set; }
		[JsonProperty("toEntityId")] public int ToEntityId { get; set; }
		/// <summary>
		/// Defaults to 20 when the request omits the key; an explicit 0 is sent as 0 and does not
		/// fall back to the default.
		/// </summary>
		[JsonProperty("zombieCheckRadius")] public int ZombieCheckRadius { get; set; } = 20;
	}

	public sealed class FriendTeleportResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class IsPartyOfRequest
	{
		/// <summary>
		/// The two ids are symmetric fields; nothing in this class orders or compares them.
		/// </summary>
		[JsonProperty("aEntityId")] public int AEntityId { get; set; }
		[JsonProperty("bEntityId")] public int BEntityId { get; set; }
	}

	public sealed class IsPartyOfResponse
	{
		[JsonProperty("isParty")] public bool IsParty { get; set; }
	}

	public sealed class HomesExportResponse
	{
		/// <summary>
		/// Carries a whole JSON document as a string, so it is written as escaped text inside the
		/// outer object rather than as a nested object; "{}" is the empty-document default.
		/// </summary>
		[JsonProperty("json")] public string Json { get; set; } = "{}";
		[JsonProperty("playerCount")] public int PlayerCount { get; set; }
		[JsonProperty("homeCount")] public int HomeCount { get; set; }
		/// <summary>
		/// No initializer, so History is null, not empty, when the key is absent.
		/// </summary>
		[JsonProperty("history")] public HomeLocationChange[] History { get; set; }
	}

	public sealed class HomeLocationChange
	{
		[JsonProperty("id")] public string Id { get; set; } = "";
		[JsonProperty("atUtc")] public DateTime AtUtc { get; set; }
		[JsonProperty("action")] public string Action { get; set; } = "";
		[JsonProperty("platformId")] public string PlatformId { get; set; } = "";
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("x")] public int X { get; set; }
		[JsonProperty("y")] public int Y { get; set; }
		[JsonProperty("z")] public int Z { get; set; }
		/// <summary>
		/// The previous coordinates are nullable, so a change can carry none; with default settings
		/// unset values are written as JSON null.
		/// </summary>
		[JsonProperty("previousX")] public int? PreviousX { get; set; }
		[JsonProperty("previousY")] public int? PreviousY { get; set; }
		[JsonProperty("previousZ")] public int? PreviousZ { get; set; }
	}

	public sealed class HomesImportRequest
	{
		[JsonProperty("json")] public string Json { get; set; } = "{}";
		/// <summary>
		/// Mode is a free-form string defaulting to "merge"; other values pass through unchecked at
		/// this layer.
		/// </summary>
		[JsonProperty("mode")] public string Mode { get; set; } = "merge";
		/// <summary>
		/// Nullable, so a request can omit the backup time entirely, which stays distinct from
		/// DateTime.MinValue.
		/// </summary>
		[JsonProperty("backupCapturedUtc")] public DateTime? BackupCapturedUtc { get; set; }
		[JsonProperty("ownerRequested")] public bool OwnerRequested { get; set; }
	}

	public sealed class HomesImportResponse
	{
		[JsonProperty("playersImported")] public int PlayersImported { get; set; }
		[JsonProperty("homesImported")] public int HomesImported { get; set; }
	}

	public sealed class StateExportResponse
	{
		[JsonProperty("json")] public string Json { get; set; } = "{}";
		[JsonProperty("count")] public int Count { get; set; }
	}

	/// <summary>
	/// Same keys, shape and defaults as HomesImportRequest, applied to the general state export
	/// instead of homes.
	/// </summary>
	public sealed class StateImportRequest
	{
		[JsonProperty("json")] public string Json { get; set; } = "{}";
		[JsonProperty("mode")] public string Mode { get; set; } = "merge";
		[JsonProperty("backupCapturedUtc")] public DateTime? BackupCapturedUtc { get; set; }
		[JsonProperty("ownerRequested")] public bool OwnerRequested { get; set; }
	}

	public sealed class StateImportResponse
	{
		[JsonProperty("imported")] public int Imported { get; set; }
	}

	public sealed class AgentInfoResponse
	{
		/// <summary>
		/// Both version fields are strings defaulting to empty, so an absent key reads as "" rather
		/// than null.
		/// </summary>
		[JsonProperty("running")] public string Running { get; set; } = "";
		[JsonProperty("staged")] public string Staged { get; set; } = "";
		[JsonProperty("autoUpdate")] public bool AutoUpdate { get; set; }
	}

	public sealed class SetAutoUpdateRequest
	{
		[JsonProperty("enabled")] public bool Enabled { get; set; }
	}

	public sealed class EntityCatalogResponse
	{
		[JsonProperty("entries")] public EntityCatalogEntry[] Entries { get; set; } = Array.Empty<EntityCatalogEntry>();
	}

	public sealed class EntityCatalogEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		/// <summary>
		/// Falls back to "other" when the entry carries no category key.
		/// </summary>
		[JsonProperty("category")] public string Category { get; set; } = "other";
	}

	public sealed class BuffCatalogResponse
	{
		[JsonProperty("entries")] public BuffCatalogEntry[] Entries { get; set; } = Array.Empty<BuffCatalogEntry>();
	}

	public sealed class BuffCatalogEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("label")] public string Label { get; set; } = "";
		[JsonProperty("description")] public string Description { get; set; } = "";
	}

	public sealed class SpawnHordeRequest
	{
		[JsonProperty("x")] public int X { get; set; }
		[JsonProperty("z")] public int Z { get; set; }
		[JsonProperty("count")] public int Count { get; set; }
		[JsonProperty("operationId")] public string OperationId { get; set; } = "";
		[JsonProperty("entityClass")] public string EntityClass { get; set; } = "";
		/// <summary>
		/// Radius defaults to 5 while Count has no default, so a request missing count deserializes
		/// with Count = 0.
		/// </summary>
		[JsonProperty("radius")] public int Radius { get; set; } = 5;
	}

	public sealed class SpawnHordeResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
		[JsonProperty("spawned")] public int Spawned { get; set; }
		[JsonProperty("entityIds")] public int[] EntityIds { get; set; } = Array.Empty<int>();
		/// <summary>
		/// No initializer, so Breakdown is null when the key is absent; keys are strings and values
		/// integers.
		/// </summary>
		[JsonProperty("breakdown")] public System.Collections.Generic.Dictionary<string, int> Breakdown { get; set; }
		/// <summary>
		/// Uses the same "ownershipEpoch" key as FightArenaEntitiesClearRequest, whose response
		/// reports StaleEpoch.
		/// </summary>
		[JsonProperty("ownershipEpoch")] public string OwnershipEpoch { get; set; } = "";
	}

	public sealed class PlayerCVarCatalogEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("playerCount")] public int PlayerCount { get; set; }
		[JsonProperty("sources")] public string[] Sources { get; set; } = Array.Empty<string>();
	}

	public sealed class PlayerCVarCatalogResponse
	{
		[JsonProperty("entries")] public PlayerCVarCatalogEntry[] Entries { get; set; } = Array.Empty<PlayerCVarCatalogEntry>();
		[JsonProperty("onlinePlayerCount")] public int OnlinePlayerCount { get; set; }
		[JsonProperty("definitionsAvailable")] public bool DefinitionsAvailable { get; set; }
		[JsonProperty("scannedFileCount")] public int ScannedFileCount { get; set; }
		[JsonProperty("skippedFileCount")] public int SkippedFileCount { get; set; }
		/// <summary>
		/// Truncated, along with the scanned and skipped file counts, describes the catalog scan;
		/// nothing here ties them to the entry count.
		/// </summary>
		[JsonProperty("truncated")] public bool Truncated { get; set; }
	}

	public sealed class FightArenaEntitiesClearRequest
	{
		[JsonProperty("entityIds")] public int[] EntityIds { get; set; } = Array.Empty<int>();
		[JsonProperty("ownershipEpoch")] public string OwnershipEpoch { get; set; } = "";
	}

	public sealed class FightArenaEntitiesClearResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
		/// <summary>
		/// Requested, Removed, NotFound and RejectedPlayers are separate counters; nothing in this
		/// class requires them to add up.
		/// </summary>
		[JsonProperty("requested")] public int Requested { get; set; }
		[JsonProperty("removed")] public int Removed { get; set; }
		[JsonProperty("notFound")] public int NotFound { get; set; }
		[JsonProperty("rejectedPlayers")] public int RejectedPlayers { get; set; }
		[JsonProperty("staleEpoch")] public bool StaleEpoch { get; set; }
	}

	public sealed class LuaEntitySpawnRequest
	{
		[JsonProperty("x")] public float X { get; set; }
		[JsonProperty("y")] public float Y { get; set; }
		[JsonProperty("z")] public float Z { get; set; }
		[JsonProperty("entityClass")] public string EntityClass { get; set; } = "";
	}

	public sealed class LuaEntitySpawnResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
		/// <summary>
		/// Defaults to -1 rather than 0, so a response without an entityId key does not read as
		/// entity 0.
		/// </summary>
		[JsonProperty("entityId")] public int EntityId { get; set; } = -1;
	}

	public sealed class LuaEntityGetRequest
	{
		[JsonProperty("entityId")] public int EntityId { get; set; }
	}

	public sealed class LuaEntityGetResponse
	{
		/// <summary>
		/// When Found is false, the remaining fields keep their defaults of zero, false or empty
		/// unless the sender sets them.
		/// </summary>
		[JsonProperty("found")] public bool Found { get; set; }
		[JsonProperty("entityId")] public int EntityId { get; set; }
		[JsonProperty("x")] public float X { get; set; }
		[JsonProperty("y")] public float Y { get; set; }
		[JsonProperty("z")] public float Z { get; set; }
		[JsonProperty("entityClass")] public string EntityClass { get; set; } = "";
		[JsonProperty("isAlive")] public bool IsAlive { get; set; }
		[JsonProperty("health")] public float Health { get; set; }
		[JsonProperty("isZombie")] public bool IsZombie { get; set; }
		[JsonProperty("isPlayer")] public bool IsPlayer { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class LuaEntityKillRequest
	{
		[JsonProperty("entityId")] public int EntityId { get; set; }
	}

	public sealed class LuaEntityKillResponse
	{
		[JsonProperty("ok")] public bool Ok { get; set; }
		[JsonProperty("error")] public string? Error { get; set; }
	}

	public sealed class ConsoleCommandEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("aliases")] public string[] Aliases { get; set; } = Array.Empty<string>();
		[JsonProperty("description")] public string Description { get; set; } = "";
		/// <summary>
		/// Help is nullable while Description defaults to empty, so a command may come without help
		/// text.
		/// </summary>
		[JsonProperty("help")] public string? Help { get; set; }
		[JsonProperty("permissionLevel")] public int PermissionLevel { get; set; }
	}

	public sealed class ConsoleCommandsResponse
	{
		[JsonProperty("commands")] public ConsoleCommandEntry[] Commands { get; set; } = Array.Empty<ConsoleCommandEntry>();
	}
}
