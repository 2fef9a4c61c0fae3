/*
 * Exercises panel RPCs against one joined client: the URL prompt, wallet sync, studio snapshot,
 * cvar catalog, market policy and item removal. Each result's ok flag is checked, with its error
 * text as the assert message where one is given. The player is removed again in the finally.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Panel-driven windows, wallets and the market policy, through the router.</summary>
    public class PanelWindowTests
    {
        [Fact]
        public void SyncPanelWritesTheWindowsAndXuiRpcsAnswerForOnlinePlayers()
        {
            var panel = AgentServer.Rpc("sync_panel", new JObject { ["headerTitle"] = "Panel Test Server" });
            Assert.True((bool)panel["ok"], (string)panel["error"]);
            Assert.True(File.Exists((string)panel["xuiPath"]));

            var client = AgentServer.OnMain(() => AgentServer.Host.Join("PanelCarol"));
            try
            {
                // Read and dropped so that the later NotEmpty check reflects what the prompt sent.
                AgentServer.OnMain(() => AgentServer.Host.Received("PanelCarol"));
                // An unrecognised group like nosuchgroup still succeeds and sends a package to the
                // client. A customlink name that is not configured fails, and so does an entity id
                // with no player.
                var prompt = AgentServer.Rpc("show_url_prompt", new JObject { ["entityId"] = client.entityId, ["url"] = "https://example.invalid/vote", ["windowGroup"] = "nosuchgroup" });
                Assert.True((bool)prompt["ok"], (string)prompt["error"]);
                Assert.NotEmpty(AgentServer.OnMain(() => AgentServer.Host.Received("PanelCarol")));
                var unknownLink = AgentServer.Rpc("show_url_prompt", new JObject { ["entityId"] = client.entityId, ["url"] = "https://example.invalid", ["windowGroup"] = "customlink97" });
                Assert.False((bool)unknownLink["ok"]);
                Assert.False((bool)AgentServer.Rpc("show_url_prompt", new JObject { ["entityId"] = 987654, ["url"] = "https://example.invalid" })["ok"]);

                var wallets = AgentServer.Rpc("sync_xui_wallets", new JObject
                {
                    ["players"] = new JArray(new JObject { ["entityId"] = client.entityId, ["coins"] = 12, ["gold"] = -3 }, new JObject { ["entityId"] = -1, ["coins"] = 5 })
                });
                // Of the two entries, only the one for the joined player counts. The entry with id
                // -1 is not applied.
                Assert.Equal(1, (int)wallets["playersApplied"]);

                var studio = AgentServer.Rpc("xui_studio_snapshot");
                Assert.True((bool)studio["ok"], (string)studio["error"]);
                Assert.Contains(studio["players"], p => p.ToString().Contains("PanelCarol"));
                Assert.NotNull(AgentServer.Rpc("player_cvar_catalog")["entries"]);

                var policy = AgentServer.Rpc("sync_market_policy", new JObject { ["claimMode"] = "claim_only", ["accessMode"] = "owner" });
                // Either casing of the ok field is accepted.
                Assert.True((bool)(policy["Ok"] ?? policy["ok"]));

                // The just-joined player is expected to hold no stone, so the call reports failure
                // with nothing removed.
                var remove = AgentServer.Rpc("remove_item", new JObject { ["platformId"] = client.PlatformId.CombinedString, ["itemName"] = "stone", ["quantity"] = 1 });
                Assert.False((bool)remove["ok"]);
                Assert.Equal(0, (int)remove["removedCount"]);
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("PanelCarol")); }
        }
    }
}
