/*
 * Runs after every damage call on a living entity. It marks a player victim, and a player damage
 * source, as in combat with SafetyMonitor. When the hit leaves a player dead, it forwards the
 * death once to AgentMod.OnPlayerDeathFromPatch. A lock-guarded set of already-reported entity ids
 * keeps repeated damage on a dead player from producing repeated notifications, and ClearDeath
 * removes an id so that player's next death is reported.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// <summary>Harmony postfix on <c>EntityAlive.DamageEntity</c> for killfeed accuracy.</summary>
    [HarmonyPatch(typeof(EntityAlive), "DamageEntity")]
    public static class DeathNotifyPatch
    {
        /// <summary>
        /// The set is bounded: once it holds more than 256 ids it is emptied, and after that any
        /// earlier id can be reported again.
        /// </summary>
        private static readonly HashSet<int> _reported = new HashSet<int>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Checks and records the id in one locked step, so two threads hitting the same dead
        /// player cannot both get true.
        /// </summary>
        private static bool ShouldNotify(int entityId)
        {
            lock (_lock)
            {
                if (_reported.Contains(entityId)) return false;
                _reported.Add(entityId);
                if (_reported.Count > 256) _reported.Clear();
                return true;
            }
        }

        public static void ClearDeath(int entityId)
        {
            lock (_lock)
            {
                _reported.Remove(entityId);
            }
        }

        /// <summary>
        /// Harmony binds __instance to the damaged entity and binds _damageSource by matching the
        /// original method's parameter name, so renaming that parameter breaks the binding.
        /// </summary>
        public static void Postfix(EntityAlive __instance, DamageSource _damageSource, int __result)
        {
            try
            {
                if (!(__instance is EntityPlayer victim)) return;
                SafetyMonitor.Combat(victim);
                // Attacker may be a player (PvP).
                try
                {
                    int atkId = _damageSource != null ? _damageSource.getEntityId() : -1;
                    if (atkId >= 0)
                    {
                        var world = GameManager.Instance?.World;
                        if (world?.GetEntity(atkId) is EntityPlayer atkPlayer)
                            SafetyMonitor.Combat(atkPlayer);
                    }
                }
                catch { /* sources are optional */ }

                bool isDead = false;
                // The recorded damage's Fatal flag is read first. If that flag is false or reading
                // it throws, IsAlive serves as the second check.
                try { isDead = victim.RecordedDamage.Fatal; } catch { }
                if (!isDead)
                {
                    try { isDead = !victim.IsAlive(); } catch { }
                }
                if (!isDead) return;

                if (!ShouldNotify(victim.entityId)) return;

                AgentMod.OnPlayerDeathFromPatch(victim, _damageSource);
            }
            catch
            {
                // Never crash game logic from a Harmony patch
            }
        }
    }
}
