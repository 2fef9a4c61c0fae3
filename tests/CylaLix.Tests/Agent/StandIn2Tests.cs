/*
 * Tests agent features that rely on game behaviour: base save and restore with claims, the prefab
 * spawn RPC given an unknown prefab, the player-joined message filter, the tp2bag command after a
 * death, and a mod install downloaded over https. Most tests use the shared AgentServer and its
 * scripted host. They run game calls on the main thread through OnMain and remove joined players
 * in finally blocks. The mod install test starts its own panel process and OwnServer so the host
 * can be given a certificate file through its environment.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CylaLix.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Jobs that wait on game behaviour of the stand-ins: claim blocks, the prefab command, game messages,
    /// dropped backpacks and the panel's https downloads.</summary>
    public class StandIn2Tests
    {
        /// <summary>
        /// Reuses a client already joined under the name, so calling it twice does not join the
        /// same player twice.
        /// </summary>
        private static ClientInfo Join(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name));

        private static Vector3 Pos(string name) => AgentServer.OnMain(() => AgentServer.Host.Player(name).position);

        [Fact]
        public void BaseSaveRestoreOntoGroundWithoutAClaimPlacesANewClaim()
        {
            // A keystone at y 60 and a wood block two blocks north at y 61 form the base to
            // capture. They are placed under the player's cross-platform id so the claim is that
            // player's.
            var ci = Join("BaseRestorer");
            var claim = new Vector3i(-700, 60, 700);
            var wall = new Vector3i(-700, 61, 702);
            var who = new JObject { ["platformId"] = ci.PlatformId.ReadablePlatformUserIdentifier, ["entityId"] = ci.entityId };
            AgentServer.OnMain(() => GameManager.Instance.ChangeBlocks(ci.CrossplatformId, new List<BlockChangeInfo>
            {
                new BlockChangeInfo(claim, Block.GetBlockValue("keystoneBlock")), new BlockChangeInfo(wall, Block.GetBlockValue("wood")),
            }));
            try
            {
                // The capture runs with the player standing on the claim, and maxClaims 1 limits
                // it to that claim; the answer carries the bundle as base64.
                AgentServer.OnMain(() => AgentServer.Host.Move("BaseRestorer", -700, 61, 700));
                var saved = AgentServer.Rpc(Rpc.BaseSaveCapture, new JObject(who) { ["maxClaims"] = 1, ["name"] = "hut" });
                Assert.True((bool)saved["ok"], (string)saved["message"]);

                // Moving 100 blocks along x and z puts the restore on ground with no claim, so the
                // restore has to place a new keystone.
                AgentServer.OnMain(() => AgentServer.Host.Move("BaseRestorer", -600, 61, 600));
                var restored = AgentServer.Rpc(Rpc.BaseSaveRestore, new JObject(who) { ["bundleBase64"] = saved["bundleBase64"], ["maxClaims"] = 1 });
                Assert.True((bool)restored["ok"], (string)restored["message"]);
                // The claim stands at the same height relative to the terrain as where it was captured.
                Assert.Equal("keystoneBlock", AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(new Vector3i(-600, 60, 600)).Block.GetBlockName()));
                // Undo reverses the restore, so the shared world is left without the new claim.
                Assert.True((bool)AgentServer.Rpc(Rpc.BaseSaveUndo, who)["ok"]);
            }
            finally
            {
                // Puts dirt back where the keystone stood and air where the wall stood, with no
                // user id given for the change.
                AgentServer.OnMain(() => GameManager.Instance.ChangeBlocks(null, new List<BlockChangeInfo>
                {
                    new BlockChangeInfo(claim, Block.GetBlockValue("dirt")), new BlockChangeInfo(wall, BlockValue.Air),
                }));
                AgentServer.OnMain(() => AgentServer.Host.Leave("BaseRestorer"));
            }
        }

        [Fact]
        public void SpawnPrefabOfAnUnknownPrefabIsNotFoundWithoutAFault()
        {
            var faults = new List<string>();
            // Records the message of each exception-type log entry while the hook is attached; the
            // lock covers adds from any thread.
            Log.LogCallback hook = (msg, trace, type) => { if (type == LogType.Exception) lock (faults) faults.Add(msg); };
            Log.LogCallbacks += hook;
            try
            {
                var result = AgentServer.Rpc("spawn_prefab", new JObject { ["prefab"] = "noSuchPrefab", ["x"] = 10, ["y"] = 61, ["z"] = 10 });
                // An unknown prefab still answers ok true; after the hook is removed, the test
                // requires that no exception message mention CmdPrefab.
                Assert.True((bool)result["ok"]);
            }
            finally { Log.LogCallbacks -= hook; }
            lock (faults) Assert.DoesNotContain(faults, m => m.Contains("CmdPrefab"));
        }

        [Fact]
        public void GameMessagesReachChatUnlessTheEventMessageFilterHoldsThemBack()
        {
            Join("GmsgWatch");
            try
            {
                // The filter goes in as a JSON string that turns off only the player-joined
                // message, so the leave message still reaches chat.
                AgentServer.Rpc("sync_event_messages", new JObject { ["configJson"] = new JObject { ["gmsgPlayerJoinedEnabled"] = false }.ToString() });
                // Draining the watcher's received packets first means the later read sees only
                // packets from the join and leave below.
                AgentServer.OnMain(() => AgentServer.Host.Received("GmsgWatch"));
                Join("GmsgComer");
                AgentServer.OnMain(() => AgentServer.Host.Leave("GmsgComer"));
                var lines = AgentServer.OnMain(() => AgentServer.Host.Received("GmsgWatch")).OfType<NetPackageChat>().Select(c => c.msg);
                // Exactly one chat line mentions the newcomer, and it is the leave line; the join
                // line was held back.
                Assert.Equal(new[] { "Player 'GmsgComer' left the game" }, lines.Where(m => m.Contains("GmsgComer")));
            }
            finally
            {
                // An empty configJson resets the filter for later tests.
                AgentServer.Rpc("sync_event_messages", new JObject { ["configJson"] = "" });
                AgentServer.OnMain(() => AgentServer.Host.Leave("GmsgWatch"));
            }
        }

        [Fact]
        public void ADeathLeavesABackpackThatTp2BagTeleportsTo()
        {
            Join("BagDee");
            try
            {
                // Before any death the command reports that no backpack is tracked.
                Assert.Contains("no tracked backpack", string.Join("\n", AgentServer.Console("tp2bag BagDee")));
                AgentServer.OnMain(() => AgentServer.Host.Move("BagDee", -300, 61, 310));
                // Dying at -300, 61, 310 leaves the backpack there. After the respawn and a move
                // to 5, 61, 5, tp2bag must bring the player back to that exact position.
                Assert.True(AgentServer.OnMain(() => AgentServer.Host.Die("BagDee")));
                AgentServer.OnMain(() => AgentServer.Host.Respawn("BagDee"));
                AgentServer.OnMain(() => AgentServer.Host.Move("BagDee", 5, 61, 5));
                AgentServer.Console("tp2bag BagDee");
                Assert.Equal(new Vector3(-300, 61, 310), Pos("BagDee"));
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("BagDee")); }
        }

        [Fact]
        public void ModInstallInstallsAZipFromTheDownloadsFolderOverHttps()
        {
            // The host trusts the panel's certificate through SSL_CERT_FILE, so host and panel run as processes of
            // their own.
            string data = OwnServer.NewDataFolder(null);
            // The panel is given pem through --cert, and the host gets the same path through
            // SSL_CERT_FILE.
            string downloads = Path.Combine(data, "downloads"), pem = Path.Combine(data, "panel.pem");
            Directory.CreateDirectory(downloads);
            // The zip holds a single ModInfo.xml entry containing <xml/>, which the install should
            // unpack.
            using (var zip = ZipFile.Open(Path.Combine(downloads, "demo.zip"), ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("ModInfo.xml").Open())) w.Write("<xml/>");
            int port = OwnServer.FreePort(), httpsPort = OwnServer.FreePort();
            using var panel = new StandInProcess("CylaLix.PanelStandIn.dll",
                "--port " + port + " --downloads \"" + downloads + "\" --https-port " + httpsPort + " --cert \"" + pem + "\"");
            // Waiting for listening on before the host starts, and then for welcome sent, makes
            // the host dial a panel that is already up and reach the link before the install is
            // sent.
            panel.WaitLine(l => l.Contains("listening on"));
            // OwnServer runs without a panel of its own and gets a config built for this process's
            // port.
            using var own = new OwnServer(_ => OwnServer.Config("mod-install-key")(port), data, panel: false,
                env: new Dictionary<string, string> { ["SSL_CERT_FILE"] = pem });
            panel.WaitLine(l => l.Contains("welcome sent"), 60);
            var request = new JObject { ["modName"] = "DemoMod", ["url"] = "https://127.0.0.1:" + httpsPort + "/downloads/demo.zip" };
            // The install request goes in through the panel's stdin, and its result comes back as
            // a line prefixed with [panel] result mod_install and followed by JSON.
            panel.Send("mod_install " + request.ToString(Formatting.None));
            string line = panel.WaitLine(l => l.StartsWith("[panel] result mod_install ", System.StringComparison.Ordinal), 60);
            var result = JToken.Parse(line.Substring("[panel] result mod_install ".Length));
            Assert.True((bool)result["ok"], line);
            // The entry is unpacked under Mods/DemoMod, named after modName rather than after the
            // zip.
            Assert.Equal("<xml/>", File.ReadAllText(Path.Combine(data, "Mods", "DemoMod", "ModInfo.xml")));
        }
    }
}
