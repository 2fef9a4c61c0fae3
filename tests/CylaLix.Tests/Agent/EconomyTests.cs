/*
 * Exercises the economy role features end to end. Roles and player assignments are pushed with
 * sync_economy_roles, and then the chat commands /heal and /repair are checked against each
 * player's role abilities and cooldowns. The panel RPCs economy_role_heal, economy_role_repair and
 * economy_role_buff are checked directly against health, held item wear and buffs. Effects land
 * asynchronously, so the tests poll with WaitFor when a change is expected. When nothing should
 * change, they sleep briefly before asserting.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class EconomyTests
    {
        /// <summary>
        /// Returns the platform id string that role assignments key on, together with the entity id
        /// that the panel RPCs take.
        /// </summary>
        private static (string readableId, int entityId) Join(string name)
        {
            return AgentServer.OnMain(() =>
            {
                // Reuses a client already connected under this name, so a repeated run or a shared
                // name does not join twice.
                var ci = AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name);
                // Reading Received here consumes the packets queued so far, so a later Whispers
                // call counts only replies to the commands that follow.
                AgentServer.Host.Received(name);
                return (ci.PlatformId.ReadablePlatformUserIdentifier, ci.entityId);
            });
        }

        /// <summary>
        /// Every call sends the same two roles: medic heals 30 with a 600 second cooldown, and
        /// smith repairs 50 percent with a 600 second cooldown. Only the assignments vary.
        /// </summary>
        private static void SyncRoles(params (string platformId, string slug)[] assignments)
        {
            var res = AgentServer.Rpc("sync_economy_roles", new
            {
                roles = new object[]
                {
                    new { slug = "medic", label = "Medic", canHealSelf = true, healAmount = 30, healCooldownSec = 600, canRepairHeld = false },
                    new { slug = "smith", label = "Smith", canHealSelf = false, canRepairHeld = true, repairPercent = 50, repairCooldownSec = 600 },
                },
                assignments = assignments.Select(a => new { platformId = a.platformId, roleSlug = a.slug }).ToArray(),
            });
            // The reply must count both roles and one assignment for each pair passed in.
            Assert.True((bool)res["Ok"]);
            Assert.Equal(2, (int)res["Roles"]);
            Assert.Equal(assignments.Length, (int)res["Assignments"]);
        }

        /// <summary>Chat lines sent to this player alone since the last look.</summary>
        private static int Whispers(string name) => AgentServer.OnMain(() =>
            AgentServer.Host.Received(name).OfType<NetPackageChat>().Count(c => c.recipientEntityIds != null && c.recipientEntityIds.Count == 1));

        /// <summary>
        /// Reads the current health of the named player's entity.
        /// </summary>
        private static int Health(string name) => AgentServer.OnMain(() => AgentServer.Host.Player(name).Health);

        [Fact]
        public void ChatHealFollowsTheRoleAndItsCooldown()
        {
            var medic = Join("EconMedicMia");
            var smith = Join("EconSmithSam");
            SyncRoles((medic.readableId, "medic"), (smith.readableId, "smith"));
            // Both players start at 50, so a heal of 30 shows as 80 and a refused heal leaves 50.
            AgentServer.OnMain(() => { AgentServer.Host.Player("EconMedicMia").Health = 50; AgentServer.Host.Player("EconSmithSam").Health = 50; });

            AgentServer.OnMain(() => AgentServer.Host.Chat("EconMedicMia", "/heal"));
            // Polls for up to 10 seconds because the heal is applied after the chat line is
            // handled.
            AgentServer.WaitFor(() => Health("EconMedicMia") == 80, System.TimeSpan.FromSeconds(10), "heal of 30");
            // A count above zero means the command drew a private reply.
            Assert.True(Whispers("EconMedicMia") > 0);
            // The cooldown refuses the second heal.
            AgentServer.OnMain(() => AgentServer.Host.Chat("EconMedicMia", "/heal"));
            // A refused command has nothing to wait for, so a short pause gives it time to act
            // before health is checked. The 600 second cooldown cannot expire within the test.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(80, Health("EconMedicMia"));
            // The refusal is whispered too, and Received drained the earlier reply, so this counts
            // only the new notice.
            Assert.True(Whispers("EconMedicMia") > 0);

            // A role without the heal ability gets a notice and no health.
            AgentServer.OnMain(() => AgentServer.Host.Chat("EconSmithSam", "/heal"));
            System.Threading.Thread.Sleep(300);
            // The smith role has canHealSelf false, so its health stays at 50.
            Assert.Equal(50, Health("EconSmithSam"));
            Assert.True(Whispers("EconSmithSam") > 0);
        }

        [Fact]
        public void ChatRepairFixesTheHeldItemForItsRoleOnly()
        {
            var smith = Join("EconSmithSue");
            var medic = Join("EconMedicMo");
            SyncRoles((smith.readableId, "smith"), (medic.readableId, "medic"));
            // Wear is the held item's UseTimes, where a higher number means more worn.
            float Wear(string name) => AgentServer.OnMain(() => AgentServer.Host.Player(name).inventory.holdingItemItemValue.UseTimes);
            AgentServer.OnMain(() =>
            {
                // Each player gets a club worn to 400 in slot 0 and holds it, so /repair acts on
                // that item.
                foreach (var n in new[] { "EconSmithSue", "EconMedicMo" })
                {
                    var inv = AgentServer.Host.Player(n).inventory;
                    var club = ItemClass.GetItem("meleeClub");
                    club.UseTimes = 400f;
                    inv.SetItem(0, club, 1);
                    inv.SetHoldingItemIdx(0);
                }
            });

            AgentServer.OnMain(() => AgentServer.Host.Chat("EconSmithSue", "/repair"));
            // 50% of 500 uses is 250 off the 400 worn.
            AgentServer.WaitFor(() => Wear("EconSmithSue") == 150f, System.TimeSpan.FromSeconds(10), "repair of 250");
            // A second repair falls inside the 600 second cooldown, so wear stays at 150.
            AgentServer.OnMain(() => AgentServer.Host.Chat("EconSmithSue", "/repair"));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(150f, Wear("EconSmithSue"));

            // The medic role has canRepairHeld false, so the club keeps its 400 wear.
            AgentServer.OnMain(() => AgentServer.Host.Chat("EconMedicMo", "/repair"));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(400f, Wear("EconMedicMo"));
        }

        [Fact]
        public void PanelHealRepairAndBuffActOnThePlayer()
        {
            // No roles are synced here, so the panel RPCs act without any role or cooldown check.
            var p = Join("EconPanelPat");
            AgentServer.OnMain(() =>
            {
                var e = AgentServer.Host.Player("EconPanelPat");
                e.Health = 40;
                var gun = ItemClass.GetItem("gunPistol");
                gun.UseTimes = 200f;
                e.inventory.SetItem(0, gun, 1);
                e.inventory.SetHoldingItemIdx(0);
            });

            // A heal of 25 from 40 gives 65.
            Assert.True((bool)AgentServer.Rpc("economy_role_heal", new { entityId = p.entityId, amount = 25 })["ok"]);
            Assert.Equal(65, Health("EconPanelPat"));
            // An amount of 0 raises health from 65 to 100, a full heal.
            Assert.True((bool)AgentServer.Rpc("economy_role_heal", new { entityId = p.entityId, amount = 0 })["ok"]);
            Assert.Equal(100, Health("EconPanelPat"));
            // An entity id that matches no entity gives this error instead of ok.
            Assert.Equal("entity not found", (string)AgentServer.Rpc("economy_role_heal", new { entityId = 987654, amount = 5 })["error"]);

            // 10% of 300 uses is 30 off the 200 worn.
            Assert.True((bool)AgentServer.Rpc("economy_role_repair", new { entityId = p.entityId, percent = 10 })["ok"]);
            Assert.Equal(170f, AgentServer.OnMain(() => AgentServer.Host.Player("EconPanelPat").inventory.holdingItemItemValue.UseTimes));
            // A percent of 0 sets UseTimes to 0, which is a full repair.
            Assert.True((bool)AgentServer.Rpc("economy_role_repair", new { entityId = p.entityId, percent = 0 })["ok"]);
            Assert.Equal(0f, AgentServer.OnMain(() => AgentServer.Host.Player("EconPanelPat").inventory.holdingItemItemValue.UseTimes));

            var buff = AgentServer.Rpc("economy_role_buff", new { entityId = p.entityId, buffName = "buffSunscreen", durationSeconds = 120 });
            Assert.True((bool)buff["ok"], (string)buff["error"]);
            // The remaining duration of the buff, or -1 if the buff was not applied.
            float left = AgentServer.OnMain(() => AgentServer.Host.Player("EconPanelPat").Buffs.GetBuff("buffSunscreen")?.DurationInSeconds ?? -1f);
            // The lower bound of 100 leaves room for time passing between applying the buff and
            // reading it back.
            Assert.InRange(left, 100f, 120f);
            var unknown = AgentServer.Rpc("economy_role_buff", new { entityId = p.entityId, buffName = "buffNoSuch", durationSeconds = 5 });
            Assert.False((bool)unknown["ok"]);
            // The error echoes the unknown buff name.
            Assert.Equal("unknown buff: buffNoSuch", (string)unknown["error"]);
        }
    }
}
