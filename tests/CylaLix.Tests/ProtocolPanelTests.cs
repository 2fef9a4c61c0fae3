/*
 * Covers the panel's link-feed address, feed XML parsing and tab icon catalog. A valid explicit
 * address wins, the shop address is used only when the setting is empty, and unsafe URLs are
 * refused. Feeds are reduced to a namespace-free cylalix document, and DTDs and oversized text are
 * rejected. Icon keys resolve to the sprite name of the game version's lane.
 */
using System.Linq;
using System.Xml;
using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    public class ProtocolPanelTests
    {
        [Fact]
        public void FeedUrlPrefersAValidSettingAndElseDerivesFromTheShop()
        {
            // The valid setting is trimmed and its host is lowercased.
            Assert.Equal("https://feed.example/links.xml", PanelFeedUrl.Resolve(" https://FEED.example/links.xml ", "https://shop.example/shop"));
            // The trailing /shop segment of the shop address becomes /api/panel/links.xml. A shop
            // address ending in /store yields nothing, as the last assertion shows.
            Assert.Equal("https://shop.example/api/panel/links.xml", PanelFeedUrl.Resolve("", "https://shop.example/shop/"));
            // A bad explicit setting never falls back to the shop address.
            Assert.Equal("", PanelFeedUrl.Resolve("ftp://x", "https://shop.example/shop"));
            Assert.Equal("", PanelFeedUrl.Resolve(null, "https://shop.example/store"));
        }

        [Fact]
        public void FeedUrlRefusesCredentialsFragmentsCommasAndOtherSchemes()
        {
            Assert.True(PanelFeedUrl.IsAllowed("http://host/x"));
            Assert.False(PanelFeedUrl.IsAllowed("https://user:pw@host/x"));
            Assert.False(PanelFeedUrl.IsAllowed("https://host/x#top"));
            Assert.False(PanelFeedUrl.IsAllowed("https://host/a,b"));
            Assert.False(PanelFeedUrl.IsAllowed("https://host/a\nb"));
            Assert.False(PanelFeedUrl.IsAllowed("file:///etc/passwd"));
            // The 13-character prefix plus 2048 letters makes 2061 characters, which is over the
            // length limit.
            Assert.False(PanelFeedUrl.IsAllowed("https://host/" + new string('a', 2048)));
        }

        [Fact]
        public void FeedXmlKeepsOnlyEntriesWithoutNamespaces()
        {
            // The Atom entry and the x-prefixed entry both come out as plain entry elements under
            // a cylalix root, and the feed-level title is dropped.
            var doc = PanelFeedParser.Normalize(
                "<feed xmlns='http://www.w3.org/2005/Atom'><title>site</title>" +
                "<entry><title>A</title></entry><x:entry xmlns:x='urn:y'><x:title>B</x:title></x:entry></feed>");
            Assert.Equal("cylalix", doc.Root.Name.LocalName);
            var entries = doc.Root.Elements().ToList();
            Assert.Equal(new[] { "entry", "entry" }, entries.Select(e => e.Name.ToString()));
            Assert.Equal(new[] { "A", "B" }, entries.Select(e => e.Element("title").Value));
        }

        [Fact]
        public void FeedXmlRefusesDtdsAndOversizedInput()
        {
            Assert.Throws<XmlException>(() => PanelFeedParser.Normalize("<!DOCTYPE f [<!ENTITY e 'x'>]><f>&e;</f>"));
            // MaxCharacters letters plus the tags exceed the limit by the length of the tags.
            Assert.Throws<XmlException>(() => PanelFeedParser.Normalize("<f>" + new string('a', PanelFeedParser.MaxCharacters) + "</f>"));
        }

        [Fact]
        public void TabIconResolvesTheSpriteOfTheGameVersionLane()
        {
            // The 2.6 lane uses the plural sprite name and the 3.x lane the singular one. The
            // version is recognized even with a V prefix and a build suffix.
            Assert.Equal("ui_game_symbol_coins", PanelTabIconCatalog.Resolve("coins", "", "2.6"));
            Assert.Equal("ui_game_symbol_coin", PanelTabIconCatalog.Resolve("coins", "", "V 3.1.2 (b5)"));
            // Without a known key the saved sprite names it, from either lane.
            Assert.Equal("ui_game_symbol_coin", PanelTabIconCatalog.Resolve("", "ui_game_symbol_coins", "3.0"));
            // An unknown key keeps whatever sprite was saved.
            Assert.Equal("custom", PanelTabIconCatalog.Resolve("nope", "custom", "3.0"));
            // An unsupported version keeps the saved sprite.
            Assert.Equal("saved", PanelTabIconCatalog.Resolve("coins", "saved", "3.4"));
        }

        [Fact]
        public void TabIconLanesKnowOnlyTwoPointSixAndThreeToThreePointThree()
        {
            Assert.Equal("2.6", PanelTabIconCatalog.NormalizeLane("2.6.1"));
            Assert.Equal("3.x", PanelTabIconCatalog.NormalizeLane("3.3"));
            // 13.2 is not taken for a 3.x version.
            Assert.False(PanelTabIconCatalog.IsSupportedVersion("13.2"));
            Assert.False(PanelTabIconCatalog.IsSupportedVersion(null));
            Assert.True(PanelTabIconCatalog.TryGetSemanticKey("ui_game_symbol_book", out var key));
            Assert.Equal("book", key);
            Assert.False(PanelTabIconCatalog.IsKnownSprite("ui_game_symbol_nothing"));
        }

        [Fact]
        public void TabIconOptionsOfAnUnknownVersionHoldOnlySpritesBothLanesShare()
        {
            var legacy = PanelTabIconCatalog.OptionsFor("2.6");
            Assert.Contains(legacy, o => o.Key == "coins" && o.Sprite == "ui_game_symbol_coins");
            // coins maps to different sprites in the two lanes, so an unknown version omits it,
            // while quest, which is the same in both, stays.
            var unknown = PanelTabIconCatalog.OptionsFor("9.9");
            Assert.DoesNotContain(unknown, o => o.Key == "coins");
            Assert.Contains(unknown, o => o.Key == "quest" && o.Sprite == "ui_game_symbol_quest");
            Assert.True(unknown.Count < legacy.Count);
        }
    }
}
