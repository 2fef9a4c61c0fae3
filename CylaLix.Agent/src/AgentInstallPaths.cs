using System;
using System.IO;

namespace CylaLix.Agent
{
    /// <summary>
    /// The install folders derived from the mod folder: the mod folder itself, the <c>Mods</c>
    /// folder that holds it, and the server root above that (the folder with <c>Data/Config</c>).
    /// </summary>
    public sealed class AgentInstallPaths
    {
        public string ModDirectory { get; private set; } = "";
        public string ModsDirectory { get; private set; } = "";
        public string ServerRoot { get; private set; } = "";

        /// <summary>
        /// The mod folder is made absolute and loses any trailing separator, so the same folder
        /// always gives the same three paths. A folder with no parent keeps itself as the parent.
        /// </summary>
        public static AgentInstallPaths FromModDirectory(string modDirectory)
        {
            string mod = Trim(Path.GetFullPath(string.IsNullOrWhiteSpace(modDirectory) ? "." : modDirectory));
            string mods = Parent(mod);
            string root = Parent(mods);
            return new AgentInstallPaths { ModDirectory = mod, ModsDirectory = mods, ServerRoot = root };
        }

        /// <summary>
        /// True for a drive or filesystem root ("/", "C:\"), and for an empty path, so installers
        /// and scans never treat a root as a server folder.
        /// </summary>
        public static bool IsFileSystemRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return true;
            try
            {
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                return string.IsNullOrEmpty(root)
                    || string.Equals(Trim(full), Trim(root), StringComparison.OrdinalIgnoreCase)
                    || new DirectoryInfo(full).Parent == null;
            }
            catch { return true; }
        }

        private static string Parent(string path)
        {
            var parent = Path.GetDirectoryName(path);
            return string.IsNullOrEmpty(parent) ? path : Trim(parent);
        }

        private static string Trim(string path)
        {
            // A root keeps its separator ("/" stays "/"); any other path loses the trailing one.
            var root = Path.GetPathRoot(path) ?? "";
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < root.Length ? root : trimmed;
        }
    }
}
