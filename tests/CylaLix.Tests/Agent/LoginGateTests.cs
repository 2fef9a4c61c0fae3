/*
 * Login-gate and player tests that run against the shared AgentServer host rather than a server of
 * their own, so each test undoes its changes in a finally block: reserved-slot config, network
 * bans, admin entries, online players and a named pipe. Players join and leave on the main thread
 * through AgentServer.OnMain. Settings are pushed through RPCs such as sync_reserved_slots and
 * sync_network_bans, or through console commands. Outcomes are read from a refused join's reason,
 * the chat a player heard, RPC results and console output. Ids joins a throwaway session to learn
 * a player's ids before any gate is set up.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The login gates (reserved slots, network bans, snapshot restore), rb-reserve, player_list and
    /// the player snapshots, through the host's joins, the stand-in console and the router.</summary>
    public class LoginGateTests
    {
        /// <summary>
        /// Joins on the main thread and returns the client, or null when the join is refused, with
        /// the refusal text in reason; the lambda fills a local because a lambda cannot capture an
        /// out parameter.
        /// </summary>
        private static ClientInfo Join(string name, out string reason)
        {
            string r = null;
            var ci = AgentServer.OnMain(() => AgentServer.Host.Join(name, out r));
            reason = r;
            return ci;
        }

        private static void Leave(params string[] names)
        {
            // Names that are not online are skipped, so the finally blocks can pass every name
            // whether its join went through or not.
            foreach (var n in names) AgentServer.OnMain(() => { if (AgentServer.Host.Client(n) != null) AgentServer.Host.Leave(n); });
        }

        /// <summary>The player's platform and cross-platform ids, read from one join.</summary>
        private static (PlatformUserIdentifierAbs platform, PlatformUserIdentifierAbs cross) Ids(string name)
        {
            // Joining and leaving once makes the ids known before a gate is set, since a refused
            // join would leave no client to read them from.
            ChatTests.Join(name);
            var ids = AgentServer.OnMain(() => { var c = AgentServer.Host.Client(name); return (c.PlatformId, c.CrossplatformId); });
            Leave(name);
            return ids;
        }

        /// <summary>
        /// The config object is serialised to a JSON string and sent as the RPC's config field.
        /// </summary>
        private static void Reserved(object config) => AgentServer.Rpc("sync_reserved_slots", new { config = JToken.FromObject(config).ToString() });

        [Fact]
        public void ReservedSlotsRefuseWhenFullAndAdmitListedPlayersAndAdmins()
        {
            var vip = Ids("GateVip").platform;
            var admin = Ids("GateAdmin").platform;
            try
            {
                // Level 0 matches adminBypassLevel in the config below, so this user passes the
                // gate as an admin.
                AgentServer.OnMain(() => GameManager.Instance.adminTools.Users.AddUser(admin, 0));
                // More held seats than the server has: every public seat is taken.
                Reserved(new { enabled = true, bufferSlots = 1000, adminBypassLevel = 0, entries = new[] { new { platformId = vip.ReadablePlatformUserIdentifier, label = "vip" } } });
                // bufferSlots = 1000 is more than the server has, so a player who is neither
                // listed nor an admin is refused.
                Assert.Null(Join("GateNobody", out string reason));
                Assert.Contains("Server is full", reason);

                Assert.NotNull(Join("GateVip", out _));
                // A listed player is also told in chat that the reserved slot let them in.
                Assert.Contains(ChatTests.Heard("GateVip"), l => l.Contains("joined through your reserved slot"));
                Assert.NotNull(Join("GateAdmin", out _));

                // Switched off, the gate lets everyone in.
                Reserved(new { enabled = false, bufferSlots = 1000 });
                // With enabled = false the gate admits everyone, even though bufferSlots is still
                // 1000.
                Assert.NotNull(Join("GateNobody", out _));
            }
            finally
            {
                // Turns the gate off again before the admin entry is removed and the test players
                // leave.
                Reserved(new { enabled = false });
                AgentServer.OnMain(() => GameManager.Instance.adminTools.Users.RemoveUser(admin));
                Leave("GateNobody", "GateVip", "GateAdmin");
            }
        }

        [Fact]
        public void RbReserveConsoleEditsTheListTheGateUses()
        {
            // CombinedString is the id form that the console commands take and that ds list
            // prints.
            var listed = Ids("GateListed").platform.CombinedString;
            try
            {
                Assert.Contains(AgentServer.Console("rb-reserve enabled yes"), l => l.Contains("ENABLED"));
                Assert.Contains(AgentServer.Console("rb-reserve buffer 1000"), l => l.Contains("buffer set to 1000"));
                // A negative buffer is rejected with the usage text, and the earlier value of 1000
                // stays, as ds list shows below.
                Assert.Contains(AgentServer.Console("rb-reserve buffer -1"), l => l.Contains("usage"));
                // The final argument 0 is reported as never expiring.
                Assert.Contains(AgentServer.Console("rb-reserve add " + listed + " Listed 0"), l => l.Contains("never expires"));
                var list = AgentServer.Console("ds list");
                // ds list reports the list the rb-reserve commands edited: gate state, buffer and
                // one reserved entry.
                Assert.Contains(list, l => l.Contains("enabled=True buffer=1000") && l.Contains("reserved=1"));
                Assert.Contains(list, l => l.Contains(listed) && l.Contains("'Listed'") && l.Contains("expires=never"));

                Assert.NotNull(Join("GateListed", out _));
                Leave("GateListed");
                // An unlisted player is refused because the 1000-seat buffer is still held.
                Assert.Null(Join("GateUnlisted", out _));

                Assert.Contains(AgentServer.Console("ds remove " + listed), l => l.Contains("removed"));
                // ds remove has already taken the entry out, so rb-reserve remove finds nothing to
                // remove.
                Assert.Contains(AgentServer.Console("rb-reserve remove " + listed), l => l.Contains("was not in the reserved list"));
                // With the entry gone, the formerly listed player is refused like anyone else.
                Assert.Null(Join("GateListed", out _));
            }
            finally
            {
                // Switches the gate off and zeroes the buffer so the shared host admits players
                // again.
                AgentServer.Console("rb-reserve enabled false");
                AgentServer.Console("rb-reserve buffer 0");
                Leave("GateListed", "GateUnlisted");
            }
        }

        [Fact]
        public void PlayerListShowsOnlinePlayers()
        {
            ChatTests.Join("GateLister");
            try
            {
                var ids = AgentServer.OnMain(() => AgentServer.Host.Client("GateLister").PlatformId.ReadablePlatformUserIdentifier);
                var players = AgentServer.Rpc("player_list", new { })["players"];
                var me = players.Single(p => (string)p["name"] == "GateLister");
                // The check only needs the returned platformId to contain the readable id, not to
                // equal it.
                Assert.Contains(ids, (string)me["platformId"]);
                Leave("GateLister");
                // After the leave, the RPC no longer returns the player.
                Assert.DoesNotContain(AgentServer.Rpc("player_list", new { })["players"], p => (string)p["name"] == "GateLister");
            }
            finally { Leave("GateLister"); }
        }

        [Fact]
        public void NetworkBansRefuseLoginAndKickOnlinePlayers()
        {
            // Ban 1 names this player only by cross-platform id inside identifiers, with an empty
            // platformId, so the gate has to match on those identifiers.
            var banned = Ids("GateBanned").cross;
            ChatTests.Join("GateBannedOnline");
            // The online player's platform id is used for ban 2, which gives no reason.
            var online = AgentServer.OnMain(() => AgentServer.Host.Client("GateBannedOnline").PlatformId.CombinedString);
            try
            {
                AgentServer.Rpc("sync_network_bans", new
                {
                    revision = 0, enabled = true,
                    bans = new object[]
                    {
                        new { id = 1, platformId = "", identifiers = new[] { banned.CombinedString }, reason = "[griefing] the base" },
                        new { id = 2, platformId = online, reason = "" },
                        new { id = 3, platformId = "Steam_76561190000000009", reason = "old", expiresAtUtc = DateTime.UtcNow.AddDays(-1) },
                    },
                });
                Assert.Null(Join("GateBanned", out string reason));
                Assert.Contains("network ban list", reason);
                // The ban reason "[griefing] the base" shows up in the refusal without its
                // brackets.
                Assert.Contains("Reason: griefing the base", reason);
                // Ban 1 has no expiry, so the refusal calls it permanent.
                Assert.Contains("permanent", reason);
                // The kick of the already online player is not done by the time the RPC returns,
                // so the test polls for up to 10 seconds until the client is gone.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => AgentServer.Host.Client("GateBannedOnline")) == null, TimeSpan.FromSeconds(10), "the banned online player kicked");

                // Disabling the list admits the banned player again.
                AgentServer.Rpc("sync_network_bans", new { revision = 0, enabled = false, bans = new object[0] });
                Assert.NotNull(Join("GateBanned", out _));
            }
            finally
            {
                AgentServer.Rpc("sync_network_bans", new { revision = 0, enabled = false, bans = new object[0] });
                Leave("GateBanned", "GateBannedOnline");
            }
        }

        /// <summary>
        /// Binds mkfifo from the C library to create a named pipe, which exists only on Unix-like
        /// systems.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int mkfifo(string path, uint mode);

        [Fact]
        public void SnapshotsAreTakenListedAndRestoredWhileLoginWaits()
        {
            ChatTests.Join("GateSnap");
            // The pipe is named from the player's readable cross-platform id with an EOS_ prefix
            // and placed in the player data folder, beside the save.
            string eos = AgentServer.OnMain(() => AgentServer.Host.Client("GateSnap").CrossplatformId.ReadablePlatformUserIdentifier);
            string stem = "EOS_" + eos;
            string dir = AgentServer.OnMain(() => GameIO.GetPlayerDataDir());
            string fifo = Path.Combine(dir, stem + ".hold");
            try
            {
                // Writing the save first gives the import below a file to copy.
                AgentServer.OnMain(() => GameManager.Instance.SavePlayerData(AgentServer.Host.Client("GateSnap")));
                // An id with no save is answered with player_save_not_found.
                Assert.Equal("player_save_not_found", (string)AgentServer.Rpc("player_snapshot_import", new { platformId = "EOS_nosuchsave" })["error"]);
                var import = AgentServer.Rpc("player_snapshot_import", new { platformId = eos });
                Assert.True((bool)import["ok"], (string)import["error"]);
                Assert.Equal(1, (int)import["imported"]);

                // Leaving queues a logout snapshot, taken once the game has written the save.
                Leave("GateSnap");
                // The logout snapshot is taken only after the game writes the save, so the list is
                // polled for up to 15 seconds.
                AgentServer.WaitFor(() => AgentServer.Rpc("player_snapshot_list", new { platformId = eos })["snapshots"].Any(s => (string)s["reason"] == "logout"),
                    TimeSpan.FromSeconds(15), "the logout snapshot");
                var snaps = AgentServer.Rpc("player_snapshot_list", new { platformId = eos })["snapshots"];
                // The import snapshot must hold at least one file, and its id is the one restored
                // below.
                Assert.Contains(snaps, s => (string)s["reason"] == "import" && (int)s["fileCount"] >= 1);
                string importId = (string)snaps.First(s => (string)s["reason"] == "import")["snapshotId"];

                // Online players are not restored.
                ChatTests.Join("GateSnap");
                var refused = AgentServer.Rpc("player_snapshot_restore", new { operationId = "gate-snap-online-" + Guid.NewGuid().ToString("N"), platformId = eos, snapshotId = importId });
                // A restore of a player who is online is refused with player_online.
                Assert.Equal("player_online", (string)refused["error"]);
                Leave("GateSnap");

                // A named pipe beside the save holds the restore in its pre-restore copy, so the login
                // can be tried while the restore runs.
                Assert.Equal(0, mkfifo(fifo, Convert.ToUInt32("644", 8)));
                string op = "gate-snap-" + Guid.NewGuid().ToString("N");
                // The RPC runs on a worker because it returns only when the restore finishes, and
                // the restore waits on the pipe.
                var restore = Task.Run(() => AgentServer.Rpc("player_snapshot_restore", new { operationId = op, platformId = eos, snapshotId = importId }));
                // Polls the status until the restore has started, so the join below happens while
                // it runs.
                AgentServer.WaitFor(() => (string)AgentServer.Rpc("player_snapshot_restore_status", new { operationId = op })["state"] == "running",
                    TimeSpan.FromSeconds(10), "the restore to start");
                Assert.Null(Join("GateSnap", out string reason));
                Assert.Contains("being restored", reason);
                // Opening the pipe for writing lets the restore's read of it complete; the open
                // itself blocks until a reader has the pipe open.
                var release = Task.Run(() => { using (new FileStream(fifo, FileMode.Open, FileAccess.Write)) { } });
                // If no reader turned up within 10 seconds, the test opens the read end itself so
                // the writer task is not left blocked.
                if (!release.Wait(TimeSpan.FromSeconds(10))) using (new FileStream(fifo, FileMode.Open, FileAccess.Read)) { }

                // Result blocks until the restore RPC returns.
                var done = restore.Result;
                Assert.True((bool)done["ok"], (string)done["error"]);
                Assert.Equal("completed", (string)done["state"]);
                // A successful restore reports the id of the pre-restore snapshot it took.
                Assert.False(string.IsNullOrEmpty((string)done["preRestoreSnapshotId"]));
                var status = AgentServer.Rpc("player_snapshot_restore_status", new { operationId = op });
                Assert.Equal("completed", (string)status["state"]);
                // The same operation id returns its receipt and does not restore again.
                Assert.Equal((string)done["preRestoreSnapshotId"], (string)AgentServer.Rpc("player_snapshot_restore", new { operationId = op, platformId = eos })["preRestoreSnapshotId"]);
                // An operation id that was never used is reported as unknown.
                Assert.Equal("unknown", (string)AgentServer.Rpc("player_snapshot_restore_status", new { operationId = "gate-never-" + Guid.NewGuid().ToString("N") })["state"]);

                // Once the restore is complete, the player may log in again.
                Assert.NotNull(Join("GateSnap", out _));
            }
            finally
            {
                // Deletes the pipe so it does not stay beside the save on the shared host for
                // later tests.
                File.Delete(fifo);
                Leave("GateSnap");
            }
        }
    }
}
