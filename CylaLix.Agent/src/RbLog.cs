/*
 * Writes an error by calling a Log.Error overload through reflection, so the message passes
 * through any prefix attached to that overload. It falls back to Log.Warning when no overload is
 * found or the call throws.
 */
using System;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class RbLog
    {
        private static System.Reflection.MethodInfo ResolveErrorMethod()
        {
            try
            {
                System.Reflection.MethodInfo target = null;
                // The overload is chosen by the same rules as the guard installer: the first
                // parameter is a string, there are no ref or out parameters, and the fewest
                // parameters wins. This search also includes non-public methods.
                foreach (System.Reflection.MethodInfo m in typeof(global::Log).GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != "Error")
                        continue;
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string))
                        continue;
                    bool hasRef = false;
                    foreach (System.Reflection.ParameterInfo p in ps)
                    {
                        if (p.ParameterType.IsByRef)
                        {
                            hasRef = true;
                            break;
                        }
                    }

                    if (hasRef)
                        continue;

                    if (target == null || ps.Length < target.GetParameters().Length)
                        target = m;
                }

                return target;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The method is resolved once, on first use of the class. If it is null, every call goes
        /// straight to the warning fallback.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ErrorMethod = ResolveErrorMethod();

        public static void Error(string message)
        {
            System.Reflection.MethodInfo m = ErrorMethod;
            if (m != null)
            {
                try
                {
                    System.Reflection.ParameterInfo[] ps = m.GetParameters();
                    // The argument array matches the chosen overload: the message goes first,
                    // object[] slots get an empty array and other slots get null. For
                    // Error(string, object[]) that gives { message, [] }.
                    object[] args = new object[ps.Length];
                    args[0] = message;
                    for (int i = 1; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType == typeof(object[]))
                            args[i] = System.Array.Empty<object>();
                        else
                            args[i] = null;
                    }

                    m.Invoke(null, args);
                    return;
                }
                catch
                {
                }
            }

            // This line is reached when no method was found or the call threw. Exceptions from the
            // warning itself are swallowed, so Error never throws to its caller.
            try { global::Log.Warning(message); } catch { }
        }
    }
}
