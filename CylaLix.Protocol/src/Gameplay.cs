/*
 * Newtonsoft.Json message shapes for gameplay actions and for pushing feature settings:
 * first-spawn coordinates, a lift-teleport request and its result, and sync payloads for adventure
 * teleports, location tracking, banned items and network bans. Property initializers act as
 * defaults when a field is missing from incoming JSON, and several optional fields are left out of
 * outgoing JSON when null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Nullable coordinates let a missing axis deserialize as null, distinct from an explicit 0.
    /// </summary>
    public sealed class SyncFirstSpawnRequest
    {
        [JsonProperty("x")] public int? X { get; set; }
        [JsonProperty("y")] public int? Y { get; set; }
        [JsonProperty("z")] public int? Z { get; set; }
    }

    /// <summary>
    /// Lift falls back to 100 when "lift" is absent; the three optional fields below are left out
    /// of the serialized JSON while null.
    /// </summary>
    public sealed class BeamMeUpRequest
    {
        [JsonProperty("entityId")]
        public int EntityId { get; set; }

        [JsonProperty("lift")]
        public int Lift { get; set; } = 100;

        [JsonProperty("operationId", NullValueHandling = NullValueHandling.Ignore)]
        public string OperationId { get; set; }

        [JsonProperty("platformId", NullValueHandling = NullValueHandling.Ignore)]
        public string PlatformId { get; set; }

        /// <summary>
        /// Null means no deadline is sent; the property is then absent from the JSON, not written
        /// as null.
        /// </summary>
        [JsonProperty("notAfterUtc", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? NotAfterUtc { get; set; }
    }

    public sealed class BeamMeUpResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("operationId", NullValueHandling = NullValueHandling.Ignore)]
        public string OperationId { get; set; }

        /// <summary>
        /// Nullable so that three states exist: true, false, or omitted entirely when null.
        /// </summary>
        [JsonProperty("sourceUncertain", NullValueHandling = NullValueHandling.Ignore)]
        public bool? SourceUncertain { get; set; }
    }

    /// <summary>
    /// Default box spans x and z from -7000 to 7001 at height 50 with a 5 second delay; cooldown,
    /// rolling limit and staff permission level have no initializer and default to 0.
    /// </summary>
    public sealed class SyncAdventureRequest
    {
        [JsonProperty("xMin")] public int XMin { get; set; } = -7000;
        [JsonProperty("xMax")] public int XMax { get; set; } = 7001;
        [JsonProperty("zMin")] public int ZMin { get; set; } = -7000;
        [JsonProperty("zMax")] public int ZMax { get; set; } = 7001;
        [JsonProperty("y")] public int Y { get; set; } = 50;
        [JsonProperty("tpDelaySeconds")] public int TpDelaySeconds { get; set; } = 5;
        [JsonProperty("teleportCooldownSeconds")] public int TeleportCooldownSeconds { get; set; }
        [JsonProperty("teleportRolling24HourLimit")] public int TeleportRolling24HourLimit { get; set; }
        [JsonProperty("teleportStaffBypass")] public bool TeleportStaffBypass { get; set; } = true;
        [JsonProperty("teleportStaffPermissionLevel")]
        public int TeleportStaffPermissionLevel { get; set; }
    }

    /// <summary>
    /// Defaults record every 15 seconds, keep 72 hours of data and use a 200 unit near distance;
    /// ResponseColor holds six hex digits with no leading '#'.
    /// </summary>
    public sealed class SyncLocTrackRequest
    {
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("permLevel")] public int PermLevel { get; set; }
        [JsonProperty("recordingIntervalSeconds")]
        public int RecordingIntervalSeconds { get; set; } = 15;
        [JsonProperty("maximumDataAgeHours")] public int MaximumDataAgeHours { get; set; } = 72;
        [JsonProperty("nearDistance")] public int NearDistance { get; set; } = 200;
        [JsonProperty("chatCommand")] public string ChatCommand { get; set; } = "/loctrack";
        [JsonProperty("chatCommandEnabled")] public bool ChatCommandEnabled { get; set; } = true;
        [JsonProperty("responseColor")] public string ResponseColor { get; set; } = "4DA6FF";
    }

    /// <summary>
    /// The config is a JSON document carried as a string, so it is nested, escaped, inside the
    /// outer message; "{}" is the empty default.
    /// </summary>
    public sealed class SyncBannedItemsRequest
    {
        [JsonProperty("config")]
        public string ConfigJson { get; set; } = "{}";
    }

    /// <summary>
    /// Revision is a long counter sent with the list; the list starts empty, not null, for a
    /// freshly constructed request.
    /// </summary>
    public sealed class SyncNetworkBansRequest
    {
        [JsonProperty("revision")]
        public long Revision { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty("bans")]
        public List<NetworkBanEntry> Bans { get; set; } = new List<NetworkBanEntry>();
    }
}
