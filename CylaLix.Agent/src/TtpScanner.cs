/*
 * Builds a stats snapshot for each saved player file in the world's player folder by loading each
 * .ttp offline on the main thread and copying out identity, counters, level, position, appearance
 * and inventory. ScanAll refuses to run while no world is loaded, and it skips files whose write
 * time matches the last successful scan and files still in a failure backoff. Failures are kept
 * per stem with a growing retry delay and persisted to a JSON cache, while success times live only
 * in memory. Both maps are shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class TtpScanner
    {
        private static string _cachePath;
        private static string _legacyCachePath;
        /// <summary>
        /// Per-stem failure record; Count drives BackoffTicks, and NextRetryUtc is an absolute UTC
        /// tick value compared with the scan's start time.
        /// </summary>
        private sealed class FailRec { public long Mtime; public int Count; public long NextRetryUtc; }
        private static readonly Dictionary<string, FailRec> _failed = new Dictionary<string, FailRec>();
        /// <summary>
        /// Stem to last-write ticks at the last successful scan; never saved, so each file is
        /// scanned again after a restart.
        /// </summary>
        private static readonly Dictionary<string, long> _succeededAtMtime = new Dictionary<string, long>();
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Set by the first LoadCache call even when no path is known, so loading happens at most
        /// once.
        /// </summary>
        private static bool _cacheLoaded;

        private static long BackoffTicks(int count)
        {
            // count=1 after first fail → 30m; cap at 12h.
            double mins = 30.0 * Math.Pow(2.0, Math.Max(0, count - 1));
            // e.g. count 5 gives 480 minutes, and count 6 would give 960, which is clamped to 720.
            if (mins > 12.0 * 60) mins = 12.0 * 60;
            return TimeSpan.FromMinutes(mins).Ticks;
        }

        /// <summary>
        /// Sets both cache paths from the mod folder and loads failure records; SaveCache does
        /// nothing until the current path is set.
        /// </summary>
        public static void Initialize(string modFolder)
        {
            _cachePath = CylaLixPaths.DataFile(modFolder, "ttp-scan-cache.json");
            _legacyCachePath = CylaLixPaths.LegacyServerRootFile(modFolder, "ttp-scan-cache.json");
            LoadCache();
        }

        private static void LoadCache()
        {
            lock (_cacheLock)
            {
                if (_cacheLoaded || string.IsNullOrEmpty(_cachePath)) { _cacheLoaded = true; return; }
                _cacheLoaded = true;
                try
                {
                    // The current location wins; the legacy file is read only when the current one
                    // is missing, and saves always go to the current path.
                    string source = File.Exists(_cachePath)
                        ? _cachePath
                        : (!string.IsNullOrEmpty(_legacyCachePath) && File.Exists(_legacyCachePath) ? _legacyCachePath : null);
                    if (source == null) return;
                    string json = File.ReadAllText(source);
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, FailRec>>(json);
                    // Only failure records are loaded and null records are dropped; a read or
                    // parse error leaves the dictionary as it was.
                    if (dict != null) { foreach (var kv in dict) if (kv.Value != null) _failed[kv.Key] = kv.Value; }
                }
                catch { }
            }
        }

        private static void SaveCache()
        {
            if (string.IsNullOrEmpty(_cachePath)) return;
            try
            {
                Dictionary<string, FailRec> snap;
                // The dictionary is copied under the lock so the disk write happens outside it.
                lock (_cacheLock) snap = new Dictionary<string, FailRec>(_failed);
                string dir = Path.GetDirectoryName(_cachePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_cachePath, JsonConvert.SerializeObject(snap));
            }
            catch { }
        }

        internal static void ResetPlayerData()
        {
            lock (_cacheLock)
            {
                // The stored file is replaced with an empty JSON object and both maps are cleared
                // inside the same lock, so no scan sees a half-reset state.
                PlayerDataReset.ReplaceStore("{}", _cachePath, _legacyCachePath);
                _failed.Clear();
                _succeededAtMtime.Clear();
            }
        }

        /// <summary>
        /// Prefers a Player folder, then Players; if neither exists it still returns the Player
        /// path, which ScanAll then rejects. Null when the save directory is empty or the lookup
        /// throws.
        /// </summary>
        public static string PlayersDir()
        {
            try
            {
                string saveDir = GameIO.GetSaveGameDir();
                if (string.IsNullOrEmpty(saveDir)) return null;
                string a = Path.Combine(saveDir, "Player");
                if (Directory.Exists(a)) return a;
                string b = Path.Combine(saveDir, "Players");
                if (Directory.Exists(b)) return b;
                return a;
            }
            catch { return null; }
        }

        public static TtpScanResponse ScanAll()
        {
            LoadCache();
            var resp = new TtpScanResponse { Found = false };
            try
            {
                string dir = PlayersDir();
                if (string.IsNullOrEmpty(dir)) return resp;
                resp.PlayerDir = dir;
                if (!Directory.Exists(dir)) return resp;
                // Defer scanning while no world exists: skip the whole pass and try again on a later call.
                bool worldReady = false;
                // The world check runs on the main thread; if that call throws, worldReady stays
                // false and the pass is deferred.
                try { MainThread.Run(() => { worldReady = GameManager.Instance?.World != null; }); } catch { }
                if (!worldReady)
                {
                    Log.Out("[CylaLix] TtpScanner: world not ready yet — deferring .ttp scan.");
                    return resp;
                }
                var stats = new List<TtpStatEntry>();
                int skippedCached = 0, skippedBackoff = 0, failed = 0, attempted = 0;
                bool anyChange = false;
                // One timestamp serves the whole pass, so every backoff check and new retry time
                // uses the same clock value.
                long nowUtcTicks = DateTime.UtcNow.Ticks;
                foreach (string file in Directory.GetFiles(dir, "*.ttp"))
                {
                    string stem = Path.GetFileNameWithoutExtension(file);
                    DateTime mtime = File.GetLastWriteTimeUtc(file);
                    long mtimeTicks = mtime.Ticks;
                    bool skip;
                    lock (_cacheLock)
                    {
                        // Backoff depends only on NextRetryUtc, so a file edited during its delay
                        // is still skipped until the delay ends.
                        bool cachedOk = _succeededAtMtime.TryGetValue(stem, out long m) && m == mtimeTicks;
                        bool backedOff = _failed.TryGetValue(stem, out var fr) && fr != null && nowUtcTicks < fr.NextRetryUtc;
                        if (backedOff) skippedBackoff++;
                        skip = cachedOk || backedOff;
                    }
                    // skippedCached counts both cached and backed-off files; skippedBackoff is the
                    // part that was backed off.
                    if (skip) { skippedCached++; continue; }
                    attempted++;
                    TtpStatEntry entry = null;
                    try { entry = ScanOne(dir, stem, mtime); } catch { }
                    if (entry != null)
                    {
                        stats.Add(entry);
                        lock (_cacheLock)
                        {
                            _succeededAtMtime[stem] = mtimeTicks;
                            // Success drops any failure record, and only that removal marks the
                            // cache dirty, since success times are not saved.
                            if (_failed.Remove(stem)) anyChange = true;
                        }
                    }
                    else
                    {
                        failed++;
                        int cnt;
                        double mins;
                        lock (_cacheLock)
                        {
                            _succeededAtMtime.Remove(stem);
                            // An existing record keeps its count, so repeated failures lengthen
                            // the delay: 30 minutes after the first, then 60, 120 and so on.
                            var rec = _failed.TryGetValue(stem, out var existing) && existing != null ? existing : new FailRec();
                            rec.Count++;
                            rec.Mtime = mtimeTicks;
                            rec.NextRetryUtc = nowUtcTicks + BackoffTicks(rec.Count);
                            _failed[stem] = rec;
                            anyChange = true;
                            cnt = rec.Count;
                            mins = (rec.NextRetryUtc - nowUtcTicks) / (double)TimeSpan.TicksPerMinute;
                        }
                        // Only the first failure of a stem logs a warning; later ones log at
                        // normal level.
                        if (cnt == 1) Log.Warning($"[CylaLix] TtpScanner: '{stem}' won't parse offline (modded item data?); backing off ~{mins:0}m before retry.");
                        else Log.Out($"[CylaLix] TtpScanner: '{stem}' still unparseable (fail #{cnt}); next retry in ~{mins:0}m.");
                    }
                }
                // The cache file is rewritten only when a failure record was added, updated or
                // removed.
                if (anyChange) SaveCache();
                resp.Stats = stats.ToArray();
                // Found is set only after a full pass; a deferred pass or any exception returns
                // the response with Found false.
                resp.Found = true;
                Log.Out($"[CylaLix] TtpScanner: {stats.Count} OK · {skippedCached} skipped ({skippedBackoff} backed-off) · {failed} failed · {attempted} attempted");
            }
            catch { }
            return resp;
        }

        /// <summary>
        /// Returns null when loading throws or bLoaded is false; otherwise each field is read in
        /// its own try, so one failing field leaves only that value at its default.
        /// </summary>
        private static TtpStatEntry ScanOne(string dir, string stem, DateTime mtime)
        {
            TtpStatEntry entry = null;
            try
            {
                MainThread.Run(() =>
                {
                    PlayerDataFile pdf = null;
                    try { pdf = new PlayerDataFile(); pdf.Load(dir, stem); }
                    catch { return; }
                    if (pdf == null || !pdf.bLoaded) return;
                    string platform, nativeId;
                    ParseStem(stem, out platform, out nativeId);
                    // The last login is taken from the file's write time in round-trip ISO 8601
                    // form.
                    entry = new TtpStatEntry
                    {
                        PlatformId    = stem,
                        Platform      = platform,
                        LastLoginUtc  = mtime.ToString("o")
                    };
                    try { entry.Name = pdf.ecd?.entityName ?? ""; } catch { }
                    try { entry.Score = pdf.score; } catch { }
                    try { entry.Deaths = pdf.deaths; } catch { }
                    try { entry.ZombieKills = pdf.zombieKills; } catch { }
                    try { entry.PlayerKills = pdf.playerKills; } catch { }
                    try { entry.ItemsCrafted = (long)pdf.totalItemsCrafted; } catch { }
                    try { entry.PlaytimeMinutes = (long)pdf.totalTimePlayed; } catch { }
                    try { entry.LongestLifeMinutes = (long)pdf.longestLife; } catch { }
                    try { entry.DistanceWalked = (double)pdf.distanceWalked; } catch { }
                    try { entry.Level = ReadSavedLevel(pdf.progressionData); } catch { }
                    try
                    {
                        if (pdf.ecd != null)
                        {
                            // The int casts truncate coordinates toward zero.
                            entry.PosX = (int)pdf.ecd.pos.x;
                            entry.PosY = (int)pdf.ecd.pos.y;
                            entry.PosZ = (int)pdf.ecd.pos.z;
                            try { PlayerAppearanceReader.CopyTo(pdf.ecd.playerProfile, entry); } catch { }
                        }
                    }
                    catch { }
                    try
                    {
                        var belt = V3Compat.PdfStacks(pdf, "belt");
                        var bag  = V3Compat.PdfStacks(pdf, "bag");
                        var eq   = V3Compat.PdfEquipment(pdf);
                        entry.BeltSlotCount = belt != null ? belt.Length : 0;
                        entry.BagSlotCount  = bag != null ? bag.Length : 0;
                        entry.EquipmentSlotCount = InventoryReader.EquipmentSlotCount(eq);
                        entry.Belt      = InventoryReader.FromStacks(belt);
                        entry.Bag       = InventoryReader.FromStacks(bag);
                        entry.Equipment = InventoryReader.FromEquipment(eq);
                    }
                    catch { }
                });
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// Splits at the first underscore: "abc_42" gives platform "abc" and id "42"; a stem with
        /// no underscore or starting with one stays "Unknown" with an empty id.
        /// </summary>
        private static void ParseStem(string stem, out string platform, out string nativeId)
        {
            platform = "Unknown"; nativeId = "";
            if (string.IsNullOrEmpty(stem)) return;
            int underscore = stem.IndexOf('_');
            if (underscore <= 0) return;
            platform = stem.Substring(0, underscore);
            nativeId = stem.Substring(underscore + 1);
        }

        /// <summary>
        /// Skips the version byte and reads the UInt16 level after it, the same header layout
        /// RewriteProgression reads; streams under 3 bytes yield 0.
        /// </summary>
        private static int ReadSavedLevel(MemoryStream progression)
        {
            if (progression == null || progression.Length < 3) return 0;
            using (var ms = new MemoryStream(progression.ToArray(), false))
            using (var r = new BinaryReader(ms))
            {
                r.ReadByte();
                return r.ReadUInt16();
            }
        }
    }
}
