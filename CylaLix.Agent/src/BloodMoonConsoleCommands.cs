/*
 * Console commands for the blood moon feature. `rb-bm` prints the event status or fires test
 * broadcasts. `rb-bmspawn` reads or changes the spawner settings on `BloodMoonSpawnerConfig`. Five
 * single-setting alias commands reuse the same setters. Every setter goes through
 * `BloodMoonSpawnerConsole`, so the verb form and the alias form parse, clamp and report values
 * the same way. With no value, a setter only prints the current setting. With a value it cannot
 * parse, it prints an error and leaves the setting unchanged. Writes go straight to the static
 * config properties, which are shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace CylaLix.Agent
{
    // ---- rb-bm: status ----
    public class ConsoleCmdRbBloodMoon : ConsoleCmdAbstract
    {
        /// <summary>
        /// The third argument is null here, whereas each per-setting alias below passes two extra
        /// `bms*`/`pc-bms*` names in that slot.
        /// </summary>
        public override string[] getCommands() => PrismaCompat.Cmds("bm", new[] { "rb-bm", "bloodmoon-status" }, null);
        public override string getDescription() { return "CylaLix: blood moon event status (+ 'rb-bm test' fires sample broadcasts)."; }
        public override string getHelp() { return "rb-bm        show next blood moon + real-life ETA\nrb-bm test   fire one of each event broadcast (test)"; }
        public override int DefaultPermissionLevel { get { return 0; } } // admin

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Only a first word of "test" (any case) fires the broadcasts. Any other input,
            // including unknown words or extra arguments, falls through to the status output.
            if (_params.Count >= 1 && _params[0].Equals("test", StringComparison.OrdinalIgnoreCase))
            {
                BloodMoonEvents.FireTest();
                SdtdConsole.Instance.Output("[rb-bm] fired the 4 sample event broadcasts.");
            }
            else
            {
                // Status comes from two sources: the event timing from `BloodMoonEvents` and the
                // current spawner settings from `BloodMoonSpawnerConfig`.
                SdtdConsole.Instance.Output("[rb-bm] Blood Moon: " + BloodMoonEvents.Status());
                SdtdConsole.Instance.Output("[rb-bm] " + BloodMoonSpawnerConfig.StatusLine());
            }
        }
    }

    // ---- rb-bmspawn: spawner scaling ----
    public class ConsoleCmdRbBloodMoonSpawner : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmspawn", new[] { "rb-bmspawn" }, null);
        public override string getDescription() { return "CylaLix: blood-moon spawner scaling (override/count/scale/maxalive/despawn)."; }
        public override string getHelp()
        {
            return "rb-bmspawn                     show current spawner config\n" +
                   "rb-bmspawn override <bool>     master gate (off = pure vanilla)\n" +
                   "rb-bmspawn count <n>           zombies per (scaled) player per party\n" +
                   "rb-bmspawn scale <bool>        scale by TOTAL online players\n" +
                   "rb-bmspawn maxalive <n>        bonus added to the 30-per-party cap\n" +
                   "rb-bmspawn despawn <bool>      despawn all hostiles at horde start\n" +
                   "  these set the LIVE session config; the admin UI persists across restarts.";
        }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// The whole parameter list is handed to `Dispatch`, which treats the first word as the
        /// verb and the second as its value.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { BloodMoonSpawnerConsole.Dispatch(_params); }
    }

    /// <summary>
    /// Holds the shared parsing and reporting logic used by `rb-bmspawn` and by each alias command,
    /// so both routes validate and clamp the same way.
    /// </summary>
    internal static class BloodMoonSpawnerConsole
    {
        internal static void Out(string s) { SdtdConsole.Instance.Output(s); }

        /// <summary>
        /// A null or empty list shows the full status line. Otherwise the verb is matched
        /// case-insensitively. Words after the second one are ignored.
        /// </summary>
        internal static void Dispatch(List<string> p)
        {
            if (p == null || p.Count == 0) { PrintAll(); return; }
            var verb = p[0].ToLowerInvariant();
            // A missing value is passed on as null, which every setter reads as "report the
            // current value" rather than as an error.
            var arg = p.Count >= 2 ? p[1] : null;
            switch (verb)
            {
                case "override": SetOverride(arg); break;
                case "count": SetCount(arg); break;
                case "scale": SetScale(arg); break;
                case "maxalive": SetMaxAlive(arg); break;
                case "despawn": SetDespawn(arg); break;
                // "show" and "status" behave the same as calling with no arguments.
                case "show": case "status": PrintAll(); break;
                // An unrecognised verb changes nothing and lists the accepted verbs.
                default: Out("[rb-bmspawn] unknown verb '" + verb + "'. Use: override|count|scale|maxalive|despawn (no args = show)."); break;
            }
        }

        internal static void PrintAll() { Out("[rb-bmspawn] " + BloodMoonSpawnerConfig.StatusLine()); }

        /// <summary>
        /// Each setter follows the same three steps. A null value reports the setting. An
        /// unparsable value prints an error and keeps the old setting. A valid value is stored and
        /// echoed.
        /// </summary>
        internal static void SetOverride(string v)
        {
            if (v == null) { Out("[rb-bmspawn] override = " + BloodMoonSpawnerConfig.Override); return; }
            if (!TryBool(v, out var b)) { Out("[rb-bmspawn] expected true/false, got '" + v + "'."); return; }
            BloodMoonSpawnerConfig.Override = b;
            Out("[rb-bmspawn] override = " + b + (b ? "  (scaling ACTIVE)" : "  (pure vanilla)"));
        }

        internal static void SetCount(string v)
        {
            if (v == null) { Out("[rb-bmspawn] count (per player) = " + BloodMoonSpawnerConfig.EnemyCountPerPlayer); return; }
            // Numbers outside 0–64 are clamped, not rejected: "count 100" stores 64 and "count -5"
            // stores 0. Only non-numeric text reaches the error message.
            if (!TryInt(v, 0, 64, out var n)) { Out("[rb-bmspawn] expected a number 0-64, got '" + v + "'."); return; }
            BloodMoonSpawnerConfig.EnemyCountPerPlayer = n;
            Out("[rb-bmspawn] count (per player) = " + n);
        }

        internal static void SetScale(string v)
        {
            if (v == null) { Out("[rb-bmspawn] scale (to online players) = " + BloodMoonSpawnerConfig.ScaleToOnlinePlayers); return; }
            if (!TryBool(v, out var b)) { Out("[rb-bmspawn] expected true/false, got '" + v + "'."); return; }
            BloodMoonSpawnerConfig.ScaleToOnlinePlayers = b;
            Out("[rb-bmspawn] scale (to online players) = " + b);
        }

        internal static void SetMaxAlive(string v)
        {
            if (v == null) { Out("[rb-bmspawn] maxalive (bonus over 30) = " + BloodMoonSpawnerConfig.AddMaxAlive); return; }
            // Clamped to 0–200, so "maxalive 500" stores 200.
            if (!TryInt(v, 0, 200, out var n)) { Out("[rb-bmspawn] expected a number 0-200, got '" + v + "'."); return; }
            BloodMoonSpawnerConfig.AddMaxAlive = n;
            // The reported cap is 30 plus the bonus. For example, "maxalive 20" prints a party cap
            // of up to 50.
            Out("[rb-bmspawn] maxalive (bonus over 30) = " + n + "  -> party cap now up to " + (30 + n));
        }

        internal static void SetDespawn(string v)
        {
            if (v == null) { Out("[rb-bmspawn] despawn-on-start = " + BloodMoonSpawnerConfig.DespawnAllOnStart); return; }
            if (!TryBool(v, out var b)) { Out("[rb-bmspawn] expected true/false, got '" + v + "'."); return; }
            BloodMoonSpawnerConfig.DespawnAllOnStart = b;
            Out("[rb-bmspawn] despawn-on-start = " + b);
        }

        /// <summary>
        /// Returns the first parameter or null, so an alias called with no arguments reports the
        /// current value instead of changing it.
        /// </summary>
        internal static string FirstArg(List<string> p)
        {
            if (p == null || p.Count < 1) return null;
            return p[0];
        }

        /// <summary>
        /// The input is trimmed and lower-cased before matching. Only true/1/yes/on and
        /// false/0/no/off are accepted, so "y" or "enable" fails and the caller prints an error.
        /// </summary>
        private static bool TryBool(string s, out bool b)
        {
            s = s.Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes" || s == "on") { b = true; return true; }
            if (s == "false" || s == "0" || s == "no" || s == "off") { b = false; return true; }
            b = false; return false;
        }

        /// <summary>
        /// Returns false only when the text is not an integer. In-range parsing succeeds, and
        /// out-of-range values are pulled to the nearest bound rather than refused.
        /// </summary>
        private static bool TryInt(string s, int lo, int hi, out int n)
        {
            if (!int.TryParse(s.Trim(), out n)) return false;
            if (n < lo) n = lo; else if (n > hi) n = hi;
            return true;
        }
    }

    // ---- Prisma-compatible per-setting aliases ----
    // Each alias sets exactly one BloodMoonSpawnerConfig property via the shared
    // BloodMoonSpawnerConsole setters and reports its current value when called
    // without args.

    public class ConsoleCmdRbBmOverride : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmoverride", new[] { "rb-bm-override" }, new[] { "bmsOverrideVanillaSpawner", "pc-bmsOverrideVanillaSpawner" });
        public override string getDescription() { return "CylaLix: blood-moon spawner master override (Prisma: bmsOverrideVanillaSpawner)."; }
        public override string getHelp() { return "rb-bm-override <true|false>   master gate (alias for rb-bmspawn override)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// The first argument goes to the same setter `rb-bmspawn override` uses, so calling with
        /// no argument prints the current gate value. The four aliases below work the same way for
        /// their own settings.
        /// </summary>
        public override void Execute(List<string> p, CommandSenderInfo s) { BloodMoonSpawnerConsole.SetOverride(BloodMoonSpawnerConsole.FirstArg(p)); }
    }

    public class ConsoleCmdRbBmCount : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmcount", new[] { "rb-bm-count" }, new[] { "bmsEnemyCount", "pc-bmsEnemyCount" });
        public override string getDescription() { return "CylaLix: blood-moon zombies per player (Prisma: bmsEnemyCount)."; }
        public override string getHelp() { return "rb-bm-count <n>   zombies per (scaled) player (alias for rb-bmspawn count)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> p, CommandSenderInfo s) { BloodMoonSpawnerConsole.SetCount(BloodMoonSpawnerConsole.FirstArg(p)); }
    }

    public class ConsoleCmdRbBmMaxAlive : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmmax", new[] { "rb-bm-maxalive" }, new[] { "bmsAddMaxAlive", "pc-bmsAddMaxAlive" });
        public override string getDescription() { return "CylaLix: blood-moon bonus max-alive (Prisma: bmsAddMaxAlive)."; }
        public override string getHelp() { return "rb-bm-maxalive <n>   bonus over the 30-per-party cap (alias for rb-bmspawn maxalive)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> p, CommandSenderInfo s) { BloodMoonSpawnerConsole.SetMaxAlive(BloodMoonSpawnerConsole.FirstArg(p)); }
    }

    public class ConsoleCmdRbBmScale : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmscale", new[] { "rb-bm-scale" }, new[] { "bmsAdjustForOnlinePlayers", "pc-bmsAdjustForOnlinePlayers" });
        public override string getDescription() { return "CylaLix: blood-moon scale to online players (Prisma: bmsAdjustForOnlinePlayers)."; }
        public override string getHelp() { return "rb-bm-scale <true|false>   scale by total online players (alias for rb-bmspawn scale)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> p, CommandSenderInfo s) { BloodMoonSpawnerConsole.SetScale(BloodMoonSpawnerConsole.FirstArg(p)); }
    }

    public class ConsoleCmdRbBmDespawn : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("bmdespawn", new[] { "rb-bm-despawn" }, new[] { "bmsDespawnAllOnStart", "pc-bmsDespawnAllOnStart" });
        public override string getDescription() { return "CylaLix: despawn all hostiles at horde start (Prisma: bmsDespawnAllOnStart)."; }
        public override string getHelp() { return "rb-bm-despawn <true|false>   despawn hostiles at horde start (alias for rb-bmspawn despawn)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> p, CommandSenderInfo s) { BloodMoonSpawnerConsole.SetDespawn(BloodMoonSpawnerConsole.FirstArg(p)); }
    }
}
