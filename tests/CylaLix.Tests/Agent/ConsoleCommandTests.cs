/*
 * Runs the agent's console commands on the shared test server and checks both the text they print
 * and their effect on players, entities, chat and stored state. Small helpers join the output into
 * one string, join or reuse named players, read positions and received chat on the main thread,
 * and spawn entities with an owner set before they enter the world. Settings a test changes are
 * put back in finally blocks, since later tests share the same server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's console commands, each run through the stand-in server console.</summary>
    public class ConsoleCommandTests
    {
        /// <summary>
        /// The console's output lines are joined with newlines, so one Contains or Equal checks the
        /// whole reply.
        /// </summary>
        private static string Run(string line) => string.Join("\n", AgentServer.Console(line));

        /// <summary>
        /// A player who has already joined is reused instead of joining a second time.
        /// </summary>
        private static ClientInfo Join(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name));

        private static Vector3 Pos(string name) => AgentServer.OnMain(() => AgentServer.Host.Player(name).position);

        /// <summary>
        /// The owner is set through ILockable before the entity is spawned into the world; the
        /// vehicle test passes null and assigns owners with ov afterwards.
        /// </summary>
        private static T Spawn<T>(string cls, Vector3 at, PlatformUserIdentifierAbs owner) where T : Entity
            => AgentServer.OnMain(() =>
            {
                var e = (T)EntityFactory.CreateEntity(EntityClass.FromString(cls), at);
                ((ILockable)e).SetOwner(owner);
                GameManager.Instance.World.SpawnEntityInWorld(e);
                return e;
            });

        /// <summary>
        /// Returns the text of the chat packets the named client has received.
        /// </summary>
        private static List<string> ChatLines(string name)
            => AgentServer.OnMain(() => AgentServer.Host.Received(name)).OfType<NetPackageChat>().Select(c => c.msg).ToList();

        [Fact]
        public void BloodMoonStatusAndSpawnerScaling()
        {
            // The clock is saved so the finally block can put it back for later tests.
            ulong before = AgentServer.OnMain(() => GameManager.Instance.World.worldTime);
            try
            {
                Assert.Contains("Blood Moon: day 7", Run("rb-bm"));
                // Six days of 24000 ticks plus 22000 ticks, at 1000 ticks an hour, puts the clock
                // at 22:00 on day 7, the blood moon day reported above.
                AgentServer.OnMain(() => { GameManager.Instance.World.worldTime = 6 * 24000UL + 22000UL; });
                Assert.Contains("ACTIVE NOW", Run("bloodmoon-status"));
                Assert.Contains("fired the 4 sample", Run("rb-bm test"));
                // isbloodmoon is checked against the director's flag, which is set here directly
                // and cleared again in the finally block.
                AgentServer.OnMain(() => { GameManager.Instance.World.aiDirector.BloodMoonComponent.BloodMoonActive = true; });
                Assert.Equal("Blood moon active: True", Run("isbloodmoon"));
            }
            finally
            {
                AgentServer.OnMain(() => { GameManager.Instance.World.worldTime = before; GameManager.Instance.World.aiDirector.BloodMoonComponent.BloodMoonActive = false; });
            }
            Assert.Equal("Blood moon active: False", Run("isbloodmoon"));

            // The spawner settings scale the horde the game builds at horde start.
            Join("ConBmAlice");
            try
            {
                Assert.Contains("scaling ACTIVE", Run("rb-bmspawn override true"));
                // Scaling to online players is turned off, so the count applies per player as
                // given.
                Run("rb-bmspawn scale false");
                // A count of 100 is clamped to the maximum of 64.
                Assert.Contains("count (per player) = 64", Run("rb-bmspawn count 100"));
                // bmsEnemyCount sets the same value as rb-bmspawn count.
                Assert.Contains("count (per player) = 3", Run("bmsEnemyCount 3"));
                Assert.Contains("expected a number 0-64", Run("rb-bmspawn count many"));
                // A party built from one player gets enemyActiveMax 3: 3 enemies per player times
                // one player.
                int max = AgentServer.OnMain(() =>
                {
                    var party = new AIDirectorBloodMoonParty();
                    party.players.Add(AgentServer.Host.Player("ConBmAlice"));
                    party.InitParty();
                    return party.enemyActiveMax;
                });
                Assert.Equal(3, max);
            }
            finally { Run("rb-bmspawn override false"); Run("rb-bmspawn count 0"); }
            Assert.Contains("override OFF", Run("rb-bmspawn"));
        }

        [Fact]
        public void ClaimTestZoneAndStatus()
        {
            // Three numbers instead of the four bounds give the usage text.
            Assert.StartsWith("usage: rb-claimtest", Run("rb-claimtest normal 1 2"));
            // The four numbers are the zone's west, east, south and north edges.
            Assert.Contains("injected 'hostilefree' zone W-10 E10 S-10 N10", Run("rb-claimtest hostilefree -10 10 -10 10"));
            Assert.Contains("cached=1 hostilefree=1", Run("rb-claimstatus"));
            Assert.Contains("cleared", Run("rb-claimtest clear"));
            Assert.Contains("cached=0", Run("rb-claimstatus"));
        }

        [Fact]
        public void LandClaimsListAllyAndRemove()
        {
            var a = Join("ConClaimAnn");
            var b = Join("ConClaimBen");
            var at1 = new Vector3i(500, 40, 500);
            var at2 = new Vector3i(560, 40, 500);
            // Both keystones are placed as the player's own, 60 blocks apart, so each can be
            // removed by a different route below.
            AgentServer.OnMain(() => GameManager.Instance.ChangeBlocks(a.CrossplatformId, new List<BlockChangeInfo>
            {
                new BlockChangeInfo(at1, Block.GetBlockValue("keystoneBlock")),
                new BlockChangeInfo(at2, Block.GetBlockValue("keystoneBlock")),
            }));
            Assert.Equal(2, AgentServer.OnMain(() => GameManager.Instance.persistentPlayers.GetPlayerData(a.CrossplatformId).LPBlocks.Count));
            string list = Run("llp ConClaimAnn");
            Assert.Contains("500", list);
            Assert.Contains("Total of 2 keystones for 1 owner(s).", list);

            // rb-friend and af are one command: the bare name prints af's usage, and af then makes
            // each player an ally of the other.
            Assert.StartsWith("usage: af", Run("rb-friend"));
            Run("af ConClaimAnn ConClaimBen");
            Assert.True(AgentServer.OnMain(() => GameManager.Instance.persistentPlayers.GetPlayerData(a.CrossplatformId).ACL.Contains(b.CrossplatformId)
                && GameManager.Instance.persistentPlayers.GetPlayerData(b.CrossplatformId).ACL.Contains(a.CrossplatformId)));

            // rlp is the same command as rlp2; given coordinates it removes the claim at at1, and
            // a second attempt at the same block finds none.
            Assert.Equal("usage: rlp2 <platformId | x y z>", Run("rlp"));
            Assert.Contains("verified removal of 1/1", Run("rlp 500 40 500"));
            Assert.Contains("no claim at that block", Run("rlp2 500 40 500"));
            // Removing by platform id clears the remaining claim, and the block at at2 becomes air
            // (type 0).
            Assert.Contains("verified removal of 1/1", Run("rlp2 " + a.CrossplatformId.CombinedString));
            Assert.Equal(0, AgentServer.OnMain(() => GameManager.Instance.persistentPlayers.GetPlayerData(a.CrossplatformId).LPBlocks.Count));
            Assert.Equal(0, AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(at2).type));
        }

        [Fact]
        public void VehiclesAreOwnedCheckedRecoveredMovedAndRemoved()
        {
            var owner = Join("ConVehOwner");
            Join("ConVehOther");
            // The owner stands at x 300 while the vehicles are spawned unowned at x 900, so a
            // recovered vehicle can be recognised by its x.
            AgentServer.OnMain(() => AgentServer.Host.Move("ConVehOwner", 300, 40, 300));
            var far = new Vector3(900, 40, 900);
            var kinds = new (string cls, string cmd)[]
            {
                ("minibike", "getbike"), ("bicycle", "getbicycle"), ("motorcycle", "getmotorcycle"), ("jeep", "getjeep"),
                ("gyrocopter", "getgyrocopter"), ("helicopter", "gethelicopter"), ("blimp", "rb-getblimp"), ("drone", "rb-getdrone"),
            };
            var spawned = kinds.Select(k => Spawn<Entity>(k.cls, far, null)).ToList();
            int bike = spawned[0].entityId;

            // Without a player name, ov prints its usage.
            Assert.Equal("usage: ov <entityId> <player>", Run("ov " + bike));
            foreach (var e in spawned) Assert.Contains("now owned by ConVehOwner", Run("ov " + e.entityId + " ConVehOwner"));
            // cvc reports the bike's owner, position and storage.
            Assert.Contains("owner=" + owner.CrossplatformId.CombinedString + " pos=(900,40,900) hasStorage=True", Run("cvc " + bike));

            // Each command brings only its own kind, and only the player's own.
            var stranger = Spawn<EntityMinibike>("minibike", far, new PlatformUserIdentifierAbs("Steam", "1"));
            // Each recall reports exactly one vehicle although all eight are owned, so each
            // command takes only its own kind; the stranger's minibike stays at x 900 even after
            // getbike.
            for (int i = 0; i < kinds.Length; i++)
            {
                Assert.Contains("recovered 1 owned", Run(kinds[i].cmd + " ConVehOwner"));
                Assert.Equal(300f, Pos(spawned[i]).x);
            }
            Assert.Equal(900f, Pos(stranger).x);
            // The owner has been told in chat.
            Assert.NotEmpty(ChatLines("ConVehOwner"));
            // A player who owns nothing recovers nothing.
            Assert.Contains("recovered 0 owned", Run("rb-getvehicle ConVehOther"));

            // etele takes either coordinates or a player name as its target.
            Assert.Contains("etele: teleported entity", Run("etele " + stranger.entityId + " 10 41 20"));
            Assert.Equal(new Vector3(10, 41, 20), Pos(stranger));
            Run("etele " + stranger.entityId + " ConVehOther");
            Assert.Equal(Pos("ConVehOther"), Pos(stranger));

            Assert.Equal("usage: entityremove <entityId>", Run("entityremove x"));
            // Every spawned entity is removed, the stranger's included.
            foreach (var e in spawned.Append(stranger)) Assert.Contains("removed entity", Run("entityremove " + e.entityId));
            Assert.Null(AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(bike)));
        }

        /// <summary>
        /// Entity overload of Pos, read on the main thread.
        /// </summary>
        private static Vector3 Pos(Entity e) => AgentServer.OnMain(() => e.position);

        [Fact]
        public void TeleportsToBedrollBackpackCoordinatesAndWaypoints()
        {
            var ci = Join("ConTpTina");
            Join("ConTpTom");
            AgentServer.OnMain(() => AgentServer.Host.Move("ConTpTom", 70, 45, 80));
            // Before a bedroll is set, teleh refuses.
            Assert.Contains("no bedroll set", Run("teleh ConTpTina"));
            AgentServer.OnMain(() =>
            {
                var ppd = GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(ci.entityId);
                // A bedroll and a dropped backpack (id 9001) give teleh and tp2bag their targets.
                ppd.SetBedroll(new Vector3i(120, 50, 130));
                ppd.AddDroppedBackpack(9001, new Vector3i(-40, 42, -50));
            });
            Run("teleh ConTpTina");
            Assert.Equal(new Vector3(120, 50, 130), Pos("ConTpTina"));
            Run("tp2bag ConTpTina");
            Assert.Equal(new Vector3(-40, 42, -50), Pos("ConTpTina"));
            Run("mv ConTpTina 15 44 16");
            Assert.Equal(new Vector3(15, 44, 16), Pos("ConTpTina"));
            // mv takes either coordinates or another player as its target.
            Run("mv ConTpTina ConTpTom");
            Assert.Equal(Pos("ConTpTom"), Pos("ConTpTina"));

            // Events are counted from here, so WaitEvent only matches the ones raised by the
            // commands below.
            int n = AgentServer.EventCount;
            // The reply shows the name in lower case, while the event keeps it as typed.
            Assert.Contains("Waypoint 'market' saved at (1, 2, 3)", Run("wpc add Market 1 2 3"));
            AgentServer.WaitEvent("waypoint_admin", n, p => (string)p["op"] == "add" && (string)p["name"] == "Market" && (int)p["z"] == 3);
            Run("wpc remove Market");
            AgentServer.WaitEvent("waypoint_admin", n, p => (string)p["op"] == "remove" && (string)p["name"] == "Market");
            // A coordinate that is not a number gives the usage text.
            Assert.StartsWith("usage: wpc add", Run("wpc add Market x 2 3"));
            Assert.Contains("Moving 'ConTpTina' to waypoint 'market'", Run("mvw ConTpTina Market"));
            // The movewp event names the moved player by readable platform id.
            AgentServer.WaitEvent("waypoint_admin", n, p => (string)p["op"] == "movewp" && (string)p["targetPlatformId"] == ci.CrossplatformId.ReadablePlatformUserIdentifier);
        }

        [Fact]
        public void ChatMuteNameColourServerNameAndMessages()
        {
            Join("ConChatSue");
            Join("ConChatSam");
            ChatLines("ConChatSam");
            try
            {
                // A muted player's chat does not reach other players.
                Assert.Equal("mcp: muted ConChatSue", Run("mcp ConChatSue"));
                AgentServer.OnMain(() => AgentServer.Host.Chat("ConChatSue", "hello muted"));
                Assert.DoesNotContain(ChatLines("ConChatSam"), l => l.Contains("hello muted"));
                Run("mcp ConChatSue false");
                // The name override and the chat colour change how the message is shown, as in
                // 'Sunny: [FF0000]hello loud[-]'.
                Run("ocn ConChatSue Sunny");
                Run("pcc ConChatSue FF0000");
                AgentServer.OnMain(() => AgentServer.Host.Chat("ConChatSue", "hello loud"));
                Assert.Contains("Sunny: [FF0000]hello loud[-]", ChatLines("ConChatSam"));
            }
            finally { Run("ocn ConChatSue clear"); Run("pcc ConChatSue clear"); }

            try
            {
                // The server chat name is stored in chatState.json under Mods/CylaLix and prefixes
                // say messages until it is cleared.
                Assert.Equal("scn: server chat name set to 'The Keep'", Run("scn The Keep"));
                string state = File.ReadAllText(Path.Combine(AgentServer.DataFolder, "Mods", "CylaLix", "chatState.json"));
                Assert.Contains("The Keep", state);
                Run("say gates shut");
                Assert.Contains("The Keep: gates shut", ChatLines("ConChatSam"));
            }
            finally { Run("scn clear"); }
            // After the clear, say still delivers.
            Run("say gates ajar");
            Assert.Contains("gates ajar", ChatLines("ConChatSam"));

            // say2 uses its first word as the sender name; pm2 does the same, but only the named
            // player receives the message.
            Run("say2 Herald gates open");
            Assert.Contains("Herald: gates open", ChatLines("ConChatSam"));
            Assert.Equal("pm2: sent to ConChatSam", Run("pm2 Warden ConChatSam psst there"));
            Assert.Contains("Warden: psst there", ChatLines("ConChatSam"));
            Assert.DoesNotContain("Warden: psst there", ChatLines("ConChatSue"));
            // A permission level that is not a number gives the usage text; level 1000 delivers to
            // the joined players.
            Assert.Equal("usage: sayadmin <chatName> <permLevel> <message>", Run("sayadmin Ops x hi"));
            Assert.StartsWith("sayadmin: delivered to", Run("sayadmin Ops 1000 staff meeting"));
            Assert.Contains("Ops: staff meeting", ChatLines("ConChatSam"));

            var logged = new List<string>();
            // Log messages are gathered under a lock while the hook is attached, and the hook is
            // removed in finally.
            Log.LogCallback hook = (msg, trace, type) => { lock (logged) logged.Add(msg); };
            Log.LogCallbacks += hook;
            try
            {
                Assert.Equal("w2l: written to log", Run("w2l note for the log"));
                // With 'command', w2l runs the rest as a console command and writes each line of
                // its output to the log with the [w2l] prefix.
                Assert.Equal("w2l: wrote 1 line(s) to the log", Run("w2l command isbloodmoon"));
            }
            finally { Log.LogCallbacks -= hook; }
            lock (logged)
            {
                Assert.Contains("[w2l] note for the log", logged);
                Assert.Contains("[w2l] Blood moon active: False", logged);
            }
        }

        [Fact]
        public void JailArrestAndRelease()
        {
            Join("ConJailJim");
            // Two coordinates give the usage text.
            Assert.Equal("usage: jailpos <x> <y> <z>", Run("jailpos 1 2"));
            Assert.Equal("jailpos: jail position set to (-200,45,-210)", Run("jailpos -200 45 -210"));
            // Arresting moves the player to the jail position just set.
            Assert.Equal("arrest: jailed ConJailJim for 5 min", Run("arrest ConJailJim 5"));
            Assert.Equal(new Vector3(-200, 45, -210), Pos("ConJailJim"));
            Assert.Equal("release: released ConJailJim", Run("release ConJailJim"));
            // A second release reports that the player was not jailed.
            Assert.Equal("release: ConJailJim was not jailed", Run("release ConJailJim"));
        }

        [Fact]
        public void ServerOpsScheduleAndCancelWithoutStopping()
        {
            // A word instead of minutes gives the usage text; 600 minutes puts the restart well
            // beyond the test, and the cancel follows at once.
            Assert.Equal("usage: shutdownba <minutes|stop>", Run("shutdownba soon"));
            Assert.Contains("restart scheduled in 600 minute(s)", Run("shutdownba 600"));
            Assert.Contains("cancelled", Run("shutdownba stop"));
            Assert.StartsWith("usage: timerba", Run("timerba"));
            // The timer takes minutes, a quoted message and a command to run.
            string timer = Run("timerba 600 \"going down\" w2l timer-fired");
            Assert.DoesNotContain("usage", timer);
            Assert.NotEmpty(Run("timerba stop"));
            // None of the scheduling commands shut the host down.
            Assert.False(AgentServer.Host.IsShutDown);
            Assert.StartsWith("gc: collected", Run("gc"));

            try
            {
                // The tracking interval is put back to 15 s in finally.
                Assert.Contains("interval", Run("rb-loctrack interval 30"));
                Assert.Contains("interval=30s", Run("loctrack"));
            }
            finally { Run("rb-loctrack interval 15"); }
        }

        [Fact]
        public void RegionProtectionSettingsAndPanelOnlyWords()
        {
            try
            {
                // pfb is set through rb-region and read back through its short form.
                Assert.Contains("= 12 (cancel collapses larger than 12 blocks)", Run("rb-region pfb 12"));
                Assert.Contains("expected a non-negative number", Run("pfb -3"));
                Assert.Contains("pfb (falling-block threshold) = 12", Run("pfb"));
                // Sleepers off shows in the rb-region status and is turned back on in finally.
                Run("sleepers off");
                string status = Run("rb-region");
                Assert.Contains("falling-blocks=", status);
                Assert.Contains("sleepers=off", status);
            }
            finally { Run("pfb 0"); Run("sleepers on"); }
            // These reset words are not run from the console; each only replies that it is a panel
            // operation.
            foreach (var word in new[] { "resetregions", "resetunclaimedregions", "rrp", "resetchunks", "mrr", "repairtrees", "rb-region reset" })
                Assert.Contains("PANEL operation", Run(word));
        }

        [Fact]
        public void PrefabUnderPlayerAndCommandOnClient()
        {
            Join("ConPrefPat");
            AgentServer.OnMain(() => AgentServer.Host.Move("ConPrefPat", 1005, 41, 1005));
            // The player at (1005, 41, 1005) is not inside any prefab before one is added.
            Assert.Contains("is not inside a prefab/POI", Run("getprefab ConPrefPat"));
            AgentServer.OnMain(() =>
            {
                // A prefab at (1000, 30, 1000) sized 10 x 20 x 10 spans 1000 to 1010 in x and z
                // and 30 to 50 in y, so it holds the player.
                var pi = new PrefabInstance(GameManager.Instance.GetDynamicPrefabDecorator().GetNextId(), null, new Vector3i(1000, 30, 1000), 0, null, 0)
                    { name = "con_test_house", boundingBoxSize = new Vector3i(10, 20, 10) };
                GameManager.Instance.GetDynamicPrefabDecorator().AddPrefab(pi, true);
            });
            Assert.Equal("getprefab: 'con_test_house' at (1000,30,1000) size (10,20,10)", Run("getprefab ConPrefPat"));

            // Without a command, eoc prints its usage.
            Assert.Equal("usage: eoc <player> <command>", Run("eoc ConPrefPat"));
            AgentServer.OnMain(() => AgentServer.Host.Received("ConPrefPat"));
            // The quoted text reaches the client as one console command packet, without the
            // quotes.
            Assert.Contains("eoc: sent to ConPrefPat", Run("eoc ConPrefPat \"xui open windows\""));
            var sent = AgentServer.OnMain(() => AgentServer.Host.Received("ConPrefPat")).OfType<NetPackageConsoleCmdClient>().Single();
            Assert.Equal("xui open windows", sent.cmd);
        }

        [Fact]
        public void OfflineProfileInspectEditAndCvarScan()
        {
            var ci = Join("ConTtpTess");
            string id = ci.CrossplatformId.CombinedString;
            // The server's player save, then the player goes offline.
            AgentServer.OnMain(() => { GameManager.Instance.SavePlayerData(ci); AgentServer.Host.Leave("ConTtpTess"); });
            Assert.StartsWith("rb-ttp-inspect <player-id>", Run("rb-ttp-inspect"));
            Assert.Contains("name=\"ConTtpTess\"", Run("rb-ttp-inspect " + id));
            // The edit needs the trailing confirm word, and the new level shows on the next
            // inspect.
            string edit = Run("rb-ttp-edit " + id + " level 7 confirm");
            Assert.DoesNotContain("failed", edit);
            Assert.Contains("level=7", Run("rb-ttp-inspect " + id));
            Assert.Contains("malformed", Run("rb-ttp-cvar scan " + id));
        }

        [Fact]
        public void PlaceholderCommandsPrintTheirText()
        {
            Assert.Contains("not implemented", Run("db"));
            Assert.Contains("not implemented", Run("playsound"));
            Assert.Contains("not implemented", Run("bcheck"));
            Assert.Contains("not implemented", Run("th"));
            Assert.Contains("use the CylaLix panel", Run("getallies"));
            Assert.Contains("web Claims editor", Run("ccc"));
            Assert.Contains("use 'rb-bm'", Run("an"));
        }
    }
}
