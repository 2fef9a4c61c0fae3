/*
 * Takes an exclusive, non-blocking lock on a file and returns it as an IDisposable, so the lock is
 * held until that object is disposed. TryLock picks the Windows or Linux path at run time and
 * turns any exception into a null result with an error text. The contended flag separates "someone
 * else holds it" from a real failure. On Linux the open file descriptor carries the flock. On
 * Windows a FileStream opened with no sharing is the lock.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CylaLix.Agent
{
    // Non-blocking exclusive lock on a file: flock on Linux, an unshared file
    // handle on Windows.
    internal static class OwnerFileLock
    {
        /// <summary>
        /// These values are used only on the Linux path, as flags passed to libc or errno values
        /// compared with its results.
        /// </summary>
        private const int O_RDONLY = 0;
        private const int O_CREAT = 64;
        private const int O_CLOEXEC = 524288;
        private const int LOCK_EX = 2;
        private const int LOCK_NB = 4;
        private const int EWOULDBLOCK = 11;
        private const int EINTR = 4;
        /// <summary>
        /// Win32 error codes, matched against the low 16 bits of an IOException's HResult in
        /// TryLockWindows.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;

        /// <summary>
        /// Imported from glibc by file name. SetLastError lets Marshal.GetLastWin32Error read errno
        /// after each call.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "open", SetLastError = true)]
        private static extern int Open(string path, int flags, int mode);

        [DllImport("libc.so.6", EntryPoint = "flock", SetLastError = true)]
        private static extern int Flock(int fd, int operation);

        [DllImport("libc.so.6", EntryPoint = "close", SetLastError = true)]
        private static extern int Close(int fd);

        internal static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        internal static bool IsLinux
        {
            // Any non-Windows host with a /proc/self directory counts as Linux. Other hosts fall
            // through to the unsupported-platform result in TryLock.
            get { return !IsWindows && Directory.Exists("/proc/self"); }
        }

        /// <summary>
        /// Returns the handle, or null with either contended true and an empty error, or contended
        /// false and an error text. Both out values are set before any platform code runs, so they
        /// are defined even when an exception is caught.
        /// </summary>
        internal static IDisposable TryLock(string path, out bool contended, out string error)
        {
            contended = false;
            error = "";
            try
            {
                if (IsWindows) return TryLockWindows(path, out contended, out error);
                if (IsLinux) return TryLockLinux(path, out contended, out error);
                error = "unsupported platform";
                return null;
            }
            catch (Exception e)
            {
                error = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        private static IDisposable TryLockLinux(string path, out bool contended, out string error)
        {
            contended = false;
            error = "";
            // O_CREAT lets the first claimant create the file. The mode is the string "660" parsed
            // as octal (decimal 432), read/write for owner and group, further narrowed by the
            // process umask. O_CLOEXEC keeps the descriptor, and its lock, out of child processes.
            int fd = Open(path, O_RDONLY | O_CREAT | O_CLOEXEC, Convert.ToInt32("660", 8));
            if (fd < 0)
            {
                error = "open errno " + Marshal.GetLastWin32Error().ToString();
                return null;
            }
            int result, errno;
            // flock is retried only when a signal interrupted it (EINTR). Any other result ends
            // the loop.
            do
            {
                result = Flock(fd, LOCK_EX | LOCK_NB);
                errno = result == 0 ? 0 : Marshal.GetLastWin32Error();
            } while (result != 0 && errno == EINTR);
            if (result == 0) return new Descriptor(fd);
            // The descriptor is closed on every failure, so a null result leaves nothing open.
            Close(fd);
            // EWOULDBLOCK means LOCK_NB found the lock already held. That is reported as
            // contention with an empty error.
            contended = errno == EWOULDBLOCK;
            error = contended ? "" : "flock errno " + errno.ToString();
            return null;
        }

        private static IDisposable TryLockWindows(string path, out bool contended, out string error)
        {
            contended = false;
            error = "";
            try
            {
                // FileShare.None makes any other open of this file fail while the stream lives.
                // The stream itself is the returned handle.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION ||
                                        (e.HResult & 0xFFFF) == ERROR_LOCK_VIOLATION)
            {
                // Only sharing and lock violations count as contention. Other IOExceptions escape
                // to TryLock, which reports them as an error text.
                contended = true;
                return null;
            }
        }

        private sealed class Descriptor : IDisposable
        {
            private int _fd;

            internal Descriptor(int fd)
            {
                _fd = fd;
            }

            public void Dispose()
            {
                // Swapping in -1 makes Dispose idempotent. A second or concurrent call sees -1 and
                // does not close the descriptor again.
                int fd = Interlocked.Exchange(ref _fd, -1);
                if (fd >= 0) Close(fd);
            }
        }
    }
}
