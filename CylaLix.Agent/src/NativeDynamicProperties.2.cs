/*
 * Adds an XML property element to a properties object through its public Add method, found by
 * reflection, accepting either Add(XElement, bool) or Add(XElement, bool, bool). The method found
 * is cached per runtime type, so later calls skip the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CylaLix.Agent
{
    internal static class NativeDynamicProperties
    {
        /// <summary>
        /// Guarded by locking itself; the chosen method is invoked outside the lock.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> Methods = new Dictionary<Type, MethodInfo>();

        internal static void Add(object properties, XElement property, bool replace = true)
        {
            if (properties == null) throw new ArgumentNullException("properties");
            if (property == null) throw new ArgumentNullException("property");
            var type = properties.GetType();
            MethodInfo method;
            lock (Methods)
            {
                if (!Methods.TryGetValue(type, out method))
                {
                    // The two-parameter form is preferred; if neither exists, the exception is
                    // thrown and nothing is cached.
                    method = Find(type, new[] { typeof(XElement), typeof(bool) }) ?? Find(type, new[] { typeof(XElement), typeof(bool), typeof(bool) })
                        ?? throw new MissingMethodException(type.FullName, "Add(XElement,bool[,bool])");
                    Methods.Add(type, method);
                }
            }
            // The three-parameter form gets true in the middle and replace last.
            method.Invoke(properties, method.GetParameters().Length == 2 ? new object[] { property, replace } : new object[] { property, true, replace });
        }

        private static MethodInfo Find(Type type, Type[] parameters)
        {
            var method = type.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public, null, parameters, null);
            // Rejects static, generic or non-void matches, and requires the parameter types to be
            // exactly the requested ones.
            return method != null && !method.IsStatic && method.ReturnType == typeof(void) && !method.ContainsGenericParameters &&
                method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters) ? method : null;
        }
    }
}
