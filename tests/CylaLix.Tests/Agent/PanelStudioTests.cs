/*
 * Checks that sync_panel writes the studio window into the XUi file it reports, and removes it
 * when the studio is disabled. The same studio object is sent twice: first enabled with the panel
 * switched off, then disabled with a header title. The finally sends an empty sync_panel to reset
 * the shared host.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The XUi Studio window of sync_panel, through the router.</summary>
    public class PanelStudioTests
    {
        [Fact]
        public void SyncPanelWritesTheStudioWindowAndRemovesItWhenDisabled()
        {
            // disabledElements names both a field, subtitle, and an action id, shop. The
            // DoesNotContain checks below show that both are left out of the window.
            var studio = new JObject
            {
                ["enabled"] = true, ["title"] = "Studio Test Title", ["subtitle"] = "Studio subtitle",
                ["tabs"] = new JArray(new JObject { ["id"] = "rules", ["label"] = "RULES", ["heading"] = "Rules", ["body"] = "Be kind" }),
                ["actions"] = new JArray(new JObject { ["id"] = "vote", ["label"] = "Vote", ["kind"] = "url", ["url"] = "https://example.invalid/vote" },
                    new JObject { ["id"] = "shop", ["label"] = "Shop" }),
                ["quickLinks"] = new JArray(new JObject { ["slot"] = "1", ["actionId"] = "vote" }),
                ["inventoryHubEnabled"] = true, ["playersScoreboardEnabled"] = true,
                ["disabledElements"] = new JArray("subtitle", "shop"),
            };
            // No windows.xml at boot: the studio window is new and needs a restart, also with the panel off.
            try
            {
                var on = AgentServer.Rpc("sync_panel", new JObject { ["panelEnabled"] = false, ["xuiStudio"] = studio });
                Assert.True((bool)on["ok"], (string)on["error"]);
                Assert.True((bool)on["studioApplied"]);
                // A restart is needed even though the panel is off, whose status reads disabled.
                Assert.Equal((true, "disabled"), ((bool)on["restartRequired"], (string)on["status"]));
                Assert.Equal(1, (int)on["itemsWritten"]);
                // Single throws unless the file has exactly one window with this name.
                XElement window = XDocument.Load((string)on["xuiPath"]).Descendants("window").Single(w => (string)w.Attribute("name") == "cylalixStudio");
                var texts = window.Descendants().Select(e => (string)e.Attribute("text")).Where(t => t != null).ToList();
                Assert.Contains("Studio Test Title", texts);
                // The window shows cvar expressions that the game fills in, not fixed numbers.
                Assert.Contains(texts, t => t.Contains("{cvar(rb_xui_coins)}"));
                Assert.Contains(texts, t => t.Contains("{cvar(rb_xui_online)}"));
                Assert.Contains("Vote", texts);
                Assert.DoesNotContain("Studio subtitle", texts);
                Assert.DoesNotContain("Shop", texts);

                studio["enabled"] = false;
                // With the studio disabled, one file is still written, now without the studio
                // window.
                var off = AgentServer.Rpc("sync_panel", new JObject { ["headerTitle"] = "Studio Server", ["xuiStudio"] = studio });
                Assert.False((bool)off["studioApplied"]);
                Assert.True((bool)off["restartRequired"]); // the panel window is new since boot too
                Assert.Equal(1, (int)off["itemsWritten"]);
                Assert.DoesNotContain("cylalixStudio", File.ReadAllText((string)off["xuiPath"]));
            }
            finally { AgentServer.Rpc("sync_panel", new JObject()); }
        }
    }
}
