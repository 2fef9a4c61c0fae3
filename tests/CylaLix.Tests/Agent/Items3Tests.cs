/*
 * Checks the console commands rpd, rdd, sdc, grablcb, rl, rs, red and sps, which reset a player or
 * edit its stats, against a live player. Each test joins a player through Join and sets up state
 * inside AgentServer.OnMain. It then runs commands and compares the final output line from Last,
 * and reads the changed fields back on the main thread. The commands that delete data are first
 * run without "confirm" to show they change nothing until confirmed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class Items3Tests
    {
        private static EntityPlayer Join(string name)
        {
            return AgentServer.OnMain(() =>
            {
                // Joins only when no client exists under the name, so a repeated call returns the
                // same player entity.
                if (AgentServer.Host.Client(name) == null) AgentServer.Host.Join(name);
                return AgentServer.Host.Player(name);
            });
        }

        /// <summary>
        /// Returns only the final line of the command's console output.
        /// </summary>
        private static string Last(string line) => AgentServer.Console(line).Last();

        [Fact]
        public void RpdResetsTheLivePlayerAndDeletesTheSaveOnlyAfterConfirm()
        {
            var p = Join("Items3RpdAl");
            // Gives the player non-zero deaths, kills and skill points and saves, so the reset has
            // stats to zero and a save file to delete.
            string stem = AgentServer.OnMain(() =>
            {
                p.Died = 4; p.KilledZombies = 9; p.Progression.SkillPoints = 5;
                var ci = AgentServer.Host.Client("Items3RpdAl");
                GameManager.Instance.SavePlayerData(ci);
                return ci.CrossplatformId.CombinedString;
            });
            // The save file is named after the cross-platform id with a .ttp extension in the
            // player data directory.
            string ttp = Path.Combine(GameIO.GetPlayerDataDir(), stem + ".ttp");
            Assert.True(File.Exists(ttp));

            Assert.Equal("usage: rpd <player> [confirm]", Last("rpd"));
            Assert.StartsWith("rpd: this will FULLY RESET Items3RpdAl", Last("rpd Items3RpdAl"));
            // Without confirm only a warning is printed, and Died is still 4.
            Assert.Equal(4, AgentServer.OnMain(() => p.Died));

            var outp = AgentServer.Console("rpd Items3RpdAl confirm");
            Assert.Contains(outp, l => l.StartsWith("rpd: " + stem + " has been reset"));
            Assert.Equal((0, 0, 0), AgentServer.OnMain(() => (p.Died, p.KilledZombies, p.Progression.SkillPoints)));
            Assert.False(File.Exists(ttp));
        }

        [Fact]
        public void RddRemovesOnlyDroneRecordsAfterConfirmAndNeedsTheOnlinePlayer()
        {
            var p = Join("Items3RddAl");
            AgentServer.OnMain(() =>
            {
                // One drone and one non-drone owned entity, so the remaining count shows that rdd
                // removes drones only.
                p.ownedEntities.Add(new OwnedEntityData(990001, EntityClass.FromString("drone")));
                p.ownedEntities.Add(new OwnedEntityData(990002, EntityClass.FromString("chicken")));
            });

            Assert.Equal("usage: rdd <player> [confirm]", Last("rdd"));
            Assert.StartsWith("rdd: this will REMOVE Items3RddAl's owned drones.", Last("rdd Items3RddAl"));
            Assert.Equal(2, AgentServer.OnMain(() => p.ownedEntities.Count));

            Assert.StartsWith("rdd: removed 1 drone record(s)", Last("rdd Items3RddAl confirm"));
            Assert.Equal(EntityClass.FromString("chicken"), AgentServer.OnMain(() => p.ownedEntities.Single().ClassId));

            // The unconfirmed call for an absent player is made first; the not-online error is
            // checked on the confirmed call.
            Last("rdd Items3RddNobody");
            Assert.StartsWith("rdd: player not online: Items3RddNobody", Last("rdd Items3RddNobody confirm"));
        }

        [Fact]
        public void SdcSetsOrAdjustsTheDeathCountAndRefusesBelowZero()
        {
            var p = Join("Items3SdcAl");
            Assert.Equal("usage: sdc <player> <count|+N|-N>", Last("sdc Items3SdcAl"));
            Assert.StartsWith("sdc: 'x' is not a number", Last("sdc Items3SdcAl x"));

            // Plain numbers set the count and signed ones adjust it: 5, then +2 gives 7, -3 gives
            // 4, and -9 would give -5 and is refused, leaving 4.
            Assert.Equal("sdc: Items3SdcAl death count is now 5.", Last("sdc Items3SdcAl 5"));
            Assert.Equal("sdc: Items3SdcAl death count is now 7.", Last("sdc Items3SdcAl +2"));
            Assert.Equal("sdc: Items3SdcAl death count is now 4.", Last("sdc Items3SdcAl -3"));
            Assert.Equal("sdc: resulting death count is below zero", Last("sdc Items3SdcAl -9"));
            Assert.Equal(4, AgentServer.OnMain(() => p.Died));
        }

        [Fact]
        public void GrablcbRemovesClaimsInRadiusAndQueuesOneBlockEach()
        {
            var p = Join("Items3LcbAl");
            var (near, far) = AgentServer.OnMain(() =>
            {
                AgentServer.Host.Move("Items3LcbAl", 2300f, 62f, 2300f);
                var id = AgentServer.Host.Client("Items3LcbAl").CrossplatformId;
                // The near claim is 5 blocks east of the player and the far one 100; with no
                // radius given, grablcb removes only the near one, so its default radius reaches 5
                // blocks but not 100.
                var a = new Vector3i(2305, 62, 2300);
                var b = new Vector3i(2400, 62, 2300);
                GameManager.Instance.persistentPlayers.PlaceLandProtectionBlock(a, id);
                GameManager.Instance.persistentPlayers.PlaceLandProtectionBlock(b, id);
                return (a, b);
            });

            Assert.Equal("usage: grablcb <player> [radius]", Last("grablcb"));
            Assert.Equal("grablcb: player not online: Items3LcbNobody", Last("grablcb Items3LcbNobody"));

            Assert.StartsWith("grablcb: queued 1 land-claim block(s) for Items3LcbAl;", Last("grablcb Items3LcbAl"));
            AgentServer.OnMain(() =>
            {
                // The owner lookup returns null once the near claim is gone, while the far claim
                // keeps its owner.
                Assert.Null(GameManager.Instance.persistentPlayers.GetLandProtectionBlockOwner(near));
                Assert.NotNull(GameManager.Instance.persistentPlayers.GetLandProtectionBlockOwner(far));
            });
        }

        [Fact]
        public void RlRsRedSpsSetTheLiveStatsAndRefuseBadInput()
        {
            var p = Join("Items3StatAl");
            // A non-zero XP deficit gives red something to clear.
            AgentServer.OnMain(() => { p.Progression.ExpDeficit = 300; });

            // Level 0 is answered with usage text, as are a negative skill-point count and a
            // negative kill value below.
            Assert.Equal("usage: rl <player> <level>", Last("rl Items3StatAl 0"));
            Assert.Equal("rl: player not online: Items3StatNobody", Last("rl Items3StatNobody 5"));
            Assert.Equal("rl: set Items3StatAl to level 12", Last("rl Items3StatAl 12"));

            Assert.Equal("usage: rs <player> <count>", Last("rs Items3StatAl -1"));
            Assert.Equal("rs: set Items3StatAl skill points to 0", Last("rs Items3StatAl 0"));

            Assert.Equal("usage: red <player>", Last("red"));
            Assert.Equal("red: cleared XP deficit for Items3StatAl", Last("red Items3StatAl"));

            Assert.Equal("usage: sps <player> <zombiekills|playerkills> <value>", Last("sps Items3StatAl zkills -1"));
            Assert.Equal("sps: status must be zombiekills/zkills or playerkills/pkills", Last("sps Items3StatAl deaths 3"));
            // Status names are matched without regard to case, and the reply uses the name in
            // lower case: "ZKills" is reported as zkills.
            Assert.Equal("sps: set Items3StatAl zkills to 40", Last("sps Items3StatAl ZKills 40"));
            Assert.Equal("sps: set Items3StatAl playerkills to 2", Last("sps Items3StatAl playerkills 2"));

            // Reads all five stats in one main-thread call to compare them with the values the
            // commands set.
            Assert.Equal((12, 0, 0, 40, 2), AgentServer.OnMain(() =>
                (p.Progression.Level, p.Progression.SkillPoints, p.Progression.ExpDeficit, p.KilledZombies, p.KilledPlayers)));
        }
    }
}
