/*
 * Data shapes for player join and leave, chat, console, claim, anti-cheat and kill events. Each
 * one is serialized by Newtonsoft.Json under the camel-case key in its JsonProperty attribute.
 * They hold no logic. Strings that are not declared nullable start as empty or as a fixed default
 * rather than null, and every "ts" value is a long.
 */
namespace CylaLix.Protocol;

using Newtonsoft.Json;

public sealed class PlayerJoinedEvent
{
  [JsonProperty("entityId")] public int EntityId { get; set; }
  [JsonProperty("steamId")] public string? SteamId { get; set; }
  [JsonProperty("name")] public string Name { get; set; } = "";
  [JsonProperty("ip")] public string? Ip { get; set; }
  [JsonProperty("respawnType")] public string? RespawnType { get; set; }
  [JsonProperty("eosId")] public string? EosId { get; set; }
  /// <summary>
  /// PlatformId is never null and starts empty, while SteamId, Ip and EosId may be null.
  /// </summary>
  [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
  /// <summary>
  /// These counts are nullable, so an absent count stays distinct from zero kills.
  /// </summary>
  [JsonProperty("zombieKills")] public int? ZombieKills { get; set; }
  [JsonProperty("playerKills")] public int? PlayerKills { get; set; }
}

public sealed class PlayerLeftEvent
{
  [JsonProperty("entityId")] public int EntityId { get; set; }
  [JsonProperty("name")] public string Name { get; set; } = "";
  [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

public sealed class ChatMessageEvent
{
  [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
  /// <summary>
  /// EntityId is optional only here, so a chat message that has no entity can still be represented.
  /// </summary>
  [JsonProperty("entityId")] public int? EntityId { get; set; }
  [JsonProperty("senderName")] public string SenderName { get; set; } = "";
  /// <summary>
  /// The defaults "global" and "allowed" stay in place when incoming JSON lacks these keys or a
  /// sender leaves them unset.
  /// </summary>
  [JsonProperty("channel")] public string Channel { get; set; } = "global";
  [JsonProperty("message")] public string Message { get; set; } = "";
  [JsonProperty("platformId")] public string? PlatformId { get; set; }
  [JsonProperty("moderationAction")] public string ModerationAction { get; set; } = "allowed";
}

public sealed class ConsoleLineEvent
{
  [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
  /// <summary>
  /// Level falls back to "INF" when it is not given.
  /// </summary>
  [JsonProperty("level")] public string Level { get; set; } = "INF";
  [JsonProperty("text")] public string Text { get; set; } = "";
}

public sealed class ClaimTransitionEvent
{
  [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
  [JsonProperty("entityId")] public int EntityId { get; set; }
  [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
  [JsonProperty("name")] public string Name { get; set; } = "";
  /// <summary>
  /// Claim position as whole-number coordinates.
  /// </summary>
  [JsonProperty("x")] public int X { get; set; }
  [JsonProperty("y")] public int Y { get; set; }
  [JsonProperty("z")] public int Z { get; set; }
  [JsonProperty("claimId")] public string ClaimId { get; set; } = "";
  [JsonProperty("claimType")] public string ClaimType { get; set; } = "";
}

public sealed class AntiCheatDetectedEvent
{
  [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
  [JsonProperty("entityId")] public int EntityId { get; set; }
  [JsonProperty("kind")] public string Kind { get; set; } = "";
  [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
  [JsonProperty("name")] public string Name { get; set; } = "";
  [JsonProperty("detail")] public string Detail { get; set; } = "";
  [JsonProperty("commandRun")] public string CommandRun { get; set; } = "";
}

public sealed class EntityKilledEvent
{
  [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
  [JsonProperty("killedEntityId")] public int KilledEntityId { get; set; }
  /// <summary>
  /// Killer and victim details are all nullable, so a kill with no known killer still fits. The
  /// killed entity id, both flags and the coordinates are always present.
  /// </summary>
  [JsonProperty("killerPlatformId")] public string? KillerPlatformId { get; set; }
  [JsonProperty("killerName")] public string? KillerName { get; set; }
  [JsonProperty("killerBiomeName")] public string? KillerBiomeName { get; set; }
  [JsonProperty("killedPlatformId")] public string? KilledPlatformId { get; set; }
  [JsonProperty("killedName")] public string? KilledName { get; set; }
  [JsonProperty("killedClass")] public string? KilledClass { get; set; }
  /// <summary>
  /// These are two separate flags, and nothing here prevents both from being true.
  /// </summary>
  [JsonProperty("isZombieKill")] public bool IsZombieKill { get; set; }
  [JsonProperty("isPvp")] public bool IsPvp { get; set; }
  [JsonProperty("x")] public int X { get; set; }
  [JsonProperty("y")] public int Y { get; set; }
  [JsonProperty("z")] public int Z { get; set; }
  [JsonProperty("deathCause")] public string? DeathCause { get; set; }
  [JsonProperty("weapon")] public string? Weapon { get; set; }
  [JsonProperty("deathPhrase")] public string? DeathPhrase { get; set; }
}
