/*
 * Drives the running agent from the test thread through RPC calls, console commands and simulated
 * chat. Game state is only touched inside AgentServer.OnMain. Hold and Count set up and read a
 * test player's carried items, and every test that joins a player, switches a panel setting or
 * disables the hook undoes it in a finally block. Event checks take AgentServer.EventCount before
 * an action and wait only for events after that index, so events from earlier steps or tests
 * cannot satisfy them.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// The POI voxel preview, the XUI live cvars of sync_panel and the
    /// item removal through the game-event sequences installed at game start.
    /// </summary>
    public class World2Tests
    {
        /// <summary>The player's client puts a stack into a belt slot and sends its inventory; the server keeps its data.</summary>
        private static string Hold(string name, string item, int count)
        {
            // Joins the player only when no client is connected under that name. The toolbelt is
            // rebuilt from the current slots with just slot 0 replaced, then processed as a
            // package from that client and saved. The returned readable platform id is what
            // remove_item takes as platformId.
            return AgentServer.OnMain(() =>
            {
                var ci = AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name);
                var p = AgentServer.Host.Player(name);
                var belt = ItemStack.Clone(p.inventory.GetSlots());
                belt[0] = new ItemStack(ItemClass.GetItem(item), count);
                var sent = new NetPackagePlayerInventory { toolbelt = belt };
                sent.Sender = ci;
                sent.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
                GameManager.Instance.SavePlayerData(ci);
                return ci.PlatformId.ReadablePlatformUserIdentifier;
            });
        }

        /// <summary>
        /// Sums stack counts over toolbelt and bag slots whose item class name matches, skipping
        /// null and empty slots, so a player carrying none gives 0.
        /// </summary>
        private static int Count(string name, string item) => AgentServer.OnMain(() =>
        {
            var p = AgentServer.Host.Player(name);
            return p.inventory.GetSlots().Concat(p.bag.GetSlots())
                .Where(s => s != null && !s.IsEmpty() && s.itemValue.ItemClass.Name == item).Sum(s => s.count);
        });

        [Fact]
        public void PoiVoxelPreviewRunLengthEncodesTheBoxAndRefusesBadSizes()
        {
            AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                // Inside the box with origin (1300,100,1300) and size 3×2×2, the two stones sit at
                // offsets (0,0,0) and (2,1,1).
                world.SetBlock(new Vector3i(1300, 100, 1300), Block.GetBlockValue("stone"));
                world.SetBlock(new Vector3i(1302, 101, 1301), Block.GetBlockValue("stone"));
            });
            var box = new JObject { ["name"] = "w2box", ["originX"] = 1300, ["originY"] = 100, ["originZ"] = 1300, ["sizeX"] = 3, ["sizeY"] = 2, ["sizeZ"] = 2 };
            var preview = AgentServer.Rpc("poi_voxel_preview", box);
            Assert.True((bool)preview["available"], preview.ToString());
            Assert.Equal(2, (int)preview["solidBlocks"]);
            // x fastest, then z, then y; runs alternate air, solid, … starting with air.
            var bytes = Convert.FromBase64String((string)preview["runs64"]);
            // With x fastest, the cell index is x + 3·(z + 2·y), giving 0 for the first stone and
            // 2 + 3·(1 + 2) = 11 for the second. Of the 12 cells that yields runs of 0 air, 1
            // solid, 10 air (cells 1–10) and 1 solid, stored as 4-byte ints.
            var runs = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4)).ToArray();
            Assert.Equal(new[] { 0, 1, 10, 1 }, runs);

            // A zero dimension gives "empty box". At 200 on each side the box has 8,000,000 cells
            // and is refused with available false.
            box["sizeY"] = 0;
            Assert.Equal("empty box", (string)AgentServer.Rpc("poi_voxel_preview", box)["error"]);
            box["sizeX"] = box["sizeY"] = box["sizeZ"] = 200;
            var large = AgentServer.Rpc("poi_voxel_preview", box);
            Assert.False((bool)large["available"]);
            Assert.Equal("box too large", (string)large["error"]);
        }

        [Fact]
        public void SyncPanelSwitchesXuiLiveCvarsOnAndTheTickPublishesThem()
        {
            // Turns on the XUI studio and its inventory hub. The empty sync_panel call in finally
            // is the teardown for this switch.
            var on = AgentServer.Rpc("sync_panel", new JObject { ["xuiStudio"] = new JObject { ["enabled"] = true, ["inventoryHubEnabled"] = true } });
            Assert.True((bool)on["ok"], (string)on["error"]);
            AgentServer.OnMain(() => AgentServer.Host.Join("World2LiveAda"));
            try
            {
                // Polls for up to 10 seconds, reading the buffs on the main thread each time,
                // until both cvars are set on the joined player.
                AgentServer.WaitFor(() => AgentServer.OnMain(() =>
                {
                    var buffs = AgentServer.Host.Player("World2LiveAda").Buffs;
                    return buffs.GetCustomVar("rb_xui_world_ready") == 1f && buffs.GetCustomVar("rb_xui_online") >= 1f;
                }), TimeSpan.FromSeconds(10), "the live cvars on the player");
            }
            finally
            {
                AgentServer.Rpc("sync_panel", new JObject());
                AgentServer.OnMain(() => AgentServer.Host.Leave("World2LiveAda"));
            }
        }

        [Fact]
        public void RemoveItemTakesCarriedItemsThroughTheGameEventAndRefusesWithoutTheHook()
        {
            string pid = Hold("World2RemoveBo", "foodCan", 4);
            try
            {
                var removed = AgentServer.Rpc("remove_item", new JObject { ["platformId"] = pid, ["itemName"] = "foodCan", ["quantity"] = 4 });
                Assert.True((bool)removed["ok"], (string)removed["error"]);
                Assert.Equal(4, (int)removed["removedCount"]);
                Assert.Equal(0, Count("World2RemoveBo", "foodCan"));

                Hold("World2RemoveBo", "foodCan", 2);
                var insufficient = AgentServer.Rpc("remove_item", new JObject { ["platformId"] = pid, ["itemName"] = "foodCan", ["quantity"] = 3 });
                Assert.False((bool)insufficient["ok"]);
                Assert.Equal("insufficient: have 2, asked 3", (string)insufficient["error"]);

                // Looks up the static Enabled field on the loaded CylaLix assembly by reflection.
                // Passing true makes GetType throw if the type is absent. The field is restored in
                // finally so later tests see the hook enabled.
                var hook = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "CylaLix").GetType("CylaLix.Agent.WorldStaticDataHook", true).GetField("Enabled");
                hook.SetValue(null, false);
                try
                {
                    var refused = AgentServer.Rpc("remove_item", new JObject { ["platformId"] = pid, ["itemName"] = "foodCan", ["quantity"] = 2 });
                    Assert.False((bool)refused["ok"]);
                    Assert.StartsWith("remove_item disabled:", (string)refused["error"]);
                }
                finally { hook.SetValue(null, true); }
                Assert.Equal(2, Count("World2RemoveBo", "foodCan"));
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("World2RemoveBo")); }
        }

        [Fact]
        public void ConsoleRiiRunsTheGameEventOnAnOnlinePlayer()
        {
            // Without a count, rii removes every carried can, so 3 go to 0. An unknown item name
            // is reported back on the console.
            Hold("World2RiiCy", "foodCan", 3);
            try
            {
                Assert.Contains("rii: removed foodCan from World2RiiCy.", AgentServer.Console("rii World2RiiCy foodCan"));
                Assert.Equal(0, Count("World2RiiCy", "foodCan"));
                Assert.Contains("rii: unknown item 'w2NoSuchItem'", AgentServer.Console("rii World2RiiCy w2NoSuchItem 2"));
            }
            finally { AgentServer.OnMain(() => AgentServer.Host.Leave("World2RiiCy")); }
        }
            [Fact]
        public void MarketPolicyNamesTheCrateAndPlacementListAndUnlistRaiseCrateEvents()
        {
            // The log callback can run off the test thread, so matching auto-setup messages go
            // into a concurrent queue that the test thread reads. It is unsubscribed in finally.
            var labels = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Log.LogCallback listen = (msg, trace, type) => { if (msg.Contains("Bazaar Box auto-setup")) labels.Enqueue(msg); };
            Log.LogCallbacks += listen;
            var policy = AgentServer.Rpc("sync_market_policy", new JObject { ["claimMode"] = "anywhere", ["itemName"] = "W2 Stall" });
            // Only claimMode and itemName are sent, yet the reply also carries accessMode "owner".
            Assert.Equal((true, "anywhere", "owner"), ((bool?)policy["ok"], (string)policy["claimMode"], (string)policy["accessMode"]));
            var ci = AgentServer.OnMain(() => { var c = AgentServer.Host.Join("World2CrateDee"); AgentServer.Host.Move("World2CrateDee", 1400f, 62f, 1400f); return c; });
            string pid = ci.PlatformId.ReadablePlatformUserIdentifier;
            try
            {
                // The player places a market crate: the placement patch registers it with the panel.
                int n = AgentServer.EventCount;
                // Places the crate one block above the terrain height at (1401,1400), owned by the
                // player, together with its storage tile entity.
                var pos = AgentServer.OnMain(() =>
                {
                    var world = GameManager.Instance.World;
                    var at = new Vector3i(1401, world.GetHeight(1401, 1400) + 1, 1400);
                    var bv = Block.GetBlockValue("cntRgMarketCrate");
                    world.SetBlock(at, bv, ci.PlatformId);
                    world.AddTileEntity(at, TileEntityComposite.CreateStorage(at, bv, ci.PlatformId));
                    return at;
                });
                // The register event must name the owner's platform id and have remove false.
                var placed = AgentServer.WaitEvent("market_crate_register", n, p => (int)p["x"] == pos.x && (int)p["z"] == pos.z).Payload;
                Assert.Equal(pid, (string)placed["platformId"]);
                Assert.False((bool)placed["remove"]);
                AgentServer.WaitFor(() => !labels.IsEmpty, TimeSpan.FromSeconds(10), "the crate auto-setup");
                Assert.Contains("signed=True", labels.First());
                // The sign label joins the owner's name with the item name set by the policy.
                Assert.Contains("label='World2CrateDee's W2 Stall'", labels.First());

                // Standing next to it, /listcrate and /unlistcrate raise the register and unregister events; /listcrate titles the sign.
                TEFeatureSignable Sign() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).GetFeature<TEFeatureSignable>();
                // Moves the player one block west of the crate and blanks its sign, so the title
                // written by /listcrate can be told apart.
                AgentServer.OnMain(() => { AgentServer.Host.Move("World2CrateDee", pos.x - 1, pos.y, pos.z); Sign().SetText("", true, null); });
                n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Chat("World2CrateDee", "/listcrate"));
                Assert.False((bool)AgentServer.WaitEvent("market_crate_register", n, p => (int)p["x"] == pos.x).Payload["remove"]);
                // The sign text is polled on the main thread for up to 5 seconds.
                AgentServer.WaitFor(() => AgentServer.OnMain(() => Sign().GetText()) == "World2CrateDee's W2 Stall", TimeSpan.FromSeconds(5), "the crate's sign");
                n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Chat("World2CrateDee", "/unlistcrate"));
                // The filter requires remove true, so the earlier register event for this crate is
                // not matched.
                Assert.True((bool)AgentServer.WaitEvent("market_crate_register", n, p => (int)p["x"] == pos.x && (bool)p["remove"]).Payload["remove"]);

                // Away from any crate the command only answers the player.
                AgentServer.OnMain(() => { AgentServer.Host.Move("World2CrateDee", 1450f, 62f, 1450f); AgentServer.Host.Received("World2CrateDee"); });
                n = AgentServer.EventCount;
                AgentServer.OnMain(() => AgentServer.Host.Chat("World2CrateDee", "/listcrate"));
                // Far from any crate, the reply is a whisper to the player.
                Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Received("World2CrateDee")), r => r is NetPackageChat c && c.chatType == EChatType.Whisper);
                // Waits half a second so a late event would have arrived before checking that none
                // was raised after index n.
                System.Threading.Thread.Sleep(500);
                Assert.DoesNotContain(CylaLix.PanelStandIn.Program.Events.Skip(n), e => e.Name == "market_crate_register");
            }
            finally
            {
                Log.LogCallbacks -= listen;
                // Teardown: the log listener, the market policy (sent an empty object) and the
                // player are each undone.
                AgentServer.Rpc("sync_market_policy", new JObject());
                AgentServer.OnMain(() => AgentServer.Host.Leave("World2CrateDee"));
            }
        }
    }
}
