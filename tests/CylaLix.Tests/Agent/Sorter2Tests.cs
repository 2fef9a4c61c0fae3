/*
 * Tests the auto-sorter's cross-claim protection. An inbox sorter chest in one player's claim
 * holds wood, and a matching chest owned by the same player stands just inside a second player's
 * claim. With protection on, closing the inbox moves nothing and a no-storage notice appears. With
 * protection off, the same close fills that chest. Settings go through the sync_vehicle_cleanup
 * RPC, and the helpers pass straight through to SorterTests' Crate and Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class Sorter2Tests
    {
        private static TileEntityComposite Crate(Vector3i pos, string block, PlatformUserIdentifierAbs owner, params (string item, int count)[] stacks) =>
            SorterTests.Crate(pos, block, owner, stacks);

        private static int Count(TileEntityComposite te, string item) => SorterTests.Count(te, item);

        /// <summary>
        /// Owner/ally checks and strict lock matching are off, so cross-claim protection is the
        /// only rule that can keep the target chest out.
        /// </summary>
        private static void Settings(bool preventCrossClaim) => AgentServer.Rpc("sync_vehicle_cleanup", new
        {
            autoSorterEnabled = true, autoSorterHorizontalRange = 8, autoSorterVerticalRange = 4,
            autoSorterPreventCrossClaimTransfers = preventCrossClaim, autoSorterRequireOwnerOrMutualAlly = false,
            autoSorterStrictLockMatching = false, autoSorterContainersPerFrame = 4, autoSorterNotifyPlayer = true,
        });

        /// <summary>
        /// A lock and unlock by the joined player on the main thread counts as opening and closing
        /// the inbox; the lock must succeed, and the caller waits for the sort afterwards.
        /// </summary>
        private static void OpenAndClose(TileEntityComposite te) => AgentServer.OnMain(() =>
        {
            int id = AgentServer.Host.Client("SorterSue").entityId;
            Assert.True(te.TryLockServer(id, null));
            te.UnlockServer(id);
        });

        [Fact]
        public void CrossClaimProtectionKeepsAnInboxFromFeedingStorageInAnotherPlayersClaim()
        {
            Settings(preventCrossClaim: true);
            try
            {
                var (inbox, target) = AgentServer.OnMain(() =>
                {
                    var sue = AgentServer.Host.Join("SorterSue");
                    var otto = AgentServer.Host.Join("SorterOtto");
                    var owner = sue.CrossplatformId ?? sue.PlatformId;
                    var world = GameManager.Instance.World;
                    // One block above the terrain at x 9400, z 9400; both keystones and both
                    // crates use this level.
                    int y = world.GetHeight(9400, 9400) + 1;
                    // Claim size 41: Sue's claim covers x 9360..9400, Otto's x 9405..9445.
                    GameManager.Instance.ChangeBlocks(owner, new List<BlockChangeInfo> { new BlockChangeInfo(new Vector3i(9380, y, 9400), Block.GetBlockValue("keystoneBlock")) });
                    GameManager.Instance.ChangeBlocks(otto.CrossplatformId ?? otto.PlatformId, new List<BlockChangeInfo> { new BlockChangeInfo(new Vector3i(9425, y, 9400), Block.GetBlockValue("keystoneBlock")) });
                    // Both crates belong to the inbox owner. The inbox at x 9400 sits on the edge
                    // of that player's claim. The target at x 9405 is five blocks away, within the
                    // horizontal range of 8, but lies in the other claim, so claim ownership is
                    // all that separates them.
                    return (Crate(new Vector3i(9400, y, 9400), "sorterChest", owner, ("resourceWood", 10)),
                        Crate(new Vector3i(9405, y, 9400), "chest", owner, ("resourceWood", 1)));
                });
                // Confirms that the second player's keystone was recorded as one claim; without it
                // the cross-claim case would not be set up.
                Assert.Equal(1, AgentServer.OnMain(() => GameManager.Instance.persistentPlayers.GetPlayerData(AgentServer.Host.Client("SorterOtto").CrossplatformId).LPBlocks.Count));

                OpenAndClose(inbox);
                // A blocked transfer changes no count, so the test waits up to ten seconds for the
                // notice and then checks that both counts are unchanged.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => GameManager.Instance.Tooltips.Contains("SorterSue: AutoSorter found no matching available storage.")),
                    TimeSpan.FromSeconds(10), "no-storage notice");
                Assert.Equal(10, Count(inbox, "resourceWood"));
                Assert.Equal(1, Count(target, "resourceWood"));

                // The same chest is fed once the protection is off.
                Settings(preventCrossClaim: false);
                OpenAndClose(inbox);
                AgentServer.WaitFor(() => Count(target, "resourceWood") == 11, TimeSpan.FromSeconds(10), "sorted wood");
                Assert.Equal(0, Count(inbox, "resourceWood"));
            }
            finally
            {
                // Turning the sorter off and removing both players keeps them out of later tests
                // on the shared server.
                AgentServer.Rpc("sync_vehicle_cleanup", new { autoSorterEnabled = false });
                AgentServer.OnMain(() =>
                {
                    foreach (var n in new[] { "SorterSue", "SorterOtto" })
                        if (AgentServer.Host.Client(n) != null) AgentServer.Host.Leave(n);
                });
            }
        }
    }
}
