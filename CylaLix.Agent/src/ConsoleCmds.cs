/*
 * Defines the agent's server console commands, each a ConsoleCmdAbstract subclass that gets its
 * names from PrismaCompat.Cmds and writes every result line through SdtdConsole.Instance.Output.
 * Most player commands resolve the argument with ConsoleHelper.ParseParamIdOrName and then look up
 * the live entity in world.Players.dict by entityId, so a connected client whose entity is not
 * loaded is reported as not online. Buff and perk commands read native game state directly, while
 * removeplayerbuffs finds RemoveBuff by reflection on the buff container's runtime type. The jail,
 * banned-item, UTF-8 name and restart commands only parse arguments and pass them to Jail,
 * BannedItems and ShutdownScheduler. The classes share no state, and each Execute runs
 * independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    // ---- listbuffs : native buff registry dump ----------------------------------
    public class ConsoleCmdListBuffs : ConsoleCmdAbstract
    {
        /// <summary>
        /// The primary name, a null, and the aliases are handed to PrismaCompat.Cmds, and its array
        /// is what the console registers; every class below uses the same pattern.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("listbuffs", null, "listbuffs", "lbuffs"); }
        public override string getDescription() { return "CylaLix: list registered buffs (native BuffManager.Buffs)."; }
        public override string getHelp() { return "listbuffs            list every registered buff (id + localized name)\nlistbuffs <filter>   only buffs whose id/name contains <filter> (case-insensitive)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// Walks the whole static buff registry in name order, applies the optional filter to both
        /// id and display name, and ends with a count of printed rows only.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            var buffs = BuffManager.Buffs;
            // The registry is static game data, so it can be null before the game has loaded it.
            if (buffs == null) { SdtdConsole.Instance.Output("listbuffs: buff registry not loaded"); return; }
            // Only the first argument is used as the filter, and any further arguments are
            // ignored.
            string filter = _params.Count >= 1 ? _params[0] : null;
            int n = 0;
            // The sort is case-insensitive, so keys "Buff2" and "buff1" print as buff1 and then
            // Buff2, and the order stays stable between runs.
            foreach (var kv in buffs.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                var b = kv.Value;
                if (b == null) continue;
                // The buff's own Name is preferred over the dictionary key, and the empty fallback
                // keeps the IndexOf calls below from running on null.
                string key = b.Name ?? kv.Key ?? "";
                // A buff without a localized name falls back to its key, so it prints as "key
                // (key)".
                string loc = !string.IsNullOrEmpty(b.LocalizedName) ? b.LocalizedName : key;
                // The filter matches when either string contains it, ignoring case; for example,
                // "heal" matches a key "buffHealing" even if the localized name lacks it.
                if (filter != null &&
                    key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    loc.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // The counter only counts rows that pass the filter, so the summary reflects the
                // filtered view.
                n++;
                string desc = string.IsNullOrEmpty(b.Description) ? "" : "  -  " + b.Description;
                SdtdConsole.Instance.Output("  " + key + "  (" + loc + ")" + desc);
            }
            SdtdConsole.Instance.Output(filter == null ? string.Format("Total of {0} buff(s).", n)
                                                       : string.Format("{0} buff(s) matching '{1}'.", n, filter));
        }
    }

    // ---- listplayerbuffs : per-player active buffs ------------------------------
    public class ConsoleCmdListPlayerBuffs : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("listplayerbuffs", null, "listplayerbuffs", "lpbuffs"); }
        public override string getDescription() { return "CylaLix: list a player's active buffs (native EntityPlayer.Buffs.ActiveBuffs)."; }
        public override string getHelp() { return "listplayerbuffs            active buffs for ALL online players\nlistplayerbuffs <player>   active buffs for one player (name / id / entityId)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// With an argument it dumps one resolved player; without one it dumps every connected
        /// client whose entity is loaded.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            var world = GameManager.Instance?.World;
            if (world == null) { SdtdConsole.Instance.Output("listplayerbuffs: world not loaded"); return; }

            if (_params.Count >= 1)
            {
                // A null result means no connected client matched the name, id or entity id.
                var ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
                EntityPlayer p;
                // Both a missing client and a client without a loaded entity produce the same "not
                // online" message.
                if (ci == null || !world.Players.dict.TryGetValue(ci.entityId, out p) || p == null)
                { SdtdConsole.Instance.Output("listplayerbuffs: player not online: " + _params[0]); return; }
                DumpPlayer(ci.playerName, p);
                return;
            }

            // The null-conditional chain turns a missing ConnectionManager or client list into the
            // "no players online" branch instead of an exception.
            var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
            if (clients == null || clients.Count == 0) { SdtdConsole.Instance.Output("listplayerbuffs: no players online"); return; }
            int n = 0;
            foreach (ClientInfo c in clients)
            {
                if (c == null) continue;
                EntityPlayer p;
                // Clients whose entity is not yet in the world are skipped silently, and n counts
                // only the players actually dumped.
                if (!world.Players.dict.TryGetValue(c.entityId, out p) || p == null) continue;
                DumpPlayer(c.playerName, p);
                n++;
            }
            // This separates "clients connected but no entities loaded" from the empty-list case
            // handled above.
            if (n == 0) SdtdConsole.Instance.Output("listplayerbuffs: no online player entities loaded");
        }

        /// <summary>
        /// Prints one player header and one line per active buff. Each native read is wrapped in
        /// its own try/catch, so a failing property blanks only that field and does not stop the
        /// listing.
        /// </summary>
        private static void DumpPlayer(string name, EntityPlayer p)
        {
            List<BuffValue> active = null;
            // An exception while reading the buff list is treated the same as having no active
            // buffs.
            try { active = p.Buffs?.ActiveBuffs; } catch { }
            if (active == null || active.Count == 0)
            { SdtdConsole.Instance.Output(string.Format("{0} ({1}): (no active buffs)", name, p.entityId)); return; }

            SdtdConsole.Instance.Output(string.Format("{0} ({1}): {2} active buff(s):", name, p.entityId, active.Count));
            foreach (BuffValue bv in active)
            {
                if (bv == null) continue;
                string key = "";
                try { key = bv.BuffName ?? ""; } catch { }
                string loc = key;
                // loc starts as the key and is replaced only when the buff class exists and has a
                // non-empty localized name.
                try { var bc = bv.BuffClass; if (bc != null && !string.IsNullOrEmpty(bc.LocalizedName)) loc = bc.LocalizedName; } catch { }
                string dur = "";
                // The duration is shown only when it is positive and is truncated to whole
                // seconds, so 12.9 prints "(12s left)" and 0 prints nothing.
                try { float left = bv.DurationInSeconds; if (left > 0f) dur = string.Format("  ({0}s left)", (int)left); } catch { }
                // The localized name is added in parentheses only when it differs from the key,
                // which avoids output like "key (key)".
                SdtdConsole.Instance.Output("  " + key + (loc != key ? " (" + loc + ")" : "") + dur);
            }
        }
    }

    // ---- removeplayerbuffs : remove one (or all) buffs from a player ------------
    public class ConsoleCmdRemovePlayerBuffs : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("removeplayerbuffs", null, "removeplayerbuffs", "rpbuffs"); }
        public override string getDescription() { return "CylaLix: remove one or all active buffs from an online player."; }
        public override string getHelp() { return "removeplayerbuffs <player>            remove ALL active buffs\nremoveplayerbuffs <player> <buff>     remove one buff by name"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// Resolves an online player, finds a RemoveBuff(string, ...) method on the runtime type of
        /// the buff container, and then calls it once for the named buff or once per snapshotted
        /// active buff name.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: removeplayerbuffs <player> [buffName]"); return; }
            var world = GameManager.Instance?.World;
            if (world == null) { SdtdConsole.Instance.Output("removeplayerbuffs: world not loaded"); return; }
            var ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            EntityPlayer p;
            if (ci == null || !world.Players.dict.TryGetValue(ci.entityId, out p) || p == null)
            { SdtdConsole.Instance.Output("removeplayerbuffs: player not online: " + _params[0]); return; }

            // The container is held as object so that the method lookup below depends only on its
            // runtime type.
            object buffs = null;
            try { buffs = p.Buffs; } catch { }
            if (buffs == null) { SdtdConsole.Instance.Output("removeplayerbuffs: no buff container"); return; }
            var t = buffs.GetType();

            // Locate RemoveBuff(string buffName, ...) overload: pad trailing params
            // with their declared defaults (or Type.Missing).
            System.Reflection.MethodInfo removeM = null;
            // The first public instance RemoveBuff whose first parameter is a string is taken.
            // GetMethods returns methods in no guaranteed order, so with several such overloads,
            // whichever comes first is used.
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (m.Name != "RemoveBuff") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(string)) { removeM = m; break; }
            }
            if (removeM == null) { SdtdConsole.Instance.Output("removeplayerbuffs: RemoveBuff not found on this build"); return; }

            // Builds the argument array for the chosen method: the buff name first, then each
            // remaining parameter's declared default or Type.Missing. For RemoveBuff(string name,
            // bool flag = true), "buffX" becomes {"buffX", true}.
            Func<string, object[]> argsFor = buffName =>
            {
                // The parameter list is read again on each call, so the array always matches the
                // arity of removeM.
                var pi = removeM.GetParameters();
                var args = new object[pi.Length];
                args[0] = buffName;
                for (int i = 1; i < pi.Length; i++)
                    args[i] = pi[i].HasDefaultValue ? pi[i].DefaultValue : System.Type.Missing;
                return args;
            };

            if (_params.Count >= 2)
            {
                string buffName = _params[1];
                // The success line is written whenever Invoke returns without throwing.
                // RemoveBuff's return value is not inspected.
                try { removeM.Invoke(buffs, argsFor(buffName)); SdtdConsole.Instance.Output("removed '" + buffName + "' from " + ci.playerName); }
                catch (Exception ex) { SdtdConsole.Instance.Output("removeplayerbuffs: " + ex.Message); }
                return;
            }

            // Remove ALL active buffs (snapshot names first — the collection
            // mutates once a buff is removed).
            var names = new List<string>();
            // Null buff values and empty names are skipped, and a read failure on one entry drops
            // only that entry from the snapshot.
            try
            {
                var active = p.Buffs?.ActiveBuffs;
                if (active != null)
                    foreach (BuffValue bv in active)
                    {
                        try { string nm = bv?.BuffName; if (!string.IsNullOrEmpty(nm)) names.Add(nm); } catch { }
                    }
            } catch { }

            // removed counts calls that did not throw, not buffs confirmed gone.
            int removed = 0;
            foreach (string nm in names)
            {
                try { removeM.Invoke(buffs, argsFor(nm)); removed++; } catch { }
            }
            SdtdConsole.Instance.Output(string.Format("removed {0} buff(s) from {1}", removed, ci.playerName));
        }
    }

    // ---- listplayerskill : per-player perk/skill levels (native Progression) ----
    public class ConsoleCmdListPlayerSkill : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("listplayerskill", null, "listplayerskill", "lps"); }
        public override string getDescription() { return "CylaLix: list a player's perk/skill levels (native Progression; player must be online)."; }
        public override string getHelp() { return "listplayerskill <player>   list every perk + level for an ONLINE player\n(Progression isn't loaded for offline players — they must be connected.)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// Enumerates every registered progression class, looks up the player's level by the class
        /// name, and prints only classes with a level above zero, with their maximum.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: listplayerskill <player>"); return; }
            var world = GameManager.Instance?.World;
            if (world == null) { SdtdConsole.Instance.Output("listplayerskill: world not loaded"); return; }
            var ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            EntityPlayer p;
            if (ci == null || !world.Players.dict.TryGetValue(ci.entityId, out p) || p == null)
            { SdtdConsole.Instance.Output("listplayerskill: player not online: " + _params[0] + " (skills can't be read for offline players)"); return; }

            Progression prog = p.Progression;
            if (prog == null) { SdtdConsole.Instance.Output("listplayerskill: progression not loaded for " + ci.playerName); return; }
            // The class registry is static, so it is checked separately from the player's own
            // Progression.
            var classes = Progression.ProgressionClasses;
            if (classes == null) { SdtdConsole.Instance.Output("listplayerskill: progression registry not loaded"); return; }

            // The header shows the player's overall level and unspent skill points before the
            // per-perk lines.
            SdtdConsole.Instance.Output(string.Format("{0} ({1}) — level {2}, {3} skill point(s):", ci.playerName, p.entityId, prog.Level, prog.SkillPoints));
            int shown = 0;
            // The output follows the registry's enumeration order and is not sorted, unlike
            // listbuffs.
            foreach (var kv in classes)
            {
                ProgressionClass pc = kv.Value;
                if (pc == null || string.IsNullOrEmpty(pc.Name)) continue;
                int lvl = 0;
                // A missing progression value yields null, which ?? turns into 0, so that class is
                // skipped by the next check.
                try { lvl = prog.GetProgressionValue(pc.Name)?.Level ?? 0; } catch { }
                if (lvl <= 0) continue; // only show perks the player has actually taken
                // If reading MaxLevel throws, max stays 0 and the line reads like "3/0".
                int max = 0;
                try { max = pc.MaxLevel; } catch { }
                string display = pc.Name;
                try
                {
                    // The localization key is resolved through V3Compat.LocalizationGet; if that
                    // throws, the internal Name is shown instead.
                    string nk = pc.NameKey;
                    if (!string.IsNullOrEmpty(nk)) display = V3Compat.LocalizationGet(nk);
                }
                catch { }
                // shown counts printed perk lines for the closing summary.
                shown++;
                SdtdConsole.Instance.Output(string.Format("  {0}  {1}/{2}", display, lvl, max));
            }
            SdtdConsole.Instance.Output(string.Format("{0} perk(s) with at least 1 level.", shown));
        }
    }

    // ---- arrest : jail a player --------------------------------------------------
    public class ConsoleCmdArrest : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("arrest", null, "arrest"); }
        public override string getDescription() { return "CylaLix: jail a player at the configured jail position."; }
        public override string getHelp() { return "arrest <player> [jailMinutes]   (omit minutes = indefinite; set position with 'jailpos' first)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// Resolves an online client, parses an optional minute count, and passes both to
        /// Jail.Arrest, which reports failure through err.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: arrest <player> [minutes]"); return; }
            ClientInfo ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            if (ci == null) { SdtdConsole.Instance.Output("arrest: player not online: " + _params[0]); return; }
            int minutes = 0; int m;
            // Non-numeric, zero or negative minutes leave minutes at 0, which the help text calls
            // indefinite. "arrest Bob 15" gives 15, and "arrest Bob -5" gives 0.
            if (_params.Count >= 2 && int.TryParse(_params[1], out m) && m > 0) minutes = m;
            string err;
            // The duration suffix is printed only for a positive minute count, matching what was
            // passed to Jail.Arrest.
            if (Jail.Arrest(ci, minutes, out err))
                SdtdConsole.Instance.Output("arrest: jailed " + ci.playerName + (minutes > 0 ? string.Format(" for {0} min", minutes) : ""));
            else
                SdtdConsole.Instance.Output("arrest: " + err);
        }
    }

    // ---- release : release a jailed player ----------------------------------------
    public class ConsoleCmdRelease : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("release", null, "release"); }
        public override string getDescription() { return "CylaLix: release a player from jail."; }
        public override string getHelp() { return "release <player name/id | platformId>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        /// <summary>
        /// Builds a platform id string and lets Jail.Release report whether anyone was released.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: release <player>"); return; }
            // Fall back to the raw argument as platform id when no client matches.
            ClientInfo ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            // A matched client without a PlatformId passes an empty string. An unmatched argument
            // is passed through unchanged, so offline players can be released by their readable
            // platform id.
            string pid = ci != null ? (ci.PlatformId?.ReadablePlatformUserIdentifier ?? "") : _params[0];
            SdtdConsole.Instance.Output(Jail.Release(pid) ? "release: released " + (ci != null ? ci.playerName : _params[0])
                                                          : "release: " + _params[0] + " was not jailed");
        }
    }

    // ---- jailpos : set the jail position ------------------------------------------
    public class ConsoleCmdJailPos : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("jailpos", null, "jailpos"); }
        public override string getDescription() { return "CylaLix: set the jail position that arrested players are confined to."; }
        public override string getHelp() { return "jailpos <x> <y> <z>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            int x, y, z;
            // All three values must parse as integers, so "jailpos 10 62.5 -30" is rejected
            // because 62.5 is not an int.
            if (_params.Count < 3 || !int.TryParse(_params[0], out x) || !int.TryParse(_params[1], out y) || !int.TryParse(_params[2], out z))
            { SdtdConsole.Instance.Output("usage: jailpos <x> <y> <z>"); return; }
            // Only the coordinates are stored here; when a position is required is up to
            // Jail.Arrest.
            Jail.SetJailPos(x, y, z);
            SdtdConsole.Instance.Output(string.Format("jailpos: jail position set to ({0},{1},{2})", x, y, z));
        }
    }

    // ---- shutdownba : blood-moon-aware scheduled restart --------------------------
    public class ConsoleCmdShutdownBa : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("shutdownba", null, "shutdownba"); }
        public override string getDescription() { return "CylaLix: schedule a blood-moon-aware server restart (defers during blood moon)."; }
        public override string getHelp() { return "shutdownba <minutes>\nshutdownba stop\n(Note: resetvehicles/resetdrones flags are not implemented.)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // A missing argument prints usage without changing any pending restart.
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: shutdownba <minutes|stop>"); return; }
            // "stop", "STOP" and "Stop" all cancel; the message is the same whether or not a
            // restart was pending.
            if (_params[0].Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                ShutdownScheduler.Stop();
                SdtdConsole.Instance.Output("shutdownba: cancelled any pending restart");
                return;
            }
            int minutes;
            // Zero is accepted as a delay, while negative or non-numeric values print usage.
            if (!int.TryParse(_params[0], out minutes) || minutes < 0)
            { SdtdConsole.Instance.Output("usage: shutdownba <minutes|stop>"); return; }
            // The parsed minute count goes straight to ShutdownScheduler.Start along with a
            // literal true.
            ShutdownScheduler.Start(minutes, true);
            SdtdConsole.Instance.Output(string.Format("shutdownba: restart scheduled in {0} minute(s) (blood-moon-aware)", minutes));
        }
    }

    // ---- isbloodmoon : query blood-moon state -------------------------------------
    public class ConsoleCmdIsBloodMoon : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("isbloodmoon", null, "isbloodmoon"); }
        public override string getDescription() { return "CylaLix: report whether a blood moon is currently active."; }
        public override string getHelp() { return "isbloodmoon"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // active starts false, so any failure below is reported as "False".
            bool active = false;
            try {
                // Any null along the chain gives false through ??, and an exception is also
                // swallowed into false, so "False" can also mean the state could not be read.
                active = GameManager.Instance.World?.aiDirector?.BloodMoonComponent?.BloodMoonActive ?? false;
            }
            catch { }
            SdtdConsole.Instance.Output(string.Format("Blood moon active: {0}", active));
        }
    }

    // ---- executeonclient : run a command ON a client -----------------------------
    public class ConsoleCmdExecuteOnClient : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("eoc", null, "eoc", "executeonclient"); }
        public override string getDescription() { return "CylaLix: run a console command locally on a player's client (via NetPackageConsoleCmdClient)."; }
        public override string getHelp() { return "eoc <player name/id/entityId> <command...>\nThe command runs on the player's CLIENT, not the server (e.g. 'xui open windows')."; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // At least a player and one command word are required.
            if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: eoc <player> <command>"); return; }
            ClientInfo ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            if (ci == null) { SdtdConsole.Instance.Output("eoc: player not online: " + _params[0]); return; }
            // All remaining arguments are joined with spaces, and double quotes are trimmed only
            // at the ends: ["\"xui", "open", "windows\""] becomes xui open windows.
            string cmd = string.Join(" ", _params.Skip(1)).Trim('"');
            try
            {
                // The package is obtained from NetPackageManager, set up with the command text and
                // a literal true, and sent only to the resolved client.
                ci.SendPackage(NetPackageManager
                    .GetPackage<NetPackageConsoleCmdClient>()
                    .Setup(cmd, true));
                // This confirms that the package was sent, not that the client ran the command.
                SdtdConsole.Instance.Output("eoc: sent to " + ci.playerName + "'s client: " + cmd);
            }
            catch (Exception ex) { SdtdConsole.Instance.Output("eoc: failed: " + ex.Message); }
        }
    }

    // ---- blockutf8names : toggle kicking non-ASCII player names ------------------
    public class ConsoleCmdBlockUtf8Names : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("bun", null, "bun", "blockutf8names"); }
        public override string getDescription() { return "CylaLix: toggle kicking players whose name has non-ASCII characters."; }
        public override string getHelp() { return "bun <true/false>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            bool v;
            // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes"
            // print usage.
            if (_params.Count < 1 || !bool.TryParse(_params[0], out v)) { SdtdConsole.Instance.Output("usage: bun <true/false>"); return; }
            // The new value goes straight to BannedItems; this command keeps no state of its own.
            BannedItems.SetBlockUtf8Names(v);
            SdtdConsole.Instance.Output("blockutf8names: " + (v ? "ENABLED" : "disabled") + " (kicks non-ASCII names on spawn)");
        }
    }

    // ---- banneditems : add/remove/list -------------------------------------------
    public class ConsoleCmdBannedItems : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("bi", null, "bi", "banneditems"); }
        public override string getDescription() { return "CylaLix: manage the banned-items list (native, P1-A)."; }
        public override string getHelp() { return "bi list\nbi add <itemName> <minPermLevel>   (player must be perm <= level to hold it)\nbi remove <itemName>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // The subcommand is lower-cased, so "ADD" works, and no arguments at all default to
            // list.
            string sub = _params.Count >= 1 ? _params[0].ToLowerInvariant() : "list";
            int lvl;
            // add needs both a name and an integer level; "bi add pipeBomb" with no level falls
            // through to the usage line.
            if (sub == "add" && _params.Count >= 3 && int.TryParse(_params[2], out lvl))
            { BannedItems.AddItem(_params[1], lvl); SdtdConsole.Instance.Output(string.Format("bi: added '{0}' (perm <= {1})", _params[1], lvl)); return; }
            // RemoveItem's bool return selects between the removed and not-in-list messages.
            if (sub == "remove" && _params.Count >= 2)
            { SdtdConsole.Instance.Output(BannedItems.RemoveItem(_params[1]) ? "bi: removed '" + _params[1] + "'" : "bi: '" + _params[1] + "' was not in the list"); return; }
            if (sub == "list")
            {
                // The snapshot supplies the item count, flags and entries used for both the header
                // and the per-item lines.
                var cfg = BannedItems.Snapshot();
                SdtdConsole.Instance.Output(string.Format("Banned items ({0}) · enabled={1} action={2} blockUtf8Names={3}:", cfg.Items.Count, cfg.Enabled, cfg.Action, cfg.BlockUtf8Names));
                foreach (var kv in cfg.Items)
                    SdtdConsole.Instance.Output(string.Format("  {0} (perm <= {1})", kv.Key, kv.Value));
                return;
            }
            SdtdConsole.Instance.Output("usage: bi <list | add <item> <perm> | remove <item>>");
        }
    }

    // ---- mv : move a player (wraps vanilla teleportplayer) -----------------------
    public class ConsoleCmdMv : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("mv", null, "mv"); }
        public override string getDescription() { return "CylaLix: move a player to a player or coordinates (wraps teleportplayer)."; }
        public override string getHelp() { return "mv <player> <x> <y> <z>\nmv <player> <target player>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // Only the argument count is checked here; the wrapped command does all other
            // validation.
            if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: mv <player> <x y z | target>"); return; }
            try
            {
                // The arguments are forwarded verbatim, so "mv Bob 10 60 20" runs "teleportplayer
                // Bob 10 60 20" with a null sender, and each returned line is echoed.
                var res = SdtdConsole.Instance.ExecuteSync("teleportplayer " + string.Join(" ", _params), null);
                if (res != null) foreach (string l in res) SdtdConsole.Instance.Output(l);
            }
            catch (Exception ex) { SdtdConsole.Instance.Output("mv: " + ex.Message); }
        }
    }

    // ---- etele : teleport an entity --------------------------------------------------
    public class ConsoleCmdEtele : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("etele", null, "etele", "pc-etele"); }
        public override string getDescription() { return "CylaLix: teleport an entity (by id) to coordinates or a player."; }
        public override string getHelp() { return "etele <entityID> <x> <y> <z>\netele <entityID> <player>"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            int eid;
            // The entity id must be an integer, and a destination argument must follow it.
            if (_params.Count < 2 || !int.TryParse(_params[0], out eid))
            { SdtdConsole.Instance.Output("usage: etele <entityID> <x y z | player>"); return; }
            Entity e = GameManager.Instance.World.GetEntity(eid);
            if (e == null) { SdtdConsole.Instance.Output("etele: no entity with id " + eid); return; }
            UnityEngine.Vector3 dest;
            int x, y, z;
            // Coordinates are used only when there are at least four arguments and all three parse
            // as integers. Otherwise the second argument is treated as a player, so "etele 5 10 x
            // 20" looks up a player named "10".
            if (_params.Count >= 4 && int.TryParse(_params[1], out x) && int.TryParse(_params[2], out y) && int.TryParse(_params[3], out z))
                dest = new UnityEngine.Vector3(x, y, z);
            else
            {
                var ci = ConsoleHelper.ParseParamIdOrName(_params[1], true, false);
                EntityPlayer tp;
                if (ci == null || !GameManager.Instance.World.Players.dict.TryGetValue(ci.entityId, out tp) || tp == null)
                { SdtdConsole.Instance.Output("etele: target player not online: " + _params[1]); return; }
                // The destination is the target player's current position at this moment.
                dest = tp.position;
            }
            try
            {
                // The entity is moved with a literal true as the second argument, and any
                // exception is reported instead of being thrown.
                e.SetPosition(dest, true);
                // The coordinates are truncated to integers for display only, so 12.7 prints as
                // 12.
                SdtdConsole.Instance.Output(string.Format("etele: teleported entity {0} to ({1},{2},{3})", eid, (int)dest.x, (int)dest.y, (int)dest.z));
            }
            catch (Exception ex) { SdtdConsole.Instance.Output("etele: " + ex.Message); }
        }
    }

    // ---- gc : force garbage collection --------------------------------------------
    public class ConsoleCmdGc : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("gc", null, "gc"); }
        public override string getDescription() { return "CylaLix: force a garbage collection (GC.Collect)."; }
        public override string getHelp() { return "gc"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // The first reading does not force a collection, so it reflects the heap as it
            // currently stands.
            long before = System.GC.GetTotalMemory(false);
            // WaitForPendingFinalizers runs after Collect, so memory freed by finalizers counts
            // toward the second reading.
            System.GC.Collect(); System.GC.WaitForPendingFinalizers();
            // Passing true lets GetTotalMemory collect again before measuring.
            long after = System.GC.GetTotalMemory(true);
            // Integer division by 1048576 (2^20) truncates, so 157286399 bytes shows as 149MB.
            SdtdConsole.Instance.Output(string.Format("gc: collected. managed heap {0}MB -> {1}MB", before / 1048576, after / 1048576));
        }
    }
}
