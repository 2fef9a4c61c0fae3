using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// Work that runs at a server's boot or shutdown: the world-ready flag cleared at shutdown, the vehicle and drone
    /// restart cleanup, the legacy sorter migration and the scheduled shutdowns. Each runs in host and panel
    /// processes of its own.
    /// </summary>
    public class RestartTests
    {
        /// <summary>The live cvar the agent published on a player, as the game saved it in the player's file.</summary>
        private static float SavedCvar(string playerDir, string stem, string name)
        {
            var pdf = new PlayerDataFile();
            pdf.Load(playerDir, stem);
            var buffs = new EntityBuffs(null);
            StreamUtils.FromBlob(pdf.buffData, r => buffs.Read(r));
            return buffs.GetCustomVar(name);
        }

        [Fact]
        public void WorldReadyIsClearedAtShutdownAndThePlayerSaveShowsIt()
        {
            using var run = new OwnServer(OwnServer.Config("restart-ready"));
            run.Welcomed();
            string saves = Regex.Match(run.Host.WaitLine(l => l.Contains(" loaded, saves in ")), @" loaded, saves in (.+)$").Groups[1].Value;
            string playerDir = Path.Combine(saves, "Player");
            Assert.True((bool)run.Rpc("sync_panel", new JObject { ["xuiStudio"] = new JObject { ["enabled"] = true, ["inventoryHubEnabled"] = true } })["ok"]);
            run.Host.Send("join RestartReadyAl");
            string stem = Regex.Match(run.Host.WaitLine(l => l.StartsWith("RestartReadyAl joined", StringComparison.Ordinal)), @", (EOS_\w+)\)").Groups[1].Value;

            // While the game runs, a world save keeps the flag the agent published as set.
            AgentServer.WaitFor(() =>
            {
                int from = run.Host.Lines.Count;
                run.Host.Send("saveworld");
                run.Host.WaitLine(l => l == "World saved", from: from);
                return SavedCvar(playerDir, stem, "rb_xui_world_ready") == 1f;
            }, TimeSpan.FromSeconds(20), "the world-ready cvar in the player save");

            // At shutdown the world-shutting-down hook clears it before the game saves the online players.
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30), "host did not exit");
            Assert.Equal(0f, SavedCvar(playerDir, stem, "rb_xui_world_ready"));
            Assert.Equal(0f, SavedCvar(playerDir, stem, "rb_xui_online"));
        }

        [Fact]
        public void RestartCleanupWipesVehiclesAndDronesOnceWhenTheToggleArrivesInTime()
        {
            using var run = new OwnServer(OwnServer.Config("restart-vehicles"));
            run.Welcomed();
            int Spawn(string cls)
            {
                var r = run.Rpc("lua_entity_spawn", new JObject { ["x"] = 10.5, ["y"] = 61, ["z"] = 10.5, ["entityClass"] = cls });
                Assert.True((bool)r["ok"], (string)r["error"]);
                return (int)r["entityId"];
            }
            // The stand-in world keeps only vehicles over a restart, so the entities come through the agent's spawn RPC after
            // the game start armed the cleanup and before the panel's toggle arrives, inside the 60 s window.
            bool Present(int id) => (bool)run.Rpc("lua_entity_get", new JObject { ["entityId"] = id })["found"];
            int bike = Spawn("minibike"), jeep = Spawn("jeep"), drone = Spawn("drone"), chicken = Spawn("chicken");

            var set = new JObject { ["vehiclesRemoveOnRestart"] = true, ["dronesRemoveOnRestart"] = true };
            Assert.True((bool)run.Rpc("sync_vehicle_cleanup", set)["ok"]);
            AgentServer.WaitFor(() => !Present(bike) && !Present(jeep) && !Present(drone), TimeSpan.FromSeconds(10), "the restart cleanup");
            Assert.True(Present(chicken));

            // The wipe runs once per process: a later sync leaves a new vehicle alone.
            int later = Spawn("minibike");
            Assert.True((bool)run.Rpc("sync_vehicle_cleanup", set)["ok"]);
            Assert.True(Present(later));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void LegacySorterFolderWithItsRuntimeKeepsTheBuiltInSorterOffAndDropsTheLegacyRows()
        {
            string data = OwnServer.NewDataFolder(null);
            string legacy = Path.Combine(data, "Mods", "ZZ_RenteTia_AutoSorter");
            Directory.CreateDirectory(Path.Combine(legacy, "Config"));
            File.WriteAllText(Path.Combine(legacy, "AutoSorter.dll"), "operator runtime");
            File.WriteAllText(Path.Combine(legacy, "Config", "blocks.xml"), "<configs/>");
            string mod = Path.Combine(data, "Mods", "CylaLix");
            Directory.CreateDirectory(Path.Combine(mod, "Config"));
            File.WriteAllText(Path.Combine(mod, "AutoSorter.json"), new JObject { ["enabled"] = true }.ToString());
            string localization = Path.Combine(mod, "Config", "Localization.txt");
            File.WriteAllText(localization, "Key,File,english\ncntAutoSorter,blocks,AutoSorter\ncntRefugeSorter,blocks,Sorter\ncntAutoSorterInsecure,blocks,AutoSorter (broken)\n");

            using var run = new OwnServer(OwnServer.Config("restart-sorter"), data);
            run.Welcomed();
            // The operator's folder is left as it was.
            Assert.Equal("operator runtime", File.ReadAllText(Path.Combine(legacy, "AutoSorter.dll")));
            Assert.Equal("<configs/>", File.ReadAllText(Path.Combine(legacy, "Config", "blocks.xml")));
            // The built-in sorter is saved off and stays off whatever the panel asks; the legacy rows are dropped.
            Assert.False((bool)JObject.Parse(File.ReadAllText(Path.Combine(mod, "AutoSorter.json")))["enabled"]);
            Assert.Equal("Key,File,english\ncntRefugeSorter,blocks,Sorter\n", File.ReadAllText(localization));
            var synced = run.Rpc("sync_vehicle_cleanup", new JObject { ["autoSorterEnabled"] = true });
            Assert.False((bool)synced["autoSorterEnabled"]);
            Assert.True((bool)synced["externalSorterPresent"]);
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void ShutdownCountdownsBroadcastAndEndTheServer()
        {
            // shutdownba and timerba take whole minutes; each gets a server of its own and both count down at once.
            using var ba = new OwnServer(OwnServer.Config("restart-shutdownba"));
            using var timer = new OwnServer(OwnServer.Config("restart-timerba"));
            ba.Welcomed();
            timer.Welcomed();
            ba.Host.Send("join RestartBaAl");
            timer.Host.Send("join RestartTimerBo");
            ba.Host.WaitLine(l => l.StartsWith("RestartBaAl joined", StringComparison.Ordinal));
            timer.Host.WaitLine(l => l.StartsWith("RestartTimerBo joined", StringComparison.Ordinal));

            ba.Host.Send("shutdownba 1");
            timer.Host.Send("timerba 1 \"Down in {Minutes}\" \"say timer at zero;shutdown\"");
            ba.Host.WaitLine(l => l.Contains("restart scheduled in 1 minute(s)"));
            ba.Host.WaitLine(l => l.StartsWith("[RestartBaAl <- Global]", StringComparison.Ordinal) && l.Contains("Server restart in 1 minute(s)."));
            timer.Host.WaitLine(l => l.StartsWith("[RestartTimerBo <- Global]", StringComparison.Ordinal) && l.Contains("Down in 1"));
            Assert.False(ba.Host.WaitExit(0));

            timer.Host.WaitLine(l => l.Contains("Down in 30 seconds"), 40);
            timer.Host.WaitLine(l => l.Contains("Down in 10 seconds"), 30);
            timer.Host.WaitLine(l => l.Contains("timer at zero"), 20);
            Assert.True(timer.Host.WaitExit(20), "timerba did not shut the server down");
            Assert.True(ba.Host.WaitExit(20), "shutdownba did not shut the server down");
            Assert.Equal(0, ba.Host.ExitCode);
            Assert.Equal(0, timer.Host.ExitCode);
            Assert.Contains(ba.Host.Lines, l => l.Contains("Server shut down"));
            Assert.Contains(timer.Host.Lines, l => l.Contains("Server shut down"));
        }
    }
}
