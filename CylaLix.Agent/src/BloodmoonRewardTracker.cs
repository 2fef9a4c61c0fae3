/*
 * Tracks one blood moon night per world epoch and boot id through periodic Observe calls carrying
 * game-minute timestamps. It returns a "start" checkpoint when a night begins, an "end" checkpoint
 * after it, and null otherwise. While a night is active, RecordKill counts kills per platform id
 * and stamps each with a global sequence number used for tie-breaks. Ranking and survival are
 * marked complete only when observations are contiguous, the start was seen, dawn was seen
 * promptly, and identities and capacity held. Otherwise _reason names the last cause. Invalid
 * input, or a change of epoch or boot, resets everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal sealed class BloodmoonRewardTracker
    {
        /// <summary>
        /// This limits survivors and ranked players, and Trim also uses it as the maximum name
        /// length.
        /// </summary>
        private const int MaxPlayers = 256;
        /// <summary>
        /// Observe rejects empty epoch and boot values, so the empty reset state never matches real
        /// input.
        /// </summary>
        private string _epoch = "", _boot = "", _reason = "";
        private int _night;
        /// <summary>
        /// _lastMinute is the game minute of the previous accepted call. _killSequence orders every
        /// kill in the night.
        /// </summary>
        private long _lastMinute, _killSequence;
        private bool _initialized, _active, _rankingComplete;
        private readonly Dictionary<string, BloodmoonKillRank> _kills =
            new Dictionary<string, BloodmoonKillRank>(StringComparer.Ordinal);

        internal void Reset()
        {
            _initialized = _active = _rankingComplete = false;
            _epoch = _boot = _reason = ""; _night = 0;
            _lastMinute = _killSequence = 0; _kills.Clear();
        }

        internal BloodmoonRewardCheckpoint Observe(string epoch, string boot, long gameMinute,
            int nightDay, bool active, int dawnHour, long utcMilliseconds, Func<BloodmoonSurvivor[]> survivors)
        {
            // Bad input resets the tracker and yields no checkpoint. dawnHour must be 0–12, and an
            // active night needs a positive day.
            if (string.IsNullOrEmpty(epoch) || gameMinute < 0 || dawnHour < 0 || dawnHour > 12
                || string.IsNullOrEmpty(boot) || (active && nightDay <= 0)) { Reset(); return null; }
            // A new epoch or boot discards all prior observations.
            if (_epoch != epoch || _boot != boot) { Reset(); _epoch = epoch; _boot = boot; }
            // Example: last 1000 and now 1002 is contiguous, while 1003 or a backward clock is
            // not. The first call after a reset never is.
            bool contiguous = _initialized && gameMinute >= _lastMinute && gameMinute - _lastMinute <= 2;
            // A gap during the night spoils the ranking for the rest of it, because only a new
            // night start clears the flag.
            if (_active && !contiguous) { _rankingComplete = false; _reason = "game_clock_gap"; }

            if (active)
            {
                // A new night is either a transition from inactive or a day change while still
                // active.
                if (!_active || _night != nightDay)
                {
                    _night = nightDay; _kills.Clear(); _killSequence = 0;
                    // The ranking can be complete only if the previous contiguous call saw
                    // inactive, meaning the very start was observed.
                    _rankingComplete = contiguous && !_active && nightDay > 0;
                    _reason = _rankingComplete ? "" : "active_prefix_unknown";
                    _initialized = _active = true; _lastMinute = gameMinute;
                    return Snapshot("start", gameMinute, utcMilliseconds, false, Array.Empty<BloodmoonSurvivor>());
                }
            }
            else if (_active)
            {
                _active = false;
                // Day + in-game clock minutes.
                long dawn = ((long)_night + 1) * 1440 + dawnHour * 60;
                // The end counts only when it lands within two minutes after dawn and without a
                // gap.
                bool complete = contiguous && gameMinute >= dawn && gameMinute <= dawn + 2;
                BloodmoonSurvivor[] list = null;
                // The roster is requested only for a complete dawn. A throwing delegate leaves the
                // list null, which marks the roster unavailable.
                if (complete) { try { list = survivors(); } catch { } }
                if (!complete) _reason = "dawn_observation_gap";
                else if (list == null || list.Length > MaxPlayers || list.Any(p => p == null || !ValidId(p.PlatformId))
                    || list.Select(p => p.PlatformId).Distinct(StringComparer.Ordinal).Count() != list.Length)
                { complete = false; _reason = "dawn_roster_unavailable"; }
                _initialized = true; _lastMinute = gameMinute;
                return Snapshot("end", gameMinute, utcMilliseconds, complete, complete ? list : Array.Empty<BloodmoonSurvivor>());
            }
            // Inactive calls and mid-night calls only advance the clock baseline.
            _initialized = true; _lastMinute = gameMinute;
            return null;
        }

        internal void RecordKill(string platformId, string name)
        {
            // Kills outside an active night are ignored.
            if (!_active) return;
            // A kill without a usable id is dropped and marks the ranking incomplete.
            if (!ValidId(platformId)) { _rankingComplete = false; _reason = "kill_identity_unavailable"; return; }
            if (!_kills.TryGetValue(platformId, out BloodmoonKillRank r))
            {
                // Players beyond the cap are dropped, and their kills then go uncounted.
                if (_kills.Count >= MaxPlayers) { _rankingComplete = false; _reason = "ranking_capacity"; return; }
                r = new BloodmoonKillRank { PlatformId = platformId }; _kills.Add(platformId, r);
            }
            // This stops counting instead of letting either counter overflow.
            if (r.Kills == int.MaxValue || _killSequence == long.MaxValue)
            { _rankingComplete = false; _reason = "ranking_capacity"; return; }
            // The name is refreshed on every kill. The last-kill sequence records who reached
            // their count first.
            r.Name = Trim(name); r.Kills++; r.LastKillSequence = ++_killSequence;
        }

        /// <summary>
        /// Ranking is ordered by kills descending, then by earlier last kill, then by ordinal id.
        /// Example: A and B both have 5 kills, at sequences 12 and 9, so B ranks first. An end
        /// ranking is complete only together with survival.
        /// </summary>
        private BloodmoonRewardCheckpoint Snapshot(string phase, long minute, long utc,
            bool survivalComplete, BloodmoonSurvivor[] survivors) => new BloodmoonRewardCheckpoint {
            WorldEpoch = _epoch, BootId = _boot, NightDay = _night, Phase = phase,
            CapturedAtUnixMs = utc, GameMinute = minute, SurvivalComplete = survivalComplete,
            RankingComplete = _rankingComplete && (phase == "start" || survivalComplete), Reason = _reason,
            Survivors = survivors.Select(p => new BloodmoonSurvivor { PlatformId = p.PlatformId, Name = Trim(p.Name) }).ToArray(),
            Ranking = _kills.Values.Select(p => new BloodmoonKillRank { PlatformId = p.PlatformId,
                Name = p.Name, Kills = p.Kills, LastKillSequence = p.LastKillSequence })
                .OrderByDescending(p => p.Kills).ThenBy(p => p.LastKillSequence)
                .ThenBy(p => p.PlatformId, StringComparer.Ordinal).ToArray()
        };
        /// <summary>
        /// An id must be non-blank, at most 128 characters, and free of control characters.
        /// </summary>
        private static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 128 && !id.Any(char.IsControl);
        /// <summary>
        /// Names are cut to MaxPlayers characters, and null becomes "".
        /// </summary>
        private static string Trim(string value) => string.IsNullOrEmpty(value) ? "" : (value.Length <= MaxPlayers ? value : value.Substring(0, MaxPlayers));
    }
}
