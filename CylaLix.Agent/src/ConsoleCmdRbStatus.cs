/*
 * Builds and prints a text status table for the running server. Build gathers a WorldStatsHelper
 * snapshot plus separate preferences, connection info and the client list, then formats
 * fixed-width lines. The helpers turn game hour, day and stat values into clock, night, blood-moon
 * and uptime strings. Most lookups are wrapped so a failure yields a placeholder ("?", "", 0 or
 * false) instead of aborting. Execute catches anything left over and prints its message.
 */
using System;
using System.Collections.Generic;

namespace CylaLix.Agent
{
    // rb-status / serverstats — dump the current server status table to the console as text.
    // Aliases: rb-status, serverstats, sstats.
    public class ConsoleCmdRbStatus : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Keep(new[] { "serverstats", "rb-status", "sstats" });
        public override string getDescription() => "CylaLix: full live server status (identity, players, world, fps, entities, blood moon).";
        public override string getHelp() => "serverstats — print a formatted live status table for the running server.\n  aliases: rb-status, sstats";
        public override int DefaultPermissionLevel => 0; // visible to mods/admins

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            try
            {
                foreach (var line in Build()) SdtdConsole.Instance.Output(line);
            }
            catch (Exception ex) { SdtdConsole.Instance.Output("[serverstats] error: " + ex.Message); }
        }

        private static List<string> Build()
        {
            var L = new List<string>();
            var s = WorldStatsHelper.Snapshot();

            string name = !string.IsNullOrEmpty(s.ServerName) ? s.ServerName : "7 Days to Die Server";
            string world = !string.IsNullOrEmpty(s.WorldName) ? s.WorldName : "?";
            string seed = S(() => WorldStatsHelper.PrefString("WorldGenSeed"));
            int port = I(() => WorldStatsHelper.PrefInt("ServerPort"));
            bool eac = B(() => WorldStatsHelper.PrefBool("EACEnabled"));
            // A null or failing password lookup becomes "", which reads as no password.
            bool pwd = S(() => WorldStatsHelper.PrefString("ServerPassword")).Length > 0;
            string host = JoinableBanner.LastPublicIp ?? "<detecting>";
            string cfg = S(() => { var c = ConfigFileArg.Resolve(); return string.IsNullOrEmpty(c?.Path) ? "(default)" : c.Path; });
            // S returns "" when the resolver throws, and that is mapped back to "(default)" here.
            if (cfg.Length == 0) cfg = "(default)";
            string mode = string.IsNullOrEmpty(s.GameMode) ? "" : s.GameMode;
            string region = string.IsNullOrEmpty(s.Region) ? "?" : s.Region;
            string diff = DifficultyName(s.GameDifficulty);

            // connected-player names
            string players = "";
            try
            {
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                // At most the first eight names are joined, and a " ..." suffix marks that more
                // are connected. Null clients or names show as "?".
                if (list != null && list.Count > 0)
                    players = string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(list, 8), c => c?.playerName ?? "?")) + (list.Count > 8 ? " ..." : "");
            }
            catch { }

            string bar = new string('=', 59), div = new string('-', 59);
            bool night = IsNight(s.GameHour);
            L.Add(bar);
            L.Add("  R E F U G E B O T  --  " + Cap(name, 26) + "   [ ONLINE ]");
            L.Add(bar);
            L.Add("  Connect    " + host + ":" + (port > 0 ? port : 26900) + "    EAC:" + (eac ? "ON" : "OFF") + "    Pass:" + (pwd ? "Yes" : "No"));
            L.Add("  World      " + world + (seed.Length > 0 ? "  (seed " + seed + ")" : ""));
            L.Add("  " + (mode.Length > 0 ? "Mode       " + mode + "    " : "") + "Difficulty " + diff + "    Region " + region);
            L.Add("  Config     " + cfg);
            L.Add(div);
            L.Add("  Players    " + s.OnlineCount + " / " + s.MaxPlayers + (players.Length > 0 ? "     " + players : ""));
            L.Add("  Day/Time   Day " + s.GameDay + "    " + Clock(s.GameHour, s.GameMinute) + (night ? "  (night)" : "  (day)"));
            L.Add("  FPS        " + (int)Math.Round(s.ServerFps) + "        Uptime " + Uptime());
            L.Add("  Entities   " + s.ZombieCount + " zombies, " + s.AnimalCount + " animals, " + s.VehicleCount + " vehicles  (" + s.EntityTotal + " total)");
            L.Add("  BloodMoon  " + BloodMoon(s.GameDay, s.GameHour, s.GameMinute));
            L.Add(bar);
            return L;
        }

        private static string BloodMoon(int day, int hour, int min)
        {
            try
            {
                if (SandboxHelper.BloodMoonsDisabled) return "disabled";
                int horde = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                int daysTo = horde - day;
                // A horde day earlier than the current day reports "passed".
                if (daysTo < 0) return "passed";
                int dusk = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength)).Item1;
                // Counts game minutes until dusk on the horde day: days ahead times 1440, plus
                // dusk in minutes, minus the current time. For example, horde day 7, day 5, dusk
                // 22 and 10:30 give 2*1440 + 1320 - 630 = 3570.
                long gmins = (long)(horde - day) * 1440 + (long)dusk * 60 - (hour * 60 + min);
                string t = "";
                if (gmins > 0)
                {
                    // The sandbox value is tried first, then the preference, then 60.
                    if (!SandboxHelper.TryGetInt("DayNightLength", out int dnl) || dnl <= 0) dnl = WorldStatsHelper.PrefInt("DayNightLength");
                    if (dnl <= 0) dnl = 60;
                    // dnl is treated as real minutes per 1440-minute game day: 3570 game minutes
                    // at 60 gives 148.75, shown as "~2h 28m real".
                    double real = gmins * dnl / 1440.0;
                    int h = (int)(real / 60), mi = (int)(real % 60);
                    t = "    ~" + (h > 0 ? h + "h " + mi + "m" : mi + "m") + " real";
                }
                // On the horde day itself the result is "TONIGHT". After dusk gmins is zero or
                // below, so no countdown is added.
                return (daysTo <= 0 ? "TONIGHT" : "in " + daysTo + (daysTo == 1 ? " day" : " days") + " (day " + horde + ")") + t;
            }
            catch { return "?"; }
        }

        private static string Uptime()
        {
            try
            {
                int s = (int)UnityEngine.Time.realtimeSinceStartup;
                int h = s / 3600, m = (s % 3600) / 60;
                // Under an hour shows minutes and seconds: 125 s gives "2m 5s", while 3725 s gives
                // "1h 2m".
                return h > 0 ? h + "h " + m + "m" : m + "m " + (s % 60) + "s";
            }
            catch { return "?"; }
        }

        private static bool IsNight(int hour)
        {
            try
            {
                var d = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                int dusk = d.Item1, dawn = d.Item2;
                // Night wraps past midnight: with dusk 22 and dawn 4, hours 22 to 23 and 0 to 3
                // count as night. A failing stat lookup reports day.
                return hour >= dusk || hour < dawn;
            }
            catch { return false; }
        }

        private static string DifficultyName(int d)
        {
            // Values outside 0 to 5 print "Unknown".
            switch (d)
            {
                case 0: return "Scavenger";
                case 1: return "Adventurer";
                case 2: return "Nomad";
                case 3: return "Warrior";
                case 4: return "Survivalist";
                case 5: return "Insane";
                default: return "Unknown";
            }
        }

        private static string Clock(int h, int m)
        {
            // Pads single digits, so 7 and 5 give "07:05".
            return (h < 10 ? "0" : "") + h + ":" + (m < 10 ? "0" : "") + m;
        }

        /// <summary>
        /// Truncates to at most n characters; the header uses 26.
        /// </summary>
        private static string Cap(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

        private static string S(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        private static int I(Func<int> f) { try { return f(); } catch { return 0; } }
        private static bool B(Func<bool> f) { try { return f(); } catch { return false; } }
    }
}
