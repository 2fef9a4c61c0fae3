using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CylaLix.Agent
{
    internal static class UpdateZipLayout
    {
        // Preserve the package's mod-folder relative layout. A fully qualified ZIP extractor can follow
        // hostile entry names out of the selected staging root, so this intentionally streams each entry
        // only after proving the normalized path remains beneath that root.
        internal static void ExtractNormalized(string zipPath, string destinationRoot)
        {
            string root = Path.GetFullPath(destinationRoot);
            Directory.CreateDirectory(root);
            string boundary = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            using (var archive = ZipFile.OpenRead(zipPath))
                foreach (var entry in archive.Entries)
                {
                    string raw = entry.FullName ?? "";
                    // Backslashes and leading slashes are normalised first, so "\\x" and "/x"
                    // become relative and pass through the same part checks.
                    string normalized = raw.Replace('\\', '/').TrimStart('/');
                    if (normalized.Length == 0) continue;
                    var parts = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // Colons are rejected to block drive letters and alternate-stream names; "."
                    // and ".." are rejected before the path is combined.
                    if (parts.Length == 0 || parts.Any(part => part == "." || part == ".." || part.IndexOf(':') >= 0))
                        throw new InvalidDataException("Unsafe path in Agent update ZIP: " + entry.FullName);
                    string relative = string.Join(Path.DirectorySeparatorChar.ToString(), parts);
                    string destination = Path.GetFullPath(Path.Combine(root, relative));
                    // This second check on the resolved full path guards against anything the part
                    // filter misses.
                    if (!destination.StartsWith(boundary, comparison))
                        throw new InvalidDataException("Agent update ZIP entry escapes extraction root: " + entry.FullName);

                    // Entries ending in a separator, or with an empty Name, are directories and
                    // get no file stream.
                    if (raw.EndsWith("/", StringComparison.Ordinal) || raw.EndsWith("\\", StringComparison.Ordinal)
                        || string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    using (var input = entry.Open())
                    using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                }
        }

        // Returns the deployed mod folder inside an extracted package: the first directory with the
        // expected name that holds both our DLL and ModInfo.xml.
        internal static string FindModDir(string root)
        {
            try
            {
                // The whole tree is searched, so a package can nest the folder at any depth; the
                // first match holding both files wins.
                return Directory.GetDirectories(root, "zzzzzzzCylaLix", SearchOption.AllDirectories)
                    .FirstOrDefault(d => File.Exists(Path.Combine(d, "CylaLix.dll"))
                        && File.Exists(Path.Combine(d, "ModInfo.xml")));
            }
            catch { return null; }
        }
    }
}
