/*
 * Checks that the animalCount of the world_stats RPC rises by exactly two after a drone, a chicken
 * and a wolf are spawned, so the tame and the hostile animal count and the drone does not.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>Slips seen by use whose jobs no other test drives with the case that shows them.</summary>
    public class SlipsTests
    {
        [Fact]
        public void WorldStatsCountTameAndHostileAnimalsButNoDrone()
        {
            int before = (int)AgentServer.Rpc("world_stats")["animalCount"];
            // The spawns run on the main thread, and their entity ids are kept so the finally
            // block can remove all three even when the count assertion fails.
            var spawned = AgentServer.OnMain(() => new[] { "drone", "chicken", "wolf" }.Select(cls =>
            {
                var e = EntityFactory.CreateEntity(EntityClass.FromString(cls), new Vector3(-900.5f, 61f, 900.5f));
                GameManager.Instance.World.SpawnEntityInWorld(e);
                return e.entityId;
            }).ToArray());
            try { Assert.Equal(before + 2, (int)AgentServer.Rpc("world_stats")["animalCount"]); }
            finally { AgentServer.OnMain(() => { foreach (int id in spawned) GameManager.Instance.World.RemoveEntity(id, EnumRemoveEntityReason.Killed); }); }
        }
    }
}
