/*
 * Checks two location-bound behaviours on the shared host. In the first, the claim enforcer moves
 * an intruder out of a claim and sets the player's PvP mode by console command while inside. In
 * the second, the player-load guard holds back POI switch refreshes from quests read back from a
 * save. Both claims cover one square, one of type access and one of type pvp with mode 2, so a
 * single position lies inside both. Positions and POIs are set on the main thread, and results are
 * read back the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The claim enforcer's push-out on its 1 s loop, and the player-load guard on a join with a save.</summary>
    public class Loop4Tests
    {
        /// <summary>
        /// Bounds run from -700 to -660 on both axes, a 40-block square.
        /// </summary>
        private static JObject Claim(string id, string type) => new JObject
        {
            ["claimId"] = id, ["type"] = type, ["wBound"] = -700, ["eBound"] = -660, ["sBound"] = -700, ["nBound"] = -660, ["pvpKillingMode"] = 2
        };

        [Fact]
        public void ClaimEnforcerPushesAnIntruderOutAndSwitchesPvpWhileInside()
        {
            AgentServer.OnMain(() =>
            {
                AgentServer.Host.Join("L4Intruder");
                AgentServer.Host.Move("L4Intruder", -800, GameManager.Instance.World.GetHeight(-800, -800) + 1, -800);
                AgentServer.Host.Received("L4Intruder");
            });
            // The server's own PvP mode, which the player must be sent again once outside the pvp
            // claim.
            int serverMode = AgentServer.OnMain(() => GamePrefs.GetInt(EnumGamePrefs.PlayerKillingMode));
            // Packages are gathered across every poll into one list, so the checks after the wait
            // see all that the loop sent.
            var got = new List<NetPackage>();
            try
            {
                AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray(Claim("l4-keep", "access"), Claim("l4-pvp", "pvp")) });
                // 5 blocks in from the west edge, the nearest one: the player lands 3 blocks beyond it.
                AgentServer.OnMain(() => AgentServer.Host.Move("L4Intruder", -695, GameManager.Instance.World.GetHeight(-695, -680) + 1, -680));
                AgentServer.WaitFor(() => AgentServer.OnMain(() =>
                {
                    got.AddRange(AgentServer.Host.Received("L4Intruder"));
                    var pos = AgentServer.Host.Player("L4Intruder").GetPosition();
                    // The wait ends only when both the new position and the command restoring the
                    // server mode have been seen. The int casts drop the fraction of the float
                    // position.
                    return (int)pos.x == -703 && (int)pos.z == -680
                        && got.OfType<NetPackageConsoleCmdClient>().Any(c => c.cmd == "sgs PlayerKillingMode " + serverMode);
                }), TimeSpan.FromSeconds(10), "L4Intruder pushed out and the server's PvP mode restored");
                Assert.Contains(got.OfType<NetPackageChat>(), c => c.msg.Contains("'l4-keep' is off-limits to you"));
                // Order matters: mode 2 is sent on entering the pvp claim, and the server's mode
                // is sent after the push-out.
                Assert.Equal(new[] { "sgs PlayerKillingMode 2", "sgs PlayerKillingMode " + serverMode }, got.OfType<NetPackageConsoleCmdClient>().Select(c => c.cmd));
            }
            finally
            {
                AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray() });
                AgentServer.OnMain(() => AgentServer.Host.Leave("L4Intruder"));
            }
        }

        [Fact]
        public void PlayerLoadHoldsBackPoiSwitchRefreshesThatRunOutsideALoad()
        {
            // The prefab is 8 by 8 blocks from (-640, -760), so the quest's x -636 and z -756 fall
            // inside it.
            var poi = AgentServer.OnMain(() =>
            {
                var deco = GameManager.Instance.GetDynamicPrefabDecorator();
                var pi = new PrefabInstance(deco.GetNextId(), null, new Vector3i(-640, 0, -760), 0, new Prefab(new Vector3i(8, 200, 8)), 0) { name = "poi_l4_switches" };
                deco.AddPrefab(pi, true);
                return pi;
            });
            var quest = new Quest("quest_clear") { CurrentState = Quest.QuestState.InProgress, Position = new Vector3(-636, 50, -756) };
            try
            {
                // The player leaves with a quest under way in the POI, so the save holds it.
                AgentServer.OnMain(() =>
                {
                    AgentServer.Host.Join("L4Loader");
                    AgentServer.Host.Client("L4Loader").latestPlayerData.questJournal.quests.Add(quest);
                    AgentServer.Host.Leave("L4Loader");
                });
                // Joining again reads the save; the quest restored in the POI asks for a switch refresh there.
                AgentServer.OnMain(() => AgentServer.Host.Join("L4Loader"));
                Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Client("L4Loader").latestPlayerData.questJournal.quests),
                    q => q.ID == "quest_clear" && q.CurrentState == Quest.QuestState.InProgress);
                // Still 0 after the join: the refresh requested while loading the saved quest was
                // held back.
                Assert.Equal(0, AgentServer.OnMain(() => poi.lastQuestClass));

                // Called directly, outside a load, the same refresh goes through and sets the
                // value to 1.
                AgentServer.OnMain(() => poi.RefreshSwitchesInContainingPoi(quest));
                Assert.Equal(1, AgentServer.OnMain(() => poi.lastQuestClass));
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("L4Loader")); }
        }
    }
}
