/*
 * Keeps durable JSON receipts under a root directory, as two files per operation id: an intent
 * file written before the action runs, and a terminal file holding its response afterwards.
 * Execute returns a verified terminal if one exists. It refuses to run again once either file
 * exists, checks the admission deadline, prunes records older than 30 days, caps open operations,
 * and reserves the id by writing the intent. Only then does it call the action, outside the lock,
 * and record and read back the terminal. Each record is written once through a temp file and move,
 * and is bound to a SHA-256 fingerprint of the whole request plus an integrity hash of its body.
 * Anything unreadable or mismatched is reported as an uncertain failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    /// <summary>Durable per-world terminal receipts for non-idempotent admitted travel.</summary>
    internal sealed class BeamMeUpReceipts
    {
        /// <summary>
        /// The size limit applies both to records being written and to files being read.
        /// </summary>
        private const int MaxBytes = 32768;
        /// <summary>
        /// This limit counts intent files that have no terminal file yet, meaning operations that
        /// are reserved but not finished.
        /// </summary>
        private const int MaxOperations = 4096;
        private readonly string _root;
        private readonly object _gate = new object();

        /// <summary>
        /// The root is made absolute once, so every path built later is relative to a fixed
        /// location.
        /// </summary>
        internal BeamMeUpReceipts(string root) { _root = Path.GetFullPath(root); }

        internal BeamMeUpResponse Execute(BeamMeUpRequest request, Func<BeamMeUpResponse> invoke)
        {
            if (!Valid(request)) return Unknown(request, "beam_receipt_request_invalid");
            lock (_gate)
            {
                // A matching terminal is replayed as it is, and the action does not run again.
                var terminal = ReadRecord(Terminal(request), request);
                if (terminal != null) return Receipt(terminal, request);
                // Any file left here without a verified terminal means the action may already have
                // run, or the record is for a different request. Running again could repeat the
                // teleport, so the outcome is reported as unknown.
                if (File.Exists(Terminal(request)) || File.Exists(Intent(request)))
                    return Unknown(request, "beam_outcome_unconfirmed");
                // NotAfterUtc cannot be null here, because Valid with admission true requires a
                // UTC value.
                if (DateTime.UtcNow > request.NotAfterUtc!.Value)
                    return Unknown(request, "beam_expired_admission_evidence_unavailable");
                try
                {
                    Directory.CreateDirectory(_root);
                    Prune();
                    // The terminal path comes from cutting the ".intent.json" suffix. For example,
                    // "root/ab….intent.json" becomes "root/ab….terminal.json".
                    if (Directory.GetFiles(_root, "*.intent.json")
                            .Count(p => !File.Exists(p.Substring(0, p.Length - ".intent.json".Length) + ".terminal.json")) >= MaxOperations)
                        return Unknown(request, "beam_receipt_store_full");
                    var reserved = Document(request, null);
                    // Reading the intent back confirms that the stored bytes pass every check
                    // before the action is allowed to run.
                    if (!WriteImmutable(Intent(request), reserved) || ReadRecord(Intent(request), request) == null)
                        return Unknown(request, "beam_receipt_reservation_unconfirmed");
                }
                catch { return Unknown(request, "beam_receipt_store_unavailable"); }
            }

            BeamMeUpResponse response;
            // The action runs outside the lock so other operations are not blocked. A concurrent
            // duplicate of the same id finds the intent file already present and gets
            // beam_outcome_unconfirmed. A null result or an exception is recorded as an uncertain
            // outcome.
            try { response = invoke() ?? Unknown(request, "beam_outcome_unconfirmed"); }
            catch { response = Unknown(request, "beam_outcome_unconfirmed"); }

            lock (_gate)
            {
                // If the terminal write fails, the intent stays without a terminal, and later
                // Execute or Read calls for this id report the outcome as unconfirmed.
                if (!WriteImmutable(Terminal(request), Document(request, response)))
                    return Unknown(request, "beam_terminal_receipt_unconfirmed");
                var confirmed = ReadRecord(Terminal(request), request);
                return confirmed == null ? Unknown(request, "beam_terminal_receipt_unconfirmed") : Receipt(confirmed, request);
            }
        }

        internal BeamMeUpResponse Read(BeamMeUpRequest request)
        {
            // Read skips the admission-window check, so a receipt can still be fetched after its
            // deadline has passed.
            if (!Valid(request, false)) return Unknown(request, "beam_receipt_request_invalid");
            lock (_gate)
            {
                var body = ReadRecord(Terminal(request), request);
                return body == null ? Unknown(request, "beam_outcome_unconfirmed") : Receipt(body, request);
            }
        }

        /// <summary>
        /// The id must be exactly the lowercase 32-hex "N" form of a GUID. The round-trip
        /// comparison rejects uppercase or other spellings that parse. PlatformId must be non-blank
        /// and at most 128 characters, EntityId and Lift must be positive, and the deadline must be
        /// of UTC kind. With admission on, the deadline may be at most two minutes ahead.
        /// </summary>
        private static bool Valid(BeamMeUpRequest request, bool admission = true) =>
            request.OperationId != null && request.OperationId.Length == 32 &&
            Guid.TryParseExact(request.OperationId, "N", out var id) && id.ToString("N") == request.OperationId &&
            !string.IsNullOrWhiteSpace(request.PlatformId) && request.PlatformId.Length <= 128 &&
            request.EntityId > 0 && request.Lift > 0 && request.NotAfterUtc?.Kind == DateTimeKind.Utc &&
            (!admission || request.NotAfterUtc.Value <= DateTime.UtcNow.AddMinutes(2));
        private string Intent(BeamMeUpRequest request) => Path.Combine(_root, request.OperationId + ".intent.json");
        private string Terminal(BeamMeUpRequest request) => Path.Combine(_root, request.OperationId + ".terminal.json");
        /// <summary>
        /// The fingerprint is uppercase hex of SHA-256 over the request's compact JSON. The same id
        /// with any field changed yields a different fingerprint and so no match.
        /// </summary>
        private static string Fingerprint(BeamMeUpRequest request) =>
            Hash(JsonConvert.SerializeObject(request, Formatting.None));
        private static string Hash(string value) {
            using var hash = SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        private static JObject Document(BeamMeUpRequest request, BeamMeUpResponse response)
        {
            var body = new JObject {
                ["schemaVersion"] = 1,
                ["request"] = JObject.FromObject(request),
                ["requestFingerprint"] = Fingerprint(request),
                ["createdAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["response"] = response == null ? JValue.CreateNull() : JObject.FromObject(response)
            };
            // The integrity hash covers the compact body without the integrity field. ReadRecord
            // removes that field and hashes the body again to compare.
            body["integrity"] = Hash(body.ToString(Formatting.None));
            return body;
        }

        /// <summary>
        /// Returns null for any missing, oversized, malformed or mismatched file, and never throws.
        /// Dates are left as strings so the body serializes again to the same text for the hash
        /// check. Duplicate property names are rejected.
        /// </summary>
        private JObject ReadRecord(string path, BeamMeUpRequest request)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.Length <= 0 || file.Length > MaxBytes) return null;
                using var text = new StringReader(File.ReadAllText(path));
                using var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None };
                var body = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (body["schemaVersion"]?.Type != JTokenType.Integer || body.Value<int>("schemaVersion") != 1) return null;
                if (!(body["request"] is JObject raw) || body["requestFingerprint"]?.Type != JTokenType.String ||
                    body.Value<string>("requestFingerprint") != Fingerprint(request) ||
                    body["integrity"]?.Type != JTokenType.String) return null;
                var digest = body.Value<string>("integrity");
                body.Remove("integrity");
                if (digest != Hash(body.ToString(Formatting.None))) return null;
                // The stored request is parsed again and must pass validation without the
                // admission window. It must also fingerprint the same as the caller's request.
                var bound = raw.ToObject<BeamMeUpRequest>();
                return bound != null && Valid(bound, false) && Fingerprint(bound) == Fingerprint(request) ? body : null;
            }
            catch { return null; }
        }

        private static BeamMeUpResponse Receipt(JObject body, BeamMeUpRequest request)
        {
            // The stored response must have bool ok and sourceUncertain, an operationId equal to
            // the request's, integer x, y and z, and an error that is null or a string.
            if (!(body["response"] is JObject response) ||
                response["ok"]?.Type != JTokenType.Boolean || response["sourceUncertain"]?.Type != JTokenType.Boolean ||
                response["operationId"]?.Type != JTokenType.String || response.Value<string>("operationId") != request.OperationId ||
                new[] { "x", "y", "z" }.Any(name => response[name]?.Type != JTokenType.Integer) ||
                (response["error"]?.Type is not (JTokenType.Null or JTokenType.String)))
                return Unknown(request, "beam_terminal_receipt_untrusted");
            var ok = response.Value<bool>("ok");
            var uncertain = response.Value<bool>("sourceUncertain");
            var error = response.Value<string>("error");
            // The flags must agree: ok requires no uncertainty and no error text, and a failure
            // must carry error text.
            if ((ok && (uncertain || !string.IsNullOrWhiteSpace(error))) || (!ok && string.IsNullOrWhiteSpace(error)))
                return Unknown(request, "beam_terminal_receipt_untrusted");
            return response.ToObject<BeamMeUpResponse>() ?? Unknown(request, "beam_terminal_receipt_untrusted");
        }

        /// <summary>
        /// Writes once through a uniquely named temp file, opened with CreateNew and flushed to
        /// disk. File.Move then throws if the target already exists, so an existing record is never
        /// overwritten. On any failure, the temp file is deleted and false is returned.
        /// </summary>
        private static bool WriteImmutable(string path, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            if (bytes.Length == 0 || bytes.Length > MaxBytes) return false;
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                File.Move(temp, path);
                return true;
            }
            catch
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Deletes a terminal and its matching intent when the terminal's last write time is more
        /// than 30 days ago. An intent without a terminal is never removed here. Delete failures
        /// are ignored.
        /// </summary>
        private void Prune()
        {
            foreach (var terminal in Directory.GetFiles(_root, "*.terminal.json"))
            {
                if (File.GetLastWriteTimeUtc(terminal) >= DateTime.UtcNow.AddDays(-30)) continue;
                var intent = terminal.Substring(0, terminal.Length - ".terminal.json".Length) + ".intent.json";
                try { File.Delete(terminal); File.Delete(intent); } catch { }
            }
        }

        /// <summary>
        /// Ok is false and SourceUncertain is true, because the caller cannot tell whether the
        /// teleport happened.
        /// </summary>
        internal static BeamMeUpResponse Unknown(BeamMeUpRequest request, string error) =>
            new BeamMeUpResponse { OperationId = request.OperationId, Ok = false, SourceUncertain = true, Error = error };
    }
}
