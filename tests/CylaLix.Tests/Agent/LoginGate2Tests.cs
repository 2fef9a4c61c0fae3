/*
 * Three whole-server scenarios, each on an OwnServer of its own with its own host process and data
 * folder, driven through host console lines, the RPC router and files under the data folder. The
 * season reset runs prepare, clear and release under one operation id and checks that RPCs and
 * logins are refused between prepare and release. The snapshot test seeds receipt files and
 * snapshot folders before start-up and reads what start-up maintenance made of them. The lock test
 * turns the player folder into a symbolic link and holds the owner lock file from the test
 * process. Each scenario ends by sending quit and waiting up to 30 seconds for the host to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// The season reset (player_data_reset and its maintenance gate on RPCs and logins) and the player-snapshot
    /// startup maintenance. Both change a whole server, so each runs in host and panel processes of its own.
    /// </summary>
    public class LoginGate2Tests
    {
        [Fact]
        public void PlayerDataResetHoldsMaintenanceOverRpcsAndLoginsUntilReleased()
        {
            using var run = new OwnServer(OwnServer.Config("gate2-key"));
            run.Welcomed();
            run.Host.Send("join ResetAl");
            run.Host.WaitLine(l => l.StartsWith("ResetAl joined", StringComparison.Ordinal));
            // One operation id ties the three reset steps together, and clear and release are
            // checked against it, so a fresh GUID keeps runs apart.
            string op = Guid.NewGuid().ToString("N");

            var prepared = run.Rpc("player_data_reset", new JObject { ["action"] = "prepare", ["operationId"] = op });
            Assert.Equal("prepared", Field(prepared, "state"));
            // The maintenance flag is looked up case-insensitively and cast straight to bool, so a
            // missing field fails with an exception rather than an assertion.
            Assert.True((bool)((JObject)prepared).GetValue("maintenance", StringComparison.OrdinalIgnoreCase));

            // Every other RPC is refused while the reset holds maintenance, and so is a login.
            Assert.Equal("player_data_reset_maintenance", run.RpcError("world_stats"));
            // Taking the line count first makes WaitLine look only at output after this join, so
            // no earlier ResetBo line can satisfy it.
            int from = run.Host.Lines.Count;
            run.Host.Send("join ResetBo");
            Assert.Contains("player data reset is in progress", run.Host.WaitLine(l => l.StartsWith("ResetBo ", StringComparison.Ordinal), from: from));
            // A second operation cannot start, and clear refuses while a player is online.
            Assert.Equal("handler_threw", run.RpcError("player_data_reset", new JObject { ["action"] = "prepare", ["operationId"] = Guid.NewGuid().ToString("N") }));
            // Clear is refused here because ResetAl is still online.
            Assert.Equal("handler_threw", run.RpcError("player_data_reset", new JObject { ["action"] = "clear", ["operationId"] = op }));
            // Release is refused as well while no clear has succeeded, so the steps have to run
            // prepare, clear, release.
            Assert.Equal("handler_threw", run.RpcError("player_data_reset", new JObject { ["action"] = "release", ["operationId"] = op }));

            run.Host.Send("leave ResetAl");
            run.Host.WaitLine(l => l == "ResetAl left");
            // With the last player gone, the same operation id now clears.
            Assert.Equal("cleared", Field(run.Rpc("player_data_reset", new JObject { ["action"] = "clear", ["operationId"] = op }), "state"));
            var released = run.Rpc("player_data_reset", new JObject { ["action"] = "release", ["operationId"] = op });
            Assert.Equal("completed", Field(released, "state"));
            Assert.False((bool)((JObject)released).GetValue("maintenance", StringComparison.OrdinalIgnoreCase));

            // Released, the server takes RPCs and logins again.
            Assert.NotNull(run.Rpc("world_stats"));
            from = run.Host.Lines.Count;
            run.Host.Send("join ResetBo");
            // The name that was refused during maintenance now joins.
            Assert.StartsWith("ResetBo joined", run.Host.WaitLine(l => l.StartsWith("ResetBo ", StringComparison.Ordinal), from: from));
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void SnapshotStartupMaintenanceFailsInterruptedRestoresAndPrunesOldSnapshots()
        {
            // The data folder is built before the server starts, so start-up maintenance finds the
            // seeded receipts and snapshot folders on its first run.
            string data = OwnServer.NewDataFolder(null);
            string store = Path.Combine(data, "UserData", "Saves", "CylaLixData");
            string receipts = Path.Combine(store, "player-snapshot-receipts");
            Directory.CreateDirectory(receipts);
            // A receipt left in the running state stands for a restore cut off by a restart, and
            // the completed one is the control that must come back unchanged.
            File.WriteAllText(Path.Combine(receipts, "cut-off.json"), new JObject { ["operationId"] = "cut-off", ["platformId"] = "Steam_1", ["state"] = "running" }.ToString());
            File.WriteAllText(Path.Combine(receipts, "done.json"), new JObject { ["operationId"] = "done", ["platformId"] = "Steam_1", ["state"] = "completed" }.ToString());
            string player = Path.Combine(store, "player-snapshots", "Steam_1");
            // Twenty-two folders for one player: i / 10 gives the digit before the dash and i % 10
            // the two-digit suffix, so i = 0 and 1 make the two lowest-sorting, first-created
            // names and i = 21 ends in 2-01.
            for (int i = 0; i < 22; i++) Directory.CreateDirectory(Path.Combine(player, "2026010" + (i / 10) + "-" + (i % 10).ToString("00")));

            using var run = new OwnServer(OwnServer.Config("gate2-key"), data);
            run.Welcomed();
            // Pruning is not finished when the server is welcomed, so the test polls for up to 30
            // seconds until exactly 20 folders remain.
            AgentServer.WaitFor(() => Directory.GetDirectories(player).Length == 20, TimeSpan.FromSeconds(30), "the snapshot pruning");
            // The newest 20 stay; the two oldest go.
            Assert.False(Directory.Exists(Path.Combine(player, "20260100-00")));
            Assert.False(Directory.Exists(Path.Combine(player, "20260100-01")));
            Assert.True(Directory.Exists(Path.Combine(player, "20260102-01")));

            var cut = run.Rpc("player_snapshot_restore_status", new JObject { ["operationId"] = "cut-off" });
            Assert.Equal("failed", (string)cut["state"]);
            // The running receipt is reported as failed, with the restart named as its error.
            Assert.Equal("interrupted_by_restart", (string)cut["error"]);
            Assert.Equal("completed", (string)run.Rpc("player_snapshot_restore_status", new JObject { ["operationId"] = "done" })["state"]);
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        [Fact]
        public void SharedCharacterLoginIsRefusedWhileAnotherServerHoldsItsLock()
        {
            using var run = new OwnServer(OwnServer.Config("gate2-key"));
            run.Welcomed();
            // The host prints its save folder in a " loaded, saves in <path>" line, and the player
            // folder is the Player folder inside it.
            string player = Path.Combine(Regex.Match(run.Host.WaitLine(l => l.Contains(" loaded, saves in ")), @" loaded, saves in (.+)$").Groups[1].Value, "Player");
            // In an unshared player folder no lock is taken.
            run.Host.Send("join OwnDee");
            // The join line carries the player's EOS token after a comma and before the closing
            // parenthesis; the lock file name below is built from that token.
            string token = Regex.Match(run.Host.WaitLine(l => l.StartsWith("OwnDee joined", StringComparison.Ordinal)), @", (EOS_\w+)\)").Groups[1].Value;
            run.Host.Send("leave OwnDee");
            run.Host.WaitLine(l => l == "OwnDee left");
            // No .cylalix-owner-* file may be found in the plain folder after the leave.
            Assert.Empty(Directory.GetFiles(player, ".cylalix-owner-*"));

            // The player folder becomes a link into a folder the cluster shares; another server holds the lock.
            string shared = player + "-shared";
            // Moving the folder aside and linking its old path to the new one keeps the saves at
            // the same path while making that path a link.
            Directory.Move(player, shared);
            Directory.CreateSymbolicLink(player, shared);
            string lockFile = Path.Combine(shared, ".cylalix-owner-" + token + ".lock");
            // FileShare.None holds the file exclusively for the whole block, taking the place of
            // another server's lock, so the join inside is refused.
            using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                int from = run.Host.Lines.Count;
                run.Host.Send("join OwnDee");
                Assert.Contains("still in use on another server", run.Host.WaitLine(l => l.StartsWith("OwnDee ", StringComparison.Ordinal), from: from));
            }
            // Released there, the login claims the lock here.
            int again = run.Host.Lines.Count;
            run.Host.Send("join OwnDee");
            Assert.StartsWith("OwnDee joined", run.Host.WaitLine(l => l.StartsWith("OwnDee ", StringComparison.Ordinal), from: again));
            // The server now holds the lock itself, so opening it exclusively from the test fails
            // with an IOException.
            Assert.Throws<IOException>(() => new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());
            run.Host.Send("quit");
            Assert.True(run.Host.WaitExit(30));
        }

        /// <summary>
        /// Looks the field up case-insensitively and casts it to string, giving null when the field
        /// is absent.
        /// </summary>
        private static string Field(JToken result, string name) => (string)((JObject)result).GetValue(name, StringComparison.OrdinalIgnoreCase);
    }
}
