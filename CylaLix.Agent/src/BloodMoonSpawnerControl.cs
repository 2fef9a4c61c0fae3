using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// Control-thread/main-side spawner helpers. The Harmony patch lives in its
    /// own class so a class-load failure cannot break /healthz or this helper.
    public static class BloodMoonSpawnerControl
    {
        /// Despawn every non-player enemy on the map (bloodmoon horde start).
        /// Main thread only. Non-player-enemy only → zero KP impact.
        public static int DespawnHostiles()
        {
            World w = GameManager.Instance?.World;
            if (w == null) return 0;
            List<int> ids = new List<int>();
            try
            {
                // IDs are collected first and removed afterwards so the entity list is not changed
                // while it is walked.
                List<Entity> list = w.Entities.list;
                for (int i = 0; i < list.Count; i++)
                {
                    EntityAlive ea = list[i] as EntityAlive;
                    // Only living non-player entities whose class is marked enemy are removed.
                    if (ea == null || ea is EntityPlayer) continue;
                    EntityClass ec;
                    // An unknown class index skips just that entity instead of aborting the scan.
                    try { ec = EntityClass.list[ea.entityClass]; } catch { continue; }
                    if (ec == null || !ec.bIsEnemyEntity) continue;
                    ids.Add(ea.entityId);
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] BloodMoonSpawnerControl.DespawnHostiles scan: " + ex.Message); return 0; }
            int n = 0;
            foreach (int id in ids)
            {
                // One failed removal is logged and the rest continue; the return value counts only
                // successes.
                try { w.RemoveEntity(id, EnumRemoveEntityReason.Unloaded); n++; }
                catch (Exception ex) { Log.Warning($"[CylaLix] BloodMoonSpawnerControl despawn {id}: {ex.Message}"); }
            }
            if (n > 0) Log.Out($"[CylaLix] BloodMoon: despawned {n} hostile(s) at horde start.");
            return n;
        }
    }

    // === Harmony HOOK: AIDirectorBloodMoonParty.InitParty ======================
    // Fires once per night at horde start (vanilla). Postscale enemyActiveMax,
    // capped at the vanilla party clamp (30) plus AddMaxAlive. Separate class =>
    // a patch/resolve failure cannot break /healthz, /version, bridge, or despawn helper.
    [HarmonyPatch(typeof(AIDirectorBloodMoonParty), "InitParty")]
    public static class BloodMoonSpawnerPatch
    {
        private const int VanillaPartyEnemyMax = 30;
        public static void Postfix(AIDirectorBloodMoonParty __instance)
        {
            // Skipped under Prisma so the horde size is not set twice.
            if (PrismaCompat.Enabled) return; // Prisma owns AIDirectorBloodMoonComponent_InitParty separately — skip
            BloodMoonSpawnerConfig.Settings c = BloodMoonSpawnerConfig.Read();
            if (!c.Override) return;
            try
            {
                AIDirectorGameStagePartySpawner ps = __instance?.partySpawner;
                List<AIDirectorGameStagePartyMember> members = ps?.partyMembers;
                if (members == null) return;
                int onlineMembers = members.Count;
                if (onlineMembers <= 0) return;
                int total = c.EnemyCountPerPlayer;
                if (total <= 0) return;
                // Scaling uses the larger of party size and connected clients, so absent players
                // can still raise the horde.
                int scaleCount = c.ScaleToOnlinePlayers ? Math.Max(onlineMembers, SafeOnline()) : onlineMembers;
                int target = total * scaleCount;
                // Hard size filter: vanilla party clamp only; optional bonus tunable (AddMaxAlive)
                int maxAlive = VanillaPartyEnemyMax + c.AddMaxAlive;
                // Example: 2 per player, 5 players, bonus 0 gives min(30, 10) = 10; at least 1,
                // never above 30 plus AddMaxAlive.
                __instance.enemyActiveMax = Math.Min(maxAlive, Math.Max(1, target));
            }
            catch (Exception ex) { Log.Warning("[CylaLix] BloodMoonSpawnerPatch.Postfix: " + ex.Message); }
        }
        private static int SafeOnline()
        { try { return SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.Count ?? 0; } catch { return 0; } }
    }
}
