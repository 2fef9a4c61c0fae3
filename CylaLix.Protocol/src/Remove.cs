/*
 * Defines the JSON request and response shapes for server operations: removing land claims, giving
 * and removing items, listing and removing player-owned entities, map points of interest with
 * voxel and terrain previews, social snapshots, player service actions, and reading or taking
 * crate contents. Each class is a property bag whose wire keys are fixed by JsonProperty, so
 * renaming a C# property leaves the JSON unchanged. No type holds logic or shared state, and
 * nothing here enforces a call order. Property initializers act as defaults, because Newtonsoft
 * keeps them when a key is absent from incoming JSON.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// The claim is located by integer block coordinates. ProtectionClaimId and the two flags are
    /// not interpreted in this class, so their meaning lies entirely with whatever handles the
    /// request.
    /// </summary>
    public sealed class RemoveLandClaimRequest
    {
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("protectBase")] public bool ProtectBase { get; set; }
        [JsonProperty("protectionClaimId")] public string ProtectionClaimId { get; set; }
        [JsonProperty("prepareOnly")] public bool PrepareOnly { get; set; }
    }

    /// <summary>
    /// A reply with no ok key deserializes with Ok false, so a missing field reads as failure.
    /// </summary>
    public sealed class RemoveLandClaimResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        // Bridge could not confirm the outcome (e.g. post-state re-scan
        // hit its window). The claim may or may not actually be gone;
        // the caller should NOT treat Ok=false as a clean refusal — a
        // compensating Unprotect would then open the base if the claim
        // actually did vanish. Defaults false to preserve backwards
        // compatibility with bridges that don't set the flag.
        [JsonProperty("outcomeUnknown")] public bool OutcomeUnknown { get; set; }
    }

    /// <summary>
    /// The strings default to empty and Quantity to 1, so a request built without setting them
    /// sends those values rather than null. The nullable Quality, Magnitude and
    /// NotificationQuantity have no NullValueHandling.Ignore, so when unset they are written as
    /// JSON null, which keeps unset distinct from zero.
    /// </summary>
    public sealed class GiveItemRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("quantity")] public int Quantity { get; set; } = 1;
        [JsonProperty("quality")]
        public int? Quality { get; set; }
        [JsonProperty("magnitude")]
        public int? Magnitude { get; set; }
        [JsonProperty("stackBlob")]
        public string StackBlob { get; set; }
        [JsonProperty("note")]
        public string Note { get; set; }
        [JsonProperty("notifyPlayer")] public bool NotifyPlayer { get; set; }
        [JsonProperty("notificationSenderName")]
        public string NotificationSenderName { get; set; }
        [JsonProperty("notificationQuantity")]
        public int? NotificationQuantity { get; set; }
    }

    public sealed class PlayerOwnedEntitiesRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    }

    /// <summary>
    /// Entities starts as an empty array, so a reply that omits the key yields a zero-length list.
    /// An explicit JSON null still assigns null.
    /// </summary>
    public sealed class PlayerOwnedEntitiesResponse
    {
        [JsonProperty("online")] public bool Online { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("entities")] public PlayerOwnedEntityEntry[] Entities { get; set; } = System.Array.Empty<PlayerOwnedEntityEntry>();
    }

    /// <summary>
    /// Kind defaults to "vehicle" and PositionSource to "none" whenever those keys are absent.
    /// Coordinates are doubles, unlike the integer block positions used by the claim and crate
    /// requests.
    /// </summary>
    public sealed class PlayerOwnedEntityEntry
    {
        [JsonProperty("kind")] public string Kind { get; set; } = "vehicle";
        [JsonProperty("entityId")] public int EntityId { get; set; }
        [JsonProperty("classId")] public int ClassId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
        [JsonProperty("className")] public string ClassName { get; set; } = "";
        [JsonProperty("loaded")] public bool Loaded { get; set; }
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("z")] public double Z { get; set; }
        [JsonProperty("positionSource")] public string PositionSource { get; set; } = "none";
    }

    /// <summary>
    /// The target is named by both the owner's PlatformId and EntityId. If EntityId is omitted, it
    /// deserializes as 0.
    /// </summary>
    public sealed class PlayerOwnedEntityRemoveRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("entityId")] public int EntityId { get; set; }
    }

    /// <summary>
    /// The record and the live entity get separate flags, so a caller can see which of the two
    /// removals took place. Name and Kind default to empty strings.
    /// </summary>
    public sealed class PlayerOwnedEntityRemoveResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("recordRemoved")] public bool RecordRemoved { get; set; }
        [JsonProperty("liveEntityRemoved")] public bool LiveEntityRemoved { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("kind")] public string Kind { get; set; } = "";
    }

    /// <summary>
    /// MapPoiInfo carries a SilhouetteKey string and MapPoiSilhouette a Key string; any matching
    /// between the two lists is left to consumers. Both arrays default to empty, and Truncated
    /// defaults to false.
    /// </summary>
    public sealed class MapPoisResponse
    {
        [JsonProperty("pois")] public MapPoiInfo[] Pois { get; set; } = System.Array.Empty<MapPoiInfo>();
        [JsonProperty("silhouettes")]
        public MapPoiSilhouette[] Silhouettes { get; set; } = System.Array.Empty<MapPoiSilhouette>();
        [JsonProperty("truncated")] public bool Truncated { get; set; }
    }

    /// <summary>
    /// The grid dimensions are plain ints stored beside the encoded string fields. Those strings
    /// are opaque to this class and default to "", not null, when absent.
    /// </summary>
    public sealed class MapPoiSilhouette
    {
        [JsonProperty("key")] public string Key { get; set; } = "";
        [JsonProperty("gridX")] public int GridX { get; set; }
        [JsonProperty("gridY")] public int GridY { get; set; }
        [JsonProperty("gridZ")] public int GridZ { get; set; }
        [JsonProperty("heights64")] public string Heights64 { get; set; } = "";
        [JsonProperty("voxels64")] public string Voxels64 { get; set; } = "";
        [JsonProperty("profileHeights64")] public string ProfileHeights64 { get; set; } = "";
        [JsonProperty("profileMaterials64")] public string ProfileMaterials64 { get; set; } = "";
        [JsonProperty("profileGridX")] public int ProfileGridX { get; set; }
        [JsonProperty("profileGridZ")] public int ProfileGridZ { get; set; }
    }

    /// <summary>
    /// Describes a box by an origin and a size on three axes. No bounds or sign checks happen here,
    /// so zero or negative sizes pass through unchanged.
    /// </summary>
    public sealed class PoiVoxelPreviewRequest
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("originX")] public int OriginX { get; set; }
        [JsonProperty("originY")] public int OriginY { get; set; }
        [JsonProperty("originZ")] public int OriginZ { get; set; }
        [JsonProperty("sizeX")] public int SizeX { get; set; }
        [JsonProperty("sizeY")] public int SizeY { get; set; }
        [JsonProperty("sizeZ")] public int SizeZ { get; set; }
        [JsonProperty("includeTerrain")] public bool IncludeTerrain { get; set; }
    }

    /// <summary>
    /// The reply echoes the name, origin and size alongside the data. Every array defaults to
    /// empty, but TerrainMesh has no initializer, so it stays null unless the key is sent.
    /// </summary>
    public sealed class PoiVoxelPreviewResponse
    {
        [JsonProperty("available")] public bool Available { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("originX")] public int OriginX { get; set; }
        [JsonProperty("originY")] public int OriginY { get; set; }
        [JsonProperty("originZ")] public int OriginZ { get; set; }
        [JsonProperty("sizeX")] public int SizeX { get; set; }
        [JsonProperty("sizeY")] public int SizeY { get; set; }
        [JsonProperty("sizeZ")] public int SizeZ { get; set; }
        [JsonProperty("solidBlocks")] public int SolidBlocks { get; set; }
        [JsonProperty("runs64")] public string Runs64 { get; set; } = "";
        [JsonProperty("shapeRuns64")] public string ShapeRuns64 { get; set; } = "";
        [JsonProperty("styleRuns64")] public string StyleRuns64 { get; set; } = "";
        [JsonProperty("styles")] public PoiVoxelStyle[] Styles { get; set; } = System.Array.Empty<PoiVoxelStyle>();
        [JsonProperty("nativeShapes")] public PoiNativeShape[] NativeShapes { get; set; } = System.Array.Empty<PoiNativeShape>();
        [JsonProperty("modelInstances")] public PoiModelInstance[] ModelInstances { get; set; } = System.Array.Empty<PoiModelInstance>();
        [JsonProperty("terrainMesh")] public PoiTerrainMesh TerrainMesh { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }

    /// <summary>
    /// Status defaults to "unsupported" and BasisStatus to "unavailable", so a mesh object that
    /// lacks these keys reports those values. Every encoded string defaults to "".
    /// </summary>
    public sealed class PoiTerrainMesh
    {
        [JsonProperty("status")] public string Status { get; set; } = "unsupported";
        [JsonProperty("complete")] public bool Complete { get; set; }
        [JsonProperty("elapsedMs")] public int ElapsedMs { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("vertices64")] public string Vertices64 { get; set; } = "";
        [JsonProperty("weights64")] public string Weights64 { get; set; } = "";
        [JsonProperty("basisStatus")] public string BasisStatus { get; set; } = "unavailable";
        [JsonProperty("uvs64")] public string Uvs64 { get; set; } = "";
        [JsonProperty("normals64")] public string Normals64 { get; set; } = "";
        [JsonProperty("tangents64")] public string Tangents64 { get; set; } = "";
        [JsonProperty("submeshes")] public PoiTerrainSubmesh[] Submeshes { get; set; } = System.Array.Empty<PoiTerrainSubmesh>();
        [JsonProperty("cellMask64")] public string CellMask64 { get; set; } = "";
    }

    /// <summary>
    /// Each submesh pairs its own list of texture ids with its own index string.
    /// </summary>
    public sealed class PoiTerrainSubmesh
    {
        [JsonProperty("textureIds")] public int[] TextureIds { get; set; } = System.Array.Empty<int>();
        [JsonProperty("indices64")] public string Indices64 { get; set; } = "";
    }

    /// <summary>
    /// Transform and OccupiedCells are flat arrays, and no length is enforced here. A transform of
    /// any size, including empty, deserializes without error.
    /// </summary>
    public sealed class PoiModelInstance
    {
        [JsonProperty("model")] public string Model { get; set; } = "";

        [JsonProperty("transform")] public float[] Transform { get; set; } = System.Array.Empty<float>();

        [JsonProperty("occupiedCells")] public int[] OccupiedCells { get; set; } = System.Array.Empty<int>();
    }

    /// <summary>
    /// Category is a byte and Shape a ushort. JSON numbers outside 0–255 or 0–65535 therefore make
    /// deserialization throw instead of wrapping.
    /// </summary>
    public sealed class PoiVoxelStyle
    {
        [JsonProperty("category")] public byte Category { get; set; }
        [JsonProperty("colors64")] public string Colors64 { get; set; } = "";
        [JsonProperty("materials64")] public string Materials64 { get; set; } = "";
        [JsonProperty("shape")] public ushort Shape { get; set; }
        [JsonProperty("meshIndices64")] public string MeshIndices64 { get; set; } = "";
        [JsonProperty("textureRects64")] public string TextureRects64 { get; set; } = "";
        [JsonProperty("textureLayout64")] public string TextureLayout64 { get; set; } = "";
        [JsonProperty("textures")] public int[] Textures { get; set; } = System.Array.Empty<int>();
    }

    /// <summary>
    /// Pairs a shape name with its geometry string, and both default to empty.
    /// </summary>
    public sealed class PoiNativeShape
    {
        [JsonProperty("name")] public string Name { get; set; } = "";

        [JsonProperty("geometry64")] public string Geometry64 { get; set; } = "";
    }

    /// <summary>
    /// The position is given in doubles, while the origin and size are integers. The origin and
    /// size use the same names and JSON keys as the fields of PoiVoxelPreviewRequest.
    /// </summary>
    public sealed class MapPoiInfo
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("entityId")] public int EntityId { get; set; }
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("z")] public double Z { get; set; }
        [JsonProperty("prefabName")] public string PrefabName { get; set; } = "";
        [JsonProperty("silhouetteKey")] public string SilhouetteKey { get; set; } = "";
        [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
        [JsonProperty("waypointNames")] public string[] WaypointNames { get; set; } = System.Array.Empty<string>();
        [JsonProperty("originX")] public int OriginX { get; set; }
        [JsonProperty("originY")] public int OriginY { get; set; }
        [JsonProperty("originZ")] public int OriginZ { get; set; }
        [JsonProperty("sizeX")] public int SizeX { get; set; }
        [JsonProperty("sizeY")] public int SizeY { get; set; }
        [JsonProperty("sizeZ")] public int SizeZ { get; set; }
        [JsonProperty("resetCapable")] public bool ResetCapable { get; set; }
    }

    /// <summary>
    /// OnlineNow defaults to false, and Name and PlatformId default to empty strings.
    /// </summary>
    public sealed class SocialMember
    {
        [JsonProperty("onlineNow")] public bool OnlineNow { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    }

    /// <summary>
    /// Parties defaults to an empty array, and each SocialParty holds its own member array, which
    /// also defaults to empty.
    /// </summary>
    public sealed class PlayerSocialSnapshotResponse
    {
        [JsonProperty("parties")] public SocialParty[] Parties { get; set; } = System.Array.Empty<SocialParty>();
    }

    public sealed class SocialParty
    {
        [JsonProperty("members")] public PartyMember[] Members { get; set; } = System.Array.Empty<PartyMember>();
    }

    /// <summary>
    /// With NullValueHandling.Ignore, DeliveryUncertain is left out of the output entirely when
    /// null. A reader that gets no key sees null, which stays distinct from an explicit false. The
    /// three counts default to 0 when absent.
    /// </summary>
    public sealed class GiveItemResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("deliveryPath")] public string DeliveryPath { get; set; }
        [JsonProperty("playerNotified")] public bool PlayerNotified { get; set; }
        [JsonProperty("acceptedQuantity")] public int AcceptedQuantity { get; set; }
        [JsonProperty("emittedStacks")] public int EmittedStacks { get; set; }
        [JsonProperty("maxStackSize")] public int MaxStackSize { get; set; }
        [JsonProperty("deliveryUncertain", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DeliveryUncertain { get; set; }
    }

    /// <summary>
    /// Action is a free string, and no set of valid actions is defined here.
    /// </summary>
    public sealed class PlayerServiceRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("action")] public string Action { get; set; } = "";
    }

    public sealed class PlayerServiceResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    /// <summary>
    /// ExpectBlock has no Ignore setting, so leaving it unset sends JSON null rather than omitting
    /// the key.
    /// </summary>
    public sealed class ReadCrateRequest
    {
        [JsonProperty("clrIdx")] public int ClrIdx { get; set; }
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("clear")] public bool Clear { get; set; }
        [JsonProperty("expectBlock")]
        public string ExpectBlock { get; set; }
    }

    /// <summary>
    /// Found, Busy and ChunkLoaded are independent flags that all default to false. SourceUncertain
    /// is dropped from the output when null, so absent and false stay distinguishable. ClearedSlots
    /// and Items default to empty arrays.
    /// </summary>
    public sealed class ReadCrateResponse
    {
        [JsonProperty("found")] public bool Found { get; set; }
        [JsonProperty("busy")] public bool Busy { get; set; }
        [JsonProperty("chunkLoaded")] public bool ChunkLoaded { get; set; }
        [JsonProperty("blockName")] public string BlockName { get; set; } = "";
        [JsonProperty("cleared")] public bool Cleared { get; set; }
        [JsonProperty("clearedSlots")] public int[] ClearedSlots { get; set; } = System.Array.Empty<int>();
        [JsonProperty("sourceUncertain", NullValueHandling = NullValueHandling.Ignore)]
        public bool? SourceUncertain { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("items")] public CrateItem[] Items { get; set; } = System.Array.Empty<CrateItem>();
    }

    /// <summary>
    /// Quality defaults to -1, so an item whose JSON lacks a quality key stays distinct from
    /// quality 0. EconomicValue travels under the short key econ.
    /// </summary>
    public sealed class CrateItem
    {
        [JsonProperty("slot")] public int Slot { get; set; }
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("localName")] public string LocalName { get; set; } = "";
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("quality")] public int Quality { get; set; } = -1;
        [JsonProperty("econ")] public int EconomicValue { get; set; }
        [JsonProperty("magnitude")] public int Magnitude { get; set; }
        [JsonProperty("stackBlob")] public string StackBlob { get; set; } = "";
    }

    /// <summary>
    /// Quality defaults to -1, the same value CrateItem uses, and Quantity defaults to 1, so a
    /// request that sets neither asks for one unit at quality -1.
    /// </summary>
    public sealed class TakeCrateRequest
    {
        [JsonProperty("clrIdx")] public int ClrIdx { get; set; }
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("quality")] public int Quality { get; set; } = -1;
        [JsonProperty("quantity")] public int Quantity { get; set; } = 1;
        [JsonProperty("expectBlock")]
        public string ExpectBlock { get; set; }
    }

    /// <summary>
    /// Taken and Remaining default to 0 when absent. SourceUncertain is omitted from the output
    /// when null.
    /// </summary>
    public sealed class TakeCrateResponse
    {
        [JsonProperty("found")] public bool Found { get; set; }
        [JsonProperty("busy")] public bool Busy { get; set; }
        [JsonProperty("taken")] public int Taken { get; set; }
        [JsonProperty("remaining")] public int Remaining { get; set; }
        [JsonProperty("sourceUncertain", NullValueHandling = NullValueHandling.Ignore)]
        public bool? SourceUncertain { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }

    /// <summary>
    /// Section, SlotIndex, Quality and Note are optional and are written as JSON null when unset.
    /// OperationId and NotAfterUtc are left out of the JSON entirely when null.
    /// </summary>
    public sealed class RemoveItemRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("quantity")] public int Quantity { get; set; } = 1;
        [JsonProperty("section")]
        public string Section { get; set; }
        [JsonProperty("slotIndex")]
        public int? SlotIndex { get; set; }
        [JsonProperty("quality")]
        public int? Quality { get; set; }
        [JsonProperty("note")]
        public string Note { get; set; }
        [JsonProperty("operationId", NullValueHandling = NullValueHandling.Ignore)] public string? OperationId { get; set; }
        /// <summary>
        /// Nothing here forces DateTimeKind.Utc. Under Newtonsoft's default settings the value is
        /// written as ISO 8601 and keeps its Kind, so a Local value goes out with an offset.
        /// </summary>
        [JsonProperty("notAfterUtc", NullValueHandling = NullValueHandling.Ignore)] public System.DateTime? NotAfterUtc { get; set; }
        [JsonProperty("receiptOnly")] public bool ReceiptOnly { get; set; }
    }
}
