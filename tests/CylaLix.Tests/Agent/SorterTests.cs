/*
 * Tests the auto-sorter's settings path and a basic sort on the shared server. One test sends
 * settings through the sync_vehicle_cleanup RPC and reads the clamped values back from
 * AutoSorter.json. It then checks the autosorter console command's status, reload and usage
 * output. The other test places an inbox and four chests with Crate, opens and closes the inbox as
 * its owner, and polls Count until the wood moves into the one chest the rules allow. Crate and
 * Count are internal so Sorter2Tests can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class SorterTests
    {
        /// <summary>
        /// The sorter's settings file under the shared server's data folder, read and hand-edited
        /// below.
        /// </summary>
        private static string SettingsFile => Path.Combine(AgentServer.DataFolder, "Mods", "CylaLix", "AutoSorter.json");

        [Fact]
        public void SyncVehicleCleanupAppliesTheSorterSettingsAndTheConsoleShowsThem()
        {
            try
            {
                // Sends out-of-range values (horizontal 500, vertical -7, zero containers per
                // frame) together with a vehicle flag, so one call checks both the vehicle options
                // and the clamping.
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
                // 500 is saved as 64, -7 as -1 and 0 as 1; the status line below shows the same
                // clamped values.
                Assert.Equal(64, (int)saved["horizontalRange"]);
                Assert.Equal(-1, (int)saved["verticalRange"]);
                Assert.Equal(1, (int)saved["containersPerFrame"]);
                Assert.False((bool)saved["preventCrossClaimTransfers"]);

                var status = string.Join("\n", AgentServer.Console("autosorter"));
                // The status prints the range as horizontal x vertical, here 64x-1, followed by
                // each flag in a fixed order.
                Assert.Contains("enabled=True, range=64x-1, cross-claim protection=False, owner/ally check=True, strict locks=False, containers/frame=1, notifications=False, debug=True", status);

                // A hand edit of the file is picked up by reload.
                saved["horizontalRange"] = 12;
                File.WriteAllText(SettingsFile, saved.ToString());
                // asort reload picks up the edited horizontal range of 12, and the status
                // subcommand reports it too.
                Assert.Contains("range=12x-1", string.Join("\n", AgentServer.Console("asort reload")));
                Assert.Contains("range=12x-1", string.Join("\n", AgentServer.Console("autosorter status")));
                // An unknown subcommand answers with text that names autosorter reload.
                Assert.Contains("autosorter reload", string.Join("\n", AgentServer.Console("autosorter what")));
            }
            finally
            {
                AgentServer.Rpc("sync_vehicle_cleanup", new { autoSorterEnabled = false });
            }
            // The call in finally sent only autoSorterEnabled, yet the status now shows a range of
            // 20x20 rather than the 12 that was just loaded.
            Assert.Contains("enabled=False, range=20x20", string.Join("\n", AgentServer.Console("autosorter")));
        }

        /// <summary>
        /// Sets the block at pos, creates a storage tile entity for it owned by owner, and adds it
        /// to the world. It then fills slots 0, 1, and so on with the given stacks in order.
        /// Callers run it inside OnMain because it changes world state.
        /// </summary>
        internal static TileEntityComposite Crate(Vector3i pos, string block, PlatformUserIdentifierAbs owner, params (string item, int count)[] stacks)
        {
            var world = GameManager.Instance.World;
            var bv = Block.GetBlockValue(block);
            world.SetBlock(pos, bv);
            var te = TileEntityComposite.CreateStorage(pos, bv, owner);
            world.AddTileEntity(pos, te);
            for (int i = 0; i < stacks.Length; i++)
                te.GetFeature<TEFeatureStorage>().UpdateSlot(i, new ItemStack(ItemClass.GetItem(stacks[i].item), stacks[i].count));
            return te;
        }

        /// <summary>
        /// Sums the count of every non-empty slot whose item class name equals item. It runs on the
        /// main thread itself, so WaitFor can poll it from the test thread.
        /// </summary>
        internal static int Count(TileEntityComposite te, string item) => AgentServer.OnMain(() => te.GetFeature<TEFeatureStorage>().GetSlots()
            .Where(s => s != null && !s.IsEmpty() && s.itemValue.ItemClass.Name == item).Sum(s => s.count));

        [Fact]
        public void ClosingASorterMovesItsItemsIntoNearbyMatchingStorageTheRulesAllow()
        {
            // Owner/ally checks and strict lock matching are on, and cross-claim protection is
            // off; the range is 8 across and 4 up.
            AgentServer.Rpc("sync_vehicle_cleanup", new
            {
                autoSorterEnabled = true, autoSorterHorizontalRange = 8, autoSorterVerticalRange = 4,
                autoSorterPreventCrossClaimTransfers = false, autoSorterRequireOwnerOrMutualAlly = true,
                autoSorterStrictLockMatching = true, autoSorterContainersPerFrame = 4, autoSorterNotifyPlayer = true,
            });
            try
            {
                // This platform id belongs to no joined player; it owns the foreign chest so that
                // the owner/ally check rejects that chest.
                var stranger = new PlatformUserIdentifierAbs("Steam", "76561190000009901");
                var (inbox, mine, foreign, locked, far) = AgentServer.OnMain(() =>
                {
                    var ci = AgentServer.Host.Join("SorterSam");
                    var owner = ci.CrossplatformId ?? ci.PlatformId;
                    var world = GameManager.Instance.World;
                    int y = world.GetHeight(9100, 9100) + 1;
                    // The locked chest is built first so it can be locked through its lockable
                    // feature before it is returned; with strict lock matching, the unlocked inbox
                    // may not feed it.
                    var l = Crate(new Vector3i(9101, y, 9100), "chest", owner, ("resourceWood", 1));
                    l.GetFeature<TEFeatureLockable>().SetLocked(true);
                    // The inbox is at x 9100. The player's own chest is three blocks east, the
                    // foreign chest one block north and the locked chest one block east. The far
                    // chest is 20 blocks east, outside the range of 8. No chest holds scrap iron,
                    // so those 5 items stay.
                    return (Crate(new Vector3i(9100, y, 9100), "sorterChest", owner, ("resourceWood", 10), ("resourceScrapIron", 5)),
                        Crate(new Vector3i(9103, y, 9100), "chest", owner, ("resourceWood", 1)),
                        Crate(new Vector3i(9100, y, 9101), "chest", stranger, ("resourceWood", 1)),
                        l,
                        Crate(new Vector3i(9120, y, 9100), "chest", owner, ("resourceWood", 1)));
                });
                // The owner opens and closes the inbox.
                AgentServer.OnMain(() =>
                {
                    int id = AgentServer.Host.Client("SorterSam").entityId;
                    Assert.True(inbox.TryLockServer(id, null));
                    inbox.UnlockServer(id);
                });
                // Wood goes from 10 in the inbox to 1 + 10 = 11 in the player's own chest.
                AgentServer.WaitFor(() => Count(mine, "resourceWood") == 11, TimeSpan.FromSeconds(10), "sorted wood");
                Assert.Equal(0, Count(inbox, "resourceWood"));
                Assert.Equal(5, Count(inbox, "resourceScrapIron"));
                // Another owner's storage, a locked one (strict locks) and one out of range are left alone.
                Assert.Equal(1, Count(foreign, "resourceWood"));
                Assert.Equal(1, Count(locked, "resourceWood"));
                Assert.Equal(1, Count(far, "resourceWood"));
                // The notice reports 10 items moved into 1 container, matching the one chest that
                // passed every rule.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => GameManager.Instance.Tooltips.Contains("SorterSam: AutoSorter moved 10 items into 1 container.")),
                    TimeSpan.FromSeconds(5), "sorter notice");
            }
            finally
            {
                // Turning the sorter off and removing the player keeps later tests on the shared
                // server from seeing either.
                AgentServer.Rpc("sync_vehicle_cleanup", new { autoSorterEnabled = false });
                AgentServer.OnMain(() => { if (AgentServer.Host.Client("SorterSam") != null) AgentServer.Host.Leave("SorterSam"); });
            }
        }
    }
}
