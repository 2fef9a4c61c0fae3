using System;
using System.Runtime.CompilerServices;

namespace CylaLix.Agent
{
    /// <summary>
    /// Ownership epochs for arena spawns. Each loaded World gets its own random epoch the first
    /// time a spawn captures it, so entity ids handed out in an earlier world or an earlier run of
    /// the server never match the current one.
    /// </summary>
    internal static class FightArenaEntityOwnership
    {
        private static readonly ConditionalWeakTable<World, string> Epochs = new ConditionalWeakTable<World, string>();

        /// <summary>Returns the epoch of this world, creating it on first use.</summary>
        internal static string Capture(World world)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            return Epochs.GetValue(world, _ => "arena-v1:" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// False for a blank epoch, for a world no spawn has captured, and for any other world's
        /// epoch.
        /// </summary>
        internal static bool IsCurrent(string epoch, World world)
        {
            if (world == null || string.IsNullOrWhiteSpace(epoch)) return false;
            return Epochs.TryGetValue(world, out string current) && string.Equals(current, epoch, StringComparison.Ordinal);
        }
    }
}
