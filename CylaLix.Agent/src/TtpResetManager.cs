/*
 * Previews, applies and undoes a reset of one category of progress in an offline player's .ttp
 * save: the quest journal, the challenge journal, learned book levels, or attribute and perk
 * levels with a skill point refund. All three public calls start at Prepare, which checks the
 * kind, resolves the file, refuses online players and loads it. Each call fills its response
 * object inside MainThread.Run. Preview hands out a count and a SHA-256 fingerprint of the file.
 * Execute and Restore copy the live file to a backup before writing and copy a backup back over it
 * if any later step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    // Synchronous preview/reset for one offline TTP. Files are never edited while the
    // target is online. Execute requires the previewed fingerprint to be unchanged,
    // backs the file up, saves through PlayerDataFile, reloads the file, then compares
    // the unrelated progression, buff and stealth bytes.
    internal static class TtpResetManager
    {
        /// <summary>
        /// The four kinds Prepare accepts; matching is ordinal, so kinds pass through Normalize
        /// first (e.g. " Skills " becomes "skills").
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.Ordinal) { "quests","books","skills","challenges" };

        /// <summary>
        /// Read-only: loads the file and reports how many entries the kind would touch, the
        /// fingerprint Execute will demand and the header version byte; nothing is written.
        /// </summary>
        public static TtpResetPreviewResponse Preview(string token, string kind)
        {
            var resp = new TtpResetPreviewResponse { Kind = Normalize(kind) };
            MainThread.Run(() =>
            {
                // On failure the same error code goes into both Error and Reason, and Ok and
                // Supported stay false.
                if (!Prepare(token, resp.Kind, out _, out var stem, out var pdf, out var path, out var error))
                { resp.Error = error; resp.Reason = error; return; }
                resp.Stem = stem; resp.Supported = true; resp.AffectedCount = Count(pdf, resp.Kind);
                resp.Summary = Summary(resp.Kind, resp.AffectedCount);
                // The fingerprint hashes the bytes on disk rather than the loaded object, so any
                // write to the file after this point invalidates the preview.
                resp.Fingerprint = Fingerprint(path); resp.FileVersion = Version(path); resp.Ok = true;
            });
            return resp;
        }

        /// <summary>
        /// Resets the kind only if the file still hashes to the previewed fingerprint; errors are
        /// short codes, and once the backup exists any exception copies it back.
        /// </summary>
        public static TtpResetExecuteResponse Execute(string token, string kind, string expectedFingerprint)
        {
            var resp = new TtpResetExecuteResponse { Kind = Normalize(kind) };
            MainThread.Run(() =>
            {
                if (!Prepare(token, resp.Kind, out var dir, out var stem, out var pdf, out var path, out var error))
                { resp.Error = error; return; }
                resp.Stem = stem;
                string current = Fingerprint(path);
                // A blank fingerprint also counts as stale; the hex comparison ignores case, so a
                // lower-cased copy of the preview value still matches.
                if (string.IsNullOrWhiteSpace(expectedFingerprint) || !string.Equals(current, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
                { resp.Error = "stale_preview"; return; }
                // These snapshots are taken before Apply mutates pdf in place, so they hold the
                // pre-reset state that the reloaded file is checked against.
                resp.BeforeCount = Count(pdf, resp.Kind);
                byte[] oldProgression = pdf.progressionData.ToArray();
                // Bytes turns a member that is absent or not a MemoryStream into an empty array,
                // so when GetMember yields nothing usable both sides are empty and compare equal.
                byte[] oldBuff = Bytes(V3Compat.GetMember(pdf, "buffData"));
                object oldStealth = V3Compat.GetMember(pdf, "stealthData"); byte[] oldStealthBytes = Bytes(oldStealth);
                // The backup is taken after the staleness check and before any write; without a
                // readable backup the reset stops with the file untouched.
                string backup = ResetUtil.BackupTtp(dir, stem);
                if (string.IsNullOrWhiteSpace(backup) || !File.Exists(backup)) { resp.Error = "backup_failed"; return; }
                resp.BackupFileName = Path.GetFileName(backup);
                try
                {
                    Apply(pdf, resp.Kind);
                    pdf.Save(dir, stem);
                    // Verification uses a fresh load from disk, not the mutated pdf, so it checks
                    // what was actually written.
                    if (!ResetUtil.LoadOffline(dir, stem, out var after, out var reloadError) || after == null) throw new InvalidDataException("saved file did not reload: " + reloadError);
                    resp.AfterCount = Count(after, resp.Kind);
                    // The reloaded file must hold zero entries of the kind; e.g. a perk still at
                    // level 2 fails the reset and triggers the restore below.
                    if (resp.AfterCount != 0) throw new InvalidDataException("reset verification found " + resp.AfterCount + " remaining entries");
                    // Books and skills resets rewrite progressionData on purpose, so this check
                    // only applies to quests and challenges.
                    if (resp.Kind != "skills" && resp.Kind != "books" && !Same(oldProgression, after.progressionData.ToArray())) throw new InvalidDataException("unrelated progression data changed");
                    if (!Same(oldBuff, Bytes(V3Compat.GetMember(after, "buffData"))) || !Same(oldStealthBytes, Bytes(V3Compat.GetMember(after, "stealthData")))) throw new InvalidDataException("unrelated buff or stealth data changed");
                    // The returned fingerprint describes the newly saved file.
                    resp.Fingerprint = Fingerprint(path); resp.Ok = true;
                }
                catch (Exception ex)
                {
                    // Even a failed reload/member comparison may have left a new file.
                    try { File.Copy(backup, path, true); resp.Error = "reset_failed_original_restored: " + ex.Message; }
                    catch (Exception restoreEx) { resp.Error = "reset_failed_and_restore_failed: " + ex.Message + "; " + restoreEx.Message; }
                }
            });
            return resp;
        }

        /// <summary>
        /// Copies a named backup over the live file after backing up the current file, so the
        /// restore itself can be undone by a later Restore.
        /// </summary>
        public static TtpResetRestoreResponse Restore(string token, string backupFileName)
        {
            var resp = new TtpResetRestoreResponse();
            MainThread.Run(() =>
            {
                // "quests" is passed only to pass Prepare's kind check; the loaded pdf is not used
                // afterwards.
                if (!Prepare(token, "quests", out var dir, out var stem, out var pdf, out var path, out var error)) { resp.Error = error; return; }
                resp.Stem = stem;
                string safeName = Path.GetFileName(backupFileName ?? "");
                // The reference must be a bare file name (GetFileName leaves it unchanged), start
                // with the stem and a dash and end in .ttp; for stem "abc_1", "abc_1-x.ttp" passes
                // while "../abc_1-x.ttp" and "other-x.ttp" fail.
                if (!string.Equals(safeName, backupFileName, StringComparison.Ordinal) || !safeName.StartsWith(stem + "-", StringComparison.OrdinalIgnoreCase) || !safeName.EndsWith(".ttp", StringComparison.OrdinalIgnoreCase))
                { resp.Error = "invalid_backup_reference"; return; }
                // The backup root is three levels above the player directory, under
                // CylaLixData/resets-backup.
                string root = Path.GetFullPath(Path.Combine(Path.GetFullPath(Path.Combine(dir, "..", "..", "..")), "CylaLixData", "resets-backup"));
                string backup = Path.GetFullPath(Path.Combine(root, safeName));
                // Requiring the root plus a separator rejects paths that resolve outside the
                // backup folder, including a sibling folder whose name only begins with the same
                // text.
                if (!backup.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(backup)) { resp.Error = "backup_not_found"; return; }
                string preRestore = ResetUtil.BackupTtp(dir, stem);
                if (string.IsNullOrWhiteSpace(preRestore) || !File.Exists(preRestore)) { resp.Error = "pre_restore_backup_failed"; return; }
                try
                {
                    File.Copy(backup, path, true);
                    // A restored file that cannot be loaded counts as failure, and the catch
                    // copies the pre-restore backup back.
                    if (!ResetUtil.LoadOffline(dir, stem, out var restored, out var reloadError) || restored == null) throw new InvalidDataException("restored file did not reload: " + reloadError);
                    resp.RestoredBackupFileName = safeName;
                    resp.PreRestoreBackupFileName = Path.GetFileName(preRestore);
                    resp.Fingerprint = Fingerprint(path); resp.Ok = true;
                }
                catch (Exception ex)
                {
                    try { File.Copy(preRestore, path, true); resp.Error = "restore_failed_live_file_recovered: " + ex.Message; }
                    catch (Exception recoverEx) { resp.Error = "restore_failed_and_recovery_failed: " + ex.Message + "; " + recoverEx.Message; }
                }
            });
            return resp;
        }

        /// <summary>
        /// Shared gate for all three calls: outputs start as empty strings and null so every early
        /// return still assigns them, and each check sets its own error code. The stem must be a
        /// plain file name and the player must not be online; a load error is prefixed with
        /// load_failed.
        /// </summary>
        private static bool Prepare(string token, string kind, out string dir, out string stem, out PlayerDataFile pdf, out string path, out string error)
        {
            dir = stem = path = error = "";
            pdf = null;
            if (!Kinds.Contains(kind)) { error = "unsupported_reset_kind"; return false; }
            if (!ResetUtil.ResolveOfflineFile(token, out dir, out stem, out error)) return false;
            if (!string.Equals(stem, Path.GetFileName(stem), StringComparison.Ordinal) || IsOnline(token, stem)) { error = "player_must_be_offline"; return false; }
            path = Path.Combine(dir, stem + ".ttp");
            if (!ResetUtil.LoadOffline(dir, stem, out pdf, out error) || pdf == null) { error = "load_failed: " + error; return false; }
            return true;
        }

        /// <summary>
        /// Mutates pdf in place: quests empties the list, challenges swaps in a new journal, and
        /// books and skills replace the progression stream with a rewritten copy. A missing journal
        /// throws so Execute restores the backup.
        /// </summary>
        private static void Apply(PlayerDataFile pdf, string kind)
        {
            if (kind == "quests") { if (pdf.questJournal == null) throw new InvalidDataException("quest journal unavailable"); pdf.questJournal.quests.Clear(); return; }
            if (kind == "challenges") { if (pdf.challengeJournal == null) throw new InvalidDataException("challenge journal unavailable"); pdf.challengeJournal = new ChallengeJournal(); return; }
            pdf.progressionData = RewriteProgression(pdf.progressionData, kind, out _, out _);
        }

        /// <summary>
        /// Journals report their list sizes with null counted as zero; books and skills use
        /// ScanProgression, which applies the same level rules as the rewrite, so the count after a
        /// reset is zero.
        /// </summary>
        private static int Count(PlayerDataFile pdf, string kind)
        {
            if (kind == "quests") return pdf.questJournal?.quests?.Count ?? 0;
            if (kind == "challenges") return pdf.challengeJournal?.Challenges?.Count ?? 0;
            ScanProgression(pdf.progressionData, kind, out int affected, out _);
            return affected;
        }

        /// <summary>
        /// Copies the progression blob field by field, changing only entry levels; the header is a
        /// version byte, level UInt16, xp Int32, skill points UInt16 and entry count Int32.
        /// </summary>
        private static MemoryStream RewriteProgression(MemoryStream source, string kind, out int affected, out int refunded)
        {
            byte[] bytes = source.ToArray();
            affected = 0; refunded = 0;
            using (var input = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(input))
            using (var outStream = new MemoryStream(bytes.Length))
            using (var writer = new BinaryWriter(outStream))
            {
                byte version = reader.ReadByte(); var level = reader.ReadUInt16(); int xp = reader.ReadInt32();
                ushort skillPoints = reader.ReadUInt16(); int count = reader.ReadInt32();
                // The bound stops a corrupt count from driving the loop; an out-of-range count
                // throws before any stream is returned.
                if (count < 0 || count > 10000) throw new InvalidDataException("invalid progression entry count " + count);
                writer.Write(version); writer.Write(level); writer.Write(xp);
                // The offset of the skill point field is kept so it can be patched once the refund
                // total is known.
                long skillPointPos = outStream.Position;
                writer.Write(skillPoints); writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    // Each entry is a byte, a length-prefixed string key, a level byte and an xp
                    // Int32; keys not found in ProgressionClasses are copied unchanged.
                    byte padding = reader.ReadByte(); string key = reader.ReadString(); byte lv = reader.ReadByte(); int sxp = reader.ReadInt32();
                    byte newLevel = lv;
                    if (Progression.ProgressionClasses != null && Progression.ProgressionClasses.TryGetValue(key, out var pc) && pc != null)
                    {
                        // Attributes drop to 1 and perks to 0, refunding each level above the new
                        // one: an attribute at 3 refunds the costs of levels 2 and 3, a perk at 2
                        // those of 1 and 2; negative costs add nothing. Books drop to 0 with no
                        // refund.
                        if (kind == "books" && pc.IsBook && lv > 0) { newLevel = 0; affected++; }
                        else if (kind == "skills" && pc.IsAttribute && lv > 1) { for (int l = 2; l <= lv; l++) refunded += Math.Max(0, pc.CalculatedCostForLevel(l)); newLevel = 1; affected++; }
                        else if (kind == "skills" && pc.IsPerk && lv > 0) { for (int l = 1; l <= lv; l++) refunded += Math.Max(0, pc.CalculatedCostForLevel(l)); newLevel = 0; affected++; }
                    }
                    writer.Write(padding); writer.Write(key); writer.Write(newLevel); writer.Write(sxp);
                }
                while (input.Position < input.Length) writer.Write(reader.ReadByte());
                writer.Flush();
                // The refund is added to the stored points and capped at UInt16.MaxValue; e.g.
                // 65000 points plus 1000 refunded is written as 65535.
                if (kind == "skills" && refunded > 0) { long end = outStream.Position; outStream.Position = skillPointPos; writer.Write((ushort)Math.Min(ushort.MaxValue, skillPoints + refunded)); writer.Flush(); outStream.Position = end; }
                // The result is built from a copied array and is not writable.
                return new MemoryStream(outStream.ToArray(), false);
            }
        }

        /// <summary>
        /// Read-only mirror of the level rules in RewriteProgression that counts entries a rewrite
        /// would change; refunded always stays zero.
        /// </summary>
        private static void ScanProgression(MemoryStream source, string kind, out int affected, out int refunded)
        {
            affected = refunded = 0;
            using (var input = new MemoryStream(source.ToArray(), false)) using (var reader = new BinaryReader(input))
            {
                reader.ReadByte(); reader.ReadUInt16(); reader.ReadInt32(); reader.ReadUInt16(); int count = reader.ReadInt32();
                if (count < 0 || count > 10000) throw new InvalidDataException("invalid progression entry count " + count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadByte(); string key = reader.ReadString(); byte lv = reader.ReadByte(); reader.ReadInt32();
                    if (Progression.ProgressionClasses != null && Progression.ProgressionClasses.TryGetValue(key, out var pc) && pc != null)
                    {
                        if (kind == "books" && pc.IsBook && lv > 0) affected++;
                        else if (kind == "skills" && ((pc.IsAttribute && lv > 1) || (pc.IsPerk && lv > 0))) affected++;
                    }
                }
            }
        }

        /// <summary>
        /// Online if the token or stem resolves to an online player or any connected client's save
        /// token equals the stem ignoring case; an exception also reports online, so a failed check
        /// blocks the reset.
        /// </summary>
        private static bool IsOnline(string token, string stem)
        {
            try { return PlayerResolve.Online(token) != null || PlayerResolve.Online(stem) != null || (SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List?.Any(ci => ci != null && string.Equals(PlayerResolve.SaveFileToken(ci), stem, StringComparison.OrdinalIgnoreCase)) ?? false); }
            catch { return true; }
        }
        /// <summary>
        /// Null becomes an empty string, which Prepare rejects as unsupported.
        /// </summary>
        private static string Normalize(string kind) => (kind ?? "").Trim().ToLowerInvariant();
        private static string Summary(string kind, int count) => kind == "quests" ? $"Remove {count} saved quest entries" : kind == "challenges" ? $"Reset {count} saved challenge entries" : kind == "books" ? $"Reset {count} learned book progression entries" : kind == "skills" ? $"Reset {count} attribute/perk entries and refund their calculated points" : "Unsupported";
        private static byte[] Bytes(object value) => (value as MemoryStream)?.ToArray() ?? Array.Empty<byte>();
        private static bool Same(byte[] a, byte[] b) => a.SequenceEqual(b);
        /// <summary>
        /// Uppercase hex SHA-256 of the whole file, 64 characters with the dashes removed.
        /// </summary>
        private static string Fingerprint(string path) { using (var sh = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sh.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
        /// <summary>
        /// Returns the byte after a 't','t','p',0 header, or 0 when the file is under 5 bytes, the
        /// header differs or reading throws.
        /// </summary>
        private static int Version(string path) { try { using (var r = new BinaryReader(File.OpenRead(path))) { if (r.BaseStream.Length < 5 || r.ReadByte() != (byte)'t' || r.ReadByte() != (byte)'t' || r.ReadByte() != (byte)'p' || r.ReadByte() != 0) return 0; return r.ReadByte(); } } catch { return 0; } }
    }
}
