using System.Collections.Generic;

namespace CylaLix.Agent
{
    /// <summary>
    /// Sends chat lines to players via the engine's own chat functions. Global = one public line;
    /// Whisper = the native whisper channel to one player (EChatType.Whisper, recipient list of exactly
    /// one entityId).
    /// </summary>
    public static class ChatNative
    {
        /// <summary>
        /// Senders must equal this exact string to be rebranded; the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private const string DefaultSender = "CylaLix";

        /// <summary>
        /// The default sender is replaced by the configured ChatModConfig.BotName; any other sender
        /// string passes through unchanged.
        /// </summary>
        private static string Brand(string sender) => sender == ChatNative.DefaultSender ? ChatModConfig.BotName : sender;

        /// <summary>One public line, heard by every connected client. Errors are swallowed.</summary>
        public static void Broadcast(string sender, string message)
        {
            try
            {
                // A null recipient list with EChatType.Global sends the line to every client; the
                // sender name is written into the text itself.
                GameManager.Instance.ChatMessageServer(null, EChatType.Global, -1, Brand(sender) + ": " + message, (List<int>)null, EMessageSender.None, global::GeneratedTextManager.BbCodeSupportMode.Supported);
            }
            catch { }
        }

        /// <summary>One line, heard by exactly one player through the native whisper channel. Silently drops
        /// a null or unconnected target (entityId not positive).</summary>
        public static void Whisper(ClientInfo target, string sender, string message)
        {
            // An entityId of zero or below means the client has no spawned entity yet, so there is
            // nowhere to deliver.
            if (target == null || target.entityId <= 0) return;
            try
            {
                // Send a chat package to the target's connection, and also add the line to the local chat.
                var recipients = new System.Collections.Generic.List<int>{target.entityId};
                string line = Brand(sender) + ": " + message;
                // The package goes only to the target's connection; the ChatMessageClient call
                // below adds the line to the server's own local chat.
                target.SendPackage((NetPackage)NetPackageManager.GetPackage<NetPackageChat>().Setup(EChatType.Whisper, -1, line, recipients, EMessageSender.None, global::GeneratedTextManager.BbCodeSupportMode.Supported));
                GameManager.Instance.ChatMessageClient(EChatType.Whisper, -1, line, recipients, EMessageSender.None, global::GeneratedTextManager.BbCodeSupportMode.Supported);
            }
            catch { }
        }
    }
}
