using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Durable receipts for arena horde spawns. One receipt per operation id and world
    /// fingerprint: a repeated request with the same id replays the stored response instead of
    /// spawning a second horde.
    /// </summary>
    internal sealed class FightArenaSpawnReceiptLedger
    {
        /// <summary>Receipts above this size are neither written nor trusted on read.</summary>
        private const int MaxBytes = 65536;
        private readonly string _root;
        private readonly Func<DateTime> _utcNow;
        private readonly int _capacity;
        private readonly object _gate = new object();

        /// <summary>
        /// utcNow may be null for the system clock. capacity bounds the receipts kept per world;
        /// the oldest are pruned first.
        /// </summary>
        internal FightArenaSpawnReceiptLedger(string directory, Func<DateTime> utcNow, int capacity)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("directory required", nameof(directory));
            _root = Path.GetFullPath(directory);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _capacity = Math.Max(1, capacity);
        }

        /// <summary>
        /// A request without an operation id is spawned as it comes, with no receipt. With an id,
        /// an intent is written first and the final response after the spawn; an intent without a
        /// final receipt means the outcome is unknown, so the spawn is never run twice for one id.
        /// </summary>
        internal SpawnHordeResponse Execute(SpawnHordeRequest request, string worldFingerprint, Func<SpawnHordeResponse> spawn)
        {
            if (request == null) return new SpawnHordeResponse { Error = "request required" };
            string operationId = (request.OperationId ?? "").Trim();
            if (operationId.Length == 0) return spawn() ?? new SpawnHordeResponse { Error = "no spawn result" };
            if (!ValidId(operationId)) return new SpawnHordeResponse { Error = "invalid operationId" };
            if (string.IsNullOrWhiteSpace(worldFingerprint)) return new SpawnHordeResponse { Error = "world identity unavailable; spawn refused" };
            string fingerprint = Fingerprint(request);
            string dir = WorldDir(worldFingerprint);
            string intent = Path.Combine(dir, operationId + ".intent.json");
            string terminal = Path.Combine(dir, operationId + ".terminal.json");
            lock (_gate)
            {
                try
                {
                    var stored = ReadRecord(terminal);
                    if (stored != null)
                    {
                        if (stored.Value<string>("fingerprint") != fingerprint)
                            return new SpawnHordeResponse { Error = "operationId was already used for a different spawn" };
                        return stored["response"]?.ToObject<SpawnHordeResponse>() ?? Unconfirmed();
                    }
                    if (File.Exists(terminal) || File.Exists(intent)) return Unconfirmed();
                    Directory.CreateDirectory(dir);
                    Prune(dir);
                    WriteImmutable(intent, Document(operationId, worldFingerprint, fingerprint, null));
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] Fight arena receipt store: " + ex.Message);
                    return new SpawnHordeResponse { Error = "spawn receipt store unavailable" };
                }
            }

            SpawnHordeResponse response;
            try { response = spawn() ?? Unconfirmed(); }
            catch (Exception ex) { Log.Warning("[CylaLix] spawn_horde: " + ex.Message); response = Unconfirmed(); }

            lock (_gate)
            {
                try { WriteImmutable(terminal, Document(operationId, worldFingerprint, fingerprint, response)); }
                catch (Exception ex) { Log.Warning("[CylaLix] Fight arena terminal receipt: " + ex.Message); }
            }
            return response;
        }

        private static SpawnHordeResponse Unconfirmed()
        {
            return new SpawnHordeResponse { Error = "spawn outcome unconfirmed for this operationId; do not resubmit it as a new spawn" };
        }

        /// <summary>Letters, digits, '-' and '_' only, up to 128 characters, so the id is a safe file name.</summary>
        private static bool ValidId(string id)
        {
            return id.Length <= 128 && id.All(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_');
        }

        private string WorldDir(string worldFingerprint)
        {
            return Path.Combine(_root, SupplyRelayOperation.Hash(worldFingerprint));
        }

        private static string Fingerprint(SpawnHordeRequest r)
        {
            return SupplyRelayOperation.Hash(string.Join("\n", r.X, r.Z, r.Count, r.Radius, r.EntityClass ?? "", r.OperationId ?? ""));
        }

        private JObject Document(string operationId, string world, string fingerprint, SpawnHordeResponse response)
        {
            var body = new JObject
            {
                ["schemaVersion"] = 1,
                ["operationId"] = operationId,
                ["world"] = world,
                ["fingerprint"] = fingerprint,
                ["writtenAtUtc"] = _utcNow().ToString("o")
            };
            if (response != null) body["response"] = JObject.FromObject(response);
            return body;
        }

        private static JObject ReadRecord(string path)
        {
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            if (info.Length > MaxBytes) return null;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
                {
                    var body = JObject.Load(reader);
                    return body.Value<int>("schemaVersion") == 1 ? body : null;
                }
            }
            catch { return null; }
        }

        private static void WriteImmutable(string path, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            if (bytes.Length > MaxBytes) throw new IOException("Spawn receipt exceeds the record limit.");
            // CreateNew fails if the file exists, so a receipt is never overwritten.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Keeps at most capacity operations in a world folder; the oldest finished ones go first.
        /// An intent without its terminal receipt is kept, since its outcome is still unknown.
        /// </summary>
        private void Prune(string dir)
        {
            var terminals = new DirectoryInfo(dir).GetFiles("*.terminal.json").OrderBy(f => f.LastWriteTimeUtc).ToList();
            int excess = terminals.Count - (_capacity - 1);
            for (int i = 0; i < excess; i++)
            {
                string id = terminals[i].Name.Substring(0, terminals[i].Name.Length - ".terminal.json".Length);
                try
                {
                    File.Delete(Path.Combine(dir, id + ".intent.json"));
                    terminals[i].Delete();
                }
                catch { }
            }
        }
    }
}
