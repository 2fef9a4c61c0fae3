/*
 * Tests of the agent's join hooks and timed work against the shared AgentServer host: first-join
 * spawn and pending teleports, the jail's tick, join and leave announcements with filtering of the
 * game's own messages, and the joinable banner. Settings go in through RPCs and console commands.
 * Joins, moves and leaves run on the main thread through AgentServer.OnMain. Results are read back
 * as rounded positions, chat packets a watching player received, game-message handler results, or
 * events counted from a given index. Tests that change shared settings set them back in a finally
 * block.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's join hooks and timed work, through the stand-in joins and the agent's own tick methods.</summary>
    public class Loop2Tests
    {
        /// <summary>
        /// Rounds each coordinate to the nearest whole number so positions compare as int tuples;
        /// the player is read on the main thread.
        /// </summary>
        private static (int x, int y, int z) At(string name) => AgentServer.OnMain(() =>
        {
            var p = AgentServer.Host.Player(name).position;
            return ((int)Math.Round(p.x), (int)Math.Round(p.y), (int)Math.Round(p.z));
        });

        [Fact]
        public void FirstJoinSpawnAppliesToNewPlayersOnlyAndPendingTeleportsAreConsumedAtSpawn()
        {
            try
            {
                AgentServer.Rpc("sync_first_spawn", new JObject { ["x"] = 7800, ["y"] = 70, ["z"] = 7810 });
                AgentServer.OnMain(() => AgentServer.Host.Join("SpawnNewbie"));
                // A player with no save is placed at the configured first-join spawn.
                Assert.Equal((7800, 70, 7810), At("SpawnNewbie"));

                // A returning player (with a save) is not moved to the first-join spawn.
                AgentServer.OnMain(() => { AgentServer.Host.Move("SpawnNewbie", 7850, 71, 7850); AgentServer.Host.Leave("SpawnNewbie"); });
                AgentServer.OnMain(() => AgentServer.Host.Join("SpawnNewbie"));
                Assert.NotEqual((7800, 70, 7810), At("SpawnNewbie"));
                // The cross-platform id is the key for the pending teleport sent next.
                string pid = AgentServer.OnMain(() => AgentServer.Host.Client("SpawnNewbie").CrossplatformId.ReadablePlatformUserIdentifier);
                AgentServer.OnMain(() => AgentServer.Host.Leave("SpawnNewbie"));

                // A pending teleport (keyed by the cross-platform id) is applied at the next spawn, once, and reported.
                AgentServer.Rpc("sync_pending_teleports", new JObject
                {
                    ["isFullSnapshot"] = false,
                    ["entries"] = new JArray(new JObject { ["platformId"] = pid, ["x"] = 7900, ["y"] = 72, ["z"] = 7905 }),
                });
                // Taking the event count first makes WaitEvent look only at events raised after
                // this point.
                int n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Join("SpawnNewbie"));
                Assert.Equal((7900, 72, 7905), At("SpawnNewbie"));
                AgentServer.WaitEvent("pending_teleport_consumed", n, p => (string)p["platformId"] == pid);
                // After moving away and rejoining, the player is not sent to the target again, so
                // the teleport was used once.
                AgentServer.OnMain(() => { AgentServer.Host.Move("SpawnNewbie", 7950, 71, 7950); AgentServer.Host.Leave("SpawnNewbie"); });
                AgentServer.OnMain(() => AgentServer.Host.Join("SpawnNewbie"));
                Assert.NotEqual((7900, 72, 7905), At("SpawnNewbie"));

                // Clearing the spawn leaves new players where the world puts them.
                AgentServer.Rpc("sync_first_spawn", new JObject());
                // A new name has no save, so only the cleared spawn could decide where it lands.
                AgentServer.OnMain(() => AgentServer.Host.Join("SpawnNewbie2"));
                Assert.NotEqual((7800, 70, 7810), At("SpawnNewbie2"));
            }
            finally { AgentServer.Rpc("sync_first_spawn", new JObject()); }
        }

        /// <summary>One run of the jail's timed work (its 10-second tick), on the main thread.</summary>
        private static void JailTick() => AgentServer.OnMain(() =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "CylaLix").GetType("CylaLix.Agent.Jail", true)
                .GetMethod("TickOnce", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null));

        [Fact]
        public void JailTickPullsStraysBackAndReleasesExpiredSentences()
        {
            // Sets the jail centre that arrest and the tick use.
            AgentServer.Console("jailpos 8000 70 8000");
            AgentServer.OnMain(() => { AgentServer.Host.Join("JailJoe"); AgentServer.Host.Join("JailFree"); });
            try
            {
                Assert.Contains("jailed JailJoe", string.Join("\n", AgentServer.Console("arrest JailJoe 30")));
                Assert.Equal((8000, 70, 8000), At("JailJoe"));

                // A prisoner who walks off is pulled back on the tick; one inside the radius stays put.
                AgentServer.OnMain(() => AgentServer.Host.Move("JailJoe", 8003, 70, 8000));
                JailTick();
                Assert.Equal((8003, 70, 8000), At("JailJoe"));
                // Far outside the radius, the tick puts the prisoner back at the centre.
                AgentServer.OnMain(() => AgentServer.Host.Move("JailJoe", 8100, 70, 8100));
                JailTick();
                Assert.Equal((8000, 70, 8000), At("JailJoe"));

                // A restored sentence that has run out is released on the tick with a notice.
                string free = AgentServer.OnMain(() => AgentServer.Host.Client("JailFree").PlatformId.ReadablePlatformUserIdentifier);
                // The sentence end is one minute in the past, given as DateTime ticks, so the
                // imported sentence has already run out.
                var players = new JObject { [free] = DateTime.UtcNow.AddMinutes(-1).Ticks };
                AgentServer.Rpc("jail_import", new JObject { ["json"] = new JObject { ["players"] = players }.ToString(), ["mode"] = "merge" });
                // Moving the prisoner far away shows the release: an expired prisoner is not
                // pulled back.
                AgentServer.OnMain(() => AgentServer.Host.Move("JailFree", 8200, 70, 8200));
                JailTick();
                Assert.Equal((8200, 70, 8200), At("JailFree"));
                Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Received("JailFree")).OfType<NetPackageChat>(), c => c.msg.Contains("Time served"));
                // The tick has already freed the player, so a manual release finds no sentence.
                Assert.Contains("was not jailed", string.Join("\n", AgentServer.Console("release " + free)));
            }
            finally { AgentServer.Console("release JailJoe"); }
        }

        [Fact]
        public void EventMessagesAnnounceJoinAndLeaveAndFilterTheGameMessages()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("EvtWatch"));
            // Turns on join and leave announcements with {player} templates and turns off the
            // game's own join and kill messages.
            var cfg = new JObject
            {
                ["joinEnabled"] = true, ["leaveEnabled"] = true, ["joinTemplate"] = "hello {player}", ["leaveTemplate"] = "bye {player}",
                ["gmsgPlayerJoinedEnabled"] = false, ["gmsgPlayerKilledEnabled"] = false,
            };
            // Builds a game message from EvtWatch and runs the handlers; it returns false only
            // when a handler stops both the other handlers and the game's own message.
            bool Passes(EnumGameMessages kind, string killer) => AgentServer.OnMain(() =>
            {
                var msg = new ModEvents.SGameMessageData(AgentServer.Host.Client("EvtWatch"), kind, "EvtWatch", killer);
                return ModEvents.GameMessage.Invoke(ref msg) != ModEvents.EModEventResult.StopHandlersAndVanilla;
            });
            try
            {
                AgentServer.Rpc("sync_event_messages", new JObject { ["configJson"] = cfg.ToString() });
                AgentServer.OnMain(() => AgentServer.Host.Join("EvtAnn"));
                AgentServer.OnMain(() => AgentServer.Host.Leave("EvtAnn"));
                var got = AgentServer.OnMain(() => AgentServer.Host.Received("EvtWatch")).OfType<NetPackageChat>().Select(c => c.msg).ToList();
                // EndsWith is used because the chat line carries a prefix before the template
                // text.
                Assert.Contains(got, m => m.EndsWith(": hello EvtAnn"));
                Assert.Contains(got, m => m.EndsWith(": bye EvtAnn"));

                // The game's own lines: joins and kills are held back, deaths and leaves pass.
                Assert.False(Passes(EnumGameMessages.JoinedGame, null));
                // A kill with a killer named counts as a kill and is held back, while the same
                // message without a killer passes.
                Assert.False(Passes(EnumGameMessages.EntityWasKilled, "Zed"));
                Assert.True(Passes(EnumGameMessages.EntityWasKilled, null));
                Assert.True(Passes(EnumGameMessages.LeftGame, null));

                // Turned off again: no announcement and the game's lines pass.
                AgentServer.Rpc("sync_event_messages", new JObject { ["configJson"] = "" });
                AgentServer.OnMain(() => AgentServer.Host.Join("EvtQuiet"));
                // Only chat packets whose sender is not Server are checked, and none of them may
                // mention EvtQuiet.
                Assert.DoesNotContain(AgentServer.OnMain(() => AgentServer.Host.Received("EvtWatch")).OfType<NetPackageChat>(), c => c.msg.Contains("EvtQuiet") && c.msgSender != EMessageSender.Server);
                Assert.True(Passes(EnumGameMessages.JoinedGame, null));
            }
            finally { AgentServer.Rpc("sync_event_messages", new JObject { ["configJson"] = "" }); }
        }

        [Fact]
        public void JoinBannerIsPrintedOnceTheServerIsJoinable()
        {
            // The banner fires on the game's "imposterBlock" line or 8 s after the game started, once per process.
            AgentServer.OnMain(() => Log.Out("Loading imposterBlock data"));
            // Searching events from index 0 finds the banner even if it was printed before this
            // test started, since it prints once per process; the wait lasts up to 40 seconds.
            var line = AgentServer.WaitEvent("console_line", 0, p => ((string)p["text"] ?? "").Contains("server is now JOINABLE"), seconds: 40);
            Assert.NotNull(line);
            // The banner is followed by a Connect line, waited for up to 10 seconds.
            AgentServer.WaitEvent("console_line", 0, p => ((string)p["text"] ?? "").StartsWith("   Connect: "), seconds: 10);
        }
    }
}
