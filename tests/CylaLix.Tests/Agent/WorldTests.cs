/*
 * Exercises world statistics, host info and the web map endpoints through RPC, console commands
 * and chat. Each test that joins a player makes it leave in finally, and the terrain test deletes
 * the heightmap file it writes. The map tests wait for a full uncover, then read tiles and pages
 * keyed by the map's current generation id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>World stats, host info and the web map, through the router, console and chat.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Joins the text of every chat package received by the named player with newlines, so
        /// assertions can search the whole transcript.
        /// </summary>
        private static string ChatLines(string name) =>
            string.Join("\n", AgentServer.OnMain(() => AgentServer.Host.Received(name)).OfType<NetPackageChat>().Select(p => p.msg));

        [Fact]
        public void WorldStatsHostInfoAndServerStatsCountTheLiveWorld()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("StatsAlice"));
            try
            {
                var stats = AgentServer.Rpc("world_stats");
                Assert.True((bool)stats["worldReady"]);
                Assert.True((int)stats["onlineCount"] >= 1);
                // The epoch is "save-v1:" followed by 64 lowercase hex characters.
                Assert.Matches("^save-v1:[0-9a-f]{64}$", (string)stats["worldEpoch"]);

                var host = AgentServer.Rpc("host_info");
                // Compared with the core count and machine name seen by the test process itself.
                Assert.Equal(Environment.ProcessorCount, (int)host["cpuCores"]);
                Assert.Equal(Environment.MachineName, (string)host["machineName"]);

                Assert.Contains(AgentServer.Console("serverstats"), l => l.Contains("Players") && l.Contains(((int)stats["onlineCount"]).ToString()));
                // serverstats and rb-status must print the same number of lines.
                Assert.Equal(AgentServer.Console("serverstats").Count, AgentServer.Console("rb-status").Count);

                AgentServer.OnMain(() => AgentServer.Host.Received("StatsAlice"));
                // Each chat command must answer the player through chat packages.
                AgentServer.OnMain(() => AgentServer.Host.Chat("StatsAlice", "/who"));
                Assert.Contains("StatsAlice", ChatLines("StatsAlice"));
                AgentServer.OnMain(() => AgentServer.Host.Chat("StatsAlice", "/time"));
                Assert.NotEmpty(ChatLines("StatsAlice"));
                AgentServer.OnMain(() => AgentServer.Host.Chat("StatsAlice", "/stats"));
                Assert.NotEmpty(ChatLines("StatsAlice"));
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("StatsAlice")); }
        }

        [Fact]
        public void MapTilesComeFromTheRenderedMapAndPageByGeneration()
        {
            var start = AgentServer.Rpc("map_uncover_full");
            // The uncover may already be running from another test, so already_running counts as
            // success. The test then waits up to 90 seconds for done.
            Assert.True((bool)start["ok"] || (string)start["error"] == "already_running");
            AgentServer.WaitFor(() => (string)AgentServer.Rpc("map_uncover_status")["status"] == "done", TimeSpan.FromSeconds(90), "map uncover done");
            var status = AgentServer.Rpc("map_uncover_status");
            Assert.Equal((int)status["chunksTotal"], (int)status["chunksDone"]);

            var info = AgentServer.Rpc("map_info");
            Assert.True((bool)info["found"]);
            string generation = (string)info["generationId"];
            Assert.NotEmpty(generation);

            var tile = AgentServer.Rpc("map_tile", new JObject { ["z"] = 4, ["x"] = 0, ["y"] = 0, ["generationId"] = generation });
            Assert.True((bool)tile["found"]);
            // The tile data must begin with the Base64 form of the standard PNG file signature.
            Assert.Equal("iVBORw0KGgo", ((string)tile["pngBase64"]).Substring(0, 11));
            // An unknown generation gives found false plus the current generation id, which a
            // client can use to refetch.
            var staleTile = AgentServer.Rpc("map_tile", new JObject { ["z"] = 4, ["x"] = 0, ["y"] = 0, ["generationId"] = "stale" });
            Assert.False((bool)staleTile["found"]);
            Assert.Equal(generation, (string)staleTile["generationId"]);

            // A tiny byte cap still takes one tile per page and points at the next one.
            var page = AgentServer.Rpc("map_tiles_bulk", new JObject { ["generationId"] = generation, ["offset"] = 0, ["maxBytes"] = 1 });
            Assert.Single(page["items"]);
            Assert.True((bool)page["hasMore"]);
            Assert.Equal(1, (int)page["nextOffset"]);
            Assert.True((int)page["totalCount"] > 1);
            var next = AgentServer.Rpc("map_tiles_bulk", new JObject { ["generationId"] = generation, ["offset"] = 1, ["maxBytes"] = 1 });
            Assert.NotEqual(page["items"][0].ToString(), next["items"][0].ToString());
            // The last page ends the paging.
            int total = (int)page["totalCount"];
            // Reading from offset total − 1 returns the last tile, hasMore false and nextOffset
            // equal to the total.
            var last = AgentServer.Rpc("map_tiles_bulk", new JObject { ["generationId"] = generation, ["offset"] = total - 1, ["maxBytes"] = 1 });
            Assert.False((bool)last["hasMore"]);
            Assert.Equal(total, (int)last["nextOffset"]);
            var stale = AgentServer.Rpc("map_tiles_bulk", new JObject { ["generationId"] = "stale" });
            Assert.Empty(stale["items"]);
            Assert.Equal(generation, (string)stale["generationId"]);

            var baseMap = AgentServer.Rpc("map_base");
            Assert.True((bool)baseMap["found"]);
            Assert.True((int)baseMap["widthPx"] > 0);
        }

        [Fact]
        public void MapTerrainSamplesTheWorldHeightmap()
        {
            string world = AgentServer.OnMain(() => GamePrefs.GetString(EnumGamePrefs.GameWorld));
            // The heightmap is written as dtm.raw under
            // DataFolder/UserData/GeneratedWorlds/<current world name>.
            string dir = Path.Combine(AgentServer.DataFolder, "UserData", "GeneratedWorlds", world);
            Directory.CreateDirectory(dir);
            var heights = new byte[512 * 512];
            // In each 512-byte row, columns 0–255 hold 40 and columns 256–511 hold 90, so the
            // expected minimum and maximum are 40 and 90.
            for (int i = 0; i < heights.Length; i++) heights[i] = (byte)(i % 512 < 256 ? 40 : 90);
            File.WriteAllBytes(Path.Combine(dir, "dtm.raw"), heights);
            try
            {
                var terrain = AgentServer.Rpc("map_terrain", new JObject { ["maxSamples"] = 128 });
                Assert.True((bool)terrain["available"], (string)terrain["error"]);
                // A 512×512 map gives worldSize 512 and a sample width of 128 from maxSamples. The
                // world is centred, so worldMinX is −512/2 = −256.
                Assert.Equal(512, (int)terrain["worldSize"]);
                Assert.Equal(128, (int)terrain["width"]);
                Assert.Equal(40, (int)terrain["minElevation"]);
                Assert.Equal(90, (int)terrain["maxElevation"]);
                Assert.Equal(-256, (int)terrain["worldMinX"]);
            }
            finally { File.Delete(Path.Combine(dir, "dtm.raw")); }
        }

        [Fact]
        public void MapOverlaysShowPlayersAndClaimsAndAClaimCanBeDeleted()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("MapBob"));
            try
            {
                AgentServer.OnMain(() => AgentServer.Host.Move("MapBob", 300, 61, 310));
                var entities = AgentServer.Rpc("map_entities");
                var bob = entities["entities"].First(e => (string)e["name"] == "MapBob");
                // Positions are compared to one decimal place.
                Assert.Equal(300, (double)bob["x"], 1);
                Assert.Equal(310, (double)bob["z"], 1);

                var pos = new Vector3i(320, 61, 330);
                // The keystone is owned through the client's InternalId, and map_claims must
                // report MapBob as its owner.
                AgentServer.OnMain(() => GameManager.Instance.World.SetBlock(pos, Block.GetBlockValue("keystoneBlock"), AgentServer.Host.Client("MapBob").InternalId));
                var claims = AgentServer.Rpc("map_claims");
                Assert.Contains(claims["claims"], c => (int)c["x"] == 320 && (int)c["z"] == 330 && (string)c["ownerName"] == "MapBob");

                // One block off the keystone is refused, so deletion needs the exact block
                // position. A successful delete drops the claim from the list and leaves air.
                var missing = AgentServer.Rpc("map_claim_delete", new JObject { ["x"] = 321, ["y"] = 61, ["z"] = 330 });
                Assert.False((bool)missing["ok"]);
                Assert.Equal("no_claim_at_position", (string)missing["error"]);
                var deleted = AgentServer.Rpc("map_claim_delete", new JObject { ["x"] = 320, ["y"] = 61, ["z"] = 330 });
                Assert.True((bool)deleted["ok"], (string)deleted["error"]);
                Assert.DoesNotContain(AgentServer.Rpc("map_claims")["claims"], c => (int)c["x"] == 320 && (int)c["z"] == 330);
                Assert.True(AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(pos).isair));

                // Steam_0 is not a joined player, so playerOnline is false. vehicle_list only has
                // to return a vehicles field.
                var look = AgentServer.Rpc("inspect_look_target", new JObject { ["platformId"] = "Steam_0" });
                Assert.False((bool)look["playerOnline"]);
                Assert.NotNull(AgentServer.Rpc("vehicle_list")["vehicles"]);
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("MapBob")); }
        }

        [Fact]
        public void MapPoisListTheWorldsPrefabs()
        {
            AgentServer.OnMain(() =>
            {
                var deco = GameManager.Instance.GetDynamicPrefabDecorator();
                // The prefab sits at (600,61,600) with size 8×6×10. The reported position is its
                // centre: 600 + 8/2 = 604 and 600 + 10/2 = 605.
                deco.AddPrefab(new PrefabInstance(deco.GetNextId(), null, new Vector3i(600, 61, 600), 0, new Prefab(new Vector3i(8, 6, 10)), 0) { name = "poi_world_shed" }, true);
            });
            var pois = AgentServer.Rpc("map_pois");
            var shed = pois["pois"].First(p => (string)p["name"] == "poi_world_shed");
            Assert.Equal(604, (double)shed["x"], 1);
            Assert.Equal(605, (double)shed["z"], 1);
            Assert.Equal(10, (int)shed["sizeZ"]);
            Assert.True((bool)shed["resetCapable"]);
        }
    }
}
