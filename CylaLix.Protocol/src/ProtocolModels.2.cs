/*
 * Plain JSON data contracts, mapped with Newtonsoft attributes, for an XUi Studio panel and for a
 * few server requests and replies. The studio types nest: a static snapshot holds arrays of
 * players, blood-moon entries, command cards and text cards, while tabs, actions, quick links and
 * labels describe the panel and point at one another through string ids such as an action's TabId
 * or a quick link's ActionId. Most string and array properties start as empty values or fixed
 * defaults, so JSON that leaves a field out gives that value instead of null. The types hold no
 * logic and share no state.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>Quick-action (button strip) item.</summary>
    public sealed class XuiStudioQuickLinkDto
    {
        /// <summary>Where the action is drawn on the panel.</summary>
        [JsonProperty("slot")] public string Slot { get; set; } = "";

        /// <summary>The action id the quick link refers to.</summary>
        [JsonProperty("actionId")] public string ActionId { get; set; } = "";
    }

    /// <summary>Localised XUi Studio labels.</summary>
    public sealed class XuiStudioLabelsDto
    {
        /// <summary>
        /// Each label maps a camelCase JSON key to a string and stays empty when the key is absent;
        /// nothing here checks that a label is filled in.
        /// </summary>
        [JsonProperty("onlineTitle")] public string OnlineTitle { get; set; } = "";
        [JsonProperty("bloodMoonTitle")] public string BloodMoonTitle { get; set; } = "";
        [JsonProperty("commandsTitle")] public string CommandsTitle { get; set; } = "";
        [JsonProperty("emptyState")] public string EmptyState { get; set; } = "";
        /// <summary>
        /// Prefix and suffix labels are bare text pieces; this class only stores them and does not
        /// join them with any value.
        /// </summary>
        [JsonProperty("levelPrefix")] public string LevelPrefix { get; set; } = "";
        [JsonProperty("playerFallback")] public string PlayerFallback { get; set; } = "";
        [JsonProperty("tabFallback")] public string TabFallback { get; set; } = "";
        [JsonProperty("actionFallback")] public string ActionFallback { get; set; } = "";
        [JsonProperty("livePrefix")] public string LivePrefix { get; set; } = "";
        [JsonProperty("onlineSuffix")] public string OnlineSuffix { get; set; } = "";
        [JsonProperty("averagePing")] public string AveragePing { get; set; } = "";
        [JsonProperty("snapshotAtUtc")] public string SnapshotAtUtc { get; set; } = "";
        [JsonProperty("millisecondsSuffix")] public string MillisecondsSuffix { get; set; } = "";
        [JsonProperty("rosterTitle")] public string RosterTitle { get; set; } = "";
        [JsonProperty("rankTitle")] public string RankTitle { get; set; } = "";
        [JsonProperty("rankPrefix")] public string RankPrefix { get; set; } = "";
        [JsonProperty("truncatedSuffix")] public string TruncatedSuffix { get; set; } = "";
        [JsonProperty("levelColumn")] public string LevelColumn { get; set; } = "";
        [JsonProperty("gameStageColumn")] public string GameStageColumn { get; set; } = "";
        [JsonProperty("zombieKillsColumn")] public string ZombieKillsColumn { get; set; } = "";
        [JsonProperty("playerKillsColumn")] public string PlayerKillsColumn { get; set; } = "";
        [JsonProperty("deathsColumn")] public string DeathsColumn { get; set; } = "";
        [JsonProperty("healthColumn")] public string HealthColumn { get; set; } = "";
        [JsonProperty("pingColumn")] public string PingColumn { get; set; } = "";
        [JsonProperty("locationColumn")] public string LocationColumn { get; set; } = "";
        [JsonProperty("playtimeColumn")] public string PlaytimeColumn { get; set; } = "";
        [JsonProperty("claimsColumn")] public string ClaimsColumn { get; set; } = "";
        [JsonProperty("vehicleColumn")] public string VehicleColumn { get; set; } = "";
        /// <summary>
        /// LocationHidden sits beside the region names that follow, each an independent string with
        /// its own JSON key.
        /// </summary>
        [JsonProperty("locationHidden")] public string LocationHidden { get; set; } = "";
        [JsonProperty("locationForest")] public string LocationForest { get; set; } = "";
        [JsonProperty("locationBurntForest")] public string LocationBurntForest { get; set; } = "";
        [JsonProperty("locationDesert")] public string LocationDesert { get; set; } = "";
        [JsonProperty("locationSnow")] public string LocationSnow { get; set; } = "";
        [JsonProperty("locationWasteland")] public string LocationWasteland { get; set; } = "";
        [JsonProperty("locationCentral")] public string LocationCentral { get; set; } = "";
        [JsonProperty("locationNorthEast")] public string LocationNorthEast { get; set; } = "";
        [JsonProperty("locationNorthWest")] public string LocationNorthWest { get; set; } = "";
        [JsonProperty("locationSouthEast")] public string LocationSouthEast { get; set; } = "";
        [JsonProperty("locationSouthWest")] public string LocationSouthWest { get; set; } = "";
    }

    /// <summary>One additional panel tab.</summary>
    public sealed class XuiStudioTabDto
    {
        /// <summary>
        /// Id is the string an action's TabId is matched against; the type allows it to be empty or
        /// duplicated.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("slot")] public string Slot { get; set; } = "";
        /// <summary>
        /// Icon defaults to "ui_game_symbol_info", the same default as XuiStudioActionDto.Icon, so
        /// a tab sent without an icon still has a value.
        /// </summary>
        [JsonProperty("icon")] public string Icon { get; set; } = "ui_game_symbol_info";
        [JsonProperty("label")] public string Label { get; set; } = "";
        [JsonProperty("heading")] public string Heading { get; set; } = "";
        [JsonProperty("body")] public string Body { get; set; } = "";
    }

    /// <summary>One action button contributed to the panel.</summary>
    public sealed class XuiStudioActionDto
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        /// <summary>
        /// TabId defaults to "community" when the JSON omits it.
        /// </summary>
        [JsonProperty("tabId")] public string TabId { get; set; } = "community";
        [JsonProperty("label")] public string Label { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("icon")] public string Icon { get; set; } = "ui_game_symbol_info";
        /// <summary>
        /// Kind defaults to "info" and is free text, so this type enforces no fixed set of kinds.
        /// </summary>
        [JsonProperty("kind")] public string Kind { get; set; } = "info";
        /// <summary>
        /// Url defaults to empty, so an action without a link still deserialises with a non-null
        /// string.
        /// </summary>
        [JsonProperty("url")] public string Url { get; set; } = "";
    }

    /// <summary>Static snapshot of the live panel data.</summary>
    public sealed class XuiStudioStaticSnapshotDto
    {
        /// <summary>
        /// CapturedAtUtc has no initializer, so a missing field leaves default(DateTime); the type
        /// does not force DateTimeKind.Utc.
        /// </summary>
        [JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
        /// <summary>
        /// LocationPrivacy defaults to "hidden", the same default text as PingBand on each player.
        /// </summary>
        [JsonProperty("locationPrivacy")] public string LocationPrivacy { get; set; } = "hidden";
        /// <summary>
        /// These arrays start as Array.Empty, so a missing key gives a zero-length array; an
        /// explicit JSON null still replaces it with null under Newtonsoft's default null handling.
        /// </summary>
        [JsonProperty("onlinePlayers")] public XuiStudioPlayerDto[] OnlinePlayers { get; set; } = Array.Empty<XuiStudioPlayerDto>();
        [JsonProperty("bloodMoonLeaders")] public XuiBloodMoonEntryDto[] BloodMoonLeaders { get; set; } = Array.Empty<XuiBloodMoonEntryDto>();
        [JsonProperty("commands")] public XuiCommandCardDto[] Commands { get; set; } = Array.Empty<XuiCommandCardDto>();
        [JsonProperty("cards")] public XuiStudioCardSnapshotDto[] Cards { get; set; } = Array.Empty<XuiStudioCardSnapshotDto>();
    }

    /// <summary>
    /// One text card: an id, a title and an ordered list of plain row strings.
    /// </summary>
    public sealed class XuiStudioCardSnapshotDto
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("rows")] public string[] Rows { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// One online player row. Counters are plain ints that default to zero, while Ping,
    /// PlaytimeSeconds and ClaimCount are nullable so an absent value can be told apart from zero.
    /// </summary>
    public sealed class XuiStudioPlayerDto
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("level")] public int Level { get; set; }
        [JsonProperty("gameStage")] public int GameStage { get; set; }
        [JsonProperty("zombieKills")] public int ZombieKills { get; set; }
        [JsonProperty("playerKills")] public int PlayerKills { get; set; }
        [JsonProperty("deaths")] public int Deaths { get; set; }
        /// <summary>
        /// Health and MaxHealth arrive separately; no rule such as Health not exceeding MaxHealth
        /// is checked here.
        /// </summary>
        [JsonProperty("health")] public int Health { get; set; }
        [JsonProperty("maxHealth")] public int MaxHealth { get; set; }
        [JsonProperty("isAdmin")] public bool IsAdmin { get; set; }
        /// <summary>
        /// PingBand defaults to "hidden" and Ping to null, so a player deserialised with neither
        /// field carries no ping data.
        /// </summary>
        [JsonProperty("pingBand")] public string PingBand { get; set; } = "hidden";
        [JsonProperty("ping")] public int? Ping { get; set; }
        /// <summary>
        /// PlaytimeSeconds is a long count of seconds, for example 90000 for 25 hours.
        /// </summary>
        [JsonProperty("playtimeSeconds")] public long? PlaytimeSeconds { get; set; }
        [JsonProperty("locationLabel")] public string LocationLabel { get; set; } = "";
        [JsonProperty("locationCode")] public string LocationCode { get; set; } = "";
        /// <summary>
        /// Status defaults to "online" when the JSON leaves it out.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; } = "online";
        [JsonProperty("vehicleStatus")] public string VehicleStatus { get; set; } = "";
        [JsonProperty("claimCount")] public int? ClaimCount { get; set; }
    }

    /// <summary>
    /// One blood-moon leaderboard row: a name and two counts that default to zero.
    /// </summary>
    public sealed class XuiBloodMoonEntryDto
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("kills")] public int Kills { get; set; }
        [JsonProperty("survived")] public int Survived { get; set; }
    }

    /// <summary>
    /// One command string paired with its help text.
    /// </summary>
    public sealed class XuiCommandCardDto
    {
        [JsonProperty("command")] public string Command { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
    }

    /// <summary>
    /// Result of a panel sync. Ok and Status default independently, to false and "ok", so a reply
    /// whose JSON omits "ok" reads as not ok even though Status says "ok".
    /// </summary>
    public sealed class SyncPanelResponse
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "ok";

        /// <summary>
        /// XuiPath, Error and the later detail and path strings have no initializer and stay null
        /// when absent, unlike the studio types above.
        /// </summary>
        [JsonProperty("xuiPath")] public string XuiPath { get; set; }
        [JsonProperty("itemsWritten")] public int ItemsWritten { get; set; }

        [JsonProperty("error")] public string Error { get; set; }

        /// <summary>
        /// Both flags default to false when the JSON lacks them.
        /// </summary>
        [JsonProperty("restartRequired")] public bool RestartRequired { get; set; }
        [JsonProperty("studioApplied")] public bool StudioApplied { get; set; }

        /// <summary>
        /// Conflict and rollback data come in pairs: a bool flag plus a detail string that may be
        /// null.
        /// </summary>
        [JsonProperty("conflictDetected")] public bool ConflictDetected { get; set; }
        [JsonProperty("conflictDetail")] public string ConflictDetail { get; set; }
        [JsonProperty("rollbackUsed")] public bool RollbackUsed { get; set; }
        [JsonProperty("rollbackDetail")] public string RollbackDetail { get; set; }
        [JsonProperty("lastKnownGoodPath")] public string LastKnownGoodPath { get; set; }
    }

    /// <summary>
    /// Admin request about a waypoint. Op names the operation as free text; nothing here restricts
    /// its values.
    /// </summary>
    public sealed class WaypointAdminRequest
    {
        [JsonProperty("op")] public string Op { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        /// <summary>
        /// Coordinates are ints, so a fractional position cannot be carried and must be rounded
        /// before it is sent.
        /// </summary>
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        [JsonProperty("targetPlatformId")] public string TargetPlatformId { get; set; } = "";
        /// <summary>
        /// ActorName defaults to "console" when the request names no actor.
        /// </summary>
        [JsonProperty("actorName")] public string ActorName { get; set; } = "console";
    }

    /// <summary>
    /// Batch of pending teleports. IsFullSnapshot defaults to true, so a request that omits the
    /// flag reads as a full snapshot, not a partial update.
    /// </summary>
    public sealed class SyncPendingTeleportsRequest
    {
        [JsonProperty("entries")] public PendingTeleportEntry[] Entries { get; set; } = Array.Empty<PendingTeleportEntry>();
        [JsonProperty("isFullSnapshot")] public bool IsFullSnapshot { get; set; } = true;
    }

    /// <summary>
    /// One pending teleport, identified by PlatformId and carrying a target position.
    /// </summary>
    public sealed class PendingTeleportEntry
    {
        [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
        [JsonProperty("x")] public int X { get; set; }
        [JsonProperty("y")] public int Y { get; set; }
        [JsonProperty("z")] public int Z { get; set; }
        /// <summary>
        /// Remove defaults to false; when it is true the coordinates still deserialise, to zero if
        /// absent.
        /// </summary>
        [JsonProperty("remove")] public bool Remove { get; set; }
    }
}
