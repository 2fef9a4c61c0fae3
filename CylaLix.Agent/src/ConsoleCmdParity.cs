/*
 * Registers console commands of two kinds: some only print where the equivalent feature can be
 * found, and others act on players, entities and vehicles. The acting commands resolve an online
 * player through ConsoleHelper.ParseParamIdOrName and read persistent player data or world
 * entities. They then either teleport by running the console's own teleportplayer command
 * synchronously, or change entity state directly. The countdown command keeps static state shared
 * by every call: a lock, a running flag and a generation counter that its background thread keeps
 * checking, so a stop makes the old countdown exit, and it queues game-side work through
 * MainThread.Run. The vehicle recovery commands share one base Execute that gathers candidates,
 * filters them by type and owner, and moves matches to the player; subclasses supply only the type
 * test, the label and the chat text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace CylaLix.Agent
{
    // ─────────────────────────── PrismaCore parity ───────────────────────────
    // Familiar admin commands that an admin migrating from PrismaCore types
    // in-game. CylaLix keeps its richer versions (rl, rs, red, sps, sdc, wi,
    // wpc, mvw, rpd, rdd, …); the set below either implements a genuinely-missing
    // rare utility (teleh, tp2bag, entityremove, timerba, ov, cvc), or is an
    // honest stub pointing to the right CylaLix feature where one exists.

    // ── grouped stubs (PrismaCore parity) ────────────────────────────────
    // Honest stubs for PrismaCore command CLUSTERS that CylaLix does not
    // implement (the remaining out-of-scope rare administration verbs).

    public class ConsoleCmdRbStubChatCosmetic : ConsoleCmdAbstract
    {
        /// <summary>
        /// Every alias in this list reaches the same Execute below, which ignores its arguments, so
        /// each name prints the same fixed pointer text.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubchat", null, "an", "announcenighttime", "ccp", "chatcommandpermissions", "cgc", "chatgroupcolor", "hccp", "hidechatcommand", "prismacoreprefix", "tooltip"); }
        public override string getDescription() { return "(PrismaCore) extra chat cosmetics — not implemented by CylaLix (nighttime announcements are 'rb-bm' + the nightfall toggle)."; }
        public override string getHelp()
        {
            return "Not implemented as console commands. CylaLix provides ocn (name override),\n" +
                   "pcc (player color), mcp (mute) and scn (server name). Command permissions are\n" +
                   "handled by CylaLix roles; the chat prefix is owned by CylaLix.\n\n" +
                   "an / announcenighttime: nighttime + blood-moon announcements are already\n" +
                   "built in — see 'rb-bm' for status/test, and enable the nightfall announcer\n" +
                   "via the CylaLix admin panel (Event Messages -> nightfall) which syncs the\n" +
                   "nightfallEnabled / nightfallWarnHours settings to the agent.";
        }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// Parameters and sender are not read; the output is one constant line whatever was typed
        /// after the command name.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole.Instance.Output("[CylaLix] nighttime/blood-moon announcements are built in: use 'rb-bm' (status / 'rb-bm test'), and enable the nightfall announcer in the admin panel (Event Messages -> nightfall). ocn/pcc/mcp/scn cover the other chat cosmetics; chat-command perms are CylaLix roles.");
        }
    }

    public class ConsoleCmdRbStubPlayerData : ConsoleCmdAbstract
    {
        /// <summary>
        /// The listed aliases share one class, so typing any of them gives the same reply listing
        /// the reset commands.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubpdata", null, "db", "deactivatebed", "pd", "permadeath", "rvr", "removevendingrental"); }
        public override string getDescription() { return "(PrismaCore) niche player-data commands — not implemented by CylaLix."; }
        public override string getHelp() { return "Not implemented. CylaLix has rl (level), rs (skill points), red (xp deficit), sps (kills), sdc (deaths), wi (wipe inventory), rpd (full reset) and rdd (drone data). deactivatebed/permadeath/removevendingrental are out of scope."; }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// Prints the same reply for every alias and argument.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] not implemented. Available resets: rl, rs, red, sps, sdc, wi, rpd, rdd."); }
    }

    public class ConsoleCmdRbStubInfo : ConsoleCmdAbstract
    {
        /// <summary>
        /// Groups the list and info aliases; none of them lists anything, and all of them answer
        /// with the same pointer line.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubinfo", null, "getallies", "getparty", "lce", "listcustomentity", "lbp", "listbedplayer", "lfp", "listfriendsplayer", "lpcp", "listpcplayers", "traderlist", "pc-help", "lkp", "listknownplayers"); }
        public override string getDescription() { return "(PrismaCore) info/list commands — use the CylaLix panel or base-game listings."; }
        public override string getHelp() { return "Not implemented as console commands. The CylaLix panel surfaces players/skills/buffs; base game has 'listplayers'/'lpi'/'pplist'. Use 'help' to list commands."; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] use the CylaLix panel for player/skill/buff listings; base game has listplayers/lpi/pplist."); }
    }

    public class ConsoleCmdRbStubClaims : ConsoleCmdAbstract
    {
        /// <summary>
        /// Only two aliases share this reply; the help text points to the web Claims editor and the
        /// console land-claim tools.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubclaim", null, "ccc", "wlf"); }
        public override string getDescription() { return "(PrismaCore) advanced claims — configure them in the CylaLix web Claims editor (map-draw + advanced types are live)."; }
        public override string getHelp() { return "Configured from the CylaLix web panel, not the console. Open the Claims\neditor (the 'Claims' tab in your server's admin panel) to draw claim zones\non the map and pick a type. Advanced types are LIVE: reversed, leveled and\npvp claims. Native land-claim listing/removal stays on the console: llp,\nrlp2, grablcb. (Claim ally access is the per-owner ACL — surfaced as\n'Claim allies' on the map.)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] advanced claims live in the web Claims editor: draw zones on the map and pick a type (reversed / leveled / pvp are all live). Console land-claim tools remain: llp, rlp2, grablcb."); }
    }

    public class ConsoleCmdRbStubMisc : ConsoleCmdAbstract
    {
        /// <summary>
        /// These aliases all share one reply; the help text names further commands that are not
        /// registered here.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("stubmisc", null, "playsound", "protect", "protectplayer", "pc-rendermap"); }
        public override string getDescription() { return "(PrismaCore) miscellaneous commands — not implemented by CylaLix."; }
        public override string getHelp() { return "Not implemented. Map tiles are rendered by TFP_MapRendering (no pc-rendermap needed); playsound/protect/repairtrees/donorslot are out of scope or handled elsewhere in CylaLix. Waypoints are 'wpc'; move-a-player is 'mvw'."; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) { SdtdConsole.Instance.Output("[CylaLix] not implemented. Map tiles come from TFP_MapRendering; the rest are out of scope."); }
    }

    // ── real implementations of PrismaCore commands CylaLix lacks ─────

    // teleh / teleportplayerhome: re-send a player to their own bedroll.
    public class ConsoleCmdTeleH : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("teleh", null, "teleh", "teleportplayerhome"); }
        public override string getDescription() { return "CylaLix: teleport a player to their bedroll home."; }
        public override string getHelp() { return "teleh <player name / id / entityId>"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// The flow is: resolve an online player, read the bedroll from their persistent data, then
        /// hand the move to the teleportplayer console command.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: teleh <player>"); return; }
            // Only a client that resolves from the argument continues; a null result stops before
            // any persistent-data lookup.
            ClientInfo ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            if (ci == null) { SdtdConsole.Instance.Output("teleh: player not online: " + _params[0]); return; }
            // The null-conditional covers a missing persistent player list; in that case ppd is
            // null and the same no-bedroll message is shown.
            PersistentPlayerData ppd = GameManager.Instance.persistentPlayers?.GetPlayerDataFromEntityID(ci.entityId);
            if (ppd == null || !ppd.HasBedrollPos) { SdtdConsole.Instance.Output("teleh: no bedroll set for " + ci.playerName); return; }
            Vector3i b = ppd.BedrollPos;
            // The move is delegated to the console's teleportplayer with the entity id and integer
            // block coordinates; for example, entity 171 with a bedroll at (120, 64, -300) gives
            // "teleportplayer 171 120 64 -300".
            SdtdConsole.Instance.ExecuteSync($"teleportplayer {ci.entityId} {b.x} {b.y} {b.z}", null);
            SdtdConsole.Instance.Output($"teleh: teleported {ci.playerName} to bedroll ({b.x},{b.y},{b.z})");
        }
    }

    // tp2bag / teleport2bag: teleport a player to their most recent backpack.
    public class ConsoleCmdTp2Bag : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("tp2bag", null, "tp2bag", "teleport2bag"); }
        public override string getDescription() { return "CylaLix: teleport a player to their most recent dropped backpack."; }
        public override string getHelp() { return "tp2bag <player name / id / entityId>"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        /// <summary>
        /// This works like teleh, except that the destination is the backpack position kept in
        /// persistent player data instead of the bedroll.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: tp2bag <player>"); return; }
            ClientInfo ci = ConsoleHelper.ParseParamIdOrName(_params[0], true, false);
            if (ci == null) { SdtdConsole.Instance.Output("tp2bag: player not online: " + _params[0]); return; }
            PersistentPlayerData ppd = GameManager.Instance.persistentPlayers?.GetPlayerDataFromEntityID(ci.entityId);
            // An empty or absent backpack dictionary counts as "nothing tracked", so
            // MostRecentBackpackPosition is only read when at least one backpack entry exists.
            if (ppd == null || ppd.backpacksByID == null || ppd.backpacksByID.Count == 0) { SdtdConsole.Instance.Output("tp2bag: no tracked backpack for " + ci.playerName); return; }
            Vector3i b = ppd.MostRecentBackpackPosition;
            // It reuses the same teleportplayer console route as teleh, with the backpack's
            // integer coordinates.
            SdtdConsole.Instance.ExecuteSync($"teleportplayer {ci.entityId} {b.x} {b.y} {b.z}", null);
            SdtdConsole.Instance.Output($"tp2bag: teleported {ci.playerName} to backpack ({b.x},{b.y},{b.z})");
        }
    }

    // entityremove / pc-entityremove: remove an entity by id (rare admin tool).
    public class ConsoleCmdEntityRemove : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("entityremove", null, "entityremove", "pc-entityremove"); }
        public override string getDescription() { return "CylaLix: remove an entity (by entity id) from the world."; }
        public override string getHelp() { return "entityremove <entityId>   (entity ids from 'listplayers'/'lpi' or the live map)"; }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // A missing argument or one that is not an integer, such as "abc" or "12.5", ends with
            // the usage text; negative integers parse and then fail the lookup below.
            if (_params.Count < 1 || !int.TryParse(_params[0], out int id)) { SdtdConsole.Instance.Output("usage: entityremove <entityId>"); return; }
            World world = GameManager.Instance.World;
            // The existence check comes first so that an unknown id gets its own message and
            // RemoveEntity is not called.
            if (world.GetEntity(id) == null) { SdtdConsole.Instance.Output("entityremove: no entity with id " + id); return; }
            // Removal passes EnumRemoveEntityReason.Killed as the reason; the console reports
            // success right after the call.
            world.RemoveEntity(id, EnumRemoveEntityReason.Killed);
            SdtdConsole.Instance.Output($"entityremove: removed entity {id}");
        }
    }

    // timerba / pc-timerba: run console command(s) at a countdown, with chat notices.
    // In-memory only (no disk state); one timer at a time.
    public class ConsoleCmdTimerBa : ConsoleCmdAbstract
    {
        /// <summary>
        /// Guards _cancelGen, _countdownRunning and _thread together; every read and write of the
        /// generation happens inside this lock.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// True from a successful start until either a stop or the worker's finally clears it;
        /// Cancelled treats false as cancelled for any generation.
        /// </summary>
        private static volatile bool _countdownRunning = false;
        /// <summary>
        /// Holds the current worker only as a reference; it is assigned on start and cleared on
        /// stop or exit, and never joined.
        /// </summary>
        private static System.Threading.Thread _thread = null;
        /// <summary>
        /// Generation counter: each start and each stop increments it, and a worker keeps the value
        /// it was started with. For example, a start gives 1, a stop makes it 2, and the worker
        /// holding 1 now sees a mismatch and exits.
        /// </summary>
        private static int _cancelGen = 0;

        /// <summary>
        /// Besides timerba and pc-timerba, the extra name rb-timer is passed in.
        /// </summary>
        public override string[] getCommands() { return PrismaCompat.Cmds("timerba", new string[] { "rb-timer" }, "timerba", "pc-timerba"); }
        public override string getDescription() { return "CylaLix: countdown then run console command(s) (in-memory; one at a time)."; }
        public override string getHelp() {
            return "timerba <minutes> <countdownMessage> <command(s)>\n" +
                   "    Broadcast the message ({Minutes} = minutes remaining) on a countdown,\n" +
                   "    then run the command(s) at zero. Multiple commands: separate with ';'.\n" +
                   "    Quote the message + the command list if they contain spaces.\n" +
                   "timerba stop   cancel the running timer\n\n" +
                   "    e.g. timerba 10 \"Restart in {Minutes} min!\" \"say Saving...;saveworld;shutdown\"\n" +
                   "    In-memory only (a restart clears it). Refuses a 2nd concurrent timer.";
        }
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // "stop" is checked before parsing minutes and is case-insensitive, so "STOP" also
            // cancels.
            if (_params.Count >= 1 && _params[0].Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                lock (_sync)
                {
                    if (!_countdownRunning) { SdtdConsole.Instance.Output("timerba: no timer is running"); return; }
                    // The worker is not interrupted; bumping the generation and clearing the flag
                    // lets its next Cancelled check, within about 500 ms, end the loop.
                    _cancelGen++;
                    _countdownRunning = false;
                    _thread = null;
                }
                SdtdConsole.Instance.Output("timerba: timer cancelled");
                return;
            }
            // At least three tokens are needed: minutes, message and one command word; zero or
            // negative minutes are rejected.
            if (_params.Count < 3 || !int.TryParse(_params[0], out int minutes) || minutes <= 0)
            {
                SdtdConsole.Instance.Output("usage: timerba <minutes> <countdownMessage> <command(s)>   |   timerba stop");
                return;
            }
            string message = _params[1];
            // Every token after the message is joined back with spaces, so an unquoted command
            // list still works. For example, params [5, "Bye", "say", "hi;saveworld"] become "say
            // hi;saveworld".
            string commands = string.Join(" ", _params.Skip(2));
            // The list is split on ';', trimmed, and empty pieces are dropped; "say hi;;saveworld
            // ;" gives ["say hi", "saveworld"].
            List<string> cmdList = commands.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
            if (cmdList.Count == 0) { SdtdConsole.Instance.Output("timerba: no command(s) to run at zero"); return; }

            lock (_sync)
            {
                // The test and the set happen under one lock, so two starts at the same moment
                // cannot both pass and launch two workers.
                if (_countdownRunning) { SdtdConsole.Instance.Output("timerba: a timer is already running (timerba stop to cancel)"); return; }
                _countdownRunning = true;
                // The new generation is taken inside the lock and captured by the thread lambda;
                // every later check compares against this value.
                int gen = ++_cancelGen;
                // IsBackground means this thread does not keep the process alive at shutdown,
                // which matches the in-memory-only behaviour.
                _thread = new System.Threading.Thread(() => Run(minutes, message, cmdList, gen)) { IsBackground = true, Name = "CylaLix.timerba" };
                _thread.Start();
            }
            SdtdConsole.Instance.Output($"timerba: started — {minutes} minute(s), then: {string.Join(" ; ", cmdList)}");
        }

        /// <summary>
        /// Schedule: from minutes down to 2, broadcast and then wait 60 s; at 1, broadcast, then
        /// wait 30 s, 20 s and 10 s with "30 seconds" and "10 seconds" notices. With minutes=3,
        /// notices fall at 0, 60, 120, 150 and 170 s, and the commands run at 180 s.
        /// </summary>
        private static void Run(int minutes, string message, List<string> cmdList, int gen)
        {
            try
            {
                for (int i = minutes; i >= 1; i--)
                {
                    if (Cancelled(gen)) return;
                    Broadcast(message, i, gen);
                    if (i == 1)
                    {
                        if (!Sleep(30000, gen)) return;
                        // The 0 is not shown, because the override text replaces {Minutes}.
                        Broadcast(message, 0, gen, "30 seconds");
                        if (!Sleep(20000, gen)) return;
                        Broadcast(message, 0, gen, "10 seconds");
                        if (!Sleep(10000, gen)) return;
                    }
                    else { if (!Sleep(60000, gen)) return; }
                }
                if (Cancelled(gen)) return;
                // Commands are queued through MainThread.Run instead of running on this worker;
                // cancellation is checked before each one, so a stop that arrives during the batch
                // skips the rest.
                MainThread.Run(() => {
                    foreach (var c in cmdList)
                    {
                        // This return leaves only the lambda; the worker continues to the log line
                        // and the finally block.
                        if (Cancelled(gen)) return;
                        // A throwing command is logged with its text and does not stop the
                        // commands after it.
                        try { SdtdConsole.Instance.ExecuteSync(c, null); } catch (Exception e) { Log.Warning("[CylaLix] timerba command '" + c + "': " + e.Message); }
                    }
                });
                if (!Cancelled(gen)) Log.Out("[CylaLix] timerba: ran " + cmdList.Count + " command(s) at zero.");
            }
            catch (Exception e) { Log.Warning("[CylaLix] timerba loop: " + e.Message); }
            finally { lock (_sync) { if (_cancelGen == gen) { _countdownRunning = false; _thread = null; } } }
        }

        /// <summary>
        /// Replace swaps every {Minutes} occurrence; a template without the placeholder is
        /// broadcast unchanged at each step.
        /// </summary>
        private static void Broadcast(string template, int minutesRemaining, int gen, string overrideText = null)
        {
            string text = overrideText != null ? template.Replace("{Minutes}", overrideText) : template.Replace("{Minutes}", minutesRemaining.ToString());
            // Cancellation is checked again when the queued broadcast runs on the main thread, so
            // a notice queued just before a stop is dropped.
            try { MainThread.Run(() => { if (!Cancelled(gen)) ChatNative.Broadcast("Server", text); }); }
            catch (Exception e) { Log.Warning("[CylaLix] timerba broadcast: " + e.Message); }
        }

        /// <summary>
        /// The wait is split into slices of at most 500 ms so that a stop is noticed quickly;
        /// Math.Min trims the last slice, for example 1200 ms becomes 500, 500 and 200.
        /// </summary>
        private static bool Sleep(int ms, int gen)
        {
            for (int waited = 0; waited < ms; waited += 500)
            {
                if (Cancelled(gen)) return false;
                System.Threading.Thread.Sleep(Math.Min(500, ms - waited));
            }
            // A final check catches a stop that lands during the last slice, so the caller never
            // continues past a cancellation.
            return !Cancelled(gen);
        }

        /// <summary>
        /// Cancelled means either that a newer generation exists or that the running flag was
        /// cleared by a stop.
        /// </summary>
        private static bool Cancelled(int gen) { lock (_sync) { return _cancelGen != gen || !_countdownRunning; } }
    }

    // ownvehicle / ov: set vehicle/drone owner (PrismaCore command).
    public class ConsoleCmdOwnVehicle : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("ov", null, "ov", "ownvehicle", "pc-ov"); }
        public override string getDescription() { return "CylaLix: set the owner of a vehicle or drone (by entity id)."; }
        public override string getHelp() { return "ov <entityId> <player>   (works for vehicles AND drones)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // An entity id and a player are both required; a non-numeric first argument gives the
            // usage text.
            if (_params.Count < 2 || !int.TryParse(_params[0], out int id)) { SdtdConsole.Instance.Output("usage: ov <entityId> <player>"); return; }
            Entity e = GameManager.Instance.World.GetEntity(id);
            // Any entity that implements ILockable is accepted; a null lookup result also fails
            // this pattern and gets the same message.
            if (e is not ILockable lockable) { SdtdConsole.Instance.Output($"ov: entity {id} is not a vehicle or drone"); return; }
            ClientInfo target = ConsoleHelper.ParseParamIdOrName(_params[1], true, false);
            if (target == null) { SdtdConsole.Instance.Output("ov: player not online: " + _params[1]); return; }
            // The cross-platform identifier is preferred; the platform id is used only when the
            // client has none.
            PlatformUserIdentifierAbs owner = target.CrossplatformId ?? target.PlatformId;
            // The label only changes the wording of the output; SetOwner is called the same way
            // for vehicles and drones.
            string label = e is EntityDrone ? "drone" : "vehicle";
            // An exception from SetOwner is reported on the console instead of escaping the
            // command.
            try { lockable.SetOwner(owner); SdtdConsole.Instance.Output($"ov: {label} {id} now owned by {target.playerName}"); }
            catch (Exception ex) { SdtdConsole.Instance.Output("ov: failed: " + ex.Message); }
        }
    }

    // checkvehiclecontent / cvc: show a vehicle's or drone's owner + position (storage flag for vehicles).
    public class ConsoleCmdCheckVehicle : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("cvc", null, "cvc", "checkvehiclecontent", "pc-cvc"); }
        public override string getDescription() { return "CylaLix: show a vehicle's or drone's owner, position and storage info."; }
        public override string getHelp() { return "cvc <entityId>   (works for vehicles AND drones)"; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1 || !int.TryParse(_params[0], out int id)) { SdtdConsole.Instance.Output("usage: cvc <entityId>"); return; }
            Entity e = GameManager.Instance.World.GetEntity(id);
            if (e is not ILockable lockable) { SdtdConsole.Instance.Output($"cvc: entity {id} is not a vehicle or drone"); return; }
            string owner = "<none>"; try { owner = lockable.GetOwner()?.CombinedString ?? "<none>"; } catch { }
            // The (int) casts below truncate toward zero, so x=-12.7 prints as -12.
            Vector3 p = e.position;
            // For vehicles, if hasStorage throws, it is reported as false.
            if (e is EntityVehicle v) { bool st = false; try { st = v.hasStorage(); } catch { } SdtdConsole.Instance.Output($"cvc: vehicle {id} '{v.EntityName}' owner={owner} pos=({(int)p.x},{(int)p.y},{(int)p.z}) hasStorage={st}"); }
            else if (e is EntityDrone d) { string owner2 = "<none>"; try { owner2 = d.OwnerID?.CombinedString ?? "<none>"; } catch { } SdtdConsole.Instance.Output($"cvc: drone {id} '{d.EntityName}' owner={owner} ownerId={owner2} belongsPlayerId={d.belongsPlayerId} pos=({(int)p.x},{(int)p.y},{(int)p.z})"); }
        }
    }

    // getbike / getbicycle / getmotorcycle / getjeep / getgyrocopter / gethelicopter —
    // recover owned vehicles of one type to the player. Works on loaded vehicles;
    // `all` moves every matching vehicle regardless of owner.
    public abstract class ConsoleCmdGetVehicleBase : ConsoleCmdAbstract
    {
        /// <summary>
        /// Subclasses supply the label for messages, the pool of entities to search and the type
        /// test; Execute holds all of the shared logic.
        /// </summary>
        protected abstract string TypeLabel { get; }
        protected abstract IEnumerable<Entity> Candidates(World world);
        protected abstract bool IsMatch(Entity e);
        public override int DefaultPermissionLevel { get { return 0; } }
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            World world = GameManager.Instance?.World; if (world == null) { SdtdConsole.Instance.Output(getCommands()[0] + ": world not ready"); return; }
            // A trailing "all", in any case, is removed before player parsing. For example,
            // ["Bob","ALL"] sets all=true and leaves ["Bob"], while ["all"] alone targets the
            // sender.
            bool all = false; List<string> ps = new List<string>(_params); if (ps.Count > 0 && ps[ps.Count - 1].Equals("all", StringComparison.OrdinalIgnoreCase)) { all = true; ps.RemoveAt(ps.Count - 1); }
            // With no player argument the sender's RemoteClientInfo is used; when that is null,
            // the not-online message follows.
            ClientInfo target = ps.Count >= 1 ? ConsoleHelper.ParseParamIdOrName(ps[0], true, false) : _senderInfo.RemoteClientInfo;
            if (target == null) { SdtdConsole.Instance.Output(getCommands()[0] + ": player not online (usage: " + getHelp() + ")"); return; }
            // A loaded EntityPlayer is needed because its position is the destination for every
            // recovered vehicle.
            if (!world.Players.dict.TryGetValue(target.entityId, out EntityPlayer player) || player == null) { SdtdConsole.Instance.Output(getCommands()[0] + ": player entity not loaded for " + target.playerName); return; }
            // Both readable identifiers are kept, so a vehicle owned under either the platform id
            // or the cross-platform id counts as the player's.
            string ownerPid = target.PlatformId?.ReadablePlatformUserIdentifier, ownerCpid = target.CrossplatformId?.ReadablePlatformUserIdentifier;
            int moved = 0;
            // Candidates are copied to a list first, so the loop works over a fixed snapshot while
            // entities are being moved.
            foreach (Entity e in Candidates(world).ToList())
            {
                if (e == null || !IsMatch(e)) continue;
                // Without "all", an entity whose owner is absent, cannot be read, or is not
                // ILockable is skipped, as is one owned by anyone else.
                if (!all) { string ownerId = null; try { ownerId = (e as ILockable)?.GetOwner()?.ReadablePlatformUserIdentifier; } catch { } if (ownerId == null || (ownerId != ownerPid && ownerId != ownerCpid)) continue; }
                // Matches are placed at the player's exact position; a failed move is silently
                // left out of the count, so moved counts only successes.
                try { e.SetPosition(player.position, true); moved++; } catch { }
            }
            string scope = all ? "all" : "owned"; SdtdConsole.Instance.Output($"{getCommands()[0]}: recovered {moved} {scope} {TypeLabel}(s) to {target.playerName}");
            // The chat whisper goes to the target player, not to the console sender; with zero
            // moved it explains that unloaded chunks are not searched, and otherwise it uses
            // Flavor.
            try { var who = world.Players.dict.TryGetValue(target.entityId, out EntityPlayer psend) ? psend : null; if (who != null) { string msg = moved > 0 ? Flavor(moved) : "No " + TypeLabel + " found that belongs to you (it may be in an unloaded chunk — drive near where you left it and try again)."; ChatNative.Whisper(target, "CylaLix", msg); } } catch { }
        }
        /// <summary>
        /// The default chat text for a successful recovery; count is not used here or in the
        /// overrides shown.
        /// </summary>
        protected virtual string Flavor(int count) => "Recovered your " + TypeLabel + " — parked it right next to you. Ride safe.";
    }

    // Vehicles tracked by VehicleManager.vehiclesActive (falls back to world entities).
    public abstract class ConsoleCmdGetDriveableBase : ConsoleCmdGetVehicleBase
    {
        /// <summary>
        /// Uses VehicleManager.vehiclesActive when the manager exists and otherwise every
        /// EntityVehicle in the world list; IsMatch then narrows this down to one type.
        /// </summary>
        protected override IEnumerable<Entity> Candidates(World world) { var mgr = VehicleManager.Instance; return mgr != null ? (IEnumerable<Entity>)mgr.vehiclesActive.Cast<Entity>() : world.Entities.list.OfType<EntityVehicle>().Cast<Entity>(); }
    }

    public class ConsoleCmdGetMinibike : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getbike", new string[] { "rb-getbike" }, "getbike", "pc-getbike"); }
        public override string getDescription() { return "CylaLix: recover a player's owned minibike(s) to them."; }
        public override string getHelp() { return "rb-getbike [player] [all]   (default = sender's owned minibikes; 'all' = every minibike, admin)"; }
        protected override string TypeLabel => "minibike";
        /// <summary>
        /// This type test is the only thing that separates minibikes from the other vehicles in the
        /// shared candidate pool.
        /// </summary>
        protected override bool IsMatch(Entity e) => e is EntityMinibike;
    }

    public class ConsoleCmdGetBicycle : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getbicycle", new string[] { "rb-getbicycle" }, "getbicycle", "pc-getbicycle"); }
        public override string getDescription() { return "CylaLix: recover a player's owned bicycle(s) to them."; }
        public override string getHelp() { return "rb-getbicycle [player] [all]"; }
        protected override string TypeLabel => "bicycle";
        /// <summary>
        /// Matches only EntityBicycle instances from the shared pool.
        /// </summary>
        protected override bool IsMatch(Entity e) => e is EntityBicycle;
    }

    public class ConsoleCmdGetMotorcycle : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getmoto", new string[] { "rb-getmotorcycle" }, "getmotorcycle", "pc-getmotorcycle"); }
        public override string getDescription() { return "CylaLix: recover a player's owned motorcycle(s) to them."; }
        public override string getHelp() { return "rb-getmotorcycle [player] [all]"; }
        protected override string TypeLabel => "motorcycle";
        /// <summary>
        /// Matches only EntityMotorcycle instances.
        /// </summary>
        protected override bool IsMatch(Entity e) => e is EntityMotorcycle;
    }

    public class ConsoleCmdGetJeep : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getjeep", new string[] { "rb-getjeep" }, "getjeep", "pc-getjeep"); }
        public override string getDescription() { return "CylaLix: recover a player's owned 4x4/jeep(s) to them."; }
        public override string getHelp() { return "rb-getjeep [player] [all]"; }
        protected override string TypeLabel => "jeep";
        /// <summary>
        /// Matches only EntityVJeep instances.
        /// </summary>
        protected override bool IsMatch(Entity e) => e is EntityVJeep;
    }

    public class ConsoleCmdGetGyro : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getgyro", new string[] { "rb-getgyrocopter" }, "getgyrocopter", "pc-getgyrocopter"); }
        public override string getDescription() { return "CylaLix: recover a player's owned gyrocopter(s) to them."; }
        public override string getHelp() { return "rb-getgyrocopter [player] [all]"; }
        protected override string TypeLabel => "gyrocopter";
        protected override bool IsMatch(Entity e) => e is EntityVGyroCopter;
        /// <summary>
        /// Replaces the parking wording with a landing message for aircraft.
        /// </summary>
        protected override string Flavor(int count) => "Brought your gyrocopter in for a landing beside you.";
    }

    public class ConsoleCmdGetHeli : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getheli", new string[] { "rb-gethelicopter" }, "gethelicopter", "pc-gethelicopter"); }
        public override string getDescription() { return "CylaLix: recover a player's owned helicopter(s) to them."; }
        public override string getHelp() { return "rb-gethelicopter [player] [all]"; }
        protected override string TypeLabel => "helicopter";
        protected override bool IsMatch(Entity e) => e is EntityVHelicopter;
        /// <summary>
        /// Uses the same landing-style text as the gyrocopter command.
        /// </summary>
        protected override string Flavor(int count) => "Brought your helicopter in for a landing beside you.";
    }
}
