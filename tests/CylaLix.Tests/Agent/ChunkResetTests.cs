/*
 * Drives the agent's world-repair RPCs on the shared test server: chunk and POI resets, horde
 * spawning and arena clean-up, the Lua entity calls, region file upkeep and the world epoch.
 * Resets follow a preview-then-execute pattern in which the execute request must repeat the
 * preview's confirmation phrase, and each test checks the refusal paths as well as the world state
 * afterwards. Calls that read or change game objects go through AgentServer.OnMain, while the RPCs
 * are sent from the test thread. Players, claims and region files added by a test are removed in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Chunk reset, POI reset, region files, the fight arena and the world epoch.</summary>
    public class ChunkResetTests
    {
        /// <summary>
        /// Builds an online-mode area request for the rectangle from (x1, z1) to (x2, z2); the
        /// confirmation defaults to empty, which is what the preview calls send.
        /// </summary>
        private static JObject Area(int x1, int z1, int x2, int z2, string confirmation = "") =>
            new JObject { ["scope"] = "area", ["mode"] = "online", ["x1"] = x1, ["z1"] = z1, ["x2"] = x2, ["z2"] = z2, ["confirmation"] = confirmation };

        [Fact]
        public void ChunkResetRefusesConflictsAndRegeneratesTheChunksWithAReceipt()
        {
            // A changed block in the area goes back to the generated terrain.
            var changed = new Vector3i(705, 70, 706);
            // The stone is placed first so the test can prove that the execute changed the world:
            // the asserts below expect air here once the reset has run.
            AgentServer.OnMain(() => GameManager.Instance.World.SetBlock(changed, Block.GetBlockValue("stone")));
            var preview = AgentServer.Rpc("chunk_reset_preview", Area(704, 704, 735, 719));
            Assert.True((bool)preview["ok"], (string)preview["error"]);
            // x 704 to 735 covers chunks 44 and 45 (704 / 16 and 735 / 16, rounded down), and z
            // 704 to 719 covers only chunk 44, so the count is two.
            Assert.Equal(2, (int)preview["chunkCount"]);
            // The phrase repeats the corners exactly as requested, so the caller can copy it into
            // the execute call.
            Assert.Equal("RESET CHUNKS 704,704 TO 735,719", (string)preview["confirmationPhrase"]);

            // A phrase for other corners is refused before anything runs, and the block still
            // being stone shows that no chunk was regenerated.
            var wrong = AgentServer.Rpc("chunk_reset_execute", Area(704, 704, 735, 719, "RESET CHUNKS 0,0 TO 1,1"));
            Assert.False((bool)wrong["ok"]);
            Assert.Contains("confirmation does not match", (string)wrong["error"]);
            Assert.False(AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(changed).isair));

            // The matching phrase runs the reset, and the receipt reports both chunks as verified
            // and names a backup folder that must exist on disk.
            var done = AgentServer.Rpc("chunk_reset_execute", Area(704, 704, 735, 719, "RESET CHUNKS 704,704 TO 735,719"));
            Assert.True((bool)done["ok"], (string)done["error"]);
            Assert.Equal(2, (int)done["verifiedChunkCount"]);
            Assert.True(Directory.Exists((string)done["backupPath"]));
            Assert.True(AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(changed).isair));

            // An active land claim in the area: listed in the preview, and the reset is refused.
            AgentServer.OnMain(() => AgentServer.Host.Join("ResetClaimer"));
            try
            {
                // The claimer is moved far away, so the refusal below comes from the keystone
                // alone and not from the player-nearby rule tested afterwards.
                AgentServer.OnMain(() => AgentServer.Host.Move("ResetClaimer", -500, 61, -500));
                // The keystone is placed with the claimer's internal id, which lets the preview
                // report an active claim under that player's name.
                AgentServer.OnMain(() => GameManager.Instance.World.SetBlock(new Vector3i(810, 61, 810), Block.GetBlockValue("keystoneBlock"), AgentServer.Host.Client("ResetClaimer").InternalId));
                var claimed = AgentServer.Rpc("chunk_reset_preview", Area(800, 800, 815, 815));
                Assert.Contains(claimed["claimConflicts"], c => (int)c["x"] == 810 && (bool)c["active"] && (string)c["playerName"] == "ResetClaimer");
                // The preview's own phrase is used here, so the refusal can only come from the
                // claim and not from a phrase mismatch.
                var refused = AgentServer.Rpc("chunk_reset_execute", Area(800, 800, 815, 815, (string)claimed["confirmationPhrase"]));
                Assert.False((bool)refused["ok"]);
                Assert.Contains("active land claim", (string)refused["error"]);

                // A player next to an online reset area (within the one-chunk halo): refused.
                AgentServer.OnMain(() => AgentServer.Host.Move("ResetClaimer", 905, 61, 890));
                // The area lies in chunk 56 in both x and z, while the player at z 890 is in chunk
                // 55 (890 / 16, rounded down), one chunk outside; the player is still listed and
                // blocks the reset.
                var near = AgentServer.Rpc("chunk_reset_preview", Area(900, 900, 915, 915));
                Assert.Contains(near["playersInArea"], p => (string)p["name"] == "ResetClaimer");
                var busy = AgentServer.Rpc("chunk_reset_execute", Area(900, 900, 915, 915, (string)near["confirmationPhrase"]));
                Assert.False((bool)busy["ok"]);
                Assert.Contains("player is in or next to", (string)busy["error"]);
            }
            finally
            {
                // The keystone is cleared before the player leaves, so the shared server keeps no
                // claim in this area.
                AgentServer.OnMain(() => GameManager.Instance.World.SetBlock(new Vector3i(810, 61, 810), BlockValue.Air));
                AgentServer.OnMain(() => AgentServer.Host.Leave("ResetClaimer"));
            }
        }

        [Fact]
        public void PoiResetPreviewsAndResetsTheLivePoi()
        {
            AgentServer.OnMain(() =>
            {
                var deco = GameManager.Instance.GetDynamicPrefabDecorator();
                // A live 6 x 5 x 6 prefab instance is registered with the dynamic prefab
                // decorator, so the preview has a POI to find at this origin.
                deco.AddPrefab(new PrefabInstance(deco.GetNextId(), null, new Vector3i(1000, 61, 640), 0, new Prefab(new Vector3i(6, 5, 6)), 0) { name = "poi_reset_hut" }, true);
            });
            // The request repeats the origin, size and name of the prefab added above.
            var req = new JObject { ["originX"] = 1000, ["originY"] = 61, ["originZ"] = 640, ["sizeX"] = 6, ["sizeY"] = 5, ["sizeZ"] = 6, ["name"] = "poi_reset_hut" };
            var preview = AgentServer.Rpc("poi_reset_preview", req);
            Assert.True((bool)preview["ok"], (string)preview["error"]);
            Assert.Contains("poi_reset_hut", preview["prefabNames"].Select(n => (string)n));
            string phrase = (string)preview["confirmationPhrase"];
            Assert.NotEmpty(phrase);

            // A wrong phrase is refused; the same request object is then reused with the preview's
            // phrase.
            req["confirmation"] = "nope";
            Assert.False((bool)AgentServer.Rpc("poi_reset_execute", req)["ok"]);
            req["confirmation"] = phrase;
            var done = AgentServer.Rpc("poi_reset_execute", req);
            Assert.True((bool)done["ok"], (string)done["error"]);

            // The same POI one block off in x is not found, so the preview fails unless the origin
            // matches exactly.
            var moved = AgentServer.Rpc("poi_reset_preview", new JObject { ["originX"] = 1001, ["originY"] = 61, ["originZ"] = 640, ["sizeX"] = 6, ["sizeY"] = 5, ["sizeZ"] = 6, ["name"] = "poi_reset_hut" });
            Assert.False((bool)moved["ok"]);
        }

        [Fact]
        public void SpawnHordeReplaysItsReceiptAndClearOnlyTakesTheCurrentEpoch()
        {
            // A fresh operation id for each run keeps the replay check below limited to this one
            // spawn.
            var req = new JObject { ["x"] = 400, ["z"] = -400, ["count"] = 3, ["radius"] = 4, ["entityClass"] = "wolf", ["operationId"] = "horde-" + Guid.NewGuid().ToString("N") };
            var first = AgentServer.Rpc("spawn_horde", req);
            Assert.True((bool)first["ok"], (string)first["error"]);
            Assert.Equal(3, (int)first["spawned"]);
            int[] ids = first["entityIds"].Select(i => (int)i).ToArray();
            // The entity count after the first spawn is the baseline that a replay must leave
            // unchanged.
            int entities = AgentServer.OnMain(() => GameManager.Instance.World.Entities.Count);

            // Repeating the request with the same operation id returns the first receipt's entity
            // ids and spawns nothing new.
            var again = AgentServer.Rpc("spawn_horde", req);
            Assert.Equal(ids, again["entityIds"].Select(i => (int)i).ToArray());
            Assert.Equal(entities, AgentServer.OnMain(() => GameManager.Instance.World.Entities.Count));
            // Reusing the operation id with a different count is treated as a conflict, not as a
            // replay.
            req["count"] = 5;
            Assert.Contains("already used", (string)AgentServer.Rpc("spawn_horde", req)["error"]);

            string epoch = (string)first["ownershipEpoch"];
            // An epoch other than the one the spawn reported marks the request stale, and none of
            // the listed entities are removed.
            var stale = AgentServer.Rpc("fight_arena_entities_clear", new JObject { ["entityIds"] = new JArray(ids), ["ownershipEpoch"] = "arena-v1:old" });
            Assert.True((bool)stale["staleEpoch"]);
            Assert.Equal(0, (int)stale["removed"]);
            // With the spawn's own epoch, all three wolves are removed and none of them can be
            // found afterwards.
            var cleared = AgentServer.Rpc("fight_arena_entities_clear", new JObject { ["entityIds"] = new JArray(ids), ["ownershipEpoch"] = epoch });
            Assert.Equal(3, (int)cleared["removed"]);
            Assert.All(ids, id => Assert.Null(AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(id))));

            // The entity catalog lists the class used for the horde.
            Assert.Contains(AgentServer.Rpc("entity_catalog")["entries"], e => (string)e["name"] == "wolf");
        }

        [Fact]
        public void LuaEntitiesSpawnReadAndDie()
        {
            // A chicken is spawned through the Lua entity call, read back and killed; a kill for
            // an id that does not exist must then report not ok.
            var spawned = AgentServer.Rpc("lua_entity_spawn", new JObject { ["x"] = 420.5, ["y"] = 61, ["z"] = 420.5, ["entityClass"] = "chicken" });
            Assert.True((bool)spawned["ok"], (string)spawned["error"]);
            int id = (int)spawned["entityId"];
            var got = AgentServer.Rpc("lua_entity_get", new JObject { ["entityId"] = id });
            Assert.True((bool)got["found"]);
            // The x position is compared to one decimal place.
            Assert.Equal(420.5, (double)got["x"], 1);
            Assert.True((bool)got["isAlive"]);
            Assert.True((bool)AgentServer.Rpc("lua_entity_kill", new JObject { ["entityId"] = id })["ok"]);
            Assert.False((bool)AgentServer.Rpc("lua_entity_kill", new JObject { ["entityId"] = 999999 })["ok"]);
        }

        [Fact]
        public void RegionFilesAreScannedFixedSnapshottedRestoredAndDeleted()
        {
            // The region folder lies under the save named by the current world and game name
            // prefs, which are read on the main thread.
            string region = Path.Combine(AgentServer.DataFolder, "UserData", "Saves", AgentServer.OnMain(() => GamePrefs.GetString(EnumGamePrefs.GameWorld)),
                AgentServer.OnMain(() => GamePrefs.GetString(EnumGamePrefs.GameName)), "Region");
            Directory.CreateDirectory(region);
            // Only the first file is in the region that the snapshot below asks for; the restore
            // later brings its bytes back.
            string good = Path.Combine(region, "r.7.7.7rg"), bad = Path.Combine(region, "r.8.7.7rg");
            // The two contents are chosen so that the scan accepts the first file and flags the
            // second, as the asserts below check.
            File.WriteAllBytes(good, new byte[] { 0x37, 0x72, 0x67, 0x01, 1, 2, 3 });
            File.WriteAllBytes(bad, new byte[] { 0, 0, 0, 0, 9 });
            try
            {
                var scan = AgentServer.Rpc("region_scan");
                Assert.Contains(bad, scan["corruptFiles"].Select(f => (string)f));
                Assert.DoesNotContain(good, scan["corruptFiles"].Select(f => (string)f));
                // The path climbs out of the downloads folder with '..' into the saves folder and
                // does not resolve inside Region/, so region_fix refuses it with this exact error.
                Assert.Equal("file is outside Region/", (string)AgentServer.Rpc("region_fix", new JObject { ["path"] = Path.Combine(AgentServer.DataFolder, "downloads") + "/../UserData/Saves/cylalix.json" })["error"]);
                // Fixing the flagged file must leave a backup on disk and remove the file from the
                // next scan's list.
                var fix = AgentServer.Rpc("region_fix", new JObject { ["path"] = bad });
                Assert.True((bool)fix["ok"], (string)fix["error"]);
                Assert.True(File.Exists((string)fix["backupPath"]));
                Assert.DoesNotContain(bad, AgentServer.Rpc("region_scan")["corruptFiles"].Select(f => (string)f));

                // The snapshot of region rx 7, rz 7 holds one file, the first one written above,
                // and is saved under the given set name.
                var snap = AgentServer.Rpc("region_snapshot", new JObject { ["regions"] = new JArray(new JObject { ["rx"] = 7, ["rz"] = 7 }), ["setName"] = "test set" });
                Assert.True((bool)snap["ok"], (string)snap["error"]);
                Assert.Equal(1, (int)snap["fileCount"]);
                string folder = (string)snap["folder"];
                // The listing is searched by the snapshot folder's name, and its capture time must
                // be an ISO-8601 stamp that begins with the date.
                var listed = AgentServer.Rpc("region_list_snapshots")["snapshots"].Single(s => s.ToString().Contains(Path.GetFileName(folder)));
                Assert.Matches(@"^\d{4}-\d\d-\d\dT", (string)listed["capturedAtUtc"]);

                // The file is overwritten after the snapshot, so the restore can be seen to bring
                // back the captured bytes.
                File.WriteAllBytes(good, new byte[] { 0x37, 0x72, 0x67, 0x01, 9, 9 });
                var restored = AgentServer.Rpc("region_restore", new JObject { ["folder"] = folder });
                Assert.True((bool)restored["ok"], (string)restored["error"]);
                Assert.Equal(new byte[] { 0x37, 0x72, 0x67, 0x01, 1, 2, 3 }, File.ReadAllBytes(good));

                // Deleting the snapshot removes it from the listing.
                Assert.True((bool)AgentServer.Rpc("region_delete_snapshot", new JObject { ["folder"] = folder })["ok"]);
                Assert.DoesNotContain(AgentServer.Rpc("region_list_snapshots")["snapshots"], s => s.ToString().Contains(Path.GetFileName(folder)));

                // The rb-region console command prints a status.
                Assert.NotEmpty(AgentServer.Console("rb-region"));
            }
            finally { File.Delete(good); File.Delete(bad); }
        }

        [Fact]
        public void WorldEpochHasTheFormTheSupplyRelayAccepts()
        {
            // The epoch reported by world_stats goes into an otherwise complete take request;
            // Valid must accept it, and a second world_stats call must return the same epoch.
            string epoch = (string)AgentServer.Rpc("world_stats")["worldEpoch"];
            var take = new CylaLix.Protocol.SupplyRelayTakeRequest
            {
                ServerId = 1, RequestId = Guid.NewGuid().ToString("N"), WorldEpoch = epoch, NotAfterUtc = DateTime.UtcNow.AddMinutes(1),
                PlatformId = "Steam_1", HorizontalRange = 4, VerticalRange = 4,
                Lines = new[] { new CylaLix.Protocol.SupplyRelayTakeLine { X = 1, Y = 60, Z = 1, Slot = 0, Quantity = 1, ItemName = "stone", Signature = new string('a', 64) } }
            };
            Assert.True(CylaLix.Protocol.SupplyRelayOperation.Valid(take));
            Assert.Equal(epoch, (string)AgentServer.Rpc("world_stats")["worldEpoch"]);
        }
    }
}
