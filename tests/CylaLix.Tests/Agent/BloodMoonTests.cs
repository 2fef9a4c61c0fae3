using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// Blood moon jobs. A horde night changes the world clock for the whole server, so those tests run a server of
    /// their own with a short game day (4 real minutes, 10 s a game hour) set in its server config.
    /// </summary>
    public class BloodMoonTests
    {
        private static OwnServer Start(int dayLightHours, int dayNightMinutes = 4)
        {
            string data = OwnServer.NewDataFolder(null);
            string config = Path.Combine(data, "serverconfig.xml");
            File.WriteAllText(config, "<ServerSettings><property name=\"DayNightLength\" value=\"" + dayNightMinutes + "\"/>"
                + "<property name=\"DayLightLength\" value=\"" + dayLightHours + "\"/></ServerSettings>");
            var run = new OwnServer(OwnServer.Config("bloodmoon-key"), data, hostArgs: "\"-configfile=" + config + "\"");
            run.Welcomed();
            return run;
        }

        private static void Join(OwnServer run, params string[] names)
        {
            foreach (var name in names)
            {
                int from = run.Host.Lines.Count;
                run.Host.Send("join " + name);
                run.Host.WaitLine(l => l.StartsWith(name + " joined"), 30, from);
            }
        }

        [Fact]
        public void HordeNightIsAnnouncedBeforeDuskAtDuskAndAtDawn()
        {
            // Daylight 21 h: dusk 22:00, dawn 01:00. The loop polls every 20 s: the 25 s before dusk hold a poll,
            // the 30 s night another, and the end is told at the first poll after dawn.
            using var run = Start(21);
            Join(run, "BmEva");
            int from = run.Host.Lines.Count;
            run.Host.Send("settime 7 19 30");
            int Heard(string text, int seconds)
            {
                string line = run.Host.WaitLine(l => l.StartsWith("[BmEva <- Global]") && l.Contains(text), seconds, from);
                return run.Host.Lines.ToList().IndexOf(line);
            }
            int tonight = Heard("TONIGHT", 30);
            int rises = Heard("THE BLOOD MOON RISES", 60);
            int ends = Heard("you survived the night", 60);
            Assert.True(tonight < rises && rises < ends);
        }

        [Fact]
        public void NightfallNoticeIsAnnouncedWithinTheWarnHoursBeforeDusk()
        {
            // Daylight 18 h: dusk 21:00. A 60-minute day keeps the clock within the default 2 warn hours until the next
            // 20 s poll (about 8 game minutes later).
            using var run = Start(18, 60);
            Join(run, "BmNell");
            run.Rpc("sync_event_messages", new JObject { ["configJson"] = new JObject { ["nightfallEnabled"] = true }.ToString() });
            int from = run.Host.Lines.Count;
            run.Host.Send("settime 2 20 0");
            run.Host.WaitLine(l => l.StartsWith("[BmNell <- Global]") && l.Contains("Night falls in ~2h"), 45, from);
        }

        [Fact]
        public void SyncedSpawnerSetsTheSizeOfTheHordeTheGameBuildsAtDusk()
        {
            using var run = Start(21);
            run.Rpc("sync_bloodmoon_spawner", new JObject { ["override"] = true, ["enemyCountPerPlayer"] = 5, ["scaleToOnlinePlayers"] = false });
            Join(run, "BmSpawnA", "BmSpawnB");
            int from = run.Host.Lines.Count;
            run.Host.Send("settime 7 21 50");
            // The game alone would allow max(8, 2 * 8) = 16 alive; 5 per player makes 10.
            run.Host.WaitLine(l => l.Contains("Blood moon party of 2 player(s), enemyActiveMax 10"), 30, from);
        }

        [Fact]
        public void RewardCheckpointsRankTheNightsKillersAndListWhoIsOnlineAtDawn()
        {
            // Daylight 22 h: dusk 23:00, dawn 01:00; the 20 s night is watched every game minute.
            using var run = Start(22);
            Join(run, "BmRewA", "BmRewB");
            int from = run.Host.Lines.Count;
            run.Host.Send("settime 7 22 30");
            run.Host.WaitLine(l => l.Contains("Blood moon party of 2"), 30, from);
            foreach (var line in new[] { "kill BmRewB zombie", "kill BmRewA zombie", "kill BmRewA zombie" }) run.Host.Send(line);
            run.Host.WaitLine(l => l.StartsWith("BmRewB killed"), 10, from);
            Assert.Equal(2, WaitCount(run, l => l.StartsWith("BmRewA killed"), 2, from));
            run.Host.Send("leave BmRewB");
            run.Host.WaitLine(l => l.Contains("Blood moon ended"), 40, from);

            JToken[] records = null;
            AgentServer.WaitFor(() => (records = run.Rpc("bloodmoon_journal", new JObject { ["acknowledge"] = new JArray() })["records"]
                .Select(r => r["checkpoint"]).ToArray()).Any(c => (string)c["phase"] == "end"), TimeSpan.FromSeconds(20), "the dawn checkpoint");
            var start = records.Single(c => (string)c["phase"] == "start");
            var end = records.Single(c => (string)c["phase"] == "end");
            Assert.Equal(7, (int)start["nightDay"]);
            Assert.True((bool)start["rankingComplete"]);
            Assert.True((bool)end["survivalComplete"], (string)end["reason"]);
            Assert.True((bool)end["rankingComplete"]);
            Assert.Equal(new[] { "BmRewA" }, end["survivors"].Select(s => (string)s["name"]));
            Assert.Equal(new[] { "BmRewA:2", "BmRewB:1" }, end["ranking"].Select(r => (string)r["name"] + ":" + (int)r["kills"]));
        }

        private static int WaitCount(OwnServer run, Func<string, bool> match, int count, int from)
        {
            AgentServer.WaitFor(() => run.Host.Lines.Skip(from).Count(match) >= count, TimeSpan.FromSeconds(10), "host lines");
            return run.Host.Lines.Skip(from).Count(match);
        }

        [Fact]
        public void BloodMoonOnlySleeperSwitchBlocksSpawnsOnlyDuringTheHordeNight()
        {
            // One main-thread job sets the clock, lets a fresh volume spawn and puts the clock back, so no other
            // code on the shared server ever sees the horde night.
            (int day, int night) Spawns() => AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                ulong before = world.worldTime;
                int Spawn(int hour, int x)
                {
                    world.worldTime = GameUtils.DaysToWorldTime(7) + (ulong)hour * 1000UL;
                    var v = new SleeperVolume { BoxMin = new Vector3i(x, 60, 7950), BoxMax = new Vector3i(x + 4, 62, 7954) };
                    v.UpdateSpawn(world);
                    foreach (var id in v.spawnedIds) world.RemoveEntity(id, EnumRemoveEntityReason.Killed);
                    return v.spawnedIds.Count;
                }
                try { return (Spawn(12, 7950), Spawn(23, 7960)); }
                finally { world.worldTime = before; }
            });
            try
            {
                AgentServer.Rpc("sync_world_protection", new JObject { ["disableSleepers"] = true, ["disableSleepersBloodmoonOnly"] = true });
                Assert.Equal((1, 0), Spawns());
            }
            finally { AgentServer.Rpc("sync_world_protection", new JObject()); }
        }

        [Fact]
        public void ChunkWarningForADroneMovesItIntoTheChunkOfItsPosition()
        {
            // A drone and a zombie drifted into the next chunk without the world moving them there.
            var (drone, zombie) = AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                Entity Drifted(string cls)
                {
                    var e = EntityFactory.CreateEntity(EntityClass.FromString(cls), new Vector3(900.5f, 61f, 900.5f));
                    world.SpawnEntityInWorld(e);
                    e.position = new Vector3(920.5f, 61f, 900.5f);
                    return e;
                }
                return (Drifted("drone"), Drifted("zombie"));
            });
            try
            {
                // The engine's warning for an entity outside its chunk is the reconciler's input.
                Log.Warning("Wrong entity chunk position! " + drone + " is in Chunk_56,56");
                AgentServer.WaitFor(() => AgentServer.OnMain(() => drone.chunkPosAddedEntityTo.x) == 57, TimeSpan.FromSeconds(10), "drone re-homed");
                AgentServer.OnMain(() =>
                {
                    var world = GameManager.Instance.World;
                    Assert.True(drone.addedToChunk);
                    Assert.Contains(drone, world.GetChunkSync(57, 56).entityLists.SelectMany(l => l));
                    Assert.DoesNotContain(drone, world.GetChunkSync(56, 56).entityLists.SelectMany(l => l));
                    // Only drones and loot containers are moved.
                    Assert.Equal(56, zombie.chunkPosAddedEntityTo.x);
                });
            }
            finally
            {
                AgentServer.OnMain(() =>
                {
                    GameManager.Instance.World.RemoveEntity(drone.entityId, EnumRemoveEntityReason.Killed);
                    GameManager.Instance.World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
                });
            }
        }
    }
}
