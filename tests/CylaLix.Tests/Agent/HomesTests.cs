/*
 * Tests the homes, return-point and teleport features through chat commands and RPCs against the
 * running agent server. The helpers wrap ChatTests for joining, chatting and reading replies, and
 * run world reads and moves on the main thread. sync_adventure and sync_donor_tiers set
 * server-wide state that outlives a test, so each test resets it in finally with Adventure() or an
 * empty Tiers list and leaves its players there. Delayed teleports are checked by polling the
 * position with WaitAt, or by waiting for a chat line when the target is random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Homes (/settp, /tplist, /deltp, /tp and their RPCs), return points (/back), /bed, /bag,
    /// /adventure, the teleport budget and the teleport RPCs, through the host's chat path and the router.</summary>
    public class HomesTests
    {
        private static List<string> Heard(string name) => ChatTests.Heard(name);
        private static void Chat(string name, string text) => ChatTests.Chat(name, text);
        /// <summary>
        /// Pid reads the platform id, which homes, tiers and the teleport RPCs are keyed by.
        /// </summary>
        private static string Pid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.ReadablePlatformUserIdentifier);
        /// <summary>
        /// Eos reads the cross-platform id, which sync_pending_teleports uses as its platformId.
        /// </summary>
        private static string Eos(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).CrossplatformId.ReadablePlatformUserIdentifier);
        private static int Eid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).entityId);
        private static Vector3 Pos(string name) => AgentServer.OnMain(() => AgentServer.Host.Player(name).position);
        private static void Move(string name, float x, float y, float z) => AgentServer.OnMain(() => AgentServer.Host.Move(name, x, y, z));

        /// <summary>
        /// Names that are no longer connected are skipped, so finally blocks can call this after a
        /// test has already left.
        /// </summary>
        private static void Leave(params string[] names)
        {
            foreach (var n in names) AgentServer.OnMain(() => { if (AgentServer.Host.Client(n) != null) AgentServer.Host.Leave(n); });
        }

        /// <summary>
        /// Polls for up to 15 seconds until x and z are each within 1.5 of the target; y is not
        /// checked, because landing heights vary.
        /// </summary>
        private static void WaitAt(string name, float x, float z, string what)
            => AgentServer.WaitFor(() => { var p = Pos(name); return Math.Abs(p.x - x) < 1.5f && Math.Abs(p.z - z) < 1.5f; }, TimeSpan.FromSeconds(15), what);

        /// <summary>The /adventure area, the teleport delay and the teleport budget, as the panel sends them.</summary>
        private static void Adventure(int delay = 5, int cooldown = 0, int limit = 0, int xMin = -7000, int xMax = 7001, int zMin = -7000, int zMax = 7001)
            => AgentServer.Rpc("sync_adventure", new JObject
            {
                ["xMin"] = xMin, ["xMax"] = xMax, ["zMin"] = zMin, ["zMax"] = zMax, ["y"] = 50, ["tpDelaySeconds"] = delay,
                ["teleportCooldownSeconds"] = cooldown, ["teleportRolling24HourLimit"] = limit, ["teleportStaffBypass"] = true, ["teleportStaffPermissionLevel"] = 0,
            });

        /// <summary>
        /// Sent as a full snapshot; an empty entries array puts every player back on defaultSlots.
        /// </summary>
        private static void Tiers(JArray entries, int defaultSlots = 1)
            => AgentServer.Rpc("sync_donor_tiers", new JObject { ["entries"] = entries, ["defaultTpSlots"] = defaultSlots, ["isFullSnapshot"] = true });

        [Fact]
        public void SettpHonoursTheDonorCapAndTheConfirmStepAndTplistDeltpFollow()
        {
            ChatTests.Join("HomesAlice");
            try
            {
                // The tier gives HomesAlice 2 slots instead of the default 1.
                Tiers(new JArray(new JObject { ["platformId"] = Pid("HomesAlice"), ["tpSlots"] = 2 }));
                Move("HomesAlice", 10, 40, 20);
                // "Base" is saved as 'base', so slot names are lowercased, and the reply carries
                // the position 10 40 20.
                Chat("HomesAlice", "/settp Base");
                Assert.Contains(Heard("HomesAlice"), l => l.Contains("'base' saved") && l.Contains("10 40 20"));

                // An existing name asks for the confirm word and keeps the slot until it is given.
                Move("HomesAlice", 30, 40, 20);
                Chat("HomesAlice", "/settp base");
                var ask = Heard("HomesAlice");
                Assert.Contains(ask, l => l.Contains("already have a slot named 'base'"));
                Assert.Contains(ask, l => l.Contains("/settp base confirm"));
                // Before the confirm word the stored x is still 10, the first position.
                Assert.Equal(10, (int)AgentServer.Rpc("list_homes", new { platformId = Pid("HomesAlice") })["homes"][0]["x"]);
                Chat("HomesAlice", "/settp base confirm");
                Assert.Contains(Heard("HomesAlice"), l => l.Contains("'base' moved here"));
                Assert.Equal(30, (int)AgentServer.Rpc("list_homes", new { platformId = Pid("HomesAlice") })["homes"][0]["x"]);

                // The donor tier gives two slots: the second name fits, a third is refused.
                Chat("HomesAlice", "/settp mine");
                // A third name on a 2-slot tier is refused with the slot count in the message.
                Chat("HomesAlice", "/settp third");
                var capped = Heard("HomesAlice");
                Assert.Contains(capped, l => l.Contains("'mine' saved"));
                Assert.Contains(capped, l => l.Contains("All 2 teleport slots are used"));

                Chat("HomesAlice", "/tplist");
                var list = Heard("HomesAlice");
                Assert.Contains(list, l => l.Contains("Teleport slots (2/2)"));
                Assert.Contains(list, l => l.Contains("base  [00CCFF]30 40 20"));
                Assert.Contains(list, l => l.Contains("mine  [00CCFF]"));

                Chat("HomesAlice", "/deltp nosuch");
                // "MINE" deletes 'mine', so deletion ignores case.
                Chat("HomesAlice", "/deltp MINE");
                var del = Heard("HomesAlice");
                Assert.Contains(del, l => l.Contains("No teleport slot named 'nosuch'"));
                Assert.Contains(del, l => l.Contains("'mine' deleted"));
                Assert.Single(AgentServer.Rpc("list_homes", new { platformId = Pid("HomesAlice") })["homes"]);
            }
            finally { Tiers(new JArray()); Leave("HomesAlice"); }
        }

        [Fact]
        public void TpWaitsTheDelayChargesTheBudgetAndBackReturns()
        {
            ChatTests.Join("HomesTpBob");
            try
            {
                // A 1 second delay keeps the test short, and a 600 second cooldown makes the
                // second /tp below fall inside it.
                Adventure(delay: 1, cooldown: 600);
                Move("HomesTpBob", 5, 40, 5);
                Chat("HomesTpBob", "/settp camp");
                // Moving away from camp gives /tp a distance to cover and /back a spot to return
                // to.
                Move("HomesTpBob", 200, 40, 300);
                Heard("HomesTpBob");

                Chat("HomesTpBob", "/tp nowhere");
                Assert.Contains(Heard("HomesTpBob"), l => l.Contains("No teleport slot named 'nowhere'"));

                Chat("HomesTpBob", "/tp camp");
                Assert.Contains(Heard("HomesTpBob"), l => l.Contains("Teleporting to 'camp' in 1 seconds"));
                // Right after the command the player is still at x 200, so the move waits for the
                // delay.
                Assert.Equal(200f, Pos("HomesTpBob").x);
                WaitAt("HomesTpBob", 5, 5, "the delayed /tp");

                // The budget was charged: a second teleport inside the cooldown is refused.
                Chat("HomesTpBob", "/tp camp");
                Assert.Contains(Heard("HomesTpBob"), l => l.Contains("Teleport cooldown active"));

                // /tp pushed the spot it left; /back pops it once.
                Chat("HomesTpBob", "/back");
                Assert.Contains(Heard("HomesTpBob"), l => l.Contains("Back where you started") && l.Contains("200 40 300"));
                WaitAt("HomesTpBob", 200, 300, "/back");
                Chat("HomesTpBob", "/back");
                // The return point is popped by the first /back, so a second one has nothing left.
                Assert.Contains(Heard("HomesTpBob"), l => l.Contains("Nowhere to return to"));
            }
            finally { Adventure(); Leave("HomesTpBob"); }
        }

        [Fact]
        public void BedAndBagTeleportToTheSavedSpotsAndRefuseWithoutThem()
        {
            ChatTests.Join("HomesBedCid");
            try
            {
                Move("HomesBedCid", 50, 40, 50);
                Chat("HomesBedCid", "/bed");
                Chat("HomesBedCid", "/bag");
                var none = Heard("HomesBedCid");
                Assert.Contains(none, l => l.Contains("No bedroll set yet"));
                Assert.Contains(none, l => l.Contains("No dropped backpack found"));

                AgentServer.OnMain(() =>
                {
                    // Persistent player data is found by entity id, and the bedroll and backpack
                    // spots are set on it directly.
                    var ppd = GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(AgentServer.Host.Client("HomesBedCid").entityId);
                    ppd.SetBedroll(new Vector3i(-40, 30, 60));
                    ppd.AddDroppedBackpack(9001, new Vector3i(70, 35, -80));
                });
                Chat("HomesBedCid", "/bed");
                // The bedroll is at y 30 but the reply says 31, so /bed lands one block above the
                // bedroll.
                Assert.Contains(Heard("HomesBedCid"), l => l.Contains("Tucked into bed") && l.Contains("-40 31 60"));
                WaitAt("HomesBedCid", -40, 60, "/bed");
                Chat("HomesBedCid", "/bag");
                // The backpack spot is reported unchanged at y 35.
                Assert.Contains(Heard("HomesBedCid"), l => l.Contains("last stand") && l.Contains("70 35 -80"));
                WaitAt("HomesBedCid", 70, -80, "/bag");
                Chat("HomesBedCid", "/back");
                // /bag pushed the spot it left, the bed, so /back returns to -40,60.
                WaitAt("HomesBedCid", -40, 60, "/back after /bag");
            }
            finally { Leave("HomesBedCid"); }
        }

        [Fact]
        public void AdventureWarnsFirstThenLandsInsideTheSyncedBounds()
        {
            ChatTests.Join("HomesAdvDee");
            try
            {
                // xMin 300 and xMax 100 are given reversed; the landing is still checked between
                // 100 and 300, so the bounds are ordered before a spot is picked.
                Adventure(delay: 1, xMin: 300, xMax: 100, zMin: -400, zMax: -300);
                Move("HomesAdvDee", 0, 40, 0);
                Chat("HomesAdvDee", "/adventure");
                Assert.Contains(Heard("HomesAdvDee"), l => l.Contains("/adventure confirm"));
                // The first /adventure only warns; the player has not moved from x 0.
                Assert.Equal(0f, Pos("HomesAdvDee").x);

                Chat("HomesAdvDee", "/adventure confirm");
                Assert.Contains(Heard("HomesAdvDee"), l => l.Contains("Off on an adventure in 1 seconds"));
                // The landing spot is random, so the test waits for the landing message instead of
                // a target position.
                AgentServer.WaitFor(() => Heard("HomesAdvDee").Any(l => l.Contains("You landed at")), TimeSpan.FromSeconds(15), "/adventure landing");
                var p = Pos("HomesAdvDee");
                Assert.InRange(p.x, 100f, 300f);
                Assert.InRange(p.z, -400f, -300f);
            }
            finally { Adventure(); Leave("HomesAdvDee"); }
        }

        [Fact]
        public void HomeRpcsSetListDeleteAndRefuse()
        {
            ChatTests.Join("HomesRpcEve");
            string pid = Pid("HomesRpcEve");
            try
            {
                Move("HomesRpcEve", -12.7f, 44, 8);
                var set = AgentServer.Rpc("set_home", new { platformId = pid, name = "gate" });
                Assert.True((bool)set["ok"]);
                // x -12.7 is saved as -12, truncated toward zero, not floored to -13.
                Assert.Equal(-12, (int)set["x"]);
                // The default cap (no tier) is one slot.
                var full = AgentServer.Rpc("set_home", new { platformId = pid, name = "second" });
                Assert.False((bool)full["ok"]);
                // The cap in the error is the slot count, 1 without a tier.
                Assert.Contains("home cap reached (1)", (string)full["error"]);
                // A platform id with no connected player is refused, and the error mentions being
                // online.
                Assert.Contains("online", (string)AgentServer.Rpc("set_home", new { platformId = "76561190000000001", name = "x" })["error"]);

                var homes = AgentServer.Rpc("list_homes", new { platformId = pid })["homes"];
                Assert.Equal("gate", (string)homes.Single()["name"]);
                Assert.Equal(44, (int)homes.Single()["y"]);

                var unknown = AgentServer.Rpc("delete_home", new { platformId = pid, name = "nosuch" });
                Assert.False((bool)unknown["ok"]);
                Assert.Equal("no home with that name", (string)unknown["error"]);
                // "GATE" deletes 'gate', so the RPC matches names regardless of case.
                Assert.True((bool)AgentServer.Rpc("delete_home", new { platformId = pid, name = "GATE" })["ok"]);
                Assert.Empty(AgentServer.Rpc("list_homes", new { platformId = pid })["homes"]);
            }
            finally { Leave("HomesRpcEve"); }
        }

        [Fact]
        public void HomesExportAndImportMergeOrReplace()
        {
            ChatTests.Join("HomesExpFay");
            string pid = Pid("HomesExpFay");
            try
            {
                AgentServer.Rpc("set_home", new { platformId = pid, name = "keep" });
                var export = AgentServer.Rpc("homes_export");
                // The export's json field is a string holding an object keyed by platform id, each
                // with an array of homes.
                var exported = JObject.Parse((string)export["json"]);
                Assert.Equal("keep", (string)exported[pid][0]["name"]);
                // Other tests may leave homes behind, so the count is only checked as at least
                // one.
                Assert.True((int)export["playerCount"] >= 1);
                Assert.Contains(export["history"], h => (string)h["platformId"] == pid && (string)h["action"] == "set");

                // A merge keeps "keep" (an existing name is not overwritten) and adds the new names.
                var incoming = new JObject
                {
                    [pid] = new JArray(new JObject { ["name"] = "keep", ["x"] = 999 }, new JObject { ["name"] = "extra", ["x"] = 1, ["y"] = 2, ["z"] = 3 }),
                    ["HomesImportOther"] = new JArray(new JObject { ["name"] = "far", ["x"] = 7 }),
                };
                // Two players are imported, and only 2 homes count: "extra" and "far", since the
                // incoming "keep" is skipped.
                var merged = AgentServer.Rpc("homes_import", new { json = incoming.ToString(), mode = "merge", backupCapturedUtc = DateTime.UtcNow });
                Assert.Equal(2, (int)merged["playersImported"]);
                Assert.Equal(2, (int)merged["homesImported"]);
                var mine = AgentServer.Rpc("list_homes", new { platformId = pid })["homes"];
                // The existing home stays first and merged names are appended after it.
                Assert.Equal(new[] { "keep", "extra" }, mine.Select(h => (string)h["name"]));
                Assert.NotEqual(999, (int)mine[0]["x"]);

                // A replace drops every slot first, the other player's included.
                var replaced = AgentServer.Rpc("homes_import", new
                {
                    json = new JObject { [pid] = new JArray(new JObject { ["name"] = "only", ["x"] = 5 }) }.ToString(),
                    mode = "REPLACE", backupCapturedUtc = DateTime.UtcNow,
                });
                Assert.Equal(1, (int)replaced["homesImported"]);
                Assert.Equal("only", (string)AgentServer.Rpc("list_homes", new { platformId = pid })["homes"].Single()["name"]);
                // Replace clears every player's homes first, so the other player's "far" from the
                // merge is gone.
                Assert.Empty(AgentServer.Rpc("list_homes", new { platformId = "HomesImportOther" })["homes"]);
            }
            finally { Leave("HomesExpFay"); }
        }

        [Fact]
        public void PendingTeleportIsAppliedAtSpawnAndReported()
        {
            ChatTests.Join("HomesPendGus");
            // Pending teleports are keyed by the cross-platform id, not the platform id.
            string eos = Eos("HomesPendGus");
            try
            {
                // The save must exist: a pending teleport moves a returning player whose save loads.
                AgentServer.OnMain(() => GameManager.Instance.SavePlayerData(AgentServer.Host.Client("HomesPendGus")));
                Leave("HomesPendGus");
                AgentServer.Rpc("sync_pending_teleports", new
                {
                    entries = new[] { new { platformId = eos, x = 123, y = 45, z = -67, remove = false } },
                    isFullSnapshot = true,
                });
                // The event count is read before the join so WaitEvent only matches the event this
                // join raises.
                int n = AgentServer.EventCount;
                ChatTests.Join("HomesPendGus");
                var p = Pos("HomesPendGus");
                // The player appears at the pending spot right after the join, not at the saved
                // position.
                Assert.Equal((123f, 45f, -67f), (p.x, p.y, p.z));
                AgentServer.WaitEvent("pending_teleport_consumed", n, e => (string)e["platformId"] == eos);

                // Consumed once: the next join keeps the saved position.
                AgentServer.OnMain(() => { AgentServer.Host.Move("HomesPendGus", 10, 40, 10); GameManager.Instance.SavePlayerData(AgentServer.Host.Client("HomesPendGus")); });
                Leave("HomesPendGus");
                ChatTests.Join("HomesPendGus");
                // The player appears at the newly saved x 10, so the pending entry was removed
                // once it was used.
                Assert.Equal(10f, Pos("HomesPendGus").x);
            }
            finally { Leave("HomesPendGus"); }
        }

        [Fact]
        public void TeleportRpcsMovePlayersAndRefuse()
        {
            ChatTests.Join("HomesTelHal", "HomesTelIda");
            try
            {
                // With a 600 second cooldown, a second policed teleport in this test is refused.
                Adventure(cooldown: 600);
                string pid = Pid("HomesTelHal");
                Move("HomesTelIda", -300, 40, 250);
                // The error text is passed as the assertion message, so a failure shows why the
                // teleport was refused.
                var tp = AgentServer.Rpc("teleport", new { platformId = pid, x = 400, y = 40, z = -100, applyPlayerPolicy = true });
                Assert.True((bool)tp["ok"], (string)tp["error"]);
                Assert.Equal(400f, Pos("HomesTelHal").x);
                var again = AgentServer.Rpc("teleport", new { platformId = pid, x = 0, y = 40, z = 0, applyPlayerPolicy = true });
                Assert.False((bool)again["ok"]);
                Assert.Contains("cooldown", (string)again["error"]);
                // The refusal is also told to the player in chat.
                Assert.Contains(Heard("HomesTelHal"), l => l.Contains("Teleport cooldown active"));
                // A platform id with no connected player is refused even without
                // applyPlayerPolicy.
                Assert.False((bool)AgentServer.Rpc("teleport", new { platformId = "76561190000000002", x = 0, y = 40, z = 0 })["ok"]);

                // friend_teleport works by entity ids and still succeeds while the cooldown is
                // active; the player lands at the friend's x -300.
                var friend = AgentServer.Rpc("friend_teleport", new { fromEntityId = Eid("HomesTelHal"), toEntityId = Eid("HomesTelIda") });
                Assert.True((bool)friend["ok"]);
                Assert.Equal(-300f, Pos("HomesTelHal").x);
                Assert.Equal("target offline", (string)AgentServer.Rpc("friend_teleport", new { fromEntityId = Eid("HomesTelHal"), toEntityId = 987654 })["error"]);
            }
            finally { Adventure(); Leave("HomesTelHal", "HomesTelIda"); }
        }

        [Fact]
        public void BeamMeUpLiftsOnceAndKeepsItsReceipt()
        {
            ChatTests.Join("HomesBeamJo");
            try
            {
                Move("HomesBeamJo", 20, 40, 30);
                // Each run uses a fresh operationId, and notAfterUtc one minute ahead leaves the
                // request time to run.
                var req = new { entityId = Eid("HomesBeamJo"), platformId = Pid("HomesBeamJo"), lift = 3, operationId = Guid.NewGuid().ToString("N"), notAfterUtc = DateTime.UtcNow.AddMinutes(1) };
                var beam = AgentServer.Rpc("beam_me_up", req);
                Assert.True((bool)beam["ok"], (string)beam["error"]);
                // y 40 plus a lift of 3 gives 43.
                Assert.Equal(43, (int)beam["y"]);
                Assert.Equal(43f, Pos("HomesBeamJo").y);

                // The same operation id returns the stored receipt and does not lift again.
                var repeat = AgentServer.Rpc("beam_me_up", req);
                Assert.True((bool)repeat["ok"]);
                Assert.Equal(43f, Pos("HomesBeamJo").y);
                // The receipt lookup with the same request returns the stored y without moving the
                // player.
                var receipt = AgentServer.Rpc("beam_me_up_receipt", req);
                Assert.True((bool)receipt["ok"]);
                Assert.Equal(43, (int)receipt["y"]);

                // Entity 987655 has no connected player, so the call fails with player_offline
                // before lift is applied.
                var offline = AgentServer.Rpc("beam_me_up", new { entityId = 987655, lift = 1 });
                Assert.False((bool)offline["ok"]);
                Assert.Equal("player_offline", (string)offline["error"]);
            }
            finally { Leave("HomesBeamJo"); }
        }
    }
}
