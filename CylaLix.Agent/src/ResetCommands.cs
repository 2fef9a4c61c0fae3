/*
 * Helpers and console commands for editing a player's progression and kill counters. ResetUtil
 * resolves online players, pushes updated stats to their client, finds and loads offline save
 * files, backs up a save file, and gates commands behind a timed confirmation. Each command
 * validates its numbers, resolves the player through Resolve, writes one field on the live entity
 * and then calls Sync; getprefab only reads the entity's position. All commands here act on online
 * players only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CylaLix.Agent {
    // Player-state reset commands: level, skill points, XP deficit and kill counters.
    internal static class ResetUtil {
        // Resolve an online player the way the base game does (entity id, name, or EOS/Steam id).
        public static bool Resolve(string who, out ClientInfo ci, out EntityPlayer player, out string err) {
            // Fails with a message when the token matches no online client, or when the client's
            // entity is absent from the world's player table. On success, both out values are set
            // together.
            ci = null; player = null; err = "";
            ClientInfo c = ConsoleHelper.ParseParamIdOrName(who, true, false);
            if (c == null) { err = "player not online: " + who; return false; }
            EntityPlayer ep;
            if (!GameManager.Instance.World.Players.dict.TryGetValue(c.entityId, out ep) || ep == null) {
                err = "player entity not loaded"; return false;
            }
            ci = c; player = ep; return true;
        }

        public static void Sync(ClientInfo ci, EntityPlayer player) {
            // Each step has its own try block, so a failure setting the flag still lets the stats
            // package reach the client, and the reverse. The package goes only to this client.
            try { player.Progression.bProgressionStatsChanged = true; } catch { }
            try { ci.SendPackage(NetPackageManager.GetPackage<NetPackagePlayerStats>().Setup(player)); }
            catch { }
        }

        // The player's save-file directory + the actual saved-file stem for a given UID.
        public static bool ResolveOfflineFile(string who, out string dir, out string stem, out string err) {
            // Succeeds only when the players directory exists and ProbeStem finds a file. dir is
            // assigned before the probe, so it stays filled even when the stem lookup fails.
            dir = ""; stem = ""; err = "";
            string d = TtpScanner.PlayersDir();
            if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) { err = "player data dir not found"; return false; }
            dir = d;
            string s = ProbeStem(d, who);
            if (s == null) { err = "no save file for: " + who; return false; }
            stem = s;
            return true;
        }
        static string ProbeStem(string dir, string token) {
            try {
                // Search order: first the token as an exact stem, then the EOS_, Steam_ and XBL_
                // forms for a token without an underscore, then a scan of every .ttp comparing the
                // part after the first underscore case-insensitively. Example: token EOS_12345
                // with only Steam_12345.ttp present matches in the scan, because both tails are
                // 12345. Any IO exception gives null.
                if (string.IsNullOrEmpty(token)) return null;
                if (File.Exists(Path.Combine(dir, token + ".ttp"))) return token;   // already prefixed
                int us = token.IndexOf('_');
                // An underscore at index 0 does not count as a prefix, so such a token still gets
                // the platform prefixes tried.
                bool hasPrefix = us > 0;       // raw-UID guard: never prefix a token that already has one
                if (!hasPrefix) {
                    string[] prefixes = { "EOS_", "Steam_", "XBL_" };   // prefix is `<Platform>_<NativeUserId>`
                    foreach (string pfx in prefixes) {
                        string c = pfx + token;
                        if (File.Exists(Path.Combine(dir, c + ".ttp"))) return c;
                    }
                }
                string tail = hasPrefix ? token.Substring(us + 1) : token;
                foreach (string f in Directory.GetFiles(dir, "*.ttp")) {    // last resort: suffix scan
                    string st = Path.GetFileNameWithoutExtension(f);
                    if (st == token) return st;
                    int u = st.IndexOf('_');
                    string t = u > 0 ? st.Substring(u + 1) : st;
                    if (string.Equals(t, tail, StringComparison.OrdinalIgnoreCase)) return st;
                }
            } catch { }
            return null;
        }

        // Load the player's save file to an in-memory PlayerDataFile on the main thread.
        public static bool LoadOffline(string dir, string stem, out PlayerDataFile pdf, out string err) {
            // The load runs inside MainThread.Run and reports through these locals, which are
            // copied to the out values after Run returns. A file whose bLoaded stays false counts
            // as a failure.
            PlayerDataFile outPdf = null; string outErr = "";
            MainThread.Run(() => {
                try {
                    PlayerDataFile p = new PlayerDataFile();
                    p.Load(dir, stem);
                    if (p.bLoaded) outPdf = p; else outErr = "file did not load";
                } catch (Exception e) { outErr = e.Message; }
            });
            pdf = outPdf; err = outErr; return outPdf != null;
        }

        // Keep a copy of the player's .ttp before any edit.
        public static string BackupTtp(string dir, string stem) {
            try {
                string src = Path.Combine(dir, stem + ".ttp");
                if (!File.Exists(src)) return null;   // nothing to back up
                // Three levels above the players directory, not inside it.
                string bakRoot = Path.Combine(Path.GetFullPath(Path.Combine(dir, "..", "..", "..")), "CylaLixData", "resets-backup");
                Directory.CreateDirectory(bakRoot);
                // The backup name joins the stem, the UTC time to the millisecond and the first
                // eight hex characters of a new Guid. Copy does not overwrite, so any name clash
                // throws into the catch, which logs a warning and returns null, the same result as
                // a missing source.
                string t = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                string nonce = Guid.NewGuid().ToString("N").Substring(0, 8);
                string dst = Path.Combine(bakRoot, stem + "-" + t + "-" + nonce + ".ttp");
                File.Copy(src, dst, false);           // same-ms+same-uid can't collide
                return dst;
            } catch (Exception e) { Log.Warning("[CylaLix] resets: .ttp backup failed: " + e.Message); return null; }
        }

        // ---- confirm gate (no CONFIRM -> arm/return false; with CONFIRM
        // inside a valid window -> consume + return true). ----
        public const int ConfirmWindowSeconds = 30;
        sealed class Pending { public string Key = ""; public DateTime ExpiresUtc; }
        static readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        static readonly object _pendingLock = new object();
        public static bool CheckConfirm(CommandSenderInfo sender, string cmd, IList<string> bareArgs, bool hadConfirm) {
            // The key ties the request to the sender's entity id, the command and the lowercased
            // arguments. The entity id is -1 when there is no remote client or it cannot be read.
            // A confirmation must repeat the same arguments. Example: entity 171 running rl with
            // 12345 and 5 gives the key 171|rl|12345 5.
            int entity = -1; try { entity = sender.RemoteClientInfo?.entityId ?? -1; } catch { }
            string key = entity + "|" + cmd + "|" + string.Join(" ", bareArgs).ToLowerInvariant();
            DateTime now = DateTime.UtcNow;
            lock (_pendingLock) {
                List<string> exp = new List<string>();
                // Expired entries are purged first. A confirmed call with a live entry consumes it
                // and returns true. Every other call, including a confirmed one with no entry,
                // arms a fresh 30-second entry and returns false, so a second confirmed call
                // inside the window then passes.
                foreach (KeyValuePair<string, Pending> kv in _pending) if (now > kv.Value.ExpiresUtc) exp.Add(kv.Key);
                foreach (string k in exp) _pending.Remove(k);
                if (hadConfirm && _pending.TryGetValue(key, out Pending p) && now <= p.ExpiresUtc) { _pending.Remove(key); return true; }
                _pending[key] = new Pending { Key = key, ExpiresUtc = now.AddSeconds(ConfirmWindowSeconds) };
                return false;
            }
        }
    }

    // --- rl: resetlevel <player> <level> -----------------------------------
    public class ConsoleCmdResetLevel : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("rl", null, new[] { "rl", "resetlevel" }); }
        public override string getDescription() { return "CylaLix: set a player's level."; }
        public override string getHelp() { return "rl <player> <level>   (relog may be needed to fully refresh)"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            // The level must parse and be at least 1. A setter exception is reported and returns
            // before Sync runs.
            if (_params.Count < 2 || !int.TryParse(_params[1], out int lvl) || lvl < 1) {
                SdtdConsole.Instance.Output("usage: rl <player> <level>"); return;
            }
            if (!ResetUtil.Resolve(_params[0], out ClientInfo ci, out EntityPlayer ep, out string err)) {
                SdtdConsole.Instance.Output("rl: " + err); return;
            }
            try { ep.Progression.Level = lvl; }
            catch (Exception e) { SdtdConsole.Instance.Output("rl: " + e.Message); return; }
            ResetUtil.Sync(ci, ep);
            SdtdConsole.Instance.Output("rl: set " + ci.playerName + " to level " + lvl);
        }
    }

    // --- rs: resetskillpoints <player> <count> -----------------------------
    public class ConsoleCmdResetSkillPoints : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("rs", null, new[] { "rs", "resetskillpoints" }); }
        public override string getDescription() { return "CylaLix: set a player's available skill points."; }
        public override string getHelp() { return "rs <player> <count>"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            // Zero is accepted, so a count of 0 leaves no available points; negative values are
            // rejected.
            if (_params.Count < 2 || !int.TryParse(_params[1], out int pts) || pts < 0) {
                SdtdConsole.Instance.Output("usage: rs <player> <count>"); return;
            }
            if (!ResetUtil.Resolve(_params[0], out ClientInfo ci, out EntityPlayer ep, out string err)) {
                SdtdConsole.Instance.Output("rs: " + err); return;
            }
            try { ep.Progression.SkillPoints = pts; }
            catch (Exception e) { SdtdConsole.Instance.Output("rs: " + e.Message); return; }
            ResetUtil.Sync(ci, ep);
            SdtdConsole.Instance.Output("rs: set " + ci.playerName + " skill points to " + pts);
        }
    }

    // --- red: removeexpdeficit <player> ------------------------------------
    public class ConsoleCmdRemoveExpDeficit : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("red", null, new[] { "red", "removeexpdeficit" }); }
        public override string getDescription() { return "CylaLix: clear a player's XP death-penalty (deficit)."; }
        public override string getHelp() { return "red <player>"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: red <player>"); return; }
            if (!ResetUtil.Resolve(_params[0], out ClientInfo ci, out EntityPlayer ep, out string err)) {
                SdtdConsole.Instance.Output("red: " + err); return;
            }
            // Clearing the deficit is the whole edit; as in the other commands, a setter exception
            // skips Sync.
            try { ep.Progression.ExpDeficit = 0; }
            catch (Exception e) { SdtdConsole.Instance.Output("red: " + e.Message); return; }
            ResetUtil.Sync(ci, ep);
            SdtdConsole.Instance.Output("red: cleared XP deficit for " + ci.playerName);
        }
    }

    // --- sps: setplayerstatus --------------------------------------------------
    public class ConsoleCmdSetPlayerStatus : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("sps", null, new[] { "sps", "setplayerstatus" }); }
        public override string getDescription() { return "CylaLix: set a player's zombie/player kill counter."; }
        public override string getHelp() { return "sps <player> <zombiekills|playerkills> <value>   (aliases: zkills, pkills)"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            // The value is checked before the player is resolved, but the stat name only after, so
            // an unknown stat for a player who is not online reports the resolve error instead.
            if (_params.Count < 3 || !int.TryParse(_params[2], out int val) || val < 0) {
                SdtdConsole.Instance.Output("usage: sps <player> <zombiekills|playerkills> <value>"); return;
            }
            if (!ResetUtil.Resolve(_params[0], out ClientInfo ci, out EntityPlayer ep, out string err)) {
                SdtdConsole.Instance.Output("sps: " + err); return;
            }
            string stat = _params[1].ToLowerInvariant();
            try {
                // Stat names are compared after lowercasing, so ZKills is accepted, and the reply
                // echoes the lowercased name.
                if (stat == "zombiekills" || stat == "zkills") ep.KilledZombies = val;
                else if (stat == "playerkills" || stat == "pkills") ep.KilledPlayers = val;
                else { SdtdConsole.Instance.Output("sps: status must be zombiekills/zkills or playerkills/pkills"); return; }
            } catch (Exception e) { SdtdConsole.Instance.Output("sps: " + e.Message); return; }
            ResetUtil.Sync(ci, ep);
            SdtdConsole.Instance.Output("sps: set " + ci.playerName + " " + stat + " to " + val);
        }
    }

    // --- getprefab (info only) ----
    public class ConsoleCmdGetPrefab : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("getprefab", null, new[] { "getprefab" }); }
        public override string getDescription() { return "CylaLix: report the prefab/POI a player is standing in."; }
        public override string getHelp() { return "getprefab <player>   (info only; reset/exclude subcommands are not implemented)"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: getprefab <player>"); return; }
            if (!ResetUtil.Resolve(_params[0], out ClientInfo ci, out EntityPlayer ep, out string err)) {
                SdtdConsole.Instance.Output("getprefab: " + err); return;
            }
            PrefabInstance pi = null;
            // A lookup that throws is treated the same as standing outside any prefab.
            try { pi = V3Compat.GetPoiAtPosition(GameManager.Instance.World, ep.position); } catch { }
            if (pi == null) { SdtdConsole.Instance.Output("getprefab: " + ci.playerName + " is not inside a prefab/POI"); return; }
            // Reports the instance's name, its bounding box position and its size exactly as
            // stored; nothing is changed.
            Vector3i p = pi.boundingBoxPosition; Vector3i s = pi.boundingBoxSize;
            SdtdConsole.Instance.Output("getprefab: '" + pi.name + "' at (" + p.x + "," + p.y + "," + p.z + ") size (" + s.x + "," + s.y + "," + s.z + ")");
        }
    }
}
