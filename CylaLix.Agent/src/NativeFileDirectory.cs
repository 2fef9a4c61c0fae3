using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CylaLix.Agent
{
    /// <summary>
    /// An opened directory. Every operation takes a single entry name relative to it, never a
    /// path, and refuses entries that are links, so work started inside a root cannot be led out
    /// of it.
    /// </summary>
    internal sealed class NativeFileDirectory : IDisposable
    {
        private const int O_RDONLY = 0;
        private const int O_DIRECTORY = 65536;
        private const int O_CLOEXEC = 524288;

        [DllImport("libc.so.6", EntryPoint = "open", SetLastError = true)]
        private static extern int Open(string path, int flags, int mode);

        [DllImport("libc.so.6", EntryPoint = "fsync", SetLastError = true)]
        private static extern int Fsync(int fd);

        [DllImport("libc.so.6", EntryPoint = "close", SetLastError = true)]
        private static extern int Close(int fd);

        private readonly string _path;
        private bool _disposed;

        private NativeFileDirectory(string path) { _path = path; }

        internal static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>The full path of this directory.</summary>
        internal string FullPath { get { ThrowIfDisposed(); return _path; } }

        internal DateTime ModifiedUtc { get { ThrowIfDisposed(); return Directory.GetLastWriteTimeUtc(_path); } }

        /// <summary>
        /// A single entry name: not empty, not "." or "..", no separator or NUL, at most 255
        /// characters, and on Windows none of the characters it forbids.
        /// </summary>
        internal static void CheckName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.Length > 255 ||
                name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf('\0') >= 0 ||
                (Windows && (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(" ") || name.EndsWith("."))))
                throw new IOException("Invalid file name: '" + name + "'");
        }

        internal static DateTime ModifiedUtcOf(FileStream stream)
        {
            return File.GetLastWriteTimeUtc(stream.Name);
        }

        /// <summary>Opens an existing directory by full path. The directory itself may not be a link.</summary>
        internal static NativeFileDirectory OpenRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path required", nameof(path));
            string full = Path.GetFullPath(path);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Directory not found: " + full);
            if (IsLink(full)) throw new IOException("Linked directory refused: " + full);
            return new NativeFileDirectory(full);
        }

        internal IEnumerable<string> Names()
        {
            ThrowIfDisposed();
            return Directory.EnumerateFileSystemEntries(_path).Select(Path.GetFileName).ToList();
        }

        /// <summary>The entry's attributes. A missing entry throws; a link throws.</summary>
        internal FileAttributes Attributes(string name)
        {
            string full = Entry(name);
            if (!Present(full)) throw new FileNotFoundException("Not found: " + name);
            if (IsLink(full)) throw new IOException("Linked entry refused: " + name);
            return File.GetAttributes(full);
        }

        internal bool Exists(string name)
        {
            return Present(Entry(name));
        }

        internal NativeFileDirectory OpenDirectory(string name)
        {
            string full = Entry(name);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException("Directory not found: " + name);
            if (IsLink(full)) throw new IOException("Linked entry refused: " + name);
            return new NativeFileDirectory(full);
        }

        /// <summary>
        /// Creates the child directory. allowExisting opens one that is already there instead of
        /// failing; flush makes the new entry durable before returning.
        /// </summary>
        internal NativeFileDirectory CreateDirectory(string name, bool allowExisting, bool flush)
        {
            string full = Entry(name);
            if (Present(full))
            {
                if (!allowExisting) throw new IOException("Already exists: " + name);
                return OpenDirectory(name);
            }
            Directory.CreateDirectory(full);
            if (flush) FlushDirectory();
            return new NativeFileDirectory(full);
        }

        /// <summary>
        /// Reading shares the file with writers. Writing with createNew fails when the entry
        /// exists, which keeps receipts and temporary files from ever being overwritten.
        /// </summary>
        internal FileStream OpenFile(string name, bool write, bool createNew)
        {
            string full = Entry(name);
            if (Present(full) && IsLink(full)) throw new IOException("Linked entry refused: " + name);
            if (Directory.Exists(full)) throw new IOException("Not a file: " + name);
            if (!write) return new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new FileStream(full, createNew ? FileMode.CreateNew : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Renames an entry of this directory into dest. Without overwrite an existing target
        /// fails; a directory is never moved over an existing entry.
        /// </summary>
        internal void Move(string name, NativeFileDirectory dest, string newName, bool overwrite)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            string source = Entry(name);
            string target = dest.Entry(newName);
            if (!Present(source)) throw new FileNotFoundException("Not found: " + name);
            if (Present(target))
            {
                if (!overwrite || Directory.Exists(target) || IsLink(target)) throw new IOException("Already exists: " + newName);
            }
            if (Directory.Exists(source) && !IsLink(source)) Directory.Move(source, target);
            else File.Move(source, target, overwrite);
            FlushDirectory();
            if (!ReferenceEquals(dest, this)) dest.FlushDirectory();
        }

        internal void DeleteFile(string name)
        {
            string full = Entry(name);
            if (!Present(full)) throw new FileNotFoundException("Not found: " + name);
            // A link is removed itself; its target is never touched.
            File.Delete(full);
        }

        internal void DeleteEmptyDirectory(string name)
        {
            string full = Entry(name);
            if (IsLink(full)) { File.Delete(full); return; }
            Directory.Delete(full, false);
        }

        internal bool IsLinkEntry(string name)
        {
            string full = Entry(name);
            return Present(full) && IsLink(full);
        }

        /// <summary>Makes entry changes in this directory durable (fsync of the directory on Linux).</summary>
        internal void FlushDirectory()
        {
            ThrowIfDisposed();
            if (!OwnerFileLock.IsLinux) return;
            int fd = Open(_path, O_RDONLY | O_DIRECTORY | O_CLOEXEC, 0);
            if (fd < 0) throw new IOException("open directory failed: errno " + Marshal.GetLastWin32Error());
            try
            {
                if (Fsync(fd) != 0) throw new IOException("fsync directory failed: errno " + Marshal.GetLastWin32Error());
            }
            finally { Close(fd); }
        }

        public void Dispose() { _disposed = true; }

        private string Entry(string name)
        {
            ThrowIfDisposed();
            CheckName(name);
            return Path.Combine(_path, name);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(NativeFileDirectory));
        }

        private static bool Present(string full)
        {
            return File.Exists(full) || Directory.Exists(full) || IsLink(full);
        }

        internal static bool IsLink(string full)
        {
            try
            {
                var info = new FileInfo(full);
                if (info.LinkTarget != null) return true;
                return info.Exists || Directory.Exists(full) ? (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 : false;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }
}
