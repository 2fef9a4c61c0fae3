/*
 * Defines the per-player record and the file-root and config-path responses of the same protocol,
 * serialized with Newtonsoft.Json under fixed camelCase keys and holding data only.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
	public sealed class PlayerEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		/// <summary>
		/// SteamId, EosId and Ip are nullable while PlatformId defaults to empty, so a player can
		/// lack any of the first three.
		/// </summary>
		[JsonProperty("steamId")] public string? SteamId { get; set; }
		[JsonProperty("eosId")] public string? EosId { get; set; }
		[JsonProperty("platformId")] public string PlatformId { get; set; } = "";
		[JsonProperty("entityId")] public int EntityId { get; set; }
		[JsonProperty("ip")] public string? Ip { get; set; }
		[JsonProperty("ping")] public int Ping { get; set; }
		[JsonProperty("locationLabel")] public string LocationLabel { get; set; } = "";
		[JsonProperty("locationCode")] public string LocationCode { get; set; } = "";
		[JsonProperty("level")] public int Level { get; set; }
		[JsonProperty("gameStage")] public int GameStage { get; set; }
		[JsonProperty("zombieKills")] public int ZombieKills { get; set; }
		[JsonProperty("playerKills")] public int PlayerKills { get; set; }
		[JsonProperty("deaths")] public int Deaths { get; set; }
		[JsonProperty("health")] public int Health { get; set; }
		[JsonProperty("maxHealth")] public int MaxHealth { get; set; }
		[JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
		/// <summary>
		/// Each PlayerEntry gets its own dictionary, so adding values to one player's CustomVars
		/// does not touch another's; keys are names and values are floats.
		/// </summary>
		[JsonProperty("customVars")] public Dictionary<string, float> CustomVars { get; set; } = new Dictionary<string, float>();
	}

	public sealed class FilesRootEntry
	{
		[JsonProperty("name")] public string Name { get; set; } = "";
		[JsonProperty("path")] public string Path { get; set; } = "";
	}

	public sealed class FilesRootsResponse
	{
		[JsonProperty("roots")] public FilesRootEntry[] Roots { get; set; } = System.Array.Empty<FilesRootEntry>();
	}

	public sealed class ConfigFilePathResponse
	{
		[JsonProperty("path")] public string? Path { get; set; }
		/// <summary>
		/// Source defaults to "none" and Path is nullable, so a response with neither key reads as
		/// no path from source "none".
		/// </summary>
		[JsonProperty("source")] public string Source { get; set; } = "none";
	}
}
