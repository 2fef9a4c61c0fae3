/*
 * Copies character appearance settings from a profile object of unknown type into either a live
 * stats response or a save-file stat entry. Each setting is read by name through reflection,
 * trying several candidate member names in order. When none yields a usable value, a fixed default
 * is used instead.
 */
using System.Reflection;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal static class PlayerAppearanceReader
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

        internal static void CopyTo(object profile, PlayerStatsResponse target)
        {
            if (profile == null) return;
            // The defaults are empty strings, IsMale true and Variant 0. Both overloads use the
            // same mapping, so change them together.
            target.Archetype = Get(profile, "ProfileArchetype", "Archetype", "archetype") ?? "";
            target.IsMale = GetBool(profile, "IsMale", "isMale") ?? true;
            target.Race = Get(profile, "RaceName", "Race", "raceName", "race") ?? "";
            target.Variant = GetInt(profile, "VariantNumber", "Variant", "variantNumber", "variant") ?? 0;
            target.Hair = Get(profile, "HairName", "Hair", "hairName", "hair") ?? "";
            target.HairColor = Get(profile, "HairColor", "hairColor") ?? "";
            target.EyeColor = Get(profile, "EyeColor", "eyeColor") ?? "";
        }

        internal static void CopyTo(object profile, TtpStatEntry target)
        {
            if (profile == null) return;
            target.Archetype = Get(profile, "ProfileArchetype", "Archetype", "archetype") ?? "";
            target.IsMale = GetBool(profile, "IsMale", "isMale") ?? true;
            target.Race = Get(profile, "RaceName", "Race", "raceName", "race") ?? "";
            target.Variant = GetInt(profile, "VariantNumber", "Variant", "variantNumber", "variant") ?? 0;
            target.Hair = Get(profile, "HairName", "Hair", "hairName", "hair") ?? "";
            target.HairColor = Get(profile, "HairColor", "hairColor") ?? "";
            target.EyeColor = Get(profile, "EyeColor", "eyeColor") ?? "";
        }

        /// <summary>
        /// For each name it tries a property, then a field, including non-public ones. The first
        /// member found ends the search even if its value is null, so a null member earlier in the
        /// list hides later names. An exception moves on to the next name.
        /// </summary>
        private static string Get(object value, params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var type = value.GetType();
                    var property = type.GetProperty(name, Flags);
                    if (property != null) return property.GetValue(value, null)?.ToString();
                    var field = type.GetField(name, Flags);
                    if (field != null) return field.GetValue(value)?.ToString();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Parsing works on the string form: "True" or "false" parse, and anything else gives null.
        /// </summary>
        private static bool? GetBool(object value, params string[] names)
            => bool.TryParse(Get(value, names), out var result) ? result : (bool?)null;

        /// <summary>
        /// An enum member's ToString gives its name, which fails to parse here and yields null.
        /// </summary>
        private static int? GetInt(object value, params string[] names)
            => int.TryParse(Get(value, names), out var result) ? result : (int?)null;
    }
}
