using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>
    /// Backups of players' save files (the <c>&lt;stem&gt;.*</c> files in the player folder).
    /// A snapshot is taken when a player leaves and by the import sweep; an admin restores one
    /// with player_snapshot_restore, and the outcome is kept as a receipt per operation id.
    ///
    /// Layout under the agent data folder:
    ///   player-snapshots/&lt;stem&gt;/&lt;snapshotId&gt;/  copies of the files + snapshot.json
    ///   player-snapshot-receipts/&lt;operationId&gt;.json     restore receipts
    ///
    /// While a restore runs for a player, that player cannot log in or spawn; a restore is
    /// refused while the player is online or in the middle of a login.
    /// </summary>
    public static class PlayerSnapshotManager
    {
        /// <summary>Snapshot metadata (snapshot.json).</summary>
        private sealed class Meta
        {
            [JsonProperty("snapshotId")] public string SnapshotId { get; set; } = "";
            [JsonProperty("platformId")] public string PlatformId { get; set; } = "";
            [JsonProperty("reason")] public string Reason { get; set; } = "";
            [JsonProperty("capturedAtUtc")] public DateTime CapturedAtUtc { get; set; }
            [JsonProperty("files")] public List<string> Files { get; set; } = new List<string>();
        }

        /// <summary>Snapshots kept per player; older ones are pruned at startup maintenance.</summary>
        private const int KeepPerPlayer = 20;
        /// <summary>Wait after a logout so the game has written the save before it is copied.</summary>
        private const int LogoutDelayMs = 3000;

        private static readonly object _sync = new object();
        private static readonly HashSet<string> _restoring = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _admitting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string Root => Path.Combine(CylaLixPaths.DataDir(AgentMod.ResolveModFolder()), "player-snapshots");
        private static string ReceiptDir => Path.Combine(CylaLixPaths.DataDir(AgentMod.ResolveModFolder()), "player-snapshot-receipts");

        // ---- login gates ---------------------------------------------------

        private static IEnumerable<string> Keys(ClientInfo client) => new[]
        {
            client?.PlatformId?.CombinedString, client?.PlatformId?.ReadablePlatformUserIdentifier,
            client?.CrossplatformId?.CombinedString, client?.CrossplatformId?.ReadablePlatformUserIdentifier,
        }.Where(k => !string.IsNullOrEmpty(k));

        /// <summary>True while a restore runs for this player.</summary>
        public static bool LoginBlocked(ClientInfo client)
        {
            if (client == null) return false;
            lock (_sync) return Keys(client).Any(_restoring.Contains);
        }

        /// <summary>
        /// Marks the player as logging in, so no restore can start until the disconnect handler
        /// completes the admission. False when a restore started in between.
        /// </summary>
        public static bool TryBeginLoginAdmission(ClientInfo client)
        {
            if (client == null) return true;
            lock (_sync)
            {
                if (Keys(client).Any(_restoring.Contains)) return false;
                foreach (string k in Keys(client)) _admitting.Add(k);
                return true;
            }
        }

        public static void CompleteLoginAdmission(ClientInfo client)
        {
            if (client == null) return;
            lock (_sync) foreach (string k in Keys(client)) _admitting.Remove(k);
        }

        /// <summary>Kicks a player whose save is being restored; true when the spawn was refused.</summary>
        public static bool RejectSpawnIfBlocked(ClientInfo client)
        {
            if (!LoginBlocked(client)) return false;
            try
            {
                GameUtils.KickPlayerForClientInfo(client, new GameUtils.KickPlayerData(GameUtils.EKickReason.ManualKick, 0, default,
                    "Your player save is being restored by an administrator. Please reconnect in a moment."));
            }
            catch (Exception ex) { Log.Warning("[CylaLix] snapshot spawn kick: " + ex.Message); }
            return true;
        }

        // ---- capture -------------------------------------------------------

        private static string Stem(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) return null;
            string dir = GameIO.GetPlayerDataDir();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            if (File.Exists(Path.Combine(dir, platformId + ".ttp"))) return platformId;
            // A bare id also matches a stem that carries a platform prefix ("Steam_123" for "123").
            foreach (string f in Directory.GetFiles(dir, "*.ttp"))
            {
                string stem = Path.GetFileNameWithoutExtension(f);
                int us = stem.IndexOf('_');
                if (string.Equals(us > 0 ? stem.Substring(us + 1) : stem, platformId, StringComparison.OrdinalIgnoreCase)) return stem;
            }
            return null;
        }

        private static string[] SaveFiles(string stem)
        {
            string dir = GameIO.GetPlayerDataDir();
            return Directory.GetFiles(dir, stem + ".*").Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(f).StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>Copies the player's save files into a new snapshot; null when there is no save.</summary>
        private static Meta Capture(string platformId, string reason)
        {
            string stem = Stem(platformId);
            if (stem == null) return null;
            string[] files = SaveFiles(stem);
            if (files.Length == 0) return null;
            DateTime now = DateTime.UtcNow;
            string id = now.ToString("yyyyMMdd'T'HHmmssfff'Z'") + "-" + reason;
            string dest = Path.Combine(Root, stem, id);
            Directory.CreateDirectory(dest);
            var meta = new Meta { SnapshotId = id, PlatformId = stem, Reason = reason, CapturedAtUtc = now };
            foreach (string f in files)
            {
                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
                meta.Files.Add(Path.GetFileName(f));
            }
            File.WriteAllText(Path.Combine(dest, "snapshot.json"), JsonConvert.SerializeObject(meta, Formatting.Indented));
            return meta;
        }

        /// <summary>
        /// Takes a snapshot of a leaving player's save once the game has written it; on shutdown
        /// it is taken at once, because a delayed task would not run.
        /// </summary>
        public static void QueueLogoutSnapshot(ClientInfo client, bool gameShuttingDown)
        {
            string platformId = PlayerResolve.SaveFileToken(client);
            if (string.IsNullOrEmpty(platformId)) return;
            lock (_sync) if (_restoring.Contains(platformId)) return;
            if (gameShuttingDown) { CaptureLogged(platformId, "logout"); return; }
            Task.Run(async () =>
            {
                await Task.Delay(LogoutDelayMs).ConfigureAwait(false);
                CaptureLogged(platformId, "logout");
            });
        }

        private static void CaptureLogged(string platformId, string reason)
        {
            try
            {
                var meta = Capture(platformId, reason);
                if (meta != null) Log.Out("[CylaLix] player snapshot " + meta.SnapshotId + " taken for " + meta.PlatformId);
            }
            catch (Exception ex) { Log.Warning("[CylaLix] player snapshot (" + platformId + "): " + ex.Message); }
        }

        /// <summary>
        /// At game start: a restore receipt still "running" was cut off by the restart and is
        /// marked failed, and each player's snapshots beyond the newest 20 are deleted.
        /// </summary>
        public static void QueueStartupMaintenance()
        {
            Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(ReceiptDir))
                        foreach (string file in Directory.GetFiles(ReceiptDir, "*.json"))
                        {
                            var r = JsonConvert.DeserializeObject<PlayerSnapshotRestoreStatusResponse>(File.ReadAllText(file));
                            if (r == null || r.State != "running") continue;
                            r.State = "failed";
                            r.Error = "interrupted_by_restart";
                            WriteReceipt(r);
                        }
                    if (Directory.Exists(Root))
                        foreach (string playerDir in Directory.GetDirectories(Root))
                            foreach (string old in Directory.GetDirectories(playerDir).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Skip(KeepPerPlayer))
                                Directory.Delete(old, true);
                }
                catch (Exception ex) { Log.Warning("[CylaLix] player snapshot maintenance: " + ex.Message); }
            });
        }

        /// <summary>
        /// Takes a baseline snapshot of the saves in the player folder: of one player when the
        /// request names one, else of every save that has no snapshot yet.
        /// </summary>
        public static Task<PlayerSnapshotImportResponse> ImportMonitorAsync(PlayerSnapshotImportRequest request)
        {
            return Task.Run(() =>
            {
                var resp = new PlayerSnapshotImportResponse();
                try
                {
                    string dir = GameIO.GetPlayerDataDir();
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { resp.Error = "player_data_dir_unavailable"; return resp; }
                    if (!string.IsNullOrEmpty(request?.PlatformId))
                    {
                        var meta = Capture(request.PlatformId, "import");
                        if (meta == null) { resp.Error = "player_save_not_found"; return resp; }
                        resp.Imported = 1;
                    }
                    else
                    {
                        foreach (string f in Directory.GetFiles(dir, "*.ttp"))
                        {
                            string stem = Path.GetFileNameWithoutExtension(f);
                            string existing = Path.Combine(Root, stem);
                            if (Directory.Exists(existing) && Directory.GetDirectories(existing).Length > 0) continue;
                            if (Capture(stem, "import") != null) resp.Imported++;
                        }
                    }
                    resp.Ok = true;
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return resp;
            });
        }

        private static IEnumerable<Meta> ReadMetas(string stem)
        {
            string dir = Path.Combine(Root, stem);
            if (!Directory.Exists(dir)) yield break;
            foreach (string d in Directory.GetDirectories(dir).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal))
            {
                Meta meta = null;
                try { meta = JsonConvert.DeserializeObject<Meta>(File.ReadAllText(Path.Combine(d, "snapshot.json"))); }
                catch { }
                if (meta != null) yield return meta;
            }
        }

        /// <summary>The player's snapshots, newest first.</summary>
        public static PlayerSnapshotListResponse List(string platformId)
        {
            var resp = new PlayerSnapshotListResponse { PlatformId = platformId ?? "" };
            if (string.IsNullOrEmpty(platformId)) { resp.Error = "platformId required"; return resp; }
            string stem = Stem(platformId) ?? platformId;
            resp.Snapshots = ReadMetas(stem).Select(m => new PlayerSnapshotEntry
            {
                SnapshotId = m.SnapshotId,
                PlatformId = m.PlatformId,
                Reason = m.Reason,
                CapturedAtUtc = m.CapturedAtUtc,
                FileCount = m.Files.Count,
            }).ToArray();
            resp.Ok = true;
            return resp;
        }

        // ---- restore -------------------------------------------------------

        private static string ReceiptPath(string operationId)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) operationId = operationId.Replace(c, '_');
            return Path.Combine(ReceiptDir, operationId + ".json");
        }

        private static void WriteReceipt(PlayerSnapshotRestoreStatusResponse receipt)
        {
            Directory.CreateDirectory(ReceiptDir);
            string path = ReceiptPath(receipt.OperationId);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(receipt, Formatting.Indented));
            File.Copy(temp, path, true);
            File.Delete(temp);
        }

        private static PlayerSnapshotRestoreStatusResponse ReadReceipt(string operationId)
        {
            string path = ReceiptPath(operationId);
            return File.Exists(path) ? JsonConvert.DeserializeObject<PlayerSnapshotRestoreStatusResponse>(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// Restores a snapshot (the newest when none is named) over the player's save. The current
        /// save is snapshotted first ("pre-restore"). A repeated operation id returns its receipt
        /// instead of restoring again.
        /// </summary>
        public static async Task<PlayerSnapshotRestoreStatusResponse> RestoreAsync(PlayerSnapshotRestoreRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.OperationId))
                return PlayerSnapshotReceiptCoordinator.Unknown(request ?? new PlayerSnapshotRestoreRequest(), "operation_id_required");
            var existing = ReadReceipt(request.OperationId);
            if (existing != null) return existing;
            var receipt = new PlayerSnapshotRestoreStatusResponse { OperationId = request.OperationId, PlatformId = request.PlatformId ?? "", SnapshotId = request.SnapshotId ?? "", State = "failed" };
            string stem = Stem(request.PlatformId);
            if (stem == null) { receipt.Error = "player_save_not_found"; WriteReceipt(receipt); return receipt; }
            Meta snapshot = string.IsNullOrEmpty(request.SnapshotId)
                ? ReadMetas(stem).FirstOrDefault(m => m.Reason != "pre-restore") ?? ReadMetas(stem).FirstOrDefault()
                : ReadMetas(stem).FirstOrDefault(m => m.SnapshotId == request.SnapshotId);
            if (snapshot == null) { receipt.Error = "snapshot_not_found"; WriteReceipt(receipt); return receipt; }
            receipt.SnapshotId = snapshot.SnapshotId;

            bool online = false;
            MainThread.Run(() =>
            {
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                online = list != null && list.Any(c => c != null && Keys(c).Any(k => k.Equals(stem, StringComparison.OrdinalIgnoreCase) || k.Equals(request.PlatformId, StringComparison.OrdinalIgnoreCase)));
            });
            lock (_sync)
            {
                if (online || _admitting.Contains(stem) || _admitting.Contains(request.PlatformId)) { receipt.Error = "player_online"; WriteReceipt(receipt); return receipt; }
                if (_restoring.Contains(stem)) { receipt.Error = "restore_in_progress"; WriteReceipt(receipt); return receipt; }
                _restoring.Add(stem);
                _restoring.Add(request.PlatformId);
            }
            try
            {
                receipt.State = "running";
                WriteReceipt(receipt);
                await Task.Run(() =>
                {
                    Meta before = Capture(stem, "pre-restore");
                    receipt.PreRestoreSnapshotId = before?.SnapshotId ?? "";
                    string src = Path.Combine(Root, stem, snapshot.SnapshotId);
                    string dir = GameIO.GetPlayerDataDir();
                    foreach (string name in snapshot.Files)
                        File.Copy(Path.Combine(src, name), Path.Combine(dir, name), true);
                }).ConfigureAwait(false);
                receipt.State = "completed";
                receipt.Ok = true;
                receipt.Error = null;
                Log.Out("[CylaLix] player snapshot " + snapshot.SnapshotId + " restored for " + stem + " (op " + request.OperationId + ")");
            }
            catch (Exception ex)
            {
                receipt.State = "failed";
                receipt.Error = ex.Message;
            }
            finally
            {
                try { WriteReceipt(receipt); }
                catch (Exception ex) { Log.Warning("[CylaLix] snapshot receipt write: " + ex.Message); }
                lock (_sync) { _restoring.Remove(stem); _restoring.Remove(request.PlatformId); }
            }
            return receipt;
        }

        /// <summary>The receipt of a restore; State "unknown" when the id was never seen.</summary>
        public static PlayerSnapshotRestoreStatusResponse RestoreStatus(PlayerSnapshotRestoreStatusRequest request)
        {
            string op = request?.OperationId ?? "";
            if (string.IsNullOrWhiteSpace(op)) return new PlayerSnapshotRestoreStatusResponse { OperationId = op, State = "unknown", Error = "operation_id_required" };
            return ReadReceipt(op) ?? new PlayerSnapshotRestoreStatusResponse { OperationId = op, State = "unknown", Error = "operation_not_found" };
        }
    }
}
