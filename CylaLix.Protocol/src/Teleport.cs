/*
 * Defines the JSON shapes for map entity listings and for teleport requests and their results,
 * with wire keys fixed by JsonProperty.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// HasOwner, OwnerPlatformId, OwnerName and IsLocked are omitted from the output when null.
    /// PlatformId has no Ignore setting, so it is always written, as null if unset.
    /// </summary>
    public sealed class MapEntity
    {
        [JsonProperty("entityId")] public int EntityId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("platformId")] public string PlatformId { get; set; }
        [JsonProperty("hasOwner", NullValueHandling = NullValueHandling.Ignore)]
        public bool? HasOwner { get; set; }
        [JsonProperty("ownerPlatformId", NullValueHandling = NullValueHandling.Ignore)]
        public string OwnerPlatformId { get; set; }
        [JsonProperty("ownerName", NullValueHandling = NullValueHandling.Ignore)]
        public string OwnerName { get; set; }
        [JsonProperty("isLocked", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsLocked { get; set; }
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
        [JsonProperty("z")] public double Z { get; set; }
    }

    /// <summary>
    /// EntityId is nullable and is sent as JSON null when unset. X, Y and Z are integers that
    /// default to 0.
    /// </summary>
    public sealed class TeleportRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("entityId")]
        public int? EntityId { get; set; }
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("applyPlayerPolicy")] public bool ApplyPlayerPolicy { get; set; }
    }

    public sealed class TeleportResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }
}
