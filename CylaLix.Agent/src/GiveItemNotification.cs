using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Pure helpers for give-item chat notifications.
    /// </summary>
    internal static class GiveItemNotification
    {
        /// <summary>Sender label (max 32 chars); default "CylaLix".</summary>
        internal static string ResolveSender(GiveItemRequest request)
        {
            // Line breaks and double quotes are replaced because the name is placed inside a
            // one-line chat notice; a null name is treated like an empty one.
            string raw = (request.NotificationSenderName ?? "")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\"", "'")
                .Trim();
            if (raw.Length == 0) { return "CylaLix"; }
            // Trimming happens before the length cut, so a trailing space can remain only when the
            // cut falls on one.
            return raw.Length > 32 ? raw.Substring(0, 32) : raw;
        }
    }
}
