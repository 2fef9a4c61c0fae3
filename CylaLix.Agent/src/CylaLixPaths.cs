using System;
using System.IO;

namespace CylaLix.Agent
{
    /// <summary>
    /// Where the agent keeps its own data. The data folder is <c>Saves/CylaLixData</c> in the
    /// server's user-data folder (three levels above a game's player folder, where the reset
    /// backups also go). It holds the mirror copy of each store and the receipt folders. The
    /// old location, <c>CylaLixData</c> in the server root, is only read.
    /// </summary>
    public static class CylaLixPaths
    {
        public const string DataFolderName = "CylaLixData";

        /// <summary>
        /// The data folder, created when missing. When the user-data folder cannot be resolved,
        /// the old server-root folder is used instead.
        /// </summary>
        public static string DataDir(string modFolder)
        {
            string dir = null;
            try
            {
                string userData = GameIO.GetUserGameDataDir();
                if (!string.IsNullOrEmpty(userData))
                    dir = Path.Combine(Path.GetFullPath(userData), "Saves", DataFolderName);
            }
            catch { }
            if (dir == null) dir = LegacyServerRootDir(modFolder);
            try { Directory.CreateDirectory(dir); }
            catch { }
            return dir;
        }

        public static string DataFile(string modFolder, string fileName)
        {
            return Path.Combine(DataDir(modFolder), fileName);
        }

        /// <summary>The old data folder in the server root; read, never written.</summary>
        public static string LegacyServerRootDir(string modFolder)
        {
            return Path.Combine(AgentInstallPaths.FromModDirectory(modFolder).ServerRoot, DataFolderName);
        }

        public static string LegacyServerRootFile(string modFolder, string fileName)
        {
            return Path.Combine(LegacyServerRootDir(modFolder), fileName);
        }
    }
}
