/*
 * Checks agent RPCs whose answers come from the game server's own data: the vehicle list after a
 * world save and after a restart, party membership from allies that a console command saves, the
 * file roots handed to the agent, and map POIs read from a world's prefab list. Tests that restart
 * a server or need a prepared data folder build an OwnServer of their own. The rest use the shared
 * AgentServer and undo what they add in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Jobs that wait for the game server's own behaviour.</summary>
    public class StandIn1Tests
    {
        [Fact]
        public void VehicleListHoldsTheVehiclesOfTheLastWorldSave()
        {
            // The fractional coordinates 5600.5 and -5600.25 are compared exactly below, so the
            // list must carry the spawn position unchanged.
            int id = AgentServer.OnMain(() =>
            {
                var v = EntityFactory.CreateEntity(EntityClass.FromString("bicycle"), new Vector3(5600.5f, 70f, -5600.25f));
                GameManager.Instance.World.SpawnEntityInWorld(v);
                return v.entityId;
            });
            try
            {
                // The save runs before the query because the list holds the vehicles of the last
                // world save.
                AgentServer.Console("saveworld");
                var vehicles = (JArray)AgentServer.Rpc("vehicle_list")["vehicles"];
                Assert.Contains(vehicles, v => (int)v["entityId"] == id && (string)v["name"] == "bicycle" && (double)v["x"] == 5600.5 && (double)v["z"] == -5600.25);
            }
            finally
            {
                AgentServer.OnMain(() => GameManager.Instance.World.RemoveEntity(id, EnumRemoveEntityReason.Killed));
                // Saving again after the removal keeps the bicycle out of the save that later
                // tests read.
                AgentServer.Console("saveworld");
            }
        }

        [Fact]
        public void VehicleListHoldsTheSavedVehiclesAfterARestart()
        {
            // The first server is stopped with quit, and its host and panel are disposed by hand
            // rather than by using. This leaves first.Data in place for the second server to start
            // from.
            var first = new OwnServer(OwnServer.Config("standin-vehicles-key"));
            first.Welcomed();
            var spawned = first.Rpc("lua_entity_spawn", new JObject { ["x"] = 40.5, ["y"] = 61, ["z"] = -30.25, ["entityClass"] = "bicycle" });
            first.Host.Send("quit");
            Assert.True(first.Host.WaitExit(30), "host did not exit");
            first.Host.Dispose();
            first.Panel.Dispose();
            using var second = new OwnServer(OwnServer.Config("standin-vehicles-key"), first.Data);
            second.Welcomed();
            var vehicles = (JArray)second.Rpc("vehicle_list")["vehicles"];
            // The entity id returned by the spawn RPC must survive the restart, together with the
            // name and the x and z position.
            Assert.Contains(vehicles, v => (int)v["entityId"] == (int)spawned["entityId"] && (string)v["name"] == "bicycle" && (double)v["x"] == 40.5 && (double)v["z"] == -30.25);
        }

        [Fact]
        public void IsPartyOfAnswersFromTheAlliesThatAddfriendSaves()
        {
            // Three players join; only the first two are made allies, so the third serves as the
            // negative case.
            var (a, b, c) = AgentServer.OnMain(() => (AgentServer.Host.Join("StandInAllyAl").entityId, AgentServer.Host.Join("StandInAllyBo").entityId, AgentServer.Host.Join("StandInAllyCy").entityId));
            try
            {
                // The af console command links the first two; is_party_of then answers true for
                // that pair and false for the first and third.
                AgentServer.Console("af StandInAllyAl StandInAllyBo");
                Assert.True((bool)AgentServer.Rpc("is_party_of", new { aEntityId = a, bEntityId = b })["isParty"]);
                Assert.False((bool)AgentServer.Rpc("is_party_of", new { aEntityId = a, bEntityId = c })["isParty"]);
            }
            finally
            {
                AgentServer.OnMain(() =>
                {
                    var players = GameManager.Instance.persistentPlayers;
                    // Clearing both ACLs removes the ally link before the players leave.
                    players.GetPlayerDataFromEntityID(a).ACL.Clear();
                    players.GetPlayerDataFromEntityID(b).ACL.Clear();
                    foreach (var name in new[] { "StandInAllyAl", "StandInAllyBo", "StandInAllyCy" }) AgentServer.Host.Leave(name);
                });
            }
        }

        [Fact]
        public void TheHostProgramGivesTheAgentTheDataFolderAsServerRoot()
        {
            using var run = new OwnServer(OwnServer.Config("standin-root-key"));
            run.Welcomed();
            var roots = (JArray)run.Rpc("files_roots")["roots"];
            // The Mods root must point to the Mods directory inside this server's own data folder.
            Assert.Contains(roots, r => (string)r["name"] == "Mods" && (string)r["path"] == Path.Combine(run.Data, "Mods"));
        }

        [Fact]
        public void TheWorldsPrefabListGivesTheMapItsPoisAndAddToRwgExtendsIt()
        {
            // Builds a data folder with one prefab file and a world whose prefabs.xml places that
            // prefab at 300,61,-200 with rotation 1.
            string data = OwnServer.NewDataFolder(null);
            string prefabs = Path.Combine(data, "Data", "Prefabs"), world = Path.Combine(data, "Data", "Worlds", "StandInWorld");
            Directory.CreateDirectory(prefabs);
            Directory.CreateDirectory(world);
            // The size line reads 4 3 6. With rotation 1 the POI reports sizeX 6 and sizeZ 4, with
            // x and z swapped, while sizeY stays 3.
            File.WriteAllText(Path.Combine(prefabs, "standin_hut.tts"), "size 4 3 6 0\ntags manual\n0 0 0 5 -1\n");
            File.WriteAllText(Path.Combine(world, "prefabs.xml"), "<prefabs><decoration name=\"standin_hut\" position=\"300,61,-200\" rotation=\"1\" /></prefabs>");
            using var run = new OwnServer(OwnServer.Config("standin-poi-key"), data);
            run.Welcomed();

            var poi = run.Rpc("map_pois")["pois"].Single();
            Assert.Equal(("standin_hut", 300, -200, 6, 3, 4), ((string)poi["name"], (int)poi["originX"], (int)poi["originZ"], (int)poi["sizeX"], (int)poi["sizeY"], (int)poi["sizeZ"]));
            var preview = run.Rpc("poi_reset_preview", new JObject { ["name"] = "standin_hut", ["originX"] = 300, ["originY"] = 61, ["originZ"] = -200, ["sizeX"] = 6, ["sizeY"] = 3, ["sizeZ"] = 4 });
            Assert.True((bool)preview["ok"], (string)preview["error"]);

            // Placing with addToRWG adds a second POI and writes the new position into the world's
            // prefabs.xml, which the "400," match checks.
            var placed = run.Rpc("prefab_place", new JObject { ["name"] = "standin_hut", ["x"] = 400, ["y"] = 61, ["z"] = 400, ["addToRWG"] = true });
            Assert.StartsWith("Prefab 'standin_hut' placed", (string)placed["message"]);
            Assert.Equal(2, run.Rpc("map_pois")["pois"].Count());
            Assert.Contains("400,", File.ReadAllText(Path.Combine(world, "prefabs.xml")));
        }
    }
}
