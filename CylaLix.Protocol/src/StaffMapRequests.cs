/*
 * Newtonsoft.Json shapes for staff tools: a full map uncover with progress polling,
 * chat-moderation and reserved-slot configs carried as JSON strings, and a lookup from an entity
 * id to an EOS string.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Has no properties, so it serializes to an empty JSON object.
    /// </summary>
    public sealed class MapUncoverFullRequest
    {
    }

    public sealed class SyncChatModRequest
    {
        [JsonProperty("config")]
        public string ConfigJson { get; set; } = "{}";
    }

    public sealed class SyncReservedSlotsRequest
    {
        [JsonProperty("config")]
        public string ConfigJson { get; set; } = "{}";
    }

    /// <summary>
    /// Status starts as "idle"; progress reads as ChunksDone of ChunksTotal, e.g. 250 of 1000 is a
    /// quarter done.
    /// </summary>
    public sealed class MapUncoverFullResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "idle";
        [JsonProperty("chunksTotal")] public int ChunksTotal { get; set; }
        [JsonProperty("chunksDone")] public int ChunksDone { get; set; }
        [JsonProperty("elapsedSeconds")] public double ElapsedSeconds { get; set; }
        [JsonProperty("canCancel")] public bool CanCancel { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }

    public sealed class ResolveCallerEosRequest
    {
        [JsonProperty("entityId")]
        public int EntityId { get; set; }
    }

    /// <summary>
    /// Eos defaults to "", so a failed lookup can still carry a non-null string beside Ok false.
    /// </summary>
    public sealed class ResolveCallerEosResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("eos")]
        public string Eos { get; set; } = "";
    }
}
