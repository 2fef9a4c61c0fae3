using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    /// <summary>
    /// Identity of the loaded game save as <c>save-v1:</c> plus 64 lowercase hex digits (the form
    /// SupplyRelayOperation.Valid accepts). It changes when the save is replaced or another world is
    /// loaded, so receipts and blood-moon checkpoints taken under one save never match another.
    /// </summary>
    public static class NativeWorldEpoch
    {
        /// <summary>Null when there is no world or the save cannot be identified.</summary>
        public static string Read(World world)
        {
            if (world == null) return null;
            string guid = null;
            try
            {
                guid = world.GetType().GetProperty("Guid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(world)?.ToString();
            }
            catch { }
            string saveDir = "";
            try { saveDir = GameIO.GetSaveGameDir() ?? ""; }
            catch { }
            if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(saveDir)) return null;
            string input = string.Join("\n", "world-guid=" + (guid ?? ""), "save-dir=" + saveDir.Replace('\\', '/').TrimEnd('/'),
                "game-world=" + WorldStatsHelper.PrefString("GameWorld"), "game-name=" + WorldStatsHelper.PrefString("GameName"));
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder("save-v1:", 8 + hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
