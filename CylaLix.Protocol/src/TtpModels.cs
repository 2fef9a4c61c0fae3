/*
 * Shapes for reading and changing offline player saves: a scan that lists stats for many players,
 * a detailed inspection of one save, a field edit, and a reset that runs as preview, execute and
 * restore. The classes hold no logic; Newtonsoft.Json maps each property to the key in its
 * JsonProperty attribute. Writes are gated twice: each write request carries a typed Confirmation
 * phrase, and a reset execute also returns the Fingerprint its preview gave, tying the write to
 * the save state that preview saw. Responses that write a file return a backup file name, the same
 * kind of name a restore request carries. TtpItemSlot is also used by the live inventory response,
 * and the scan reuses InventorySlot from it.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Offline player save (.ttp) scans, inspection, edits and resets.

public sealed class TtpScanResponse
{
    /// <summary>
    /// Found covers the scan as a whole. Stats starts empty, so a scan with no rows still yields an
    /// empty array rather than null.
    /// </summary>
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("playerDir")] public string PlayerDir { get; set; } = "";
    [JsonProperty("stats")] public TtpStatEntry[] Stats { get; set; } = Array.Empty<TtpStatEntry>();
}

/// <summary>
/// LastLoginUtc is the save file's write time in round-trip form, or "" when unknown.
/// </summary>
public sealed class TtpStatEntry
{
    /// <summary>
    /// One summary row per save. To read LastLoginUtc back, use a round-trip parse
    /// (DateTimeStyles.RoundtripKind) and test for "" first, since "" does not parse.
    /// </summary>
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("platform")] public string Platform { get; set; } = "";
    [JsonProperty("lastLoginUtc")] public string LastLoginUtc { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("score")] public int Score { get; set; }
    [JsonProperty("deaths")] public int Deaths { get; set; }
    [JsonProperty("zombieKills")] public int ZombieKills { get; set; }
    [JsonProperty("playerKills")] public int PlayerKills { get; set; }
    /// <summary>
    /// Totals that can grow large are long, while kills, deaths and score are int. An int stops at
    /// about 2.1 billion; a long reaches about 9.2e18.
    /// </summary>
    [JsonProperty("itemsCrafted")] public long ItemsCrafted { get; set; }
    [JsonProperty("playtimeMinutes")] public long PlaytimeMinutes { get; set; }
    [JsonProperty("longestLifeMinutes")] public long LongestLifeMinutes { get; set; }
    /// <summary>
    /// A double here but a float in TtpInspectResponse; a float keeps about seven significant
    /// digits, so the two can differ in the last places for the same save.
    /// </summary>
    [JsonProperty("distanceWalked")] public double DistanceWalked { get; set; }
    [JsonProperty("level")] public int Level { get; set; }
    [JsonProperty("posX")] public int PosX { get; set; }
    [JsonProperty("posY")] public int PosY { get; set; }
    [JsonProperty("posZ")] public int PosZ { get; set; }
    [JsonProperty("archetype")] public string Archetype { get; set; } = "";
    [JsonProperty("isMale")] public bool IsMale { get; set; }
    [JsonProperty("race")] public string Race { get; set; } = "";
    [JsonProperty("variant")] public int Variant { get; set; }
    [JsonProperty("hair")] public string Hair { get; set; } = "";
    [JsonProperty("hairColor")] public string HairColor { get; set; } = "";
    [JsonProperty("eyeColor")] public string EyeColor { get; set; } = "";
    /// <summary>
    /// Slot counts and InventorySlot arrays have the same shape as in PlayerInventoryResponse, so
    /// the same rendering code fits both, and arrays can be shorter than their slot counts.
    /// </summary>
    [JsonProperty("beltSlotCount")] public int BeltSlotCount { get; set; }
    [JsonProperty("bagSlotCount")] public int BagSlotCount { get; set; }
    [JsonProperty("equipmentSlotCount")] public int EquipmentSlotCount { get; set; }
    [JsonProperty("belt")] public InventorySlot[] Belt { get; set; } = Array.Empty<InventorySlot>();
    [JsonProperty("bag")] public InventorySlot[] Bag { get; set; } = Array.Empty<InventorySlot>();
    [JsonProperty("equipment")] public InventorySlot[] Equipment { get; set; } = Array.Empty<InventorySlot>();
}

public sealed class TtpInspectRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Locale defaults to "" when absent, and the type does not restrict its form.
    /// </summary>
    [JsonProperty("locale")] public string Locale { get; set; } = "";
}

/// <summary>
/// Carries several count-and-array pairs as separate fields: SpawnPointCount with SpawnPoints,
/// ChallengeCount with Challenges, CraftQueueCount with CraftQueue, FavoriteShapeCount with
/// FavoriteShapes. The type does not force a count to equal its array's length, so loops should run
/// over the array length.
/// </summary>
public sealed class TtpInspectResponse
{
    [JsonProperty("found")] public bool Found { get; set; }
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    /// <summary>
    /// FileSizeBytes is a long, so files past 2 GiB still fit. LastWriteUtc is a string rather than
    /// a DateTime and is parsed by the reader.
    /// </summary>
    [JsonProperty("fileSizeBytes")] public long FileSizeBytes { get; set; }
    [JsonProperty("lastWriteUtc")] public string LastWriteUtc { get; set; } = "";
    [JsonProperty("fileVersion")] public int FileVersion { get; set; }
    [JsonProperty("playerName")] public string PlayerName { get; set; } = "";
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("entityClass")] public int EntityClass { get; set; }
    [JsonProperty("isModdedSave")] public bool IsModdedSave { get; set; }
    [JsonProperty("isDead")] public bool IsDead { get; set; }
    /// <summary>
    /// Each vector property is initialized with its own new TtpVector3, so changing one response's
    /// Position does not alter another's, and an unset position reads as 0, 0, 0.
    /// </summary>
    [JsonProperty("position")] public TtpVector3 Position { get; set; } = new TtpVector3();
    [JsonProperty("rotation")] public TtpVector3 Rotation { get; set; } = new TtpVector3();
    [JsonProperty("homePosition")] public TtpVector3 HomePosition { get; set; } = new TtpVector3();
    [JsonProperty("markerPosition")] public TtpVector3 MarkerPosition { get; set; } = new TtpVector3();
    [JsonProperty("rentedVmPosition")] public TtpVector3 RentedVmPosition { get; set; } = new TtpVector3();
    [JsonProperty("lastSpawnPosition")] public TtpVector3 LastSpawnPosition { get; set; } = new TtpVector3();
    [JsonProperty("lastSpawnHeading")] public float LastSpawnHeading { get; set; }
    [JsonProperty("markerHidden")] public bool MarkerHidden { get; set; }
    [JsonProperty("crouchLocked")] public bool CrouchLocked { get; set; }
    [JsonProperty("selectedInventorySlot")] public int SelectedInventorySlot { get; set; }
    [JsonProperty("spawnPointCount")] public int SpawnPointCount { get; set; }
    [JsonProperty("spawnPoints")] public TtpVector3[] SpawnPoints { get; set; } = Array.Empty<TtpVector3>();
    /// <summary>
    /// Each stat comes with its maximum, so a bar can be drawn as a ratio: Health 75 of MaxHealth
    /// 150 is 50%. A maximum of 0 must be checked before dividing.
    /// </summary>
    [JsonProperty("health")] public float Health { get; set; }
    [JsonProperty("maxHealth")] public float MaxHealth { get; set; }
    [JsonProperty("stamina")] public float Stamina { get; set; }
    [JsonProperty("maxStamina")] public float MaxStamina { get; set; }
    [JsonProperty("food")] public float Food { get; set; }
    [JsonProperty("maxFood")] public float MaxFood { get; set; }
    [JsonProperty("water")] public float Water { get; set; }
    [JsonProperty("maxWater")] public float MaxWater { get; set; }
    [JsonProperty("coreTemperature")] public float CoreTemperature { get; set; }
    /// <summary>
    /// Life and play totals are longs, so they do not overflow where an int would, past about 2.1
    /// billion.
    /// </summary>
    [JsonProperty("currentLifeMinutes")] public long CurrentLifeMinutes { get; set; }
    [JsonProperty("longestLifeMinutes")] public long LongestLifeMinutes { get; set; }
    [JsonProperty("totalTimePlayedMinutes")] public long TotalTimePlayedMinutes { get; set; }
    [JsonProperty("totalItemsCrafted")] public long TotalItemsCrafted { get; set; }
    [JsonProperty("playerKills")] public int PlayerKills { get; set; }
    [JsonProperty("zombieKills")] public int ZombieKills { get; set; }
    [JsonProperty("deaths")] public int Deaths { get; set; }
    [JsonProperty("score")] public int Score { get; set; }
    /// <summary>
    /// A float, unlike the double of TtpStatEntry.DistanceWalked. Integers above 16,777,216 are not
    /// all exact in a float, so very large distances lose their last digits.
    /// </summary>
    [JsonProperty("distanceWalked")] public float DistanceWalked { get; set; }
    [JsonProperty("deathUpdateTime")] public int DeathUpdateTime { get; set; }
    [JsonProperty("selectedSpawnPointKey")] public long SelectedSpawnPointKey { get; set; }
    /// <summary>
    /// These two are strings rather than numbers, so the reader must parse them and pick the
    /// numeric type itself; both default to "".
    /// </summary>
    [JsonProperty("gameStageBornAtWorldTime")] public string GameStageBornAtWorldTime { get; set; } = "";
    [JsonProperty("rentalEndTime")] public string RentalEndTime { get; set; } = "";
    [JsonProperty("rentalEndDay")] public int RentalEndDay { get; set; }
    [JsonProperty("challengeCount")] public int ChallengeCount { get; set; }
    [JsonProperty("challenges")] public TtpChallenge[] Challenges { get; set; } = Array.Empty<TtpChallenge>();
    [JsonProperty("alreadyCraftedCount")] public int AlreadyCraftedCount { get; set; }
    [JsonProperty("unlockedRecipes")] public string[] UnlockedRecipes { get; set; } = Array.Empty<string>();
    [JsonProperty("favoriteRecipes")] public string[] FavoriteRecipes { get; set; } = Array.Empty<string>();
    [JsonProperty("favoriteShapes")] public string[] FavoriteShapes { get; set; } = Array.Empty<string>();
    [JsonProperty("favoriteCreativeStackCount")] public int FavoriteCreativeStackCount { get; set; }
    [JsonProperty("favoriteShapeCount")] public int FavoriteShapeCount { get; set; }
    [JsonProperty("craftQueueCount")] public int CraftQueueCount { get; set; }
    [JsonProperty("craftQueue")] public TtpCraftQueueItem[] CraftQueue { get; set; } = Array.Empty<TtpCraftQueueItem>();
    /// <summary>
    /// These three arrays use the same TtpItemSlot shape as PlayerInventoryResponse, so one
    /// renderer can show both a saved and a live inventory.
    /// </summary>
    [JsonProperty("beltItems")] public TtpItemSlot[] BeltItems { get; set; } = Array.Empty<TtpItemSlot>();
    [JsonProperty("bagItems")] public TtpItemSlot[] BagItems { get; set; } = Array.Empty<TtpItemSlot>();
    [JsonProperty("equipmentItems")] public TtpItemSlot[] EquipmentItems { get; set; } = Array.Empty<TtpItemSlot>();
    /// <summary>
    /// The one nullable item slot here: it stays null when the key is absent, while the slot arrays
    /// default to empty.
    /// </summary>
    [JsonProperty("dragAndDropItem")] public TtpItemSlot? DragAndDropItem { get; set; }
    [JsonProperty("progressionBytes")] public long ProgressionBytes { get; set; }
    [JsonProperty("buffBytes")] public long BuffBytes { get; set; }
    [JsonProperty("stealthBytes")] public long StealthBytes { get; set; }
    [JsonProperty("entityDataBytes")] public long EntityDataBytes { get; set; }
    [JsonProperty("malformedCVarCount")] public int MalformedCVarCount { get; set; }
    [JsonProperty("waypoints")] public TtpWaypoint[] Waypoints { get; set; } = Array.Empty<TtpWaypoint>();
    /// <summary>
    /// Uses the same TtpWaypoint shape as Waypoints, and each entry's IsEntityTracker flag marks
    /// its kind, so the two arrays stay distinguishable when merged.
    /// </summary>
    [JsonProperty("entityTrackers")] public TtpWaypoint[] EntityTrackers { get; set; } = Array.Empty<TtpWaypoint>();
    [JsonProperty("quests")] public TtpQuest[] Quests { get; set; } = Array.Empty<TtpQuest>();
    [JsonProperty("ownedEntities")] public TtpOwnedEntity[] OwnedEntities { get; set; } = Array.Empty<TtpOwnedEntity>();
    /// <summary>
    /// These use narrow types: ProgressionVersion is a byte (0..255), and Level and SkillPoints are
    /// ushort (0..65535). A JSON number outside those ranges cannot be read back into them, while
    /// XpToNextLevel and XpDeficit are full ints.
    /// </summary>
    [JsonProperty("progressionVersion")] public byte ProgressionVersion { get; set; }
    [JsonProperty("level")] public ushort Level { get; set; }
    [JsonProperty("xpToNextLevel")] public int XpToNextLevel { get; set; }
    [JsonProperty("skillPoints")] public ushort SkillPoints { get; set; }
    [JsonProperty("xpDeficit")] public int XpDeficit { get; set; }
    [JsonProperty("progression")] public TtpProgressionEntry[] Progression { get; set; } = Array.Empty<TtpProgressionEntry>();
    /// <summary>
    /// A non-null string separate from Error, so a response can report Found with a readable file
    /// yet a failed progression section; check ProgressionParseError != "" before trusting
    /// Progression.
    /// </summary>
    [JsonProperty("progressionParseError")] public string ProgressionParseError { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Like PlayerPerk, but with CostForNextLevel and without Category or BookItem; Level and MaxLevel
/// are ints defaulting to 0.
/// </summary>
public sealed class TtpProgressionEntry
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("localName")] public string LocalName { get; set; } = "";
    [JsonProperty("level")] public int Level { get; set; }
    [JsonProperty("costForNextLevel")] public int CostForNextLevel { get; set; }
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("maxLevel")] public int MaxLevel { get; set; }
    [JsonProperty("parent")] public string Parent { get; set; } = "";
    [JsonProperty("iconName")] public string IconName { get; set; } = "";
    [JsonProperty("desc")] public string Desc { get; set; } = "";
}

/// <summary>
/// The full item shape. Array position is not slot position; Index places the item. UseTimes is a
/// float while MaxUseTimes is an int, and UsesLeftPercent is sent as its own float rather than left
/// for the reader to compute.
/// </summary>
public sealed class TtpItemSlot
{
    [JsonProperty("index")] public int Index { get; set; }
    [JsonProperty("count")] public int Count { get; set; }
    [JsonProperty("typeId")] public int TypeId { get; set; }
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("quality")] public int Quality { get; set; }
    [JsonProperty("useTimes")] public float UseTimes { get; set; }
    [JsonProperty("maxUseTimes")] public int MaxUseTimes { get; set; }
    [JsonProperty("usesLeftPercent")] public float UsesLeftPercent { get; set; }
    [JsonProperty("activated")] public int Activated { get; set; }
    [JsonProperty("selectedAmmoTypeIndex")] public int SelectedAmmoTypeIndex { get; set; }
    [JsonProperty("ammoTypes")] public string[] AmmoTypes { get; set; } = Array.Empty<string>();
    [JsonProperty("maxAmmoCount")] public int MaxAmmoCount { get; set; }
    [JsonProperty("meta")] public int Meta { get; set; }
    [JsonProperty("seed")] public int Seed { get; set; }
    [JsonProperty("stats")] public TtpItemStat[] Stats { get; set; } = Array.Empty<TtpItemStat>();
    /// <summary>
    /// The mod arrays sit beside separate slot counts, and each TtpItemMod carries its own Slot, so
    /// a sparse array can still be laid out against the full count.
    /// </summary>
    [JsonProperty("modifications")] public TtpItemMod[] Modifications { get; set; } = Array.Empty<TtpItemMod>();
    [JsonProperty("modSlotCount")] public int ModSlotCount { get; set; }
    [JsonProperty("cosmeticMods")] public TtpItemMod[] CosmeticMods { get; set; } = Array.Empty<TtpItemMod>();
    [JsonProperty("cosmeticModSlotCount")] public int CosmeticModSlotCount { get; set; }
    /// <summary>
    /// Metadata values arrive as strings with a Type name beside them, so the reader converts Value
    /// according to Type.
    /// </summary>
    [JsonProperty("metadata")] public TtpItemMetadata[] Metadata { get; set; } = Array.Empty<TtpItemMetadata>();
}

/// <summary>
/// Serves both as a mod inside an item and as TtpCraftQueueItem.RepairItem; it holds no stats or
/// nested mods.
/// </summary>
public sealed class TtpItemMod
{
    [JsonProperty("slot")] public int Slot { get; set; }
    [JsonProperty("typeId")] public int TypeId { get; set; }
    [JsonProperty("itemName")] public string ItemName { get; set; } = "";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
    [JsonProperty("quality")] public int Quality { get; set; }
}

public sealed class TtpItemStat
{
    [JsonProperty("type")] public string Type { get; set; } = "";
    [JsonProperty("boosted")] public bool Boosted { get; set; }
    [JsonProperty("value")] public int Value { get; set; }
}

public sealed class TtpItemMetadata
{
    [JsonProperty("key")] public string Key { get; set; } = "";
    [JsonProperty("type")] public string Type { get; set; } = "";
    [JsonProperty("value")] public string Value { get; set; } = "";
}

public sealed class TtpCraftQueueItem
{
    [JsonProperty("index")] public int Index { get; set; }
    [JsonProperty("recipeName")] public string RecipeName { get; set; } = "";
    [JsonProperty("outputCount")] public int OutputCount { get; set; }
    [JsonProperty("multiplier")] public int Multiplier { get; set; }
    [JsonProperty("isCrafting")] public bool IsCrafting { get; set; }
    /// <summary>
    /// CraftingTimeLeft and OneItemCraftTime are floats whose unit the type does not state.
    /// RepairItem is nullable and AmountToRepair defaults to 0.
    /// </summary>
    [JsonProperty("craftingTimeLeft")] public float CraftingTimeLeft { get; set; }
    [JsonProperty("oneItemCraftTime")] public float OneItemCraftTime { get; set; }
    [JsonProperty("quality")] public int Quality { get; set; }
    [JsonProperty("startingEntityId")] public int StartingEntityId { get; set; }
    [JsonProperty("amountToRepair")] public int AmountToRepair { get; set; }
    [JsonProperty("repairItem")] public TtpItemMod? RepairItem { get; set; }
}

/// <summary>
/// One type serves both waypoints and entity trackers; EntityId and EntityType default to 0 and ""
/// when unset.
/// </summary>
public sealed class TtpWaypoint
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("icon")] public string Icon { get; set; } = "";
    [JsonProperty("position")] public TtpVector3 Position { get; set; } = new TtpVector3();
    [JsonProperty("tracked")] public bool Tracked { get; set; }
    [JsonProperty("hiddenOnCompass")] public bool HiddenOnCompass { get; set; }
    [JsonProperty("hiddenOnMap")] public bool HiddenOnMap { get; set; }
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("entityType")] public string EntityType { get; set; } = "";
    [JsonProperty("isEntityTracker")] public bool IsEntityTracker { get; set; }
}

public sealed class TtpQuest
{
    /// <summary>
    /// Id, Phase and QuestCode line up with QuestRemoveRequest's QuestId, Phase and QuestCode, so
    /// an entry from Quests can fill a removal request directly. State is a string, not an enum.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("phase")] public int Phase { get; set; }
    [JsonProperty("questCode")] public int QuestCode { get; set; }
    [JsonProperty("sharedOwnerId")] public int SharedOwnerId { get; set; }
    [JsonProperty("position")] public TtpVector3 Position { get; set; } = new TtpVector3();
}

/// <summary>
/// Check HasLastKnownPosition before reading LastKnownPosition: the position defaults to a zero
/// vector, so it cannot by itself show whether a position is known. PositionSource is a free
/// string.
/// </summary>
public sealed class TtpOwnedEntity
{
    [JsonProperty("entityId")] public int EntityId { get; set; }
    [JsonProperty("classId")] public int ClassId { get; set; }
    [JsonProperty("hasLastKnownPosition")] public bool HasLastKnownPosition { get; set; }
    [JsonProperty("lastKnownPosition")] public TtpVector3 LastKnownPosition { get; set; } = new TtpVector3();
    [JsonProperty("className")] public string ClassName { get; set; } = "";
    [JsonProperty("displayName")] public string DisplayName { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("positionSource")] public string PositionSource { get; set; } = "";
}

/// <summary>
/// Floats rather than ints, unlike the prefab and workshop coordinates, so values can carry
/// fractions.
/// </summary>
public sealed class TtpVector3
{
    [JsonProperty("x")] public float X { get; set; }
    [JsonProperty("y")] public float Y { get; set; }
    [JsonProperty("z")] public float Z { get; set; }
}

public sealed class TtpChallenge
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("title")] public string Title { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("iconName")] public string IconName { get; set; } = "";
    /// <summary>
    /// Group and category each come as a name string and a title string, all defaulting to "".
    /// </summary>
    [JsonProperty("groupName")] public string GroupName { get; set; } = "";
    [JsonProperty("groupTitle")] public string GroupTitle { get; set; } = "";
    [JsonProperty("categoryName")] public string CategoryName { get; set; } = "";
    [JsonProperty("categoryTitle")] public string CategoryTitle { get; set; } = "";
    [JsonProperty("state")] public string State { get; set; } = "";
    [JsonProperty("tracked")] public bool Tracked { get; set; }
    [JsonProperty("autoCompleted")] public bool AutoCompleted { get; set; }
    /// <summary>
    /// FillAmount is a float, and State is a string rather than an enum.
    /// </summary>
    [JsonProperty("fillAmount")] public float FillAmount { get; set; }
    [JsonProperty("objectives")] public TtpChallengeObjective[] Objectives { get; set; } = Array.Empty<TtpChallengeObjective>();
}

public sealed class TtpChallengeObjective
{
    [JsonProperty("type")] public string Type { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("status")] public string Status { get; set; } = "";
    /// <summary>
    /// Current and Maximum give progress as counts, such as 3 of 10. Complete is sent as its own
    /// flag rather than derived from them.
    /// </summary>
    [JsonProperty("current")] public int Current { get; set; }
    [JsonProperty("maximum")] public int Maximum { get; set; }
    [JsonProperty("complete")] public bool Complete { get; set; }
}

/// <summary>
/// Nothing is written unless Confirmation is exactly "EDIT OFFLINE TTP".
/// </summary>
public sealed class TtpEditRequest
{
    [JsonProperty("confirmation")] public string Confirmation { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Field names what to change, and Values carries the new data as strings, so numbers and flags
    /// arrive as text for the handler to parse. Values defaults to an empty array.
    /// </summary>
    [JsonProperty("field")] public string Field { get; set; } = "";
    [JsonProperty("values")] public string[] Values { get; set; } = Array.Empty<string>();
}

public sealed class TtpEditResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    [JsonProperty("field")] public string Field { get; set; } = "";
    /// <summary>
    /// The response returns one Value string, although the request sends an array. FileVersion and
    /// BackupFileName describe the written file.
    /// </summary>
    [JsonProperty("value")] public string Value { get; set; } = "";
    [JsonProperty("backupFileName")] public string BackupFileName { get; set; } = "";
    [JsonProperty("fileVersion")] public int FileVersion { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class TtpResetPreviewRequest
{
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    /// <summary>
    /// Kind is a free string passed through as given; the response echoes it in its own Kind.
    /// </summary>
    [JsonProperty("kind")] public string Kind { get; set; } = "";
}

/// <summary>
/// Fingerprint names the save state the preview saw; an execute passes it back as
/// ExpectedFingerprint.
/// </summary>
public sealed class TtpResetPreviewResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("reason")] public string Reason { get; set; } = "";
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    /// <summary>
    /// Ok and Supported are separate, so a preview can succeed while reporting that the Kind is not
    /// supported. AffectedCount and Summary describe what the preview found.
    /// </summary>
    [JsonProperty("supported")] public bool Supported { get; set; }
    [JsonProperty("affectedCount")] public int AffectedCount { get; set; }
    [JsonProperty("summary")] public string Summary { get; set; } = "";
    [JsonProperty("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonProperty("fileVersion")] public int FileVersion { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Nothing is reset unless Confirmation is exactly "RESET OFFLINE TTP".
/// </summary>
public sealed class TtpResetExecuteRequest
{
    /// <summary>
    /// Confirmation must match exactly, so a differently cased phrase such as "reset offline ttp"
    /// fails. ExpectedFingerprint defaults to "", so a request that omits it carries an empty
    /// string rather than the preview's value.
    /// </summary>
    [JsonProperty("confirmation")] public string Confirmation { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("expectedFingerprint")] public string ExpectedFingerprint { get; set; } = "";
}

public sealed class TtpResetExecuteResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("kind")] public string Kind { get; set; } = "";
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    /// <summary>
    /// BeforeCount and AfterCount report the effect: 12 before and 3 after means 9 entries went.
    /// Fingerprint is returned again after the write, and BackupFileName has the same field name a
    /// restore request sends.
    /// </summary>
    [JsonProperty("beforeCount")] public int BeforeCount { get; set; }
    [JsonProperty("afterCount")] public int AfterCount { get; set; }
    [JsonProperty("backupFileName")] public string BackupFileName { get; set; } = "";
    [JsonProperty("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Nothing is restored unless Confirmation is exactly "RESTORE OFFLINE TTP".
/// </summary>
public sealed class TtpResetRestoreRequest
{
    [JsonProperty("confirmation")] public string Confirmation { get; set; } = "";
    [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    [JsonProperty("backupFileName")] public string BackupFileName { get; set; } = "";
}

public sealed class TtpResetRestoreResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("stem")] public string Stem { get; set; } = "";
    /// <summary>
    /// Two backup names come back: RestoredBackupFileName names the backup that was put back, and
    /// PreRestoreBackupFileName names a further backup, which a later restore request can carry in
    /// its own BackupFileName.
    /// </summary>
    [JsonProperty("restoredBackupFileName")] public string RestoredBackupFileName { get; set; } = "";
    [JsonProperty("preRestoreBackupFileName")] public string PreRestoreBackupFileName { get; set; } = "";
    [JsonProperty("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}
