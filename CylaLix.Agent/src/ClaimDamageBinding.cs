using System;
using System.Reflection;

namespace CylaLix.Agent
{
    /// <summary>Locates the damaging-entity parameter of a block damage method.</summary>
    internal static class ClaimDamageBinding
    {
        /// <summary>Returns the index of the single int parameter named entityIdThatDamaged, matched
        /// against the base definition, or -1 when the signature does not qualify.</summary>
        public static int ActorParameter(MethodInfo method)
        {
            // Rechecks the name and return type so the method qualifies even when called alone.
            if (method.ReturnType != typeof(int) || (method.Name != "DamageBlock" && method.Name != "OnBlockDamaged"))
            { return -1; }
            var parameters = method.GetParameters();
            var baseMethod = method.GetBaseDefinition();
            var basis = baseMethod.GetParameters();
            // A signature that differs from its base definition is refused, so index positions
            // match the declared layout.
            if (basis.Length != parameters.Length || baseMethod.Name != method.Name) { return -1; }
            var actor = -1;
            for (var i = 0; i < basis.Length; i++)
            {
                if (basis[i].ParameterType != parameters[i].ParameterType) { return -1; }
                // Leading underscores are ignored so both the plain and underscore-prefixed
                // spellings match.
                if (basis[i].ParameterType == typeof(int) && string.Equals(basis[i].Name?.TrimStart('_'),
                    "entityIdThatDamaged", StringComparison.OrdinalIgnoreCase))
                {
                    // A second match makes the actor ambiguous, so -1 is returned.
                    if (actor >= 0) { return -1; }
                    actor = i;
                }
            }
            return actor;
        }
    }
}
