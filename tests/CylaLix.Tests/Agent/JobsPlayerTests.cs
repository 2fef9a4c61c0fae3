/*
 * Drives the per-player jobs end to end. Each test joins named clients with ChatTests.Join, sets
 * player state through AgentServer.OnMain, calls AgentServer.Rpc with a platform id and checks the
 * JSON reply. Pid gives the readable id the requests send. Combined gives the combined id the
 * party replies report. Leave skips names that are no longer connected, so finally blocks can call
 * it after a test has already left. Each test undoes what it set, such as party membership, ACL
 * entries and owned records, because AgentServer.Host and the world are static and every test uses
 * them.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The panel's per-player jobs: the reads (stats, kills, skills), the party jobs, the service
    /// actions and the owned vehicles and drones, through the panel stand-in and the router.</summary>
    public class JobsPlayerTests
    {
        /// <summary>
        /// The readable form of the id is the one every request here sends as platformId.
        /// </summary>
        private static string Pid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.ReadablePlatformUserIdentifier);
        /// <summary>
        /// Party members come back under this combined form, so member ids are compared with this
        /// value and not with Pid.
        /// </summary>
        private static string Combined(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.CombinedString);

        private static void Leave(params string[] names)
        {
            // Checking Client(n) first makes leaving repeatable: a name that is already gone is
            // skipped instead of being passed to Host.Leave.
            foreach (var n in names) AgentServer.OnMain(() => { if (AgentServer.Host.Client(n) != null) AgentServer.Host.Leave(n); });
        }

        [Fact]
        public void StatsKillsAndSkillsReadTheOnlinePlayersAndMissAnUnknownOne()
        {
            ChatTests.Join("JobsStatAnn", "JobsStatBen");
            try
            {
                AgentServer.OnMain(() =>
                {
                    var ann = AgentServer.Host.Player("JobsStatAnn");
                    // Distinct values 12, 1 and 3 make a swapped field in the reply show up as a
                    // mismatch in the tuple check below.
                    ann.KilledZombies = 12; ann.KilledPlayers = 1; ann.Died = 3;
                    // Level 4 is read back below together with maxLevel 5 and the perk's kind and
                    // category.
                    ann.Progression.GetProgressionValue("perkMiner").Level = 4;
                    AgentServer.Host.Player("JobsStatBen").KilledZombies = 7;
                    // The reply must give posX 12 and posZ -3. The fractional parts are dropped
                    // toward zero; flooring would give -4 for z.
                    AgentServer.Host.Move("JobsStatAnn", 12.7f, 45f, -3.7f);
                });
                var stats = AgentServer.Rpc("player_stats", new { platformId = Pid("JobsStatAnn") });
                Assert.True((bool)stats["found"]);
                Assert.Equal("JobsStatAnn", (string)stats["name"]);
                Assert.Equal((12, 1, 3), ((int)stats["zombieKills"], (int)stats["playerKills"], (int)stats["deaths"]));
                Assert.Equal((12, -3), ((int)stats["posX"], (int)stats["posZ"]));

                // players_kills takes no id and lists the online players. Single picks each player
                // by platformId, so a missing or duplicated entry fails the test.
                var kills = AgentServer.Rpc("players_kills")["entries"];
                Assert.Equal(12, (int)kills.Single(e => (string)e["platformId"] == Pid("JobsStatAnn"))["zombieKills"]);
                Assert.Equal(7, (int)kills.Single(e => (string)e["platformId"] == Pid("JobsStatBen"))["zombieKills"]);

                // The skills reply lists books as well as perks. perkMiner comes with kind perk
                // and its attribute as category, and bookMiner comes under kind book.
                var perks = AgentServer.Rpc("player_skills", new { platformId = Pid("JobsStatAnn") })["perks"];
                var miner = perks.Single(p => (string)p["name"] == "perkMiner");
                Assert.Equal((4, 5, "perk", "attStrength"), ((int)miner["level"], (int)miner["maxLevel"], (string)miner["kind"], (string)miner["category"]));
                Assert.Equal("book", (string)perks.Single(p => (string)p["name"] == "bookMiner")["kind"]);

                // An id with no online client and an empty id both answer with found false.
                Assert.False((bool)AgentServer.Rpc("player_stats", new { platformId = "Steam_1" })["found"]);
                Assert.False((bool)AgentServer.Rpc("player_skills", new { platformId = "" })["found"]);
            }
            finally { Leave("JobsStatAnn", "JobsStatBen"); }
        }

        [Fact]
        public void QuickJoinBuildsThePartyThatPartyAndSocialSnapshotReport()
        {
            ChatTests.Join("JobsPartyAnn", "JobsPartyBen", "JobsPartyCal");
            try
            {
                // Ben joins Ann. memberCount 2 shows one party holding both, and repeating the
                // same call gives same_party instead of a second join.
                var joined = AgentServer.Rpc("party_quick_join", new { joinerPlatformId = Pid("JobsPartyBen"), targetPlatformId = Pid("JobsPartyAnn") });
                Assert.True((bool)joined["ok"]);
                Assert.Equal(2, (int)joined["memberCount"]);
                Assert.Equal("same_party", (string)AgentServer.Rpc("party_quick_join", new { joinerPlatformId = Pid("JobsPartyBen"), targetPlatformId = Pid("JobsPartyAnn") })["error"]);
                // A joiner id with no online client is refused with joiner_offline.
                Assert.Equal("joiner_offline", (string)AgentServer.Rpc("party_quick_join", new { joinerPlatformId = "Steam_1", targetPlatformId = Pid("JobsPartyAnn") })["error"]);

                // Cal is Ben's ally (not in the party); the party lists its leader first.
                string calEos = AgentServer.OnMain(() =>
                {
                    var cal = AgentServer.Host.Client("JobsPartyCal").CrossplatformId;
                    // Cal is added to the ACL of Ben's persistent data, found by Ben's entity id.
                    // The party reply reports these ACL entries as allies even though Cal is not
                    // in the party.
                    GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(AgentServer.Host.Client("JobsPartyBen").entityId).AddPlayerToACL(cal);
                    // Allies are reported by the cross-platform id, so the expected value comes
                    // from CrossplatformId and not from PlatformId.
                    return cal.CombinedString;
                });
                var party = AgentServer.Rpc("player_party", new { platformId = Pid("JobsPartyBen") });
                Assert.True((bool)party["inParty"]);
                // Order matters here because Assert.Equal compares the sequences item by item.
                // Ann, whose party Ben joined, must be first and the only leader.
                Assert.Equal(new[] { (Combined("JobsPartyAnn"), true), (Combined("JobsPartyBen"), false) },
                    party["members"].Select(m => ((string)m["platformId"], (bool)m["isLeader"])));
                var ally = Assert.Single(party["allies"]);
                // onlineNow is true because Cal is still connected when the reply is built.
                Assert.Equal((calEos, "JobsPartyCal", true), ((string)ally["platformId"], (string)ally["name"], (bool)ally["onlineNow"]));

                // The party is listed once although two of its members are online; solo Cal is not listed.
                var parties = AgentServer.Rpc("player_social_snapshot")["parties"];
                // The Single overload with a predicate fails if Ann's party appears twice in the
                // snapshot.
                var listed = Assert.Single(parties, p => p["members"].Any(m => (string)m["platformId"] == Combined("JobsPartyAnn")));
                Assert.Equal(2, listed["members"].Count());
                Assert.DoesNotContain(parties, p => p["members"].Any(m => (string)m["name"] == "JobsPartyCal"));
            }
            finally
            {
                AgentServer.OnMain(() =>
                {
                    var ben = AgentServer.Host.Player("JobsPartyBen");
                    // The ACL is cleared and both members are taken out of the party before anyone
                    // leaves, so no party or ally survives into later tests. Party?. skips a
                    // player who has no party.
                    GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(ben.entityId).ACL.Clear();
                    foreach (var n in new[] { "JobsPartyAnn", "JobsPartyBen" }) { var p = AgentServer.Host.Player(n); p.Party?.RemovePlayer(p); }
                });
                Leave("JobsPartyAnn", "JobsPartyBen", "JobsPartyCal");
            }
        }

        [Fact]
        public void ServiceActionsEditTheOnlinePlayerAndRefuseWhatDoesNotApply()
        {
            ChatTests.Join("JobsServiceAnn");
            string pid = Pid("JobsServiceAnn");
            try
            {
                AgentServer.OnMain(() =>
                {
                    var p = AgentServer.Host.Player("JobsServiceAnn");
                    // Died 1, six skill points and perkMiner level 3 give remove_death and
                    // reset_skills something to clear. The (0, 0, 0) check below confirms it.
                    p.Died = 1; p.Progression.SkillPoints = 6; p.Progression.GetProgressionValue("perkMiner").Level = 3;
                });
                // The action is matched after trimming and ignoring case, so " Remove_Death " is
                // accepted.
                Assert.True((bool)AgentServer.Rpc("player_service", new { platformId = pid, action = " Remove_Death " })["ok"]);
                // With Died already at 0, a second remove_death returns an error instead of ok.
                Assert.Equal("death_count_already_zero", (string)AgentServer.Rpc("player_service", new { platformId = pid, action = "remove_death" })["error"]);
                // reset_skills must zero both the unspent skill points and the perk level.
                Assert.True((bool)AgentServer.Rpc("player_service", new { platformId = pid, action = "reset_skills" })["ok"]);
                Assert.Equal((0, 0, 0), AgentServer.OnMain(() =>
                {
                    var p = AgentServer.Host.Player("JobsServiceAnn");
                    return (p.Died, p.Progression.SkillPoints, p.Progression.GetProgressionValue("perkMiner").Level);
                }));
                // reset_profile needs the player offline, so it is refused while Ann is connected.
                // An unknown action such as heal gives unsupported_service_action.
                Assert.Equal("player_must_be_offline", (string)AgentServer.Rpc("player_service", new { platformId = pid, action = "reset_profile" })["error"]);
                Assert.Equal("unsupported_service_action", (string)AgentServer.Rpc("player_service", new { platformId = pid, action = "heal" })["error"]);
            }
            finally { Leave("JobsServiceAnn"); }
        }

        [Fact]
        public void OwnedEntitiesListVehiclesAndDronesAndRemoveOneWithItsRecord()
        {
            ChatTests.Join("JobsOwnerAnn");
            string pid = Pid("JobsOwnerAnn");
            try
            {
                var (bike, bikeX) = AgentServer.OnMain(() =>
                {
                    var p = AgentServer.Host.Player("JobsOwnerAnn");
                    // A live minibike is spawned 2 units east of Ann. Its position is what the
                    // listing must report for the vehicle.
                    var v = (EntityVehicle)EntityFactory.CreateEntity(EntityClass.FromString("minibike"), p.position + new Vector3(2f, 0f, 0f));
                    // The live vehicle points back to its owner through belongsPlayerId, next to
                    // the owned record added below.
                    v.belongsPlayerId = p.entityId;
                    GameManager.Instance.World.SpawnEntityInWorld(v);
                    // The drone exists only as a record with a last known position and no spawned
                    // entity. Its x of 300 must therefore come from the record.
                    var drone = new OwnedEntityData(990001, EntityClass.FromString("drone"));
                    drone.SetLastKnownPosition(new Vector3(300f, 40f, -20f));
                    p.ownedEntities.Add(new OwnedEntityData(v.entityId, EntityClass.FromString("minibike")));
                    p.ownedEntities.Add(drone);
                    // A chicken record is owned but is neither vehicle nor drone. The listing
                    // leaves it out, and the remove job refuses it.
                    p.ownedEntities.Add(new OwnedEntityData(990002, EntityClass.FromString("chicken")));
                    return (v.entityId, (double)v.position.x);
                });
                var listed = AgentServer.Rpc("player_owned_entities", new { platformId = pid })["entities"];
                // The drone comes before the vehicle. positionSource tells whether x came from the
                // record (300) or from the live entity (bikeX).
                Assert.Equal(new[] { ("drone", 990001, "owned_record", 300.0), ("vehicle", bike, "live_entity", bikeX) },
                    listed.Select(e => ((string)e["kind"], (int)e["entityId"], (string)e["positionSource"], (double)e["x"])));

                // entityId 0 is treated as missing.
                Assert.Equal("entityId required", (string)AgentServer.Rpc("player_owned_entity_remove", new { platformId = pid, entityId = 0 })["error"]);
                Assert.Equal("owned entity is not a vehicle or drone", (string)AgentServer.Rpc("player_owned_entity_remove", new { platformId = pid, entityId = 990002 })["error"]);
                // Removing the bike must despawn the live entity and drop its record. The
                // World.GetEntity null check and the remaining ids 990001 and 990002 confirm both.
                var removed = AgentServer.Rpc("player_owned_entity_remove", new { platformId = pid, entityId = bike });
                Assert.True((bool)removed["ok"] && (bool)removed["liveEntityRemoved"] && (bool)removed["recordRemoved"]);
                Assert.Null(AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(bike)));
                Assert.Equal(new[] { 990001, 990002 }, AgentServer.OnMain(() => AgentServer.Host.Player("JobsOwnerAnn").ownedEntities.Select(o => o.Id).ToArray()));
            }
            finally
            {
                // All records, including the drone and chicken, are cleared so the next session of
                // Ann starts with none.
                AgentServer.OnMain(() => AgentServer.Host.Player("JobsOwnerAnn").ownedEntities.Clear());
                Leave("JobsOwnerAnn");
            }
        }
    }
}
