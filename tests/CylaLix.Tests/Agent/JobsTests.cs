/*
 * Exercises the console, chat, admin-file, jail, message, compat, agent-info, home and quest-POI
 * jobs. Each goes through AgentServer.Rpc, with AgentServer.OnMain used to read or change host and
 * world state. Pid and Eid give the two identifiers these jobs take. Leave skips names that are no
 * longer connected, so finally blocks can call it after a test has already left. Tests that change
 * shared state put it back in finally, because every test uses the one agent and its data folder.
 * That state covers serveradmin.xml, ModInfo.xml, cylalix.json, jail entries, synced messages, the
 * compat switch, adventure settings and added prefabs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The panel's console, chat, admin-file, agent, jail, message-sync, home and quest-POI jobs,
    /// through the panel stand-in and the router.</summary>
    public class JobsTests
    {
        /// <summary>
        /// The readable platform id, which the home, quest-POI and other jobs take as platformId.
        /// </summary>
        private static string Pid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.ReadablePlatformUserIdentifier);
        /// <summary>
        /// The entity id, which chat_to_player and resolve_caller_eos use to find the client.
        /// </summary>
        private static int Eid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).entityId);

        private static void Leave(params string[] names)
        {
            // Checking Client(n) first lets a test leave early and still call this again in
            // finally.
            foreach (var n in names) AgentServer.OnMain(() => { if (AgentServer.Host.Client(n) != null) AgentServer.Host.Leave(n); });
        }

        [Fact]
        public void ConsoleCommandsListsTheTableAndExecConsoleRunsALine()
        {
            var commands = AgentServer.Rpc("console_commands")["commands"];
            var names = commands.Select(c => (string)c["name"]).ToList();
            // The names are compared with their own case-insensitive ordering, so any pair out of
            // order fails.
            Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
            var lp = commands.Single(c => (string)c["name"] == "listplayers");
            // listplayers must have exactly one alias, lp, and permission level 1000.
            Assert.Equal(new[] { "lp" }, lp["aliases"].Select(a => (string)a));
            Assert.Equal(1000, (int)lp["permissionLevel"]);
            // Aliases are listed for each command. rb-bm-override must carry
            // bmsOverrideVanillaSpawner among its aliases.
            Assert.Contains("bmsOverrideVanillaSpawner", commands.Single(c => (string)c["name"] == "rb-bm-override")["aliases"].Select(a => (string)a));

            ChatTests.Join("JobsConsoleAnn");
            try
            {
                // exec_console runs the alias lp and returns the captured console text, which must
                // name the joined client.
                var run = AgentServer.Rpc("exec_console", new { command = "lp" });
                Assert.True((bool)run["ok"]);
                Assert.Contains("JobsConsoleAnn", (string)run["output"]);
                // A command that writes nothing returns the literal (no output) instead of an
                // empty string.
                Assert.Equal("(no output)", (string)AgentServer.Rpc("exec_console", new { command = "say quiet" })["output"]);
            }
            finally { Leave("JobsConsoleAnn"); }
        }

        [Fact]
        public void ChatToPlayerAndResolveCallerEosFindTheClientByEntityId()
        {
            ChatTests.Join("JobsWhisperAnn");
            try
            {
                // The heard line is the sender name, a colon, then the message. An empty
                // senderName falls back to Server, as the second assertion checks.
                Assert.True((bool)AgentServer.Rpc("chat_to_player", new { entityId = Eid("JobsWhisperAnn"), message = "psst", senderName = "Mod" })["ok"]);
                Assert.True((bool)AgentServer.Rpc("chat_to_player", new { entityId = Eid("JobsWhisperAnn"), message = "again", senderName = "" })["ok"]);
                var heard = ChatTests.Heard("JobsWhisperAnn");
                Assert.Contains("Mod: psst", heard);
                Assert.Contains("Server: again", heard);
                // An entity id with no connected client gives an error instead of ok.
                Assert.Equal("no client for entityId", (string)AgentServer.Rpc("chat_to_player", new { entityId = -5, message = "x" })["error"]);

                string eos = AgentServer.OnMain(() => AgentServer.Host.Client("JobsWhisperAnn").CrossplatformId.CombinedString);
                // The reply carries the CombinedString of CrossplatformId, not the platform id.
                Assert.Equal(eos, (string)AgentServer.Rpc("resolve_caller_eos", new { entityId = Eid("JobsWhisperAnn") })["eos"]);
                Assert.False((bool)AgentServer.Rpc("resolve_caller_eos", new { entityId = -5 })["ok"]);
            }
            finally { Leave("JobsWhisperAnn"); }
        }

        [Fact]
        public void ChatSayColoursTheMessageWithABracketedColour()
        {
            ChatTests.Join("JobsSayAnn");
            try
            {
                Assert.True((bool)AgentServer.Rpc("chat_say", new { message = "dusk soon", senderName = "Herald", color = "[#ff8800]" })["ok"]);
                // The colour is sent in brackets with lowercase hex. It appears in the chat line
                // as uppercase [FF8800] before the text and is closed by [-].
                Assert.Contains("Herald: [FF8800]dusk soon[-]", ChatTests.Heard("JobsSayAnn"));
            }
            finally { Leave("JobsSayAnn"); }
        }

        [Fact]
        public void AdminFileJobsReadTheListsAndWriteUsers()
        {
            string file = Path.Combine(AgentServer.DataFolder, "UserData", "Saves", "serveradmin.xml");
            // Before serveradmin.xml exists, a write reports an error containing not found instead
            // of creating the file.
            Assert.Contains("not found", (string)AgentServer.Rpc("admin_xml_write", new { platform = "Steam", userid = "1", permissionLevel = 0 })["error"]);
            // The file holds one admin, two whitelist entries on different platforms and one ban
            // with reason and unban date, so each list job has known content.
            File.WriteAllText(file,
                "<adminTools><users><user platform=\"Steam\" userid=\"76561190000000001\" name=\"Ann\" permission_level=\"0\"/></users>" +
                "<whitelist><whitelisted platform=\"Steam\" userid=\"76561190000000002\" name=\"Wes\"/><whitelisted platform=\"EOS\" userid=\"0002abc\" name=\"Wendy\"/></whitelist>" +
                "<blacklist><blacklisted platform=\"Steam\" userid=\"76561190000000003\" name=\"Bad\" reason=\"griefing\" unbandate=\"2027-01-01\"/></blacklist></adminTools>");
            try
            {
                var white = AgentServer.Rpc("whitelist_list");
                // source joins a folder tag and the full file path with a colon.
                Assert.Equal("UserData/Saves:" + file, (string)white["source"]);
                // Whitelist entries keep file order. Each reports its userid under steamID,
                // whether the platform is Steam or EOS.
                Assert.Equal(new[] { ("76561190000000002", "Wes"), ("0002abc", "Wendy") }, white["entries"].Select(e => ((string)e["steamID"], (string)e["name"])));
                var black = Assert.Single(AgentServer.Rpc("blacklist_list")["entries"]);
                // The blacklist reports userid as platformId and unbandate as unbanDate.
                Assert.Equal(("76561190000000003", "griefing", "2027-01-01"), ((string)black["platformId"], (string)black["reason"], (string)black["unbanDate"]));

                Assert.Equal("added", (string)AgentServer.Rpc("admin_xml_write", new { platform = "EOS", userid = "0002def", permissionLevel = 1, displayName = "Newbie" })["action"]);
                // The platform is matched ignoring case, so steam finds Ann's Steam entry and
                // updates it to level 2 instead of adding a second user.
                Assert.Equal("updated", (string)AgentServer.Rpc("admin_xml_write", new { platform = "steam", userid = "76561190000000001", permissionLevel = 2 })["action"]);
                // Removing a user who is not in the file still answers ok, with action noop.
                var noop = AgentServer.Rpc("admin_xml_write", new { platform = "EOS", userid = "nobody", remove = true });
                Assert.Equal((true, "noop"), ((bool)noop["ok"], (string)noop["action"]));
                // The existing user stays first and the added one follows. Ann's name is unchanged
                // by an update that sent no displayName.
                Assert.Equal(new[] { ("76561190000000001", 2, "Ann"), ("0002def", 1, "Newbie") },
                    AgentServer.Rpc("game_admins")["entries"].Select(e => ((string)e["steamID"], (int)e["permissionLevel"], (string)e["name"])));

                // The userid is matched ignoring case, so 0002DEF removes the entry written as
                // 0002def.
                Assert.Equal("removed", (string)AgentServer.Rpc("admin_xml_write", new { platform = "EOS", userid = "0002DEF", remove = true })["action"]);
                Assert.Single(AgentServer.Rpc("game_admins")["entries"]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ResolvePlayerQuestPoiGivesTheBoundsOfTheQuestPoiThePlayerIsIn()
        {
            var pois = AgentServer.OnMain(() =>
            {
                var deco = GameManager.Instance.GetDynamicPrefabDecorator();
                // The quest POI is a 16 by 24 footprint at (5200, 5200) tagged with
                // manualResetTag. The plain prefab at x 5300 has no tag.
                var quest = new PrefabInstance(deco.GetNextId(), null, new Vector3i(5200, 0, 5200), 0, new Prefab(new Vector3i(16, 200, 24)) { Tags = QuestEventManager.manualResetTag /* a quest POI */ }, 0) { name = "poi_jobs_quest" };
                deco.AddPrefab(quest, true);
                var plain = new PrefabInstance(deco.GetNextId(), null, new Vector3i(5300, 0, 5200), 0, new Prefab(new Vector3i(16, 200, 16)), 0) { name = "poi_jobs_plain" };
                deco.AddPrefab(plain, true);
                return new[] { quest, plain };
            });
            ChatTests.Join("JobsQuestAnn");
            try
            {
                // (5205, 5210) lies inside the quest prefab. Its inclusive bounds are west 5200,
                // east 5200 + 16 - 1 = 5215, south 5200 and north 5200 + 24 - 1 = 5223.
                AgentServer.OnMain(() => AgentServer.Host.Move("JobsQuestAnn", 5205, 50, 5210));
                var at = AgentServer.Rpc("resolve_player_quest_poi", new { platformId = Pid("JobsQuestAnn") });
                Assert.True((bool)at["ok"]);
                // poiKey is the prefab name, then its x and z origin, joined by colons.
                Assert.Equal(("poi_jobs_quest:5200:5200", 5200, 5215, 5200, 5223), ((string)at["poiKey"], (int)at["wBound"], (int)at["eBound"], (int)at["sBound"], (int)at["nBound"]));

                // (5305, 5205) is inside the untagged prefab only, so the reply is
                // not_in_quest_poi.
                AgentServer.OnMain(() => AgentServer.Host.Move("JobsQuestAnn", 5305, 50, 5205));
                Assert.Equal("not_in_quest_poi", (string)AgentServer.Rpc("resolve_player_quest_poi", new { platformId = Pid("JobsQuestAnn") })["error"]);
                // An id with no online client is refused as player_not_online.
                Assert.Equal("player_not_online", (string)AgentServer.Rpc("resolve_player_quest_poi", new { platformId = "Steam_1" })["error"]);
            }
            finally
            {
                Leave("JobsQuestAnn");
                AgentServer.OnMain(() =>
                {
                    var deco = GameManager.Instance.GetDynamicPrefabDecorator();
                    // Each added prefab is taken out of both decorator lists so it does not stay
                    // in the shared world for later tests.
                    foreach (var p in pois) { deco.poiPrefabs.Remove(p); deco.allPrefabs.Remove(p); }
                });
            }
        }

        [Fact]
        public void AgentInfoReportsTheStagedVersionAndTheAutoUpdateSwitchTheCallSaves()
        {
            // The file text is kept so the finally block can write it back unchanged.
            string modInfo = Path.Combine(AgentServer.Host.ModFolder, "ModInfo.xml"), original = File.ReadAllText(modInfo);
            string config = Path.Combine(AgentServer.DataFolder, "UserData", "Saves", "cylalix.json");
            try
            {
                // This reply spells its flag Ok with a capital O, unlike the ok used elsewhere.
                Assert.True((bool)AgentServer.Rpc("set_auto_update", new { enabled = true })["Ok"]);
                var saved = JObject.Parse(File.ReadAllText(config));
                // Saving the switch writes cylalix.json with the agent key kept next to
                // autoUpdate.
                Assert.Equal((true, "test-agent-key"), ((bool)saved["autoUpdate"], (string)saved["agentKey"]));

                // Rewriting the Version attribute on disk changes only what agent_info calls
                // staged. running keeps the version the agent started with.
                File.WriteAllText(modInfo, Regex.Replace(original, "<Version\\s+value=\"[^\"]+\"", "<Version value=\"99.1.2\""));
                var info = AgentServer.Rpc("agent_info");
                Assert.Equal("99.1.2", (string)info["staged"]);
                Assert.NotEqual("99.1.2", (string)info["running"]);
                Assert.True((bool)info["autoUpdate"]);
            }
            finally
            {
                File.WriteAllText(modInfo, original);
                AgentServer.Rpc("set_auto_update", new { enabled = false });
            }
            // Checked after finally, so it confirms that the cleanup call turned the switch off
            // again.
            Assert.False((bool)AgentServer.Rpc("agent_info")["autoUpdate"]);
        }

        [Fact]
        public void JailExportCountsTheJailedPlayers()
        {
            const string first = "76561190000000111", second = "0002000000000000000000000000f222";
            // The first id is stored with 0 and the second with ticks one hour ahead. The export
            // must return both values unchanged.
            var players = new JObject { [first] = 0, [second] = DateTime.UtcNow.AddHours(1).Ticks };
            try
            {
                // The board goes in as a JSON string inside the json field, and merge mode adds it
                // to the existing jail entries.
                AgentServer.Rpc("jail_import", new JObject { ["json"] = new JObject { ["players"] = players }.ToString(), ["mode"] = "merge" });
                var export = AgentServer.Rpc("jail_export");
                Assert.Equal(2, (int)export["count"]);
                var board = (JObject)JObject.Parse((string)export["json"])["players"];
                // The export's json field is itself a string, so it is parsed again to read the
                // players object.
                Assert.Equal((0L, (long)players[second]), ((long)board[first], (long)board[second]));
            }
            finally { AgentServer.Console("release " + first); AgentServer.Console("release " + second); }
        }

        [Fact]
        public void SyncMessagesAndPrismaCompatTakeThePanelsSettings()
        {
            ChatTests.Join("JobsTextAnn");
            try
            {
                // A synced text replaces the built-in one; an empty one keeps the built-in text.
                AgentServer.Rpc("sync_messages", new JObject { ["locale"] = " DE ", ["messages"] = new JObject { ["agent.tp_not_found"] = "Kein Platz '{name}'.", ["agent.deletetp_not_found"] = "" } });
                ChatTests.Chat("JobsTextAnn", "/tp nirgends");
                ChatTests.Chat("JobsTextAnn", "/deltp nirgends");
                var heard = ChatTests.Heard("JobsTextAnn");
                // The {name} slot in the synced text is filled with the requested slot name.
                Assert.Contains(heard, l => l.Contains("Kein Platz 'nirgends'."));
                Assert.Contains(heard, l => l.Contains("No teleport slot named 'nirgends'"));

                // Compat mode defers to the other mod; its prefix keeps only a leading symbol.
                string file = Path.Combine(AgentServer.Host.ModFolder, "prismaCompat.json");
                AgentServer.Rpc("sync_prisma_compat", new { enabled = true, commandPrefix = "!go" });
                // native_readiness reports PrismaDeferred from the switch that sync_prisma_compat
                // set.
                Assert.True((bool)AgentServer.Rpc("native_readiness")["PrismaDeferred"]);
                Assert.Equal("!", (string)JObject.Parse(File.ReadAllText(file))["commandPrefix"]);
                AgentServer.Rpc("sync_prisma_compat", new { enabled = false, commandPrefix = "x" });
                Assert.False((bool)AgentServer.Rpc("native_readiness")["PrismaDeferred"]);
                // With compat off, the file's prefix is / even though x was sent.
                Assert.Equal("/", (string)JObject.Parse(File.ReadAllText(file))["commandPrefix"]);
            }
            finally
            {
                // Syncing en with no messages puts the built-in texts back.
                AgentServer.Rpc("sync_messages", new { locale = "en" });
                AgentServer.Rpc("sync_prisma_compat", new { enabled = false, commandPrefix = "/" });
                Leave("JobsTextAnn");
            }
        }

        [Fact]
        public void GoHomeSendsAnOnlinePlayerToTheNamedHomeAfterTheDelay()
        {
            ChatTests.Join("JobsHomeAnn");
            string pid = Pid("JobsHomeAnn");
            // The adventure box spans -7000 to 7001 on x and z, which covers both the home at (60,
            // 70) and the later spot at (400, -300).
            var adventure = new JObject { ["xMin"] = -7000, ["xMax"] = 7001, ["zMin"] = -7000, ["zMax"] = 7001, ["y"] = 50, ["teleportStaffBypass"] = true };
            try
            {
                // A 1 second delay keeps the wait short, well inside the 15 second limit below.
                adventure["tpDelaySeconds"] = 1;
                AgentServer.Rpc("sync_adventure", adventure);
                AgentServer.OnMain(() => AgentServer.Host.Move("JobsHomeAnn", 60, 40, 70));
                Assert.True((bool)AgentServer.Rpc("set_home", new { platformId = pid, name = "camp" })["ok"]);
                AgentServer.OnMain(() => AgentServer.Host.Move("JobsHomeAnn", 400, 40, -300));

                Assert.Equal("no home with that name", (string)AgentServer.Rpc("go_home", new { platformId = pid, name = "cave" })["error"]);
                // The home name is matched after trimming and ignoring case, so " Camp " finds
                // camp. A name with no saved home is refused above.
                Assert.True((bool)AgentServer.Rpc("go_home", new { platformId = pid, name = " Camp " })["ok"]);
                // Only x and z are checked, each within 1.5 units of the saved home. y may differ
                // after the teleport.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => { var at = AgentServer.Host.Player("JobsHomeAnn").position; return Math.Abs(at.x - 60) < 1.5f && Math.Abs(at.z - 70) < 1.5f; }),
                    TimeSpan.FromSeconds(15), "go_home teleport");

                Leave("JobsHomeAnn");
                // Once Ann has left, the same request is refused as player not online.
                Assert.Equal("player not online", (string)AgentServer.Rpc("go_home", new { platformId = pid, name = "camp" })["error"]);
            }
            finally
            {
                adventure["tpDelaySeconds"] = 5;
                AgentServer.Rpc("sync_adventure", adventure);
                // The saved home is deleted so a later run starts without camp.
                AgentServer.Rpc("delete_home", new { platformId = pid, name = "camp" });
                Leave("JobsHomeAnn");
            }
        }
    }
}
