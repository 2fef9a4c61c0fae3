using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    /// <summary>
    /// A fingerprint of the world being played, so an arena spawn receipt is only replayed in the
    /// world it was written in.
    /// </summary>
    internal static class FightArenaWorldIdentity
    {
        /// <summary>
        /// SHA-256 over the inputs, each length-prefixed so that ("ab", "c") and ("a", "bc") give
        /// different fingerprints. Null inputs count as empty. Returns "world-v1:" and 64 lowercase
        /// hex digits.
        /// </summary>
        internal static string FromInputs(string worldGuid, string saveDir, string gameWorld, string gameName, string seed)
        {
            var text = new StringBuilder();
            foreach (string part in new[] { worldGuid, saveDir, gameWorld, gameName, seed })
            {
                string value = part ?? "";
                text.Append(value.Length).Append(':').Append(value).Append('\n');
            }
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                var hex = new StringBuilder("world-v1:", 73);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
