/*
 * Finds an instance method OpenTileEntityAllowed(int, tileEntity, string) returning bool through
 * reflection, or returns null.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class LegacyStorageAdmissionBinding
    {
        internal static MethodInfo Find(Type manager, Type tileEntity)
        {
            var expected = new[] { typeof(int), tileEntity, typeof(string) };
            var method = manager.GetMethod("OpenTileEntityAllowed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, expected, null);
            // The binder may accept a near match, so the parameter types are compared again
            // exactly. Static, abstract, generic or non-bool candidates are also rejected.
            if (method == null || method.IsStatic || method.IsAbstract ||
                method.ContainsGenericParameters || method.ReturnType != typeof(bool) ||
                !method.GetParameters().Select(p => p.ParameterType).SequenceEqual(expected))
                return null;
            return method;
        }
    }
}
