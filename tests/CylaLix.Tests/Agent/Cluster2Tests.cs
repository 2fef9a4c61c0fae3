/*
 * Checks that a player save written under another cluster server's item numbering is translated to
 * this server's numbering at login. Enabling presence publishes this server's item map; the test
 * copies it as server "west" with two item ids swapped and hashed in the same way, writes a save
 * holding west's ids with an origin marker naming west, then joins again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class Cluster2Tests
    {
        [Fact]
        public void ASaveWrittenOnAnotherClusterServerIsReadWithThisServersItemIds()
        {
            string dir = AgentServer.OnMain(() => GameIO.GetPlayerDataDir());
            try
            {
                AgentServer.Rpc("sync_player_cluster_presence", new { enabled = true, clusterId = "east" });
                // The test itself writes west.json, so the one other map file is this server's
                // own.
                string mapPath = Assert.Single(Directory.GetFiles(Path.Combine(dir, "cluster-item-maps"), "*.json"), f => !f.EndsWith("west.json"));
                var here = JObject.Parse(File.ReadAllText(mapPath));
                string slug = (string)here["slug"];

                // "west" numbers foodCan and medicalBandage the other way round.
                var items = here["items"].ToObject<Dictionary<string, int>>();
                var blocks = here["blocks"].ToObject<Dictionary<string, int>>();
                // Swapping the two ids gives west's numbering: with foodCan 10 and medicalBandage
                // 20 here, west has foodCan 20 and medicalBandage 10.
                int food = items["foodCan"], bandage = items["medicalBandage"];
                items["foodCan"] = bandage;
                items["medicalBandage"] = food;
                // The hash is taken after the swap, so the written map's hash matches its content.
                string westHash = Hash(items, blocks);
                File.WriteAllText(Path.Combine(dir, "cluster-item-maps", "west.json"),
                    JsonConvert.SerializeObject(new { slug = "west", hash = westHash, items, blocks }));

                // The save holds west's ids: west's foodCan on the belt, west's medicalBandage in the bag.
                string stem = AgentServer.OnMain(() =>
                {
                    var ci = AgentServer.Host.Join("ClusterWes");
                    var p = AgentServer.Host.Player("ClusterWes");
                    // The belt slot gets this server's medicalBandage id, which is foodCan in
                    // west's numbering, and the bag slot gets the reverse.
                    p.inventory.SetItem(0, new ItemValue(bandage), 3);
                    p.bag.GetSlots()[0] = new ItemStack(new ItemValue(food), 2);
                    AgentServer.Host.Leave("ClusterWes");
                    // Save files and the marker are named after the cross-platform id, or after
                    // the platform id when there is none.
                    return (ci.CrossplatformId ?? ci.PlatformId).CombinedString;
                });
                string marker = Path.Combine(dir, stem + ".cluster-item-origin.json");
                File.WriteAllText(marker, JsonConvert.SerializeObject(new { slug = "west", hash = westHash }));

                // At login the save is translated, and the game reads it with this server's ids.
                var (belt, bag) = AgentServer.OnMain(() =>
                {
                    Assert.True(AgentServer.Host.Join("ClusterWes", out string why) != null, why);
                    var p = AgentServer.Host.Player("ClusterWes");
                    return (p.inventory.GetItem(0).ToString(), p.bag.GetSlots()[0].ToString());
                });
                // Without translation the belt would read as medicalBandage; with it, both stacks
                // show the names that west meant.
                Assert.Equal("foodCan x3", belt);
                Assert.Equal("medicalBandage x2", bag);
                var stamped = JObject.Parse(File.ReadAllText(marker));
                // By the time the join returns, the marker already names this server's map.
                Assert.Equal(slug, (string)stamped["slug"]);
                Assert.Equal((string)here["hash"], (string)stamped["hash"]);
            }
            finally
            {
                // The player leaves only if still online, since the rejoin above may have been
                // refused.
                AgentServer.OnMain(() => { if (AgentServer.Host.Client("ClusterWes") != null) AgentServer.Host.Leave("ClusterWes"); });
                File.Delete(Path.Combine(dir, "cluster-item-maps", "west.json"));
                AgentServer.Rpc("sync_player_cluster_presence", new { enabled = false });
            }
        }

        // The content hash of a published map: SHA-256 of "i\tname\tid\n" lines, then "b\t…" lines, each sorted by name.
        private static string Hash(Dictionary<string, int> items, Dictionary<string, int> blocks)
        {
            var sb = new StringBuilder();
            // Ordinal ordering keeps the line order free of culture rules, so both sides build the
            // same text; the digest is written as 64 lowercase hex characters.
            foreach (var kv in items.OrderBy(k => k.Key, StringComparer.Ordinal)) sb.Append("i\t").Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
            foreach (var kv in blocks.OrderBy(k => k.Key, StringComparer.Ordinal)) sb.Append("b\t").Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Select(b => b.ToString("x2")));
        }
    }
}
