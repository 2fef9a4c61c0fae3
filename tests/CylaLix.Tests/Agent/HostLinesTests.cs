/*
 * Drives the agent's world hooks through host command lines: Line runs HandleLine on the main
 * thread and joins its output lines into one string for Contains and Equal. Each test works in its
 * own area near x and z -955 to -928 on the first free block above the ground, so placed blocks do
 * not meet. Claims and the fall guard are server-wide, so they are reset in finally.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's world hooks, set off through the server stand-in's stdin lines.</summary>
    public class HostLinesTests
    {
        private static string Line(string line) => string.Join("\n", AgentServer.OnMain(() => AgentServer.Host.HandleLine(line)));

        /// <summary>The height of the first free block above the ground at x,z.</summary>
        private static int Above(int x, int z) => AgentServer.OnMain(() => GameManager.Instance.World.GetHeight(x, z) + 1);

        /// <summary>
        /// An empty block entry is reported as "air".
        /// </summary>
        private static string BlockAt(int x, int y, int z) => AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(new Vector3i(x, y, z)).Block?.GetBlockName() ?? "air");

        [Fact]
        public void PlacementInAProtectedClaimIsRefusedUnlessThePlayerIsStaff()
        {
            Line("join LinesPia");
            // The claim spans -960 to -950 on both axes, so -955,-955 lies inside it.
            var claim = new JObject { ["claimId"] = "lines-prot", ["type"] = "protected", ["wBound"] = -960, ["eBound"] = -950, ["sBound"] = -960, ["nBound"] = -950 };
            AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray(claim) });
            try
            {
                int y = Above(-955, -955);
                Assert.Contains("was refused", Line("place LinesPia -955 " + y + " -955 stone"));
                Assert.Equal("air", BlockAt(-955, y, -955));
                // Admin level 0 makes the player staff, and the same placement then succeeds;
                // "none" below removes the level.
                Line("admin LinesPia 0");
                Assert.Contains("placed", Line("place LinesPia -955 " + y + " -955 stone"));
                Assert.Equal("stone", BlockAt(-955, y, -955));
            }
            finally
            {
                Line("admin LinesPia none");
                // An empty claims list removes the protected claim for later tests.
                AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray() });
            }
        }

        [Fact]
        public void APlacedCrateKeepsWhatThePlayerStoredWhileItWasOpen()
        {
            Line("join LinesCal");
            int y = Above(-940, -940);
            string at = "-940 " + y + " -940";
            Assert.Contains("placed a crate", Line("crate LinesCal " + at + " resourceWood 30"));
            Assert.Contains("opened", Line("open LinesCal " + at));
            // The foodCan is stored while the crate is open; reading it after close shows both
            // stacks kept and the crate not busy.
            Line("store LinesCal " + at + " 1 foodCan 2");
            Line("close LinesCal " + at);
            var read = AgentServer.Rpc("read_crate", new { x = -940, y, z = -940 });
            Assert.False((bool)read["busy"]);
            Assert.Contains(read["items"], i => (string)i["itemName"] == "resourceWood" && (int)i["count"] == 30);
            Assert.Contains(read["items"], i => (string)i["itemName"] == "foodCan" && (int)i["count"] == 2);
        }

        [Fact]
        public void BlocksOverAirFallUnlessTheCollapseIsOverTheGuardThreshold()
        {
            Line("join LinesFay");
            int y = Above(-930, -930);
            // One wood block on the ground, three more in a row with air under them.
            Line("place LinesFay -930 " + y + " -930 wood");
            // The three blocks sit at y+2 from x -930 to -928 with y+1 empty under each, so all
            // three rest on air, while the block at y rests on the ground.
            for (int x = -930; x <= -928; x++) Line("place LinesFay " + x + " " + (y + 2) + " -930 wood");
            string box = "fall -930 " + y + " -930 -928 " + (y + 2) + " -930";
            try
            {
                // With the guard at 2, a collapse of 3 blocks is over it, so nothing falls.
                Line("pfb 2");
                Assert.Equal("0 blocks fell", Line(box));
                Assert.Equal("wood", BlockAt(-929, y + 2, -930));
                Line("pfb 0");
                // With the guard at 0 all three blocks fall, and the grounded block at y stays.
                Assert.Equal("3 blocks fell", Line(box));
                Assert.Equal("air", BlockAt(-929, y + 2, -930));
                Assert.Equal("wood", BlockAt(-930, y, -930));
            }
            finally { Line("pfb 0"); }
        }
    }
}
