/*
 * Declares JSON bodies for the map and world: base image and bounds, terrain heightmap, single and
 * paged tiles, claims and entities, region-file checks, snapshots and restores, vehicles, look-at
 * inspection and recipe lookups. Tiles are tied together by GenerationId. MapInfoResponse reports
 * the current id, tile requests carry the id the caller holds, and tile responses return the
 * current one. A mismatch therefore tells the caller its cached tiles are stale. Paged tile
 * fetches move from Offset to NextOffset while HasMore is true, skipping tiles listed in SkipKeys.
 * Strings and arrays start as "" or empty arrays; Error members are nullable.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Map images, terrain and tiles; region files and their snapshots; vehicles; what a player looks
// at; recipe lookups.

public sealed class MapBaseResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("pngBase64")] public string PngBase64 { get; set; } = "";
    [JsonProperty("widthPx")] public int WidthPx { get; set; }
    [JsonProperty("heightPx")] public int HeightPx { get; set; }
    /// <summary>
    /// World bounds are min and max X and Z, alongside the image size in pixels, so world positions
    /// can be mapped onto the picture.
    /// </summary>
    [JsonProperty("tileSize")] public int TileSize { get; set; }
    [JsonProperty("worldMinX")] public int WorldMinX { get; set; }
    [JsonProperty("worldMinZ")] public int WorldMinZ { get; set; }
    [JsonProperty("worldMaxX")] public int WorldMaxX { get; set; }
    [JsonProperty("worldMaxZ")] public int WorldMaxZ { get; set; }
}

public sealed class MapInfoResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("generationId")] public string GenerationId { get; set; } = "";
    [JsonProperty("tileSize")] public int TileSize { get; set; }
    [JsonProperty("worldMinX")] public int WorldMinX { get; set; }
    [JsonProperty("worldMinZ")] public int WorldMinZ { get; set; }
    [JsonProperty("worldMaxX")] public int WorldMaxX { get; set; }
    [JsonProperty("worldMaxZ")] public int WorldMaxZ { get; set; }
}

public sealed class MapTerrainRequest
{
    /// <summary>
    /// Upper bound on the number of height samples returned.
    /// </summary>
    [JsonProperty("maxSamples")] public int MaxSamples { get; set; }
}

/// <summary>
/// Available stays false when the heightmap cannot be read, and Error then says why.
/// SourceStampUtc is the heightmap file's write time in round-trip form.
/// </summary>
public sealed class MapTerrainResponse
{
    [JsonProperty("available")] public bool Available { get; set; }
    [JsonProperty("width")] public int Width { get; set; }
    [JsonProperty("height")] public int Height { get; set; }
    [JsonProperty("worldSize")] public int WorldSize { get; set; }
    [JsonProperty("worldMinX")] public int WorldMinX { get; set; }
    [JsonProperty("worldMinZ")] public int WorldMinZ { get; set; }
    [JsonProperty("worldMaxX")] public int WorldMaxX { get; set; }
    [JsonProperty("worldMaxZ")] public int WorldMaxZ { get; set; }
    [JsonProperty("minElevation")] public int MinElevation { get; set; }
    [JsonProperty("maxElevation")] public int MaxElevation { get; set; }
    [JsonProperty("sourceStampUtc")] public string SourceStampUtc { get; set; } = "";
    /// <summary>
    /// Height samples travel as one Base64 string; Width and Height give the size of the sample
    /// grid.
    /// </summary>
    [JsonProperty("samplesBase64")] public string SamplesBase64 { get; set; } = "";
    [JsonProperty("biomesPngBase64")] public string BiomesPngBase64 { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// An empty GenerationId accepts whatever map is current.
/// </summary>
public sealed class MapTileRequest
{
    /// <summary>
    /// Compared with the current map's GenerationId to detect a stale request.
    /// </summary>
    [JsonProperty("generationId")] public string GenerationId { get; set; } = "";
    /// <summary>
    /// Tile address in the usual z/x/y order; the same three values form the keys of
    /// MapTilesBulkRequest.SkipKeys.
    /// </summary>
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
}

/// <summary>
/// GenerationId is the current map's, so a caller holding another one knows to refresh.
/// </summary>
public sealed class MapTileResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("pngBase64")] public string PngBase64 { get; set; } = "";
    [JsonProperty("generationId")] public string GenerationId { get; set; } = "";
}

public sealed class MapEntitiesResponse
{
    [JsonProperty("entities")] public MapEntity[] Entities { get; set; } = Array.Empty<MapEntity>();
}

public sealed class MapClaimsResponse
{
    [JsonProperty("claims")] public MapLandClaim[] Claims { get; set; } = Array.Empty<MapLandClaim>();
}

public sealed class MapLandClaim
{
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("ownerPlatformId")] public string OwnerPlatformId { get; set; } = "";
    [JsonProperty("ownerName")] public string OwnerName { get; set; } = "";
}

/// <summary>
/// SkipKeys are "z/x/y" keys the caller already holds. A MaxBytes of 0 or less means 1,500,000.
/// </summary>
public sealed class MapTilesBulkRequest
{
    [JsonProperty("generationId")] public string GenerationId { get; set; } = "";
    /// <summary>
    /// Each key is "z/x/y", so the tile at z 2, x 1, y 3 is "2/1/3".
    /// </summary>
    [JsonProperty("skipKeys")] public string[] SkipKeys { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Resumes a paged fetch: send the previous response's NextOffset here, starting from 0.
    /// </summary>
    [JsonProperty("offset")] public int Offset { get; set; }
    [JsonProperty("maxBytes")] public int MaxBytes { get; set; }
}

public sealed class MapTilesBulkResponse
{
    [JsonProperty("generationId")] public string GenerationId { get; set; } = "";
    /// <summary>
    /// TotalCount counts every tile to be sent, while Items holds only this page.
    /// </summary>
    [JsonProperty("totalCount")] public int TotalCount { get; set; }
    [JsonProperty("nextOffset")] public int NextOffset { get; set; }
    /// <summary>
    /// When true, the caller requests again with NextOffset, repeating until it comes back false.
    /// </summary>
    [JsonProperty("hasMore")] public bool HasMore { get; set; }
    [JsonProperty("items")] public TileItem[] Items { get; set; } = Array.Empty<TileItem>();
}

public sealed class TileItem
{
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("pngBase64")] public string PngBase64 { get; set; } = "";
}

public sealed class RegionScanResponse
{
    [JsonProperty("regionDir")] public string RegionDir { get; set; } = "";
    [JsonProperty("totalFiles")] public int TotalFiles { get; set; }
    /// <summary>
    /// Paths of region files judged corrupt, out of TotalFiles scanned in RegionDir.
    /// </summary>
    [JsonProperty("corruptFiles")] public string[] CorruptFiles { get; set; } = Array.Empty<string>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionFixRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
}

public sealed class RegionFixResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("backupPath")] public string BackupPath { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionSnapshotRequest
{
    [JsonProperty("regions")] public RegionRef[] Regions { get; set; } = Array.Empty<RegionRef>();
    /// <summary>
    /// Trigger is stored with the snapshot and comes back in RegionSnapshotEntry.Trigger.
    /// </summary>
    [JsonProperty("trigger")] public string Trigger { get; set; } = "";
    [JsonProperty("setName")] public string SetName { get; set; } = "";
    [JsonProperty("note")] public string Note { get; set; } = "";
}

public sealed class RegionSnapshotResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("folder")] public string Folder { get; set; } = "";
    [JsonProperty("fileCount")] public int FileCount { get; set; }
    [JsonProperty("totalBytes")] public long TotalBytes { get; set; }
    /// <summary>
    /// Skipped counts the files not captured, and SkippedFiles names them.
    /// </summary>
    [JsonProperty("skipped")] public int Skipped { get; set; }
    [JsonProperty("skippedFiles")] public string[] SkippedFiles { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A string timestamp here, while RecipeLookupResponse uses a DateTime.
    /// </summary>
    [JsonProperty("capturedAtUtc")] public string CapturedAtUtc { get; set; } = "";
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionRestoreRequest
{
    [JsonProperty("folder")] public string Folder { get; set; } = "";
    /// <summary>
    /// When set, a snapshot is taken before restoring, and its folder is returned in
    /// RegionRestoreResponse.PreSnapshotFolder.
    /// </summary>
    [JsonProperty("preSnapshot")] public bool PreSnapshot { get; set; }
    [JsonProperty("setName")] public string SetName { get; set; } = "";
}

public sealed class RegionRestoreResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Restored and Failed count files, so a restore can report partial success.
    /// </summary>
    [JsonProperty("restored")] public int Restored { get; set; }
    [JsonProperty("failed")] public int Failed { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("preSnapshotFolder")] public string PreSnapshotFolder { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionDeleteSnapshotRequest
{
    [JsonProperty("folder")] public string Folder { get; set; } = "";
}

public sealed class RegionDeleteSnapshotResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionListSnapshotsResponse
{
    [JsonProperty("snapshots")] public RegionSnapshotEntry[] Snapshots { get; set; } = Array.Empty<RegionSnapshotEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RegionSnapshotEntry
{
    /// <summary>
    /// Lets snapshots be grouped under the SetName given when they were taken or restored.
    /// </summary>
    [JsonProperty("setName")] public string SetName { get; set; } = "";
    [JsonProperty("folder")] public string Folder { get; set; } = "";
    [JsonProperty("fileCount")] public int FileCount { get; set; }
    [JsonProperty("totalBytes")] public long TotalBytes { get; set; }
    [JsonProperty("capturedAtUtc")] public string CapturedAtUtc { get; set; } = "";
    [JsonProperty("trigger")] public string Trigger { get; set; } = "";
}

public sealed class VehicleListResponse
{
    [JsonProperty("vehicles")] public VehicleEntry[] Vehicles { get; set; } = Array.Empty<VehicleEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class VehicleEntry
{
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Vehicle positions are doubles, while claim and home coordinates are ints.
    /// </summary>
    [JsonProperty("x")] public double X { get; set; }
    [JsonProperty("y")] public double Y { get; set; }
    [JsonProperty("z")] public double Z { get; set; }
}

/// <summary>
/// A MaxDistance of 0 or less means 8 m; the reach is then held to 1..10 m.
/// </summary>
public sealed class InspectLookTargetRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("maxDistance")] public float MaxDistance { get; set; }
}

public sealed class InspectLookTargetResponse
{
    [JsonProperty("playerOnline")] public bool PlayerOnline { get; set; }
    /// <summary>
    /// PlayerOnline and Found are separate flags: an offline player and a look that hit nothing
    /// both leave Found false.
    /// </summary>
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("internalName")] public string InternalName { get; set; } = "";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("distance")] public float Distance { get; set; }
    /// <summary>
    /// Durability as a whole percent.
    /// </summary>
    [JsonProperty("durabilityPercent")] public int DurabilityPercent { get; set; }
    [JsonProperty("tileEntityType")] public string TileEntityType { get; set; } = "";
    [JsonProperty("claimRelation")] public string ClaimRelation { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RecipeLookupRequest
{
    [JsonProperty("name")] public string Name { get; set; } = "";
}

public sealed class RecipeLookupResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("outputCount")] public int OutputCount { get; set; }
    [JsonProperty("craftingArea")] public string CraftingArea { get; set; } = "";
    [JsonProperty("craftingTime")] public float CraftingTime { get; set; }
    [JsonProperty("ingredients")] public RecipeIngredientEntry[] Ingredients { get; set; } = Array.Empty<RecipeIngredientEntry>();
    /// <summary>
    /// A DateTime, so Newtonsoft writes it in its own date format rather than the round-trip
    /// strings used elsewhere.
    /// </summary>
    [JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class RecipeIngredientEntry
{
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
    /// <summary>
    /// Count of this ingredient in one craft, which produces OutputCount items.
    /// </summary>
    [JsonProperty("count")] public int Count { get; set; }
}
