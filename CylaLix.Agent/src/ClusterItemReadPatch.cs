using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// <summary>
    /// Hooks the item reads that PlayerDataFile.Read makes (ItemValue.Read). While a cluster
    /// profile read runs on this thread (ClusterItemReadContext.Current is set), every item type
    /// read is mapped through the context's translation plan; at any other time the hook does
    /// nothing.
    /// </summary>
    internal static class ClusterItemReadPatch
    {
        private const string HarmonyId = "cylalix.cluster-item-read";
        private static readonly object Gate = new object();
        private static bool _installed;

        /// <summary>
        /// Installs the hook once. Throws when the game has no ItemValue read method to hook, since
        /// a translated read without it would silently keep the source ids.
        /// </summary>
        internal static void EnsureInstalled()
        {
            lock (Gate)
            {
                if (_installed) return;
                var harmony = new Harmony(HarmonyId);
                var postfix = new HarmonyMethod(typeof(ClusterItemReadPatch).GetMethod(nameof(ReadPostfix), BindingFlags.Static | BindingFlags.NonPublic));
                int patched = 0;
                foreach (MethodInfo method in typeof(ItemValue).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "Read" || method.IsAbstract) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0 || !typeof(BinaryReader).IsAssignableFrom(parameters[0].ParameterType)) continue;
                    harmony.Patch(method, postfix: postfix);
                    patched++;
                }
                if (patched == 0) throw new MissingMethodException("ItemValue has no Read method to translate cluster item ids.");
                _installed = true;
                Log.Out("[CylaLix] Cluster item read hook installed (" + patched + " method(s))");
            }
        }

        private static void ReadPostfix(ItemValue __instance)
        {
            ClusterItemReadContext context = ClusterItemReadContext.Current;
            if (context == null || __instance == null) return;
            int source = V3Compat.ItemType(__instance);
            int translated = context.Translate(source);
            if (translated != source && !V3Compat.SetItemType(__instance, translated))
                throw new InvalidDataException("Item type could not be rewritten for cluster translation.");
        }
    }
}
