/*
 * Reads the game's sandbox option values through reflection on a manager type and an option enum,
 * both resolved by name. Type and method handles are resolved once in static initializers. Each
 * getter checks Available, maps the option name to an enum value and invokes the manager's static
 * method. ReadAllGameplayOptions walks every enum name into cleaned, sorted records.
 * TryGetValueText turns an option's value index into display text through the game's Localization
 * lookup when that is present.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CylaLix.Agent
{
    /// <summary>
    /// Reads the game's own sandbox/gameplay option values through reflection.
    /// Safe if unavailable or reshaped by a game update: `Available` goes false and every
    /// TryGet* call returns false rather than throwing, so callers can keep their own final fallback.
    /// </summary>
    public static class SandboxHelper
    {
        private const string MgrTypeName = "SandboxOptions.SandboxOptionManager, Assembly-CSharp";
        private const string EnumTypeName = "SandboxOptions.SandboxOptions, Assembly-CSharp";

        /// <summary>
        /// Type.GetType returns null when the type can't be resolved, and every later path checks
        /// for that.
        /// </summary>
        private static readonly Type _mgrT = Type.GetType(MgrTypeName);
        private static readonly Type _enumT = Type.GetType(EnumTypeName);
        /// <summary>
        /// Static initializers run in text order, so _mgrT and _enumT are already set when Find
        /// runs here.
        /// </summary>
        private static readonly MethodInfo _getInt = Find("GetInt");
        private static readonly MethodInfo _getFloat = Find("GetFloat");
        private static readonly MethodInfo _getBool = Find("GetBool");

        private static MethodInfo Find(string name)
        {
            try
            {
                if (_mgrT == null || _enumT == null) return null;
                // Only a public static overload taking exactly the option enum is accepted.
                return _mgrT.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { _enumT }, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-evaluated on every call. A missing HasInstance or IsInit property is ignored, but a
        /// null Current always means unavailable.
        /// </summary>
        public static bool Available
        {
            get
            {
                try
                {
                    if (_mgrT == null || _enumT == null) return false;
                    var hasInstance = _mgrT.GetProperty("HasInstance", BindingFlags.Public | BindingFlags.Static);
                    if (hasInstance != null && hasInstance.GetValue(null) is bool hi && !hi) return false;
                    var current = _mgrT.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                    if (current == null) return false;
                    var isInit = current.GetType().GetProperty("IsInit", BindingFlags.Public | BindingFlags.Instance);
                    if (isInit != null && isInit.GetValue(current) is bool ii) return ii;
                    return true;
                }
                catch { return false; }
            }
        }

        private static object EnumVal(string optionName)
        {
            try
            {
                if (_enumT == null || string.IsNullOrEmpty(optionName)) return null;
                // IsDefined requires an exact, case-sensitive member name, so numeric strings or
                // wrong casing are rejected instead of being parsed.
                if (!Enum.IsDefined(_enumT, optionName)) return null;
                return Enum.Parse(_enumT, optionName);
            }
            catch { return null; }
        }

        public static bool TryGetInt(string optionName, out int value)
        {
            value = 0;
            try
            {
                if (!Available || _getInt == null) return false;
                var opt = EnumVal(optionName);
                if (opt == null) return false;
                var res = _getInt.Invoke(null, new[] { opt });
                if (res == null) return false;
                // Convert accepts any boxed numeric result. A result it can't convert throws,
                // which is caught and returns false.
                value = Convert.ToInt32(res);
                return true;
            }
            catch { return false; }
        }

        /// <summary>True only when the sandbox exposes Blood Moon Frequency and its value is literally 0.
        /// Option missing, helper unavailable, or any non-zero value is false.</summary>
        public static bool BloodMoonsDisabled
        {
            get { return TryGetInt("BloodMoonFrequency", out var v) && v == 0; }
        }

        /// <summary>
        /// Also true whenever the option can't be read, since only a confirmed 0 counts as
        /// disabled.
        /// </summary>
        public static bool BloodMoonsEnabled => !BloodMoonsDisabled;

        public static bool TryGetFloat(string optionName, out float value)
        {
            value = 0f;
            try
            {
                if (!Available || _getFloat == null) return false;
                var opt = EnumVal(optionName);
                if (opt == null) return false;
                var res = _getFloat.Invoke(null, new[] { opt });
                if (res == null) return false;
                // Convert.ToSingle widens or narrows whatever numeric type the game returns.
                value = Convert.ToSingle(res);
                return true;
            }
            catch { return false; }
        }

        public static bool TryGetBool(string optionName, out bool value)
        {
            value = false;
            try
            {
                if (!Available || _getBool == null) return false;
                var opt = EnumVal(optionName);
                if (opt == null) return false;
                var res = _getBool.Invoke(null, new[] { opt });
                if (res == null) return false;
                // The cast throws for a non-bool result. That is caught before any assignment, so
                // value stays false.
                value = (bool)res;
                return true;
            }
            catch { return false; }
        }

        public sealed class GameplayOptionValue
        {
            public string Name = "";
            public string Value = "";
            public string Label = "";
            public string DisplayValue = "";
            public string Description = "";
            public string Category = "";
        }

        /// <summary>
        /// Declared after the type fields, so these initializers also see the resolved types.
        /// </summary>
        private static readonly MethodInfo _getOption = Find("GetOption");
        private static readonly MethodInfo _getOptionType = Find("GetOptionType");

        /// <summary>Reads every known option's current value, label, description and category without assuming
        /// any numeric range. Missing/unreadable options are skipped.</summary>
        public static GameplayOptionValue[] ReadAllGameplayOptions()
        {
            var r = new System.Collections.Generic.List<GameplayOptionValue>();
            try
            {
                if (!Available || _enumT == null || _getOption == null) return r.ToArray();
                foreach (var name in Enum.GetNames(_enumT).Where(x => !string.Equals(x, "Max", StringComparison.OrdinalIgnoreCase)))
                {
                    // Each option has its own try, so one unreadable option is skipped without
                    // losing the rest.
                    try
                    {
                        var opt = Enum.Parse(_enumT, name);
                        var optionObj = _getOption.Invoke(null, new[] { opt });
                        if (optionObj == null) continue;
                        // The value comes from a public parameterless GetValue on the option
                        // object, and a null value skips the option.
                        var valueObj = optionObj.GetType().GetMethod("GetValue", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(optionObj, null);
                        if (valueObj == null) continue;
                        // Value uses invariant culture, so for example a float of 1.5 renders as
                        // "1.5" on every locale.
                        r.Add(new GameplayOptionValue
                        {
                            Name = Clean(name, 128),
                            Value = Clean(Convert.ToString(valueObj, System.Globalization.CultureInfo.InvariantCulture) ?? "", 256),
                            Label = ReadText(optionObj, "OptionNameText", 256),
                            DisplayValue = ReadText(optionObj, "ValueText", 256),
                            Description = ReadText(optionObj, "DescriptionText", 768),
                            Category = ReadText(optionObj, "CategoryName", 128),
                        });
                    }
                    catch { }
                }
            }
            catch { }
            // Sorted by category and then name, ignoring case, so options with an empty category
            // come first.
            return r.OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static string ReadText(object instance, string propertyName, int maxLength)
        {
            try
            {
                // Checks a public property before a public field. A non-string member yields an
                // empty string.
                var value = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance) as string
                    ?? instance.GetType().GetField(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance) as string;
                return Clean(value ?? "", maxLength);
            }
            catch { return ""; }
        }

        private static string Clean(string value, int maxLength)
        {
            // Control characters such as newlines and tabs are removed rather than replaced, so
            // "A\nB" becomes "AB". The result is then trimmed and truncated.
            var sanitized = new string((value ?? "").Where(ch => !char.IsControl(ch) || ch == ' ').ToArray()).Trim();
            return sanitized.Length <= maxLength ? sanitized : sanitized.Substring(0, maxLength);
        }

        /// <summary>Resolves the game's own human-readable current text for an option via reflection
        /// (GetOption -> GetValueIndex -> GetValueTextFromIndex -> Localization). True only if a non-empty
        /// label was produced; any reflection miss, missing assembly or exception returns false without
        /// throwing.</summary>
        public static bool TryGetValueText(string optionName, out string text)
        {
            text = "";
            try
            {
                if (!Available || _getOption == null) return false;
                var opt = EnumVal(optionName);
                if (opt == null) return false;
                var option = _getOption.Invoke(null, new[] { opt });
                if (option == null) return false;
                var optType = option.GetType();
                var getIndex = optType.GetMethod("GetValueIndex", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                var getTextFromIndex = optType.GetMethod("GetValueTextFromIndex", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null);
                if (getIndex == null || getTextFromIndex == null) return false;
                var index = getIndex.Invoke(option, null);
                if (index == null) return false;
                // The index is converted to int because the text lookup takes an int. An empty
                // token means there is nothing to show.
                var token = getTextFromIndex.Invoke(option, new object[] { Convert.ToInt32(index) }) as string ?? "";
                if (string.IsNullOrEmpty(token)) return false;
                text = Localize(token);
                return !string.IsNullOrEmpty(text);
            }
            catch { return false; }
        }

        private static string Localize(string token)
        {
            try
            {
                // Tries the assembly-qualified name first and then the bare name.
                var t = Type.GetType("Localization, Assembly-CSharp") ?? Type.GetType("Localization");
                if (t == null) return token;
                var m = t.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (m != null)
                {
                    var s = m.Invoke(null, new object[] { token }) as string;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            // When the lookup is missing or returns empty text, the raw token is returned, so
            // TryGetValueText still succeeds with the token itself.
            return token;
        }
    }
}
