using System;
using System.Collections;
using System.Reflection;
using CylaLix.Agent;

namespace AutoSorter
{
    /// <summary>
    /// Stacking, lock-password and ally checks of the sorter, read through members that differ
    /// between game builds. Anything that cannot be read answers the strict way (no stack, no
    /// match, not allies).
    /// </summary>
    internal static class AutoSorterNativeCompat
    {
        /// <summary>
        /// merged is how many of count items from source fit onto target: both must hold the same
        /// item type and quality, and the target is filled up to the item's stack size.
        /// </summary>
        internal static bool CanStackPartly(ItemStack target, ItemStack source, int count, out int merged)
        {
            merged = 0;
            if (target == null || source == null || count <= 0) return false;
            try
            {
                ItemValue targetItem = V3Compat.StackItem(target);
                ItemValue sourceItem = V3Compat.StackItem(source);
                if (targetItem == null || sourceItem == null || V3Compat.IsEmptyItem(targetItem) || V3Compat.IsEmptyItem(sourceItem)) return false;
                if (V3Compat.ItemType(targetItem) != V3Compat.ItemType(sourceItem)) return false;
                if (V3Compat.ItemQuality(targetItem) != V3Compat.ItemQuality(sourceItem)) return false;
                int max = StackSize(targetItem);
                int room = max - V3Compat.StackCount(target);
                if (room <= 0) return false;
                merged = Math.Min(room, count);
                return merged > 0;
            }
            catch { merged = 0; return false; }
        }

        private static int StackSize(ItemValue item)
        {
            ItemClass itemClass = item.ItemClass;
            if (itemClass == null) return 1;
            object stack = itemClass.Stacknumber;
            object value = stack == null ? null : V3Compat.GetMember(stack, "Value");
            return value is int size && size > 0 ? size : 1;
        }

        /// <summary>
        /// Both passwords must be readable and equal (ordinal). A lock whose password cannot be
        /// read never matches.
        /// </summary>
        internal static bool PasswordsMatch(ILockable source, ILockable target)
        {
            string a = ReadPassword(source);
            string b = ReadPassword(target);
            return a != null && b != null && a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
        }

        private static string ReadPassword(ILockable lockable)
        {
            if (lockable == null) return null;
            try
            {
                MethodInfo getter = lockable.GetType().GetMethod("GetPassword", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (getter != null) return getter.Invoke(lockable, null) as string;
                return (V3Compat.GetMember(lockable, "password") ?? V3Compat.GetMember(lockable, "Password")) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// True when each player lists the other as an ally. The ally list is read from the player
        /// data (Allies/ACL) or, failing that, from the persistent player list's EnumerateAllies.
        /// </summary>
        internal static bool AreMutualAllies(PersistentPlayerData first, PersistentPlayerData second)
        {
            if (first == null || second == null || first.PrimaryId == null || second.PrimaryId == null) return false;
            return Lists(first, second.PrimaryId) && Lists(second, first.PrimaryId);
        }

        private static bool Lists(PersistentPlayerData owner, PlatformUserIdentifierAbs other)
        {
            try
            {
                foreach (string name in new[] { "Allies", "allies", "ACL" })
                {
                    if (V3Compat.GetMember(owner, name) is IEnumerable direct && !(direct is string))
                        return Contains(direct, other);
                }
                object list = GameManager.Instance?.persistentPlayers;
                object allies = list == null ? null : (V3Compat.GetMember(list, "Allies") ?? V3Compat.GetMember(list, "allies"));
                if (allies == null) return false;
                foreach (MethodInfo method in allies.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (method.Name != "EnumerateAllies" || method.GetParameters().Length != 1) continue;
                    if (method.Invoke(allies, new object[] { owner.PrimaryId }) is IEnumerable values) return Contains(values, other);
                }
            }
            catch { }
            return false;
        }

        private static bool Contains(IEnumerable values, PlatformUserIdentifierAbs other)
        {
            foreach (object value in values)
            {
                if (value is PlatformUserIdentifierAbs id && id.Equals(other)) return true;
                if (value is PersistentPlayerData data && data.PrimaryId != null && data.PrimaryId.Equals(other)) return true;
            }
            return false;
        }
    }
}
