/*
 * Request and response shapes for world-editing tools: browsing and previewing prefabs, placing,
 * undoing and exporting them, spawning a prefab by name, resetting a POI area behind a typed
 * confirmation, running workshop terrain jobs with snapshot undo and chunk preloading, and
 * capturing, restoring and undoing base saves. The classes hold no logic and are serialized by
 * Newtonsoft.Json under the keys in their JsonProperty attributes. Matching field names link the
 * flows: a PrefabEntry supplies Name and FullPath to preview and place, a history Id feeds
 * PrefabUndoRequest, a workshop SnapshotRef feeds WorkshopUndoRequest, and a capture's
 * BundleBase64 has the same key as the restore request's. Coordinates here are ints, and string
 * and array properties start as "" or Array.Empty.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Prefab listing, preview, placement, undo and export; POI resets; workshop terrain jobs; base
// saves.

public sealed class PrefabListRequest
{
    /// <summary>
    /// An empty Keyword is the default, so a body without it still arrives with a non-null ""; how
    /// the server treats "" is not fixed by the type. IncludeTest defaults to false.
    /// </summary>
    [JsonProperty("keyword")] public string Keyword { get; set; } = "";
    [JsonProperty("includeTest")] public bool IncludeTest { get; set; }
}

public sealed class PrefabListResponse
{
    [JsonProperty("prefabs")] public PrefabEntry[] Prefabs { get; set; } = Array.Empty<PrefabEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Name, FullPath and DisplayPath are three separate strings. Preview and place requests carry both
/// Name and FullPath, so a client should pass the pair from one entry rather than mix entries.
/// HasImage and Tier default to false and 0.
/// </summary>
public sealed class PrefabEntry
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("fullPath")] public string FullPath { get; set; } = "";
    [JsonProperty("source")] public string Source { get; set; } = "";
    [JsonProperty("displayPath")] public string DisplayPath { get; set; } = "";
    [JsonProperty("tier")] public int Tier { get; set; }
    [JsonProperty("hasImage")] public bool HasImage { get; set; }
}

/// <summary>
/// Holds the same positioning fields as PrefabPlaceRequest (X, Y, Z, Rotation, SnapToTerrain,
/// VerticalOffset), so a client can preview with exactly the values it will place with; the place
/// request adds NoSleepers and AddToRWG.
/// </summary>
public sealed class PrefabPreviewRequest
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("fullPath")] public string FullPath { get; set; } = "";
    [JsonProperty("rotation")] public int Rotation { get; set; }
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("snapToTerrain")] public bool SnapToTerrain { get; set; }
    [JsonProperty("verticalOffset")] public int VerticalOffset { get; set; }
}

/// <summary>
/// Reports the outcome as several independent checks rather than one flag: BoundsValid, AreaLoaded
/// and CollisionFree can each be false on its own, and Available is yet another flag beside them.
/// </summary>
public sealed class PrefabPreviewResponse
{
    [JsonProperty("available")] public bool Available { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("rotation")] public int Rotation { get; set; }
    [JsonProperty("sizeX")] public int SizeX { get; set; }
    [JsonProperty("sizeY")] public int SizeY { get; set; }
    [JsonProperty("sizeZ")] public int SizeZ { get; set; }
    /// <summary>
    /// YOffset, TerrainY and PlacementY are reported side by side. The type does not fix how they
    /// relate, so read each as given rather than recomputing one from the others.
    /// </summary>
    [JsonProperty("yOffset")] public int YOffset { get; set; }
    [JsonProperty("terrainY")] public int TerrainY { get; set; }
    [JsonProperty("placementY")] public int PlacementY { get; set; }
    [JsonProperty("boundsValid")] public bool BoundsValid { get; set; }
    [JsonProperty("areaLoaded")] public bool AreaLoaded { get; set; }
    [JsonProperty("collisionFree")] public bool CollisionFree { get; set; }
    /// <summary>
    /// These default to 0 and "", so a zero position cannot by itself tell a hit at the origin from
    /// no hit at all; test CollisionFree before reading them.
    /// </summary>
    [JsonProperty("collisionX")] public int CollisionX { get; set; }
    [JsonProperty("collisionY")] public int CollisionY { get; set; }
    [JsonProperty("collisionZ")] public int CollisionZ { get; set; }
    [JsonProperty("collisionBlock")] public string CollisionBlock { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class PrefabPlaceRequest
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("fullPath")] public string FullPath { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("rotation")] public int Rotation { get; set; }
    [JsonProperty("noSleepers")] public bool NoSleepers { get; set; }
    [JsonProperty("addToRWG")] public bool AddToRWG { get; set; }
    [JsonProperty("snapToTerrain")] public bool SnapToTerrain { get; set; }
    [JsonProperty("verticalOffset")] public int VerticalOffset { get; set; }
}

/// <summary>
/// Success travels as Ok and any explanation as Message. Unlike SpawnPrefabResponse there is no
/// Error field, so failure text has to come from Message.
/// </summary>
public sealed class PrefabPlaceResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
}

/// <summary>
/// An int matching PrefabHistoryEntry.Id. It defaults to 0, so a body without "id" still
/// deserializes and asks for Id 0.
/// </summary>
public sealed class PrefabUndoRequest
{
    [JsonProperty("id")] public int Id { get; set; }
}

public sealed class PrefabUndoResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
}

public sealed class PrefabHistoryResponse
{
    [JsonProperty("history")] public PrefabHistoryEntry[] History { get; set; } = Array.Empty<PrefabHistoryEntry>();
}

/// <summary>
/// Time is a string, not a DateTime, so Newtonsoft passes it through unparsed, and any sorting by
/// time must parse it first. Id is the value undo requests send.
/// </summary>
public sealed class PrefabHistoryEntry
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("time")] public string Time { get; set; } = "";
}

/// <summary>
/// The box is given as two corners, X1..Z1 and X2..Z2, and nothing in the type orders them, so code
/// must not assume X1 ≤ X2. Overwrite defaults to false when absent.
/// </summary>
public sealed class PrefabExportRequest
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("x1")] public int X1 { get; set; }
    [JsonProperty("y1")] public int Y1 { get; set; }
    [JsonProperty("z1")] public int Z1 { get; set; }
    [JsonProperty("x2")] public int X2 { get; set; }
    [JsonProperty("y2")] public int Y2 { get; set; }
    [JsonProperty("z2")] public int Z2 { get; set; }
    [JsonProperty("overwrite")] public bool Overwrite { get; set; }
}

public sealed class PrefabExportResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
}

/// <summary>
/// A separate, smaller spawn path: the prefab is named by a single Prefab string with no FullPath
/// or terrain snapping, and results come back as Ok plus Error instead of Message.
/// </summary>
public sealed class SpawnPrefabRequest
{
    [JsonProperty("prefab")] public string Prefab { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("rotation")] public int Rotation { get; set; }
}

public sealed class SpawnPrefabResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Nothing is reset unless Confirmation is exactly "RESET POI " followed by Name.
/// </summary>
public sealed class PoiResetRequest
{
    /// <summary>
    /// For Name "house_a" the Confirmation must read "RESET POI house_a", with one space after POI
    /// and nothing after the name. The area is given as an origin plus a size on each axis, not as
    /// two corners.
    /// </summary>
    [JsonProperty("originX")] public int OriginX { get; set; }
    [JsonProperty("originY")] public int OriginY { get; set; }
    [JsonProperty("originZ")] public int OriginZ { get; set; }
    [JsonProperty("sizeX")] public int SizeX { get; set; }
    [JsonProperty("sizeY")] public int SizeY { get; set; }
    [JsonProperty("sizeZ")] public int SizeZ { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("confirmation")] public string Confirmation { get; set; } = "";
}

public sealed class PoiResetResponse
{
    /// <summary>
    /// The area comes back as horizontal corners only (X1, Z1, X2, Z2), with no Y. PrefabCount and
    /// PrefabNames are separate fields, so the count need not be derived from the array.
    /// </summary>
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("x1")] public int X1 { get; set; }
    [JsonProperty("z1")] public int Z1 { get; set; }
    [JsonProperty("x2")] public int X2 { get; set; }
    [JsonProperty("z2")] public int Z2 { get; set; }
    [JsonProperty("chunkCount")] public int ChunkCount { get; set; }
    [JsonProperty("prefabCount")] public int PrefabCount { get; set; }
    [JsonProperty("prefabNames")] public string[] PrefabNames { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The conflict lists and PlayersInArea start empty, so a response with no conflicts serializes
    /// them as empty arrays rather than null.
    /// </summary>
    [JsonProperty("claimConflicts")] public ChunkResetClaimConflict[] ClaimConflicts { get; set; } = Array.Empty<ChunkResetClaimConflict>();
    [JsonProperty("resetGuardConflicts")] public ChunkResetGuardConflict[] ResetGuardConflicts { get; set; } = Array.Empty<ChunkResetGuardConflict>();
    [JsonProperty("playersInArea")] public MapEntity[] PlayersInArea { get; set; } = Array.Empty<MapEntity>();
    [JsonProperty("confirmationPhrase")] public string ConfirmationPhrase { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Kind is "pad", "flatten", "fill" or "replace".
/// </summary>
public sealed class WorkshopRequest
{
    [JsonProperty("operationId")] public string OperationId { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    /// <summary>
    /// The box is two corners, as in the export request. MaxBlocks is an int that defaults to 0
    /// when absent, and TargetBlock and SourceBlock are block names as strings; the type does not
    /// say which Kind reads which block field.
    /// </summary>
    [JsonProperty("x1")] public int X1 { get; set; }
    [JsonProperty("y1")] public int Y1 { get; set; }
    [JsonProperty("z1")] public int Z1 { get; set; }
    [JsonProperty("x2")] public int X2 { get; set; }
    [JsonProperty("y2")] public int Y2 { get; set; }
    [JsonProperty("z2")] public int Z2 { get; set; }
    [JsonProperty("maxBlocks")] public int MaxBlocks { get; set; }
    /// <summary>
    /// Pairs with the response's GroundSnapped, TerrainFloorY, ResolvedY1 and ResolvedY2, which
    /// report heights separately from the Y1 and Y2 sent here.
    /// </summary>
    [JsonProperty("snapToGround")] public bool SnapToGround { get; set; }
    [JsonProperty("targetBlock")] public string TargetBlock { get; set; } = "";
    [JsonProperty("sourceBlock")] public string SourceBlock { get; set; } = "";
    [JsonProperty("prepareChunks")] public bool PrepareChunks { get; set; }
}

/// <summary>
/// SnapshotRef is the "rbws_…" reference a workshop job returned.
/// </summary>
public sealed class WorkshopUndoRequest
{
    [JsonProperty("snapshotRef")] public string SnapshotRef { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("x2")] public int X2 { get; set; }
    [JsonProperty("z2")] public int Z2 { get; set; }
    [JsonProperty("prepareChunks")] public bool PrepareChunks { get; set; }
}

/// <summary>
/// EstimatedBlocks and ChangedBlocks are separate counts. SnapshotRef is the value a later
/// WorkshopUndoRequest sends back, and it stays "" when none was set.
/// </summary>
public sealed class WorkshopResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("estimatedBlocks")] public int EstimatedBlocks { get; set; }
    [JsonProperty("groundSnapped")] public bool GroundSnapped { get; set; }
    [JsonProperty("terrainFloorY")] public int TerrainFloorY { get; set; }
    [JsonProperty("resolvedY1")] public int ResolvedY1 { get; set; }
    [JsonProperty("resolvedY2")] public int ResolvedY2 { get; set; }
    /// <summary>
    /// Plain name strings, empty by default.
    /// </summary>
    [JsonProperty("playersNearby")] public string[] PlayersNearby { get; set; } = Array.Empty<string>();
    [JsonProperty("snapshotRef")] public string SnapshotRef { get; set; } = "";
    [JsonProperty("changedBlocks")] public int ChangedBlocks { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class WorkshopChunkLoadRequest
{
    /// <summary>
    /// JobId has the same key as the response's JobId, so a client polling several jobs can match
    /// replies to requests.
    /// </summary>
    [JsonProperty("jobId")] public string JobId { get; set; } = "";
    [JsonProperty("x1")] public int X1 { get; set; }
    [JsonProperty("z1")] public int Z1 { get; set; }
    [JsonProperty("x2")] public int X2 { get; set; }
    [JsonProperty("z2")] public int Z2 { get; set; }
}

/// <summary>
/// Progress can be derived as ReadyChunks / TotalChunks; for example, 12 of 30 ready is 40%.
/// TotalChunks can be 0 and must be checked before dividing.
/// </summary>
public sealed class WorkshopChunkLoadResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("jobId")] public string JobId { get; set; } = "";
    [JsonProperty("status")] public string Status { get; set; } = "";
    [JsonProperty("totalChunks")] public int TotalChunks { get; set; }
    [JsonProperty("readyChunks")] public int ReadyChunks { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class BaseSaveCaptureRequest
{
    /// <summary>
    /// The player is named twice, by PlatformId and by EntityId. The limits MaxClaims,
    /// CaptureBelow, MaxHeight and MaxBlocks are ints that default to 0 when their keys are absent.
    /// </summary>
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("maxClaims")] public int MaxClaims { get; set; }
    [JsonProperty("captureBelow")] public int CaptureBelow { get; set; }
    [JsonProperty("maxHeight")] public int MaxHeight { get; set; }
    [JsonProperty("maxBlocks")] public int MaxBlocks { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
}

public sealed class BaseSaveCaptureResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    /// <summary>
    /// Base64 carries the binary bundle as text at about four thirds its size: a 3,000-byte bundle
    /// becomes 4,000 characters. Sha256 travels beside it as a separate string, so the decoded
    /// bytes can be checked against it before the bundle is sent back in a restore.
    /// </summary>
    [JsonProperty("bundleBase64")] public string BundleBase64 { get; set; } = "";
    [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
    [JsonProperty("claimCount")] public int ClaimCount { get; set; }
    [JsonProperty("claimSize")] public int ClaimSize { get; set; }
    [JsonProperty("width")] public int Width { get; set; }
    [JsonProperty("depth")] public int Depth { get; set; }
    [JsonProperty("height")] public int Height { get; set; }
    [JsonProperty("savedBlocks")] public int SavedBlocks { get; set; }
    [JsonProperty("excludedBlocks")] public int ExcludedBlocks { get; set; }
    /// <summary>
    /// The anchor position and AnchorFloorOffsetY sit with Width, Depth and Height, so the captured
    /// box can be described without decoding the bundle.
    /// </summary>
    [JsonProperty("anchorX")] public int AnchorX { get; set; }
    [JsonProperty("anchorY")] public int AnchorY { get; set; }
    [JsonProperty("anchorZ")] public int AnchorZ { get; set; }
    [JsonProperty("anchorFloorOffsetY")] public int AnchorFloorOffsetY { get; set; }
    /// <summary>
    /// Claims and Blocks summarize what was captured. Blocks pairs each block Name with a Count,
    /// and SavedBlocks and ExcludedBlocks are kept as separate totals.
    /// </summary>
    [JsonProperty("claims")] public BaseSaveClaimInfo[] Claims { get; set; } = Array.Empty<BaseSaveClaimInfo>();
    [JsonProperty("gameVersion")] public string GameVersion { get; set; } = "";
    [JsonProperty("blocks")] public BaseSaveBlockInfo[] Blocks { get; set; } = Array.Empty<BaseSaveBlockInfo>();
}

/// <summary>
/// Offsets are ints on three axes and Anchor is a bool on each entry; nothing in the type limits
/// how many entries set Anchor.
/// </summary>
public sealed class BaseSaveClaimInfo
{
    [JsonProperty("offsetX")] public int OffsetX { get; set; }
    [JsonProperty("offsetY")] public int OffsetY { get; set; }
    [JsonProperty("offsetZ")] public int OffsetZ { get; set; }
    [JsonProperty("anchor")] public bool Anchor { get; set; }
}

public sealed class BaseSaveBlockInfo
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("count")] public int Count { get; set; }
}

/// <summary>
/// HeightOffset is held to -32..32.
/// </summary>
public sealed class BaseSaveRestoreRequest
{
    [JsonProperty("bundleBase64")] public string BundleBase64 { get; set; } = "";
    [JsonProperty("maxClaims")] public int MaxClaims { get; set; }
    /// <summary>
    /// RequiredBlocks is a string array, empty by default. Rotation is a plain int with no range
    /// set in the type, unlike the stated bound on HeightOffset.
    /// </summary>
    [JsonProperty("requiredBlocks")] public string[] RequiredBlocks { get; set; } = Array.Empty<string>();
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("rotation")] public int Rotation { get; set; }
    [JsonProperty("heightOffset")] public int HeightOffset { get; set; }
}

/// <summary>
/// UndoSeconds is a whole number of seconds. PlacedParts and ClaimCount are separate counts of what
/// the restore produced.
/// </summary>
public sealed class BaseSaveRestoreResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("claimCount")] public int ClaimCount { get; set; }
    [JsonProperty("placedParts")] public int PlacedParts { get; set; }
    [JsonProperty("undoSeconds")] public int UndoSeconds { get; set; }
}

/// <summary>
/// Names the player the same way as capture and restore, by PlatformId and EntityId; the response
/// reports RestoredBlocks and RemovedClaims separately.
/// </summary>
public sealed class BaseSaveUndoRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("entityId")] public int EntityId { get; set; }
}

public sealed class BaseSaveUndoResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("restoredBlocks")] public int RestoredBlocks { get; set; }
    [JsonProperty("removedClaims")] public int RemovedClaims { get; set; }
}
