/*
 * Decides how land claims apply at a map point and local time, and defines the Newtonsoft.Json
 * shapes of control messages and event payloads. ClaimProtectionPolicy turns each claim's type
 * into an effective behavior string; for timed and openhours claims, ClaimSchedule decides from
 * the weekly window whether the claim is active. AccessClaims, PvpClaim and Blocks then filter a
 * claim array by the inclusive bounding box and by that behavior or the raw protected type. The
 * remaining sealed classes are plain DTOs with short JSON keys, and Envelope wraps a message with
 * its payload left as a raw JToken.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLix.Protocol;

public static class ClaimProtectionPolicy
{
    /// <summary>
    /// Type is trimmed and lowercased, so a null or blank Type yields "". For a timed claim the
    /// result is its lowercased TimedBehavior, or "notify" when that is blank, but only while its
    /// schedule is active. For an openhours claim the result is "open" when active and "access"
    /// otherwise. Any other type is returned as normalized.
    /// </summary>
    public static string Behavior(ClaimDto claim, DateTime localNow)
    {
        // A local function, so the schedule is only checked for the two scheduled types.
        bool Active() => ClaimSchedule.IsActive(claim.ScheduleStartMinute, claim.ScheduleEndMinute, claim.ScheduleDaysMask, localNow);
        var raw = (claim.Type ?? "").Trim().ToLowerInvariant();
        if (raw == "timed")
        {
            // An empty behavior matches nothing in AccessClaims or PvpClaim, so an inactive timed
            // claim is ignored by both.
            if (!Active()) return "";
            return string.IsNullOrWhiteSpace(claim.TimedBehavior) ? "notify" : claim.TimedBehavior.Trim().ToLowerInvariant();
        }

        if (raw == "openhours")
        {
            // Outside opening hours the claim acts as an access claim and is returned by
            // AccessClaims; "open" is not in that list.
            if (!Active()) return "access";
            return "open";
        }

        return raw;
    }

    /// <summary>
    /// Lazily yields the matching claims in array order; nothing is checked until the result is
    /// enumerated.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ClaimDto> AccessClaims(ClaimDto[] claims, double x, double z, DateTime localNow)
    {
        foreach (var claim in claims)
        {
            if (!Contains(claim, x, z)) continue;
            var behavior = Behavior(claim, localNow);
            // Only these five behaviors count as access claims, so "pvp", "open", "notify" and
            // unknown types are skipped.
            if (behavior == "normal" || behavior == "landclaim" || behavior == "access" || behavior == "leveled" || behavior == "questreservation") yield return claim;
        }
    }

    /// <summary>
    /// Returns the first pvp claim in array order that holds the point, or null if there is none.
    /// </summary>
    public static ClaimDto PvpClaim(ClaimDto[] claims, double x, double z, DateTime localNow)
    {
        foreach (var claim in claims)
            if (Contains(claim, x, z) && Behavior(claim, localNow) == "pvp") return claim;
        return null;
    }

    /// <summary>
    /// Bounds are inclusive on all sides: with W=0, E=10, x=10 is inside. If WBound exceeds EBound,
    /// no x can match.
    /// </summary>
    public static bool Contains(ClaimDto claim, double x, double z) => x >= claim.WBound && x <= claim.EBound && z >= claim.SBound && z <= claim.NBound;

    /// <summary>
    /// Matches the raw Type "protected" case-insensitively rather than Behavior, so schedules never
    /// affect blocking. With loot set, claims without ProtectLoot are skipped.
    /// </summary>
    public static bool Blocks(ClaimDto[] claims, double x, double z, int? nativePermission, bool loot = false)
    {
        foreach (var claim in claims)
        {
            if (!string.Equals(claim.Type, "protected", StringComparison.OrdinalIgnoreCase)) continue;
            if (loot && !claim.ProtectLoot) continue;
            if (!Contains(claim, x, z)) continue;
            // Blocks when permission is missing, negative, or above AccessLevel clamped to 0..100.
            // With AccessLevel 150 the limit is 100, so 100 passes and 101 blocks; with -5 the
            // limit is 0, so only 0 passes.
            if (!nativePermission.HasValue || nativePermission.Value < 0 || nativePermission.Value > Math.Min(100, Math.Max(0, claim.AccessLevel))) return true;
        }
        return false;
    }
}

public static class ClaimSchedule
{
    // One mask bit per local .NET DayOfWeek: Sunday=1<<0 ... Saturday=1<<6.
    // Start equal to end means the whole selected day is active, start before end
    // is one local-day window, and a later start wraps past midnight into the
    // following morning.
    public static bool IsActive(int startMinute, int endMinute, int daysMask, DateTime localNow)
    {
        // Out-of-range minutes are clamped to 0..1439 rather than rejected, so 2000 acts as 1439.
        var start = Math.Max(0, Math.Min(1439, startMinute));
        var end = Math.Max(0, Math.Min(1439, endMinute));
        // 127 sets all seven day bits, and higher bits are dropped by the clamp.
        var mask = Math.Max(0, Math.Min(127, daysMask));

        bool Selected(DayOfWeek day) => (mask & (1 << (int)day)) != 0;
        // Minute of the local day, e.g. 13:45 gives 825.
        var minute = localNow.Hour * 60 + localNow.Minute;
        if (start == end) return Selected(localNow.DayOfWeek);
        // End is exclusive: for 540..1020, minute 1020 (17:00) is inactive.
        if (start < end) return Selected(localNow.DayOfWeek) && minute >= start && minute < end;
        // Wrapping window, e.g. start 1320 and end 360: Saturday 23:00 is minute 1380 and checks
        // Saturday's bit.
        if (minute >= start) return Selected(localNow.DayOfWeek);
        // Adding 6 mod 7 gives the previous day without going negative, so Sunday (0) maps to
        // Saturday (6).
        var startDay = (DayOfWeek)((((int)localNow.DayOfWeek) + 6) % 7);
        // After midnight the window belongs to the day it started: Sunday 03:00 (minute 180 < 360)
        // checks Saturday's bit, while Sunday 10:00 is inactive.
        return minute < end && Selected(startDay);
    }
}


// Control envelope. Payload shapes live in the companion and managed DTOs.
public sealed class Envelope
{
    /// <summary>
    /// Defaults to 1 when the sender omits "v".
    /// </summary>
    [JsonProperty("v")] public int Version { get; set; } = 1;
    [JsonProperty("k")] public EnvelopeKind Kind { get; set; }
    /// <summary>
    /// Null Id, Name, Payload, EventInfo and Error are left out of the serialized JSON.
    /// </summary>
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id { get; set; }
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
    /// <summary>
    /// Left as a raw JToken, so its shape is read separately from the envelope.
    /// </summary>
    [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)] public JToken Payload { get; set; }
    // Events may carry their continuity identity here; other messages omit it.
    [JsonProperty("eventInfo", NullValueHandling = NullValueHandling.Ignore)]
    public EventContinuityMetadata EventInfo { get; set; }
    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)] public ErrorInfo Error { get; set; }
}

public sealed class ErrorInfo
{
    [JsonProperty("code")] public string Code { get; set; } = "";
    [JsonProperty("message")] public string Message { get; set; } = "";
}

public sealed class EventContinuityMetadata
{
    [JsonProperty("bootId")] public string BootId { get; set; } = "";
    [JsonProperty("sequence")] public long Sequence { get; set; }
    [JsonProperty("createdAtUnixMs")] public long CreatedAtUnixMs { get; set; }
    [JsonProperty("lane")] public string Lane { get; set; } = "";
    /// <summary>
    /// These defaults apply whenever the producer does not set delivery, audience or moderation.
    /// </summary>
    [JsonProperty("delivery")] public string Delivery { get; set; } = "volatile";
    [JsonProperty("audience")] public string Audience { get; set; } = "internal";
    [JsonProperty("moderation")] public string Moderation { get; set; } = "not-chat";
}

public sealed class EventLaneSnapshot
{
    [JsonProperty("lane")] public string Lane { get; set; } = "";
    /// <summary>
    /// Per-lane counters: totals produced and dropped, plus the current queue depth in items and
    /// bytes.
    /// </summary>
    [JsonProperty("produced")] public long Produced { get; set; }
    [JsonProperty("dropped")] public long Dropped { get; set; }
    [JsonProperty("queued")] public int Queued { get; set; }
    [JsonProperty("queuedBytes")] public long QueuedBytes { get; set; }
}

public sealed class EventContinuitySnapshot
{
    [JsonProperty("bootId")] public string BootId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array so consumers can enumerate lanes without a null check.
    /// </summary>
    [JsonProperty("lanes")] public EventLaneSnapshot[] Lanes { get; set; } = System.Array.Empty<EventLaneSnapshot>();
}

// One item stack recorded by an item provenance event.
public sealed class ItemProvenanceItem
{
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("quality")] public int Quality { get; set; }
    [JsonProperty("variant")] public string Variant { get; set; } = "";
    [JsonProperty("count")] public int Count { get; set; }
}

public sealed class ItemProvenanceEvent
{
    [JsonProperty("eventId")] public string EventId { get; set; } = "";
    /// <summary>
    /// Milliseconds since the Unix epoch, serialized under the key "ts".
    /// </summary>
    [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("action")] public string Action { get; set; } = "";
    [JsonProperty("source")] public string Source { get; set; } = "";
    [JsonProperty("recipe")] public string Recipe { get; set; } = "";
    [JsonProperty("evidence")] public string Evidence { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array when no stacks are given.
    /// </summary>
    [JsonProperty("items")] public ItemProvenanceItem[] Items { get; set; } = System.Array.Empty<ItemProvenanceItem>();
}

// Set-delta of a container's contents; Change is the signed count per item.
public sealed class ContainerDeltaItem
{
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("quality")] public int Quality { get; set; }
    [JsonProperty("change")] public int Change { get; set; }
}

public sealed class ContainerDeltaEvent
{
    [JsonProperty("eventId")] public string EventId { get; set; } = "";
    [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("container")] public string Container { get; set; } = "";
    [JsonProperty("evidence")] public string Evidence { get; set; } = "";
    /// <summary>
    /// Each entry is one signed change; a zero-length array means nothing is listed.
    /// </summary>
    [JsonProperty("items")] public ContainerDeltaItem[] Items { get; set; } = System.Array.Empty<ContainerDeltaItem>();
}

public sealed class SafetyIncidentEvent
{
    [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
    [JsonProperty("requestKey")] public string RequestKey { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    /// <summary>
    /// An incident defaults to mode "off" and action "observed" unless the sender sets them.
    /// </summary>
    [JsonProperty("mode")] public string Mode { get; set; } = "off";
    [JsonProperty("action")] public string Action { get; set; } = "observed";
    [JsonProperty("signals")] public string[] Signals { get; set; } = System.Array.Empty<string>();
    [JsonProperty("sampleCount")] public int SampleCount { get; set; }
    /// <summary>
    /// Nullable so that an absent measurement stays distinct from a value of zero.
    /// </summary>
    [JsonProperty("averagePingMs")] public int? AveragePingMs { get; set; }
    [JsonProperty("peakPingMs")] public int? PeakPingMs { get; set; }
    [JsonProperty("idleSeconds")] public int? IdleSeconds { get; set; }
    [JsonProperty("reason")] public string Reason { get; set; } = "";
}

public sealed class MarketCrateRegisterEvent
{
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    // Owner platform identity, never a player name.
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("playerName")] public string PlayerName { get; set; } = "";
    [JsonProperty("clrIdx")] public int ClrIdx { get; set; }
    [JsonProperty("remove")] public bool Remove { get; set; }
}

// Companion tells Managed that the pending teleport (or any other full position change)
// for this player has been delivered.
public sealed class PendingTeleportConsumedEvent
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

// Server position of one connected player; Managed matches samples to clients by PlatformId.
public sealed class LocationSampleDto
{
    /// <summary>
    /// Serialized under the short key "pid", unlike the "platformId" key in the other events.
    /// </summary>
    [JsonProperty("pid")] public string PlatformId { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
}

public sealed class LocationBatchEvent
{
    /// <summary>
    /// Defaults to an empty array, so a batch with no samples deserializes without nulls.
    /// </summary>
    [JsonProperty("samples")] public LocationSampleDto[] Samples { get; set; } = System.Array.Empty<LocationSampleDto>();
}

// Signals that the server's game-start/login burst is over.
public sealed class GameStartDoneEvent
{
    /// <summary>
    /// Milliseconds since the Unix epoch, under the key "ts".
    /// </summary>
    [JsonProperty("ts")] public long TimestampUnixMs { get; set; }
}
