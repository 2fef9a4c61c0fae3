/*
 * Calls a public instance Add(XElement, bool) or Add(XElement, bool, bool) on the given properties
 * object, located by reflection and cached per runtime type.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

internal static class NativeDynamicProperties {
	/// <summary>
	/// Guarded by locking the dictionary itself.
	/// </summary>
	static readonly Dictionary<Type, MethodInfo> Methods = new();
	internal static void Add(object properties, XElement property, bool replace = true) {
		if (properties is null) throw new ArgumentNullException(nameof(properties));
		if (property is null) throw new ArgumentNullException(nameof(property));
		var type = properties.GetType();
		MethodInfo method;
		// The two-parameter overload wins; when neither exists MissingMethodException is thrown
		// and nothing is cached, so the next call searches again.
		lock (Methods) if (!Methods.TryGetValue(type, out method)) Methods.Add(type, method = Find(type,
			new[] { typeof(XElement), typeof(bool) })
			?? Find(type, new[] { typeof(XElement), typeof(bool), typeof(bool) })
			?? throw new MissingMethodException(type.FullName, "Add(XElement,bool[,bool])"));
		// The three-parameter form gets true in the middle slot and replace last.
		method.Invoke(properties, method.GetParameters().Length == 2
			? new object[] { property, replace } : new object[] { property, true, replace });
	}

	static MethodInfo Find(Type type, Type[] parameters) {
		// Only an exact-signature, non-static, void, non-generic Add is accepted.
		var method = type.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public, null, parameters, null);
		return method is not null && !method.IsStatic && method.ReturnType == typeof(void)
			&& !method.ContainsGenericParameters && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters)
			? method : null;
	}
}
