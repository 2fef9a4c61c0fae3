/*
 * Defines the JSON shapes for player save snapshot import, listing, restore and restore status,
 * and for account link, ban and unban requests. Each property is mapped to a camelCase JSON name
 * by JsonProperty. A restore is started with PlayerSnapshotRestoreRequest and then followed by
 * sending the same OperationId in PlayerSnapshotRestoreStatusRequest.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Player save snapshots, bans and account links.

/// <summary>
/// A blank PlatformId asks for a baseline snapshot of every save that has none yet.
/// </summary>
public sealed class PlayerSnapshotImportRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

public sealed class PlayerSnapshotImportResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("imported")] public int Imported { get; set; }
    /// <summary>
    /// Error is the only nullable string here; the other string properties start as "", so they
    /// serialize as "" rather than null unless a caller sets them to null.
    /// </summary>
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class PlayerSnapshotListRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

public sealed class PlayerSnapshotListResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Starts as a shared empty array, so a response built without setting it serializes
    /// "snapshots": [] rather than null.
    /// </summary>
    [JsonProperty("snapshots")] public PlayerSnapshotEntry[] Snapshots { get; set; } = Array.Empty<PlayerSnapshotEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class PlayerSnapshotEntry
{
    [JsonProperty("snapshotId")] public string SnapshotId { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("reason")] public string Reason { get; set; } = "";
    /// <summary>
    /// A DateTime left unset stays at DateTime.MinValue.
    /// </summary>
    [JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
    [JsonProperty("fileCount")] public int FileCount { get; set; }
}

/// <summary>
/// OperationId names the restore, so its outcome can be asked for later by the same id. A blank
/// SnapshotId restores the newest snapshot.
/// </summary>
public sealed class PlayerSnapshotRestoreRequest
{
    [JsonProperty("operationId")] public string OperationId { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("snapshotId")] public string SnapshotId { get; set; } = "";
}

public sealed class PlayerSnapshotRestoreStatusRequest
{
    /// <summary>
    /// The same id that was given as OperationId in PlayerSnapshotRestoreRequest.
    /// </summary>
    [JsonProperty("operationId")] public string OperationId { get; set; } = "";
}

/// <summary>
/// State is "running", "completed", "failed" or "unknown".
/// </summary>
public sealed class PlayerSnapshotRestoreStatusResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Echoes the operation being asked about, so a caller polling several restores can match each
    /// answer to its request.
    /// </summary>
    [JsonProperty("operationId")] public string OperationId { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("snapshotId")] public string SnapshotId { get; set; } = "";
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("preRestoreSnapshotId")] public string PreRestoreSnapshotId { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class DiscordLinkRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

public sealed class BanPlayerRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("duration")] public string Duration { get; set; } = "";
    [JsonProperty("reason")] public string Reason { get; set; } = "";
}

public sealed class UnbanPlayerRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}
