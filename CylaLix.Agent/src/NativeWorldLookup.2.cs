/*
 * Reads native world objects through reflection, so the agent can fetch chunks and named locations
 * without compiling against those types. Chunk reads resolve a public GetChunkSync(int, int) once
 * per runtime type and reuse it from a locked cache, while CanRead repeats the resolution without
 * caching. Location picks the shortest GetLocation overload that takes a string plus only optional
 * parameters, and fills those parameters from their declared defaults.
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
            var method = type.GetMethod("GetChunkSync", BindingFlags.Instance | BindingFlags.Public, null,
                new[] {typeof(int), typeof(int)}, null);
            // The return type is matched by simple name only, so a type named IChunk or Chunk in
            // any namespace qualifies.
            return method != null && (method.ReturnType.Name == "IChunk" || method.ReturnType.Name == "Chunk") ? method : null;
        }

        private static readonly Dictionary<Type, MethodInfo> ChunkMethods =
            new Dictionary<Type, MethodInfo>();

        internal static object CachedChunk(object world, int x, int z)
        {
            if (world == null) return null;
            MethodInfo method;
            lock (ChunkMethods)
            {
                if (!ChunkMethods.TryGetValue(world.GetType(), out method))
                {
                    // A type that lacks the method throws here and is never added, so every later
                    // call for that type repeats the lookup and throws again.
                    method = FindChunk(world.GetType()) ??
                        throw new MissingMethodException(world.GetType().FullName, "GetChunkSync(int,int)");
                    ChunkMethods.Add(world.GetType(), method);
                }
            }
            // The invoke runs outside the lock, which guards only the dictionary.
            return method.Invoke(world, new object[] {x, z});
        }

        internal static object Location(object search, string name)
        {
            if (search == null) throw new ArgumentNullException(nameof(search));
            var overloads = search.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == "GetLocation" && !m.ContainsGenericParameters &&
                    m.ReturnType.Name == "AbstractedLocation")
                .Where(m =>
                {
                    var p = m.GetParameters();
                    return p.Length != 0 && p[0].ParameterType == typeof(string) &&
                        p.Skip(1).All(a => a.IsOptional && !a.ParameterType.IsByRef);
                })
                .OrderBy(m => m.GetParameters().Length)
                .ToArray();
            // Candidates are sorted by parameter count, so two shortest ones with equal counts are
            // ambiguous. For example, GetLocation(string, bool) and GetLocation(string, int)
            // throw, but adding GetLocation(string) makes it the single pick.
            if (overloads.Length == 0 || (overloads.Length > 1 &&
                overloads[0].GetParameters().Length == overloads[1].GetParameters().Length))
                throw new MissingMethodException(search.GetType().FullName, "GetLocation(string, optional native defaults)");
            var method = overloads[0];
            // Every parameter after the first is optional, so its DefaultValue is passed; the
            // first slot is then overwritten with the name.
            var args = method.GetParameters().Select(p => p.DefaultValue).ToArray();
            args[0] = name;
            return method.Invoke(search, args) ??
                throw new InvalidOperationException("Native world location unavailable.");
        }
    }
}
