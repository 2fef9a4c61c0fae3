/*
 * Runs a season reset as controller calls (prepare, clear, release, plus status) and records
 * progress in a JSON receipt kept on disk across restarts. HandleAsync admits one call at a time
 * through a one-slot semaphore and reads or replaces the receipt under the lock it shares with
 * PlayerDataResetAdmission, so the receipt's Maintenance flag and the admission gate change
 * together. Prepare runs its main-thread step, then waits for requests admitted earlier to drain.
 * Clear checks that no player is connected, calls each subsystem's ResetPlayerData and moves
 * snapshot directories aside. Release ends maintenance. The receipt's reset time stays behind to
 * gate later imports of older backups.
 */
using Newtonsoft.Json;
using CylaLix.Protocol;
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
    // Season reset of player-owned state, driven by the controller in three
    // steps: prepare, clear and release. A durable receipt keeps this host in
    // maintenance mode from the start of the reset until release. Retired
    // content is archived under "season-reset-backups" rather than deleted.
    internal static partial class PlayerDataReset
    {
        /// <summary>
        /// This is the same object as the admission gate's lock, so receipt changes and the
        /// Active/Inflight fields are updated under one monitor.
        /// </summary>
        private static readonly object Sync = PlayerDataResetAdmission.Sync;
        /// <summary>
        /// Serialises HandleAsync across its awaits, which a lock statement cannot span.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _folder = "";
        private static string _receiptPath = "";
        /// <summary>
        /// The live receipt. Persist mirrors its Maintenance flag into
        /// PlayerDataResetAdmission.Active.
        /// </summary>
        private static PlayerDataResetResponse _receipt = new PlayerDataResetResponse { State = "absent" };

        public static bool Active { get { lock (Sync) return _receipt.Maintenance; } }

        /// <summary>
        /// Loads the receipt at start-up. It must run before HandleAsync, because it sets the
        /// folder and receipt path that Persist and the archive helpers use.
        /// </summary>
        public static void Initialize(string folder)
        {
            _folder = folder;
            _receipt = new PlayerDataResetResponse { State = "absent" };
            // Admission opens first. If a receipt file exists, the last line closes it again when
            // that receipt is in maintenance.
            lock (Sync) PlayerDataResetAdmission.Active = false;
            _receiptPath = CylaLixPaths.DataFile(folder, "player-data-reset.json");
            if (!File.Exists(_receiptPath)) return;
            try
            {
                _receipt = JsonConvert.DeserializeObject<PlayerDataResetResponse>(
                    File.ReadAllText(_receiptPath)) ?? throw new IOException("Invalid reset receipt.");
                // A receipt is accepted only if it is self-consistent: a format-N operation ID, a
                // reset time, no error, a known state, and Maintenance true exactly for prepared
                // and cleared. For example, completed with Maintenance true is rejected.
                if (!Guid.TryParseExact(_receipt.OperationId, "N", out _) ||
                    _receipt.ResetAtUtc == null ||
                    _receipt.Error != "" ||
                    (_receipt.State != "prepared" && _receipt.State != "cleared" &&
                     _receipt.State != "completed") ||
                    _receipt.Maintenance !=
                        (_receipt.State == "prepared" || _receipt.State == "cleared"))
                    throw new IOException("Invalid reset receipt.");
            }
            catch
            {
                // Unknown state while a receipt exists: stay in maintenance
                // until the host has been inspected.
                _receipt = new PlayerDataResetResponse
                {
                    Maintenance = true,
                    State = "unreadable",
                    Error = "reset_receipt_unreadable"
                };
            }
            // Mirrors the loaded or fallback receipt into the admission gate; the unreadable
            // fallback keeps new requests out.
            lock (Sync) PlayerDataResetAdmission.Active = _receipt.Maintenance;
        }
        /// <summary>
        /// Repeating a step with the same operation ID resumes it. A completed operation returns
        /// its receipt, prepare waits for the drain again, and clear skips its work once cleared.
        /// </summary>
        public static async Task<PlayerDataResetResponse> HandleAsync(PlayerDataResetRequest request)
        {
            // Format N is 32 hex digits with no dashes, the same form Initialize requires of a
            // stored receipt.
            if (!Guid.TryParseExact(request.OperationId, "N", out _))
                throw new ArgumentException("Invalid reset operation ID.");
            await Gate.WaitAsync();
            try
            {
                // Only Initialize replaces the unreadable state, so every action, status included,
                // fails until then.
                lock (Sync) if (_receipt.State == "unreadable") {
                        throw new IOException("Reset receipt unreadable; inspect the host before proceeding."); }
                lock (Sync)
                {
                    if (_receipt.OperationId == request.OperationId && _receipt.State == "completed") return Copy();
                    // Status for another operation reports absent, but still shows whether this
                    // host is in maintenance.
                    if (request.Action == "status") return _receipt.OperationId == request.OperationId ? Copy() : new PlayerDataResetResponse { OperationId = request.OperationId, State = "absent", Maintenance = _receipt.Maintenance };
                    // While in maintenance for one operation, the host refuses every other
                    // operation ID.
                    if (_receipt.Maintenance && _receipt.OperationId != request.OperationId) throw new InvalidOperationException("Another reset is in progress.");
                }
                if (request.Action == "prepare")
                {
                    // The main-thread step is skipped when the host is already in maintenance, so
                    // a repeated prepare goes straight to the wait.
                    if (!Active) MainThread.Run(() => PrepareOnMainThread(request));
                    // Wait until the requests admitted before maintenance
                    // began have finished.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(40);
                    while (true) { lock (Sync) if (PlayerDataResetAdmission.Inflight == 0) break;
                        // After 40 seconds the call fails. A repeated prepare with the same ID
                        // then waits again.
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("Waiting for earlier Agent actions; resume this reset.");
                        // Polls every 50 ms. Sync is released between checks so ExitRpc can
                        // decrement Inflight.
                        await Task.Delay(50); }
                }
                else if (request.Action == "clear")
                {
                    // Clear needs this operation's receipt in maintenance, which a valid receipt
                    // has only in the prepared or cleared state.
                    lock (Sync) if (_receipt.OperationId != request.OperationId || !_receipt.Maintenance) throw new InvalidOperationException("Reset is not prepared.");
                    // Checked here as well, because clear may follow a prepare whose wait timed
                    // out.
                    lock (Sync) if (PlayerDataResetAdmission.Inflight != 0) throw new InvalidOperationException("Earlier Agent actions are still running; resume prepare before clearing.");
                    // Once cleared, the work is skipped, so repeating clear only returns the
                    // receipt.
                    if (_receipt.State != "cleared") MainThread.Run(() =>
                    {
                        // Runs on the main thread, before any store is touched; any connected
                        // client aborts clear.
                        if (ConnectionManager.Instance.Clients.List.Count != 0) throw new InvalidOperationException("All players must be offline.");
                        // The garage store receives the operation ID and ArchiveFile as a
                        // callback.
                        RenteTia.Garage.GarageService.ResetPlayerData(request.OperationId,
                            ArchiveFile);
                        HomePoints.ResetPlayerData();
                        Jail.ResetPlayerData();
                        ChatState.ResetPlayerData();
                        TeleportPolicy.ResetPlayerData();
                        TtpScanner.ResetPlayerData();
                        ClaimEnforcer.ResetPlayerData();
                        PlayerProtectionGuard.ResetPlayerData();
                        // Snapshot directories are moved aside, never deleted.
                        foreach (string server in new[] { CylaLixPaths.DataDir(_folder), CylaLixPaths.LegacyServerRootDir(_folder) }.Distinct(StringComparer.OrdinalIgnoreCase))
                            foreach (string purge in new[] { "player-snapshots", "resets-backup" }) ArchiveDirectory(server, purge);
                        // The cleared receipt is written only after every step above succeeded,
                        // and it carries over the existing ResetAtUtc. A failure part-way leaves
                        // the earlier receipt, so clear can be repeated: ArchiveFile keeps
                        // existing copies, and already moved directories are skipped as missing.
                        lock (Sync) Persist(new PlayerDataResetResponse { OperationId = request.OperationId, State = "cleared", Maintenance = true, ResetAtUtc = _receipt.ResetAtUtc });
                    });
                }
                else if (request.Action == "release")
                {
                    lock (Sync)
                    {
                        // Release is accepted only from cleared. The completed receipt keeps
                        // ResetAtUtc for ValidateImport.
                        if (_receipt.OperationId != request.OperationId || _receipt.State != "cleared") throw new InvalidOperationException("Reset is not cleared.");
                        Persist(new PlayerDataResetResponse { OperationId = request.OperationId, State = "completed",
                            Maintenance = false, ResetAtUtc = _receipt.ResetAtUtc });
                    }
                }
                else throw new ArgumentException("Invalid reset action.");
                lock (Sync) return Copy();
            }
            finally { Gate.Release(); }
        }
        /// <summary>
        /// A field-by-field copy, so a returned response never aliases the live receipt. Callers
        /// hold Sync.
        /// </summary>
        private static PlayerDataResetResponse Copy() => new PlayerDataResetResponse
        {
            OperationId = _receipt.OperationId,
            State = _receipt.State,
            Maintenance = _receipt.Maintenance,
            Error = _receipt.Error,
            ResetAtUtc = _receipt.ResetAtUtc
        };

        // A backup captured before the last reset is only restored on the
        // owner's explicit request.
        internal static void ValidateImport(DateTime? capturedAt, bool ownerRequested)
        {
            lock (Sync)
            {
                // Once a reset time T is recorded, a backup captured at T or earlier, or with no
                // capture time, is refused unless the owner asked for it. A capture after T
                // passes. With no reset recorded, every import passes.
                if (!ownerRequested && _receipt.ResetAtUtc != null &&
                    (capturedAt == null || capturedAt <= _receipt.ResetAtUtc))
                    throw new InvalidOperationException(
                        "Pre-season player-state backup cannot be automatically restored after a reset.");
            }
        }

        /// <summary>
        /// Callers hold Sync. The file is written first, so a failed write leaves the in-memory
        /// receipt and the admission flag unchanged.
        /// </summary>
        private static void Persist(PlayerDataResetResponse receipt)
        {
            WriteStrict(_receiptPath, JsonConvert.SerializeObject(receipt));
            _receipt = receipt;
            // Publish the receipt's maintenance state to the admission gate.
            PlayerDataResetAdmission.Active = receipt.Maintenance;
        }

        /// <summary>
        /// Copies a store file into season-reset-backups/&lt;operation ID&gt; under the data
        /// directory. A missing file is skipped.
        /// </summary>
        internal static void ArchiveFile(string path)
        {
            if (!File.Exists(path)) return;
            string dest = Path.Combine(CylaLixPaths.DataDir(_folder),
                "season-reset-backups", _receipt.OperationId);
            Directory.CreateDirectory(dest);
            // Full-path digest prefix: stores in different directories share
            // file names.
            string key;
            // The backup name is the uppercase hex SHA-256 of the full path (64 digits), a dash,
            // then the file name, so same-named files from different directories do not collide.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(Path.GetFullPath(path)))).Replace("-", "")
                    + "-" + Path.GetFileName(path);
            string target = Path.Combine(dest, key);
            // Never overwrite a copy an interrupted run already made.
            if (!File.Exists(target)) File.Copy(path, target, overwrite: false);
        }

        /// <summary>
        /// Each distinct non-empty path is archived and then rewritten with the same JSON. Paths
        /// differing only in case are handled once.
        /// </summary>
        internal static void ReplaceStore(string json, params string[] paths)
        {
            foreach (string path in paths.Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ArchiveFile(path);
                WriteStrict(path, json);
            }
        }

        private static void ArchiveDirectory(string root, string name)
        {
            // Both paths are normalised, so the prefix check compares resolved locations.
            root = Path.GetFullPath(root);
            string source = Path.GetFullPath(Path.Combine(root, name));
            // Rejects a name that resolves outside root, such as one containing "..". The appended
            // separator keeps root /data from matching /database.
            if (!source.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid backup directory.");
            // A missing directory is skipped, which also lets a repeated clear pass after an
            // earlier move.
            if (!Directory.Exists(source)) return;
            string destinationRoot = Path.Combine(root, "season-reset-backups",
                _receipt.OperationId, "directories");
            Directory.CreateDirectory(destinationRoot);
            string destination = Path.Combine(destinationRoot, name);
            if (Directory.Exists(destination)) throw new IOException(
                "Snapshot archive already exists; inspect concurrent snapshot work before resuming.");
            // The directory is moved rather than copied; its content lives on under the same
            // root's backup folder.
            Directory.Move(source, destination);
        }

        /// <summary>
        /// Writes a uniquely named temporary file beside the target, flushes it to disk, then swaps
        /// it in, so the target holds either the old or the new content. The finally block removes
        /// the temporary file if the swap did not happen.
        /// </summary>
        private static void WriteStrict(string path, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                using (var stream = new FileStream(replacement, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) flushes OS buffers to disk before the swap.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so a first write uses Move instead.
                if (File.Exists(path))
                    File.Replace(replacement, path, null);
                else File.Move(replacement, path);
            }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
        }
    }
}
