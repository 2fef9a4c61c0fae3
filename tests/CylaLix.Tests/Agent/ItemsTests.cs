/*
 * Covers the item RPCs and console commands for reading a player's inventory, giving and removing
 * items, the item and icon catalogs, storage crates and buffs. Join, Hold, Count and PlaceCrate
 * prepare and inspect state on the main thread through AgentServer.OnMain, and Count and
 * PlaceCrate are internal so Items2Tests reuses them. A test places items with Hold, which plays
 * the client's inventory report and saves it. It then calls AgentServer.Rpc or AgentServer.Console
 * and checks the returned JSON fields or output lines. The crate test locks a crate for a player
 * and unlocks it in a finally block.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class ItemsTests
    {
        /// <summary>Joins the player (at a spot of its own) and returns its platform id.</summary>
        private static string Join(string name, float x, float z)
        {
            return AgentServer.OnMain(() =>
            {
                // Joins only when no client exists under the name, so a second call reuses the
                // connection and only moves the player.
                var ci = AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name);
                AgentServer.Host.Move(name, x, 62f, z);
                // The combined id carries a platform prefix before its first underscore; the RPCs
                // accept it as platformId, and some tests strip the prefix off.
                return ci.PlatformId.CombinedString;
            });
        }

        /// <summary>The player's client puts a stack into a belt slot and sends its inventory; the server
        /// keeps the player's data (as its periodic save does).</summary>
        private static void Hold(string name, int slot, string item, int count)
        {
            AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player(name);
                var ci = AgentServer.Host.Client(name);
                // The sent belt starts from the current slots, so the other stacks stay as they
                // are and only the given slot changes.
                var belt = ItemStack.Clone(p.inventory.GetSlots());
                belt[slot] = new ItemStack(ItemClass.GetItem(item), count);
                var sent = new NetPackagePlayerInventory { toolbelt = belt };
                // With Sender set, ProcessPackage applies the inventory as this client's report,
                // and SavePlayerData then writes it to the save.
                sent.Sender = ci;
                sent.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
                GameManager.Instance.SavePlayerData(ci);
            });
        }

        internal static int Count(string name, string item)
        {
            return AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player(name);
                // Sums counts over belt and bag stacks whose item class name matches, skipping
                // null and empty slots; e.g. 4 cans in the belt and 6 in the bag give 10.
                return p.inventory.GetSlots().Concat(p.bag.GetSlots())
                    .Where(s => s != null && !s.IsEmpty() && s.itemValue.ItemClass.Name == item).Sum(s => s.count);
            });
        }

        /// <summary>A player-placed storage chest with the given stacks.</summary>
        internal static Vector3i PlaceCrate(int x, int z, params (string item, int count)[] stacks)
        {
            return AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                // The chest sits one block above the terrain height at (x, z), so it rests on the
                // surface.
                var pos = new Vector3i(x, world.GetHeight(x, z) + 1, z);
                var bv = Block.GetBlockValue("chest");
                world.SetBlock(pos, bv);
                // The storage tile entity is created with an owner identifier, which makes the
                // crate player-placed.
                var te = TileEntityComposite.CreateStorage(pos, bv, new PlatformUserIdentifierAbs("Steam", "76561190000000001"));
                world.AddTileEntity(pos, te);
                var storage = te.GetFeature<TEFeatureStorage>();
                // Stacks fill slots in argument order, starting at slot 0.
                for (int i = 0; i < stacks.Length; i++) storage.UpdateSlot(i, new ItemStack(ItemClass.GetItem(stacks[i].item), stacks[i].count));
                return pos;
            });
        }

        [Fact]
        public void PlayerInventoryReadsTheLivePlayerAndRefusesAnUnknownOne()
        {
            string pid = Join("ItemsInvAlice", 1100f, 1100f);
            Hold("ItemsInvAlice", 0, "foodCan", 4);
            var inv = AgentServer.Rpc("player_inventory", new { platformId = pid });
            Assert.True((bool)inv["found"]);
            Assert.True((bool)inv["playerOnline"]);
            Assert.Contains(inv["belt"], s => (string)s["itemName"] == "foodCan" && (int)s["count"] == 4);

            // A platform id that no player joined under reports found false.
            var none = AgentServer.Rpc("player_inventory", new { platformId = "Steam_76561100000000000" });
            Assert.False((bool)none["found"]);
        }

        [Fact]
        public void GiveItemDeliversToAnOnlinePlayerAndRefusesUnknownNames()
        {
            string pid = Join("ItemsGiveBob", 1200f, 1200f);
            // Strips the platform prefix, e.g. "Steam_123" becomes "123"; give_item accepts the
            // bare id.
            string readable = pid.Substring(pid.IndexOf('_') + 1);
            var given = AgentServer.Rpc("give_item", new { platformId = readable, itemName = "resourceScrapIron", quantity = 25 });
            Assert.True((bool)given["ok"], (string)given["error"]);
            Assert.Equal(25, (int)given["acceptedQuantity"]);
            // The items are dropped at the player and its client is told to collect them: they reach the bag and its player data.
            Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Received("ItemsGiveBob")), p => p is NetPackageEntityCollect);
            Assert.Contains(AgentServer.Rpc("player_inventory", new { platformId = pid })["bag"], s => (string)s["itemName"] == "resourceScrapIron" && (int)s["count"] == 25);

            var unknown = AgentServer.Rpc("give_item", new { platformId = readable, itemName = "noSuchItem", quantity = 1 });
            Assert.False((bool)unknown["ok"]);
            Assert.StartsWith("unknown item class", (string)unknown["error"]);
            // A bare id with no online player gives the not-online error.
            var offline = AgentServer.Rpc("give_item", new { platformId = "76561100000000000", itemName = "foodCan", quantity = 1 });
            Assert.Equal("player not online", (string)offline["error"]);

            // rb-give takes the same bare id; its output must not report the player offline, and a
            // collect package reaches the client.
            var console = string.Join("\n", AgentServer.Console("rb-give " + readable + " foodCan 3"));
            Assert.DoesNotContain("not online", console);
            Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Received("ItemsGiveBob")), p => p is NetPackageEntityCollect);
        }

        [Fact]
        public void RemoveItemRefusesWhatThePlayerDoesNotHold()
        {
            string pid = Join("ItemsRemoveCid", 1300f, 1300f);
            Hold("ItemsRemoveCid", 0, "medicalBandage", 2);
            // The player holds bandages but no ammo, so the call fails with removedCount 0.
            var notHeld = AgentServer.Rpc("remove_item", new { platformId = pid, itemName = "ammo9mm", quantity = 5 });
            Assert.False((bool)notHeld["ok"]);
            Assert.Equal(0, (int)notHeld["removedCount"]);
            var offline = AgentServer.Rpc("remove_item", new { platformId = "Steam_76561100000000000", itemName = "foodCan", quantity = 1 });
            Assert.Equal("player not online", (string)offline["error"]);
            // A zero quantity is refused; after all three calls the 2 bandages are still held.
            var zero = AgentServer.Rpc("remove_item", new { platformId = pid, itemName = "medicalBandage", quantity = 0 });
            Assert.Equal("quantity must be > 0", (string)zero["error"]);
            Assert.Equal(2, Count("ItemsRemoveCid", "medicalBandage"));
        }

        [Fact]
        public void ItemCatalogListsTheGameItemsAndIconsAreServedInPages()
        {
            var catalog = AgentServer.Rpc("item_catalog", new { includeHidden = false });
            var pistol = catalog["items"].FirstOrDefault(i => (string)i["name"] == "gunPistol");
            Assert.NotNull(pistol);
            // The pistol entry reports quality, and foodCan reports a stack size of 10.
            Assert.True((bool)pistol["hasQuality"]);
            Assert.Equal(10, (int)catalog["items"].First(i => (string)i["name"] == "foodCan")["stack"]);

            var missing = AgentServer.Rpc("item_icon", new { iconName = "noSuchIcon" });
            Assert.False((bool)missing["found"]);

            // icons_bulk returns one page from offset 0, capped by maxBytes; totalCount counts all
            // icons, so it is at least the number in this page.
            var page = AgentServer.Rpc("icons_bulk", new { offset = 0, maxBytes = 1500000 });
            Assert.NotNull(page["items"]);
            Assert.True((int)page["totalCount"] >= ((JArray)page["items"]).Count);
        }

        [Fact]
        public void ReadCrateAndTakeCrateWorkOnAClosedCrateAndBackOffFromAnOpenOne()
        {
            // A closed crate with 30 wood in slot 0 and 5 cans in slot 1.
            var pos = PlaceCrate(1400, 1400, ("resourceWood", 30), ("foodCan", 5));
            var read = AgentServer.Rpc("read_crate", new { x = pos.x, y = pos.y, z = pos.z });
            Assert.True((bool)read["found"], (string)read["error"]);
            Assert.False((bool)read["busy"]);
            Assert.Contains(read["items"], i => (string)i["itemName"] == "resourceWood" && (int)i["count"] == 30);

            // Taking 12 of the 30 wood leaves 18.
            var take = AgentServer.Rpc("take_crate", new { x = pos.x, y = pos.y, z = pos.z, itemName = "resourceWood", quantity = 12 });
            Assert.True((bool)take["found"], (string)take["error"]);
            Assert.Equal(12, (int)take["taken"]);
            Assert.Equal(18, (int)take["remaining"]);

            var lines = string.Join("\n", AgentServer.Console("rb-readcrate " + pos.x + " " + pos.y + " " + pos.z));
            Assert.Contains("resourceWood", lines);

            // Someone has the crate open: both back off and nothing moves.
            string pid = Join("ItemsCrateDan", pos.x, pos.z);
            // The opener joins at the crate's own x and z, and its entity id becomes the lock
            // holder.
            int opener = AgentServer.OnMain(() => AgentServer.Host.Player("ItemsCrateDan").entityId);
            // Locks the crate on the server for that entity, as an open container is.
            AgentServer.OnMain(() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).TryLockServer(opener, null));
            try
            {
                // clear = true is passed while the crate is busy; the read only reports busy, and
                // the cans counted after the unlock show that nothing was taken.
                var busyRead = AgentServer.Rpc("read_crate", new { x = pos.x, y = pos.y, z = pos.z, clear = true });
                Assert.True((bool)busyRead["busy"]);
                var busyTake = AgentServer.Rpc("take_crate", new { x = pos.x, y = pos.y, z = pos.z, itemName = "foodCan", quantity = 1 });
                Assert.True((bool)busyTake["busy"]);
                Assert.Equal(0, (int)busyTake["taken"]);
            }
            finally
            {
                // Unlocks whatever the asserts did, so the crate is usable again for the last
                // reads.
                AgentServer.OnMain(() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).UnlockServer(opener));
            }
            var after = AgentServer.Rpc("read_crate", new { x = pos.x, y = pos.y, z = pos.z });
            Assert.Contains(after["items"], i => (string)i["itemName"] == "foodCan" && (int)i["count"] == 5);

            // There is no crate three blocks east of the chest, so found is false.
            var nothing = AgentServer.Rpc("read_crate", new { x = pos.x + 3, y = pos.y, z = pos.z });
            Assert.False((bool)nothing["found"]);
        }

        [Fact]
        public void ConsoleInventoryDumpShowsTheHeldStacks()
        {
            string pid = Join("ItemsConsoleEve", 1500f, 1500f);
            Hold("ItemsConsoleEve", 1, "ammo9mm", 120);
            // rb-inv takes the combined platform id and prints found=True with the held stacks;
            // with no argument it prints usage.
            var lines = string.Join("\n", AgentServer.Console("rb-inv " + pid));
            Assert.Contains("found=True", lines);
            Assert.Contains("ammo9mm", lines);
            Assert.Contains("usage", string.Join("\n", AgentServer.Console("rb-inv")));
        }
    

        [Fact]
        public void AdminResetNeedsConfirmationAndBuffsAreListedAndRemoved()
        {
            string pid = Join("ItemsBuffGus", 1700f, 1700f);
            // Without confirmed the reset is refused outright; with it, the reset is still refused
            // because the player is online.
            var unconfirmed = AgentServer.Rpc("player_admin_reset", new { platformId = pid, action = "full", confirmed = false });
            Assert.False((bool)unconfirmed["ok"]);
            Assert.Equal("explicit confirmation required", (string)unconfirmed["error"]);
            var online = AgentServer.Rpc("player_admin_reset", new { platformId = pid, action = "full", confirmed = true });
            Assert.False((bool)online["ok"]);
            Assert.Contains("offline", (string)online["error"]);

            var catalog = AgentServer.Rpc("buff_catalog");
            Assert.NotNull(catalog);
            string buff = AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player("ItemsBuffGus");
                // Adds the first registered buff, so player_buffs has a known id to list and
                // remove.
                string name = BuffManager.Buffs.Keys.First();
                p.Buffs.AddBuff(name);
                return name;
            });
            var buffs = AgentServer.Rpc("player_buffs", new { platformId = pid });
            Assert.True((bool)buffs["found"]);
            Assert.Contains(buffs["buffs"], b => (string)b["id"] == buff);
            var removed = AgentServer.Rpc("player_buff_remove", new { platformId = pid, buffName = buff });
            Assert.True((bool)removed["ok"], (string)removed["error"]);
            // removedCount 1, together with HasBuff false below, shows that the buff was removed
            // from the live player.
            Assert.Equal(1, (int)removed["removedCount"]);
            Assert.False(AgentServer.OnMain(() => AgentServer.Host.Player("ItemsBuffGus").Buffs.HasBuff(buff)));
            var unknown = AgentServer.Rpc("player_buffs", new { platformId = "Steam_76561100000000000" });
            Assert.False((bool)unknown["found"]);
        }
    }
}
