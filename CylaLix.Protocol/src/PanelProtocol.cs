/*
 * Defines the JSON shapes for a file-chunk reply, a generic file-operation reply, and a panel sync
 * request with its nested link, command, shop and studio entries, all mapped through
 * Newtonsoft.Json. Each property names its key explicitly, so renaming a C# property leaves the
 * wire format unchanged, while editing a key string breaks agreement with the other side.
 * Newtonsoft builds each object with its parameterless constructor and then assigns only the keys
 * present, so the property initializers are what a reader sees for missing keys. The request nests
 * the smaller types as arrays and objects, while a few fields carry JSON text inside plain
 * strings.
 */
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// Carries one piece of a file as a name, a size, a starting offset, string data and an end
    /// flag, plus an optional error.
    /// </summary>
    public sealed class FilesDownloadResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("offset")]
        public long Offset { get; set; }

        [JsonProperty("dataB64")]
        public string DataB64 { get; set; } = "";

        [JsonProperty("eof")]
        public bool Eof { get; set; }

        /// <summary>
        /// Error has no initializer, so it is null when the key is absent, unlike the other strings
        /// in this class, which default to empty.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Reports the outcome of a file operation; Path and Error have no initializer and stay null
    /// unless sent, while Ok and Size fall back to false and 0.
    /// </summary>
    public sealed class FilesGenericResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// All three strings default to empty, so a link posted without a key reads as empty text; an
    /// explicit JSON null still overwrites the default with null.
    /// </summary>
    public sealed class PanelLinkDto
    {
        [JsonProperty("label")]
        public string Label { get; set; } = "";

        [JsonProperty("url")]
        public string Url { get; set; } = "";

        [JsonProperty("sprite")]
        public string Sprite { get; set; } = "";
    }

    public sealed class PanelLinkCommandDto
    {
        /// <summary>
        /// Id defaults to 0 when the key is absent, so a zero id cannot be told apart from a
        /// missing one.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("trigger")]
        public string Trigger { get; set; } = "";

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("sub")]
        public string Sub { get; set; } = "";

        [JsonProperty("sprite")]
        public string Sprite { get; set; } = "";

        [JsonProperty("url")]
        public string Url { get; set; } = "";
    }

    public sealed class PanelShopItemDto
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("itemName")]
        public string ItemName { get; set; } = "";

        [JsonProperty("friendly")]
        public string Friendly { get; set; } = "";

        /// <summary>
        /// Amount defaults to 1 rather than 0, so an item sent without an amount deserializes with
        /// Amount equal to 1.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; } = 1;

        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("quality")]
        public int Quality { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; } = "";

        /// <summary>
        /// ShopType defaults to "coins"; nothing here limits the value, so any string round-trips
        /// unchanged.
        /// </summary>
        [JsonProperty("shopType")]
        public string ShopType { get; set; } = "coins";

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }
    }

    /// <summary>
    /// Gathers the whole panel configuration into one message, pairing display text with URLs,
    /// feature switches, shop data and studio settings.
    /// </summary>
    public sealed class SyncPanelRequest
    {
        [JsonProperty("headerTitle")]
        public string HeaderTitle { get; set; } = "";

        [JsonProperty("headerMotto")]
        public string HeaderMotto { get; set; } = "";

        [JsonProperty("readAll")]
        public string ReadAll { get; set; } = "";

        /// <summary>
        /// Each tab's name and title default to the same upper-case label, so omitting both keys
        /// yields matching text such as WELCOME for the first tab.
        /// </summary>
        [JsonProperty("tab1Name")]
        public string Tab1Name { get; set; } = "WELCOME";

        [JsonProperty("tab1Title")]
        public string Tab1Title { get; set; } = "WELCOME";

        [JsonProperty("tab1Content")]
        public string Tab1Content { get; set; } = "";

        [JsonProperty("tab2Name")]
        public string Tab2Name { get; set; } = "COMMANDS";

        [JsonProperty("tab2Title")]
        public string Tab2Title { get; set; } = "COMMANDS";

        [JsonProperty("tab2Content")]
        public string Tab2Content { get; set; } = "";

        [JsonProperty("tab2ContentRight")]
        public string Tab2ContentRight { get; set; } = "";

        [JsonProperty("tab4Name")]
        public string Tab4Name { get; set; } = "LINKS";

        [JsonProperty("tab4Title")]
        public string Tab4Title { get; set; } = "LINKS";

        [JsonProperty("tab4Content")]
        public string Tab4Content { get; set; } = "";

        /// <summary>
        /// Array properties default to Array.Empty, which returns one cached zero-length instance
        /// per element type, so a missing key gives an empty array that can be iterated without a
        /// null check.
        /// </summary>
        [JsonProperty("panelLinks")]
        public PanelLinkDto[] PanelLinks { get; set; } = System.Array.Empty<PanelLinkDto>();

        [JsonProperty("panelLinksFeedUrl")]
        public string PanelLinksFeedUrl { get; set; } = "";

        [JsonProperty("panelLinksResolvedFeedUrl")]
        public string PanelLinksResolvedFeedUrl { get; set; } = "";

        /// <summary>
        /// The report has no initializer and is null when the key is absent, so readers must test
        /// it before use.
        /// </summary>
        [JsonProperty("panelLinksFeedReport")]
        public PanelFeedParseReport PanelLinksFeedReport { get; set; }

        [JsonProperty("discordInviteUrl")]
        public string DiscordInviteUrl { get; set; } = "";

        [JsonProperty("headerLogoUrl")]
        public string HeaderLogoUrl { get; set; } = "";

        [JsonProperty("headerLogoFull")]
        public bool HeaderLogoFull { get; set; }

        [JsonProperty("accentColor")]
        public string AccentColor { get; set; } = "";

        /// <summary>
        /// These fields hold JSON text inside a string, so they are written as escaped string
        /// values and need a second parse; the defaults are an empty object text and an empty array
        /// text.
        /// </summary>
        [JsonProperty("tabExtrasJson")]
        public string TabExtrasJson { get; set; } = "{}";

        [JsonProperty("tabsJson")]
        public string TabsJson { get; set; } = "[]";

        [JsonProperty("serverInfoJson")]
        public string ServerInfoJson { get; set; } = "{}";

        [JsonProperty("serverInfoEnabled")]
        public bool ServerInfoEnabled { get; set; }

        [JsonProperty("imageBaseUrl")]
        public string ImageBaseUrl { get; set; } = "";

        [JsonProperty("voteUrl")]
        public string VoteUrl { get; set; } = "";

        [JsonProperty("websiteUrl")]
        public string WebsiteUrl { get; set; } = "";

        [JsonProperty("linkCommands")]
        public PanelLinkCommandDto[] LinkCommands { get; set; } = System.Array.Empty<PanelLinkCommandDto>();

        [JsonProperty("coinName")]
        public string CoinName { get; set; } = "Coins";

        [JsonProperty("goldName")]
        public string GoldName { get; set; } = "Gold";

        /// <summary>
        /// Defaults to false, while GoldName still falls back to "Gold", so the name is present
        /// even when this flag is off.
        /// </summary>
        [JsonProperty("secondaryCurrencyEnabled")]
        public bool SecondaryCurrencyEnabled { get; set; }

        [JsonProperty("shopItems")]
        public PanelShopItemDto[] ShopItems { get; set; } = System.Array.Empty<PanelShopItemDto>();

        [JsonProperty("publicShopUrl")]
        public string PublicShopUrl { get; set; } = "";

        [JsonProperty("shopLinkFeedUrl")]
        public string ShopLinkFeedUrl { get; set; } = "";

        [JsonProperty("discordLinkFeedUrl")]
        public string DiscordLinkFeedUrl { get; set; } = "";

        [JsonProperty("voteLinkFeedUrl")]
        public string VoteLinkFeedUrl { get; set; } = "";

        [JsonProperty("websiteLinkFeedUrl")]
        public string WebsiteLinkFeedUrl { get; set; } = "";

        [JsonProperty("garageLinkFeedUrl")]
        public string GarageLinkFeedUrl { get; set; } = "";

        /// <summary>
        /// Like the other string-held JSON fields, it defaults to the text of an empty array.
        /// </summary>
        [JsonProperty("serverTransferTargetsJson")]
        public string ServerTransferTargetsJson { get; set; } = "[]";

        /// <summary>
        /// ChatPosition defaults to "left"; no other value is checked here.
        /// </summary>
        [JsonProperty("chatPosition")]
        public string ChatPosition { get; set; } = "left";

        /// <summary>
        /// DeathMapEnabled and PanelEnabled default to true, so an absent key means enabled, unlike
        /// the other booleans in this class, which fall back to false.
        /// </summary>
        [JsonProperty("deathMapEnabled")]
        public bool DeathMapEnabled { get; set; } = true;

        [JsonProperty("panelEnabled")]
        public bool PanelEnabled { get; set; } = true;

        /// <summary>
        /// Both studio members start as new instances, so they are never null for a missing key;
        /// under Newtonsoft's default object-creation handling, a present key fills the existing
        /// instance.
        /// </summary>
        [JsonProperty("xuiStudio")]
        public XuiStudioConfigDto XuiStudio { get; set; } = new XuiStudioConfigDto();

        [JsonProperty("xuiStudioSnapshot")]
        public XuiStudioStaticSnapshotDto XuiStudioSnapshot { get; set; } = new XuiStudioStaticSnapshotDto();
    }

    /// <summary>
    /// Holds the studio settings; Enabled defaults to false and every collection defaults to an
    /// empty array.
    /// </summary>
    public sealed class XuiStudioConfigDto
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("subtitle")]
        public string Subtitle { get; set; } = "";

        [JsonProperty("backgroundUrl")]
        public string BackgroundUrl { get; set; } = "";

        /// <summary>
        /// Lists element identifiers as plain strings; any string is accepted.
        /// </summary>
        [JsonProperty("disabledElements")]
        public string[] DisabledElements { get; set; } = System.Array.Empty<string>();

        [JsonProperty("labels")]
        public XuiStudioLabelsDto Labels { get; set; } = new XuiStudioLabelsDto();

        [JsonProperty("tabs")]
        public XuiStudioTabDto[] Tabs { get; set; } = System.Array.Empty<XuiStudioTabDto>();

        [JsonProperty("actions")]
        public XuiStudioActionDto[] Actions { get; set; } = System.Array.Empty<XuiStudioActionDto>();

        [JsonProperty("quickLinks")]
        public XuiStudioQuickLinkDto[] QuickLinks { get; set; } = System.Array.Empty<XuiStudioQuickLinkDto>();

        [JsonProperty("inventoryHubEnabled")]
        public bool InventoryHubEnabled { get; set; }

        [JsonProperty("playersScoreboardEnabled")]
        public bool PlayersScoreboardEnabled { get; set; }

        [JsonProperty("economyRoles")]
        public XuiStudioEconomyRoleDto[] EconomyRoles { get; set; } = System.Array.Empty<XuiStudioEconomyRoleDto>();
    }

    /// <summary>
    /// Describes one economy role by slug, label, color text and an integer code.
    /// </summary>
    public sealed class XuiStudioEconomyRoleDto
    {
        [JsonProperty("slug")]
        public string Slug { get; set; } = "";

        [JsonProperty("label")]
        public string Label { get; set; } = "";

        /// <summary>
        /// Color falls back to the string "26c6da" when the key is absent.
        /// </summary>
        [JsonProperty("color")]
        public string Color { get; set; } = "26c6da";

        /// <summary>
        /// Code defaults to 0 when the key is absent, and nothing in this class checks that codes
        /// are unique across roles.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }
    }
}
