/*
 * Tracks which shared characters this server owns, keyed by save token and each backed by an
 * exclusive lock file in the shared player directory, so a second claimant's lock on that file
 * fails. Claim takes the file lock, or reuses an entry this process already holds. MarkLeft and
 * Sweep decide when the lock is disposed, after a three-second grace. All table access goes
 * through one monitor. The lock primitive can be passed in, and defaults to OwnerFileLock.TryLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CylaLix.Agent
{
    // Per-character leases, each backed by an exclusive lock file in the
    // shared player directory.
    internal sealed class PlayerOwnershipLease
    {
        internal const string HeldElsewhereMessage = "Your character is still in use on another server in this cluster. Leave that server, wait a few seconds, then reconnect.";
        internal const string FailedMessage = "This server could not confirm that your shared character is free. Try again in a moment; if this keeps happening, tell an admin.";

        /// <summary>
        /// The delay between an owner being seen gone and its lock file being released.
        /// </summary>
        internal static readonly TimeSpan ReleaseGrace = TimeSpan.FromSeconds(3);

        private readonly LockPrimitive _lock;
        private readonly object _gate = new object();
        /// <summary>
        /// Keys use ordinal comparison, so tokens differing only in case are separate leases.
        /// </summary>
        private readonly Dictionary<string, Holding> _held = new Dictionary<string, Holding>(StringComparer.Ordinal);

        internal PlayerOwnershipLease(LockPrimitive primitive = null)
        {
            _lock = primitive ?? new LockPrimitive(OwnerFileLock.TryLock);
        }

        /// <summary>
        /// Shared means the directory exists and is a reparse point, such as a symlink or junction.
        /// Any error reading it counts as not shared.
        /// </summary>
        internal static bool IsShared(string playerDir)
        {
            if (string.IsNullOrWhiteSpace(playerDir)) return false;
            try
            {
                var dir = new DirectoryInfo(playerDir);
                return dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for an empty token, one over 128 characters, or one containing anything but
        /// ASCII letters, digits, '_' or '-', so the token cannot add path separators. For example,
        /// token abc_1 gives &lt;playerDir&gt;/.cylalix-owner-abc_1.lock.
        /// </summary>
        internal static string LockPath(string playerDir, string saveToken)
        {
            if (string.IsNullOrEmpty(saveToken) || saveToken.Length > 128) return null;
            if (!saveToken.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                                    (c >= '0' && c <= '9') || c == '_' || c == '-'))
                return null;
            return Path.Combine(playerDir, ".cylalix-owner-" + saveToken + ".lock");
        }

        internal Result Claim(string playerDir, bool shared, string saveToken, object owner)
        {
            if (!shared) return new Result(Outcome.NotShared, "");
            string path = LockPath(playerDir, saveToken);
            if (path == null) return new Result(Outcome.Failed, "unrecognised save identity");
            lock (_gate)
            {
                Holding holding;
                // An entry this process already holds passes to the new owner and its pending
                // release is cancelled, without touching the file lock.
                if (_held.TryGetValue(saveToken, out holding))
                {
                    holding.Owner = owner;
                    holding.Left = false;
                    holding.ReleaseAfterUtc = null;
                    return new Result(Outcome.AlreadyOwned, "");
                }
                bool contended;
                string error;
                // Called while holding _gate, so two claims for one token in this process cannot
                // both open the lock file.
                IDisposable handle = _lock(path, out contended, out error);
                if (handle == null)
                    return contended ? new Result(Outcome.HeldElsewhere, "") : new Result(Outcome.Failed, error);
                _held[saveToken] = new Holding(owner, handle);
                return new Result(Outcome.Acquired, "");
            }
        }

        internal bool IsOwnedBy(string saveToken, object owner)
        {
            lock (_gate)
            {
                Holding holding;
                // The owner is compared by reference.
                return _held.TryGetValue(saveToken, out holding) && holding.Owner == owner;
            }
        }

        internal void MarkLeft(string saveToken, object owner, DateTime nowUtc)
        {
            lock (_gate)
            {
                Holding holding;
                // Only the current owner can start the grace, and only once, so a repeated
                // MarkLeft does not push the deadline back.
                if (_held.TryGetValue(saveToken, out holding) && holding.Owner == owner && !holding.Left)
                {
                    holding.Left = true;
                    holding.ReleaseAfterUtc = nowUtc + ReleaseGrace;
                }
            }
        }

        // Releases every lease whose owner is out of the game past the grace;
        // an owner still (or possibly still) in authorization keeps its lease.
        internal string[] Sweep(DateTime nowUtc, Func<object, bool> inGame, Func<object, bool?> authorizing)
        {
            var released = new List<string>();
            lock (_gate)
            {
                // Iterates a snapshot, so entries can be removed inside the loop.
                foreach (KeyValuePair<string, Holding> entry in _held.ToArray())
                {
                    Holding holding = entry.Value;
                    // An owner in the game keeps its lease, and its deadline is left as it is.
                    if (inGame(holding.Owner)) continue;
                    if (!holding.Left)
                    {
                        // For an owner not marked as left, true or null (unknown) from authorizing
                        // cancels any pending release. Only a definite false moves on.
                        if (authorizing(holding.Owner) != false)
                        {
                            holding.ReleaseAfterUtc = null;
                            continue;
                        }
                        // The first sweep that finds the owner gone starts a grace instead of
                        // releasing. If the owner is first seen gone at time t, the release
                        // happens at the first sweep at or after t plus 3 s.
                        if (holding.ReleaseAfterUtc == null)
                        {
                            holding.ReleaseAfterUtc = nowUtc + ReleaseGrace;
                            continue;
                        }
                    }
                    // An owner marked as left is released once its deadline passes, without
                    // consulting authorization.
                    if (holding.ReleaseAfterUtc > nowUtc) continue;
                    // Dispose errors are ignored, so the entry is still dropped.
                    try { holding.Handle.Dispose(); }
                    catch { }
                    _held.Remove(entry.Key);
                    released.Add(entry.Key);
                }
            }
            return released.ToArray();
        }

        internal int Count
        {
            get { lock (_gate) return _held.Count; }
        }

        /// <summary>
        /// An outcome plus a detail, which carries the failure text for Failed results.
        /// </summary>
        internal readonly struct Result
        {
            internal Result(Outcome outcome, string detail = "")
            {
                Value = outcome;
                Detail = detail;
            }

            internal Outcome Value { get; }
            internal string Detail { get; }

            /// <summary>
            /// HeldElsewhere and Failed refuse the player; the other three outcomes admit it.
            /// </summary>
            internal bool Admitted
            {
                get
                {
                    return Value == Outcome.NotShared || Value == Outcome.Acquired ||
                           Value == Outcome.AlreadyOwned;
                }
            }
        }

        /// <summary>
        /// Owner is replaced on a re-claim while Handle keeps the same open lock.
        /// </summary>
        private sealed class Holding
        {
            internal object Owner;
            internal readonly IDisposable Handle;
            internal bool Left;
            internal DateTime? ReleaseAfterUtc;

            internal Holding(object owner, IDisposable handle)
            {
                Owner = owner;
                Handle = handle;
            }
        }

        /// <summary>
        /// Matches the signature of OwnerFileLock.TryLock.
        /// </summary>
        internal delegate IDisposable LockPrimitive(string path, out bool contended, out string error);

        internal enum Outcome
        {
            NotShared = 0,
            Acquired = 1,
            AlreadyOwned = 2,
            HeldElsewhere = 3,
            Failed = 4,
        }
    }
}
