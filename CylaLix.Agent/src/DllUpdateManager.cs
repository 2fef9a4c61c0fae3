/*
 * Applies a self-update to a mod folder as a file-level transaction that can recover after a
 * crash, keeping all of its state in marker files inside that folder. ApplyExtractedUpdate checks
 * an extracted package and copies each file beside its live path as a staged copy. Under a durable
 * pending marker, it then moves each live file to a backup, or records that the file was absent,
 * and moves the staged copy into place. It finishes by writing a deferred sentinel. At startup,
 * CheckAndRecoverOnBoot rolls back an interrupted swap, turns the deferred sentinel into an armed
 * one with a boot count, and reverts after the second unconfirmed boot, recording that version as
 * rejected. ConfirmArmedUpdate, called once the connection is up, removes the armed sentinel and
 * the backups when the running version matches the staged one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    internal static class DllUpdateManager
    {
        /// <summary>
        /// The four control-file names sit at the root of the mod folder. The three suffixes below
        /// are appended to a live file's full path, so the backup of sub\Foo.dll is
        /// sub\Foo.dll.rbbak beside it.
        /// </summary>
        private const string PendingMarker = ".update.pending";
        private const string DeferredSentinel = ".update.deferred";
        private const string ArmedSentinel = ".update.armed";
        private const string RejectedSentinel = ".update.rejected";
        private const string BakSuffix = ".rbbak";
        private const string NewSuffix = ".rbnew";
        private const string AbsentSuffix = ".rbabsent";

        // Boot-time recovery for self-update.
        //
        //  * .update.pending present  -> the previous boot's swap was
        //    interrupted (crash / hard kill).  Roll every .rbbak back
        //    over its live file, then delete the marker.
        //  * .update.deferred present -> the new DLL is running for the
        //    first time.  Logged once so the operator can see the new
        //    version actually loaded.
        //  * .update.armed present    -> count boots without confirmation
        //    and revert after the second one.
        //  * nothing present          -> remove leftover rollback files.
        internal static void CheckAndRecoverOnBoot(string modFolder)
        {
            // Every exception in the branches below, including one from the File.Move that turns
            // deferred into armed, ends in the outer catch. Those markers therefore stay on disk,
            // and the next boot retries the same branch.
            try
            {
                string pending = Path.Combine(modFolder, PendingMarker);
                string deferred = Path.Combine(modFolder, DeferredSentinel);
                string armed = Path.Combine(modFolder, ArmedSentinel);

                if (File.Exists(pending))
                {
                    SafeOut("[CylaLix] update: incomplete swap detected — rolling back to backups.");
                    // RestoreAllBackups returns false if even one path could not be restored. The
                    // markers are deleted only on full success, so an incomplete rollback is
                    // attempted again at the next boot.
                    bool restored = RestoreAllBackups(modFolder);
                    if (restored)
                    {
                        // The deferred and armed sentinels are removed as well, because they
                        // describe the version that was just rolled back.
                        TryDeleteVerified(pending);
                        TryDeleteVerified(deferred);
                        TryDeleteVerified(armed);
                        SafeOut("[CylaLix] update: rolled back to the previous version.");
                    }
                    else
                    {
                        SafeError("[CylaLix] update: rollback was incomplete — preserving transaction markers and remaining recovery files for the next boot/manual recovery.");
                    }
                    return;
                }

                if (File.Exists(deferred))
                {
                    // First boot after a completed swap. Mark it as "armed"
                    // so the rollback-on-2nd-fail logic has a record.
                    if (File.Exists(armed))
                    {
                        // Both sentinels existing at once fits no single step of the sequence, so
                        // nothing is changed and no rollback files are touched.
                        SafeWarning("[CylaLix] update: both deferred and armed sentinels exist — preserving rollback files for manual recovery.");
                        return;
                    }
                    string deferredVersion;
                    int ignoredDeferredBoots;
                    // The boot count is not used here. ApplyExtractedUpdate writes the deferred
                    // sentinel with boots=0, and this branch always restarts the count at 1.
                    if (!TryReadUpdateMarker(deferred, out deferredVersion, out ignoredDeferredBoots))
                    {
                        SafeWarning("[CylaLix] update: deferred sentinel has no valid target version — preserving it and all rollback files.");
                        return;
                    }
                    // Rename first, then rewrite. If the rewrite below fails, the armed file keeps
                    // the deferred content (boots=0). The next boot then counts only to 1, so the
                    // revert comes one boot later than usual.
                    File.Move(deferred, armed);
                    try
                    {
                        WriteMarkerDurably(armed, MarkerText(deferredVersion, 1));
                    }
                    catch
                    {
                        // Boot counter is a best-effort fallback; do not block
                        // a just-installed update on marker I/O trouble.
                    }
                    SafeOut("[CylaLix] update: v" + deferredVersion + " is running for the first time — awaiting Service connection confirmation.");
                    return;
                }

                if (File.Exists(armed))
                {
                    // The DLL is up for a 2nd+ boot. Count how many times
                    // we've been here without the Service ACKing us.
                    string armedVersion;
                    int boots;
                    if (!TryReadUpdateMarker(armed, out armedVersion, out boots))
                    {
                        SafeError("[CylaLix] update: armed sentinel is malformed — rolling back instead of confirming an unknown target.");
                        bool repairedRestore = RestoreAllBackups(modFolder);
                        if (repairedRestore)
                        {
                            TryDeleteVerified(armed);
                        }
                        else
                        {
                            SafeError("[CylaLix] update: rollback was incomplete — preserving the armed sentinel and remaining recovery files.");
                        }
                        return;
                    }
                    // Worked count: the first boot of the new DLL writes boots=1. The next boot
                    // reads 1 and increments it to 2, which reaches the limit and reverts. The
                    // confirmation must therefore arrive during the first boot's session.
                    boots++;
                    if (boots >= 2)
                    {
                        SafeError(string.Format(
                            "[CylaLix] update: v{0} failed to connect after {1} boots — auto-reverting to the previous version.",
                            armedVersion, boots));
                        // The rejection is recorded before the restore so that automatic updates
                        // will not reinstall this version. If the record could not be written, the
                        // armed sentinel is kept. The next boot then takes this branch again,
                        // retries the record, and finds nothing left to restore.
                        bool recordedRejection = RecordRejectedUpdate(modFolder, armedVersion);
                        bool ok = RestoreAllBackups(modFolder);
                        if (ok)
                        {
                            if (recordedRejection)
                            {
                                TryDeleteVerified(armed);
                            }
                            // The process that is running has already loaded the new DLL, so the
                            // restored files take effect only at the next start.
                            SafeOut("[CylaLix] update: reverted. Restart once more to load the previous version.");
                        }
                        else
                        {
                            SafeError("[CylaLix] update: auto-revert was incomplete — preserving the armed sentinel and remaining recovery files.");
                        }
                    }
                    else
                    {
                        try
                        {
                            // The incremented count must reach disk, or every boot would read the
                            // same value and never reach the revert limit.
                            WriteMarkerDurably(armed, MarkerText(armedVersion, boots));
                        }
                        catch
                        {
                            // Best-effort only; see the first-boot marker write.
                        }
                    }
                    return;
                }

                // Steady state: no transaction files, so remove any retained
                // backups and absence markers.
                foreach (string b in Directory.GetFiles(modFolder, "*" + BakSuffix, SearchOption.AllDirectories))
                {
                    SafeDelete(b);
                }

                foreach (string absent in Directory.GetFiles(modFolder, "*" + AbsentSuffix, SearchOption.AllDirectories))
                {
                    SafeDelete(absent);
                }

                // Clean up any leftover .rbnew from an aborted staging.
                CleanupArtifacts(modFolder);
            }
            catch (Exception ex)
            {
                // Boot-time recovery must never abort startup; log quietly.
                try { SafeWarning("[CylaLix] update recover: " + ex.Message); } catch { }
            }
        }

        // Called once the persistent connection is up. If the running
        // version matches the armed update, removes the sentinel and the
        // rollback files and returns true.
        internal static bool ConfirmArmedUpdate(string modFolder, string actualRunningVersion)
        {
            // Returns false instead of throwing. Any failure, including a sentinel that cannot be
            // deleted, leaves the backups in place, so the revert-on-boot logic stays available.
            try
            {
                string armed = Path.Combine(modFolder, ArmedSentinel);
                if (!File.Exists(armed)) return false;
                string armedVersion;
                int ignoredBoots;
                if (!TryReadUpdateMarker(armed, out armedVersion, out ignoredBoots))
                {
                    SafeWarning("[CylaLix] update confirm: armed sentinel has no valid target version — preserving rollback files.");
                    return false;
                }
                string normalizedRunningVersion;
                // The running version is normalized by the same rules as the marker's version, so
                // "v1.2.3" and "1.2.3" compare equal. The comparison itself is exact and
                // case-sensitive.
                if (!TryNormalizeVersionEvidence(actualRunningVersion, out normalizedRunningVersion))
                {
                    SafeWarning("[CylaLix] update confirm: running Agent version is missing or malformed — preserving rollback files.");
                    return false;
                }
                if (!string.Equals(normalizedRunningVersion, armedVersion, StringComparison.Ordinal))
                {
                    SafeWarning("[CylaLix] update confirm: running v" + normalizedRunningVersion
                        + " does not match staged v" + armedVersion
                        + " — preserving rollback files until the target actually boots.");
                    return false;
                }
                // The armed sentinel is deleted before the backups. Once it is gone, a later boot
                // sees the steady state and clears any backups that this method fails to remove.
                File.Delete(armed);
                if (File.Exists(armed))
                {
                    throw new IOException("armed sentinel could not be removed");
                }

                // Now that the Service has ACKed, the previous-version
                // backups are no longer needed.
                foreach (string b in Directory.GetFiles(modFolder, "*" + BakSuffix, SearchOption.AllDirectories))
                {
                    SafeDelete(b);
                }

                foreach (string absent in Directory.GetFiles(modFolder, "*" + AbsentSuffix, SearchOption.AllDirectories))
                {
                    SafeDelete(absent);
                }

                // The rejected sentinel is cleared only when it names the version that has just
                // been confirmed. A rejection recorded for any other version stays in force.
                string rejectedPath = Path.Combine(modFolder, RejectedSentinel);
                string rejectedVersion;
                int ignoredRejectedBoots;
                if (TryReadUpdateMarker(rejectedPath, out rejectedVersion, out ignoredRejectedBoots)
                    && rejectedVersion == normalizedRunningVersion)
                {
                    TryDeleteVerified(rejectedPath);
                }

                SafeOut("[CylaLix] update: confirmed — v" + normalizedRunningVersion + " connected successfully.");
                return true;
            }
            catch (Exception ex)
            {
                try { SafeWarning("[CylaLix] update confirm: " + ex.Message); } catch { }
                return false;
            }
        }

        // Apply an already-extracted update. srcModDir is the extracted package;
        // modFolder is the live folder to update. The package must contain
        // CylaLix.dll, CylaLix.Protocol.dll and ModInfo.xml at its top level
        // and no updater control files; otherwise the live mod is not touched.
        internal static bool ApplyExtractedUpdate(string srcModDir, string modFolder, string newVersion, bool automatic = false)
        {
            // Returns true only after every file has been swapped and the deferred sentinel
            // written. The new DLL loads at the next start, where CheckAndRecoverOnBoot takes
            // over.
            string normalizedTargetVersion;
            if (!TryNormalizeVersionEvidence(newVersion, out normalizedTargetVersion))
            {
                SafeError("[CylaLix] update: advertised target version is missing or malformed — aborting (no changes made).");
                return false;
            }
            // Only automatic updates consult the rejection record. A manual call with
            // automatic=false installs a version that was rejected before.
            if (automatic && IsRejectedAutoUpdate(modFolder, normalizedTargetVersion))
            {
                SafeWarning("[CylaLix] auto-update: v" + normalizedTargetVersion
                    + " previously failed to start; automatic retry is suppressed. Install a newer release, or review and explicitly retry this release manually.");
                return false;
            }
            // RestoreAllBackups and the cleanup act on every backup, staged copy and absence
            // marker anywhere in the folder. Starting while any of them, or any sentinel, is
            // present would mix two transactions' evidence.
            if (File.Exists(Path.Combine(modFolder, PendingMarker))
                || File.Exists(Path.Combine(modFolder, DeferredSentinel))
                || File.Exists(Path.Combine(modFolder, ArmedSentinel))
                || HasTransactionArtifacts(modFolder))
            {
                SafeError("[CylaLix] update: another update or recovery is already in progress — aborting (no changes made).");
                return false;
            }

            List<string> rels;
            try
            {
                // Paths are made relative to the package root and kept with their subfolders.
                // Empty results are dropped.
                rels = Directory.GetFiles(srcModDir, "*", SearchOption.AllDirectories)
                    .Select(f => MakeRelative(srcModDir, f)).Where(r => r.Length > 0).ToList();
            }
            catch (Exception ex)
            {
                SafeError("[CylaLix] update: cannot enumerate extracted files: " + ex.Message);
                return false;
            }

            // A payload file with a control name or suffix would become indistinguishable from
            // transaction state once it was copied into the live folder.
            if (rels.Any(IsUpdaterControlFile))
            {
                SafeError("[CylaLix] update: extracted payload contains updater control files — aborting (no changes made).");
                return false;
            }

            // Required top-level files.
            string[] required = new[] { "CylaLix.dll", "CylaLix.Protocol.dll", "ModInfo.xml" };
            // Each required file must match a relative path exactly, ignoring case. A copy inside
            // a subfolder has a longer relative path and does not count.
            foreach (string must in required)
            {
                if (!rels.Any(r => string.Equals(r, must, StringComparison.OrdinalIgnoreCase)))
                {
                    SafeError("[CylaLix] update: extracted payload missing " + must + " — aborting (no changes made).");
                    return false;
                }
            }

            // ---- STAGE ----
            try
            {
                CleanupArtifacts(modFolder);
                foreach (string rel in rels)
                {
                    string filePath = Path.Combine(modFolder, rel);
                    string directory = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    // Each staged copy goes to the live path plus the staging suffix, overwriting
                    // any existing copy. No live file changes during staging.
                    File.Copy(Path.Combine(srcModDir, rel), filePath + NewSuffix, true);
                }
            }
            catch (Exception ex)
            {
                SafeError("[CylaLix] update: staging failed — " + ex.Message + " (live files untouched).");
                CleanupArtifacts(modFolder);
                return false;
            }

            // A staged copy of zero length fails the whole update, even when the source file was
            // itself empty.
            foreach (string rel in rels)
            {
                string filePath = Path.Combine(modFolder, rel) + NewSuffix;
                if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
                {
                    SafeError("[CylaLix] update: staged file missing/empty (" + rel + ") — aborting.");
                    CleanupArtifacts(modFolder);
                    return false;
                }
            }

            // ---- SWAP ----
            List<string> ordered = rels.OrderBy(SwapRank).ToList();
            string pending = Path.Combine(modFolder, PendingMarker);
            string deferred = Path.Combine(modFolder, DeferredSentinel);
            try
            {
                // The pending marker is flushed before the first live file moves, so a crash at
                // any point in the loop is detected at boot. Boot checks only whether the file
                // exists. Its version, time and count are not read back.
                WriteMarkerDurably(pending, string.Format(
                    "version={0}\nutc={1}\nfiles={2}\n",
                    normalizedTargetVersion, DateTimeIso(), rels.Count));

                // Files move in SwapRank order, so CylaLix.dll is replaced last.
                foreach (string rel in ordered)
                {
                    string livePath = Path.Combine(modFolder, rel);
                    string backupPath = livePath + BakSuffix;
                    string stagedPath = livePath + NewSuffix;
                    string absentPath = livePath + AbsentSuffix;
                    // Each path ends up with exactly one kind of evidence: either a backup of the
                    // old file or an absence marker. Stale copies of either are deleted first.
                    if (File.Exists(livePath))
                    {
                        SafeDelete(absentPath);
                        SafeDelete(backupPath);
                        File.Move(livePath, backupPath);
                    }
                    else
                    {
                        // The absence marker lets a rollback delete a file that this update
                        // introduced, instead of leaving it behind.
                        File.WriteAllText(absentPath, "absent-before-update\n");
                    }
                    // File.Move does not overwrite. The live path is free at this point because it
                    // was just moved to the backup or never existed.
                    File.Move(stagedPath, livePath);
                }

                // The deferred sentinel is written before the pending marker is removed, so one of
                // them exists at every moment. After a crash between the two steps, the pending
                // marker wins at boot and the swap is rolled back.
                WriteMarkerDurably(deferred, MarkerText(normalizedTargetVersion, 0));
                File.Delete(pending);
                if (File.Exists(pending))
                {
                    throw new IOException("pending marker could not be removed");
                }
            }
            catch (Exception ex)
            {
                SafeError("[CylaLix] update: swap failed mid-way — " + ex.Message + " — restoring backups.");
                // The rollback works from the evidence on disk, so it undoes exactly the files
                // that had already moved. The markers are kept when the rollback is incomplete, so
                // the next boot tries again.
                bool rollback = RestoreAllBackups(modFolder);
                if (rollback)
                {
                    TryDeleteVerified(pending);
                    TryDeleteVerified(deferred);
                }
                else
                {
                    SafeError("[CylaLix] update: rollback was incomplete — transaction markers and remaining recovery files were preserved.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs in two passes: absence markers first, which delete introduced files, then backups,
        /// which move the old files back. The result is false if any path stays unresolved or a
        /// staged copy cannot be deleted. The evidence left behind is what the next attempt works
        /// from.
        /// </summary>
        private static bool RestoreAllBackups(string modFolder)
        {
            string[] absentFiles;
            string[] backupFiles;
            try
            {
                // An absence marker shows the live file did not exist
                // before the update introduced it.
                absentFiles = Directory.GetFiles(modFolder, "*" + AbsentSuffix, SearchOption.AllDirectories);
                backupFiles = Directory.GetFiles(modFolder, "*" + BakSuffix, SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                SafeWarning("[CylaLix] update: cannot enumerate rollback files — " + ex.Message);
                return false;
            }

            bool ok = true;
            // These are the live paths that have a backup. They are compared without regard to
            // case, matching the case-insensitive file system that the path handling assumes.
            var backedUpPaths = new HashSet<string>(
                backupFiles.Select(bak => bak.Substring(0, bak.Length - BakSuffix.Length)),
                StringComparer.OrdinalIgnoreCase);
            var handledAbsentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string absent in absentFiles)
            {
                string livePath = absent.Substring(0, absent.Length - AbsentSuffix.Length);
                // This check sees only the file name, so a marker such as ".update.armed.rbabsent"
                // is caught as well.
                if (IsUpdaterControlFile(livePath))
                {
                    ok = false;
                    handledAbsentPaths.Add(livePath);
                    SafeWarning("[CylaLix] update: rollback evidence targets an updater control file — preserving it for manual recovery.");
                    continue;
                }
                // A path with both an absence marker and a backup gives contradictory evidence.
                // The path is marked handled so that the backup pass leaves its backup alone too.
                if (backedUpPaths.Contains(livePath))
                {
                    // Preserve ambiguous evidence instead of silently losing
                    // one side of it.
                    ok = false;
                    handledAbsentPaths.Add(livePath);
                    SafeWarning("[CylaLix] update: conflicting absent and backup evidence for " + livePath + " — preserving both.");
                    continue;
                }
                try
                {
                    // Each step is checked afterwards. The absence marker is deleted only once the
                    // introduced file is confirmed gone, so a failure here leaves the marker for a
                    // retry.
                    if (Directory.Exists(livePath)) throw new IOException("expected file path is a directory");
                    if (File.Exists(livePath)) File.Delete(livePath);
                    if (File.Exists(livePath)) throw new IOException("introduced live file could not be removed");
                    File.Delete(absent);
                    if (File.Exists(absent)) throw new IOException("absence marker could not be removed");
                }
                catch (Exception ex)
                {
                    ok = false;
                    SafeWarning("[CylaLix] update: remove introduced file " + livePath + " — " + ex.Message);
                }
            }
            foreach (string bak in backupFiles)
            {
                string livePath = bak.Substring(0, bak.Length - BakSuffix.Length);
                // Skips backups whose path the first pass flagged as a conflict or a control file.
                // Both pieces of evidence stay on disk.
                if (handledAbsentPaths.Contains(livePath))
                {
                    continue;
                }
                if (IsUpdaterControlFile(livePath))
                {
                    ok = false;
                    SafeWarning("[CylaLix] update: backup targets an updater control file — preserving it for manual recovery.");
                    continue;
                }
                try
                {
                    if (Directory.Exists(livePath)) throw new IOException("expected file path is a directory");
                    // The replacement must be removed first because File.Move will not overwrite
                    // an existing file.
                    if (File.Exists(livePath)) File.Delete(livePath);
                    if (File.Exists(livePath)) throw new IOException("replacement live file could not be removed");
                    File.Move(bak, livePath);
                    // The move is confirmed in both directions: the backup is gone and the live
                    // file exists.
                    if (File.Exists(bak) || !File.Exists(livePath))
                    {
                        throw new IOException("backup move did not complete");
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    SafeWarning("[CylaLix] update: restore " + livePath + " — " + ex.Message);
                }
            }
            // Temporary staging payloads are removed either way; backups and
            // markers that could not be restored stay for manual recovery.
            if (!CleanupArtifacts(modFolder)) ok = false;
            return ok;
        }

        /// <summary>
        /// Deletes every staged copy in the folder tree. Returns false if any copy remains or the
        /// folder cannot be listed, and never throws.
        /// </summary>
        private static bool CleanupArtifacts(string modFolder)
        {
            try
            {
                bool ok = true;
                foreach (string f in Directory.GetFiles(modFolder, "*" + NewSuffix, SearchOption.AllDirectories))
                {
                    if (!TryDeleteVerified(f)) ok = false;
                }
                return ok;
            }
            catch { return false; }
        }

        // Swap order: other files first, then other DLLs, then the
        // protocol DLL, and the game DLL last.
        private static int SwapRank(string rel)
        {
            // Lower ranks are swapped first. For example, ModInfo.xml (20) moves before Foo.dll
            // (50), which moves before CylaLix.Protocol.dll (90) and CylaLix.dll (100).
            // OrderBy is stable, so files with the same rank keep their enumeration order.
            string n = Path.GetFileName(rel).ToLowerInvariant();
            // The name was lower-cased above, so these checks ignore case, and a DLL inside a
            // subfolder is ranked by its file name alone.
            if (n == "cylalix.dll") return 100;
            if (n == "cylalix.protocol.dll") return 90;
            if (n.EndsWith(".dll")) return 50;
            if (n == "modinfo.xml") return 20;
            return 10;
        }

        // Lower-case hex SHA256 hash of a file. Exceptions propagate to
        // the caller.
        internal static string Sha256Hex(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Each byte becomes two lower-case hex digits, so the 32-byte SHA-256 digest gives
                // a 64-character string.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A missing rejected sentinel means nothing is blocked. Example: a sentinel holding
        /// version=1.2.3 blocks the target "v1.2.3", which normalizes to the same string, but not
        /// "1.2.4".
        /// </summary>
        internal static bool IsRejectedAutoUpdate(string modFolder, string targetVersion)
        {
            string marker = Path.Combine(modFolder, RejectedSentinel);
            if (!File.Exists(marker))
            {
                return false;
            }
            string normalizedTarget;
            string rejectedVersion;
            int ignoredRejectedBoots;
            // No valid target evidence means malformed/unknown metadata in either
            // the sentinel or the advertised update remains blocked. Only a
            // proven exact version match is treated as rejected.
            return !TryNormalizeVersionEvidence(targetVersion, out normalizedTarget)
                || !TryReadUpdateMarker(marker, out rejectedVersion, out ignoredRejectedBoots)
                || rejectedVersion == normalizedTarget;
        }

        /// <summary>
        /// The sentinel has to contain a boots line because TryReadUpdateMarker rejects a file
        /// without one. The value 2 is not read back by any shown code. Returns false, without
        /// throwing, when the write fails.
        /// </summary>
        private static bool RecordRejectedUpdate(string modFolder, string targetVersion)
        {
            try
            {
                WriteMarkerDurably(Path.Combine(modFolder, RejectedSentinel), MarkerText(targetVersion, 2));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the file name is inspected, so the method accepts relative paths and full paths
        /// alike. All comparisons ignore case.
        /// </summary>
        private static bool IsUpdaterControlFile(string relativePath)
        {
            string name = Path.GetFileName(relativePath);
            return name.Equals(PendingMarker, StringComparison.OrdinalIgnoreCase)
                || name.Equals(DeferredSentinel, StringComparison.OrdinalIgnoreCase)
                || name.Equals(ArmedSentinel, StringComparison.OrdinalIgnoreCase)
                || name.Equals(RejectedSentinel, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(BakSuffix, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(AbsentSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A failure inside the logger is swallowed, so logging can never interrupt a swap or a
        /// recovery. The two methods below do the same.
        /// </summary>
        private static void SafeOut(string message)
        {
            try { Log.Out(message); } catch { }
        }

        private static void SafeWarning(string message)
        {
            try { Log.Warning(message); } catch { }
        }

        private static void SafeError(string message)
        {
            try { Log.Error(message); } catch { }
        }

        /// <summary>
        /// Example: version "1.2.3" with boots 1 gives "version=1.2.3\nboots=1\n", which is the
        /// exact layout TryReadUpdateMarker accepts.
        /// </summary>
        private static string MarkerText(string version, int boots)
        {
            return string.Format("version={0}\nboots={1}\n", version, boots);
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. Flush(true) asks the operating system to
        /// write the data through to disk before returning, so the marker survives a crash.
        /// Exceptions reach the caller. Null text writes an empty file, which TryReadUpdateMarker
        /// rejects.
        /// </summary>
        private static void WriteMarkerDurably(string path, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Accepts exactly three numeric parts, an optional leading v or V, and an optional suffix
        /// after the first dash. Example: " V1.20.3-rc.1 " becomes "1.20.3-rc.1". "1.2" fails on
        /// the part count, and "01.2.3" fails on the leading zero.
        /// </summary>
        private static bool TryNormalizeVersionEvidence(string value, out string normalized)
        {
            normalized = "";
            string text = (value ?? "").Trim();
            if (text.Length == 0 || text.Length > 80) return false;
            if (text[0] == 'v' || text[0] == 'V') text = text.Substring(1);
            string prerelease = "";
            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                // Everything after the first dash is the suffix, so further dashes are allowed in
                // it. It may contain only letters, digits, dashes and dots that are single and not
                // at either end.
                prerelease = text.Substring(dash + 1);
                text = text.Substring(0, dash);
                if (prerelease.Length == 0
                    || prerelease.Length > 64
                    || prerelease[0] == '.'
                    || prerelease[prerelease.Length - 1] == '.'
                    || prerelease.Contains("..")
                    || prerelease.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '.'))
                {
                    return false;
                }
            }
            string[] parts = text.Split('.');
            int major;
            int minor;
            int revision;
            if (parts.Length != 3
                || !TryCanonicalPart(parts[0], out major)
                || !TryCanonicalPart(parts[1], out minor)
                || !TryCanonicalPart(parts[2], out revision))
            {
                return false;
            }
            normalized = string.Format("{0}.{1}.{2}", major, minor, revision) + (prerelease.Length == 0 ? "" : "-" + prerelease);
            return true;
        }

        private static bool TryCanonicalPart(string value, out int parsed)
        {
            parsed = 0;
            // At most six digits and no leading zero, except a lone "0". The largest value is
            // therefore 999999, so int.TryParse cannot overflow.
            if (string.IsNullOrEmpty(value) || value.Length > 6 || (value.Length > 1 && value[0] == '0') || value.Any(c => !char.IsDigit(c)))
            {
                return false;
            }
            return int.TryParse(value, out parsed);
        }

        /// <summary>
        /// Strict parser: it needs exactly one version line and one boots line, in either order,
        /// and skips blank lines. Any other line, a repeated key, an invalid version or a count
        /// outside 0 to 1000 gives false. A missing or unreadable file also gives false. The out
        /// values are meaningful only on true.
        /// </summary>
        private static bool TryReadUpdateMarker(string path, out string targetVersion, out int boots)
        {
            targetVersion = "";
            boots = 0;
            try
            {
                bool hasVersion = false;
                bool hasBoots = false;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = (raw ?? "").Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith("version=", StringComparison.Ordinal))
                    {
                        string candidate;
                        if (hasVersion || !TryNormalizeVersionEvidence(line.Substring("version=".Length), out candidate))
                        {
                            return false;
                        }
                        targetVersion = candidate;
                        hasVersion = true;
                        continue;
                    }
                    if (line.StartsWith("boots=", StringComparison.Ordinal))
                    {
                        int parsedBoots;
                        if (hasBoots || !int.TryParse(line.Substring("boots=".Length).Trim(), out parsedBoots) || parsedBoots < 0 || parsedBoots > 1000)
                        {
                            return false;
                        }
                        boots = parsedBoots;
                        hasBoots = true;
                        continue;
                    }
                    return false;
                }
                return hasVersion && hasBoots;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasTransactionArtifacts(string modFolder)
        {
            try
            {
                // Checks the whole folder tree for any backup, staged copy or absence marker.
                return Directory.GetFiles(modFolder, "*" + BakSuffix, SearchOption.AllDirectories).Length > 0
                    || Directory.GetFiles(modFolder, "*" + NewSuffix, SearchOption.AllDirectories).Length > 0
                    || Directory.GetFiles(modFolder, "*" + AbsentSuffix, SearchOption.AllDirectories).Length > 0;
            }
            catch
            {
                return true; // Unknown recovery state is stricter than assuming an update is safe.
            }
        }
        private static string MakeRelative(string baseDir, string full)
        {
            // Example: base "C:\pkg" and file "C:\pkg\sub\a.dll" give "sub\a.dll". A path that
            // does not start with the base falls back to its bare file name.
            string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return Path.GetFileName(full);
            return full.Substring(prefix.Length);
        }
        /// <summary>
        /// SafeDelete reports nothing. TryDeleteVerified returns whether the file is gone
        /// afterwards, so a file that was already missing counts as success.
        /// </summary>
        private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
        private static bool TryDeleteVerified(string p)
        {
            try
            {
                if (File.Exists(p)) File.Delete(p);
                return !File.Exists(p);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Round-trip ISO 8601 UTC time, or an empty string on failure. It is used only as
        /// informational content in the pending marker.
        /// </summary>
        private static string DateTimeIso() { try { return DateTime.UtcNow.ToString("o"); } catch { return ""; } }
    }
}
