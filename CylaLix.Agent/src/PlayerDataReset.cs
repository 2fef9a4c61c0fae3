/*
 * Runs a player-data reset in three steps (prepare, clear, release), keyed by an N-format GUID
 * operation ID, and records the step reached in a JSON receipt so that a restarted agent can
 * resume the reset or refuse to continue. Initialize loads and checks the receipt. HandleAsync
 * handles one request at a time and reads and changes the receipt under a lock it shares with
 * PlayerDataResetAdmission. While the receipt is in maintenance, TryEnterRpc returns false.
 * Prepare waits for calls admitted earlier to finish, clear archives stores and snapshot
 * directories under season-reset-backups, and release ends maintenance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CylaLix.Protocol;
namespace CylaLix.Agent
{
    /// <summary>Durable, resumable operator-approved wipe of source-root persistence and player saves.</summary>
    internal static partial class PlayerDataReset
    {
        /// <summary>
        /// This is the same object as the admission lock, so the receipt, Active and Inflight
        /// always change together.
        /// </summary>
        private static readonly object Sync = PlayerDataResetAdmission.Sync;
        /// <summary>
        /// Keeps HandleAsync to one caller at a time across its awaits, which a lock cannot span.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _folder = "";
        private static string _receiptPath = "";
        /// <summary>
        /// Maintenance is false until Initialize finds a receipt, so Active is false at first.
        /// </summary>
        private static PlayerDataResetResponse _receipt = new PlayerDataResetResponse { State = "absent" };
        public static bool Active { get { lock (Sync) { return _receipt.Maintenance; } } }
        public static void Initialize(string folder)
        {
            _folder = folder; _receipt = new PlayerDataResetResponse { State = "absent" };
            lock (Sync) PlayerDataResetAdmission.Active = false;
            _receiptPath = CylaLixPaths.DataFile(folder, "player-data-reset.json"); if (!File.Exists(_receiptPath)) return;
            // The receipt is accepted only if it has an N-format ID, a ResetAtUtc, an empty Error
            // and one of the three states, and if Maintenance is true exactly for prepared or
            // cleared. Any failure, including a JSON error, lands in the catch.
            try
            { _receipt = JsonConvert.DeserializeObject<PlayerDataResetResponse>(File.ReadAllText(_receiptPath)) ?? throw new IOException("Invalid reset receipt."); if (!Guid.TryParseExact(_receipt.OperationId, "N", out _) || _receipt.ResetAtUtc == null || _receipt.Error != "" || (_receipt.State != "prepared" && _receipt.State != "cleared" && _receipt.State != "completed") || _receipt.Maintenance != (_receipt.State == "prepared" || _receipt.State == "cleared")) throw new IOException("Invalid reset receipt."); }
            catch { _receipt = new PlayerDataResetResponse { Maintenance = true, State = "unreadable", Error = "reset_receipt_unreadable" }; }
            // An unreadable receipt leaves maintenance on, so agent calls stay refused until the
            // host is inspected.
            lock (Sync) PlayerDataResetAdmission.Active = _receipt.Maintenance;
        }
        public static async Task<PlayerDataResetResponse> HandleAsync(PlayerDataResetRequest request)
        {
            if (!Guid.TryParseExact(request.OperationId, "N", out _)) throw new ArgumentException("Invalid reset operation ID.");
            await Gate.WaitAsync();
            try
            {
                lock (Sync)
                {
                    // An unreadable receipt blocks every action, status included.
                    if (_receipt.State == "unreadable") throw new IOException("Reset receipt unreadable; inspect the host before proceeding.");
                    // Any action repeated for a completed operation returns its receipt unchanged,
                    // so a retried release is harmless.
                    if (_receipt.OperationId == request.OperationId && _receipt.State == "completed") return Copy();
                    // A status request for a different ID reports absent but still shows whether
                    // maintenance is on.
                    if (request.Action == "status") return _receipt.OperationId == request.OperationId ? Copy() : new PlayerDataResetResponse { OperationId = request.OperationId, State = "absent", Maintenance = _receipt.Maintenance };
                    // Only the operation that holds maintenance may continue, and sending the same
                    // ID resumes it.
                    if (_receipt.Maintenance && _receipt.OperationId != request.OperationId) throw new InvalidOperationException("Another reset is in progress.");
                }
                if (request.Action == "prepare")
                {
                    // When maintenance is already on, prepare skips the main-thread step and only
                    // waits, so it can be resumed after a timeout.
                    if (!Active) MainThread.Run(() => PrepareOnMainThread(request));
                    var deadline = DateTime.UtcNow.AddSeconds(40);
                    // Polls every 50 ms until Inflight reaches zero. After 40 s it throws and
                    // leaves the receipt as it was, so sending prepare again resumes the wait.
                    while (true) { lock (Sync) if (PlayerDataResetAdmission.Inflight == 0) break; if (DateTime.UtcNow > deadline) throw new TimeoutException("Waiting for earlier Agent actions; resume this reset."); await Task.Delay(50); }
                }
                else if (request.Action == "clear")
                { lock (Sync) if (_receipt.OperationId != request.OperationId || !_receipt.Maintenance) throw new InvalidOperationException("Reset is not prepared."); lock (Sync) if (PlayerDataResetAdmission.Inflight != 0) throw new InvalidOperationException("Earlier Agent actions are still running; resume prepare before clearing."); if (_receipt.State != "cleared") MainThread.Run(() => { if (SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List.Count != 0) throw new InvalidOperationException("All players must be offline."); RenteTia.Garage.GarageService.ResetPlayerData(request.OperationId, ArchiveFile); HomePoints.ResetPlayerData(); Jail.ResetPlayerData(); ChatState.ResetPlayerData(); TeleportPolicy.ResetPlayerData(); TtpScanner.ResetPlayerData(); ClaimEnforcer.ResetPlayerData(); PlayerProtectionGuard.ResetPlayerData(); foreach (var root in new[] { CylaLixPaths.DataDir(_folder), CylaLixPaths.LegacyServerRootDir(_folder) }.Distinct(StringComparer.OrdinalIgnoreCase)) foreach (var name in new[] { "player-snapshots", "resets-backup" }) ArchiveDirectory(root, name); lock (Sync) Persist(new PlayerDataResetResponse { OperationId = request.OperationId, State = "cleared", Maintenance = true, ResetAtUtc = _receipt.ResetAtUtc }); }); }
                else if (request.Action == "release") lock (Sync) { if (_receipt.OperationId != request.OperationId || _receipt.State != "cleared") throw new InvalidOperationException("Reset is not cleared."); Persist(new PlayerDataResetResponse { OperationId = request.OperationId, State = "completed", Maintenance = false, ResetAtUtc = _receipt.ResetAtUtc }); }
                else throw new ArgumentException("Invalid reset action.");
                // After prepare, clear or release, the caller gets a copy taken under Sync.
                lock (Sync) return Copy();
            }
            finally { Gate.Release(); }
        }
        /// <summary>
        /// Each field is copied into a new object, so callers cannot change the live receipt.
        /// </summary>
        private static PlayerDataResetResponse Copy() { return new PlayerDataResetResponse { OperationId = _receipt.OperationId, State = _receipt.State, Maintenance = _receipt.Maintenance, Error = _receipt.Error, ResetAtUtc = _receipt.ResetAtUtc }; }
        /// <summary>
        /// Unless the owner asked, this refuses a backup with no capture time or one captured at or
        /// before the reset. For a reset at 12:00, a backup from 11:59 is refused and one from
        /// 12:01 passes.
        /// </summary>
        internal static void ValidateImport(DateTime? capturedAt, bool ownerRequested) { lock (Sync) if (!ownerRequested && _receipt.ResetAtUtc != null && (capturedAt == null || capturedAt <= _receipt.ResetAtUtc)) throw new InvalidOperationException("Pre-season player-state backup cannot be automatically restored after a reset."); }
        /// <summary>
        /// The file is written first, so if WriteStrict throws, the in-memory receipt and Active
        /// keep their old values. Callers hold Sync.
        /// </summary>
        private static void Persist(PlayerDataResetResponse receipt) { WriteStrict(_receiptPath, JsonConvert.SerializeObject(receipt)); _receipt = receipt; PlayerDataResetAdmission.Active = receipt.Maintenance; }
        internal static void ArchiveFile(string path)
        {
            if (!File.Exists(path)) return;
            var directory = Path.Combine(CylaLixPaths.DataDir(_folder), "season-reset-backups", _receipt.OperationId);
            Directory.CreateDirectory(directory);
            // The name is the SHA-256 hex of the full path plus the file name, so files with the
            // same name from different folders do not collide.
            string name; using (var sha = SHA256.Create()) name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path)))).Replace("-", "") + "-" + Path.GetFileName(path);
            // An existing archive copy is never overwritten, so a resumed clear keeps the first
            // version archived.
            var target = Path.Combine(directory, name); if (!File.Exists(target)) File.Copy(path, target, false);
        }
        /// <summary>
        /// Empty paths are skipped and duplicates are dropped without regard to case. Each file is
        /// archived before it is overwritten.
        /// </summary>
        internal static void ReplaceStore(string json, params string[] paths) { foreach (var path in paths.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase)) { ArchiveFile(path); WriteStrict(path, json); } }
        private static void ArchiveDirectory(string root, string name)
        {
            root = Path.GetFullPath(root);
            // The resolved source must lie strictly inside root, so a name that climbs out with
            // ".." throws.
            var source = Path.GetFullPath(Path.Combine(root, name)); if (!source.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid backup directory.");
            // A missing source returns at once, so a clear resumed after an earlier move does
            // nothing here.
            if (!Directory.Exists(source)) return; var container = Path.Combine(root, "season-reset-backups", _receipt.OperationId, "directories"); Directory.CreateDirectory(container); var target = Path.Combine(container, name);
            // The directory is moved, not copied. An existing archive throws rather than being
            // merged.
            if (Directory.Exists(target)) throw new IOException("Snapshot archive already exists; inspect concurrent snapshot work before resuming."); Directory.Move(source, target);
        }
        /// <summary>
        /// Writes to a unique temp file flushed to disk, then replaces or moves it into place. The
        /// finally block removes the temp file if it is still there.
        /// </summary>
        private static void WriteStrict(string path, string json) { Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { var bytes = new UTF8Encoding(false).GetBytes(json); using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    }
    internal static class PlayerDataResetAdmission
    {
        internal static readonly object Sync = new object();
        internal static bool Active;
        /// <summary>
        /// Counts the calls admitted by TryEnterRpc. Each true return must be paired with one
        /// ExitRpc.
        /// </summary>
        internal static int Inflight;
        /// <summary>
        /// The check and the increment happen under one lock, so no call gets in after Active is
        /// set.
        /// </summary>
        public static bool TryEnterRpc() { lock (Sync) { if (Active) return false; Inflight++; return true; } }
        public static void ExitRpc() { lock (Sync) Inflight--; }
    }
}
