/*
 * Request and response shapes for administrator actions on one player: reading live or saved
 * inventory, listing and removing buffs, confirmed full or drone resets, reading skills and perks,
 * and removing a quest from a save. The classes hold no logic. Newtonsoft.Json maps each property
 * to the key in its JsonProperty attribute, so renaming a property leaves the wire format alone,
 * but editing the attribute string changes the key readers expect. Each request class carries a
 * PlatformId, and each response reports success through Found or Ok, most with an optional Error
 * string. String and array properties start as "" or Array.Empty, so a freshly built object holds
 * no null there; the inventory response borrows TtpItemSlot from the save-file models.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Live and saved player state read or changed by an administrator: inventory, buffs, admin
// resets, skills and quests.

public sealed class PlayerInventoryRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Nullable, unlike PlatformId: a JSON body without this key leaves it null rather than "", and
    /// under Newtonsoft's default settings a null is written out as an explicit null, so readers
    /// must handle both cases.
    /// </summary>
    [JsonProperty("savePlatformId")] public string? SavePlatformId { get; set; }
}

/// <summary>
/// Source is "live_entity", "live_sync_pending" or "saved_ttp". Belt and Bag hold only the
/// occupied slots, so Belt.Length can be less than BeltSlotCount.
/// </summary>
public sealed class PlayerInventoryResponse
{
    /// <summary>
    /// Found and PlayerOnline are separate flags, so a found inventory does not imply an online
    /// player; Source tells which kind of data answered.
    /// </summary>
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("playerOnline")] public bool PlayerOnline { get; set; }
    [JsonProperty("source")] public string Source { get; set; } = "";
    [JsonProperty("playerName")] public string PlayerName { get; set; } = "";
    /// <summary>
    /// Non-nullable, so an unset value is DateTime.MinValue rather than null; Newtonsoft writes it
    /// as an ISO 8601 string.
    /// </summary>
    [JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
    /// <summary>
    /// Belt, bag and equipment each have their own long revision counter and their own nullable
    /// sync time, so one section can be newer than another in the same response. A null time means
    /// no time was supplied, not time zero.
    /// </summary>
    [JsonProperty("beltSyncRevision")] public long BeltSyncRevision { get; set; }
    [JsonProperty("bagSyncRevision")] public long BagSyncRevision { get; set; }
    [JsonProperty("equipmentSyncRevision")] public long EquipmentSyncRevision { get; set; }
    [JsonProperty("beltSyncedAtUtc")] public DateTime? BeltSyncedAtUtc { get; set; }
    [JsonProperty("bagSyncedAtUtc")] public DateTime? BagSyncedAtUtc { get; set; }
    [JsonProperty("equipmentSyncedAtUtc")] public DateTime? EquipmentSyncedAtUtc { get; set; }
    /// <summary>
    /// These are capacities, not array lengths: with BeltSlotCount 10 and three occupied belt
    /// slots, Belt holds three entries, and each entry's Index says which of the ten it fills.
    /// </summary>
    [JsonProperty("beltSlotCount")] public int BeltSlotCount { get; set; }
    [JsonProperty("bagSlotCount")] public int BagSlotCount { get; set; }
    [JsonProperty("equipmentSlotCount")] public int EquipmentSlotCount { get; set; }
    [JsonProperty("belt")] public InventorySlot[] Belt { get; set; } = Array.Empty<InventorySlot>();
    [JsonProperty("bag")] public InventorySlot[] Bag { get; set; } = Array.Empty<InventorySlot>();
    [JsonProperty("equipment")] public InventorySlot[] Equipment { get; set; } = Array.Empty<InventorySlot>();
    /// <summary>
    /// The same three sections appear twice, once as brief InventorySlot entries and once as fuller
    /// TtpItemSlot entries with stats and mods. Nothing in the type ties the two arrays to the same
    /// length, so code should not pair them by position.
    /// </summary>
    [JsonProperty("beltItems")] public TtpItemSlot[] BeltItems { get; set; } = Array.Empty<TtpItemSlot>();
    [JsonProperty("bagItems")] public TtpItemSlot[] BagItems { get; set; } = Array.Empty<TtpItemSlot>();
    [JsonProperty("equipmentItems")] public TtpItemSlot[] EquipmentItems { get; set; } = Array.Empty<TtpItemSlot>();
}

/// <summary>
/// Index carries the slot position because the arrays holding these entries can skip empty slots,
/// so array position and slot position differ. Count and Quality are plain ints that default to 0
/// when their keys are absent.
/// </summary>
public sealed class InventorySlot
{
    [JsonProperty("index")] public int Index { get; set; }
    [JsonProperty("count")] public int Count { get; set; }
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("quality")] public int Quality { get; set; }
}

public sealed class PlayerBuffsRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
}

/// <summary>
/// Found and Online are reported apart, and Buffs starts empty, so an empty array alone does not
/// tell "no buffs" from "player not found"; check Found and Error first.
/// </summary>
public sealed class PlayerBuffsResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("online")] public bool Online { get; set; }
    [JsonProperty("buffs")] public PlayerBuffEntry[] Buffs { get; set; } = Array.Empty<PlayerBuffEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// SecondsLeft is null for a buff with no running timer.
/// </summary>
public sealed class PlayerBuffEntry
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("secondsLeft")] public int? SecondsLeft { get; set; }
}

public sealed class PlayerBuffRemoveRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("buffName")] public string BuffName { get; set; } = "";
}

/// <summary>
/// Ok and RemovedCount are separate fields, so a consumer should read the count rather than treat
/// Ok as proof that something was removed.
/// </summary>
public sealed class PlayerBuffRemoveResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("online")] public bool Online { get; set; }
    [JsonProperty("removedCount")] public int RemovedCount { get; set; }
    [JsonProperty("remainingCount")] public int RemainingCount { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Action is "full" or "drone"; nothing is reset unless Confirmed is true.
/// </summary>
public sealed class PlayerAdminResetRequest
{
    /// <summary>
    /// Action is a free string, so an unknown value deserializes without complaint and is left for
    /// the handler to judge.
    /// </summary>
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("action")] public string Action { get; set; } = "";
    [JsonProperty("confirmed")] public bool Confirmed { get; set; }
}

/// <summary>
/// RemovedCount and LiveEntityRemovedCount are separate counters; the second is named for the live
/// entity and can be read apart from the first. BackupCreated is its own flag and does not follow
/// from Ok.
/// </summary>
public sealed class PlayerAdminResetResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("action")] public string Action { get; set; } = "";
    [JsonProperty("playerOnline")] public bool PlayerOnline { get; set; }
    [JsonProperty("backupCreated")] public bool BackupCreated { get; set; }
    [JsonProperty("removedCount")] public int RemovedCount { get; set; }
    [JsonProperty("liveEntityRemovedCount")] public int LiveEntityRemovedCount { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// There is no Error property, so a failed lookup can show only as Found false, with Level,
/// XpToNext and SkillPoints left at 0 and Perks empty.
/// </summary>
public sealed class PlayerSkillsResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("level")] public int Level { get; set; }
    [JsonProperty("xpToNext")] public int XpToNext { get; set; }
    [JsonProperty("skillPoints")] public int SkillPoints { get; set; }
    [JsonProperty("perks")] public PlayerPerk[] Perks { get; set; } = Array.Empty<PlayerPerk>();
}

/// <summary>
/// Level and MaxLevel travel together, so a consumer can show progress such as 3 of 5 without a
/// second lookup. Every string here defaults to "", so display code needs no null checks unless a
/// JSON null arrives.
/// </summary>
public sealed class PlayerPerk
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("localName")] public string LocalName { get; set; } = "";
    [JsonProperty("level")] public int Level { get; set; }
    [JsonProperty("maxLevel")] public int MaxLevel { get; set; }
    [JsonProperty("category")] public string Category { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("parent")] public string Parent { get; set; } = "";
    [JsonProperty("iconName")] public string IconName { get; set; } = "";
    [JsonProperty("bookItem")] public string BookItem { get; set; } = "";
    [JsonProperty("desc")] public string Desc { get; set; } = "";
}

/// <summary>
/// The ints default to 0 when their keys are missing, so a body holding only questId still
/// deserializes with QuestCode 0 and Phase 0. The same three values appear on TtpQuest, from which
/// a request can be filled.
/// </summary>
public sealed class QuestRemoveRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("questId")] public string QuestId { get; set; } = "";
    [JsonProperty("questCode")] public int QuestCode { get; set; }
    [JsonProperty("phase")] public int Phase { get; set; }
}

/// <summary>
/// QuestId, QuestCode and Phase echo the request, so a failure can be matched to it.
/// </summary>
public sealed class QuestRemoveResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("questId")] public string QuestId { get; set; } = "";
    [JsonProperty("questCode")] public int QuestCode { get; set; }
    [JsonProperty("phase")] public int Phase { get; set; }
    /// <summary>
    /// Stem and BackupFileName also appear on the edit and reset-execute responses of the save-file
    /// models, so the same display code can read all three.
    /// </summary>
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    [JsonProperty("backupFileName")] public string BackupFileName { get; set; } = "";
    [JsonProperty("removedCount")] public int RemovedCount { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}
