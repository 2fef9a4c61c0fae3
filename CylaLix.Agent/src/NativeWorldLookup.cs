/*
 * Uses reflection to call world-side methods found by name and signature, not through compiled
 * references. CanRead and CachedChunk share FindChunk's matching rule. CachedChunk keeps the
 * resolved method for each world type, so the search runs once per type. Location picks the
 * shortest matching GetLocation overload and fills its optional parameters with their declared
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class NativeWorldLookup
    {
        internal static bool CanRead(Type type)
        {
            return FindChunk(type) != null;
        }

        private static MethodInfo FindChunk(Type type)
        {
            MethodInfo m = type.GetMethod("GetChunkSync", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(int), typeof(int) }, null);
            // The return type is compared by simple name only, so any type named IChunk or Chunk,
            // in any namespace, qualifies.
            return m != null && (m.ReturnType.Name == "IChunk" || m.ReturnType.Name == "Chunk") ? m : null;
        }

        // GetChunkSync(int, int) resolved once per world type.
        private static readonly Dictionary<Type, MethodInfo> ChunkMethods = new Dictionary<Type, MethodInfo>();

        internal static object CachedChunk(object world, int x, int z)
        {
            if (world == null) return null;
            MethodInfo m;
            lock (ChunkMethods)
            {
                if (!ChunkMethods.TryGetValue(world.GetType(), out m))
                {
                    // A failed lookup throws before Add, so nothing is cached; each later call for
                    // that type repeats the search and throws again.
                    m = FindChunk(world.GetType())
                        ?? throw new MissingMethodException(world.GetType().FullName, "GetChunkSync(int,int)");
                    ChunkMethods.Add(world.GetType(), m);
                }
            }
            // Invoke runs outside the lock, so only the cache lookup is serialized.
            return m.Invoke(world, new object[] { x, z });
        }

        internal static object Location(object search, string name)
        {
            if (search == null) throw new ArgumentNullException("search");
            MethodInfo[] candidates = search.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m =>
                    m.Name == "GetLocation" &&
                    !m.ContainsGenericParameters &&
                    m.ReturnType.Name == "AbstractedLocation" &&
                    m.GetParameters() is ParameterInfo[] p &&
                    p.Length != 0 &&
                    p[0].ParameterType == typeof(string) &&
                    p.Skip(1).All(a => a.IsOptional && !a.ParameterType.IsByRef))
                .OrderBy(m => m.GetParameters().Length)
                .ToArray();
            // Candidates are sorted by parameter count, and two shortest candidates of equal
            // length count as ambiguous. With GetLocation(string) beside GetLocation(string, bool
            // = false), the one-parameter overload wins.
            if (candidates.Length == 0 || candidates.Length > 1 && candidates[0].GetParameters().Length == candidates[1].GetParameters().Length)
            {
                throw new MissingMethodException(search.GetType().FullName, "GetLocation(string, optional native defaults)");
            }
            MethodInfo method = candidates[0];
            object[] arguments = method.GetParameters().Select(p => p.DefaultValue).ToArray();
            arguments[0] = name;
            return method.Invoke(search, arguments) ?? throw new InvalidOperationException("Native world location unavailable.");
        }
    }
}
