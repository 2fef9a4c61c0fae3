/*
 * Checks that agent boot has Harmony-patched each listed game method, then tests PvP protection by
 * pushing settings with sync_player_protection or sync_claims and driving hits through Hit on the
 * main thread. Each hit returns the damage the call reports and the health lost. (0, 0) means
 * blocked and (5, 5) means the full hit passed. Safety events are matched by waiting past
 * AgentServer.EventCount read before the hit. Each test that changes settings resets them in a
 * finally block with an empty sync.
 */
using System;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>The agent's Harmony patches, driven through the stand-in methods they patch.</summary>
    public class PatchTests
    {
        /// <summary>
        /// The readable platform id is the form the agent matches leases and event payloads
        /// against.
        /// </summary>
        private static string Pid(string name) => AgentServer.OnMain(() => AgentServer.Host.Client(name).PlatformId.ReadablePlatformUserIdentifier);

        /// <summary>The attacker hits the victim through EntityAlive.DamageEntity; returns (dealt, health lost).</summary>
        private static (int dealt, int lost) Hit(string attacker, string victim) => AgentServer.OnMain(() =>
        {
            var a = AgentServer.Host.Player(attacker);
            var v = AgentServer.Host.Player(victim);
            // The victim is healed to full first, so lost measures only this hit and earlier hits
            // do not add up.
            v.Health = v.MaxHealth;
            int before = v.Health;
            // A 5-point external hit credited to the hitting player's entity id.
            int dealt = v.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.None, a.entityId), 5, false);
            return (dealt, before - v.Health);
        });

        [Fact]
        public void BootInstallsEveryPatchClass()
        {
            Assert.NotNull(AgentServer.Host);
            foreach (var (type, name) in new[]
            {
                (typeof(GameManager), "ChatMessageServer"), (typeof(EntityAlive), "DamageEntity"), (typeof(EntityAlive), "ProcessDamageResponse"),
                (typeof(World), "AddFallingBlocks"), (typeof(SleeperVolume), "UpdateSpawn"), (typeof(PlayerDataFile), "ToPlayer"),
                (typeof(PlayerDataFile), "Read"), (typeof(EntityBuffs), "SetCustomVar"), (typeof(GameManager), "ChangeBlocks"),
            })
            {
                // Any overload with the given name counts. A method counts as patched when it has
                // at least one prefix, postfix or finalizer.
                bool patched = AccessTools.GetDeclaredMethods(type).Where(m => m.Name == name)
                    .Any(m => Harmony.GetPatchInfo(m) is Patches p && p.Prefixes.Count + p.Postfixes.Count + p.Finalizers.Count > 0);
                Assert.True(patched, type.Name + "." + name + " is not patched");
            }
        }

        [Fact]
        public void NewPlayerProtectionBlocksOrObservesPvpAgainstLeaseHolders()
        {
            AgentServer.OnMain(() => { AgentServer.Host.Join("PvpAtk"); AgentServer.Host.Join("PvpNew"); });
            string victim = Pid("PvpNew");
            // The lease expires an hour from now in Unix milliseconds, so it is active for the
            // whole test.
            long until = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            // Builds the settings with the given mode and a single lease held by PvpNew.
            JObject Sync(string mode) => new JObject
            {
                ["newPlayerMode"] = mode,
                ["leases"] = new JArray(new JObject { ["platformId"] = victim, ["expiresUnixMs"] = until }),
            };
            try
            {
                AgentServer.Rpc("sync_player_protection", Sync("enforce"));
                int n = AgentServer.EventCount;
                // In enforce mode the hit on the lease holder is fully blocked, logged as a
                // blocked safety incident, and PvpAtk receives a chat message about new-player
                // protection.
                Assert.Equal((0, 0), Hit("PvpAtk", "PvpNew"));
                AgentServer.WaitEvent("safety_incident", n, p => (string)p["name"] == "PvpAtk" && (string)p["kind"] == "new_player_protection" && (string)p["action"] == "blocked");
                Assert.Contains(AgentServer.OnMain(() => AgentServer.Host.Received("PvpAtk")).OfType<NetPackageChat>(), c => c.msg.Contains("new-player protection"));

                AgentServer.Rpc("sync_player_protection", Sync("observe"));
                n = AgentServer.EventCount;
                // In observe mode the hit passes in full but is still reported, with action
                // "observed".
                Assert.Equal((5, 5), Hit("PvpAtk", "PvpNew"));
                AgentServer.WaitEvent("safety_incident", n, p => (string)p["name"] == "PvpAtk" && (string)p["action"] == "observed");

                // A protected player who attacks loses the lease.
                AgentServer.Rpc("sync_player_protection", Sync("enforce"));
                // PvpNew hits first and deals full damage, since the hitting player holds no
                // lease. The full return hit shows that PvpNew's lease is gone even under enforce.
                Assert.Equal((5, 5), Hit("PvpNew", "PvpAtk"));
                Assert.Equal((5, 5), Hit("PvpAtk", "PvpNew"));
            }
            finally { AgentServer.Rpc("sync_player_protection", new JObject()); }
        }

        [Fact]
        public void PveSanctuaryClaimBlocksPvpInsideButNotOutside()
        {
            AgentServer.OnMain(() =>
            {
                AgentServer.Host.Join("SancAtk"); AgentServer.Host.Join("SancVic");
                // Both players stand one above the ground at z 5000. The first is at x 5000, west
                // of the claim's wBound of 5002, and the victim is at x 5005, inside it.
                int y = GameManager.Instance.World.GetHeight(5000, 5000) + 1;
                AgentServer.Host.Move("SancAtk", 5000, y, 5000);
                AgentServer.Host.Move("SancVic", 5005, y, 5000);
            });
            var claim = new JObject { ["claimId"] = "sanc-1", ["type"] = "problock", ["wBound"] = 5002, ["eBound"] = 5010, ["sBound"] = 4990, ["nBound"] = 5010 };
            try
            {
                AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray(claim) });
                int n = AgentServer.EventCount;
                Assert.Equal((0, 0), Hit("SancAtk", "SancVic"));
                AgentServer.WaitEvent("safety_incident", n, p => (string)p["name"] == "SancAtk" && (string)p["kind"] == "pve_sanctuary");
                // Moving the victim to x 4990 puts him west of wBound, so neither player is in the
                // claim and the hit passes.
                AgentServer.OnMain(() => AgentServer.Host.Move("SancVic", 4990, GameManager.Instance.World.GetHeight(4990, 5000) + 1, 5000));
                Assert.Equal((5, 5), Hit("SancAtk", "SancVic"));
            }
            finally { AgentServer.Rpc("sync_claims", new JObject { ["claims"] = new JArray() }); }
        }

        [Fact]
        public void PlayerDeathIsReportedAsEntityKilled()
        {
            AgentServer.OnMain(() => AgentServer.Host.Join("DeathDan"));
            int n = AgentServer.EventCount;
            Assert.True(AgentServer.OnMain(() => AgentServer.Host.Die("DeathDan")));
            // Matches the name anywhere in the payload text, without depending on which field
            // holds it.
            AgentServer.WaitEvent("entity_killed", n, p => p.ToString().Contains("DeathDan"));
        }
    }
}
