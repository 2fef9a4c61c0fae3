/*
 * Defines the JSON shapes for a ban entry, three sync requests and a claim record. Each is a plain
 * property bag mapped by Newtonsoft.Json through explicit JsonProperty names, so renaming a C#
 * property leaves the wire format alone, but editing a name string changes it. The types hold no
 * behavior and share no state. Property initializers act as defaults: when deserialization finds
 * no matching key, the constructed value stays in place.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Identifiers is a list so that a single ban can carry several identifiers besides PlatformId.
    /// </summary>
    public sealed class NetworkBanEntry
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("identifiers")] public List<string> Identifiers { get; set; } = new List<string>();
        [JsonProperty("playerName")] public string PlayerName { get; set; } = "";
        [JsonProperty("reason")] public string Reason { get; set; } = "";
        /// <summary>
        /// Nullable, so the value stays null whenever the key is missing or sent as null.
        /// </summary>
        [JsonProperty("expiresAtUtc")] public DateTime? ExpiresAtUtc { get; set; }
    }

    public sealed class SyncPrismaCompatRequest
    {
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        /// <summary>
        /// Nullable, so a missing key stays null rather than becoming an empty string.
        /// </summary>
        [JsonProperty("commandPrefix")] public string? CommandPrefix { get; set; }
    }

    /// <summary>
    /// Every array starts as the shared empty instance, so a payload that omits a key yields an
    /// empty array, not null.
    /// </summary>
    public sealed class SyncCommandPolicyRequest
    {
        [JsonProperty("disabled")] public string[] Disabled { get; set; } = Array.Empty<string>();
        [JsonProperty("known")] public string[] Known { get; set; } = Array.Empty<string>();
        [JsonProperty("ackSuppressed")] public string[] AckSuppressed { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Built with the default string comparer, so alias keys that differ only by letter case
        /// are separate entries.
        /// </summary>
        [JsonProperty("aliases")] public Dictionary<string, string> Aliases { get; set; } = new Dictionary<string, string>();
        [JsonProperty("resetRegions")] public ResetRegionDefinition[] ResetRegions { get; set; } = Array.Empty<ResetRegionDefinition>();
    }

    /// <summary>
    /// All defaults below are used only for keys missing from the payload; an explicit JSON null
    /// still replaces a string or array default with null.
    /// </summary>
    public sealed class ClaimDto
    {
        [JsonProperty("claimId")] public string ClaimId { get; set; } = "";
        [JsonProperty("type")] public string Type { get; set; } = "notify";
        /// <summary>
        /// The four bounds arrive as given; nothing here checks that a west bound is below its east
        /// bound, or that a north bound relates in any set way to its south bound.
        /// </summary>
        [JsonProperty("wBound")] public int WBound { get; set; }
        [JsonProperty("eBound")] public int EBound { get; set; }
        [JsonProperty("nBound")] public int NBound { get; set; }
        [JsonProperty("sBound")] public int SBound { get; set; }
        [JsonProperty("accessMode")] public string AccessMode { get; set; } = "allowlist";
        [JsonProperty("accessLevel")] public int AccessLevel { get; set; }
        [JsonProperty("protectLoot")] public bool ProtectLoot { get; set; }
        [JsonProperty("commandTemplate")] public string? CommandTemplate { get; set; }
        [JsonProperty("accessPlatformIds")] public string[] AccessPlatformIds { get; set; } = Array.Empty<string>();
        [JsonProperty("whitelist")] public string Whitelist { get; set; } = "";
        [JsonProperty("accessOwnerPlatformId")] public string AccessOwnerPlatformId { get; set; } = "";
        [JsonProperty("accessOwnerPlatformIds")] public string[] AccessOwnerPlatformIds { get; set; } = Array.Empty<string>();
        [JsonProperty("accessDeniedPlatformIds")] public string[] AccessDeniedPlatformIds { get; set; } = Array.Empty<string>();
        [JsonProperty("accessAllowAllies")] public bool AccessAllowAllies { get; set; }
        [JsonProperty("accessAllowParty")] public bool AccessAllowParty { get; set; }
        [JsonProperty("accessStaffPermissionLevel")] public int AccessStaffPermissionLevel { get; set; }
        [JsonProperty("enterBuffs")] public string[] EnterBuffs { get; set; } = Array.Empty<string>();
        [JsonProperty("leaveBuffs")] public string[] LeaveBuffs { get; set; } = Array.Empty<string>();
        [JsonProperty("reversedMessage")] public string? ReversedMessage { get; set; }
        /// <summary>
        /// Defaults to -1 unless a value is sent.
        /// </summary>
        [JsonProperty("reversedTpHeight")] public int ReversedTpHeight { get; set; } = -1;
        [JsonProperty("enterMessage")] public string? EnterMessage { get; set; }
        [JsonProperty("notifyMessage")] public string? NotifyMessage { get; set; }
        [JsonProperty("pvpMessage")] public string? PvpMessage { get; set; }
        [JsonProperty("pvpExitMessage")] public string? PvpExitMessage { get; set; }
        [JsonProperty("pvpKillingMode")] public int PvpKillingMode { get; set; } = 3;
        /// <summary>
        /// Read as minutes, 480 is 8 × 60, so 08:00, and the 1320 end default below is 22 × 60, so
        /// 22:00.
        /// </summary>
        [JsonProperty("scheduleStartMinute")] public int ScheduleStartMinute { get; set; } = 480;
        [JsonProperty("scheduleEndMinute")] public int ScheduleEndMinute { get; set; } = 1320;
        /// <summary>
        /// 127 is binary 1111111, so all of the low seven bits are set.
        /// </summary>
        [JsonProperty("scheduleDaysMask")] public int ScheduleDaysMask { get; set; } = 127;
        [JsonProperty("timedBehavior")] public string TimedBehavior { get; set; } = "notify";
        [JsonProperty("portalTargetClaimId")] public string? PortalTargetClaimId { get; set; }
        /// <summary>
        /// Defaults to -1, like ReversedTpHeight, when the key is absent.
        /// </summary>
        [JsonProperty("portalTargetY")] public int PortalTargetY { get; set; } = -1;
        [JsonProperty("portalCooldownSeconds")] public int PortalCooldownSeconds { get; set; } = 5;
    }

    public sealed class SyncVehicleReaperRequest
    {
        /// <summary>
        /// Defaults to true, so a payload that omits "enabled" deserializes as enabled, unlike the
        /// other two flag requests.
        /// </summary>
        [JsonProperty("enabled")] public bool Enabled { get; set; } = true;
    }
}
