using System;
using System.Collections;
using System.Reflection;

namespace CylaLix.Agent
{
    /// <summary>
    /// Whether a player has a storage container open or locked. The game's LockManager is asked
    /// first; the legacy GameManager.lockedTileEntities map is the fallback. A container whose
    /// state cannot be read counts as busy, so nothing moves items out of a box in use.
    /// </summary>
    internal static class NativeStorageLock
    {
        internal static bool IsBusy(object container)
        {
            if (container == null) return true;
            if (TryLockManager(container, out bool locked)) return locked;
            if (TryLegacyField(container, out locked)) return locked;
            if (TryUserAccessing(container, out locked) && locked) return true;
            return true;
        }

        private static bool TryLockManager(object container, out bool locked)
        {
            locked = false;
            try
            {
                Type type = GameManager.Instance?.GetType().Assembly.GetType("LockManager");
                if (type == null) return false;
                object manager = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null, null)
                    ?? type.GetField("_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                if (manager == null) return false;
                foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!string.Equals(candidate.Name, "IsLockedServer", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    // The two-parameter overload that takes this container, with a zero value of
                    // whatever the second parameter's type is.
                    if (parameters.Length != 2 || !parameters[0].ParameterType.IsInstanceOfType(container)) continue;
                    if (!TryZero(parameters[1].ParameterType, out object zero)) continue;
                    if (candidate.Invoke(manager, new[] { container, zero }) is bool result) { locked = result; return true; }
                }
            }
            catch { }
            return false;
        }

        private static bool TryLegacyField(object container, out bool locked)
        {
            locked = false;
            try
            {
                GameManager manager = GameManager.Instance;
                FieldInfo field = manager?.GetType().GetField("lockedTileEntities", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (!(field?.GetValue(manager) is IDictionary map)) return false;
                // The map is keyed by tile entity; a storage feature is matched through its parent
                // tile entity as well.
                object parent = V3Compat.GetMember(container, "Parent") ?? V3Compat.GetMember(container, "parent");
                locked = map.Contains(container) || (parent != null && map.Contains(parent));
                return true;
            }
            catch { return false; }
        }

        private static bool TryUserAccessing(object container, out bool open)
        {
            open = false;
            try
            {
                MethodInfo method = container.GetType().GetMethod("IsUserAccessing", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (!(method?.Invoke(container, null) is bool value)) return false;
                open = value;
                return true;
            }
            catch { return false; }
        }

        private static bool TryZero(Type type, out object value)
        {
            if (type == typeof(ushort)) { value = (ushort)0; return true; }
            if (type == typeof(short)) { value = (short)0; return true; }
            if (type == typeof(uint)) { value = 0U; return true; }
            if (type == typeof(int)) { value = 0; return true; }
            if (type == typeof(byte)) { value = (byte)0; return true; }
            if (type.IsEnum) { value = Enum.ToObject(type, 0); return true; }
            value = null;
            return false;
        }
    }
}
