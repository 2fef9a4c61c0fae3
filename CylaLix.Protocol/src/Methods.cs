/*
 * Defines the JSON message shapes for a set of named protocol methods. Request types either push
 * configuration to the server (vehicle cleanup, ghost reaper, claims, anti-cheat, blood moon
 * spawner, world protection, market policy) or carry query parameters, and response types carry
 * host, world, item, icon, party, player and quest-POI data back. Each property is bound to an
 * explicit camelCase wire key through JsonProperty, so the key strings, not the C# names, are the
 * contract with the other end. Property initializers supply the values Newtonsoft.Json leaves in
 * place when a key is absent, which is why many flags default to true and arrays to empty rather
 * than null. The types hold no behavior and share no state, apart from the icon paging pair, whose
 * cursor the caller must feed back.
 */
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Request DTO for <c>syncVehicleCleanup</c>.
    /// </summary>
    public sealed class SyncVehicleCleanupRequest
    {
        /// <summary>
        /// There is no initializer, so a payload that omits this key leaves it false. The
        /// autosorter guard flags further down behave the opposite way.
        /// </summary>
        [JsonProperty("vehiclesRemoveOnRestart")]
        public bool VehiclesRemoveOnRestart { get; set; }

        /// <summary>Camera Drones get the same restart cleanup independently.</summary>
        [JsonProperty("dronesRemoveOnRestart")]
        public bool DronesRemoveOnRestart { get; set; }

        /// <summary>
        /// Defaults to false, so the sorter stays off unless the sender sets the key. The tuning
        /// fields below keep their own defaults whatever this flag holds.
        /// </summary>
        [JsonProperty("autoSorterEnabled")]
        public bool AutoSorterEnabled { get; set; }

        [JsonProperty("autoSorterDebugLogging")]
        public bool AutoSorterDebugLogging { get; set; }

        /// <summary>
        /// Defaults to 20 when the key is missing. An explicit 0 or negative number is stored
        /// exactly as sent, because nothing in this type clamps it.
        /// </summary>
        [JsonProperty("autoSorterHorizontalRange")]
        public int AutoSorterHorizontalRange { get; set; } = 20;

        [JsonProperty("autoSorterVerticalRange")]
        public int AutoSorterVerticalRange { get; set; } = 20;

        /// <summary>
        /// This and the next two guards default to true, so an omitted key gives the restrictive
        /// setting and only an explicit false turns one off. For example,
        /// {"autoSorterEnabled":true} deserializes with all three guards on, both ranges at 20 and
        /// 24 containers per frame.
        /// </summary>
        [JsonProperty("autoSorterPreventCrossClaimTransfers")]
        public bool AutoSorterPreventCrossClaimTransfers { get; set; } = true;

        [JsonProperty("autoSorterRequireOwnerOrMutualAlly")]
        public bool AutoSorterRequireOwnerOrMutualAlly { get; set; } = true;

        [JsonProperty("autoSorterStrictLockMatching")]
        public bool AutoSorterStrictLockMatching { get; set; } = true;

        /// <summary>
        /// Defaults to 24 when absent. No lower or upper bound is applied here, so 0 is accepted as
        /// sent.
        /// </summary>
        [JsonProperty("autoSorterContainersPerFrame")]
        public int AutoSorterContainersPerFrame { get; set; } = 24;

        [JsonProperty("autoSorterNotifyPlayer")]
        public bool AutoSorterNotifyPlayer { get; set; } = true;
    }

    /// <summary>Request DTO for ghostReaper.</summary>
    public sealed class SyncGhostReaperRequest
    {
        /// <summary>
        /// An empty object {} deserializes to Enabled true and GraceSeconds 90. The reaper is
        /// therefore on unless the sender explicitly sends "enabled": false.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Whole seconds held in an int with no range check, so 0 or a negative value passes
        /// through unchanged.
        /// </summary>
        [JsonProperty("graceSeconds")]
        public int GraceSeconds { get; set; } = 90;
    }


    /// <summary>
    /// Request DTO for <c>syncClaims</c>: the full claim set.
    /// </summary>
    public sealed class SyncClaimsRequest
    {
        /// <summary>
        /// Starts as an empty array, so a payload without "claims" yields zero claims rather than
        /// null. An explicit "claims": null would still assign null, because Newtonsoft includes
        /// JSON nulls by default when deserializing.
        /// </summary>
        [JsonProperty("claims")]
        public ClaimDto[] Claims { get; set; } = System.Array.Empty<ClaimDto>();
    }

    /// <summary>
    /// Request DTO for <c>syncAntiCheat</c>. Carries the anti-cheat
    /// configuration.
    /// </summary>
    public sealed class SyncAntiCheatRequest
    {
        /// <summary>
        /// The flying, god and spectator groups each pair an enabled flag with a command string
        /// that defaults to empty and an int admin-level field that defaults to 0.
        /// </summary>
        [JsonProperty("flyingEnabled")] public bool FlyingEnabled { get; set; }
        [JsonProperty("flyingCommand")] public string FlyingCommand { get; set; } = "";
        /// <summary>
        /// There is no initializer, so an omitted key gives a trigger height of 0.
        /// </summary>
        [JsonProperty("flyingTriggerHeight")] public int FlyingTriggerHeight { get; set; }
        [JsonProperty("flyingMaxAdminLevel")] public int FlyingMaxAdminLevel { get; set; }

        [JsonProperty("levelJumpEnabled")] public bool LevelJumpEnabled { get; set; }
        /// <summary>
        /// Defaults to 2 when the key is absent. It is the only field in the level-jump group with
        /// a non-zero default.
        /// </summary>
        [JsonProperty("levelJumpTrigger")] public int LevelJumpTrigger { get; set; } = 2;
        [JsonProperty("levelJumpCommand")] public string LevelJumpCommand { get; set; } = "";
        /// <summary>
        /// The level-jump and damage groups use an ExcludeAdmin key where other groups use
        /// MaxAdminLevel. Both are plain ints, and the wire key must match the spelling used here.
        /// </summary>
        [JsonProperty("levelJumpExcludeAdmin")] public int LevelJumpExcludeAdmin { get; set; }

        [JsonProperty("damageEnabled")] public bool DamageEnabled { get; set; }
        /// <summary>
        /// The minimum damage amount defaults to 5000 when the key is omitted.
        /// </summary>
        [JsonProperty("damageMinAmount")] public int DamageMinAmount { get; set; } = 5000;
        [JsonProperty("damageCommand")] public string DamageCommand { get; set; } = "";
        [JsonProperty("damageExcludeAdmin")] public int DamageExcludeAdmin { get; set; }

        [JsonProperty("godEnabled")] public bool GodEnabled { get; set; }
        [JsonProperty("godCommand")] public string GodCommand { get; set; } = "";
        [JsonProperty("godMaxAdminLevel")] public int GodMaxAdminLevel { get; set; }

        [JsonProperty("spectatorEnabled")] public bool SpectatorEnabled { get; set; }
        [JsonProperty("spectatorCommand")] public string SpectatorCommand { get; set; } = "";
        [JsonProperty("spectatorMaxAdminLevel")] public int SpectatorMaxAdminLevel { get; set; }

        [JsonProperty("movementEnabled")] public bool MovementEnabled { get; set; }
        /// <summary>
        /// By default the speed cap is 25 and the teleport distance is 250, both floats, with the
        /// movement grace period at 10. Units follow the key names.
        /// </summary>
        [JsonProperty("speedMaxMetersPerSecond")] public float SpeedMaxMetersPerSecond { get; set; } = 25f;
        [JsonProperty("teleportDistanceMeters")] public float TeleportDistanceMeters { get; set; } = 250f;
        [JsonProperty("movementGraceSeconds")] public int MovementGraceSeconds { get; set; } = 10;
        /// <summary>
        /// Movement carries two separate command strings, one for speed and one for teleport. Both
        /// default to empty.
        /// </summary>
        [JsonProperty("speedCommand")] public string SpeedCommand { get; set; } = "";
        [JsonProperty("teleportCommand")] public string TeleportCommand { get; set; } = "";
        [JsonProperty("movementMaxAdminLevel")] public int MovementMaxAdminLevel { get; set; }

        [JsonProperty("invalidItemEnabled")] public bool InvalidItemEnabled { get; set; }
        /// <summary>
        /// The list starts empty, so an absent key means no names are listed.
        /// </summary>
        [JsonProperty("invalidItemNames")] public string[] InvalidItemNames { get; set; } = System.Array.Empty<string>();

        [JsonProperty("invalidBuffEnabled")] public bool InvalidBuffEnabled { get; set; }
        /// <summary>
        /// Like the item list, the buff name list starts empty, and each list has its own enabled
        /// flag just above it.
        /// </summary>
        [JsonProperty("invalidBuffNames")] public string[] InvalidBuffNames { get; set; } = System.Array.Empty<string>();

        /// <summary>
        /// One inventoryBuff-named admin level and timing set follows the separate item and buff
        /// lists. Defaults are a poll of 10 seconds, a grace of 15 seconds and 2 confirmation
        /// samples.
        /// </summary>
        [JsonProperty("inventoryBuffMaxAdminLevel")] public int InventoryBuffMaxAdminLevel { get; set; }
        [JsonProperty("inventoryBuffPollSeconds")] public int InventoryBuffPollSeconds { get; set; } = 10;
        [JsonProperty("inventoryBuffGraceSeconds")] public int InventoryBuffGraceSeconds { get; set; } = 15;
        [JsonProperty("inventoryBuffConfirmationSamples")] public int InventoryBuffConfirmationSamples { get; set; } = 2;

        /// <summary>
        /// DebounceSeconds is in seconds while PollIntervalMs is in milliseconds, with defaults of
        /// 10 s and 1000 ms. A value meant for one must not be copied into the other unconverted.
        /// </summary>
        [JsonProperty("debounceSeconds")] public int DebounceSeconds { get; set; } = 10;
        [JsonProperty("pollIntervalMs")] public int PollIntervalMs { get; set; } = 1000;

        /// <summary>Per-detection-type platformId exemption lists.</summary>
        [JsonProperty("flyingExemptIds")] public string[] FlyingExemptIds { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// There are seven exemption lists, one per detection group, and invalid item and invalid
        /// buff share the inventoryBuff list. Each starts as an empty array, so omitting a key
        /// means no exemptions.
        /// </summary>
        [JsonProperty("damageExemptIds")] public string[] DamageExemptIds { get; set; } = System.Array.Empty<string>();
        [JsonProperty("levelJumpExemptIds")] public string[] LevelJumpExemptIds { get; set; } = System.Array.Empty<string>();
        [JsonProperty("godExemptIds")] public string[] GodExemptIds { get; set; } = System.Array.Empty<string>();
        [JsonProperty("spectatorExemptIds")] public string[] SpectatorExemptIds { get; set; } = System.Array.Empty<string>();
        [JsonProperty("movementExemptIds")] public string[] MovementExemptIds { get; set; } = System.Array.Empty<string>();
        [JsonProperty("inventoryBuffExemptIds")] public string[] InventoryBuffExemptIds { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Request DTO for <c>bloodMoonSpawner</c>. Carries the Blood Moon
    /// wave-spawn config.
    /// </summary>
    public sealed class SyncBloodMoonSpawnerRequest
    {
        /// <summary>When true, the carried scale fields replace the
        /// server's baseline.</summary>
        [JsonProperty("override")]
        public bool Override { get; set; }

        /// <summary>
        /// Defaults to 2 per player, and ScaleToOnlinePlayers defaults to true. Override has no
        /// initializer and stays false when omitted, so a payload that sets only these values does
        /// not ask for them to replace the baseline.
        /// </summary>
        [JsonProperty("enemyCountPerPlayer")]
        public int EnemyCountPerPlayer { get; set; } = 2;

        [JsonProperty("scaleToOnlinePlayers")]
        public bool ScaleToOnlinePlayers { get; set; } = true;

        /// <summary>
        /// AddMaxAlive defaults to 0 and DespawnAllOnStart to false, so neither changes anything
        /// unless the sender sets it.
        /// </summary>
        [JsonProperty("addMaxAlive")]
        public int AddMaxAlive { get; set; }

        [JsonProperty("despawnAllOnStart")]
        public bool DespawnAllOnStart { get; set; }
    }

    /// <summary>
    /// Request DTO for <c>syncWorldProtection</c>.
    /// </summary>
    public sealed class SyncWorldProtectionRequest
    {
        // Land-claim protection knobs.

        /// <summary>Auto-locks doors placed inside a claim.</summary>
        [JsonProperty("claimAutoLockDoors")]
        public bool ClaimAutoLockDoors { get; set; }

        /// <summary>Same as doors but for workstations.</summary>
        [JsonProperty("claimAutoLockWorkstations")]
        public bool ClaimAutoLockWorkstations { get; set; }

        /// <summary>Vehicles inside a claim default to locked.</summary>
        [JsonProperty("claimAutoLockVehicles")]
        public bool ClaimAutoLockVehicles { get; set; }

        /// <summary>
        /// An int rather than a bool like its neighbours, so the wire value must be a number. It
        /// defaults to 0 when absent.
        /// </summary>
        [JsonProperty("preventFallingBlocks")]
        public int PreventFallingBlocks { get; set; }

        // POI-protection knobs.

        [JsonProperty("questPoiProtection")]
        public bool QuestPoiProtection { get; set; }

        /// <summary>
        /// Both POI protection flags default to false and the radius to 0, so POI protection is off
        /// unless the sender enables it.
        /// </summary>
        [JsonProperty("allPoiProtection")]
        public bool AllPoiProtection { get; set; }

        [JsonProperty("poiProtectionRadius")]
        public int PoiProtectionRadius { get; set; }

        /// <summary>
        /// The default text begins and ends with bracketed tags that travel as part of the string.
        /// A sender that overrides the message must include such tags itself if it wants them.
        /// </summary>
        [JsonProperty("poiLcbMessage")]
        public string PoiLcbMessage { get; set; } =
            "[F7FE2E]This is a POI - you can't place a land claim here. LCB returned.[-]";

        /// <summary>
        /// Defaults to a tagged string in the same form as the land-claim message, with the same
        /// rule for overrides.
        /// </summary>
        [JsonProperty("poiBedMessage")]
        public string PoiBedMessage { get; set; } =
            "[F7FE2E]This is a POI - you can't place a bedroll here. Bedroll returned.[-]";

        // Sleeper spawn controls.

        [JsonProperty("disableSleeperRespawn")]
        public bool DisableSleeperRespawn { get; set; }

        /// <summary>
        /// Both sleeper switches default to false. They are independent keys, so setting the
        /// bloodmoon-only one does not change the other.
        /// </summary>
        [JsonProperty("disableSleepers")]
        public bool DisableSleepers { get; set; }

        [JsonProperty("disableSleepersBloodmoonOnly")]
        public bool DisableSleepersBloodmoonOnly { get; set; }
    }

    /// <summary>
    /// Response DTO for <c>getHostInfo</c>. Lightweight host vitals.
    /// </summary>
    public sealed class HostInfoResponse
    {
        /// <summary>
        /// Each field here is a plain value filled by the responder. The string fields start as "",
        /// so an unset one is serialized as an empty string rather than null.
        /// </summary>
        [JsonProperty("cpuCores")] public int CpuCores { get; set; }
        [JsonProperty("cpuPct")] public double CpuPct { get; set; }
        [JsonProperty("processRamMb")] public double ProcessRamMb { get; set; }
        [JsonProperty("systemRamUsedMb")] public double SystemRamUsedMb { get; set; }
        [JsonProperty("systemRamTotalMb")] public double SystemRamTotalMb { get; set; }
        /// <summary>
        /// A long count of seconds. The separate ProcessUptime string below is a second
        /// representation, and the two are not linked by any code here.
        /// </summary>
        [JsonProperty("processUptimeSec")] public long ProcessUptimeSec { get; set; }
        [JsonProperty("machineName")] public string MachineName { get; set; } = "";
        [JsonProperty("os")] public string Os { get; set; } = "";
        [JsonProperty("runtime")] public string Runtime { get; set; } = "";
        [JsonProperty("processUptime")] public string ProcessUptime { get; set; } = "";
    }

    /// <summary>
    /// Response DTO for <c>getWorldStats</c>.
    /// </summary>
    public sealed class WorldStatsResponse
    {
        /// <summary>
        /// WorldReady starts false, so a default-constructed response reports the world as not
        /// ready.
        /// </summary>
        [JsonProperty("worldReady")] public bool WorldReady { get; set; }
        /// <summary>
        /// With NullValueHandling.Ignore, the worldEpoch key is left out of the serialized JSON
        /// while the value is null. This is the only string here without an "" initializer, so it
        /// starts null and is omitted until set.
        /// </summary>
        [JsonProperty("worldEpoch", NullValueHandling = NullValueHandling.Ignore)]
        public string WorldEpoch { get; set; }
        [JsonProperty("serverFps")] public double ServerFps { get; set; }
        [JsonProperty("onlineCount")] public int OnlineCount { get; set; }
        [JsonProperty("maxPlayers")] public int MaxPlayers { get; set; }
        [JsonProperty("zombieCount")] public int ZombieCount { get; set; }
        [JsonProperty("animalCount")] public int AnimalCount { get; set; }
        [JsonProperty("vehicleCount")] public int VehicleCount { get; set; }
        [JsonProperty("entityTotal")] public int EntityTotal { get; set; }
        [JsonProperty("gameDay")] public int GameDay { get; set; }
        [JsonProperty("gameHour")] public int GameHour { get; set; }
        [JsonProperty("gameMinute")] public int GameMinute { get; set; }
        /// <summary>
        /// Both blood moon counters default to 0, as does isBloodmoonNow's companion frequency when
        /// the responder leaves them unset.
        /// </summary>
        [JsonProperty("nextBloodmoonInDays")] public int NextBloodmoonInDays { get; set; }
        [JsonProperty("bloodmoonFreq")] public int BloodmoonFreq { get; set; }
        [JsonProperty("isBloodmoonNow")] public bool IsBloodmoonNow { get; set; }
        [JsonProperty("gameDifficulty")] public int GameDifficulty { get; set; }
        [JsonProperty("dayNightLengthMin")] public int DayNightLengthMin { get; set; }
        [JsonProperty("serverPort")] public int ServerPort { get; set; }
        /// <summary>
        /// Every string field from here on starts as "", so a partly filled response still
        /// serializes each key.
        /// </summary>
        [JsonProperty("worldName")] public string WorldName { get; set; } = "";
        [JsonProperty("serverName")] public string ServerName { get; set; } = "";
        [JsonProperty("region")] public string Region { get; set; } = "";
        [JsonProperty("gameMode")] public string GameMode { get; set; } = "";
        [JsonProperty("gameWorld")] public string GameWorld { get; set; } = "";
        [JsonProperty("gameVersion")] public string GameVersion { get; set; } = "";
    }

    /// <summary>
    /// Request for <c>getItemCatalog</c>. <see cref="IncludeHidden"/> adds
    /// hidden items.
    /// </summary>
    public sealed class ItemCatalogRequest
    {
        /// <summary>
        /// An empty request {} leaves this false.
        /// </summary>
        [JsonProperty("includeHidden")]
        public bool IncludeHidden { get; set; }
    }

    /// <summary>Response for <c>getItemCatalog</c> (the item-picker feed).</summary>
    public sealed class ItemCatalogResponse
    {
        /// <summary>
        /// The property name says Unix milliseconds, but the wire key is just generatedAt and the
        /// value is a long.
        /// </summary>
        [JsonProperty("generatedAt")] public long GeneratedAtUnixMs { get; set; }
        /// <summary>
        /// Starts empty, so an unfilled response serializes "items": [] rather than null.
        /// </summary>
        [JsonProperty("items")] public ItemEntry[] Items { get; set; } = System.Array.Empty<ItemEntry>();
    }

    /// <summary>One catalog row.</summary>
    public sealed class ItemEntry
    {
        /// <summary>
        /// Several wire keys here differ from the property names: icon maps to IconName, tint to
        /// TintHex and stack to StackSize. Search by the wire key when tracing the JSON.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("localName")] public string LocalName { get; set; } = "";
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("icon")] public string IconName { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("tint")] public string TintHex { get; set; } = "";
        [JsonProperty("isBlock")] public bool IsBlock { get; set; }
        /// <summary>
        /// StackSize defaults to 1, not 0, so an unset row still reports a stack of one.
        /// </summary>
        [JsonProperty("stack")] public int StackSize { get; set; } = 1;
        /// <summary>
        /// HasIcon and HasQuality default to false. Rows report them only when the responder sets
        /// them.
        /// </summary>
        [JsonProperty("hasIcon")] public bool HasIcon { get; set; }
        [JsonProperty("hasQuality")] public bool HasQuality { get; set; }
    }

    /// <summary>Request for <c>getItemIcon</c>.</summary>
    public sealed class ItemIconRequest
    {
        /// <summary>
        /// Defaults to "", so an empty request asks for an empty icon name.
        /// </summary>
        [JsonProperty("iconName")]
        public string IconName { get; set; } = "";
    }

    /// <summary>Response for <c>getItemIcon</c> (PNG bytes as base64).</summary>
    public sealed class ItemIconResponse
    {
        /// <summary>
        /// Found defaults to false and PngBase64 to "", so a not-found reply serializes with an
        /// empty string rather than null.
        /// </summary>
        [JsonProperty("found")] public bool Found { get; set; }
        [JsonProperty("png64")] public string PngBase64 { get; set; } = "";
    }

    /// <summary>Request for <c>getPlayerSkills</c>.</summary>
    public sealed class PlayerSkillsRequest
    {
        /// <summary>
        /// PlatformId and Locale both default to "". An omitted locale arrives as an empty string,
        /// not null.
        /// </summary>
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";

        [JsonProperty("locale")]
        public string Locale { get; set; } = "";
    }

    /// <summary>Request for <c>getPlayerParty</c>.</summary>
    public sealed class PlayerPartyRequest
    {
        /// <summary>PlatformId of the requester.</summary>
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";
    }

    /// <summary>Response for <c>getPlayerParty</c>.</summary>
    public sealed class PlayerPartyResponse
    {
        /// <summary>
        /// Found starts false, so a default-constructed response reports nothing found and has
        /// empty Members and Allies arrays.
        /// </summary>
        [JsonProperty("found")] public bool Found { get; set; }

        /// <summary>True when the platformId resolved to a known player
        /// identity -- distinguishes "resolution failure" from
        /// "resolved but solo".</summary>
        [JsonProperty("identityFound")] public bool IdentityFound { get; set; }

        /// <summary>True when the requester is online on this server.</summary>
        [JsonProperty("online")] public bool Online { get; set; }

        /// <summary>True when the player has at least one online party
        /// member besides self.</summary>
        [JsonProperty("inParty")] public bool InParty { get; set; }

        /// <summary>True when the server's PartySize cap is reached.</summary>
        [JsonProperty("isFull")] public bool IsFull { get; set; }

        /// <summary>
        /// The wire key is isBloodMoonNow with a capital M, while WorldStatsResponse uses
        /// isBloodmoonNow. Code that reads both must use each key as written.
        /// </summary>
        [JsonProperty("isBloodMoonNow")] public bool IsBloodMoonNow { get; set; }

        /// <summary>Online party members.</summary>
        [JsonProperty("members")] public PartyMember[] Members { get; set; } = System.Array.Empty<PartyMember>();

        /// <summary>Allies, named rather than listed by id.</summary>
        [JsonProperty("allies")] public SocialMember[] Allies { get; set; } = System.Array.Empty<SocialMember>();

        /// <summary>"live-only": source tag for the party half.</summary>
        [JsonProperty("partySource")] public string PartySource { get; set; } = "live-only";

        /// <summary>
        /// "current-persisted": ally rows are current persisted facts, not
        /// event history.
        /// </summary>
        [JsonProperty("alliesSource")] public string AlliesSource { get; set; } = "current-persisted";

        /// <summary>Advertised member cap; 8 is the default value.</summary>
        [JsonProperty("memberLimit")] public int MemberLimit { get; set; } = 8;
    }

    /// <summary>Request for <c>partyQuickJoin</c>.</summary>
    public sealed class PartyQuickJoinRequest
    {
        /// <summary>PlatformId of the player requesting the quick join.</summary>
        [JsonProperty("joinerPlatformId")]
        public string JoinerPlatformId { get; set; } = "";

        /// <summary>PlatformId of the player being joined.</summary>
        [JsonProperty("targetPlatformId")]
        public string TargetPlatformId { get; set; } = "";
    }

    /// <summary>Response for <c>partyQuickJoin</c>.</summary>
    public sealed class PartyQuickJoinResponse
    {
        /// <summary>
        /// Ok starts false and Error as "". MemberLimit defaults to 8, the same value
        /// PlayerPartyResponse advertises.
        /// </summary>
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; } = "";
        [JsonProperty("memberCount")] public int MemberCount { get; set; }
        [JsonProperty("memberLimit")] public int MemberLimit { get; set; } = 8;
        [JsonProperty("isFull")] public bool IsFull { get; set; }
    }

    /// <summary>
    /// Request DTO for <c>syncMarketPolicy</c>: mirror of the market
    /// policy terms.
    /// </summary>
    public sealed class SyncMarketPolicyRequest
    {
        /// <summary>
        /// Both modes are free strings, defaulting to "anywhere" and "owner". Any other text
        /// deserializes without error, because no enum restricts it.
        /// </summary>
        [JsonProperty("claimMode")]
        public string ClaimMode { get; set; } = "anywhere";

        [JsonProperty("accessMode")]
        public string AccessMode { get; set; } = "owner";

        /// <summary>
        /// ItemName and ItemDescription default to "" when the sender omits them.
        /// </summary>
        [JsonProperty("itemName")]
        public string ItemName { get; set; } = "";

        [JsonProperty("itemDescription")]
        public string ItemDescription { get; set; } = "";
    }

    /// <summary>A single member of a player's party.</summary>
    public sealed class PartyMember
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        /// <summary>
        /// IsLeader defaults to false, so a member row marks a leader only when the responder sets
        /// it.
        /// </summary>
        [JsonProperty("isLeader")] public bool IsLeader { get; set; }
    }

    /// <summary>Request for <c>getPlayerStats</c>.</summary>
    public sealed class PlayerStatsRequest
    {
        /// <summary>Platform-qualified player id (e.g. "Steam_7656").</summary>
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";
    }

    /// <summary>Response for <c>getPlayerStats</c>.</summary>
    public sealed class PlayerStatsResponse
    {
        // Identity (present if found).
        [JsonProperty("found")] public bool Found { get; set; }
        /// <summary>
        /// Name defaults to "" and Level and GameStage to 0. These are the values seen when Found
        /// is false.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("level")] public int Level { get; set; }
        [JsonProperty("gameStage")] public int GameStage { get; set; }

        // Kills/playtime.
        [JsonProperty("zombieKills")] public int ZombieKills { get; set; }
        [JsonProperty("playerKills")] public int PlayerKills { get; set; }
        [JsonProperty("playtimeMinutes")] public int PlaytimeMinutes { get; set; }

        // Progress.
        [JsonProperty("bloodmoonsSurvived")] public int BloodmoonsSurvived { get; set; }

        /// <summary>
        /// Deaths has no initializer and reads 0 when unset.
        /// </summary>
        [JsonProperty("deaths")] public int Deaths { get; set; }

        // Live supplements.
        [JsonProperty("currentHealth")] public int CurrentHealth { get; set; }
        /// <summary>
        /// Health and stamina are carried as ints, each current value paired with its own max.
        /// </summary>
        [JsonProperty("maxHealth")] public int MaxHealth { get; set; }
        [JsonProperty("currentStamina")] public int CurrentStamina { get; set; }
        [JsonProperty("maxStamina")] public int MaxStamina { get; set; }
        /// <summary>
        /// The position is whole-number coordinates, held in three separate int fields.
        /// </summary>
        [JsonProperty("posX")] public int PosX { get; set; }
        [JsonProperty("posY")] public int PosY { get; set; }
        [JsonProperty("posZ")] public int PosZ { get; set; }
        [JsonProperty("biomeName")] public string BiomeName { get; set; } = "";

        /// <summary>
        /// A bool and a free string describe the same claim situation. The string defaults to ""
        /// and is not derived from the bool here.
        /// </summary>
        [JsonProperty("inOwnLandClaim")] public bool InOwnLandClaim { get; set; }

        [JsonProperty("landClaimRelation")] public string LandClaimRelation { get; set; } = "";

        // Character identity.
        [JsonProperty("variant")] public int Variant { get; set; }
        [JsonProperty("archetype")] public string Archetype { get; set; } = "";
        /// <summary>
        /// IsMale defaults to true, the only character identity field with a non-empty default.
        /// </summary>
        [JsonProperty("isMale")] public bool IsMale { get; set; } = true;
        [JsonProperty("race")] public string Race { get; set; } = "";
        [JsonProperty("hair")] public string Hair { get; set; } = "";
        [JsonProperty("hairColor")] public string HairColor { get; set; } = "";
        [JsonProperty("eyeColor")] public string EyeColor { get; set; } = "";

        // Active buff rows; empty when none are present.
        [JsonProperty("activeBuffs")] public PlayerBuffStatus[] ActiveBuffs { get; set; } = System.Array.Empty<PlayerBuffStatus>();
    }

    /// <summary>One active buff row on a player response.</summary>
    public sealed class PlayerBuffStatus
    {
        [JsonProperty("name")] public string Name { get; set; } = "";

        [JsonProperty("label")] public string Label { get; set; } = "";

        [JsonProperty("description")] public string Description { get; set; } = "";

        /// <summary>
        /// A float number of seconds that defaults to 0 when unset.
        /// </summary>
        [JsonProperty("remainingSeconds")] public float RemainingSeconds { get; set; }
    }

    /// <summary>
    /// Request for <c>resolvePlayerQuestPoi</c>: resolves the POI of the
    /// player's current quest.
    /// </summary>
    public sealed class ResolvePlayerQuestPoiRequest
    {
        /// <summary>Platform-qualified player id, e.g. "Steam_123".</summary>
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
    }

    /// <summary>
    /// Response for <c>resolvePlayerQuestPoi</c>.
    /// </summary>
    public sealed class ResolvePlayerQuestPoiResponse
    {
        /// <summary>
        /// Ok starts false and Error as "". A default-constructed response reads as failure with no
        /// message.
        /// </summary>
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("error")] public string Error { get; set; } = "";

        /// <summary>
        /// PoiKey and PoiName default to "" and are meaningful only alongside Ok.
        /// </summary>
        [JsonProperty("poiKey")] public string PoiKey { get; set; } = "";
        [JsonProperty("poiName")] public string PoiName { get; set; } = "";

        /// <summary>World-coordinate bounds of the POI.</summary>
        [JsonProperty("wBound")] public int WBound { get; set; }
        /// <summary>
        /// All four bounds are ints that default to 0, so an unresolved response carries a
        /// zero-size box at the origin.
        /// </summary>
        [JsonProperty("eBound")] public int EBound { get; set; }
        [JsonProperty("sBound")] public int SBound { get; set; }
        [JsonProperty("nBound")] public int NBound { get; set; }
    }

    /// <summary>
    /// Request DTO for <c>getIconsBulk</c>: pages through the game icon
    /// catalog.
    /// </summary>
    public sealed class IconsBulkRequest
    {
        /// <summary>Global icon-index cursor (0 = start).</summary>
        [JsonProperty("offset")] public int Offset { get; set; }

        /// <summary>Icon names already uploaded -- these are skipped.</summary>
        [JsonProperty("skipNames")] public string[] SkipNames { get; set; } = System.Array.Empty<string>();

        /// <summary>Page size cap in bytes (default 1500000).</summary>
        [JsonProperty("maxBytes")] public int MaxBytes { get; set; } = 1500000;
    }

    /// <summary>Response DTO for <c>getIconsBulk</c>.</summary>
    public sealed class IconsBulkResponse
    {
        /// <summary>
        /// Paging loop: send Offset 0, then resend with Offset set to the returned NextOffset while
        /// HasMore is true. MaxBytes stays at 1500000 unless the caller changes it.
        /// </summary>
        [JsonProperty("items")] public IconItem[] Items { get; set; } = System.Array.Empty<IconItem>();

        /// <summary>Continuation cursor for the next call.</summary>
        [JsonProperty("nextOffset")] public int NextOffset { get; set; }

        /// <summary>True when more icons remain past <see cref="NextOffset"/>.</summary>
        [JsonProperty("hasMore")] public bool HasMore { get; set; }

        /// <summary>
        /// TotalCount is a separate int from Items.Length. A page can hold fewer items than the
        /// total.
        /// </summary>
        [JsonProperty("totalCount")] public int TotalCount { get; set; }
    }

    /// <summary>One exported icon: name + base64-encoded PNG.</summary>
    public sealed class IconItem
    {
        /// <summary>
        /// Both fields default to "", so an unset item serializes empty strings rather than null.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("png64")] public string PngBase64 { get; set; } = "";
    }
}
