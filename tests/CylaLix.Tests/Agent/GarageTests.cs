/*
 * Exercises the garage RPCs end to end against the running agent server. JoinAt and SpawnVehicle
 * run on the game's main thread through AgentServer.OnMain to place a player and a vehicle it
 * owns. Each test then calls garage_policy, garage_snapshot or garage_action through
 * AgentServer.Rpc and checks result codes, slot contents and the world. Requests name slots from
 * 1, while the returned slots array counts from 0, so slot 2 is read at index 1.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class GarageTests
    {
        /// <summary>Joins the player at a spot of its own and returns its platform id and internal id.</summary>
        private static (string platformId, string internalId, int entityId) JoinAt(string name, float x, float z)
        {
            // OnMain runs the lambda on the main thread and hands its tuple back to the test
            // thread.
            return AgentServer.OnMain(() =>
            {
                // An already connected player is reused, so a second JoinAt with the same name (as
                // in the recall step) does not join twice.
                var ci = AgentServer.Host.Client(name) ?? AgentServer.Host.Join(name);
                AgentServer.Host.Move(name, x, 62f, z);
                // The entity id is what SpawnVehicle takes as the owner.
                return (ci.PlatformId.CombinedString, ci.InternalId.CombinedString, ci.entityId);
            });
        }

        /// <summary>A vehicle beside the player, belonging to <paramref name="ownerEntityId"/>, with cargo.</summary>
        private static int SpawnVehicle(string name, int ownerEntityId, int woodCount)
        {
            return AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player(name);
                // The vehicle is spawned 2 units along x from the player, close enough for the
                // snapshot's nearby list and for the recall search below.
                var v = (EntityVehicle)EntityFactory.CreateEntity(EntityClass.FromString("minibike"), p.position + new Vector3(2f, 0f, 0f));
                // The garage checks ownership against belongsPlayerId, so passing another id
                // produces a foreign vehicle.
                v.belongsPlayerId = ownerEntityId;
                v.EntityName = "minibike";
                // A woodCount of 0 leaves the bag empty.
                if (woodCount > 0) v.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceWood"), woodCount));
                GameManager.Instance.World.SpawnEntityInWorld(v);
                return v.entityId;
            });
        }

        [Fact]
        public void PolicyIsReadAndUpdated()
        {
            // With update false the call only reads, so before holds every field needed to restore
            // the policy.
            var before = AgentServer.Rpc("garage_policy", new { update = false });
            Assert.True((bool)before["ok"]);
            try
            {
                // tier4Slots is sent as 30, above the cap, so reading 12 back shows the value is
                // clamped rather than echoed.
                var set = AgentServer.Rpc("garage_policy", new { update = true, allowCargo = true, maxCargoStacks = 40, baseSlots = 2, tier1Slots = 4, tier2Slots = 6, tier3Slots = 8, tier4Slots = 30 });
                Assert.True((bool)set["ok"]);
                var read = AgentServer.Rpc("garage_policy", new { update = false });
                Assert.Equal(40, (int)read["maxCargoStacks"]);
                Assert.Equal(2, (int)read["baseSlots"]);
                Assert.Equal(8, (int)read["tier3Slots"]);
                Assert.Equal(12, (int)read["tier4Slots"]); // at most twelve slots
            }
            finally
            {
                // Each field is written back from before, so the changed policy does not leak into
                // the other garage tests.
                AgentServer.Rpc("garage_policy", new
                {
                    update = true, allowCargo = (bool)before["allowCargo"], maxCargoStacks = (int)before["maxCargoStacks"], baseSlots = (int)before["baseSlots"],
                    tier1Slots = (int)before["tier1Slots"], tier2Slots = (int)before["tier2Slots"], tier3Slots = (int)before["tier3Slots"], tier4Slots = (int)before["tier4Slots"]
                });
            }
        }

        [Fact]
        public void StoredVehicleLeavesWithItsCargoAndComesBackOnRecall()
        {
            var (pid, iid, eid) = JoinAt("GarageStoreAlice", 700f, 700f);
            int vehicle = SpawnVehicle("GarageStoreAlice", eid, 50);

            // capacity is the number of slots the player may use; the refusal test shows slot 3
            // locked at capacity 2.
            var snap = AgentServer.Rpc("garage_snapshot", new { platformId = pid, capacity = 3 });
            Assert.True((bool)snap["online"]);
            Assert.Contains(snap["nearby"], v => (int)v["entityId"] == vehicle);
            Assert.Equal(vehicle, (int)snap["current"]["entityId"]);

            // The name is blanked and health set to 40 before storing; the stored slot still
            // reports "minibike", and its durability reads 40.
            AgentServer.OnMain(() => { var v = (EntityVehicle)GameManager.Instance.World.GetEntity(vehicle); v.EntityName = ""; v.Health = 40; });
            var stored = AgentServer.Rpc("garage_action", new { platformId = pid, action = "store", slot = 2, vehicleEntityId = vehicle, capacity = 3 });
            Assert.Equal("stored", (string)stored["resultCode"]);
            Assert.Equal(("minibike", 40), ((string)stored["slots"][1]["name"], (int)stored["slots"][1]["durabilityPercent"]));
            Assert.True((bool)stored["ok"]);
            // Storing removes the vehicle from the world, so GetEntity returns null.
            Assert.Null(AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(vehicle)));
            Assert.Equal(50, (int)stored["slots"][1]["contents"][0]["count"]);

            // The owner offline: the vault is read by owner id only.
            AgentServer.OnMain(() => AgentServer.Host.Leave("GarageStoreAlice"));
            var offline = AgentServer.Rpc("garage_snapshot", new { platformId = pid, ownerId = iid, capacity = 3 });
            Assert.False((bool)offline["online"]);
            Assert.Equal("offline_snapshot_ready", (string)offline["resultCode"]);
            Assert.Equal("resourceWood", (string)offline["slots"][1]["contents"][0]["itemName"]);
            // The vault stays readable while the owner is offline, but recall needs the owner
            // online.
            var refused = AgentServer.Rpc("garage_action", new { platformId = pid, action = "recall", slot = 2, capacity = 3 });
            Assert.Equal("online_required", (string)refused["resultCode"]);

            // Rejoining at the same spot brings the recalled vehicle back near the player.
            JoinAt("GarageStoreAlice", 700f, 700f);
            var recalled = AgentServer.Rpc("garage_action", new { platformId = pid, action = "recall", slot = 2, capacity = 3 });
            Assert.Equal("recalled", (string)recalled["resultCode"]);
            // After recall the slot is emptied and comes back as a JSON null.
            Assert.Equal(JTokenType.Null, recalled["slots"][1].Type);
            var (wood, health) = AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player("GarageStoreAlice");
                // Single only holds while one vehicle is within 12 units, which this test's own
                // spot at 700,700 keeps true.
                var back = GameManager.Instance.World.Entities.list.OfType<EntityVehicle>().Single(v => Vector3.Distance(v.position, p.position) < 12f);
                // Summing over every non-empty wood slot makes the check independent of how the 50
                // wood is split across the bag.
                return (back.bag.GetSlots().Where(s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "resourceWood").Sum(s => s.count), back.Health);
            });
            Assert.Equal((50, 40), (wood, health));
            AgentServer.OnMain(() => AgentServer.Host.Leave("GarageStoreAlice"));
        }

        [Fact]
        public void ActionsAreRefusedBeyondTheTierForOthersVehiclesAndWithNothingNearby()
        {
            var (pid, _, eid) = JoinAt("GarageRefuseBob", 900f, 900f);

            // No vehicle was spawned and none is named, so the store is refused with ok false.
            var nothing = AgentServer.Rpc("garage_action", new { platformId = pid, action = "store", slot = 1, capacity = 2 });
            Assert.Equal("no_vehicle_nearby", (string)nothing["resultCode"]);
            Assert.False((bool)nothing["ok"]);

            // An owner id 100000 above the player's differs from it, so this vehicle is not the
            // player's.
            int foreign = SpawnVehicle("GarageRefuseBob", eid + 100000, 0);
            var notOwner = AgentServer.Rpc("garage_action", new { platformId = pid, action = "store", slot = 1, vehicleEntityId = foreign, capacity = 2 });
            Assert.Equal("not_owner", (string)notOwner["resultCode"]);
            // A refused store leaves the vehicle in the world.
            Assert.NotNull(AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(foreign)));

            // An owned vehicle now stands nearby, so the refusals below come from the slot and
            // action checks, not from no_vehicle_nearby.
            SpawnVehicle("GarageRefuseBob", eid, 0);
            var locked = AgentServer.Rpc("garage_action", new { platformId = pid, action = "store", slot = 3, capacity = 2 });
            Assert.Equal("slot_locked", (string)locked["resultCode"]);
            // Slot 13 lies beyond the twelve slots the policy allows, so it is invalid rather than
            // locked.
            var badSlot = AgentServer.Rpc("garage_action", new { platformId = pid, action = "recall", slot = 13, capacity = 2 });
            Assert.Equal("invalid_slot", (string)badSlot["resultCode"]);
            var badAction = AgentServer.Rpc("garage_action", new { platformId = pid, action = "sell", slot = 1, capacity = 2 });
            Assert.Equal("invalid_action", (string)badAction["resultCode"]);
            AgentServer.OnMain(() => AgentServer.Host.Leave("GarageRefuseBob"));
        }
    }
}
