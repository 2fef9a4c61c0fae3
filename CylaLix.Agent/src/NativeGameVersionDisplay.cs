using System;

namespace CylaLix.Agent
{
    /// <summary>
    /// Turns the game's version-information object into the display string sent in Hello.
    /// </summary>
    internal static class NativeGameVersionDisplay
    {
        /// <summary>
        /// Uses the object's <c>LongString</c> member, read through the getter passed in, and the
        /// object's own text when that is empty. Returns the fixed "7dtd" label when neither gives
        /// anything, as the caller does on every failure.
        /// </summary>
        internal static string Read(object versionInfo, Func<object, string, object> getMember)
        {
            if (versionInfo == null) return "7dtd";
            string text = null;
            try { text = getMember?.Invoke(versionInfo, "LongString") as string; }
            catch { }
            if (string.IsNullOrWhiteSpace(text))
            {
                text = versionInfo.ToString();
                // The default ToString gives the type name, which is no version.
                if (text == versionInfo.GetType().FullName) text = null;
            }
            return string.IsNullOrWhiteSpace(text) ? "7dtd" : text.Trim();
        }
    }
}
