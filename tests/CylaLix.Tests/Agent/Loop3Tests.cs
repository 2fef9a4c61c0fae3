/*
 * Drives the agent's timed loops on the shared host and waits for their effects. Each test sets up
 * a player or entity on the main thread through AgentServer.OnMain, then switches a loop on or
 * reconfigures it by RPC. It then polls the event stream or world state until the expected outcome
 * appears or a timeout fails the test. Event waits start from an AgentServer.EventCount read just
 * before the action, so events left by earlier tests are not matched. The finally blocks send an
 * empty config to put each loop back for later tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's background loops on their own timers: location history, safety monitor, fall rescue and the reapers.</summary>
    public class Loop3Tests
    {
        /// <summary>
        /// Any batch that holds this player with a pid, the fixed z and an x on the walk's 10-block
        /// grid from 5300 up passes. A batch from any step of the walk will do.
        /// </summary>
        [Fact]
        public void LocationTrackerSamplesAMovingPlayerAndFlushesABatch()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("L3Track"));
            try
            {
                // Read before the RPC so the wait ignores batches raised before this test switched
                // tracking on.
                int n = AgentServer.EventCount;
                AgentServer.Rpc("sync_loctrack", new JObject { ["enabled"] = true, ["recordingIntervalSeconds"] = 5 });
                // The player walks 10 m every 10 s. The first pass samples every online player, and a batch
                // of the whole shared server can pass the outbound per-event size limit and be dropped;
                // the once-a-minute flush after it holds only the players who moved.
                var until = DateTime.UtcNow.AddSeconds(150);
                // Each step moves the player and waits up to 10 s for a batch. A timeout before
                // the 150 s deadline is swallowed and the loop takes the next step. A timeout
                // after it escapes the filter and fails the test.
                for (int step = 0; ; step++)
                {
                    // Step 0 puts the player at x 5300 and step 3 at 5330, so every pass finds the
                    // player moved since the last one.
                    int x = 5300 + 10 * step;
                    AgentServer.OnMain(() => AgentServer.Host.Move("L3Track", x, 62, 5340));
                    try
                    {
                        AgentServer.WaitEvent("location_batch", n, p => p["samples"].Any(s =>
                            (string)s["name"] == "L3Track" && (int)s["x"] % 10 == 0 && (int)s["x"] >= 5300 && (int)s["z"] == 5340
                            && !string.IsNullOrEmpty((string)s["pid"])), seconds: 10);
                        // One matching batch ends the test; returning still runs the finally that
                        // resets tracking.
                        return;
                    }
                    catch (TimeoutException) when (DateTime.UtcNow < until) { }
                }
            }
            finally { AgentServer.Rpc("sync_loctrack", new JObject()); }
        }

        [Fact]
        public void SafetyMonitorReportsAPersistentlyHighPing()
        {
            // The 900 ms ping stays fixed for the whole test, so every sample is three times the
            // 300 ms threshold.
            AgentServer.OnMain(() => AgentServer.Host.Join("L3Laggy").ping = 900);
            // At one sample every 5 s, a 3-sample window fills in about 15 s, well inside the 40 s
            // wait below.
            var rule = new JObject { ["mode"] = "observe", ["sampleSeconds"] = 5, ["windowSamples"] = 3, ["strikeSamples"] = 1 };
            try
            {
                int n = AgentServer.EventCount;
                AgentServer.Rpc("sync_safety_policy", new JObject { ["highPing"] = rule, ["highPingThresholdMs"] = 300, ["highPingRecoveryMs"] = 200 });
                var e = AgentServer.WaitEvent("safety_incident", n, p => (string)p["name"] == "L3Laggy" && (string)p["kind"] == "high_ping", seconds: 40);
                Assert.Equal("observed", (string)e.Payload["action"]);
                // Three samples of 900 ms average to exactly 900, which is why the average can be
                // compared as an integer.
                Assert.Equal(900, (int)e.Payload["averagePingMs"]);
                Assert.Equal(3, (int)e.Payload["sampleCount"]);
                // Observe mode neither whispers nor kicks.
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Client("L3Laggy")));
            }
            finally
            {
                AgentServer.Rpc("sync_safety_policy", new JObject());
                // The client's ping is reset as well as the policy, so it no longer looks laggy to
                // later tests on the shared host.
                AgentServer.OnMain(() => { AgentServer.Host.Client("L3Laggy").ping = 0; });
            }
        }

        [Fact]
        public void PlayerBelowTheWorldIsLiftedBackWithGodMode()
        {
            // No RPC is sent, so the test relies on fall rescue running without any sync call on
            // the shared host.
            AgentServer.OnMain(() => AgentServer.Host.Join("L3Faller"));
            // A y of -40 puts the player below the terrain.
            AgentServer.OnMain(() => AgentServer.Host.Move("L3Faller", 5420, -40, 5430));
            // The wait lets the rescue loop act on its own timer. The lifted spot is then checked
            // as the same x and z at y 150.
            AgentServer.WaitFor(() => AgentServer.OnMain(() => AgentServer.Host.Player("L3Faller").position.y) > 100, TimeSpan.FromSeconds(10), "L3Faller lifted");
            AgentServer.OnMain(() =>
            {
                var p = AgentServer.Host.Player("L3Faller");
                Assert.Equal(new Vector3(5420, 150, 5430), p.position);
                Assert.True(p.IsGodMode.Value);
                Assert.Contains(AgentServer.Host.Received("L3Faller").OfType<NetPackageChat>(), c => c.msg.Contains("fell through the world"));
            });
            // The granted god mode is taken back after its 10-second window.
            AgentServer.WaitFor(() => AgentServer.OnMain(() => !AgentServer.Host.Player("L3Faller").IsGodMode.Value), TimeSpan.FromSeconds(15), "god mode restored");
        }

        [Fact]
        public void GhostReaperKicksAPeerGoneClientOnlyWhileEnabled()
        {
            // The entity id is kept so the final check can see that the player entity is gone from
            // the world, not only the client.
            int eid = AgentServer.OnMain(() => AgentServer.Host.Join("L3Ghost").entityId);
            try
            {
                AgentServer.Rpc("sync_ghost_reaper", new JObject { ["enabled"] = false });
                // A ping of -1 is what marks this client as having lost its peer.
                AgentServer.OnMain(() => { AgentServer.Host.Client("L3Ghost").ping = -1; });
                // Eight seconds give a disabled reaper time to act if it ignored the flag; the
                // client must still be connected afterwards.
                System.Threading.Thread.Sleep(8000);
                Assert.NotNull(AgentServer.OnMain(() => AgentServer.Host.Client("L3Ghost")));

                // An empty config turns the reaper on, as the wait that follows proves.
                AgentServer.Rpc("sync_ghost_reaper", new JObject());
                AgentServer.WaitFor(() => AgentServer.OnMain(() => AgentServer.Host.Client("L3Ghost") == null && GameManager.Instance.World.GetEntity(eid) == null),
                    TimeSpan.FromSeconds(15), "L3Ghost reaped");
            }
            finally { AgentServer.Rpc("sync_ghost_reaper", new JObject()); }
        }

        [Fact]
        public void VehicleSyncReaperRemovesAVehicleAfterRepeatedSyncErrors()
        {
            // The vehicle is spawned on the main thread. Its id and runtime type name are returned
            // to build the exact log line the reaper matches.
            var (id, type) = AgentServer.OnMain(() =>
            {
                var v = (EntityVehicle)EntityFactory.CreateEntity(EntityClass.FromString("minibike"), new Vector3(5500, 70, 5500));
                v.EntityName = "vehicleMinibike";
                GameManager.Instance.World.SpawnEntityInWorld(v);
                return (v.entityId, v.GetType().Name);
            });
            // The line the game logs when a client cannot sync the entity.
            string line = "Error syncing data for entity [type=" + type + ", name=vehicleMinibike, id=" + id + "]";
            // Polls on the main thread whether the world still holds the vehicle.
            bool Alive() => AgentServer.OnMain(() => GameManager.Instance.World.GetEntity(id) != null);
            try
            {
                // Switched off, the errors are not counted.
                AgentServer.Rpc("sync_vehicle_reaper", new JObject { ["enabled"] = false });
                // These three errors come while the reaper is off. Had they counted, the first
                // error after enabling would already remove the vehicle. Instead two more leave it
                // alive and only the third removes it, so three errors counted while enabled are
                // needed.
                AgentServer.OnMain(() => { for (int i = 0; i < 3; i++) Log.Error(line); });
                Assert.True(Alive());

                AgentServer.Rpc("sync_vehicle_reaper", new JObject());
                AgentServer.OnMain(() => { Log.Error(line); Log.Error(line); });
                Assert.True(Alive());
                AgentServer.OnMain(() => Log.Error(line));
                // Removal is polled for up to 10 s rather than checked at once.
                AgentServer.WaitFor(() => !Alive(), TimeSpan.FromSeconds(10), "vehicle removed");
            }
            finally { AgentServer.Rpc("sync_vehicle_reaper", new JObject()); }
        }
    }
}
