using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>
    /// Disk journal of Blood Moon reward checkpoints, built like <see cref="AgentAuditJournal"/>:
    /// checkpoints are queued in memory, persisted one file each by <see cref="RunAsync"/>, and
    /// handed to the service through <c>bloodmoon_journal</c> until it acknowledges them by id
    /// and fingerprint. The last observation of the night tracker rides along in the status.
    /// </summary>
    internal sealed class AgentBloodmoonJournal
    {
        private const int MaxRecords = 512, MaxRecordBytes = 512 * 1024, MaxPending = 32;
        private const int BatchRecords = 16, BatchBytes = 1024 * 1024;
        private const long MaxBytes = 32L * 1024 * 1024;

        private sealed class Stored
        {
            public string Authority { get; set; } = "";
            public string Id { get; set; } = "";
            public string Fingerprint { get; set; } = "";
            public BloodmoonRewardCheckpoint Checkpoint { get; set; } = new BloodmoonRewardCheckpoint();
            [JsonIgnore] public int Bytes { get; set; }
        }

        private readonly string _root, _authority;
        private readonly object _gate = new object();
        private readonly Queue<Stored> _pending = new Queue<Stored>();
        private readonly Queue<(BloodmoonJournalRequest, TaskCompletionSource<BloodmoonJournalBatch>)> _requests =
            new Queue<(BloodmoonJournalRequest, TaskCompletionSource<BloodmoonJournalBatch>)>();
        private readonly Dictionary<string, Stored> _records = new Dictionary<string, Stored>(StringComparer.Ordinal);
        /// <summary>Capacity one with DropWrite merges any number of wake signals into one.</summary>
        private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
        private BloodmoonObservationStatus _observation = new BloodmoonObservationStatus();
        private long _drops, _errors, _bytes;
        private bool _available;
        private DateTime _lastLoadAttempt;
        private FileStream _writerLease;

        /// <summary>The authority is kept only as its hash, which stored rows are compared against.</summary>
        internal AgentBloodmoonJournal(string root, string authority)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("Journal root required", nameof(root));
            _root = Path.GetFullPath(root);
            _authority = AgentAuditJournal.Hash(authority ?? "");
        }

        /// <summary>
        /// Queues a copy of the checkpoint for persistence. A checkpoint without world epoch, boot
        /// id or phase, one over the size limit, or one past 32 waiting rows is counted as a drop.
        /// </summary>
        internal bool TryWrite(BloodmoonRewardCheckpoint checkpoint)
        {
            if (checkpoint == null || string.IsNullOrEmpty(checkpoint.WorldEpoch)
                || string.IsNullOrEmpty(checkpoint.BootId) || string.IsNullOrEmpty(checkpoint.Phase))
            {
                lock (_gate) _drops++;
                return false;
            }
            var copy = JsonConvert.DeserializeObject<BloodmoonRewardCheckpoint>(JsonConvert.SerializeObject(checkpoint));
            var row = new Stored
            {
                Authority = _authority,
                Id = Guid.NewGuid().ToString("N"),
                Fingerprint = AgentAuditJournal.Hash(JsonConvert.SerializeObject(copy)),
                Checkpoint = copy,
            };
            row.Bytes = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(row));
            lock (_gate)
            {
                if (row.Bytes > MaxRecordBytes || _pending.Count >= MaxPending)
                {
                    _drops++;
                    return false;
                }
                _pending.Enqueue(row);
            }
            _wake.Writer.TryWrite(true);
            return true;
        }

        /// <summary>Keeps the latest observation for the status.</summary>
        internal void Observe(BloodmoonObservationStatus observation)
        {
            var copy = observation == null
                ? new BloodmoonObservationStatus()
                : JsonConvert.DeserializeObject<BloodmoonObservationStatus>(JsonConvert.SerializeObject(observation));
            lock (_gate) _observation = copy;
        }

        /// <summary>
        /// Queues the exchange for the journal loop. At most 32 well-formed acknowledgments are
        /// accepted. While the journal is unavailable, or 32 requests wait, the caller gets a
        /// status-only batch at once.
        /// </summary>
        internal Task<BloodmoonJournalBatch> ExchangeAsync(BloodmoonJournalRequest request)
        {
            if (request?.Acknowledge == null || request.Acknowledge.Length > 32
                || request.Acknowledge.Any(a => a == null || !Guid.TryParseExact(a.Id, "N", out _)
                    || a.Fingerprint == null || a.Fingerprint.Length != 64))
                throw new ArgumentException("Invalid bounded Blood Moon acknowledgments");
            var completion = new TaskCompletionSource<BloodmoonJournalBatch>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (!_available || _requests.Count >= 32)
                {
                    _wake.Writer.TryWrite(true);
                    return Task.FromResult(new BloodmoonJournalBatch { Status = Status() });
                }
                _requests.Enqueue((JsonConvert.DeserializeObject<BloodmoonJournalRequest>(JsonConvert.SerializeObject(request)), completion));
            }
            _wake.Writer.TryWrite(true);
            return completion.Task;
        }

        /// <summary>
        /// Loads the journal, then persists waiting rows and answers queued exchanges on each wake.
        /// A failed load is retried at most once a minute. On exit the journal becomes unavailable,
        /// rows not yet persisted count as drops and waiting exchanges are cancelled.
        /// </summary>
        internal async Task RunAsync(CancellationToken ct)
        {
            try
            {
                Load();
                _wake.Writer.TryWrite(true);
                while (await _wake.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    while (_wake.Reader.TryRead(out _)) { }
                    ct.ThrowIfCancellationRequested();
                    if (!_available && _lastLoadAttempt < DateTime.UtcNow.AddMinutes(-1)) Load();
                    while (true)
                    {
                        Stored row;
                        lock (_gate)
                        {
                            if (!_available || _pending.Count == 0) break;
                            row = _pending.Dequeue();
                        }
                        Persist(row);
                    }
                    while (true)
                    {
                        (BloodmoonJournalRequest request, TaskCompletionSource<BloodmoonJournalBatch> completion) item;
                        lock (_gate)
                        {
                            if (_requests.Count == 0) break;
                            item = _requests.Dequeue();
                        }
                        try { item.completion.TrySetResult(Exchange(item.request)); }
                        catch (Exception ex)
                        {
                            lock (_gate) _errors++;
                            item.completion.TrySetException(ex);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            finally
            {
                lock (_gate)
                {
                    _available = false;
                    _drops += _pending.Count;
                    _pending.Clear();
                    while (_requests.Count > 0) _requests.Dequeue().Item2.TrySetCanceled();
                }
                _writerLease?.Dispose();
                _writerLease = null;
            }
        }

        private BloodmoonJournalStatus Status()
        {
            lock (_gate)
                return new BloodmoonJournalStatus
                {
                    Available = _available,
                    Pending = _pending.Count,
                    Stored = _records.Values.Count(x => x.Authority == _authority),
                    AdmissionDrops = _drops,
                    StorageErrors = _errors,
                    Observation = JsonConvert.DeserializeObject<BloodmoonObservationStatus>(JsonConvert.SerializeObject(_observation)),
                };
        }

        /// <summary>
        /// Takes the writer lease (a second writer fails here and the journal stays unavailable),
        /// removes temp files of interrupted writes and reads every stored row. A row that does not
        /// parse or whose fingerprint no longer matches its checkpoint is counted as an error and
        /// left alone.
        /// </summary>
        private void Load()
        {
            _lastLoadAttempt = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(_root);
                _writerLease?.Dispose();
                _writerLease = new FileStream(Path.Combine(_root, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                foreach (var temp in Directory.EnumerateFiles(_root, "*.bloodmoon.json.tmp"))
                {
                    File.Delete(temp);
                    lock (_gate) _errors++;
                }
                lock (_gate) { _records.Clear(); _bytes = 0; }
                foreach (var path in Directory.EnumerateFiles(_root, "*.bloodmoon.json").Take(MaxRecords))
                {
                    var info = new FileInfo(path);
                    try
                    {
                        if (info.Length > MaxRecordBytes) throw new InvalidDataException("record too large");
                        var row = JsonConvert.DeserializeObject<Stored>(File.ReadAllText(path, Encoding.UTF8));
                        if (row == null || !Valid(row) || Path.GetFileName(path) != row.Id + ".bloodmoon.json")
                            throw new InvalidDataException("invalid record");
                        row.Bytes = (int)info.Length;
                        lock (_gate) { _records[row.Id] = row; _bytes += row.Bytes; }
                    }
                    catch { lock (_gate) _errors++; }
                }
                lock (_gate) _available = true;
            }
            catch (Exception ex)
            {
                _writerLease?.Dispose();
                _writerLease = null;
                lock (_gate) { _available = false; _errors++; }
                Log.Warning("[CylaLix] Blood Moon journal unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Written to a new temp file, flushed and moved into place, so a crash leaves no record or
        /// a complete one. A full journal counts the row as a drop.
        /// </summary>
        private void Persist(Stored row)
        {
            lock (_gate)
            {
                if (_records.Count >= MaxRecords || _bytes + row.Bytes > MaxBytes)
                {
                    _drops++;
                    return;
                }
            }
            string path = FilePath(row.Id), temporary = path + ".tmp";
            try
            {
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(row));
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                File.Move(temporary, path);
                row.Bytes = data.Length;
                lock (_gate) { _records[row.Id] = row; _bytes += row.Bytes; }
            }
            catch
            {
                lock (_gate) { _errors++; _drops++; }
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the acknowledged rows (an ack that matches no row of this authority with that
        /// fingerprint is skipped), then returns the oldest remaining rows, at most 16 or 1 MiB.
        /// </summary>
        private BloodmoonJournalBatch Exchange(BloodmoonJournalRequest request)
        {
            foreach (var ack in request.Acknowledge)
            {
                Stored row;
                lock (_gate)
                {
                    if (!_records.TryGetValue(ack.Id, out row) || row.Authority != _authority || row.Fingerprint != ack.Fingerprint)
                        continue;
                }
                File.Delete(FilePath(row.Id));
                lock (_gate) { _records.Remove(row.Id); _bytes -= row.Bytes; }
            }
            var records = new List<BloodmoonJournalRecord>();
            int bytes = 0;
            lock (_gate)
            {
                foreach (var row in _records.Values.Where(x => x.Authority == _authority)
                    .OrderBy(x => x.Checkpoint.CapturedAtUnixMs).ThenBy(x => x.Id, StringComparer.Ordinal))
                {
                    if (records.Count >= BatchRecords || bytes + row.Bytes > BatchBytes) break;
                    records.Add(new BloodmoonJournalRecord
                    {
                        Id = row.Id,
                        Fingerprint = row.Fingerprint,
                        Checkpoint = JsonConvert.DeserializeObject<BloodmoonRewardCheckpoint>(JsonConvert.SerializeObject(row.Checkpoint)),
                    });
                    bytes += row.Bytes;
                }
            }
            return new BloodmoonJournalBatch { Records = records.ToArray(), Status = Status() };
        }

        private string FilePath(string id) => Path.Combine(_root, id + ".bloodmoon.json");

        private static bool Valid(Stored row) =>
            row.Authority?.Length == 64 && row.Fingerprint?.Length == 64 && row.Checkpoint != null
            && Guid.TryParseExact(row.Id, "N", out var guid) && row.Id == guid.ToString("N")
            && row.Fingerprint == AgentAuditJournal.Hash(JsonConvert.SerializeObject(row.Checkpoint));
    }
}
