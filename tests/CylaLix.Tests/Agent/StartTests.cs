/*
 * Covers the agent's start and its link to the panel: the boot handshake, the journals, console
 * commands, join and leave events, chat, dependency and workshop RPCs, and a walk that sends every
 * RPC name. Tests on the shared server go through AgentServer and read the Panel program's Hello
 * and Events directly. Tests that quit the host or change its config or its mod folder start an
 * OwnServer with its own host and panel processes and read their output lines. Event checks take
 * AgentServer.EventCount before acting, so WaitEvent looks only at events raised afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using CylaLix.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;
using Panel = CylaLix.PanelStandIn.Program;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// The start (host boots the agent) and the panel link (AgentBootstrap, setup page, journals,
    /// self-update), and the join of every RPC name to its body. Jobs that end or reconfigure a
    /// server run in host and panel processes of their own.
    /// </summary>
    public class StartTests
    {
        // ---- the link, on the shared server ----

        [Fact]
        public void BootDialsThePanelAndAnswersRpcsThroughTheRouter()
        {
            Assert.NotNull(AgentServer.Host);
            // The Hello the agent sent carries the shared server's agent key, the Saves config
            // location, and the three capability names checked below.
            var hello = Panel.Current.Hello;
            Assert.Equal("test-agent-key", hello.AgentKey);
            Assert.Equal(AgentConfigLocations.Saves, hello.ConfigLocation);
            Assert.Contains("audit-journal.v1", hello.Capabilities);
            Assert.Contains("bloodmoon-checkpoint.v1", hello.Capabilities);
            Assert.Contains("native-readiness.v1", hello.Capabilities);
            Assert.NotNull(AgentServer.Rpc("native_readiness"));
            // Call, unlike Rpc, hands back the error, whose code for an unregistered name is
            // unknown_rpc.
            var unknown = AgentServer.Call("no_such_rpc");
            Assert.Equal("unknown_rpc", unknown.Error?.Code);
        }

        [Fact]
        public void GameStartDoneMarksTheWorldReadyAndReachesThePanel()
        {
            // Starting the search at index 0 lets an event raised before this test ran still
            // count.
            Assert.NotNull(AgentServer.WaitEvent("game_start_done", 0));
            Assert.True((bool)AgentServer.Rpc("world_stats")["worldReady"]);
        }

        [Fact]
        public void JournalsAnswerAndRefuseMalformedAcknowledgments()
        {
            // An empty acknowledge list only reads each journal, which must report its records and
            // that it is available.
            var audit = AgentServer.Rpc("audit_journal", new JObject { ["acknowledge"] = new JArray() });
            Assert.NotNull(audit["records"]);
            Assert.True((bool)audit["status"]["available"]);
            var blood = AgentServer.Rpc("bloodmoon_journal", new JObject { ["acknowledge"] = new JArray() });
            Assert.NotNull(blood["records"]);
            Assert.True((bool)blood["status"]["available"]);

            // An id that is not a GUID makes both journal handlers throw, which the caller sees as
            // the error code handler_threw rather than as a result.
            var badAck = new JObject { ["acknowledge"] = new JArray(new JObject { ["id"] = "not-a-guid", ["fingerprint"] = "x" }) };
            Assert.Equal("handler_threw", AgentServer.Call("audit_journal", badAck).Error?.Code);
            Assert.Equal("handler_threw", AgentServer.Call("bloodmoon_journal", badAck).Error?.Code);
        }

        // ---- the start: console, players, chat ----

        [Fact]
        public void ConsoleLineRunsAnAgentCommand()
        {
            var lines = AgentServer.Console("gc");
            // The agent's gc command answers with a line starting with "gc: collected".
            Assert.Contains(lines, l => l.StartsWith("gc: collected", StringComparison.Ordinal));
        }

        [Fact]
        public void JoinRunsTheLoginGatesAndRaisesPlayerJoined()
        {
            // The event count is taken before the join, so the wait ignores earlier player_joined
            // events.
            int n = AgentServer.EventCount;
            Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("StartJoinAda")));
            AgentServer.WaitEvent("player_joined", n, p => (string)p["name"] == "StartJoinAda");

            // With every seat held back for reserved players, the reserved-slot gate refuses a login.
            AgentServer.Rpc("sync_reserved_slots", new JObject { ["config"] = new JObject { ["enabled"] = true, ["bufferSlots"] = 1000, ["adminBypassLevel"] = -1 }.ToString() });
            try
            {
                n = AgentServer.EventCount;
                string reason = null;
                // With 1000 buffer slots and an admin bypass level of -1, no seat is left, so Join
                // returns null and the reason mentions reserved.
                Assert.Null(AgentServer.OnMain(() => AgentServer.Host.Join("StartJoinBen", out reason)));
                Assert.Contains("reserved", reason);
                // The refused login leaves no client under that name.
                Assert.Null(AgentServer.OnMain(() => AgentServer.Host.Client("StartJoinBen")));
            }
            finally
            {
                // Turning the gate off in finally keeps a failed assertion from leaving the shared
                // server refusing logins.
                AgentServer.Rpc("sync_reserved_slots", new JObject { ["config"] = new JObject { ["enabled"] = false }.ToString() });
            }
            // The same name joins once the gate is off, and player_joined is raised for it.
            Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Join("StartJoinBen")));
            AgentServer.WaitEvent("player_joined", n, p => (string)p["name"] == "StartJoinBen");
            AgentServer.OnMain(() => { AgentServer.Host.Leave("StartJoinAda"); AgentServer.Host.Leave("StartJoinBen"); });
        }

        [Fact]
        public void ChatTimeIsAnsweredWithAWhisper()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("StartTimeCy"));
            try
            {
                // Draining what the join delivered means the wait sees only replies to /time.
                AgentServer.OnMain(() => AgentServer.Host.Received("StartTimeCy"));
                AgentServer.OnMain(() => AgentServer.Host.Chat("StartTimeCy", "/time"));
                var got = new List<NetPackage>();
                AgentServer.WaitFor(() =>
                {
                    // Each call to Received returns only new packets, so they are collected across
                    // polls; the answer must be a whisper containing "Day ".
                    got.AddRange(AgentServer.OnMain(() => AgentServer.Host.Received("StartTimeCy")));
                    return got.OfType<NetPackageChat>().Any(c => c.chatType == EChatType.Whisper && c.msg.Contains("Day "));
                }, TimeSpan.FromSeconds(10), "the /time whisper");
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("StartTimeCy")); }
        }

        [Fact]
        public void LeaveRaisesPlayerLeftOncePerDedupWindow()
        {
            var suppressed = new ConcurrentQueue<string>();
            // Catches the agent's log line for a suppressed duplicate leave of this player.
            Log.LogCallback listen = (msg, trace, type) => { if (msg.Contains("suppressed duplicate leave for 'StartLeaveDee'")) suppressed.Enqueue(msg); };
            Log.LogCallbacks += listen;
            try
            {
                int n = AgentServer.EventCount;
                AgentServer.OnMain(() => { AgentServer.Host.Join("StartLeaveDee"); AgentServer.Host.Leave("StartLeaveDee"); });
                AgentServer.WaitEvent("player_left", n, p => (string)p["name"] == "StartLeaveDee");

                // A second leave of the same platform id inside the window is not reported again.
                AgentServer.OnMain(() => { AgentServer.Host.Join("StartLeaveDee"); AgentServer.Host.Leave("StartLeaveDee"); });
                // The second join and leave must produce exactly one suppression message.
                Assert.Single(suppressed);
                // The one-second pause gives a second player_left time to arrive if one was sent,
                // before the test requires exactly one among the events after n.
                Thread.Sleep(1000);
                Assert.Single(Panel.Events.Skip(n), e => e.Name == "player_left" && (string)e.Payload["name"] == "StartLeaveDee");
            }
            finally { Log.LogCallbacks -= listen; }
        }

        // ---- RPC names joined to their bodies ----

        [Fact]
        public void DependencyRpcsReachTheirBodiesUnderTheRpcNames()
        {
            Assert.NotNull(AgentServer.Host);
            // Creates the dependency's mod folder holding a file with its dll name; the disable
            // RPC must delete the whole folder.
            string prisma = Path.Combine(AgentServer.DataFolder, "Mods", "StartPrismaCore");
            Directory.CreateDirectory(prisma);
            File.WriteAllText(Path.Combine(prisma, "PrismaCore.dll"), "stand-in");
            var disabled = AgentServer.Rpc(Rpc.DepDisablePrisma);
            Assert.True((bool)disabled["ok"]);
            Assert.False(Directory.Exists(prisma));

            // The installers download; a proxy that refuses every connection keeps them off the network.
            var proxy = HttpClient.DefaultProxy;
            // Port 1 on loopback refuses connections, and true bypasses the proxy for local
            // addresses; the old default proxy is restored in finally.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1", true);
            try
            {
                // Both installers report the failed download in a message starting with "install
                // failed" text rather than throwing.
                Assert.StartsWith("PrismaCore install failed", (string)AgentServer.Rpc(Rpc.DepInstallPrisma)["message"]);
                Assert.StartsWith("Allocs install failed", (string)AgentServer.Rpc(Rpc.DepInstallAllocs)["message"]);
            }
            finally { HttpClient.DefaultProxy = proxy; }
        }

        [Fact]
        public void WorkshopChunkLoadRunsUnderItsRpcName()
        {
            // The area x 0..31 by z 0..15 is expected to give totalChunks 2, two chunks along x
            // and one along z.
            var job = new JObject { ["jobId"] = "start-chunks", ["x1"] = 0, ["z1"] = 0, ["x2"] = 31, ["z2"] = 15 };
            var started = AgentServer.Rpc(Rpc.WorkshopChunkLoad, job);
            Assert.True((bool)started["ok"], started.ToString());
            Assert.Equal(2, (int)started["totalChunks"]);
            JToken status = null;
            // Polls the status RPC with the same job until it stops reporting running, keeping the
            // last answer in status.
            AgentServer.WaitFor(() => (string)(status = AgentServer.Rpc(Rpc.WorkshopChunkLoadStatus, job))["status"] != "running",
                TimeSpan.FromSeconds(30), "the chunk-load job");
            Assert.Equal("start-chunks", (string)status["jobId"]);

            // A job id containing a space is refused with status error instead of being started.
            var bad = AgentServer.Rpc(Rpc.WorkshopChunkLoad, new JObject { ["jobId"] = "no spaces" });
            Assert.Equal("error", (string)bad["status"]);
        }

        [Fact]
        public void BaseSaveRestoreRunsTheRestore()
        {
            // A bundle without a manifest is refused by the restore after it unpacked the bundle.
            var zip = new MemoryStream();
            // The zip holds only part.txt; leaveOpen true keeps the MemoryStream open after the
            // archive is disposed and its contents written.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(archive.CreateEntry("part.txt").Open())) w.Write("no manifest");
            var result = AgentServer.Rpc(Rpc.BaseSaveRestore, new JObject { ["bundleBase64"] = Convert.ToBase64String(zip.ToArray()) });
            Assert.False((bool)result["ok"]);
            Assert.Equal("Saved base manifest is missing.", (string)result["message"]);
            // The string %% is not valid base64, so the restore answers that the data is corrupt
            // before any unpacking.
            Assert.Equal("Saved base data is corrupt.", (string)AgentServer.Rpc(Rpc.BaseSaveRestore, new JObject { ["bundleBase64"] = "%%" })["message"]);
        }

        [Fact]
        public void EveryRpcNameReachesAHandler()
        {
            // waypoint_admin is a name the agent only raises as an event (AgentMod.RaiseWaypointAdmin).
            var eventsOnly = new HashSet<string> { "waypoint_admin" };
            // Collects the value of every public const string field of Rpc, without duplicates.
            var names = typeof(Rpc).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string)).Select(f => (string)f.GetRawConstantValue()).Distinct().ToList();
            // Every handler runs with an empty payload, so this walk gets a server of its own, kept off the network.
            var offline = new Dictionary<string, string> { ["HTTPS_PROXY"] = "http://127.0.0.1:1", ["HTTP_PROXY"] = "http://127.0.0.1:1", ["NO_PROXY"] = "127.0.0.1,localhost" };
            using var run = new OwnServer(OwnServer.Config("walk-key"), env: offline);
            run.Welcomed();
            // Each name is sent to this server's panel as a bare command with no payload.
            foreach (var name in names) run.Panel.Send(name);
            var results = new Dictionary<string, string>();
            AgentServer.WaitFor(() =>
            {
                foreach (var l in run.Panel.Lines)
                {
                    // A result line gives the RPC name and, on error, the code after "error"; a
                    // success leaves group 2 empty, so results maps each name to its error code or
                    // to an empty string.
                    var m = Regex.Match(l, @"^\[panel\] result (\S+) (?:error (\S+):)?");
                    if (m.Success) results[m.Groups[1].Value] = m.Groups[2].Value;
                }
                return names.All(results.ContainsKey);
            }, TimeSpan.FromSeconds(120), "results of " + string.Join(",", names.Where(x => !results.ContainsKey(x))));
            var unknown = names.Where(x => results[x] == "unknown_rpc").ToList();
            // Only the event-only names may answer unknown_rpc; any other name without a handler
            // fails this check.
            Assert.Equal(eventsOnly.OrderBy(x => x), unknown.OrderBy(x => x));
        }

        // ---- host processes of their own: boot, shutdown, setup, update ----

        [Fact]
        public void HostProcessBootsCleanlyAndRunsTheShutdownHooks()
        {
            using var run = new OwnServer(OwnServer.Config("boot-key"));
            // The host log must show the mod initialised and GameStartDone fired, with no init
            // failure or exception lines.
            run.Host.WaitLine(l => l.Contains("GameServer.Init successful"));
            Assert.Contains(run.Host.Lines, l => l.Contains("[MODS] Initialized code in mod 'CylaLix'"));
            Assert.Contains(run.Host.Lines, l => l.Contains("[CylaLix] GameStartDone fired"));
            Assert.DoesNotContain(run.Host.Lines, l => l.Contains("InitMod fatal") || l.Contains("Failed initializing mod") || l.Contains("[EXC]"));
            run.Welcomed();
            // A player joined through the host's stdin is still connected when quit is sent.
            run.Host.Send("join StartQuitEve");
            run.Panel.WaitLine(l => l.Contains("event player_joined") && l.Contains("StartQuitEve"));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30), "host did not exit");
            // The host must exit within 30 seconds with code 0 and log that the server shut down.
            Assert.Equal(0, run.Host.ExitCode);
            Assert.Contains(run.Host.Lines, l => l.Contains("Server shut down"));
            // The disconnect at shutdown still reaches the agent's hook and the panel.
            run.Panel.WaitLine(l => l.Contains("event player_left") && l.Contains("StartQuitEve"));
        }

        [Fact]
        public void BootRecoveryRollsBackAnInterruptedSwap()
        {
            // No panel listens at the config's port: the link only keeps dialing.
            string data = OwnServer.NewDataFolder(OwnServer.Config("recover-key")(OwnServer.FreePort()));
            // Lays out the mod folder as an interrupted update leaves it: a .rbbak backup of
            // ModInfo.xml at version 0.0.1, a file added by the update with an .rbabsent marker,
            // and a .update.pending note. Boot must restore ModInfo.xml from the backup, delete
            // the added file, and remove the pending note and every .rb* file.
            string mod = Path.Combine(data, "Mods", "CylaLix");
            Directory.CreateDirectory(mod);
            var info = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ModInfo.xml"));
            info.Descendants("Version").First().SetAttributeValue("value", "0.0.1");
            string before = info.ToString();
            File.WriteAllText(Path.Combine(mod, "ModInfo.xml.rbbak"), before);
            File.WriteAllText(Path.Combine(mod, "Added.txt"), "introduced by the update");
            File.WriteAllText(Path.Combine(mod, "Added.txt.rbabsent"), "absent-before-update\n");
            File.WriteAllText(Path.Combine(mod, ".update.pending"), "version=0.0.2\nutc=x\nfiles=2\n");

            using var run = new OwnServer(data: data, panel: false);
            run.Host.WaitLine(l => l.Contains("GameServer.Init successful"));
            Assert.Contains(run.Host.Lines, l => l.Contains("update: rolled back to the previous version"));
            Assert.Equal(before, File.ReadAllText(Path.Combine(mod, "ModInfo.xml")));
            Assert.False(File.Exists(Path.Combine(mod, "Added.txt")));
            Assert.False(File.Exists(Path.Combine(mod, ".update.pending")));
            Assert.Empty(Directory.GetFiles(mod, "*.rb*"));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void SetupPageRefusesAWrongCodeThenSavesTheConfigAndTheLinkStarts()
        {
            string data = OwnServer.NewDataFolder(null);
            int setupPort = OwnServer.FreePort();
            string serverConfig = Path.Combine(data, "serverconfig.xml");
            // serverconfig.xml reserves a free port as WebDashboardPort, so the setup page must
            // choose another port and log that it skipped this one.
            File.WriteAllText(serverConfig, "<ServerSettings><property name=\"WebDashboardPort\" value=\"" + setupPort + "\"/></ServerSettings>");
            using var run = new OwnServer(data: data, hostArgs: "-configfile=" + serverConfig);
            string codeLine = run.Host.WaitLine(l => l.Contains("Setup code (shown only here):"));
            // The setup code and the page's port are both read from the host's output lines.
            string code = Regex.Match(codeLine, @"shown only here\): (\S+)").Groups[1].Value;
            int port = int.Parse(Regex.Match(run.Host.WaitLine(l => l.Contains("http://localhost:")), @"localhost:(\d+)/").Groups[1].Value);
            // The setup page keeps off the ports serverconfig.xml reserves for the game, its web port too.
            Assert.NotEqual(setupPort, port);
            Assert.Contains(run.Host.Lines, l => l.Contains("skipping setup port " + setupPort));

            using var http = new HttpClient { BaseAddress = new Uri("http://localhost:" + port + "/") };
            var form = http.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.OK, form.StatusCode);
            Assert.Contains("name='setupCode'", form.Content.ReadAsStringAsync().Result);

            // Builds the form; its serviceUrl ends in a slash, which the saved config checked
            // below does not have.
            FormUrlEncodedContent Post(string setupCode) => new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["setupCode"] = setupCode, ["serviceUrl"] = "http://127.0.0.1:" + run.PanelPort + "/", ["agentKey"] = "setup-key",
            });
            // The wrong code is AAAA-AAAA, or BBBB-BBBB if the real code happens to be AAAA-AAAA.
            // The refusal is Forbidden, and no config file is written.
            var wrong = http.PostAsync("save", Post("AAAA-AAAA" == code ? "BBBB-BBBB" : "AAAA-AAAA")).Result;
            Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
            string saved = Path.Combine(data, "UserData", "Saves", "cylalix.json");
            Assert.False(File.Exists(saved));

            // The code is the same in any case and grouping.
            var right = http.PostAsync("save", Post(code.Replace("-", " ").ToLowerInvariant())).Result;
            // Spaces in place of dashes and lower case still match. The file saved under
            // UserData/Saves holds serviceUrl without its trailing slash, along with the agent
            // key.
            Assert.Equal(HttpStatusCode.OK, right.StatusCode);
            var config = JObject.Parse(File.ReadAllText(saved));
            Assert.Equal("http://127.0.0.1:" + run.PanelPort, (string)config["serviceUrl"]);
            Assert.Equal("setup-key", (string)config["agentKey"]);
            // After the save the agent dials the panel and is welcomed without the test restarting
            // the host.
            run.Welcomed();
            run.Host.WaitLine(l => l.Contains("GameServer.Init successful"));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void SelfUpdateAppliesANewerPackageFromTheDownloads()
        {
            string data = OwnServer.NewDataFolder(null);
            string downloads = Path.Combine(data, "downloads");
            Directory.CreateDirectory(downloads);
            var info = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ModInfo.xml"));
            // The running version is kept for the backup check, and the copy packed into the zip
            // is raised to 99.0.0.
            string running = (string)info.Descendants("Version").First().Attribute("value");
            info.Descendants("Version").First().SetAttributeValue("value", "99.0.0");
            string zip = Path.Combine(downloads, "agent.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var f in new[] { "CylaLix.dll", "CylaLix.Protocol.dll" })
                    archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, f), "zzzzzzzCylaLix/" + f);
                using var w = new StreamWriter(archive.CreateEntry("zzzzzzzCylaLix/ModInfo.xml").Open());
                w.Write(info.ToString());
            }
            // latest.json gives the version, a relative url and the lowercase hex SHA-256 of the
            // zip just written.
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
            File.WriteAllText(Path.Combine(downloads, "latest.json"), new JObject { ["version"] = "99.0.0", ["url"] = "/downloads/agent.zip", ["sha256"] = sha }.ToString());

            // The config turns autoUpdate on, and this OwnServer serves the downloads folder.
            using var run = new OwnServer(data: data, downloads: downloads, configFor: port => new JObject { ["serviceUrl"] = "http://127.0.0.1:" + port, ["agentKey"] = "update-key", ["autoUpdate"] = true });
            // The wait also stops on either failure line, so a failure ends it early and its text
            // shows in the assertion.
            string outcome = run.Host.WaitLine(l => l.Contains("updated to 99.0.0") || l.Contains("auto-update check failed") || l.Contains("aborting"), 60);
            Assert.Contains("CylaLix updated to 99.0.0", outcome);
            string mod = Path.Combine(data, "Mods", "CylaLix");
            Assert.Contains("99.0.0", File.ReadAllText(Path.Combine(mod, "ModInfo.xml")));
            // After the update the old ModInfo.xml remains as .rbbak, a .update.deferred note
            // holds the new version, and .update.pending is gone.
            Assert.Contains(running, File.ReadAllText(Path.Combine(mod, "ModInfo.xml.rbbak")));
            Assert.Contains("version=99.0.0", File.ReadAllText(Path.Combine(mod, ".update.deferred")));
            Assert.False(File.Exists(Path.Combine(mod, ".update.pending")));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }
    }
}
