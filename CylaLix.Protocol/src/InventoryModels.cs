/*
 * A reply for removing items with removed and available counts, plus a request and reply for
 * wiping a player's inventory by platform id, all plain Newtonsoft.Json data classes with no
 * behaviour.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol;

public sealed class RemoveItemResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("removedCount")]
    public int RemovedCount { get; set; }

    [JsonProperty("availableCount")]
    public int AvailableCount { get; set; }

    /// <summary>
    /// OutcomeUncertain and Ok are independent booleans and nothing here ties one to the other, so
    /// a reader has to check both; Error stays null unless it is set.
    /// </summary>
    [JsonProperty("outcomeUncertain")]
    public bool OutcomeUncertain { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }
}

public sealed class WipeInventoryLiveRequest
{
    [JsonProperty("platformId")]
    public string PlatformId { get; set; } = "";

    /// <summary>
    /// Section starts as "all" and SavePlatformId as null, so a request carrying only platformId
    /// keeps those values.
    /// </summary>
    [JsonProperty("section")]
    public string Section { get; set; } = "all";

    [JsonProperty("savePlatformId")]
    public string? SavePlatformId { get; set; }
}

public sealed class WipeInventoryLiveResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("playerOnline")]
    public bool PlayerOnline { get; set; }

    [JsonProperty("removedCount")]
    public int RemovedCount { get; set; }

    [JsonProperty("remainingCount")]
    public int RemainingCount { get; set; }

    /// <summary>
    /// Deferred and PlayerOnline are independent flags, and the class sets no relation between
    /// RemovedCount and RemainingCount.
    /// </summary>
    [JsonProperty("deferred")]
    public bool Deferred { get; set; }

    [JsonProperty("countedItemType")]
    public bool CountedItemType { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }
}
