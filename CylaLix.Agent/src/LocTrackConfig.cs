/*
 * Holds the location-tracking settings as volatile statics, so worker threads see the latest
 * values without locking. Set clamps and normalizes each incoming value before storing it, and
 * StatusLine renders all current values as one text line.
 */
using System;

namespace CylaLix.Agent
{
    /// <summary>
    /// LocationTracker behavior, set at runtime by the bot.
    /// </summary>
    public static class LocTrackConfig
    {
        public static volatile bool Enabled = false;
        public static volatile int RecordingIntervalSeconds = 15;
        public static volatile int MaximumDataAgeHours = 72;   // 0 = forever
        public static volatile int NearDistance = 200;
        public static volatile string ChatCommand = "/loctrack";
        public static volatile bool ChatCommandEnabled = true;
        public static volatile string ResponseColor = "4DA6FF";
        public static volatile int PermLevel = 0;

        /// <summary>
        /// Clamps as it stores: an interval of 2 becomes 5 and 9000 becomes 3600, a negative maxAge
        /// becomes 0, near below 1 becomes 1, and perm below 0 becomes 0. A blank chatCmd or color
        /// keeps the previous value, "loctrack" becomes "/loctrack", and "#FF0000" becomes
        /// "FF0000".
        /// </summary>
        public static void Set(bool enabled, int interval, int maxAge, int near, string chatCmd, bool chatEnabled, string color, int perm)
        {
            Enabled = enabled;
            RecordingIntervalSeconds = interval < 5 ? 5 : interval > 3600 ? 3600 : interval;
            MaximumDataAgeHours = maxAge < 0 ? 0 : maxAge;
            NearDistance = near < 1 ? 1 : near;
            if (!string.IsNullOrWhiteSpace(chatCmd)) ChatCommand = chatCmd.StartsWith("/") ? chatCmd : "/" + chatCmd;
            ChatCommandEnabled = chatEnabled;
            if (!string.IsNullOrWhiteSpace(color)) ResponseColor = color.TrimStart('#');
            PermLevel = perm < 0 ? 0 : perm;
        }

        public static string StatusLine() =>
            "enabled=" + Enabled + " interval=" + RecordingIntervalSeconds + "s maxAge="
            + (MaximumDataAgeHours == 0 ? "forever" : MaximumDataAgeHours + "h") + " nearDistance="
            + NearDistance + "m chatCommand=" + ChatCommand + (ChatCommandEnabled ? "" : " (disabled)")
            + " responseColor=" + ResponseColor + " permLevel=" + PermLevel;
    }
}
