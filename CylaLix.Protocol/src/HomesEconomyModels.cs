/*
 * Declares the JSON bodies for per-player named homes, economy heal, repair and buff actions, role
 * syncing and donor teleport slots. Players are keyed by PlatformId strings and targets of economy
 * actions by int EntityId. Strings and arrays start as "" or empty arrays, and Error is the only
 * nullable member. Role syncing carries two lists: role definitions keyed by Slug, and assignments
 * that point a PlatformId at one of those slugs.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Named homes, economy role actions and donor tiers.

public sealed class SetHomeRequest
{
    /// <summary>
    /// A home is addressed by the pair of PlatformId and Name.
    /// </summary>
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
}

public sealed class SetHomeResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Whole-number block coordinates, unlike the double coordinates of VehicleEntry.
    /// </summary>
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class DeleteHomeRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
}

public sealed class DeleteHomeResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class ListHomesRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

public sealed class ListHomesResponse
{
    [JsonProperty("homes")] public HomeEntry[] Homes { get; set; } = Array.Empty<HomeEntry>();
}

/// <summary>
/// SetAtUtc is in round-trip ("o") form.
/// </summary>
public sealed class HomeEntry
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("x")] public int X { get; set; }
    [JsonProperty("y")] public int Y { get; set; }
    [JsonProperty("z")] public int Z { get; set; }
    [JsonProperty("setAtUtc")] public string SetAtUtc { get; set; } = "";
}

/// <summary>
/// An Amount of 0 or less heals fully.
/// </summary>
public sealed class EconomyHealRequest
{
    /// <summary>
    /// Amount is an int, so heals are in whole points.
    /// </summary>
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("amount")] public int Amount { get; set; }
}

/// <summary>
/// A Percent of 0 or less repairs fully.
/// </summary>
public sealed class EconomyRepairRequest
{
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("percent")] public int Percent { get; set; }
}

public sealed class EconomyBuffRequest
{
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("buffName")] public string BuffName { get; set; } = "";
    /// <summary>
    /// Duration in whole seconds.
    /// </summary>
    [JsonProperty("durationSeconds")] public int DurationSeconds { get; set; }
}

public sealed class EconomyActionResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class SyncEconomyRolesRequest
{
    /// <summary>
    /// Each assignment's RoleSlug is matched against the Slug of an entry in Roles.
    /// </summary>
    [JsonProperty("roles")] public EconomyRoleDto[] Roles { get; set; } = Array.Empty<EconomyRoleDto>();
    [JsonProperty("assignments")] public EconomyRoleAssignment[] Assignments { get; set; } = Array.Empty<EconomyRoleAssignment>();
}

/// <summary>
/// What a role lets its holder do: heal self and repair the held item, each with an amount and a
/// cooldown in seconds.
/// </summary>
public sealed class EconomyRoleDto
{
    /// <summary>
    /// The key that EconomyRoleAssignment.RoleSlug refers to.
    /// </summary>
    [JsonProperty("slug")] public string Slug { get; set; } = "";
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("canHealSelf")] public bool CanHealSelf { get; set; }
    /// <summary>
    /// HealAmount and HealCooldownSec go with CanHealSelf; the repair fields below go with
    /// CanRepairHeld.
    /// </summary>
    [JsonProperty("healAmount")] public int HealAmount { get; set; }
    [JsonProperty("healCooldownSec")] public int HealCooldownSec { get; set; }
    [JsonProperty("canRepairHeld")] public bool CanRepairHeld { get; set; }
    [JsonProperty("repairPercent")] public int RepairPercent { get; set; }
    [JsonProperty("repairCooldownSec")] public int RepairCooldownSec { get; set; }
}

public sealed class EconomyRoleAssignment
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("roleSlug")] public string RoleSlug { get; set; } = "";
}

public sealed class SyncDonorTiersRequest
{
    [JsonProperty("entries")] public DonorTierEntry[] Entries { get; set; } = Array.Empty<DonorTierEntry>();
    /// <summary>
    /// A default slot count travels alongside the per-player entries.
    /// </summary>
    [JsonProperty("defaultTpSlots")] public int DefaultTpSlots { get; set; }
    /// <summary>
    /// Marks whether Entries is the complete list or only part of it.
    /// </summary>
    [JsonProperty("isFullSnapshot")] public bool IsFullSnapshot { get; set; }
}

public sealed class DonorTierEntry
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Teleport slot count for the player with this PlatformId.
    /// </summary>
    [JsonProperty("tpSlots")] public int TpSlots { get; set; }
}
