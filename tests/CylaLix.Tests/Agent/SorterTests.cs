using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class SorterTests
    {
        private static string SettingsFile => Path.Combine(AgentServer.DataFolder, "Mods", "CylaLix", "AutoSorter.json");

        [Fact]
        public void SyncVehicleCleanupAppliesTheSorterSettingsAndTheConsoleShowsThem()
        {
            try
            {
                var res = AgentServer.Rpc("sync_vehicle_cleanup", new
                {
                    vehiclesRemoveOnRestart = true, dronesRemoveOnRestart = false,
                    autoSorterEnabled = true, autoSorterHorizontalRange = 500, autoSorterVerticalRange = -7,
                    autoSorterPreventCrossClaimTransfers = false, autoSorterRequireOwnerOrMutualAlly = true,
                    autoSorterStrictLockMatching = false, autoSorterContainersPerFrame = 0,
                    autoSorterNotifyPlayer = false, autoSorterDebugLogging = true,
                });
                Assert.True((bool)res["ok"]);
                Assert.True((bool)res["vehiclesRemoveOnRestart"]);
                Assert.True((bool)res["autoSorterEnabled"]);

                // Out-of-range values are clamped before they are saved.
                var saved = JObject.Parse(File.ReadAllText(SettingsFile));
                Assert.Equal(64, (int)saved["horizontalRange"]);
                Assert.Equal(-1, (int)saved["verticalRange"]);
                Assert.Equal(1, (int)saved["containersPerFrame"]);
                Assert.False((bool)saved["preventCrossClaimTransfers"]);

                var status = string.Join("\n", AgentServer.Console("autosorter"));
                Assert.Contains("enabled=True, range=64x-1, cross-claim protection=False, owner/ally check=True, strict locks=False, containers/frame=1, notifications=False, debug=True", status);

                // A hand edit of the file is picked up by reload.
                saved["horizontalRange"] = 12;
                File.WriteAllText(SettingsFile, saved.ToString());
                Assert.Contains("range=12x-1", string.Join("\n", AgentServer.Console("asort reload")));
                Assert.Contains("range=12x-1", string.Join("\n", AgentServer.Console("autosorter status")));
                Assert.Contains("autosorter reload", string.Join("\n", AgentServer.Console("autosorter what")));
            }
            finally
            {
                AgentServer.Rpc("sync_vehicle_cleanup", new { autoSorterEnabled = false });
            }
            Assert.Contains("enabled=False, range=20x20", string.Join("\n", AgentServer.Console("autosorter")));
        }
    }
}
