using System;
using HarmonyLib;
using System.Reflection.Emit;

namespace CylaLix.Agent
{
    /// <summary>
    /// Anti sleeper-farm gate on SleeperVolume.UpdateSpawn.
    /// This does NOT patch native WorldGenerationEngine.SpawnSleepers or disable game volumes.
    /// </summary>
    [HarmonyPatch(typeof(SleeperVolume), "UpdateSpawn")]
    public static class SleeperPatch
    {
        /// <summary>
        /// Harmony prepare hook (called before patching): skip the patch when
        /// SleeperVolume.UpdateSpawn is missing on this build, and warn when wasCleared is missing.
        /// </summary>
        public static bool Prepare()
        {
            try
            {
                var updateSpawn = AccessTools.Method(typeof(SleeperVolume), "UpdateSpawn");
                if (updateSpawn == null)
                {
                    Log.Warning("[CylaLix] SleeperPatch DISABLED: SleeperVolume.UpdateSpawn not found on this 7DTD build — DisableSleepers / anti-farm sleeper control is INACTIVE until the patch is re-targeted.");
                    return false;
                }
                if (AccessTools.Field(typeof(SleeperVolume), "wasCleared") == null)
                    Log.Warning("[CylaLix] SleeperPatch: SleeperVolume.wasCleared not found — DisableSleeperRespawn (anti-farm) will no-op; full disable still works.");
                return true;
            }
            catch (Exception ex)
            {
                // When the check itself fails, the method still patches and relies on the Prefix
                // catch to let spawns through.
                Log.Warning("[CylaLix] SleeperPatch.Prepare check failed (patching anyway): " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Harmony prefix (runs before the game logic):
        /// • DisableSleepers ON  → block the whole spawn → no sleeper volume is ever populated
        ///   (with DisableSleepersBloodmoonOnly also ON, only during a blood moon).
        /// • DisableSleepers OFF + DisableSleeperRespawn ON (anti-farm) → only block RE-spawning
        ///   once this volume has been cleared, so existing sleepers still exist but clearing a room no
        ///   longer respawns them.
        /// </summary>
        public static bool Prefix(SleeperVolume __instance)
        {
            try
            {
                // Prisma owns sleeper generation on its own schedule; gating it here would fight
                // Prisma's own handling of the same method.
                if (PrismaCompat.Enabled) return true;

                bool disable = WorldProtectionConfig.DisableSleepers;
                bool respawn = WorldProtectionConfig.DisableSleeperRespawn;
                if (!disable && !respawn) return true;

                if (disable)
                {
                    // Blood-moon-only mode blocks spawns only while a blood moon is active;
                    // otherwise every spawn is blocked.
                    if (!WorldProtectionConfig.DisableSleepersBloodmoonOnly) return false;
                    // In blood-moon-only mode, spawns are allowed outside a blood moon and blocked
                    // during one.
                    return !IsBloodMoonActive();
                }
                else if (respawn && __instance != null && __instance.wasCleared)
                {
                    return false; // already cleared at least once — don't let it re-fill (anti-farm)
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] SleeperPatch.Prefix: " + ex.Message);
                return true; // never block the game on an internal error
            }
        }

        /// <summary>Whether a blood moon is CURRENTLY in progress.</summary>
        private static bool IsBloodMoonActive()
        {
            try
            {
                // With blood moons disabled this reports false, so blood-moon-only mode never
                // blocks spawns.
                if (SandboxHelper.BloodMoonsDisabled) return false;
                var world = GameManager.Instance?.World;
                if (world == null) return false;
                ulong worldTime = world.worldTime;
                // Any engine exception counts as no blood moon, which lets sleepers spawn.
                int days = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                var hours = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                return GameUtils.IsBloodMoonTime(worldTime, hours, days);
            }
            catch { return false; }
        }
    }
}
