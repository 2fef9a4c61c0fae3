/*
 * Data classes for scanning and taking container stacks around a player. A scan request gives
 * horizontal and vertical ranges. The scan reply lists stacks by block position and slot, with
 * item details and a signature string. A take request names stacks by the same position, slot and
 * signature plus a quantity, and a take reply returns counts and state strings. WorldEpoch appears
 * in both the scan reply and the take request, and Newtonsoft.Json maps each property to the key
 * in its JsonProperty attribute.
 */
using Newtonsoft.Json;
using System;

namespace CylaLix.Protocol;

public sealed class SupplyRelayScanRequest
{
    [JsonProperty("platformId")]
    public string PlatformId { get; set; } = "";

    /// <summary>
    /// Both ranges start at 20 when omitted, and they are plain ints with no bounds check here, so
    /// zero or negative values pass through unchanged.
    /// </summary>
    [JsonProperty("horizontalRange")]
    public int HorizontalRange { get; set; } = 20;

    [JsonProperty("verticalRange")]
    public int VerticalRange { get; set; } = 20;

    [JsonProperty("includeUnloaded")]
    public bool IncludeUnloaded { get; set; }
}

public sealed class SupplyRelayStack
{
    [JsonProperty("x")]
    public int X { get; set; }

    [JsonProperty("y")]
    public int Y { get; set; }

    [JsonProperty("z")]
    public int Z { get; set; }

    [JsonProperty("slot")]
    public int Slot { get; set; }

    [JsonProperty("itemName")]
    public string ItemName { get; set; } = "";

    [JsonProperty("count")]
    public int Count { get; set; }

    /// <summary>
    /// Quality starts at -1 instead of 0, so a stack read without a "quality" key can be told apart
    /// from one whose quality is 0.
    /// </summary>
    [JsonProperty("quality")]
    public int Quality { get; set; } = -1;

    [JsonProperty("durabilityPercent")]
    public int DurabilityPercent { get; set; }

    [JsonProperty("variant")]
    public string Variant { get; set; } = "";

    [JsonProperty("modCount")]
    public int ModCount { get; set; }

    [JsonProperty("cosmeticModCount")]
    public int CosmeticModCount { get; set; }

    /// <summary>
    /// Signature is an opaque string that matches SupplyRelayTakeLine.Signature alongside X, Y, Z
    /// and Slot; nothing in this class builds or checks it.
    /// </summary>
    [JsonProperty("signature")]
    public string Signature { get; set; } = "";
}

public sealed class SupplyRelayScanResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    [JsonProperty("available")]
    public bool Available { get; set; }

    [JsonProperty("playerOnline")]
    public bool PlayerOnline { get; set; }

    /// <summary>
    /// WorldEpoch is nullable here, while the take request's WorldEpoch is non-nullable and
    /// defaults to an empty string, even though both use the key "worldEpoch".
    /// </summary>
    [JsonProperty("worldEpoch")]
    public string? WorldEpoch { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("playerName")]
    public string PlayerName { get; set; } = "";

    [JsonProperty("complete")]
    public bool Complete { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; } = "";

    [JsonProperty("stationX")]
    public int StationX { get; set; }

    [JsonProperty("stationY")]
    public int StationY { get; set; }

    [JsonProperty("stationZ")]
    public int StationZ { get; set; }

    [JsonProperty("claimOwner")]
    public string ClaimOwner { get; set; } = "";

    /// <summary>
    /// The claim bounds are named as min and max per axis rather than as two corners, and nothing
    /// here checks that a Min is not greater than its Max.
    /// </summary>
    [JsonProperty("claimMinX")]
    public int ClaimMinX { get; set; }

    [JsonProperty("claimMaxX")]
    public int ClaimMaxX { get; set; }

    [JsonProperty("claimMinZ")]
    public int ClaimMinZ { get; set; }

    [JsonProperty("claimMaxZ")]
    public int ClaimMaxZ { get; set; }

    [JsonProperty("chunksScanned")]
    public int ChunksScanned { get; set; }

    [JsonProperty("chunksMissing")]
    public int ChunksMissing { get; set; }

    [JsonProperty("containersScanned")]
    public int ContainersScanned { get; set; }

    [JsonProperty("containersSkipped")]
    public int ContainersSkipped { get; set; }

    [JsonProperty("stacks")]
    public SupplyRelayStack[] Stacks { get; set; } = Array.Empty<SupplyRelayStack>();
}

public sealed class SupplyRelayTakeLine
{
    [JsonProperty("x")]
    public int X { get; set; }

    [JsonProperty("y")]
    public int Y { get; set; }

    [JsonProperty("z")]
    public int Z { get; set; }

    [JsonProperty("slot")]
    public int Slot { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("signature")]
    public string Signature { get; set; } = "";

    [JsonProperty("itemName")]
    public string ItemName { get; set; } = "";
}

public sealed class SupplyRelayTakeRequest
{
    [JsonProperty("requestId")]
    public string RequestId { get; set; } = "";

    [JsonProperty("serverId")]
    public int ServerId { get; set; }

    [JsonProperty("worldEpoch")]
    public string WorldEpoch { get; set; } = "";

    [JsonProperty("platformId")]
    public string PlatformId { get; set; } = "";

    [JsonProperty("horizontalRange")]
    public int HorizontalRange { get; set; } = 20;

    [JsonProperty("verticalRange")]
    public int VerticalRange { get; set; } = 20;

    /// <summary>
    /// NotAfterUtc is nullable and stays null when the key is absent, and the type itself does not
    /// force the value to UTC kind.
    /// </summary>
    [JsonProperty("notAfterUtc")]
    public DateTime? NotAfterUtc { get; set; }

    [JsonProperty("lines")]
    public SupplyRelayTakeLine[] Lines { get; set; } = Array.Empty<SupplyRelayTakeLine>();

    /// <summary>
    /// AllOrNothing is the only flag in this class whose default is true, so leaving the key out of
    /// the JSON leaves it set.
    /// </summary>
    [JsonProperty("allOrNothing")]
    public bool AllOrNothing { get; set; } = true;
}

public sealed class SupplyRelayTakeResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// SourceUncertain, SourceCommitted and Partial are independent booleans, and Requested, Moved
    /// and DeliveredLines are independent counts; this class enforces no relation between them,
    /// such as Moved not exceeding Requested.
    /// </summary>
    [JsonProperty("sourceUncertain")]
    public bool SourceUncertain { get; set; }

    [JsonProperty("requested")]
    public int Requested { get; set; }

    [JsonProperty("moved")]
    public int Moved { get; set; }

    [JsonProperty("deliveredLines")]
    public int DeliveredLines { get; set; }

    [JsonProperty("partial")]
    public bool Partial { get; set; }

    [JsonProperty("sourceCommitted")]
    public bool SourceCommitted { get; set; }

    /// <summary>
    /// ReceiptState, RequestFingerprint and DeliveryPath are free strings that start empty, and no
    /// set of allowed values is defined here.
    /// </summary>
    [JsonProperty("receiptState")]
    public string ReceiptState { get; set; } = "";

    [JsonProperty("requestFingerprint")]
    public string RequestFingerprint { get; set; } = "";

    [JsonProperty("deliveryPath")]
    public string DeliveryPath { get; set; } = "";

    [JsonProperty("inventoryCapacity")]
    public int InventoryCapacity { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("requestId")]
    public string RequestId { get; set; } = "";

    [JsonProperty("message")]
    public string Message { get; set; } = "";
}
