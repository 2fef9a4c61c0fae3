using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CylaLix.Agent
{
    internal static class PlayerOwnershipGate
    {
        /// <summary>
        /// One lease table for the process, shared by login, enter-game, disconnect and the sweep.
        /// </summary>
        internal static readonly PlayerOwnershipLease Lease = new PlayerOwnershipLease();
        /// <summary>The time at which the synchronous cluster lookup gives up. It must stay below the upstream
        /// login job's own bound so the server refuses the login itself with nobody started.</summary>
        private static readonly TimeSpan LoginWaitBudget = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Limits the sweep to at most once a second.
        /// </summary>
        private static DateTime _nextSweepUtc;
        // The in-authorization set is polled every second; the reflection is resolved once.
        private static FieldInfo _inAuthorizationField;
        /// <summary>
        /// Set before the lookup, so a missing field is reported once, not on every sweep.
        /// </summary>
        private static bool _inAuthorizationResolved;
        /// <summary>
        /// Identity used for lock and file names. Falls back when the combined ID is empty or
        /// throws; a token outside LockPath's character set cannot be claimed.
        /// </summary>
        internal static string SaveToken(ClientInfo client)
        {
            try { var combined = client?.InternalId?.CombinedString; if (!string.IsNullOrEmpty(combined)) return combined; } catch { }
            return PlayerResolve.SaveFileToken(client);
        }

        /// <summary>
        /// Null admits, including for a null client. Runs during login and may block up to
        /// LoginWaitBudget on another server's lock.
        /// </summary>
        internal static string LoginRejectReason(ClientInfo client)
        {
            if (client == null) return null;
            var result = Claim(client, true);
            return result.Admitted ? null : Message(result);
        }

        /// <summary>The runtime's only shared/unshared discriminator is a reparse point on the player data folder; a
        /// failed ownership mechanism on a real share must fail closed, never read as "not shared".</summary>
        internal static void OnJoinedGame(ClientInfo client)
        {
            if (client == null) return;
            try
            {
                // Unshared folders need no lock, so nothing is claimed for them.
                if (!PlayerOwnershipLease.IsShared(GameIO.GetPlayerDataDir())) return;
                // When login already claimed this token, this returns AlreadyOwned and makes this
                // client the owner.
                var result = Claim(client);
                if (result.Admitted) return;
                Log.Warning($"[CylaLix] Shared character {SaveToken(client)} reached RequestToEnterGame without ownership; disconnecting before its save loads.");
                PlayerClusterItemTranslator.ForgetSession(client);
                GameUtils.KickPlayerForClientInfo(client, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default, Message(result)));
            }
            catch (Exception ex) { Log.Warning($"[CylaLix] Shared character ownership check at enter-game: {ex.Message}"); }
        }

        /// <summary>
        /// Starts the release grace; ignored unless this client is the current owner.
        /// </summary>
        internal static void OnDisconnected(ClientInfo client)
        {
            if (client == null) return;
            try { Lease.MarkLeft(SaveToken(client), client, DateTime.UtcNow); }
            catch { }
        }

        internal static void Tick()
        {
            // Nothing held means nothing to release.
            if (Lease.Count == 0) return;
            var now = DateTime.UtcNow;
            if (now < _nextSweepUtc) return;
            _nextSweepUtc = now.AddSeconds(1);
            try
            {
                var clients = ConnectionManager.Instance?.Clients?.List;
                // Null when the auth set cannot be read. The sweep then treats holders that have
                // not left as still authorizing and keeps them.
                var authorizing = InAuthorization();
                // Clients are matched by reference against the live connection list.
                foreach (var released in Lease.Sweep(
                    now,
                    owner => owner is ClientInfo c && clients != null && clients.Contains(c),
                    owner => authorizing == null ? (bool?)null : owner is ClientInfo c && authorizing.Contains(c)))
                    Log.Out($"[CylaLix] Shared character {released} released.");
            }
            catch (Exception ex) { Log.Warning($"[CylaLix] Shared character ownership sweep: {ex.Message}"); }
        }
        /// <summary>
        /// Any exception becomes Failed, which refuses the login. Adoption failures only warn and
        /// do not undo an admission.
        /// </summary>
        private static PlayerOwnershipLease.Result Claim(ClientInfo client, bool waitForRelease = false)
        {
            PlayerOwnershipLease.Result result;
            try
            {
                var dir = GameIO.GetPlayerDataDir();
                var shared = PlayerOwnershipLease.IsShared(dir);
                var saveToken = SaveToken(client);
                result = waitForRelease
                    // Runs inside the synchronous login window, so the wait is bounded well under
                    // EntitiesGetDataSeconds rather than free-running against it.
                    ? Lease.ClaimWithWait(dir, shared, saveToken, client, LoginWaitBudget,
                        () => Log.Out($"[CylaLix] Shared character {saveToken} is owned by another cluster server; waiting for its release before refusing login."))
                    : Lease.Claim(dir, shared, saveToken, client);
                if (result.Admitted)
                {
                    // An unowned file cannot be saved by this server, so its files are adopted as soon as
                    // ownership is admitted.
                    try
                    {
                        Lease.AdoptFiles(dir, shared, saveToken,
                            name => Log.Out($"[CylaLix] Adopted shared character file {name} so this server can save it."),
                            (name, error) => Log.Warning($"[CylaLix] Could not adopt shared character file {name}: {error}"));
                    }
                    catch (Exception ex) { Log.Warning($"[CylaLix] Shared character file adoption: {ex.Message}"); }
                }
            }
            catch (Exception ex) { result = new PlayerOwnershipLease.Result(PlayerOwnershipLease.Outcome.Failed, ex.Message); }
            if (result.Value == PlayerOwnershipLease.Outcome.HeldElsewhere)
                Log.Out($"[CylaLix] Shared character {SaveToken(client)} is owned by another cluster server; login refused.");
            else if (result.Value == PlayerOwnershipLease.Outcome.Failed)
                Log.Warning($"[CylaLix] Shared character {SaveToken(client)} ownership could not be verified ({result.Detail}); login refused.");
            return result;
        }

        /// <summary>
        /// Only called for refused results; everything except HeldElsewhere gets the generic
        /// failure text.
        /// </summary>
        private static string Message(PlayerOwnershipLease.Result result) => result.Value == PlayerOwnershipLease.Outcome.HeldElsewhere
            ? PlayerOwnershipLease.HeldElsewhereMessage
            : PlayerOwnershipLease.FailedMessage;

        /// <summary>
        /// Reads the auth manager's private set by reflection; returns null when the field or
        /// instance is unavailable.
        /// </summary>
        private static HashSet<ClientInfo> InAuthorization()
        {
            if (!_inAuthorizationResolved)
            {
                _inAuthorizationResolved = true;
                _inAuthorizationField = typeof(AuthorizationManager).GetField("clientsInAuthorization",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_inAuthorizationField == null)
                    Log.Warning("[CylaLix] AuthorizationManager.clientsInAuthorization not found; a shared character refused during login stays locked until this server restarts.");
            }
            try { return _inAuthorizationField?.GetValue(AuthorizationManager.Instance) as HashSet<ClientInfo>; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Keeps this cluster's members of a shared players folder to one owner per character: a second
    /// live writer on the same <c>&lt;token&gt;.ttp</c> loads stale, and its next save overwrites progress on the
    /// server the player saves from. Ownership is an advisory lock on a sidecar file inside the share, so it covers
    /// exactly the sharers of that folder.
    /// </summary>
    /// <remarks>
    /// The sweep releases only after the player is off the connection list and has either left the game or is no
    /// longer held by the auth layer, and then only after a grace period.
    /// </remarks>
    internal sealed class PlayerOwnershipLease
    {
        /// <summary>
        /// NotShared, Acquired and AlreadyOwned admit; HeldElsewhere and Failed refuse.
        /// </summary>
        internal enum Outcome { NotShared, Acquired, AlreadyOwned, HeldElsewhere, Failed }

        internal const string HeldElsewhereMessage = "Your character is still in use on another server in this cluster. Leave that server, wait a few seconds, then reconnect.";
        internal const string FailedMessage = "This server could not confirm that your shared character is free. Try again in a moment; if this keeps happening, tell an admin.";
        /// <summary>
        /// A player who leaves keeps the lock this long, so a quick rejoin here finds it still
        /// held.
        /// </summary>
        internal static readonly TimeSpan ReleaseGrace = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan ClaimPollInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Returns the lock handle. Otherwise returns null, with contended set when another holder
        /// has the lock, or an error for any other failure.
        /// </summary>
        internal delegate IDisposable LockPrimitive(string path, out bool contended, out string error);
        internal readonly struct Result
        {
            internal Result(Outcome outcome, string detail = "") { Value = outcome; Detail = detail; }
            internal Outcome Value { get; }
            internal string Detail { get; }
            internal bool Admitted => Value == Outcome.NotShared || Value == Outcome.Acquired || Value == Outcome.AlreadyOwned;
        }

        /// <summary>
        /// Owner moves to the latest client on rejoin; ReleaseAfterUtc null means no release is
        /// pending.
        /// </summary>
        private sealed class Holding
        {
            internal Holding(object owner, IDisposable handle) { Owner = owner; Handle = handle; }
            internal object Owner;
            internal readonly IDisposable Handle;
            internal bool Left;
            internal DateTime? ReleaseAfterUtc;
        }

        private readonly LockPrimitive _lock;
        private readonly OwnershipPrimitive _fileOwnership;
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed by save token, compared exactly.
        /// </summary>
        private readonly Dictionary<string, Holding> _held = new Dictionary<string, Holding>(StringComparer.Ordinal);

        /// <summary>
        /// Null arguments select the real file lock and ownership reader.
        /// </summary>
        internal PlayerOwnershipLease(LockPrimitive primitive = null, OwnershipPrimitive fileOwnership = null)
        {
            _lock = primitive ?? OwnerFileLock.TryLock;
            _fileOwnership = fileOwnership ?? SharedCharacterFile.ReadOwnership;
        }

        // A shared folder is recognised by the reparse point (symlink) on the player data directory.
        internal static bool IsShared(string playerDir)
        {
            if (string.IsNullOrWhiteSpace(playerDir)) return false;
            try
            {
                var info = new DirectoryInfo(playerDir);
                return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0;
            }
            catch { return false; }
        }

        /// <summary>The lock file path for a save token. Null for an identity that is not a token, so a reserved
        /// file can never be locked.</summary>
        internal static string LockPath(string playerDir, string saveToken)
        {
            // Only ASCII letters, digits, '_' and '-', 1 to 128 characters, so a token cannot
            // carry a separator or dot out of the name. Token "abc" locks
            // ".cylalix-owner-abc.lock" in the player folder.
            if (string.IsNullOrEmpty(saveToken) || saveToken.Length > 128 ||
                !saveToken.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                return null;
            return Path.Combine(playerDir, ".cylalix-owner-" + saveToken + ".lock");
        }

        internal Result Claim(string playerDir, bool shared, string saveToken, object owner)
        {
            // Unshared folders are admitted without a lock.
            if (!shared) return new Result(Outcome.NotShared);
            var path = LockPath(playerDir, saveToken);
            if (path == null) return new Result(Outcome.Failed, "unrecognised save identity");
            lock (_gate)
            {
                // A token already held here goes to the new owner, and any pending release is
                // cancelled; no second lock is taken.
                if (_held.TryGetValue(saveToken, out var existing)) // rejoin inside the grace
                {
                    existing.Owner = owner;
                    existing.Left = false;
                    existing.ReleaseAfterUtc = null;
                    return new Result(Outcome.AlreadyOwned);
                }
                // Taken under _gate, so two local claims for one token cannot both reach the file
                // lock.
                var handle = _lock(path, out var contended, out var error);
                if (handle == null)
                    return contended ? new Result(Outcome.HeldElsewhere) : new Result(Outcome.Failed, error);
                _held[saveToken] = new Holding(owner, handle);
                return new Result(Outcome.Acquired);
            }
        }

        /// <summary>
        /// Claims, waiting out a lock held elsewhere within a budget the caller chose to fit inside the login window;
        /// a lock held by a player still in game times out.
        /// </summary>
        internal Result ClaimWithWait(string playerDir, bool shared, string saveToken, object owner, TimeSpan waitBudget, Action onWaiting = null)
        {
            // The budget counts from before the first attempt. With 10 s and 200 ms polls, about
            // 50 more attempts are made.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = Claim(playerDir, shared, saveToken, owner);
            // A zero or negative budget means a single attempt.
            if (result.Value != Outcome.HeldElsewhere || waitBudget <= TimeSpan.Zero) return result;
            onWaiting?.Invoke();
            do
            {
                var remaining = waitBudget - clock.Elapsed;
                if (remaining <= TimeSpan.Zero) break;
                // The last sleep is cut to the time left, so the wait does not overrun the budget.
                System.Threading.Thread.Sleep(remaining < ClaimPollInterval ? remaining : ClaimPollInterval);
                // No attempt starts once the budget is spent; the last HeldElsewhere result is
                // returned.
                if (clock.Elapsed >= waitBudget) break;
                result = Claim(playerDir, shared, saveToken, owner);
            }
            while (result.Value == Outcome.HeldElsewhere);
            return result;
        }

        internal bool IsOwnedBy(string saveToken, object owner)
        {
            lock (_gate) return _held.TryGetValue(saveToken, out var held) && held.Owner == owner;
        }

        /// <summary>
        /// Only the current owner can start a release, and only once. A stale disconnect from a
        /// replaced client does nothing, and a repeat does not push the deadline back.
        /// </summary>
        internal void MarkLeft(string saveToken, object owner, DateTime nowUtc)
        {
            lock (_gate)
            {
                if (_held.TryGetValue(saveToken, out var held) && held.Owner == owner && !held.Left)
                {
                    held.Left = true;
                    held.ReleaseAfterUtc = nowUtc + ReleaseGrace;
                }
            }
        }

        /// <summary>
        /// Releases abandoned locks. A player still on the server's connection list keeps the lock. Once a player is
        /// off the list, <c>authorizing</c> (when resolvable) decides: a client inside the server's login handshake
        /// is still admissible, so its lock is kept there too; everything else goes through the one bounded grace.
        /// </summary>
        internal string[] Sweep(DateTime nowUtc, Func<object, bool> inGame, Func<object, bool?> authorizing)
        {
            var released = new List<string>();
            lock (_gate)
            {
                // Iterates a copy, so entries can be removed inside the loop.
                foreach (var entry in _held.ToArray())
                {
                    var holding = entry.Value;
                    // A connected client keeps the lock; a deadline already set by MarkLeft is
                    // left as it is.
                    if (inGame(holding.Owner)) continue;
                    // Holders that have not left and are authorizing, or whose state is unknown,
                    // keep the lock and lose any pending deadline.
                    if (!holding.Left && authorizing(holding.Owner) != false)
                    {
                        holding.ReleaseAfterUtc = null;
                        continue;
                    }
                    // The grace starts at the first sweep that finds the holder abandoned, unless
                    // MarkLeft set it already. Example: disconnect at 0 s, released by the first
                    // sweep at or after 3 s.
                    holding.ReleaseAfterUtc ??= nowUtc + ReleaseGrace;
                    if (holding.ReleaseAfterUtc > nowUtc) continue;
                    // Dispose errors are ignored; the entry is removed regardless.
                    try { holding.Handle.Dispose(); } catch { }
                    _held.Remove(entry.Key);
                    released.Add(entry.Key);
                }
            }
            return released.ToArray();
        }

        internal int Count { get { lock (_gate) return _held.Count; } }

        // Ownership is decided by uid, not mode; the file's mode is carried over to the adopted copy.
        internal readonly struct FileOwnership
        {
            internal FileOwnership(uint uid, uint mode, ulong inode) { Uid = uid; Mode = mode; Inode = inode; }
            internal uint Uid { get; }
            internal uint Mode { get; }
            internal ulong Inode { get; }
        }
        internal delegate FileOwnership OwnershipPrimitive(string path);

        /// <summary>
        /// Makes the player's files this server's own before anything may save one. A replacement owned by this
        /// server, renamed over the original inside the shared directory, is the one durable form.
        /// </summary>
        /// <remarks>
        /// Escrow, not delete-then-move: the copy is written to a temporary file first so that a crash leaves the
        /// source in place.
        /// </remarks>
        internal void AdoptFiles(string playerDir, bool shared, string saveToken, Action<string> onAdopted = null, Action<string, string> onWarning = null)
        {
            // Only on Linux, for shared folders and a valid token.
            if (!shared || !OwnerFileLock.IsLinux || LockPath(playerDir, saveToken) == null) return;
            // Each file is handled on its own; a failure on one warns and the loop goes on.
            foreach (var suffix in new[] { ".ttp", ".ttp.bak", ".ttp.meta" })
            {
                var name = saveToken + suffix;
                string escrow = null;
                try
                {
                    var target = Path.Combine(playerDir, name);
                    if (!File.Exists(target)) continue;
                    var host = _fileOwnership(target);
                    // Files already owned by this process's uid are left alone.
                    if (host.Uid == SharedCharacterFile.CurrentUid) continue;
                    var content = File.ReadAllBytes(target);
                    // The temp file sits beside the target, so the replacement stays inside the
                    // shared directory.
                    var temp = target + ".cylalix-adopt-" + Guid.NewGuid().ToString("N");
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Set only after CreateNew succeeds, so cleanup never deletes a file this
                        // call did not create.
                        escrow = temp;
                        stream.Write(content, 0, content.Length);
                        stream.Flush(true);
                    }
                    // The original's mode is copied to the temp file before it replaces the
                    // original.
                    SharedCharacterFile.SetMode(temp, host.Mode);
                    SharedCharacterFile.Replace(temp, target);
                    // Cleared after the replace, so the adopted file is not deleted as escrow.
                    escrow = null;
                    onAdopted?.Invoke(name);
                }
                catch (Exception ex) { onWarning?.Invoke(name, ex.Message); }
                finally
                {
                    if (escrow != null)
                    {
                        try { File.Delete(escrow); }
                        catch (Exception ex) { onWarning?.Invoke(name, "temporary file cleanup: " + ex.Message); }
                    }
                }
            }
        }
    }
}
