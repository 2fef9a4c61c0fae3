/*
 * Checks the static geometry, mode and timing rules behind chunk resets. It covers how two block
 * corners widen to whole 16-block chunks and their regions, which requests need maintenance mode,
 * which player positions count as inside an online reset, and how long each scope may run.
 */
using System;
using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    public class ProtocolChunkResetTests
    {
        [Fact]
        public void CreateWidensAnyCornerOrderToWholeChunksAndRegions()
        {
            // The corners are given in reversed order. -5 floors to chunk -1 (block -16) and -600
            // to chunk -38 (block -608), while 20 and 40 extend to the last blocks of chunks 1 and
            // 2, which are 31 and 47.
            var plan = ChunkResetGeometry.Create(20, 40, -5, -600);
            Assert.Equal((-16, -608, 31, 47), (plan.X1, plan.Z1, plan.X2, plan.Z2));
            Assert.Equal((-1, -38, 1, 2), (plan.ChunkMinX, plan.ChunkMinZ, plan.ChunkMaxX, plan.ChunkMaxZ));
            // Chunks -1..1 give 3 columns and chunks -38..2 give 41 rows.
            Assert.Equal(3L * 41, plan.ChunkCount);
            Assert.Equal((-1, -2, 0, 0), (plan.RegionMinX, plan.RegionMinZ, plan.RegionMaxX, plan.RegionMaxZ));
            // Edges are inclusive, so a box touching the corner 31,47 intersects, while one
            // starting at x 32 does not.
            Assert.True(plan.Intersects(40, 50, 31, 47));
            Assert.False(plan.Intersects(32, 0, 40, 0));
        }

        [Fact]
        public void FloorDivRoundsNegativesDownAndRefusesZero()
        {
            // C# division truncates -1/16 to 0, but this floors it to -1, so -16 stays in chunk -1
            // and -17 moves to chunk -2.
            Assert.Equal(-1, ChunkResetGeometry.FloorDiv(-1, 16));
            Assert.Equal(-1, ChunkResetGeometry.FloorDiv(-16, 16));
            Assert.Equal(-2, ChunkResetGeometry.FloorDiv(-17, 16));
            Assert.Equal(0, ChunkResetGeometry.FloorDiv(15, 16));
            Assert.Throws<DivideByZeroException>(() => ChunkResetGeometry.FloorDiv(1, 0));
        }

        [Fact]
        public void ValidateKeepsWholeMapAndRetirementsInMaintenance()
        {
            Assert.Null(ChunkResetMode.Validate(new ChunkResetRequest { Mode = "maintenance", Scope = "entire_map", RetirementClaimX = 1 }));
            Assert.Null(ChunkResetMode.Validate(new ChunkResetRequest { Mode = "online", Scope = "Saved_Regions" }));
            // Validate returns null when it accepts a request and a message when it refuses one.
            // Mode case matters here (Online fails), while scope case did not.
            Assert.StartsWith("Unknown chunk reset mode", ChunkResetMode.Validate(new ChunkResetRequest { Mode = "Online" }));
            Assert.Contains("Whole-map resets require maintenance", ChunkResetMode.Validate(new ChunkResetRequest { Mode = "online", Scope = "entire_map" }));
            Assert.Equal("Base retirement requires maintenance mode.",
                ChunkResetMode.Validate(new ChunkResetRequest { Mode = "online", Scope = "area", RetirementProtectionClaimId = "c1" }));
        }

        [Fact]
        public void OnlineAreaCountsPlayersWithinOneChunkOfTheSnappedBounds()
        {
            // Corners 3..20 snap to blocks 0..31, and a one-chunk margin widens that to -16..47,
            // so -16 is inside and -16.5 is just outside.
            var area = new ChunkResetRequest { Mode = "online", Scope = "area", X1 = 3, Z1 = 3, X2 = 20, Z2 = 20 };
            Assert.True(ChunkResetMode.PlayerInOnlineArea(area, -16, 47));
            Assert.False(ChunkResetMode.PlayerInOnlineArea(area, -16.5, 0));
            // The null entry is skipped, and region 100..110 snaps to 96..111, then widens to
            // 80..127.
            var saved = new ChunkResetRequest
            {
                Mode = "online", Scope = "saved_regions",
                Areas = new[] { null, new ResetRegionDefinition { X1 = 100, Z1 = 100, X2 = 110, Z2 = 110 } }
            };
            Assert.True(ChunkResetMode.PlayerInOnlineArea(saved, 127, 80));
            Assert.False(ChunkResetMode.PlayerInOnlineArea(saved, 0, 0));
            area.Mode = "maintenance";
            Assert.False(ChunkResetMode.PlayerInOnlineArea(area, 5, 5));
        }

        [Fact]
        public void TimingGivesEachScopeItsBudgetAndOneMinuteMoreToAnswer()
        {
            // Scope matching ignores case, and a null scope gets the 5-minute default.
            Assert.Equal(TimeSpan.FromMinutes(25), ChunkResetTiming.OperationBudget("ENTIRE_MAP"));
            Assert.Equal(TimeSpan.FromMinutes(20), ChunkResetTiming.OperationBudget("saved_regions"));
            Assert.Equal(TimeSpan.FromMinutes(5), ChunkResetTiming.OperationBudget(null));
            Assert.Equal(TimeSpan.FromMinutes(21), ChunkResetTiming.ResponseTimeout("saved_regions"));
        }
    }
}
