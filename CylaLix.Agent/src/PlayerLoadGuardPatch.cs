/*
 * Harmony patches that make PrefabInstance.RefreshSwitchesInContainingPoi do nothing while
 * PlayerDataFile.Read runs on the same thread. The read patch sets a thread-static flag in its
 * prefix and puts back the earlier value in its finalizer, and the refresh patch's prefix checks
 * that flag. Two enums are declared alongside.
 */
using System.Linq;

namespace CylaLix.Agent
{
    public static class PlayerLoadGuardPatch
    {
        /// <summary>
        /// The flag is per thread, so a read on one thread never suppresses refreshes on another.
        /// </summary>
        [System.ThreadStatic]
        internal static bool InPlayerLoad;

        [HarmonyLib.HarmonyPatch]
        public static class PlayerDataFileReadGuard
        {
            /// <summary>
            /// This accepts Read overloads with two or three parameters and matches the third by
            /// type name. Any match count other than one throws, so patching fails instead of
            /// hooking the wrong method.
            /// </summary>
            public static System.Reflection.MethodBase TargetMethod()
            {
                var methods = typeof(PlayerDataFile).GetMethods(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                    .Where(method => method.Name == "Read" && method.ReturnType == typeof(void))
                    .Where(method =>
                    {
                        var parameters = method.GetParameters();
                        return (parameters.Length == 2 || parameters.Length == 3) &&
                               parameters[0].ParameterType == typeof(PooledBinaryReader) &&
                               parameters[1].ParameterType == typeof(uint) &&
                               (parameters.Length == 2 || parameters[2].ParameterType.Name == "StreamModeRead");
                    })
                    .ToArray();
                if (methods.Length != 1)
                    throw new System.MissingMethodException(typeof(PlayerDataFile).FullName,
                        "Read(PooledBinaryReader,uint[,StreamModeRead]): found " + methods.Length);
                return methods[0];
            }

            public static void Prefix(out bool __state)
            {
                // Saving the prior value lets a nested read put it back instead of clearing the
                // flag early.
                __state = InPlayerLoad;
                InPlayerLoad = true;
            }

            /// <summary>
            /// This runs even when Read throws, so the flag is never left set.
            /// </summary>
            public static void Finalizer(bool __state)
            {
                InPlayerLoad = __state;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PrefabInstance), "RefreshSwitchesInContainingPoi", new System.Type[] { typeof(Quest) })]
        public static class RefreshSwitchesGuard
        {
            // Returning false skips the original refresh.
            public static bool Prefix() => !InPlayerLoad;
        }
    }

    public enum ItemDeliveryOutcome
    {
        Uncertain,
        Rejected,
        Accepted,
        Failed,
    }

    internal enum ProtectedPlacementKind
    {
        None,
        LandClaim,
        Bedroll,
        Bazaar,
    }
}
