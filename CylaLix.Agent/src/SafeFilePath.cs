using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace CylaLix.Agent
{
    /// <summary>
    /// A path opened inside one of the allowed roots. Each folder below the root is opened one
    /// name at a time and may not be a link, so the path cannot lead out of its root. Directory
    /// is the folder itself for a directory path, or the parent folder for a file path.
    /// </summary>
    internal sealed class SafeFilePath : IDisposable
    {
        /// <summary>Serializes every change made through the file browser.</summary>
        internal static readonly object MutationGate = new object();

        /// <summary>A single copied or extracted file may not pass 4 GiB.</summary>
        private const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>An archive may not expand past 2 GiB in all, nor hold more than 20,000 entries.</summary>
        private const long MaxExtractBytes = 2L * 1024 * 1024 * 1024;
        private const int MaxExtractEntries = 20000;
        private const int MaxCopyDepth = 64;

        internal NativeFileDirectory Directory { get; }
        internal string Name { get; }
        internal string Path { get; }

        private SafeFilePath(NativeFileDirectory directory, string name, string path)
        {
            Directory = directory; Name = name; Path = path;
        }

        /// <summary>
        /// path must be absolute and inside one of roots (the deepest matching root is used).
        /// Every folder between the root and the last name must exist, unless createParents
        /// creates it. With directory set the last name is a folder too (created with
        /// createParents); otherwise it is a file that need not exist yet.
        /// </summary>
        internal static SafeFilePath Open(IEnumerable<string> roots, string path, bool directory, bool createParents)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path))
                throw new IOException("Path is outside the allowed folders.");
            string full = System.IO.Path.GetFullPath(path);
            if (full.Length > 1) full = full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string root = (roots ?? Enumerable.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => Trim(System.IO.Path.GetFullPath(r)))
                .Where(r => Contains(r, full))
                .OrderByDescending(r => r.Length)
                .FirstOrDefault();
            if (root == null) throw new IOException("Path is outside the allowed folders.");

            string relative = full.Length == root.Length ? "" : full.Substring(root.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            var names = relative.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names) NativeFileDirectory.CheckName(name);
            if (names.Length == 0 && !directory) throw new IOException("A root folder is not a file.");

            NativeFileDirectory current = NativeFileDirectory.OpenRoot(root);
            try
            {
                int folders = directory ? names.Length : names.Length - 1;
                for (int i = 0; i < folders; i++)
                {
                    NativeFileDirectory next = createParents && !current.Exists(names[i])
                        ? current.CreateDirectory(names[i], true, true)
                        : current.OpenDirectory(names[i]);
                    current.Dispose();
                    current = next;
                }
                string last = directory ? (names.Length == 0 ? System.IO.Path.GetFileName(root) : names[names.Length - 1]) : names[names.Length - 1];
                return new SafeFilePath(current, last, full);
            }
            catch { current.Dispose(); throw; }
        }

        /// <summary>
        /// Replaces the file with data through a temporary file and a rename, so readers see the
        /// old or the new content, never a mix. A non-empty expectedVersion must equal the
        /// current content's version, else nothing is written. Returns the new version.
        /// </summary>
        internal string AtomicWrite(byte[] data, string expectedVersion = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!string.IsNullOrEmpty(expectedVersion))
            {
                string current = null;
                if (Directory.Exists(Name))
                {
                    using (var existing = Directory.OpenFile(Name, false, false))
                    using (var buffer = new MemoryStream())
                    {
                        CopyBounded(existing, buffer, MaxFileBytes);
                        current = Version(buffer.ToArray());
                    }
                }
                if (!string.Equals(current, expectedVersion, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The file was changed since it was opened. Reload it before saving.");
            }
            else if (Directory.Exists(Name) && (Directory.Attributes(Name) & FileAttributes.Directory) != 0)
                throw new IOException("A folder with that name exists.");

            string temp = "." + Name + ".rb-tmp-" + Guid.NewGuid().ToString("N");
            if (temp.Length > 255) temp = ".rb-tmp-" + Guid.NewGuid().ToString("N");
            bool written = false;
            try
            {
                using (var stream = Directory.OpenFile(temp, true, true))
                {
                    written = true;
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                Directory.Move(temp, Directory, Name, true);
                written = false;
            }
            finally { if (written) try { Directory.DeleteFile(temp); } catch { } }
            return Version(data);
        }

        /// <summary>
        /// Extracts this zip file into the folder destination names, which must not exist yet.
        /// Entries are unpacked into a hidden staging folder and moved into place at the end, so
        /// a failed or oversized archive leaves nothing behind. Returns the bytes written.
        /// </summary>
        internal long ExtractTo(SafeFilePath destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            if (destination.Directory.Exists(destination.Name)) throw new IOException("The destination already exists.");
            string staging = ".rb-extract-" + Guid.NewGuid().ToString("N");
            long total = 0;
            bool staged = false;
            try
            {
                using (var file = Directory.OpenFile(Name, false, false))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Read, false))
                {
                    if (zip.Entries.Count > MaxExtractEntries) throw new IOException("The archive has too many entries.");
                    using (var stagingDirectory = destination.Directory.CreateDirectory(staging, false, false))
                    {
                        staged = true;
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            var parts = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length == 0) continue;
                            foreach (string part in parts) NativeFileDirectory.CheckName(part);
                            bool isFolder = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
                            var opened = new List<NativeFileDirectory>();
                            try
                            {
                                NativeFileDirectory folder = stagingDirectory;
                                int depth = isFolder ? parts.Length : parts.Length - 1;
                                for (int i = 0; i < depth; i++)
                                {
                                    folder = folder.CreateDirectory(parts[i], true, false);
                                    opened.Add(folder);
                                }
                                if (isFolder) continue;
                                using (var input = entry.Open())
                                using (var output = folder.OpenFile(parts[parts.Length - 1], true, true))
                                {
                                    total += CopyBounded(input, output, Math.Min(MaxFileBytes, MaxExtractBytes - total));
                                    output.Flush(true);
                                }
                            }
                            finally { foreach (var d in opened) d.Dispose(); }
                        }
                        stagingDirectory.FlushDirectory();
                    }
                }
                destination.Directory.Move(staging, destination.Directory, destination.Name, false);
                staged = false;
                return total;
            }
            finally { if (staged) try { DeleteTree(destination.Directory, staging); } catch { } }
        }

        /// <summary>
        /// Copies at most max bytes; a longer source throws instead of being cut short. Returns
        /// the bytes copied.
        /// </summary>
        internal static long CopyBounded(Stream from, Stream to, long max)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (total + read > max) throw new IOException("File too large (max " + max + " bytes).");
                to.Write(buffer, 0, read);
                total += read;
            }
            return total;
        }

        /// <summary>The version of some content: the lowercase hex SHA-256 of its bytes.</summary>
        internal static string Version(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data ?? Array.Empty<byte>())).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Deletes a file, or a folder with everything in it. Links are removed themselves and
        /// never followed.
        /// </summary>
        internal static void DeleteTree(NativeFileDirectory dir, string name)
        {
            if (!dir.Exists(name)) throw new FileNotFoundException("Not found: " + name);
            if (dir.IsLinkEntry(name)) { dir.DeleteFile(name); return; }
            if ((dir.Attributes(name) & FileAttributes.Directory) == 0) { dir.DeleteFile(name); return; }
            using (var child = dir.OpenDirectory(name))
                foreach (string entry in child.Names()) DeleteTree(child, entry);
            dir.DeleteEmptyDirectory(name);
        }

        /// <summary>
        /// True when path is root itself or lies below it. Case is ignored on Windows only.
        /// </summary>
        internal static bool Contains(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return false;
            string r = Trim(System.IO.Path.GetFullPath(root));
            string p = Trim(System.IO.Path.GetFullPath(path));
            var comparison = NativeFileDirectory.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (string.Equals(r, p, comparison)) return true;
            string prefix = r.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? r : r + System.IO.Path.DirectorySeparatorChar;
            return p.StartsWith(prefix, comparison);
        }

        /// <summary>Copies folder src into a new folder name under dst. Links inside are refused.</summary>
        internal static long CopyDirectory(NativeFileDirectory src, NativeFileDirectory dst, string name)
        {
            return CopyDirectory(src, dst, name, 0);
        }

        private static long CopyDirectory(NativeFileDirectory src, NativeFileDirectory dst, string name, int depth)
        {
            if (depth > MaxCopyDepth) throw new IOException("Folder nesting is too deep to copy.");
            long total = 0;
            using (var target = dst.CreateDirectory(name, false, false))
            {
                foreach (string entry in src.Names())
                {
                    if ((src.Attributes(entry) & FileAttributes.Directory) != 0)
                        using (var child = src.OpenDirectory(entry))
                            total += CopyDirectory(child, target, entry, depth + 1);
                    else
                        using (var file = src.OpenFile(entry, false, false))
                            total += CopyFile(file, target, entry);
                }
                target.FlushDirectory();
            }
            return total;
        }

        /// <summary>Copies an open file into a new file name under dst; an existing name fails.</summary>
        internal static long CopyFile(FileStream src, NativeFileDirectory dst, string name)
        {
            using (var output = dst.OpenFile(name, true, true))
            {
                long size = CopyBounded(src, output, MaxFileBytes);
                output.Flush(true);
                return size;
            }
        }

        public void Dispose() { Directory.Dispose(); }

        private static string Trim(string full)
        {
            return full.Length > 1 ? full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) : full;
        }
    }
}
