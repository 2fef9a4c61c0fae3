using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// World readiness, game preferences read by name, serverconfig.xml values and the live
    /// statistics snapshot behind world_stats, serverstats and the XUI live cvars.
    ///
    /// Preferences are looked up by enum name, so a name the running game does not know reads as
    /// 0, "" or false instead of throwing. Snapshot reads game state and must run on the main
    /// thread (world_stats wraps it in MainThread.Run).
    /// </summary>
    public static class WorldStatsHelper
    {
        private static volatile bool _worldReady;

        /// <summary>True between GameStartDone and world shutdown.</summary>
        public static bool WorldReady => _worldReady;

        public static void SetWorldReady(bool ready)
        {
            _worldReady = ready;
        }

        public static int PrefInt(string name)
        {
            try { return Enum.TryParse(name, out EnumGamePrefs pref) ? GamePrefs.GetInt(pref) : 0; }
            catch { return 0; }
        }

        public static string PrefString(string name)
        {
            try { return Enum.TryParse(name, out EnumGamePrefs pref) ? GamePrefs.GetString(pref) ?? "" : ""; }
            catch { return ""; }
        }

        public static bool PrefBool(string name)
        {
            try { return Enum.TryParse(name, out EnumGamePrefs pref) && GamePrefs.GetBool(pref); }
            catch { return false; }
        }

        /// <summary>
        /// Reads an integer game statistic by name; a name that is not a statistic is tried as a
        /// game preference. False when neither knows the name.
        /// </summary>
        public static bool TryStatInt(string name, out int value)
        {
            value = 0;
            try
            {
                if (Enum.TryParse(name, out EnumGameStats stat)) { value = GameStats.GetInt(stat); return true; }
                if (Enum.TryParse(name, out EnumGamePrefs pref)) { value = GamePrefs.GetInt(pref); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Every &lt;property name value&gt; of the serverconfig.xml the game loaded (see
        /// ConfigFileArg). Empty when the file is not found or does not parse.
        /// </summary>
        public static IDictionary<string, string> ServerConfig()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = ConfigFileArg.Resolve()?.Path;
                if (string.IsNullOrEmpty(path)) return values;
                foreach (var e in XDocument.Load(path).Descendants("property"))
                {
                    string key = e.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(key)) continue;
                    // A repeated property keeps its last value, as the file is read top to bottom.
                    values[key] = e.Attribute("value")?.Value ?? "";
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] serverconfig read: " + ex.Message); }
            return values;
        }

        /// <summary>One serverconfig.xml value, or null when it is not set.</summary>
        public static string ConfigValue(string name)
        {
            return ServerConfig().TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>Live statistics of the running server. Call on the main thread.</summary>
        public static WorldStatsResponse Snapshot()
        {
            World world = GameManager.Instance?.World;
            var s = new WorldStatsResponse
            {
                WorldReady = WorldReady && world != null,
                ServerName = PrefString("ServerName"),
                GameWorld = PrefString("GameWorld"),
                WorldName = PrefString("GameWorld"),
                GameMode = PrefString("GameMode"),
                ServerPort = PrefInt("ServerPort"),
                MaxPlayers = PrefInt("ServerMaxPlayerCount"),
                BloodmoonFreq = PrefInt("BloodMoonFrequency"),
                DayNightLengthMin = PrefInt("DayNightLength"),
                GameVersion = V3Compat.GetGameVersion(),
            };
            IDictionary<string, string> config = null;
            // Values the preferences leave empty fall back to serverconfig.xml.
            if (string.IsNullOrEmpty(s.ServerName) && (config ??= ServerConfig()).TryGetValue("ServerName", out var cfgName)) s.ServerName = cfgName;
            if (s.MaxPlayers <= 0 && (config ??= ServerConfig()).TryGetValue("ServerMaxPlayerCount", out var rawMax) && int.TryParse(rawMax, out int max)) s.MaxPlayers = max;
            if ((config ??= ServerConfig()).TryGetValue("Region", out var region)) s.Region = region ?? "";
            if (TryStatInt("GameDifficulty", out int difficulty)) s.GameDifficulty = difficulty;

            try { s.OnlineCount = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.Count ?? 0; }
            catch { }
            try
            {
                float dt = UnityEngine.Time.deltaTime;
                s.ServerFps = dt > 0f ? Math.Round(1.0 / dt, 1) : 0;
            }
            catch { }
            if (world == null) return s;

            try { s.WorldEpoch = NativeWorldEpoch.Read(world); }
            catch { }
            try
            {
                var t = GameUtils.WorldTimeToElements(world.worldTime);
                s.GameDay = t.Days;
                s.GameHour = t.Hours;
                s.GameMinute = t.Minutes;
                int bloodMoonDay = GameStats.GetInt(EnumGameStats.BloodMoonDay);
                s.NextBloodmoonInDays = Math.Max(0, bloodMoonDay - t.Days);
                var duskDawn = GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength));
                s.IsBloodmoonNow = GameUtils.IsBloodMoonTime(world.worldTime, duskDawn, bloodMoonDay);
            }
            catch (Exception ex) { Log.Warning("[CylaLix] world stats time: " + ex.Message); }
            try
            {
                foreach (Entity e in world.Entities.list.ToArray())
                {
                    if (e == null) continue;
                    s.EntityTotal++;
                    if (e is EntityVehicle) s.VehicleCount++;
                    else if (e is EntityZombie) s.ZombieCount++;
                    // Animals, tame or hostile (an enemy that is not a zombie, such as a wolf); drones and players are not.
                    else if (e is EntityAnimal || e is EntityEnemy) s.AnimalCount++;
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] world stats entities: " + ex.Message); }
            return s;
        }
    }
}
