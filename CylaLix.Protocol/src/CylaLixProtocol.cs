/*
 * Declares the JSON message shapes for area chunk resets and for a vehicle garage: requests to
 * snapshot, act on and configure garage slots, and responses carrying vehicle and cargo summaries.
 * Newtonsoft.Json attributes bind each property to a camelCase key, so renaming a C# property
 * leaves the wire format unchanged, while editing an attribute string changes it. Property
 * initializers supply the value kept when a key is missing from incoming JSON. The garage tier
 * slot defaults 1, 3, 6, 9 and 12 are repeated in three classes.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Scope and Mode read as "area" and "maintenance" when their keys are absent. Areas starts as
    /// an empty array rather than null, so it can be iterated without a null check unless the JSON
    /// sends an explicit null.
    /// </summary>
    public sealed class ChunkResetRequest
    {
        [JsonProperty("scope")] public string Scope { get; set; } = "area";
        [JsonProperty("mode")] public string Mode { get; set; } = "maintenance";
        [JsonProperty("confirmation")] public string Confirmation { get; set; } = "";
        [JsonProperty("areas")] public ResetRegionDefinition[] Areas { get; set; } = System.Array.Empty<ResetRegionDefinition>();

        /// <summary>
        /// The corner coordinates read as 0 when omitted, so a missing value cannot be told apart
        /// from 0. Nothing here requires X1 to be at most X2, or Z1 at most Z2.
        /// </summary>
        [JsonProperty("x1")] public int X1 { get; set; }
        [JsonProperty("z1")] public int Z1 { get; set; }
        [JsonProperty("x2")] public int X2 { get; set; }
        [JsonProperty("z2")] public int Z2 { get; set; }
        /// <summary>
        /// These are nullable, unlike the corner coordinates, so an omitted claim position stays
        /// null instead of reading as 0, 0, 0.
        /// </summary>
        [JsonProperty("retirementClaimX")] public int? RetirementClaimX { get; set; }
        [JsonProperty("retirementClaimY")] public int? RetirementClaimY { get; set; }
        [JsonProperty("retirementClaimZ")] public int? RetirementClaimZ { get; set; }
        /// <summary>
        /// This has no initializer, so it is null when the key is absent, whereas Confirmation
        /// reads as an empty string.
        /// </summary>
        [JsonProperty("retirementProtectionClaimId")] public string RetirementProtectionClaimId { get; set; }
    }

    public sealed class GarageSnapshotRequest
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("ownerId")] public string OwnerId { get; set; } = "";
        /// <summary>
        /// Capacity reads as 1 when omitted, which is the same value as the BaseSlots default in
        /// the policy classes.
        /// </summary>
        [JsonProperty("capacity")] public int Capacity { get; set; } = 1;
    }

    public sealed class GarageActionRequest
    {
        [JsonProperty("slot")] public int Slot { get; set; }
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("action")] public string Action { get; set; } = "";
        /// <summary>
        /// The default of -1 lets an omitted vehicle id be told apart from an id of 0.
        /// </summary>
        [JsonProperty("vehicleEntityId")] public int VehicleEntityId { get; set; } = -1;
        [JsonProperty("capacity")] public int Capacity { get; set; } = 1;
    }

    public sealed class GarageCargoItem
    {
        [JsonProperty("slot")] public int Slot { get; set; }
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("quality")] public int Quality { get; set; }
        [JsonProperty("durabilityPercent")] public int DurabilityPercent { get; set; }
        [JsonProperty("modCount")] public int ModCount { get; set; }
    }

    public sealed class GarageVehicleSummary
    {
        [JsonProperty("present")] public bool Present { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("icon")] public string Icon { get; set; } = "";
        [JsonProperty("itemName")] public string ItemName { get; set; } = "";
        [JsonProperty("durabilityPercent")] public int DurabilityPercent { get; set; }
        [JsonProperty("fuel")] public float Fuel { get; set; }
        [JsonProperty("modCount")] public int ModCount { get; set; }
        [JsonProperty("cargoSlots")] public int CargoSlots { get; set; }
        [JsonProperty("cargoStacks")] public int CargoStacks { get; set; }
        /// <summary>
        /// CargoItems is a long, while CargoSlots and CargoStacks are ints.
        /// </summary>
        [JsonProperty("cargoItems")] public long CargoItems { get; set; }
        [JsonProperty("distance")] public float Distance { get; set; }
        /// <summary>
        /// As in GarageActionRequest, -1 is the value an omitted entity id reads as.
        /// </summary>
        [JsonProperty("entityId")] public int EntityId { get; set; } = -1;
        [JsonProperty("contents")] public GarageCargoItem[] Contents { get; set; } = System.Array.Empty<GarageCargoItem>();
    }

    public sealed class GarageSnapshotResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("available")] public bool Available { get; set; }
        [JsonProperty("online")] public bool Online { get; set; }
        [JsonProperty("resultSlot")] public int ResultSlot { get; set; }
        [JsonProperty("resultCode")] public string ResultCode { get; set; } = "";
        [JsonProperty("resultVehicleName")] public string ResultVehicleName { get; set; } = "";
        [JsonProperty("resultCapacity")] public int ResultCapacity { get; set; }
        [JsonProperty("resultCargoStacks")] public int ResultCargoStacks { get; set; }
        [JsonProperty("resultMaxCargoStacks")] public int ResultMaxCargoStacks { get; set; }
        [JsonProperty("resultSwapped")] public bool ResultSwapped { get; set; }
        /// <summary>
        /// Error has no initializer and reads as null when absent, whereas Message reads as an
        /// empty string.
        /// </summary>
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("message")] public string Message { get; set; } = "";
        /// <summary>
        /// Current has no initializer and stays null when the key is absent.
        /// </summary>
        [JsonProperty("current")] public GarageVehicleSummary Current { get; set; }
        /// <summary>
        /// Defaults to a 12-element array whose entries are all null, which matches TotalSlots and
        /// Tier4Slots. When the JSON supplies the key, Newtonsoft replaces the array with one sized
        /// to the incoming list, so its length can then differ from 12.
        /// </summary>
        [JsonProperty("slots")] public GarageVehicleSummary[] Slots { get; set; } = new GarageVehicleSummary[12];
        [JsonProperty("nearby")] public GarageVehicleSummary[] Nearby { get; set; } = System.Array.Empty<GarageVehicleSummary>();
        [JsonProperty("allowedSlots")] public int AllowedSlots { get; set; } = 1;
        [JsonProperty("totalSlots")] public int TotalSlots { get; set; } = 12;
        [JsonProperty("donorRank")] public int DonorRank { get; set; }
        [JsonProperty("donorTier")] public string DonorTier { get; set; } = "";
        [JsonProperty("donorLabel")] public string DonorLabel { get; set; } = "";
        [JsonProperty("donateUrl")] public string DonateUrl { get; set; } = "";
        [JsonProperty("upgradeLabel")] public string UpgradeLabel { get; set; } = "Become a Supporter";
        /// <summary>
        /// These tier slot figures default to the same 1, 3, 6, 9, 12 sequence as
        /// GaragePolicyRequest and GaragePolicyResponse.
        /// </summary>
        [JsonProperty("baseSlots")] public int BaseSlots { get; set; } = 1;
        [JsonProperty("tier1Slots")] public int Tier1Slots { get; set; } = 3;
        [JsonProperty("tier2Slots")] public int Tier2Slots { get; set; } = 6;
        [JsonProperty("tier3Slots")] public int Tier3Slots { get; set; } = 9;
        [JsonProperty("tier4Slots")] public int Tier4Slots { get; set; } = 12;
    }

    public sealed class GaragePolicyRequest
    {
        /// <summary>
        /// Update, AllowCargo and MaxCargoStacks have no initializers, so they read as false, false
        /// and 0 when omitted. The slot fields fall back to 1, 3, 6, 9 and 12.
        /// </summary>
        [JsonProperty("update")] public bool Update { get; set; }
        [JsonProperty("baseSlots")] public int BaseSlots { get; set; } = 1;
        [JsonProperty("tier1Slots")] public int Tier1Slots { get; set; } = 3;
        [JsonProperty("tier2Slots")] public int Tier2Slots { get; set; } = 6;
        [JsonProperty("tier3Slots")] public int Tier3Slots { get; set; } = 9;
        [JsonProperty("tier4Slots")] public int Tier4Slots { get; set; } = 12;
        [JsonProperty("allowCargo")] public bool AllowCargo { get; set; }
        [JsonProperty("maxCargoStacks")] public int MaxCargoStacks { get; set; }
    }

    public sealed class GaragePolicyResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("available")] public bool Available { get; set; }
        [JsonProperty("baseSlots")] public int BaseSlots { get; set; } = 1;
        [JsonProperty("tier1Slots")] public int Tier1Slots { get; set; } = 3;
        [JsonProperty("tier2Slots")] public int Tier2Slots { get; set; } = 6;
        [JsonProperty("tier3Slots")] public int Tier3Slots { get; set; } = 9;
        [JsonProperty("tier4Slots")] public int Tier4Slots { get; set; } = 12;
        [JsonProperty("allowCargo")] public bool AllowCargo { get; set; }
        [JsonProperty("maxCargoStacks")] public int MaxCargoStacks { get; set; }
        /// <summary>
        /// As in GarageSnapshotResponse, Error is null when absent and Message is an empty string.
        /// </summary>
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("message")] public string Message { get; set; } = "";
    }
}
