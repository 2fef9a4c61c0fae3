/*
 * Declares Newtonsoft.Json data classes for resetting map areas. One is a named rectangle given by
 * two X/Z corner pairs that can be switched on or off. Another is a reply that carries the area,
 * its chunk bounds and counts, backup figures, conflicting claims and guards, players inside and a
 * list of region coordinates. The classes hold no logic: each property maps to the key in its
 * JsonProperty attribute, and the initialisers supply the values for keys missing from the input.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

/// <summary>
/// Nothing here orders the corners, so either X1 or X2 may hold the smaller value. Id and Name
/// start empty and Enabled starts true, so an entry read without an "enabled" key counts as
/// switched on.
/// </summary>
public sealed class ResetRegionDefinition
{
    [JsonProperty("x1")]
    public int X1 { get; set; }

    [JsonProperty("z1")]
    public int Z1 { get; set; }

    [JsonProperty("x2")]
    public int X2 { get; set; }

    [JsonProperty("z2")]
    public int Z2 { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("enabled")]
    public bool Enabled { get; set; } = true;
}

public sealed class ChunkResetPlanResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Scope and Mode fall back to "area" and "maintenance" when the reply omits them; these are
    /// only starting values, and nothing here checks them against a list.
    /// </summary>
    [JsonProperty("scope")]
    public string Scope { get; set; } = "area";

    [JsonProperty("entireMap")]
    public bool EntireMap { get; set; }

    [JsonProperty("mode")]
    public string Mode { get; set; } = "maintenance";

    [JsonProperty("regions")]
    public RegionRef[] Regions { get; set; } = Array.Empty<RegionRef>();

    [JsonProperty("x1")]
    public int X1 { get; set; }

    [JsonProperty("z1")]
    public int Z1 { get; set; }

    [JsonProperty("x2")]
    public int X2 { get; set; }

    [JsonProperty("z2")]
    public int Z2 { get; set; }

    /// <summary>
    /// The chunk bounds are separate ints from the X1..Z2 block coordinates above, and this class
    /// does not compute one from the other, so ChunkCount is whatever the sender wrote.
    /// </summary>
    [JsonProperty("chunkMinX")]
    public int ChunkMinX { get; set; }

    [JsonProperty("chunkMinZ")]
    public int ChunkMinZ { get; set; }

    [JsonProperty("chunkMaxX")]
    public int ChunkMaxX { get; set; }

    [JsonProperty("chunkMaxZ")]
    public int ChunkMaxZ { get; set; }

    [JsonProperty("chunkCount")]
    public int ChunkCount { get; set; }

    [JsonProperty("backupFileCount")]
    public int BackupFileCount { get; set; }

    /// <summary>
    /// BackupBytes is a long, unlike the int counters, so byte totals above int.MaxValue
    /// (2,147,483,647) still fit.
    /// </summary>
    [JsonProperty("backupBytes")]
    public long BackupBytes { get; set; }

    [JsonProperty("verifiedChunkCount")]
    public int VerifiedChunkCount { get; set; }

    /// <summary>
    /// The conflict and player arrays start as shared empty arrays, so a reply that omits those
    /// keys gives a length of zero rather than null.
    /// </summary>
    [JsonProperty("claimConflicts")]
    public ChunkResetClaimConflict[] ClaimConflicts { get; set; } = Array.Empty<ChunkResetClaimConflict>();

    [JsonProperty("resetGuardConflicts")]
    public ChunkResetGuardConflict[] ResetGuardConflicts { get; set; } = Array.Empty<ChunkResetGuardConflict>();

    [JsonProperty("playersInArea")]
    public MapEntity[] PlayersInArea { get; set; } = Array.Empty<MapEntity>();

    [JsonProperty("confirmationPhrase")]
    public string ConfirmationPhrase { get; set; } = "";

    [JsonProperty("nativeCommand")]
    public string? NativeCommand { get; set; }

    [JsonProperty("backupPath")]
    public string? BackupPath { get; set; }

    [JsonProperty("playersKicked")]
    public int PlayersKicked { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }
}

public sealed class ChunkResetGuardConflict
{
    [JsonProperty("claimId")]
    public string ClaimId { get; set; } = "";

    [JsonProperty("x1")]
    public int X1 { get; set; }

    [JsonProperty("z1")]
    public int Z1 { get; set; }

    [JsonProperty("x2")]
    public int X2 { get; set; }

    [JsonProperty("z2")]
    public int Z2 { get; set; }
}


/// <summary>
/// Each claim conflict is a single X/Z point with the owner's name and platform id, while
/// ChunkResetGuardConflict carries a two-corner rectangle keyed by ClaimId.
/// </summary>
public sealed class ChunkResetClaimConflict
{
    [JsonProperty("active")]
    public bool Active { get; set; }

    [JsonProperty("x")]
    public int X { get; set; }

    [JsonProperty("z")]
    public int Z { get; set; }

    [JsonProperty("playerName")]
    public string PlayerName { get; set; } = "";

    [JsonProperty("platformId")]
    public string PlatformId { get; set; } = "";
}

/// <summary>
/// One region file by its region coordinates; Rx=-1, Rz=2 names "r.-1.2.7rg".
/// </summary>
public sealed class RegionRef
{
    [JsonProperty("rx")]
    public int Rx { get; set; }

    [JsonProperty("rz")]
    public int Rz { get; set; }
}
