/*
 * Exercises item and inventory admin features against an in-process agent server: offline and
 * online inventory wipes, the Supply Relay scan, take and receipt flow, banned-item enforcement,
 * and console item, buff and skill commands. Each test joins a player under its own name and at
 * its own coordinates through Join. It then drives the server with AgentServer.Rpc calls that
 * return JSON objects, or with AgentServer.Console lines whose output is matched. ClientSync
 * stands in for the game client by feeding an inventory package to the server and saving the
 * player data. Most direct calls into game objects go through AgentServer.OnMain, while the
 * handled-action list is read under its own lock instead. Tests that change shared server
 * settings, such as the banned-item config or an event sequence, put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class Items2Tests
    {
        /// <summary>Joins the player at a spot of its own; returns (platform id, save id).</summary>
        private static (string pid, string saveId) Join(string name, float x, float z)
        {
            return AgentServer.OnMain(() =>
            {
                // Joins only when no client exists under the name, so a second call reuses the
                // connection, and a call after Leave connects the player again; the move then puts
                // it at the test's own spot.
                var ci = AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name);
                AgentServer.Host.Move(name, x, 62f, z);
                // The platform id addresses the player in RPCs, while the cross-platform id is
                // what the save file is named after: the tests search for it in file names and
                // pass it as savePlatformId.
                return (ci.PlatformId.CombinedString, ci.CrossplatformId.CombinedString);
            });
        }

        /// <summary>The player's client sends its inventory (after putting a stack into a belt slot when given).</summary>
        private static void ClientSync(string name, int slot = -1, string item = null, int count = 0)
        {
            AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player(name);
                var ci = AgentServer.Host.Client(name);
                var belt = ItemStack.Clone(p.inventory.GetSlots());
                // A negative slot, the default, sends the inventory as it stands, which the online
                // wipe test uses to report the state after the client-side clear; otherwise that
                // slot is replaced, e.g. slot 0 with 3 foodCan.
                if (slot >= 0) belt[slot] = new ItemStack(ItemClass.GetItem(item), count);
                var sent = new NetPackagePlayerInventory { toolbelt = belt };
                // Setting Sender before ProcessPackage makes the server handle the package as this
                // player's client report.
                sent.Sender = ci;
                sent.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
                // Saving right away writes the player data file, so a later offline read or wipe
                // sees this inventory.
                GameManager.Instance.SavePlayerData(ci);
            });
        }

        /// <summary>
        /// Reuses the ItemsTests helper, which sums belt and bag stacks, so both test classes
        /// measure holdings the same way.
        /// </summary>
        private static int Count(string name, string item) => ItemsTests.Count(name, item);

        /// <summary>
        /// Delegates to ItemsTests.PlaceCrate, which sets a filled storage chest on the ground at
        /// (x, z) and returns its block position.
        /// </summary>
        private static Vector3i PlaceCrate(int x, int z, params (string item, int count)[] stacks) => ItemsTests.PlaceCrate(x, z, stacks);

        /// <summary>
        /// Keeps only the chat packages among those the player's client received and returns their
        /// message text.
        /// </summary>
        private static List<string> Whispers(string name)
            => AgentServer.OnMain(() => AgentServer.Host.Received(name)).OfType<NetPackageChat>().Select(c => c.msg).ToList();

        [Fact]
        public void WipeInventoryLiveEditsTheOfflineSaveWithABackupAndRefusesBadInput()
        {
            var (pid, saveId) = Join("Items2WipeOffAl", 2100f, 2100f);
            ClientSync("Items2WipeOffAl", 0, "foodCan", 3);
            // Leaving makes the player offline, so the reads and the wipe that follow have to use
            // the saved file; the "saved_ttp" source below confirms that path.
            AgentServer.OnMain(() => AgentServer.Host.Leave("Items2WipeOffAl"));

            var saved = AgentServer.Rpc("player_inventory", new { platformId = pid, savePlatformId = saveId });
            Assert.Equal("saved_ttp", (string)saved["source"]);
            Assert.Contains(saved["belt"], s => (string)s["itemName"] == "foodCan" && (int)s["count"] == 3);

            // The 3 cans saved in belt slot 0 are all that is held, so wiping "all" gives
            // removedCount 3 and nothing remaining.
            var wiped = AgentServer.Rpc("wipe_inventory_live", new { platformId = pid, savePlatformId = saveId, section = "all" });
            Assert.True((bool)wiped["ok"], (string)wiped["error"]);
            Assert.Equal(3, (int)wiped["removedCount"]);
            Assert.Equal(0, (int)wiped["remainingCount"]);
            var after = AgentServer.Rpc("player_inventory", new { platformId = pid, savePlatformId = saveId });
            Assert.Empty(after["belt"]);
            // The original file was kept as a backup outside the player folder.
            string players = AgentServer.OnMain(() => GameIO.GetPlayerDataDir());
            // The match is by save id anywhere in a file name, so the live save inside the player
            // directory matches too; only a hit whose folder does not start with that directory
            // satisfies the check.
            Assert.Contains(Directory.GetFiles(AgentServer.DataFolder, "*" + saveId + "*", SearchOption.AllDirectories),
                f => !Path.GetDirectoryName(f).StartsWith(players));

            // An unknown section is refused with a message naming the accepted values.
            var section = AgentServer.Rpc("wipe_inventory_live", new { platformId = pid, savePlatformId = saveId, section = "pockets" });
            Assert.Equal("section must be belt, bag, equipment or all", (string)section["error"]);
            // With no savePlatformId and an id that has no saved inventory, the call reports ok
            // false and a fixed error.
            var unknown = AgentServer.Rpc("wipe_inventory_live", new { platformId = "Steam_76561100000000009", section = "all" });
            Assert.False((bool)unknown["ok"]);
            Assert.Equal("offline inventory unavailable", (string)unknown["error"]);
        }

        [Fact]
        public void WipeInventoryLiveClearsAnOnlinePlayerThroughTheClientActions()
        {
            var (pid, _) = Join("Items2WipeOnBo", 2200f, 2200f);
            ClientSync("Items2WipeOnBo", 2, "ammo9mm", 50);
            int eid = AgentServer.OnMain(() => AgentServer.Host.Player("Items2WipeOnBo").entityId);
            // The RPC runs on a worker thread so this thread can watch for the client action and
            // then send the client's reply while the call is still open. The watch reads
            // HandledActions under its lock, looking for the action name paired with the player's
            // entity id, e.g. "action_rb_clear_belt -> 171" for entity 171.
            var call = Task.Run(() => AgentServer.Rpc("wipe_inventory_live", new { platformId = pid, section = "belt" }));
            // The clear action runs on the client, which then sends its emptied inventory.
            AgentServer.WaitFor(() => { lock (GameEventManager.Current.HandledActions) return GameEventManager.Current.HandledActions.Contains("action_rb_clear_belt -> " + eid); },
                TimeSpan.FromSeconds(15), "the belt clear action");
            // No slot is given, so the inventory as it now stands is sent as the client's report.
            ClientSync("Items2WipeOnBo");
            // Result blocks until the wipe RPC finishes, which it does after the synced inventory
            // arrived.
            var wiped = call.Result;
            Assert.True((bool)wiped["ok"], (string)wiped["error"]);
            Assert.True((bool)wiped["playerOnline"]);
            // removedCount reflects the 50 rounds that were in belt slot 2 before the clear.
            Assert.Equal(50, (int)wiped["removedCount"]);
            Assert.Equal(0, Count("Items2WipeOnBo", "ammo9mm"));
        }

        [Fact]
        public void SupplyRelayScansTheClaimTakesOnceAndReplaysItsReceipt()
        {
            // Coordinates 2312.5 put the player in the middle of block 2312, where the keystone is
            // placed below.
            var (pid, saveId) = Join("Items2RelayCy", 2312.5f, 2312.5f);
            var outside = AgentServer.Rpc("supply_relay_scan", new { platformId = pid, horizontalRange = 5, verticalRange = 20 });
            Assert.False((bool)outside["ok"]);
            Assert.Equal("stand inside your active land claim to use the Supply Relay", (string)outside["error"]);

            AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player("Items2RelayCy");
                // Places a land-claim keystone at the player's own block position under the
                // player's cross-platform id, so the player now stands inside an active claim.
                GameManager.Instance.ChangeBlocks(AgentServer.Host.Client("Items2RelayCy").CrossplatformId, new List<BlockChangeInfo>
                    { new BlockChangeInfo(p.GetBlockPosition(), Block.GetBlockValue("keystoneBlock")) });
            });
            // The crate at (2310, 2311) is 2 and 1 blocks from the player's block, inside the
            // horizontal range 5 the scans use.
            var pos = PlaceCrate(2310, 2311, ("resourceWood", 30));
            var scan = AgentServer.Rpc("supply_relay_scan", new { platformId = pid, horizontalRange = 5, verticalRange = 20 });
            Assert.True((bool)scan["ok"], (string)scan["error"]);
            // Picks the scanned entry for this crate's wood; its slot and signature are echoed in
            // each take request below.
            var stack = scan["stacks"].First(s => (int)s["x"] == pos.x && (int)s["z"] == pos.z && (string)s["itemName"] == "resourceWood");
            Assert.Equal(30, (int)stack["count"]);

            // Builds a request to take 5 wood from the scanned slot; worldEpoch comes from the
            // scan, and notAfterUtc is the admission deadline, so a past time makes the request
            // expire. Each request id names its own intent record.
            JObject Request(string id, DateTime notAfter) => new JObject
            {
                ["requestId"] = id, ["serverId"] = 1, ["worldEpoch"] = scan["worldEpoch"], ["platformId"] = pid,
                ["horizontalRange"] = 5, ["verticalRange"] = 20, ["notAfterUtc"] = notAfter,
                ["lines"] = new JArray(new JObject
                {
                    ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z, ["slot"] = (int)stack["slot"], ["quantity"] = 5,
                    ["signature"] = stack["signature"], ["itemName"] = "resourceWood"
                })
            };
            var take = Request(Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(1));
            // moved 5 with a "terminal" receipt state shows the take completed within this one
            // call.
            var taken = AgentServer.Rpc("supply_relay_take", take);
            Assert.True((bool)taken["ok"], (string)taken["error"]);
            Assert.Equal(5, (int)taken["moved"]);
            Assert.Equal("terminal", (string)taken["receiptState"]);

            // A retry of the same request replays its receipt and moves nothing again.
            var again = AgentServer.Rpc("supply_relay_take", take);
            // The retry gives the same fingerprint and still reports moved 5, while the crate read
            // below holds 25 of the 30, so only one take happened.
            Assert.Equal((string)taken["requestFingerprint"], (string)again["requestFingerprint"]);
            Assert.Equal(5, (int)again["moved"]);
            // Asking for the receipt with the completed request succeeds.
            var receipt = AgentServer.Rpc("supply_relay_receipt", take);
            Assert.True((bool)receipt["ok"]);
            var read = AgentServer.Rpc("read_crate", new { x = pos.x, y = pos.y, z = pos.z });
            Assert.Contains(read["items"], i => (string)i["itemName"] == "resourceWood" && (int)i["count"] == 25);

            // Unknown and expired requests stay unresolved; a record written under another authority is not trusted.
            var unknown = AgentServer.Rpc("supply_relay_receipt", Request(Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(1)));
            // A fresh request id that was never taken has no intent record.
            Assert.Equal("unresolved", (string)unknown["receiptState"]);
            Assert.Equal("relay_intent_missing_or_conflicting", (string)unknown["error"]);
            var expired = AgentServer.Rpc("supply_relay_take", Request(Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal("relay_admission_expired", (string)expired["error"]);
            // The intent record is a file named after the request id somewhere under the data
            // folder; Single also checks that exactly one such file exists.
            var intent = Directory.GetFiles(AgentServer.DataFolder, (string)take["requestId"] + ".intent.json", SearchOption.AllDirectories).Single();
            var record = JObject.Parse(File.ReadAllText(intent));
            // Replacing the stored authority with a value written by the test makes the record
            // conflict with this server's own.
            record["authority"] = new string('0', 64);
            File.WriteAllText(intent, record.ToString(Newtonsoft.Json.Formatting.None));
            var foreign = AgentServer.Rpc("supply_relay_receipt", take);
            Assert.Equal("relay_intent_missing_or_conflicting", (string)foreign["error"]);
        }

        [Fact]
        public void BannedItemsSyncedFromThePanelAreFoundAtSpawnAndByTheConsole()
        {
            var (pid, _) = Join("Items2BanDee", 2400f, 2400f);
            ClientSync("Items2BanDee", 0, "gunPistol", 1);
            AgentServer.OnMain(() => AgentServer.Host.Leave("Items2BanDee"));
            try
            {
                // A warn-mode config that bans gunPistol; "bi list" shows the value 0 as "perm <=
                // 0".
                var cfg = new JObject { ["enabled"] = true, ["action"] = "warn", ["items"] = new JObject { ["gunPistol"] = 0 } };
                // The player is offline during the sync, so the check below happens on the next
                // spawn.
                Assert.True((bool)AgentServer.Rpc("sync_banned_items", new { config = cfg.ToString() })["ok"]);
                Assert.Contains("gunPistol (perm <= 0)", string.Join("\n", AgentServer.Console("bi list")));

                // Rejoining triggers the spawn-time check, which whispers a warning naming the
                // item.
                Join("Items2BanDee", 2400f, 2400f);
                AgentServer.WaitFor(() => Whispers("Items2BanDee").Any(m => m.Contains("banned item(s)") && m.Contains("gunPistol")),
                    TimeSpan.FromSeconds(10), "the banned-item warning at spawn");
                // rb-scanbans takes the id without its platform prefix: "Steam_123" becomes "123".
                string scan = string.Join("\n", AgentServer.Console("rb-scanbans " + pid.Substring(pid.IndexOf('_') + 1)));
                Assert.Contains("online=True", scan);
                Assert.Contains("HIT belt: 1 x gunPistol", scan);

                // Action "remove" with no removal sequence for the item: the item stays and the player is told so.
                var sequence = AgentServer.OnMain(() => { GameEventManager.GameEventSequences.Remove("action_rb_gunPistol", out var s); return s; });
                try
                {
                    cfg["action"] = "remove";
                    Assert.True((bool)AgentServer.Rpc("sync_banned_items", new { config = cfg.ToString() })["ok"]);
                    AgentServer.OnMain(() => AgentServer.Host.Leave("Items2BanDee"));
                    Join("Items2BanDee", 2400f, 2400f);
                    // Messages from every poll are collected, so the later check for "removed"
                    // covers all text seen while waiting.
                    var told = new List<string>();
                    AgentServer.WaitFor(() => { told.AddRange(Whispers("Items2BanDee")); return told.Any(m => m.Contains("You are holding banned item(s): 1x gunPistol")); },
                        TimeSpan.FromSeconds(10), "the warning for a banned item that could not be removed");
                    Assert.DoesNotContain(told, m => m.Contains("removed"));
                    Assert.Equal(1, Count("Items2BanDee", "gunPistol"));
                }
                finally { if (sequence != null) AgentServer.OnMain(() => GameEventManager.GameEventSequences["action_rb_gunPistol"] = sequence); }

                // Removing an unlisted name is reported; bun answers "maybe" with its usage text
                // and reports disabled for "false".
                Assert.Equal("bi: 'noSuchItem' was not in the list", AgentServer.Console("bi remove noSuchItem").Last());
                Assert.StartsWith("usage: bun", AgentServer.Console("bun maybe").Last());
                Assert.Contains("disabled", AgentServer.Console("bun false").Last());
            }
            finally
            {
                // An empty config is synced in any case, so the ban list and action set here do
                // not carry over to other tests.
                AgentServer.Rpc("sync_banned_items", new { config = "{}" });
            }
        }

        [Fact]
        public void ConsoleItemCommandsGiveRemoveTakeAndWipe()
        {
            var (pid, saveId) = Join("Items2ConsEd", 2500f, 2500f);
            // giveplus takes player name, item and amount; 0 is refused, and an unknown name is
            // reported as not online.
            Assert.Contains("gave 3x foodCan to Items2ConsEd", AgentServer.Console("giveplus Items2ConsEd foodCan 3").Last());
            Assert.Equal("giveplus: amount must be a positive integer", AgentServer.Console("giveplus Items2ConsEd foodCan 0").Last());
            Assert.Equal("giveplus: player not online: Items2Nobody", AgentServer.Console("giveplus Items2Nobody foodCan 1").Last());

            // The 4 bandages put in belt slot 0 are the stack rii removes in full below.
            ClientSync("Items2ConsEd", 0, "medicalBandage", 4);
            Assert.Equal("rii: unknown item 'noSuchItem'", AgentServer.Console("rii Items2ConsEd noSuchItem 1").Last());
            Assert.StartsWith("rii: removed", AgentServer.Console("rii Items2ConsEd medicalBandage 4").Last());

            var pos = PlaceCrate(2510, 2510, ("resourceWood", 10));
            // Non-numeric coordinates are refused; with the crate's real position the take reports
            // that it started.
            Assert.StartsWith("[rb-takecrate] x, y, z, qty must be integers", AgentServer.Console("rb-takecrate a b c resourceWood 1").Last());
            Assert.Contains(AgentServer.Console("rb-takecrate " + pos.x + " " + pos.y + " " + pos.z + " resourceWood 4"), l => l.StartsWith("[rb-takecrate] started"));

            // wi asks for confirmation first, then wipes the offline save.
            ClientSync("Items2ConsEd", 1, "ammo9mm", 20);
            // Leaving puts the player offline, so wi acts on the save file holding the 20 rounds
            // synced into slot 1.
            AgentServer.OnMain(() => AgentServer.Host.Leave("Items2ConsEd"));
            // Without the trailing "confirm", wi only prints how to re-run it.
            Assert.Contains("Re-run as 'wi", AgentServer.Console("wi " + saveId + " all").Last());
            Assert.StartsWith("wi: wiped", AgentServer.Console("wi " + saveId + " all confirm").Last());
            var after = AgentServer.Rpc("player_inventory", new { platformId = pid, savePlatformId = saveId });
            Assert.Empty(after["belt"]);
        }

        [Fact]
        public void ConsoleBuffAndSkillListingsAndRemoval()
        {
            Join("Items2BuffFay", 2600f, 2600f);
            // Uses the first registered buff name, whatever it is, so the test needs no particular
            // buff.
            string buff = AgentServer.OnMain(() => BuffManager.Buffs.Keys.First());
            Assert.StartsWith("Total of", AgentServer.Console("listbuffs").Last());
            AgentServer.OnMain(() => AgentServer.Host.Player("Items2BuffFay").Buffs.AddBuff(buff));
            Assert.Contains(AgentServer.Console("listplayerbuffs Items2BuffFay"), l => l.Contains(buff));
            // The command output is not checked; the player's buff list is.
            AgentServer.Console("removeplayerbuffs Items2BuffFay " + buff);
            Assert.False(AgentServer.OnMain(() => AgentServer.Host.Player("Items2BuffFay").Buffs.HasBuff(buff)));
            Assert.Equal("removeplayerbuffs: player not online: Items2Nobody", AgentServer.Console("removeplayerbuffs Items2Nobody").Last());

            // The first output line of listplayerskill names the player.
            Assert.Contains("Items2BuffFay", AgentServer.Console("listplayerskill Items2BuffFay").First());
            Assert.StartsWith("listplayerskill: player not online", AgentServer.Console("listplayerskill Items2Nobody").Last());
        }
    }
}
