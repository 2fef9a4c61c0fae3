/*
 * Marks the crate at a placed position as having an unreadable lock state, then checks that
 * read_crate answers busy with the error "crate lock state unavailable".
 */
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class CrateLockTests
    {
        [Fact]
        public void ReadCrateReportsAnUnreadableLockStateAsUnknown()
        {
            var pos = ItemsTests.PlaceCrate(2710, 2710, ("resourceWood", 3));
            AgentServer.OnMain(() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).LockStateUnreadable = true);
            try
            {
                var read = AgentServer.Rpc("read_crate", new { x = pos.x, y = pos.y, z = pos.z });
                Assert.True((bool)read["busy"], read.ToString());
                Assert.Equal("crate lock state unavailable", (string)read["error"]);
            }
            finally
            {
                // The flag is cleared in finally, so a failed assertion does not leave this tile
                // entity flagged for any later read of the same position.
                AgentServer.OnMain(() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).LockStateUnreadable = false);
            }
        }
    }
}
