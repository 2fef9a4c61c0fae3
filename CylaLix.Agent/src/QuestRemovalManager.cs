using System;
using System.Collections;
using System.IO;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Removes one quest from an offline player's save (.ttp). The quest must match by id, quest
    /// code and phase, so a quest that moved on since the panel read it is not touched. The save
    /// is backed up first, written through PlayerDataFile and read back to confirm the removal;
    /// any failure copies the backup back.
    /// </summary>
    internal static class QuestRemovalManager
    {
        internal static QuestRemoveResponse Remove(QuestRemoveRequest request)
        {
            request = request ?? new QuestRemoveRequest();
            var resp = new QuestRemoveResponse { QuestId = request.QuestId, QuestCode = request.QuestCode, Phase = request.Phase };
            MainThread.Run(() => RemoveOnMainThread(request, resp));
            return resp;
        }

        private static void RemoveOnMainThread(QuestRemoveRequest request, QuestRemoveResponse resp)
        {
            if (string.IsNullOrWhiteSpace(request.QuestId)) { resp.Error = "questId required"; return; }
            if (!ResetUtil.ResolveOfflineFile(request.PlatformId, out string dir, out string stem, out string error)) { resp.Error = error; return; }
            if (!string.Equals(stem, Path.GetFileName(stem), StringComparison.Ordinal) || IsOnline(request.PlatformId, stem)) { resp.Error = "player_must_be_offline"; return; }
            resp.Stem = stem;
            if (!ResetUtil.LoadOffline(dir, stem, out PlayerDataFile pdf, out error) || pdf == null) { resp.Error = "load_failed: " + error; return; }
            var quests = pdf.questJournal?.quests as IList;
            if (quests == null) { resp.Error = "quest journal unavailable"; return; }
            int index = FindQuest(quests, request);
            if (index < 0) { resp.Error = "quest_not_found"; return; }
            int before = quests.Count;

            string path = Path.Combine(dir, stem + ".ttp");
            string backup = ResetUtil.BackupTtp(dir, stem);
            if (string.IsNullOrWhiteSpace(backup) || !File.Exists(backup)) { resp.Error = "backup_failed"; return; }
            resp.BackupFileName = Path.GetFileName(backup);
            try
            {
                quests.RemoveAt(index);
                pdf.Save(dir, stem);
                if (!ResetUtil.LoadOffline(dir, stem, out PlayerDataFile after, out string reloadError) || after == null)
                    throw new InvalidDataException("saved file did not reload: " + reloadError);
                var reloaded = after.questJournal?.quests as IList;
                if (reloaded == null || reloaded.Count != before - 1 || FindQuest(reloaded, request) >= 0)
                    throw new InvalidDataException("quest removal did not verify");
                resp.RemovedCount = 1;
                resp.Ok = true;
                Log.Out("[CylaLix] quest_remove: removed quest " + request.QuestId + " from " + stem);
            }
            catch (Exception ex)
            {
                try { File.Copy(backup, path, true); resp.Error = "remove_failed_original_restored: " + ex.Message; }
                catch (Exception restoreEx) { resp.Error = "remove_failed_and_restore_failed: " + ex.Message + "; " + restoreEx.Message; }
            }
        }

        /// <summary>The id compares without regard to case; code and phase must be equal.</summary>
        private static int FindQuest(IList quests, QuestRemoveRequest request)
        {
            for (int i = 0; i < quests.Count; i++)
            {
                object quest = quests[i];
                if (quest == null) continue;
                string id = V3Compat.GetMember(quest, "ID")?.ToString() ?? "";
                if (!string.Equals(id, request.QuestId, StringComparison.OrdinalIgnoreCase)) continue;
                if (ToInt(V3Compat.GetMember(quest, "QuestCode")) != request.QuestCode) continue;
                if (ToInt(V3Compat.GetMember(quest, "CurrentPhase")) != request.Phase) continue;
                return i;
            }
            return -1;
        }

        private static int ToInt(object value)
        {
            try { return value == null ? 0 : Convert.ToInt32(value); } catch { return int.MinValue; }
        }

        private static bool IsOnline(string token, string stem)
        {
            try
            {
                return PlayerResolve.Online(token) != null || PlayerResolve.Online(stem) != null ||
                    (ConnectionManager.Instance?.Clients?.List?.Any(ci => ci != null && string.Equals(PlayerResolve.SaveFileToken(ci), stem, StringComparison.OrdinalIgnoreCase)) ?? false);
            }
            catch { return true; }
        }
    }
}
