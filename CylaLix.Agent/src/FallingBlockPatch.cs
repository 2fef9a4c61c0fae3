using System;
using HarmonyLib;

namespace CylaLix.Agent
{
    // Server-side suppression of large block collapses: when more blocks than
    // the configured threshold would fall at once, World.AddFallingBlocks is
    // skipped so no falling-block entities spawn. Smaller falls pass through.
    [HarmonyPatch(typeof(World), "AddFallingBlocks")]
    public static class FallingBlockPatch
    {
        private static long _lastLogMs;

        /// <summary>
        /// Harmony prefix: returning false skips World.AddFallingBlocks. The parameter name _list
        /// must match the original's parameter for Harmony to inject it.
        /// </summary>
        public static bool Prefix(System.Collections.Generic.IList<Vector3i> _list)
        {
            try
            {
                // Prisma's anti-collapse system owns falling-block prevention
                // while it is present; never stack a second filter on top.
                if (PrismaCompat.Enabled)
                    return true;

                int threshold = WorldProtectionConfig.PreventFallingBlocks;
                // A threshold of 0 or below turns the guard off entirely.
                if (threshold <= 0) return true;                 // disabled
                if (_list == null) return true;

                // Falls up to the threshold keep working as usual; only
                // larger cascades are suppressed.
                if (_list.Count <= threshold) return true;

                long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Logs at most once a second; a long collapse can call this many times, and every
                // call is still blocked.
                if (now - _lastLogMs > 1000)
                {
                    _lastLogMs = now;
                    Log.Out($"[CylaLix] WorldProtection: prevented a {_list.Count}-block collapse (threshold {threshold}).");
                }
                return false; // skip the original - no falling-block entities spawn
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] FallingBlockPatch.Prefix: " + ex.Message);
                // On error the original runs, so a fault here never stops blocks from falling.
                return true;
            }
        }
    }
}
