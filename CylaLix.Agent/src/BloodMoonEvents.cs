/*
 * Runs a background loop that, every 20 seconds, queues a tick on the main thread. Each tick reads
 * the world clock and the blood moon day, and turns what changed since the previous tick into
 * announcements: blood moon start and end, a once-a-day "tonight" notice with an ETA, 30- and
 * 10-minute warnings, and on other days a nightfall warning. Start and Stop share a generation
 * counter under LoopSync, so an old loop thread exits and a new one makes Tick reset its state.
 * State is also reset when Prisma compatibility is on, blood moons are disabled, or the World
 * instance changes. The first tick after any reset only records the current state, so no edge
 * fires at startup. Status, IsActiveNow and FireTest give on-demand reads and tests.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CylaLix.Agent
{
    /// Native bloodmoon start/end + pre-alert announcements.
    /// Watches World.worldTime (not Prisma's elapsedTime). Observe-only on
    /// the native path (other than the opt-in DespawnAllOnStart cleanup).
    public static class BloodMoonEvents
    {
        /// <summary>
        /// Warnings and edges are only seen at this spacing, so each one fires on the first tick
        /// that lands inside its window.
        /// </summary>
        private const int IntervalMs = 20_000;

        private static bool _running;
        /// <summary>
        /// Incremented by every Start and Stop. A loop thread keeps running only while the value it
        /// captured still matches.
        /// </summary>
        private static int  _loopGeneration;
        private static bool _initialized;
        /// <summary>
        /// The loop generation Tick last ran for. When it differs, a new loop has begun, so the
        /// tracked state is discarded.
        /// </summary>
        private static int _cycleGeneration;

        private static World _world;
        private static int  _trackedBmDay = -1; // horde day we've fired "tonight" for
        /// <summary>
        /// Real-minute thresholds before dusk on the blood moon day. _firedWarns holds each one at
        /// most once per blood moon day.
        /// </summary>
        private static readonly int[] WarnMinutes = { 30, 10 };
        private static readonly HashSet<int> _firedWarns = new HashSet<int>();
        private static bool _announcedTonight;

        /// <summary>
        /// The active state from the previous tick. Start and end edges are found by comparing
        /// against it.
        /// </summary>
        private static bool _wasActive;

        /// <summary>
        /// The game day whose nightfall warning has already been handled; -1 means none yet.
        /// </summary>
        private static int _nightfallAnnouncedDay = -1;
        private static readonly object LoopSync = new object();

        public static void Start()
        {
            lock (LoopSync)
            {
                // This guard makes a second Start a no-op while a loop is already running.
                if (_running) return;
                _running = true;
                int generation = ++_loopGeneration;
                new Thread(() => Loop(generation)) { IsBackground = true, Name = "CylaLix.BloodMoonEvents" }.Start();
            }
            Log.Out("[CylaLix] BloodMoonEvents started.");
        }

        public static void Stop()
        {
            lock (LoopSync)
            {
                _running = false;
                // Bumping the generation, not just clearing _running, matters for a quick Stop
                // then Start. The old thread's captured value goes stale, so it exits instead of
                // ticking alongside the new loop.
                _loopGeneration++;
            }
        }

        private static bool IsCurrent(int generation)
        {
            lock (LoopSync) return _running && _loopGeneration == generation;
        }

        private static void Loop(int generation)
        {
            while (IsCurrent(generation))
            {
                // The check is repeated inside the main-thread delegate, so a Stop that lands
                // after the loop check still suppresses the tick.
                try { MainThread.Run(() => { if (IsCurrent(generation)) Tick(generation); }); }
                catch (Exception ex) { Log.Warning("[CylaLix] BloodMoonEvents tick: " + ex.Message); }
                // The thread sleeps after every tick, so Stop can take up to one interval to end
                // the thread.
                Thread.Sleep(IntervalMs);
            }
        }

        private static void ResetCycle()
        {
            _initialized = false;
            _world = null;
            _trackedBmDay = -1;
            _announcedTonight = false;
            _wasActive = false;
            _firedWarns.Clear();
            _nightfallAnnouncedDay = -1;
        }

        private static void Tick(int generation)
        {
            if (_cycleGeneration != generation) { _cycleGeneration = generation; ResetCycle(); }
            // While Prisma handles blood moons or they are disabled, state is kept reset, so
            // re-enabling begins with an observe-only snapshot.
            if (PrismaCompat.Enabled || SandboxHelper.BloodMoonsDisabled) { ResetCycle(); return; }
            World w = GameManager.Instance?.World;
            if (w == null) { ResetCycle(); return; }
            // A different World object means another game was loaded, so state from the old world
            // is dropped.
            if (!ReferenceEquals(w, _world)) { ResetCycle(); _world = w; }

            ulong wt = w.worldTime;
            (int H, int hr, int min) = GameUtils.WorldTimeToElements(wt);
            int bmDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);
            (int duskHour, int dawnHour) = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
            // Active is derived from world time, the dusk and dawn hours, and the blood moon day,
            // not from any event.
            bool active = GameUtils.IsBloodMoonTime(wt, (duskHour, dawnHour), bmDay);

            // The online count gates only the announcements. State changes are still recorded when
            // nobody is connected.
            int online = SafeOnline();

            // First snapshot only records the current state
            if (!_initialized) { _initialized = true; _wasActive = active; _trackedBmDay = bmDay; return; }

            // The blood moon day moves on after each horde night. Clearing these flags re-arms the
            // "tonight" notice and the warnings for the new day.
            if (bmDay != _trackedBmDay) { _trackedBmDay = bmDay; _announcedTonight = false; _firedWarns.Clear(); }

            // Edge: bloodmoon just STARTED
            if (active && !_wasActive)
            {
                _wasActive = true;
                // The despawn is opt-in, and its failure is logged without blocking the start
                // announcement.
                if (BloodMoonSpawnerConfig.DespawnAllOnStart)
                {
                    try { BloodMoonSpawnerControl.DespawnHostiles(); }
                    catch (Exception ex) { Log.Warning("[CylaLix] BloodMoon DespawnAllOnStart: " + ex.Message); }
                }
                if (online > 0) EventMessages.AnnounceBloodmoonStart();
                return;
            }
            // Edge: bloodmoon just ENDED (dawn) 
            if (!active && _wasActive)
            {
                _wasActive = false;
                _announcedTonight = false; // re-arm next day
                if (online > 0) EventMessages.AnnounceBloodmoonEnd();
                return;
            }
            if (active) return; // mid-night: nothing else to say

            // Daytime: count down toward tonight's bloodmoon
            if (H != bmDay)
            {
                // On any day other than the blood moon day, only the generic nightfall countdown
                // applies.
                try { NightfallTick(H, hr, min, duskHour, online); }
                catch (Exception ex) { Log.Warning("[CylaLix] BloodMoonEvents nightfall: " + ex.Message); }
                return;
            }
            // This returns -1 once the clock is at or past dusk, leaving nothing to count down.
            int realMin = RealMinUntilDusk(hr, min, duskHour);
            if (realMin < 0) return;

            // Once per day: "bloodmoon tonight", with rough ETA
            if (!_announcedTonight)
            {
                _announcedTonight = true;
                if (online > 0) EventMessages.AnnounceBloodmoonTonight(Fmt(realMin));
            }

            // 30-min and 10-min warnings (fire when first observed within the window)
            foreach (int w30 in WarnMinutes)
            {
                if (_firedWarns.Contains(w30)) continue;
                if (realMin <= w30)
                {
                    _firedWarns.Add(w30);
                    // Example: the 30 mark is marked fired as soon as realMin ≤ 30, but it is
                    // announced only for 28–30. If it is first seen at 25, it is silently
                    // consumed.
                    if (online > 0 && realMin >= w30 - 2) // don't warn if first noticed well past the mark
                        EventMessages.AnnounceBloodmoonWarning(realMin);
                }
            }
        }

        /// Game minutes (clock 0..1439) until the ACTUAL bloodmoon start hour, converted to real minutes.
        private static int RealMinUntilDusk(int hour, int min, int duskHour)
        {
            // Example: dusk 22 at 20:30 gives 1320 − 1230 = 90 game minutes.
            int gameMin = duskHour * 60 - (hour * 60 + min);
            if (gameMin <= 0) return -1;
            // DayNightLength is used as real minutes per 1440 game minutes. A non-positive value
            // falls back to 60.
            int dayLen = WorldStatsHelper.PrefInt("DayNightLength");
            if (dayLen <= 0) dayLen = 60;
            // Continuing the example, 90 × 60 / 1440 = 3.75, which truncates to 3 real minutes.
            return (int)((double)gameMin * dayLen / 1440.0);
        }

        private static void NightfallTick(int day, int hour, int min, int duskHour, int online)
        {
            EventMessages.Config cfg = EventMessages.Snapshot();
            if (!cfg.NightfallEnabled) return;
            if (online <= 0) return; // nobody online, no announce
            // This caps nightfall at one announcement per game day.
            if (_nightfallAnnouncedDay == day) return; // once per game day

            // A non-positive configured value falls back to a 2-hour warning.
            int warn = cfg.NightfallWarnHours > 0 ? cfg.NightfallWarnHours : 2;
            int realMin = RealMinUntilDusk(hour, min, duskHour);
            if (realMin < 0) return;
            // This is the real-minute length of the warn window. Example: 2 hours with a 60-minute
            // day gives 120 × 60 / 1440 = 5.
            int warnRealMin = RealMinUntilDusk(duskHour - warn, 0, duskHour);
            if (realMin > warnRealMin) return;
            _nightfallAnnouncedDay = day;
            // The day is marked on its first tick inside the window. The message is sent only
            // within 3 real minutes of the mark, so a late first sighting stays quiet.
            if (realMin >= warnRealMin - 3) EventMessages.AnnounceNightfall(warn);
        }

        // ---- helpers ----
        private static string Fmt(int realMin)
        {
            // Example: 150 gives "2h 30m" and 45 gives "45m".
            int h = realMin / 60, m = realMin % 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }

        private static int SafeOnline()
        {
            // Any failure while reading the client list counts as nobody online.
            try { return SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.Count ?? 0; }
            catch { return 0; }
        }

        public static bool IsActiveNow()
        {
            try
            {
                // This repeats Tick's activity test but ignores PrismaCompat. Any exception reads
                // as not active.
                if (SandboxHelper.BloodMoonsDisabled) return false;
                World w = GameManager.Instance?.World;
                if (w == null) return false;
                (int dusk, int dawn) = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                return GameUtils.IsBloodMoonTime(w.worldTime, (dusk, dawn), GameStats.GetInt(EnumGameStats.BloodMoonDay));
            }
            catch { return false; }
        }

        /// Fire all four events as a player-visible health/end-to-end check.
        public static void FireTest()
        {
            // These calls go straight to the announcers, with no online check and no state change.
            EventMessages.AnnounceBloodmoonTonight("2h 30m");
            EventMessages.AnnounceBloodmoonWarning(10);
            EventMessages.AnnounceBloodmoonStart();
            EventMessages.AnnounceBloodmoonEnd();
        }

        /// One-line summary for "bloodmoon status" — when, or that it's on now.
        public static string Status()
        {
            try
            {
                if (SandboxHelper.BloodMoonsDisabled) return "disabled";
                World w = GameManager.Instance?.World;
                if (w == null) return "world not loaded";
                ulong wt = w.worldTime;
                (int H, int hr, int min) = GameUtils.WorldTimeToElements(wt);
                int bmDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                (int dusk, int dawn) = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                if (GameUtils.IsBloodMoonTime(wt, (dusk, dawn), bmDay)) return "ACTIVE NOW (horde night)";
                // The real-minute ETA exists only on the blood moon day. Example: day 7 at 18:00,
                // with dusk 22 and a 60-minute day, gives "day 7 (today)  ~10m real".
                int realMin = (H == bmDay) ? RealMinUntilDusk(hr, min, dusk) : -1;
                // A zero or negative difference prints "today". Example: day 5 with blood moon day
                // 7 gives "2 days".
                int daysAway = bmDay - H;
                return $"day {bmDay} ("
                    + (daysAway <= 0 ? "today" : daysAway + (daysAway == 1 ? " day" : " days"))
                    + ")" + (realMin >= 0 ? $"  ~{Fmt(realMin)} real" : "");
            }
            catch { return "?"; }
        }
    }
}
