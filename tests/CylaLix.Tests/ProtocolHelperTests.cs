using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    public class PanelFeedUrlTests
    {
        [Fact]
        public void ResolveFallsBackToTheShopFeedOnlyWithoutAnExplicitSetting()
        {
            Assert.Equal("", PanelFeedUrl.Resolve("ftp://x", "https://shop.example/shop"));
            Assert.False(PanelFeedUrl.IsAllowed("https://user:pw@host/x"));
        }
    }
}
