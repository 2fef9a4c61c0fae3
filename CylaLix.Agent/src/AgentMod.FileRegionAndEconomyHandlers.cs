/*
 * Request handlers that turn a JSON payload into a typed protocol request, run it, and return the
 * typed response serialized as a JToken. File, chunk-reset, config, panel and cluster requests go
 * straight to helper classes. Economy and home handlers route game-state reads and writes through
 * MainThread.Run, and the lambda records the outcome in locals that the response then reports.
 * Region handlers work under the save directory: they check region file headers, rewrite one
 * header after backing the file up, copy chosen regions into timestamped folders under
 * RegionBackups, copy them back, and delete snapshot folders. IsInsideFolder is the shared path
 * check that keeps fixes, restores and deletes inside those folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using UnityEngine;
using Rand = UnityEngine.Random;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class Handlers
        {
            /// <summary>
            /// A null payload becomes a default FilesExtractRequest, so FileBrowser.Extract always
            /// gets an object. The upload, download and chunk-reset handlers that follow use the
            /// same fallback.
            /// </summary>
            internal Task<JToken> FilesExtract(JToken payload) =>
                Task.FromResult(JToken.FromObject(FileBrowser.Extract(payload?.ToObject<FilesExtractRequest>() ?? new FilesExtractRequest())));

            internal Task<JToken> FilesUpload(JToken payload) =>
                Task.FromResult(JToken.FromObject(FileBrowser.Upload(payload?.ToObject<FilesUploadRequest>() ?? new FilesUploadRequest())));

            internal Task<JToken> FilesDownload(JToken payload) =>
                Task.FromResult(JToken.FromObject(FileBrowser.Download(payload?.ToObject<FilesDownloadRequest>() ?? new FilesDownloadRequest())));

            internal Task<JToken> ChunkResetPreview(JToken payload) =>
                Task.FromResult(JToken.FromObject(ChunkResetSafety.Preview(payload?.ToObject<ChunkResetRequest>() ?? new ChunkResetRequest())));

            /// <summary>
            /// This is the only awaiting handler here. ConfigureAwait(false) means the continuation
            /// that serializes the result does not resume on the caller's synchronization context.
            /// </summary>
            internal async Task<JToken> ChunkResetExecute(JToken payload) =>
                JToken.FromObject(await ChunkResetSafety.ExecuteAsync(payload?.ToObject<ChunkResetRequest>() ?? new ChunkResetRequest()).ConfigureAwait(false));

            /// <summary>
            /// The payload is ignored. The response reports the path ConfigFileArg.Resolve settled
            /// on and the source it names for that path.
            /// </summary>
            internal Task<JToken> ConfigFilePath(JToken payload)
            {
                var resolved = ConfigFileArg.Resolve();
                return Task.FromResult(JToken.FromObject(
                    new ConfigFilePathResponse { Path = resolved.Path, Source = resolved.Source }));
            }

            internal Task<JToken> AiKnowledge(JToken payload) =>
                Task.FromResult(JToken.FromObject(AiKnowledgeReader.Read()));

            internal Task<JToken> SyncPanel(JToken payload)
            {
                var req = payload?.ToObject<SyncPanelRequest>() ?? new SyncPanelRequest();
                // The death-map flag is stored in the shared _deathMapEnabled field before the
                // cvars are configured and the panel is generated, so the field holds the value
                // from the most recent sync.
                _deathMapEnabled = req.DeathMapEnabled;
                ConfigureXuiLiveCvars(req);
                return Task.FromResult(JToken.FromObject(PanelGenerator.Apply(req)));
            }

            internal Task<JToken> SyncPlayerClusterPresence(JToken payload)
            {
                var applied = PlayerClusterAdmission.Apply(payload?.ToObject<SyncPlayerClusterPresenceRequest>() ?? new SyncPlayerClusterPresenceRequest());
                // The translator is notified only after Apply returns, so it runs against the
                // presence state just applied. The response is Apply's own result.
                PlayerClusterItemTranslator.OnPresenceSyncApplied();
                return Task.FromResult(JToken.FromObject(applied));
            }

            /// <summary>
            /// Heals an EntityAlive by id on the main thread. An Amount of zero or less means heal
            /// to full; otherwise the heal is capped at the missing health.
            /// </summary>
            internal Task<JToken> EconomyHeal(JToken payload)
            {
                var req = payload?.ToObject<EconomyHealRequest>() ?? new EconomyHealRequest();
                bool ok = false;
                string err = null;
                // Failures set err and leave ok false. Any exception inside the lambda is caught
                // and its message becomes the error.
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null) { err = "world not loaded"; return; }
                        var ent = world.GetEntity(req.EntityId) as EntityAlive;
                        if (ent == null) { err = "entity not found"; return; }

                        int max = ent.GetMaxHealth();
                        int cur = ent.Health;
                        // An entity already at or above max health counts as success and nothing
                        // is changed.
                        if (cur >= max) { ok = true; return; }

                        // With max 100 and cur 60: Amount 0 heals 40, Amount 25 heals 25, Amount
                        // 70 is capped to 40.
                        int amount = req.Amount <= 0 ? (max - cur) : Math.Min(req.Amount, max - cur);
                        if (amount <= 0) { ok = true; return; }

                        // If AddHealth throws, the handler writes Health directly to cur + amount.
                        // Only when that also throws does the request fail with "AddHealth
                        // failed".
                        try { ent.AddHealth(amount); }
                        catch
                        {
                            try { ent.Health = cur + amount; }
                            catch { err = "AddHealth failed"; return; }
                        }
                        ok = true;
                    }
                    catch (Exception ex) { err = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(
                    new EconomyActionResponse { Ok = ok, Error = err }));
            }

            /// <summary>
            /// Repairs the item in the player's held slot by lowering its use count, writes it back
            /// into the inventory, and then reads the slot again to confirm the change took effect.
            /// </summary>
            internal Task<JToken> EconomyRepair(JToken payload)
            {
                var req = payload?.ToObject<EconomyRepairRequest>() ?? new EconomyRepairRequest();
                bool ok = false;
                string err = null;
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null) { err = "world not loaded"; return; }
                        var player = world.GetEntity(req.EntityId) as EntityPlayer;
                        if (player == null) { err = "player not found"; return; }
                        var inv = player.inventory;
                        if (inv == null) { err = "no inventory"; return; }

                        // Only the item at holdingItemIdx is repaired. Other slots are never
                        // touched.
                        int slot = inv.holdingItemIdx;
                        var stack = inv.GetItem(slot);
                        var item = V3Compat.StackItem(stack);
                        if (item == null || item.IsEmpty()) { err = "not holding anything"; return; }

                        var maxUses = item.ItemClass?.MaxUseTimes;
                        float maxUse = maxUses != null ? maxUses.Value : 0f;
                        // An item class with no positive MaxUseTimes has no durability to restore,
                        // so the request is rejected.
                        if (maxUse <= 0f) { err = "item not repairable"; return; }

                        float used = V3Compat.ItemUseTimes(item);
                        // A use count of zero or less means the item is already fully repaired,
                        // which counts as success.
                        if (used <= 0f) { ok = true; return; }

                        // Percent is a share of maximum durability. With maxUse 600 and used 300:
                        // Percent 25 removes 150 uses, leaving 150. Percent 75 asks for 450, which
                        // is capped to 300, leaving 0. Percent 0 or less removes all 300.
                        float amount = req.Percent <= 0 ? used : Math.Min(used, (float)(maxUse * req.Percent / 100d));
                        if (amount <= 0f) { ok = true; return; }

                        V3Compat.SetItemUseTimes(item, Math.Max(0f, used - amount));
                        // The item is written back with the original stack count. If the compat
                        // setter reports failure, the handler returns an error and the change is
                        // not confirmed.
                        if (!V3Compat.SetInventoryItem(inv, slot, item, V3Compat.StackCount(stack), true))
                        { err = "inventory update API unavailable"; return; }

                        // The slot is read again after the write. A use count more than 0.01 above
                        // the expected value is reported as not persisted, even though the setter
                        // call succeeded.
                        var after = V3Compat.StackItem(inv.GetItem(slot));
                        if (after == null || V3Compat.ItemUseTimes(after) > used - amount + 0.01f)
                        { err = "repair did not persist"; return; }
                        ok = true;
                    }
                    catch (Exception ex) { err = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(
                    new EconomyActionResponse { Ok = ok, Error = err }));
            }

            /// <summary>
            /// After the world and player lookups, all buff logic is left to ApplyEconomyBuff. Its
            /// return value becomes ok, and its out parameter becomes the error.
            /// </summary>
            internal Task<JToken> EconomyBuff(JToken payload)
            {
                var req = payload?.ToObject<EconomyBuffRequest>() ?? new EconomyBuffRequest();
                bool ok = false;
                string err = null;
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null) { err = "world not loaded"; return; }
                        var player = world.GetEntity(req.EntityId) as EntityPlayer;
                        if (player == null) { err = "player not found"; return; }
                        ok = ApplyEconomyBuff(player, req, out err);
                    }
                    catch (Exception ex) { err = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(
                    new EconomyActionResponse { Ok = ok, Error = err }));
            }

            /// <summary>
            /// Lists every region file in the save's Region folder and flags those whose first four
            /// bytes differ from the expected signature. File contents past the header are not
            /// read.
            /// </summary>
            internal Task<JToken> RegionScan(JToken payload)
            {
                var resp = new RegionScanResponse();
                try
                {
                    var savePath = GameIO.GetSaveGameDir();
                    var regionDir = savePath != null ? System.IO.Path.Combine(savePath, "Region") : null;
                    // When the folder is missing, only Error is set. RegionDir, TotalFiles and
                    // CorruptFiles keep their defaults.
                    if (string.IsNullOrEmpty(regionDir) || !System.IO.Directory.Exists(regionDir))
                    {
                        resp.Error = "Region directory not found";
                        return Task.FromResult(JToken.FromObject(resp));
                    }
                    resp.RegionDir = regionDir;
                    // Only top-level files matching *.7rg are counted. Subfolders are not
                    // searched.
                    var files = System.IO.Directory.GetFiles(regionDir, "*.7rg");
                    resp.TotalFiles = files.Length;
                    var corrupt = new List<string>();
                    foreach (var f in files)
                    {
                        try
                        {
                            using (var fs = System.IO.File.OpenRead(f))
                            {
                                byte[] hdr = new byte[4];
                                // A file shorter than four bytes, or with any of the four bytes
                                // different, is added to the corrupt list.
                                if (fs.Read(hdr, 0, 4) != 4 || hdr[0]!=0x37||hdr[1]!=0x72||hdr[2]!=0x67||hdr[3]!=0x01)
                                    corrupt.Add(f);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be opened or read is logged and counted as
                            // corrupt, and the scan moves on to the next file.
                            Log.Warning("[CylaLix] region scan " + f + ": " + ex.Message);
                            corrupt.Add(f);
                        }
                    }
                    resp.CorruptFiles = corrupt.ToArray();
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Backs up one region file, then overwrites its first 64 bytes with the signature
            /// followed by zeros. The file must exist and sit under the save's Region folder.
            /// </summary>
            internal Task<JToken> RegionFix(JToken payload)
            {
                var req = payload?.ToObject<RegionFixRequest>() ?? new RegionFixRequest();
                var resp = new RegionFixResponse();
                try
                {
                    if (string.IsNullOrEmpty(req.Path) || !System.IO.File.Exists(req.Path))
                    { resp.Error = "file not found"; return Task.FromResult(JToken.FromObject(resp)); }
                    var fixSaveDir = GameIO.GetSaveGameDir();
                    var fixRegionDir = string.IsNullOrEmpty(fixSaveDir) ? null : System.IO.Path.Combine(fixSaveDir, "Region");
                    // The path is resolved to a full path before the check, so relative segments
                    // cannot lead outside Region.
                    if (!IsInsideFolder(req.Path, fixRegionDir))
                    { resp.Error = "file is outside Region/"; return Task.FromResult(JToken.FromObject(resp)); }

                    // back it up first
                    var backupDir = System.IO.Path.Combine(
                        GameIO.GetSaveGameDir() ?? System.IO.Path.GetDirectoryName(req.Path),
                        "RegionBackups");
                    System.IO.Directory.CreateDirectory(backupDir);
                    // The timestamp uses UTC and a hyphen between date and time, so backups of the
                    // same file taken in different seconds get distinct names.
                    var ts = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                    var backupPath = System.IO.Path.Combine(backupDir,
                        System.IO.Path.GetFileName(req.Path) + "." + ts + ".bak");
                    // The copy overwrites any backup with the same name. If it throws, control
                    // jumps to the catch and the header is never rewritten.
                    System.IO.File.Copy(req.Path, backupPath, true);

                    // zero the header
                    using (var fs = System.IO.File.Open(req.Path, System.IO.FileMode.Open, System.IO.FileAccess.Write))
                    {
                        byte[] zero = new byte[64]; // 0x37,0x72,0x67,0x01 + 60 zeros
                        zero[0]=0x37; zero[1]=0x72; zero[2]=0x67; zero[3]=0x01;
                        fs.Position = 0;
                        fs.Write(zero, 0, 64);
                    }
                    resp.Ok = true;
                    resp.BackupPath = backupPath;
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Copies the listed regions from the live Region folder into
            /// RegionBackups/&lt;sanitized set&gt;/snapshot_&lt;UTC timestamp&gt;, along with a
            /// manifest, and reports what was copied and what was skipped.
            /// </summary>
            internal Task<JToken> RegionSnapshot(JToken payload)
            {
                var req = payload?.ToObject<RegionSnapshotRequest>() ?? new RegionSnapshotRequest();
                var resp = new RegionSnapshotResponse();
                try
                {
                    var savePath = GameIO.GetSaveGameDir();
                    var liveRegion = string.IsNullOrEmpty(savePath)
                        ? null : System.IO.Path.Combine(savePath, "Region");
                    if (string.IsNullOrEmpty(liveRegion) || !System.IO.Directory.Exists(liveRegion))
                        { resp.Error = "Live Region directory not found"; return Task.FromResult(JToken.FromObject(resp)); }
                    if (req.Regions == null || req.Regions.Length == 0)
                        { resp.Error = "Set has no regions"; return Task.FromResult(JToken.FromObject(resp)); }

                    // For a manual trigger, a saveworld console command runs first. If it fails,
                    // that is only logged. Copying then starts after a fixed three-second pause
                    // that blocks this thread.
                    if (req.Trigger == "manual")
                    {
                        try { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync("saveworld", null); }
                        catch (Exception sw) { Log.Warning("[CylaLix] saveworld before backup: " + sw.Message); }
                        System.Threading.Thread.Sleep(3000);
                    }

                    // The set name goes through SanitizeBackupName before it becomes a folder
                    // name. The manifest and log still use the raw name.
                    var safeSet = SanitizeBackupName(req.SetName);
                    var backupParent = System.IO.Path.Combine(savePath, "RegionBackups");
                    var setDir = System.IO.Path.Combine(backupParent, safeSet);
                    System.IO.Directory.CreateDirectory(setDir);
                    var ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                    var snapDir = System.IO.Path.Combine(setDir, "snapshot_" + ts);
                    System.IO.Directory.CreateDirectory(snapDir);

                    int copied = 0; long bytes = 0;
                    var missing = new List<string>();
                    foreach (var rf in req.Regions)
                    {
                        // Region coordinates map to file names directly. For example, Rx -1 and Rz
                        // 2 become r.-1.2.7rg.
                        var fname = string.Format("r.{0}.{1}.7rg", rf.Rx, rf.Rz);
                        var src = System.IO.Path.Combine(liveRegion, fname);
                        var dst = System.IO.Path.Combine(snapDir, fname);
                        if (!System.IO.File.Exists(src)) { missing.Add(fname + " (not generated)"); continue; }
                        long copiedBytes;
                        // When SafeCopyWithMtimeCheck returns false, the region is listed as
                        // skipped and does not add to copied or bytes.
                        if (SafeCopyWithMtimeCheck(src, dst, out copiedBytes)) { copied++; bytes += copiedBytes; }
                        else missing.Add(fname + " (copy retry failed)");
                    }
                    try
                    {
                        // The manifest is written before the zero-copy check, and any failure
                        // writing it is silently ignored. The snapshot still succeeds without it.
                        var manifest = new JObject {
                            ["set"] = req.SetName ?? "", ["note"] = req.Note ?? "",
                            ["trigger"] = req.Trigger ?? "manual",
                            ["captured_at"] = DateTime.UtcNow.ToString("o"),
                            ["file_count"] = copied, ["total_bytes"] = bytes,
                            ["regions"] = JArray.FromObject(req.Regions)
                        };
                        System.IO.File.WriteAllText(System.IO.Path.Combine(snapDir, "manifest.json"), manifest.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                    catch {}

                    // When nothing was copied, the whole snapshot folder, manifest included, is
                    // deleted. This happens whether the files were missing or failed to copy.
                    if (copied == 0)
                    {
                        try { System.IO.Directory.Delete(snapDir, true); } catch {}
                        resp.Error = "Nothing to back up — every listed region missing on disk";
                        resp.Skipped = missing.Count;
                        resp.SkippedFiles = missing.ToArray();
                        return Task.FromResult(JToken.FromObject(resp));
                    }
                    resp.Ok = true; resp.Folder = snapDir; resp.FileCount = copied;
                    resp.TotalBytes = bytes; resp.Skipped = missing.Count;
                    resp.SkippedFiles = missing.ToArray(); resp.CapturedAtUtc = DateTime.UtcNow.ToString("o");
                    // Sizes are reported in whole kilobytes by integer division. With 3 files
                    // totalling 2,500,000 bytes and 1 skipped, the message is "Backed up 3
                    // region(s) (2441 KB), skipped 1".
                    resp.Message = string.Format("Backed up {0} region(s) ({1} KB)", copied, bytes / 1024)
                                 + (missing.Count > 0 ? string.Format(", skipped {0}", missing.Count) : ".");
                    Log.Out("[CylaLix] Region snapshot [" + req.SetName + "]: " + resp.Message);
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Copies every r.*.7rg file in a snapshot folder under RegionBackups over the live
            /// Region files with the same names. The manifest and other files are left behind.
            /// </summary>
            internal Task<JToken> RegionRestore(JToken payload)
            {
                var req = payload?.ToObject<RegionRestoreRequest>() ?? new RegionRestoreRequest();
                var resp = new RegionRestoreResponse();
                try
                {
                    if (string.IsNullOrEmpty(req.Folder) || !System.IO.Directory.Exists(req.Folder))
                        { resp.Error = "Snapshot folder missing: " + req.Folder; return Task.FromResult(JToken.FromObject(resp)); }
                    var savePath = GameIO.GetSaveGameDir();
                    var liveRegion = string.IsNullOrEmpty(savePath) ? null : System.IO.Path.Combine(savePath, "Region");
                    if (string.IsNullOrEmpty(liveRegion) || !System.IO.Directory.Exists(liveRegion))
                        { resp.Error = "Live Region directory not found"; return Task.FromResult(JToken.FromObject(resp)); }
                    if (!IsInsideFolder(req.Folder, System.IO.Path.Combine(savePath, "RegionBackups")))
                        { resp.Error = "Snapshot folder is outside RegionBackups/"; return Task.FromResult(JToken.FromObject(resp)); }

                    // The pre-restore snapshot holds only the live files that this restore will
                    // overwrite. Per-file copy failures are silently skipped. A failure of the
                    // whole step is logged, and the restore goes ahead anyway.
                    if (req.PreSnapshot)
                    {
                        try
                        {
                            // With no SetName, the folder is built from restore_pre_restore after
                            // sanitizing.
                            var preParent = System.IO.Path.Combine(savePath, "RegionBackups", SanitizeBackupName((req.SetName ?? "restore") + "_pre_restore"));
                            System.IO.Directory.CreateDirectory(preParent);
                            var preSnap = System.IO.Path.Combine(preParent, "snapshot_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
                            System.IO.Directory.CreateDirectory(preSnap);
                            foreach (var cf in System.IO.Directory.GetFiles(req.Folder, "r.*.7rg"))
                            {
                                var nm = System.IO.Path.GetFileName(cf);
                                var liveF = System.IO.Path.Combine(liveRegion, nm);
                                if (System.IO.File.Exists(liveF)) { try { System.IO.File.Copy(liveF, System.IO.Path.Combine(preSnap, nm), true); } catch {} }
                            }
                            resp.PreSnapshotFolder = preSnap;
                        }
                        catch (Exception ex) { Log.Warning("[CylaLix] pre-restore snapshot: " + ex.Message); }
                    }

                    int restored = 0, failed = 0;
                    // Each copy overwrites its live file. A failure is counted and logged, and the
                    // loop goes on with the remaining files.
                    foreach (var repFile in System.IO.Directory.GetFiles(req.Folder, "r.*.7rg"))
                    {
                        var fname = System.IO.Path.GetFileName(repFile);
                        var dest = System.IO.Path.Combine(liveRegion, fname);
                        try { System.IO.File.Copy(repFile, dest, true); restored++; }
                        catch (Exception ex) { failed++; Log.Warning("[CylaLix] Restore " + fname + ": " + ex.Message); }
                    }
                    // Ok is true once the loop finishes, even when some files failed or the folder
                    // held no region files. The counts tell those cases apart.
                    resp.Ok = true; resp.Restored = restored; resp.Failed = failed;
                    resp.Message = string.Format("Restored {0} region(s)", restored) + (failed > 0 ? string.Format(", {0} failed.", failed) : ".");
                    Log.Out("[CylaLix] Region restore from " + req.Folder + ": " + resp.Message);
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Recursively deletes one snapshot folder, but only when its full path lies strictly
            /// inside the save's RegionBackups folder.
            /// </summary>
            internal Task<JToken> RegionDeleteSnapshot(JToken payload)
            {
                var req = payload?.ToObject<RegionDeleteSnapshotRequest>() ?? new RegionDeleteSnapshotRequest();
                var resp = new RegionDeleteSnapshotResponse();
                try
                {
                    // only ever delete inside RegionBackups — never anywhere else
                    var savePath = GameIO.GetSaveGameDir();
                    var backupRoot = string.IsNullOrEmpty(savePath) ? null : System.IO.Path.Combine(savePath, "RegionBackups");
                    // An empty or null Folder makes GetFullPath throw, and the catch turns that
                    // into the response error.
                    var target = System.IO.Path.GetFullPath(req.Folder ?? "");
                    var root = string.IsNullOrEmpty(backupRoot) ? "" : System.IO.Path.GetFullPath(backupRoot);
                    // Because IsInsideFolder needs a trailing separator after the root,
                    // RegionBackups itself is rejected. Only folders below it can be deleted.
                    if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(root) || !IsInsideFolder(target, root))
                        { resp.Error = "Snapshot folder is outside RegionBackups/"; return Task.FromResult(JToken.FromObject(resp)); }
                    // A target that passes the check but no longer exists still returns Ok.
                    if (System.IO.Directory.Exists(target)) { System.IO.Directory.Delete(target, true); }
                    resp.Ok = true;
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Tells whether path lies strictly below folder after both are resolved to full paths.
            /// Null or empty input returns false.
            /// </summary>
            private static bool IsInsideFolder(string path, string folder)
            {
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
                var full = System.IO.Path.GetFullPath(path);
                // The root gets exactly one trailing separator, so a file in ...\Save\Region2 does
                // not match the root ...\Save\Region\, and the folder path itself does not match
                // either.
                var root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                           + System.IO.Path.DirectorySeparatorChar;
                // The comparison ignores case on every platform, including ones with
                // case-sensitive file systems.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Saves the named home at the requester's current position. The player must be
            /// connected and have a player entity.
            /// </summary>
            internal Task<JToken> SetHome(JToken payload)
            {
                var req = payload?.ToObject<SetHomeRequest>() ?? new SetHomeRequest();
                var resp = new SetHomeResponse();
                if (string.IsNullOrEmpty(req.PlatformId) || string.IsNullOrEmpty(req.Name))
                {
                    resp.Error = "platformId and name required";
                    return Task.FromResult(JToken.FromObject(resp));
                }

                // Find the player in the world and read their position.
                int x = 0, y = 0, z = 0;
                string err = null;
                MainThread.Run(() =>
                {
                    try
                    {
                        var cmgr = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        var clients = cmgr?.Clients?.List;
                        // A client matches when either its platform id or its cross-platform id
                        // equals the given id. The first match wins.
                        var ci = clients?.FirstOrDefault(c =>
                            (c?.PlatformId?.ReadablePlatformUserIdentifier ?? "") == req.PlatformId ||
                            (c?.CrossplatformId?.ReadablePlatformUserIdentifier ?? "") == req.PlatformId);
                        if (ci == null) { err = "you must be online in-game"; return; }
                        var ent = GameManager.Instance.World.GetEntity(ci.entityId) as EntityPlayer;
                        if (ent == null) { err = "couldn't read your position"; return; }
                        // The casts truncate toward zero, so a position of -3.7 is stored as -3,
                        // not -4.
                        x = (int)ent.position.x;
                        y = (int)ent.position.y;
                        z = (int)ent.position.z;
                    }
                    catch (Exception ex) { err = ex.Message; }
                });

                if (err != null)
                {
                    resp.Error = err;
                    return Task.FromResult(JToken.FromObject(resp));
                }

                // HomePoints is only called when the position lookup set no error. A false return
                // is reported as hitting the cap, together with the player's cap.
                if (!HomePoints.Set(req.PlatformId, req.Name, x, y, z))
                {
                    resp.Error = "home cap reached (" + HomePoints.GetCapFor(req.PlatformId) + ")";
                    return Task.FromResult(JToken.FromObject(resp));
                }

                resp.Ok = true;
                resp.X = x; resp.Y = y; resp.Z = z;
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> DeleteHome(JToken payload)
            {
                var req = payload?.ToObject<DeleteHomeRequest>() ?? new DeleteHomeRequest();
                var resp = new DeleteHomeResponse();
                if (string.IsNullOrEmpty(req.PlatformId) || string.IsNullOrEmpty(req.Name))
                {
                    resp.Error = "platformId and name required";
                    return Task.FromResult(JToken.FromObject(resp));
                }

                // Both fields are required. A false return from Remove is reported as an unknown
                // home name.
                resp.Ok = HomePoints.Remove(req.PlatformId, req.Name);
                if (!resp.Ok) resp.Error = "no home with that name";
                return Task.FromResult(JToken.FromObject(resp));
            }

            /// <summary>
            /// Copies each tracked vehicle's id, name and position into protocol entries. An empty
            /// tracker list gives an empty array, and an exception gives Error with Vehicles left
            /// at its default.
            /// </summary>
            internal Task<JToken> VehicleList(JToken payload)
            {
                var resp = new VehicleListResponse();
                try
                {
                    var vehicles = VehicleTracker.GetVehicles();
                    var entries = new VehicleEntry[vehicles.Count];
                    for (int i = 0; i < vehicles.Count; i++)
                    {
                        var v = vehicles[i];
                        entries[i] = new VehicleEntry
                        {
                            EntityId = v.EntityId,
                            Name = v.Name,
                            X = v.X,
                            Y = v.Y,
                            Z = v.Z,
                        };
                    }
                    resp.Vehicles = entries;
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            }
        }
    }
}
