/*
 * Covers cluster presence at login: a synced list of blocked identity keys refuses those players
 * with the configured message, and item maps are published, stamped onto the save at logout and
 * checked at the next login. Each test turns presence off again in finally.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class ClusterTests
    {
        [Fact]
        public void PresenceOnAnotherServerRefusesTheLogin()
        {
            string id = AgentServer.OnMain(() =>
            {
                var ci = AgentServer.Host.Join("ClusterCora");
                // The readable id carries no platform prefix; the sync below sends it with the
                // Steam_ prefix.
                string readable = ci.PlatformId.ReadablePlatformUserIdentifier;
                AgentServer.Host.Leave("ClusterCora");
                return readable;
            });
            try
            {
                // The cluster id comes back without its brackets, the message's line break becomes
                // a space, and the empty key adds nothing to the count of two.
                var applied = AgentServer.Rpc("sync_player_cluster_presence", new
                {
                    enabled = true, clusterId = "[east]", blockedIdentityKeys = new[] { "Steam_" + id, "" },
                    message = "Still online\non east.",
                });
                Assert.True((bool)applied["ok"]);
                Assert.Equal("east", (string)applied["clusterId"]);
                // Both forms of the key are held: prefixed and bare.
                Assert.Equal(2, (int)applied["blockedIdentityCount"]);

                string reason = null;
                var refused = AgentServer.OnMain(() => AgentServer.Host.Join("ClusterCora", out reason));
                // A refused join returns null and sets the reason.
                Assert.Null(refused);
                Assert.Equal("Still online on east.", reason);
                // A player who is not on the list still gets in.
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("ClusterCody")));

                // Disabled: the same player gets in.
                Assert.Equal(0, (int)AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false, blockedIdentityKeys = new[] { id } })["blockedIdentityCount"]);
                // With presence disabled the sync held no keys even though one was sent, so the
                // same player now joins.
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("ClusterCora")));
            }
            finally { AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false }); }
        }

        [Fact]
        public void ItemMapsArePublishedStampedAtLogoutAndAForeignSaveWithoutItsMapIsRefused()
        {
            string dir = AgentServer.OnMain(() => GameIO.GetPlayerDataDir());
            try
            {
                // A presence sync publishes this server's item map.
                AgentServer.Rpc("sync_player_cluster_presence", new { enabled = true, clusterId = "east" });
                // This server's map is the only file in the folder, and its file name is the slug.
                string map = Assert.Single(Directory.GetFiles(Path.Combine(dir, "cluster-item-maps"), "*.json"));
                string slug = Path.GetFileNameWithoutExtension(map);

                // An admitted session stamps this server as the save's origin at logout.
                string stem = AgentServer.OnMain(() => { var ci = AgentServer.Host.Join("ClusterMia"); return (ci.CrossplatformId ?? ci.PlatformId).CombinedString; });
                string marker = Path.Combine(dir, stem + ".cluster-item-origin.json");
                // The marker is deleted first, so the one read below must have been written at
                // this logout.
                File.Delete(marker);
                AgentServer.OnMain(() => AgentServer.Host.Leave("ClusterMia"));
                var stamped = JObject.Parse(File.ReadAllText(marker));
                Assert.Equal(slug, (string)stamped["slug"]);
                Assert.Equal((string)JObject.Parse(File.ReadAllText(map))["hash"], (string)stamped["hash"]);

                // Last played on "west", whose map this server does not have: refused, marker kept.
                File.WriteAllText(marker, "{\"slug\":\"west\",\"hash\":\"abc\"}");
                string reason = null;
                Assert.Null(AgentServer.OnMain(() => AgentServer.Host.Join("ClusterMia", out reason)));
                Assert.StartsWith("This character last played on another cluster server", reason);
                Assert.Equal("west", (string)JObject.Parse(File.ReadAllText(marker))["slug"]);
            }
            finally { AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false }); }
        }
    }
}
