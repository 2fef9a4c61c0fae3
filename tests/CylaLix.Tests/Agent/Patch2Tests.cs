/*
 * Pushes claim or protection settings to the agent through AgentServer.Rpc, then drives world
 * actions on the main thread through AgentServer.OnMain and reads back block names, lock results,
 * dropped entities, log lines or agent events. Events are checked by reading
 * AgentServer.EventCount before an action and waiting for a matching event past that index, so
 * events from earlier steps do not count. Each test that changes agent settings resets them in a
 * finally block: SyncClaims with no claims, or an empty sync_world_protection. Each test uses its
 * own coordinate range, from the 7000s to the 7900s, so blocks placed by different tests stay
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's world patches (claim protection, placement guard, containers), driven through the stand-in methods they patch.</summary>
    public class Patch2Tests
    {
        /// <summary>
        /// Builds one entry in the shape sync_claims takes. wBound and eBound bound x, and sBound
        /// and nBound bound z: with bounds 7000 to 7010 a block at x 7020 is outside. protectLoot
        /// defaults to false.
        /// </summary>
        private static JObject Claim(string id, string type, int w, int e, int s, int n, bool loot = false) => new JObject
        {
            ["claimId"] = id, ["type"] = type, ["wBound"] = w, ["eBound"] = e, ["sBound"] = s, ["nBound"] = n, ["protectLoot"] = loot,
        };

        /// <summary>
        /// The whole claim list is sent on each call. With no arguments an empty array is sent,
        /// which the finally blocks use to clear every claim.
        /// </summary>
        private static void SyncClaims(params JObject[] claims) => AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray(claims) });

        /// <summary>A stone block just above the ground at x,z.</summary>
        private static Vector3i Stone(int x, int z) => AgentServer.OnMain(() =>
        {
            // Runs on the main thread and returns the position, so later damage calls and BlockAt
            // checks hit the same cell. Whatever block was there is overwritten.
            var world = GameManager.Instance.World;
            var pos = new Vector3i(x, world.GetHeight(x, z) + 1, z);
            world.SetBlock(pos, Block.GetBlockValue("stone"));
            return pos;
        });

        /// <summary>
        /// A cell whose value has no Block, or whose block has no name, reads as "air", so a
        /// destroyed block compares equal to "air".
        /// </summary>
        private static string BlockAt(Vector3i pos) => AgentServer.OnMain(() => GameManager.Instance.World.GetBlock(pos).Block?.GetBlockName() ?? "air");

        [Fact]
        public void ProtectedClaimStopsBlockDamageExplosionsFallingBlocksAndLocks()
        {
            // Bob's entity id becomes the source of every block hit, explosion and chest lock in
            // this test.
            AgentServer.OnMain(() => AgentServer.Host.Join("CwpBob"));
            int bob = AgentServer.OnMain(() => AgentServer.Host.Player("CwpBob").entityId);
            try
            {
                // The claim spans x and z from 7000 to 7010 with loot protection. inside at
                // 7005,7005 falls within it and outside at x 7020 does not.
                SyncClaims(Claim("cwp-1", "protected", 7000, 7010, 7000, 7010, loot: true));
                var inside = Stone(7005, 7005);
                var outside = Stone(7020, 7005);
                // Applies 100000 damage from bob and returns what DamageBlock reports. The asserts
                // read 0 as refused and any positive value as applied.
                int Damage(Vector3i pos) => AgentServer.OnMain(() =>
                {
                    var world = GameManager.Instance.World;
                    var bv = world.GetBlock(pos);
                    return bv.Block.DamageBlock(world, 0, pos, bv, 100000, bob);
                });
                // A player hit inside the claim deals nothing; outside the block breaks.
                Assert.Equal(0, Damage(inside));
                // The refused hit leaves the block in place, not only a zero result.
                Assert.Equal("stone", BlockAt(inside));
                Assert.True(Damage(outside) > 0);
                Assert.Equal("air", BlockAt(outside));

                // A staff member within the claim's access level may edit it.
                var pid = AgentServer.OnMain(() => AgentServer.Host.Client("CwpBob").PlatformId);
                // Adds bob's platform id to the admin users with permission level 0. The finally
                // removes him even if the assert fails, so the rest of the test runs with bob as
                // an ordinary player.
                AgentServer.OnMain(() => GameManager.Instance.adminTools.Users.AddUser(pid, 0));
                // A new stone at 7006 is used so that inside stays intact for the explosion and
                // falling-block steps.
                try { Assert.True(Damage(Stone(7006, 7005)) > 0); }
                finally { AgentServer.OnMain(() => GameManager.Instance.adminTools.Users.RemoveUser(pid)); }

                // An explosion spares the claimed block but not one outside.
                outside = Stone(7020, 7005);
                // Each explosion is centred on one block, with radius 0.5 and damage 100000, and
                // credited to bob. outside is placed again just before, because the earlier hit
                // left air in that cell.
                AgentServer.OnMain(() =>
                {
                    var world = GameManager.Instance.World;
                    new Explosion(world, new Vector3(inside.x, inside.y, inside.z), 0.5f, 100000).AttackBlocks(bob, null);
                    new Explosion(world, new Vector3(outside.x, outside.y, outside.z), 0.5f, 100000).AttackBlocks(bob, null);
                });
                Assert.Equal("stone", BlockAt(inside));
                Assert.Equal("air", BlockAt(outside));

                // Falling blocks: only those outside the claim fall.
                outside = Stone(7020, 7005);
                // Both cells go into a single AddFallingBlocks call, so one call shows the claim
                // filter: inside stays stone and outside turns to air.
                AgentServer.OnMain(() => GameManager.Instance.World.AddFallingBlocks(new List<Vector3i> { inside, outside }));
                Assert.Equal("stone", BlockAt(inside));
                Assert.Equal("air", BlockAt(outside));

                // Storage in a loot-protected claim cannot be opened; outside it can.
                bool Open(int x) => AgentServer.OnMain(() =>
                {
                    var world = GameManager.Instance.World;
                    var pos = new Vector3i(x, world.GetHeight(x, 7008) + 1, 7008);
                    var bv = Block.GetBlockValue("chest");
                    world.SetBlock(pos, bv);
                    // Builds a storage tile entity for the chest and registers it at the cell.
                    // TryLockServer by bob then stands for opening it.
                    var te = TileEntityComposite.CreateStorage(pos, bv, null);
                    world.AddTileEntity(pos, te);
                    bool ok = te.TryLockServer(bob, null);
                    // A successful lock is released at once, so the chest is not left held by bob.
                    if (ok) te.UnlockServer(bob);
                    return ok;
                });
                // The chest at x 7008, z 7008 lies inside the loot-protected claim. The one at x
                // 7030 lies outside it.
                Assert.False(Open(7008));
                Assert.True(Open(7030));
            }
            finally { SyncClaims(); }
            // With the claim gone, the block can be damaged again.
            var freed = Stone(7004, 7004);
            // After the claim list is emptied, a 1-point hit on a new stone inside the old bounds
            // reports positive damage.
            Assert.True(AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                var bv = world.GetBlock(freed);
                return bv.Block.DamageBlock(world, 0, freed, bv, 1, bob);
            }) > 0);
        }

        /// <summary>The player's client sends a block placement (NetPackageSetBlock through GameManager.ChangeBlocks).</summary>
        private static void Place(string name, Vector3i pos, string block) => AgentServer.OnMain(() =>
        {
            // Sender and changedByEntityId both point at the named client, so the placement is
            // processed as that client's own package.
            var ci = AgentServer.Host.Client(name);
            var change = new BlockChangeInfo(pos, Block.GetBlockValue(block)) { changedByEntityId = ci.entityId };
            var pkg = new NetPackageSetBlock().Setup(new List<BlockChangeInfo> { change }, ci.InternalId);
            pkg.Sender = ci;
            pkg.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
        });

        /// <summary>
        /// Empties the cell just above the ground and returns it, so Place targets a free cell and
        /// BlockAt reads "air" unless a placement lands.
        /// </summary>
        private static Vector3i Air(int x, int z) => AgentServer.OnMain(() =>
        {
            var world = GameManager.Instance.World;
            var pos = new Vector3i(x, world.GetHeight(x, z) + 1, z);
            world.SetBlock(pos, BlockValue.Air);
            return pos;
        });

        [Fact]
        public void PlacementGuardRefusesBlocksInAntiblockClaimsAndClaimBlocksInLcbfreeClaims()
        {
            int placer = AgentServer.OnMain(() => AgentServer.Host.Join("PoiPlacer").entityId);
            try
            {
                // The three claims cover separate ranges: antiblock (7200s) refuses stone, lcbfree
                // (7300s) refuses the keystone but takes stone, and protected (7400s) refuses
                // stone. x 7500 lies in no claim.
                SyncClaims(Claim("pg-anti", "antiblock", 7200, 7210, 7200, 7210), Claim("pg-lcb", "lcbfree", 7300, 7310, 7300, 7310),
                    Claim("pg-prot", "protected", 7400, 7410, 7400, 7410));
                var anti = Air(7205, 7205);
                Place("PoiPlacer", anti, "stone");
                Assert.Equal("air", BlockAt(anti));
                // The refused block is handed back as its item, dropped for the placer.
                Assert.Contains(AgentServer.OnMain(() => GameManager.Instance.World.Entities.list.OfType<EntityItem>().ToList()),
                    e => e.belongsPlayerId == placer && e.itemStack.itemValue.ItemClass?.Name == "stone");

                // In the lcbfree claim only the claim block is refused: keystoneBlock leaves air,
                // then stone placed in the same cell stays.
                var lcbfree = Air(7305, 7305);
                Place("PoiPlacer", lcbfree, "keystoneBlock");
                Assert.Equal("air", BlockAt(lcbfree));
                Place("PoiPlacer", lcbfree, "stone");
                Assert.Equal("stone", BlockAt(lcbfree));

                var prot = Air(7405, 7405);
                Place("PoiPlacer", prot, "stone");
                Assert.Equal("air", BlockAt(prot));

                // With no claim the same placement lands, so the refusals above come from the
                // claims.
                var free = Air(7500, 7500);
                Place("PoiPlacer", free, "stone");
                Assert.Equal("stone", BlockAt(free));
            }
            finally { SyncClaims(); }
        }

        [Fact]
        public void ClientUpdateOfALockedCrateIsAuditedAsContainerDelta()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("AuditCarl"));
            // The readable platform id is what the agent puts in each event's platformId, so
            // events are filtered by it.
            string pid = AgentServer.OnMain(() => AgentServer.Host.Client("AuditCarl").PlatformId.ReadablePlatformUserIdentifier);
            // The server-side crate at 7600 starts with 30 wood in slot 0.
            var pos = AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                var at = new Vector3i(7600, world.GetHeight(7600, 7600) + 1, 7600);
                var bv = Block.GetBlockValue("chest");
                world.SetBlock(at, bv);
                var te = TileEntityComposite.CreateStorage(at, bv, null);
                world.AddTileEntity(at, te);
                te.GetFeature<TEFeatureStorage>().UpdateSlot(0, new ItemStack(ItemClass.GetItem("resourceWood"), 30));
                return at;
            });
            // The client's crate after taking 10 wood and adding 2 cans, as the client sends it.
            bool Send(bool locked) => AgentServer.OnMain(() =>
            {
                var ci = AgentServer.Host.Client("AuditCarl");
                var te = (TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos);
                // With locked set, the client first takes the server lock. If that fails, Send
                // returns false and sends nothing.
                if (locked && !te.TryLockServer(ci.entityId, null)) return false;
                // A separate storage holds the client's view: 20 wood in slot 0 and 2 cans in slot
                // 1. Against the server's 30 wood and no cans this gives -10 wood and +2 cans.
                var copy = TileEntityComposite.CreateStorage(pos, te.blockValue, null);
                var storage = copy.GetFeature<TEFeatureStorage>();
                storage.UpdateSlot(0, new ItemStack(ItemClass.GetItem("resourceWood"), 20));
                storage.UpdateSlot(1, new ItemStack(ItemClass.GetItem("foodCan"), 2));
                using var ms = new System.IO.MemoryStream();
                var bw = new PooledBinaryWriter();
                bw.SetBaseStream(ms);
                // Written in ToServer mode, as a client would write it. The flush puts every byte
                // in the stream before ToArray reads it.
                copy.write(bw, StreamModeWrite.ToServer);
                bw.Flush();
                // The package targets the server's tile entity but carries the copy's bytes, so
                // processing it applies the client's contents to the real crate.
                var pkg = new NetPackageTileEntity().Setup(te, ms.ToArray());
                pkg.Sender = ci;
                pkg.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
                // The lock is released after processing, so the crate is free for the unlocked
                // send and later steps.
                if (locked) te.UnlockServer(ci.entityId);
                return true;
            });
            // Events at or before this index are ignored by WaitEvent.
            int n = AgentServer.EventCount;
            Assert.True(Send(locked: true));
            var ev = AgentServer.WaitEvent("container_delta", n, p => (string)p["platformId"] == pid);
            Assert.Equal(pos.x, (int)ev.Payload["x"]);
            Assert.Equal("chest", (string)ev.Payload["container"]);
            Assert.Contains(ev.Payload["items"], i => (string)i["itemName"] == "resourceWood" && (int)i["change"] == -10);
            Assert.Contains(ev.Payload["items"], i => (string)i["itemName"] == "foodCan" && (int)i["change"] == 2);

            // Without the exclusive lock the update is not taken as the player's evidence.
            AgentServer.OnMain(() => ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).GetFeature<TEFeatureStorage>()
                .UpdateSlot(0, new ItemStack(ItemClass.GetItem("resourceWood"), 30)));
            // Slot 0 was just reset to 30 wood, so the unlocked send carries the same -10 and +2
            // change; only the missing lock differs.
            n = AgentServer.EventCount;
            Assert.True(Send(locked: false));
            // There is no event to wait for, so a fixed 1.5 s pause gives the agent time to post
            // one before the list is checked.
            System.Threading.Thread.Sleep(1500);
            Assert.DoesNotContain(CylaLix.PanelStandIn.Program.Events.Skip(n).ToList(), e => e.Name == "container_delta" && (string)e.Payload["platformId"] == pid);

            // A newly placed crate is audited from its first deposit: opening it marks it touched.
            var fresh = AgentServer.OnMain(() =>
            {
                // A second crate at x 7610 is placed and opened through the host, not built
                // directly. The assert runs inside the main-thread callback.
                var at = new Vector3i(7610, GameManager.Instance.World.GetHeight(7610, 7600) + 1, 7600);
                Assert.True(AgentServer.Host.Place("AuditCarl", at, "chest") && AgentServer.Host.Open("AuditCarl", at));
                return at;
            });
            n = AgentServer.EventCount;
            // Stores 3 cans in slot 0. The wait below expects a +3 foodCan change at this crate's
            // x.
            AgentServer.OnMain(() => AgentServer.Host.Store("AuditCarl", fresh, 0, "foodCan", 3));
            AgentServer.WaitEvent("container_delta", n, p => (int)p["x"] == fresh.x && p["items"].Any(i => (string)i["itemName"] == "foodCan" && (int)i["change"] == 3));
            // Closing releases the crate after the wait.
            AgentServer.OnMain(() => AgentServer.Host.Close("AuditCarl", fresh));
        }

        [Fact]
        public void DroppedAndCollectedItemsAreReportedAsItemProvenance()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("ProvDora"));
            string pid = AgentServer.OnMain(() => AgentServer.Host.Client("ProvDora").PlatformId.ReadablePlatformUserIdentifier);
            int n = AgentServer.EventCount;
            int itemId = AgentServer.OnMain(() =>
            {
                var ci = AgentServer.Host.Client("ProvDora");
                var world = GameManager.Instance.World;
                // Drops 3 cans just above the ground at 7700 with zero velocity, owned by the
                // client's entity. 77 is the client-side entity id that is used to find the
                // spawned item.
                var pkg = new NetPackageItemDrop().Setup(new ItemStack(ItemClass.GetItem("foodCan"), 3), new Vector3(7700, world.GetHeight(7700, 7700) + 1, 7700), Vector3.zero, ci.entityId, 60f, 77);
                pkg.Sender = ci;
                pkg.ProcessPackage(world, GameManager.Instance);
                // Single throws unless exactly one item matches owner and client id 77. Its server
                // entity id feeds the collect package.
                return world.Entities.list.OfType<EntityItem>().Single(e => e.belongsPlayerId == ci.entityId && e.clientEntityId == 77).entityId;
            });
            AgentServer.WaitEvent("item_provenance", n, p => (string)p["platformId"] == pid && (string)p["action"] == "world_drop"
                && p["items"].Any(i => (string)i["itemName"] == "foodCan" && (int)i["count"] == 3));

            n = AgentServer.EventCount;
            AgentServer.OnMain(() =>
            {
                var ci = AgentServer.Host.Client("ProvDora");
                // The collect package names the dropped item and the collecting player, sent as if
                // from her client.
                var pkg = new NetPackageEntityCollect().Setup(itemId, ci.entityId);
                pkg.Sender = ci;
                pkg.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            });
            AgentServer.WaitEvent("item_provenance", n, p => (string)p["platformId"] == pid && (string)p["action"] == "world_pickup");
        }

        [Fact]
        public void SleeperControlStopsAllSpawnsOrOnlyTheRefillOfAClearedVolume()
        {
            // The count of sleepers one UpdateSpawn call adds to a fresh volume and to one the game cleared and reset.
            (int fresh, int cleared) Spawns() => AgentServer.OnMain(() =>
            {
                var world = GameManager.Instance.World;
                // Two 5 by 3 by 5 volumes: a is fresh and b is marked as cleared by the game.
                var a = new SleeperVolume { BoxMin = new Vector3i(7900, 60, 7900), BoxMax = new Vector3i(7904, 62, 7904) };
                var b = new SleeperVolume { BoxMin = new Vector3i(7910, 60, 7910), BoxMax = new Vector3i(7914, 62, 7914), wasCleared = true };
                a.UpdateSpawn(world);
                b.wasCleared = true;
                b.UpdateSpawn(world);
                // Removes the spawned sleepers from the world so repeated calls and later tests
                // start without them.
                foreach (var id in a.spawnedIds.Concat(b.spawnedIds)) world.RemoveEntity(id, EnumRemoveEntityReason.Killed);
                return (a.spawnedIds.Count, b.spawnedIds.Count);
            });
            try
            {
                // With disableSleepers set, neither volume spawns anything.
                AgentServer.Rpc("sync_world_protection", new JObject { ["disableSleepers"] = true });
                Assert.Equal((0, 0), Spawns());
                // This sync sends only disableSleeperRespawn. The fresh volume spawning 1 shows
                // that disableSleepers is off again, so each sync replaces the previous settings.
                AgentServer.Rpc("sync_world_protection", new JObject { ["disableSleeperRespawn"] = true });
                Assert.Equal((1, 0), Spawns());
            }
            finally { AgentServer.Rpc("sync_world_protection", new JObject()); }
        }

        [Fact]
        public void QuestLoadErrorsAreDroppedOnlyInsideQuestReadAndTelnetPollLinesAreDropped()
        {
            var lines = new List<string>();
            // Every logged message is collected. The lock guards the list between the callback and
            // the reads below.
            Log.LogCallback grab = (msg, trace, type) => { lock (lines) lines.Add(msg); };
            Log.LogCallbacks += grab;
            try
            {
                AgentServer.OnMain(() =>
                {
                    // A quest with an unknown id and a "kill" objective is written and read back,
                    // so Quest.Read meets a load error for "qnoise_unknown" that should be
                    // dropped.
                    var quest = new Quest("qnoise_unknown") { Objectives = { "kill" } };
                    using var ms = new System.IO.MemoryStream();
                    using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true)) quest.Write(bw);
                    ms.Position = 0;
                    using (var br = new System.IO.BinaryReader(ms)) new Quest().Read(br);
                    // The same kind of error text logged outside Quest.Read must still come
                    // through.
                    Log.Error("Loading player quests: Quest with ID qnoise_outside: Failed loading objectives");
                    // A Telnet "lp" command line is dropped. The control line after it shows that
                    // ordinary Out lines pass.
                    Log.Out("Executing command 'lp' by Telnet from 127.0.0.1:5000");
                    Log.Out("qnoise control line");
                });
            }
            finally { Log.LogCallbacks -= grab; }
            // Checked after the callback is removed.
            lock (lines)
            {
                Assert.DoesNotContain(lines, l => l.Contains("qnoise_unknown"));
                Assert.Contains(lines, l => l.Contains("qnoise_outside"));
                Assert.DoesNotContain(lines, l => l.Contains("Executing command 'lp' by Telnet"));
                Assert.Contains(lines, l => l.Contains("qnoise control line"));
            }
        }

        [Fact]
        public void MalformedTwoGuidCVarIsNotSetButOrdinaryCVarsAre()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("CvarCora"));
            // Two default-format GUIDs joined give a 72-character name.
            string bad = Guid.NewGuid().ToString() + Guid.NewGuid().ToString();
            var (badSet, goodSet) = AgentServer.OnMain(() =>
            {
                var buffs = AgentServer.Host.Player("CvarCora").Buffs;
                buffs.SetCustomVar(bad, 3f);
                buffs.SetCustomVar("cvarCoraOk", 4f);
                // HasCustomVar checks that the malformed name was not stored. The ordinary cvar
                // must read back its value of 4.
                return (buffs.HasCustomVar(bad), buffs.GetCustomVar("cvarCoraOk"));
            });
            Assert.False(badSet);
            Assert.Equal(4f, goodSet);
        }
    }
}
