using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Chat moderation, per-player chat state, the command gate and the player chat commands, all
    /// through the host's chat path (the patched GameManager.ChatMessageServer).</summary>
    public class ChatTests
    {
        /// <summary>
        /// Keeps only chat packages; other packages the host delivered to the player are dropped
        /// before the message texts are listed.
        /// </summary>
        internal static List<string> Heard(string name)
            => AgentServer.OnMain(() => AgentServer.Host.Received(name)).OfType<NetPackageChat>().Select(p => p.msg).ToList();

        /// <summary>
        /// Safe to call again with names already online: a present client is not joined a second
        /// time.
        /// </summary>
        internal static void Join(params string[] names)
        {
            // The Received call's result is discarded, so the lines the join itself produced are
            // taken before any later Heard call reads the player's chat.
            foreach (var n in names)
                AgentServer.OnMain(() => { if (AgentServer.Host.Client(n) == null) AgentServer.Host.Join(n); AgentServer.Host.Received(n); });
        }

        internal static void Chat(string name, string text) => AgentServer.OnMain(() => AgentServer.Host.Chat(name, text));

        /// <summary>
        /// The readable platform id is the key the chat-state store uses for a player, as the
        /// import in the mute test shows.
        /// </summary>
        private static string Pid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.ReadablePlatformUserIdentifier);

        /// <summary>
        /// The agent expects the config as a JSON string inside the payload, not as a nested
        /// object; an empty object resets moderation.
        /// </summary>
        private static void ChatMod(JObject config) => AgentServer.Rpc("sync_chat_mod", new JObject { ["config"] = config.ToString() });

        [Fact]
        public void ModerationCensorsBlocksAndColoursPlainChat()
        {
            Join("ModAlice", "ModBob");
            try
            {
                // "gronk" is the only listed word, so "you gronk there" becomes "you *** there",
                // wrapped in the default colour as [FF8800]…[-].
                ChatMod(new JObject
                {
                    ["profanityEnabled"] = true, ["profanityWords"] = new JArray("gronk"), ["profanityAction"] = "censor",
                    ["maxChatLength"] = 40, ["maxLenAction"] = "block", ["defaultMessageColor"] = "#ff8800",
                });
                // Events are counted before the chat so WaitEvent skips events from earlier steps
                // and other tests.
                int n = AgentServer.EventCount;
                Chat("ModAlice", "you gronk there");
                Assert.Contains("[FF8800]you *** there[-]", Heard("ModBob"));
                var said = AgentServer.WaitEvent("chat_message", n, p => (string)p["senderName"] == "ModAlice" && (string)p["moderationAction"] == "censored");
                Assert.True((long)said.Payload["ts"] > 0);

                n = AgentServer.EventCount;
                // 50 characters is over the 40 limit with action "block": the message never
                // reaches the other player, and the sender gets a reply naming the limit.
                Chat("ModAlice", new string('z', 50));
                Assert.DoesNotContain(Heard("ModBob"), l => l.Contains("zzzz"));
                Assert.Contains(Heard("ModAlice"), l => l.Contains("40"));
                AgentServer.WaitEvent("chat_message", n, p => (string)p["senderName"] == "ModAlice" && (string)p["moderationAction"] == "blocked");

                // A config the panel sends malformed keeps the rules in force.
                AgentServer.Rpc("sync_chat_mod", new JObject { ["config"] = "{ \"maxChatLength\": " });
                // Still censored and coloured, which shows the truncated JSON above left the
                // earlier config in place.
                Chat("ModAlice", "gronk again");
                Assert.Contains("[FF8800]*** again[-]", Heard("ModBob"));
            }
            finally { ChatMod(new JObject()); }
        }

        [Fact]
        public void ChatStateMutesAndRenamesPlayersAndExports()
        {
            Join("StateMute", "StateName", "StateEar");
            string mute = Pid("StateMute"), named = Pid("StateName");
            // One player is muted and another gets a display name and colour; both keys are
            // platform ids.
            var store = new JObject
            {
                ["players"] = new JObject
                {
                    [mute] = new JObject { ["muted"] = true },
                    [named] = new JObject { ["name"] = "CaptainZed", ["color"] = "00FF00" },
                },
            };
            try
            {
                // "merge" adds these two entries to what the agent holds; the finally block uses
                // "replace" with no players to clear them again.
                var imported = AgentServer.Rpc("chatstate_import", new JObject { ["json"] = store.ToString(), ["mode"] = "merge" });
                Assert.Equal(2, (int)imported["imported"]);
                var export = AgentServer.Rpc("chatstate_export");
                Assert.Contains(mute, (string)export["json"]);

                Chat("StateMute", "hello from the mute");
                Assert.DoesNotContain(Heard("StateEar"), l => l.Contains("hello from the mute"));
                Chat("StateName", "hi all");
                var heard = Heard("StateEar");
                Assert.Contains(heard, l => l.Contains("CaptainZed") && l.Contains("[00FF00]hi all[-]"));
                // The bare text must not arrive as its own line, so the renamed, coloured line is
                // the only delivery.
                Assert.DoesNotContain("hi all", heard);
            }
            finally { AgentServer.Rpc("chatstate_import", new JObject { ["json"] = "{\"players\":{}}", ["mode"] = "replace" }); }
        }

        [Fact]
        public void CommandPolicyResolvesAliasesGatesPermissionsAndPassesDisabledCommands()
        {
            Join("PolAlice", "PolBob");
            try
            {
                // The alias maps the typed command to "who", so the reply is the online list plus
                // a received notice for /who, and the typed command is not shown to other players.
                AgentServer.Rpc("sync_command_policy", new JObject { ["aliases"] = new JObject { ["whosonline"] = "who" } });
                Chat("PolAlice", "/whosonline");
                var heard = Heard("PolAlice");
                Assert.Contains(heard, l => l.Contains("Online (") && l.Contains("PolBob"));
                Assert.Contains(heard, l => l.Contains("/who command received"));
                Assert.DoesNotContain(Heard("PolBob"), l => l.Contains("whosonline"));

                // A permission level of 0 for "who" denies the caller; the panel still gets a
                // chat_message event carrying the raw "/who".
                ChatMod(new JObject { ["commandPerms"] = new JObject { ["who"] = 0 } });
                int n = AgentServer.EventCount;
                Chat("PolAlice", "/who");
                heard = Heard("PolAlice");
                Assert.Contains(heard, l => l.Contains("don't have access"));
                Assert.DoesNotContain(heard, l => l.Contains("Online ("));
                AgentServer.WaitEvent("chat_message", n, p => (string)p["senderName"] == "PolAlice" && (string)p["message"] == "/who");
                ChatMod(new JObject());

                // With /tplist disabled, the agent gives no "command received" reply to it.
                AgentServer.Rpc("sync_command_policy", new JObject { ["disabled"] = new JArray("/tplist") });
                Chat("PolAlice", "/tplist");
                Assert.DoesNotContain(Heard("PolAlice"), l => l.Contains("command received"));
            }
            finally
            {
                // Both the moderation config and the command policy are reset even if an assertion
                // failed midway.
                ChatMod(new JObject());
                AgentServer.Rpc("sync_command_policy", new JObject());
            }
        }

        [Fact]
        public void StatsTimeAndPlayersAnswerTheCaller()
        {
            Join("StatsAlice");
            Chat("StatsAlice", "/stats");
            Assert.Contains(Heard("StatsAlice"), l => l.Contains("Day ") && l.Contains("Players ") && l.Contains("Blood Moon"));
            Chat("StatsAlice", "/time");
            Assert.Contains(Heard("StatsAlice"), l => l.Contains("Day ") && !l.Contains("Couldn't"));
        }

        [Fact]
        public void SeenFindsPlayersThatLeftAndNotStrangers()
        {
            Join("SeenGone", "SeenAsker");
            // Leaving after the join gives the agent a last-seen time for SeenGone.
            AgentServer.OnMain(() => AgentServer.Host.Leave("SeenGone"));
            Chat("SeenAsker", "/seen SeenGone");
            Assert.Contains(Heard("SeenAsker"), l => l.Contains("SeenGone was last seen"));
            Chat("SeenAsker", "/lastseen SeenAsker");
            Assert.Contains(Heard("SeenAsker"), l => l.Contains("SeenAsker is online now"));
            Chat("SeenAsker", "/seen NoSuchSurvivorXy");
            Assert.Contains(Heard("SeenAsker"), l => l.Contains("Never seen a survivor by 'NoSuchSurvivorXy'"));
            Chat("SeenAsker", "/seen");
            Assert.Contains(Heard("SeenAsker"), l => l.Contains("/seen <name>"));
        }

        [Fact]
        public void NearbyAndLoctrackListPlayersInRangeOnly()
        {
            Join("NearA", "NearB", "NearFar");
            AgentServer.OnMain(() =>
            {
                // Standing one block above the terrain height at 3000,3000 puts the players on the
                // ground.
                int y = GameManager.Instance.World.GetHeight(3000, 3000) + 1;
                AgentServer.Host.Move("NearA", 3000, y, 3000);
                // NearB is 30 and 40 blocks off horizontally and 50 up: sqrt(30²+40²) = 50, and
                // the reply says 50m, so the distance counted is horizontal only. NearFar, 300
                // blocks away, is outside the 100 m range.
                AgentServer.Host.Move("NearB", 3030, y + 50, 3040);
                AgentServer.Host.Move("NearFar", 3300, y, 3000);
                AgentServer.Host.Received("NearA"); // the game's lines of the later joins
            });
            try
            {
                AgentServer.Rpc("sync_loctrack", new JObject { ["enabled"] = true, ["nearDistance"] = 100, ["chatCommand"] = "/radar" });
                Chat("NearA", "/nearby");
                var heard = Heard("NearA");
                Assert.Contains(heard, l => l.Contains("Within 100m") && l.Contains("NearB (50m)"));
                Assert.DoesNotContain(heard, l => l.Contains("NearFar"));
                Chat("NearA", "/radar");
                Assert.Contains(Heard("NearA"), l => l.Contains("NearB (50m)"));

                // With the chat command switched off, both /loctrack and /nearby answer "switched
                // off" and list nobody.
                AgentServer.Rpc("sync_loctrack", new JObject { ["enabled"] = true, ["chatCommandEnabled"] = false });
                Chat("NearA", "/loctrack");
                heard = Heard("NearA");
                Assert.Contains(heard, l => l.Contains("switched off"));
                Assert.DoesNotContain(heard, l => l.Contains("NearB"));
                Chat("NearA", "/nearby");
                heard = Heard("NearA");
                Assert.Contains(heard, l => l.Contains("switched off"));
                Assert.DoesNotContain(heard, l => l.Contains("NearB"));
            }
            finally { AgentServer.Rpc("sync_loctrack", new JObject()); }
        }
    }
}
