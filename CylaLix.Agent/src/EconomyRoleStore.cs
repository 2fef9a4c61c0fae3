/*
 * Holds a lock-guarded, in-memory table of economy roles and of which role each player is
 * assigned, and answers per-player permission and cooldown questions. Sync replaces the roles and
 * assignments wholesale. GetRoleFor resolves a player through the assigned slug to the role. The
 * Check methods use that role's capability flag and then a stored ready-at time. The Mark methods
 * set that time from the role's cooldown. A check records nothing; a cooldown starts only when the
 * matching Mark method is called.
 */
using System;
using System.Collections.Generic;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class EconomyRoleStore
    {
        private static readonly object _lock = new object();

        private static Dictionary<string, EconomyRoleDto> _roles = new Dictionary<string, EconomyRoleDto>();
        /// <summary>
        /// Each code is the role's position in the last synced array plus one, so 0 can mean "no
        /// role"; the third role gets code 3.
        /// </summary>
        private static Dictionary<string, int> _roleCodes = new Dictionary<string, int>();
        private static Dictionary<string, string> _assignments = new Dictionary<string, string>(); // platformId -> roleSlug

        // Cooldown tracking: platformId -> time the action becomes available again
        private static Dictionary<string, DateTime> _healCooldowns = new Dictionary<string, DateTime>();
        /// <summary>
        /// Sync never clears these, so a player's cooldowns persist across role resyncs and
        /// reassignments.
        /// </summary>
        private static Dictionary<string, DateTime> _repairCooldowns = new Dictionary<string, DateTime>();

        public static void Sync(EconomyRoleDto[] roles, EconomyRoleAssignment[] assignments)
        {
            lock (_lock)
            {
                _roles.Clear();
                _roleCodes.Clear();
                // With duplicate slugs the later entry wins in both maps, and its code is the
                // later position, leaving an unused code.
                for (int i = 0; i < roles.Length; i++)
                {
                    var role = roles[i];
                    _roles[role.Slug] = role;
                    _roleCodes[role.Slug] = i + 1; // 1-indexed
                }

                _assignments.Clear();
                foreach (var a in assignments)
                    _assignments[a.PlatformId] = a.RoleSlug;

                Log.Out($"[CylaLix] EconomyRoles synced: {roles.Length} roles, {assignments.Length} assignments");
            }
        }

        public static EconomyRoleDto GetRoleFor(string platformId)
        {
            lock (_lock)
            {
                // An assignment whose slug is missing from the synced roles is treated like no
                // assignment.
                if (_assignments.TryGetValue(platformId, out var slug) && _roles.TryGetValue(slug, out var role))
                    return role;
            }
            return null;
        }

        public static int GetRoleCodeFor(string platformId)
        {
            lock (_lock)
            {
                if (_assignments.TryGetValue(platformId, out var slug) && _roleCodes.TryGetValue(slug, out var code))
                    return code;
            }
            return 0;
        }

        public static (bool allowed, int cooldownRemaining) CheckHeal(string platformId)
        {
            // The role is looked up under its own lock acquisition, separate from the cooldown
            // read below.
            var role = GetRoleFor(platformId);
            if (role == null) return (false, 0);
            if (!role.CanHealSelf) return (false, 0);

            lock (_lock)
            {
                if (_healCooldowns.TryGetValue(platformId, out var readyAt))
                {
                    // The cast truncates, so 0.9 seconds left gives 0 and is allowed, while 5.7
                    // seconds reports 5.
                    var remaining = (int)(readyAt - DateTime.UtcNow).TotalSeconds;
                    if (remaining > 0)
                        return (false, remaining);
                }
            }

            return (true, 0);
        }

        public static (bool allowed, int cooldownRemaining) CheckRepair(string platformId)
        {
            var role = GetRoleFor(platformId);
            if (role == null) return (false, 0);
            if (!role.CanRepairHeld) return (false, 0);

            lock (_lock)
            {
                if (_repairCooldowns.TryGetValue(platformId, out var readyAt))
                {
                    var remaining = (int)(readyAt - DateTime.UtcNow).TotalSeconds;
                    if (remaining > 0)
                        return (false, remaining);
                }
            }

            return (true, 0);
        }

        public static void MarkHealUsed(string platformId)
        {
            var role = GetRoleFor(platformId);
            if (role == null) return;

            lock (_lock)
            {
                // Overwrites any earlier ready-at; a 30-second cooldown makes heal available 30
                // seconds from now.
                _healCooldowns[platformId] = DateTime.UtcNow.AddSeconds((double)role.HealCooldownSec);
            }
        }

        public static void MarkRepairUsed(string platformId)
        {
            var role = GetRoleFor(platformId);
            if (role == null) return;

            lock (_lock)
            {
                _repairCooldowns[platformId] = DateTime.UtcNow.AddSeconds((double)role.RepairCooldownSec);
            }
        }
    }
}
