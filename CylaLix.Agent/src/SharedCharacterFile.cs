using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CylaLix.Agent
{
    /// <summary>
    /// Linux owner, mode and rename for character files in a player folder shared between the
    /// servers of a cluster (statx, geteuid, chmod, rename from libc).
    /// </summary>
    internal static class SharedCharacterFile
    {
        // statx flags and mask: AT_FDCWD, AT_SYMLINK_NOFOLLOW, STATX_MODE | STATX_UID | STATX_INO.
        private const int AT_FDCWD = -100;
        private const int AT_SYMLINK_NOFOLLOW = 0x100;
        private const uint STATX_MODE = 0x2;
        private const uint STATX_UID = 0x8;
        private const uint STATX_INO = 0x100;
        /// <summary>struct statx is 256 bytes; uid at 20, mode (u16) at 28, inode (u64) at 32.</summary>
        private const int StatxSize = 256;

        [DllImport("libc.so.6", EntryPoint = "statx", SetLastError = true)]
        private static extern int Statx(int dirfd, string path, int flags, uint mask, byte[] buffer);

        [DllImport("libc.so.6", EntryPoint = "geteuid")]
        private static extern uint GetEuid();

        [DllImport("libc.so.6", EntryPoint = "chmod", SetLastError = true)]
        private static extern int Chmod(string path, uint mode);

        [DllImport("libc.so.6", EntryPoint = "rename", SetLastError = true)]
        private static extern int Rename(string from, string to);

        /// <summary>The effective uid of this server process.</summary>
        internal static uint CurrentUid { get { return GetEuid(); } }

        /// <summary>
        /// Reads the file's owner uid, permission bits and inode without following a link at the
        /// last path component.
        /// </summary>
        internal static PlayerOwnershipLease.FileOwnership ReadOwnership(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path required", nameof(path));
            var buffer = new byte[StatxSize];
            if (Statx(AT_FDCWD, path, AT_SYMLINK_NOFOLLOW, STATX_MODE | STATX_UID | STATX_INO, buffer) != 0)
                throw new IOException("statx failed for " + path + ": errno " + Marshal.GetLastWin32Error());
            uint mask = BitConverter.ToUInt32(buffer, 0);
            if ((mask & (STATX_MODE | STATX_UID | STATX_INO)) != (STATX_MODE | STATX_UID | STATX_INO))
                throw new IOException("statx did not report owner, mode and inode for " + path);
            uint uid = BitConverter.ToUInt32(buffer, 20);
            uint mode = BitConverter.ToUInt16(buffer, 28);
            ulong inode = BitConverter.ToUInt64(buffer, 32);
            return new PlayerOwnershipLease.FileOwnership(uid, mode, inode);
        }

        /// <summary>Sets the permission bits (the low 12 bits of mode; the file type bits are dropped).</summary>
        internal static void SetMode(string path, uint mode)
        {
            if (Chmod(path, mode & 0xFFF) != 0)
                throw new IOException("chmod failed for " + path + ": errno " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Atomically renames temp over target (both in the same folder), so readers see either
        /// the old or the new file.
        /// </summary>
        internal static void Replace(string temp, string target)
        {
            if (Rename(temp, target) != 0)
                throw new IOException("rename failed for " + target + ": errno " + Marshal.GetLastWin32Error());
        }
    }
}
