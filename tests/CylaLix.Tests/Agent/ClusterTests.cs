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
                string readable = ci.PlatformId.ReadablePlatformUserIdentifier;
                AgentServer.Host.Leave("ClusterCora");
                return readable;
            });
            try
            {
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
                Assert.Null(refused);
                Assert.Equal("Still online on east.", reason);
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("ClusterCody")));

                // Disabled: the same player gets in.
                Assert.Equal(0, (int)AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false, blockedIdentityKeys = new[] { id } })["blockedIdentityCount"]);
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("ClusterCora")));
            }
            finally { AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false }); }
        }
    }
}
