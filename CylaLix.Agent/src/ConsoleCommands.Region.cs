/*
 * Registers console commands for live world-protection settings and sends every one of them
 * through a single static dispatcher, RegionConsole. The umbrella command hands its whole argument
 * list to Dispatch, which lowercases the first word and calls the matching handler. The
 * single-verb alias commands call those same handlers directly with their first argument, so both
 * routes print identical output. The falling-block and sleeper handlers read and write static
 * fields of WorldProtectionConfig, which are shared live state. Reaping queues its work through
 * MainThread.Run. The reset-style verbs only print directions to the panel pages and change
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    public class ConsoleCmdRbRegion : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return PrismaCompat.Cmds("region", new[] { "rb-region" }, null);
        }

        public override string getDescription()
        {
            return "CylaLix: region / world-protection ops (pfb / sleepers / reap; reset* = panel).";
        }

        public override string getHelp()
        {
            return "rb-region status                 show live world-protection config\n" +
                   "rb-region pfb [N]                falling-block threshold (0=off; cancel collapses > N)\n" +
                   "rb-region sleepers <on|off|bm|respawn>   runtime sleeper control\n" +
                   "    on/vanilla = normal | off = no sleepers | bm = off during blood moon | respawn = no re-spawn\n" +
                   "rb-region reapvehicles           remove all loaded vehicles NOW\n" +
                   "rb-region reapdrones             remove all loaded drones NOW\n" +
                   "rb-region reloadchunk            (stub) chunk reload — use the panel\n" +
                   "rb-region reset|reset-unclaimed|reset-prefabs|resetchunks|repairtrees|markreset\n" +
                   "    destructive world ops belong in PANEL > Chunk Resets / Region Backups.\n" +
                   "  Note: pfb/sleepers are LIVE-session only; the admin UI persists across restarts.";
        }

        public override int DefaultPermissionLevel => 0;

        /// <summary>
        /// The full list goes to Dispatch, so the verb is at index 0 and its value at index 1.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            RegionConsole.Dispatch(_params);
        }
    }

    // ---------------------------------------------------------------------
    // Region / world-protection ops.  Prisma splits these into several verbs
    // (resetregions / resetunclaimedregions / resetrwgprefabs / resetchunks /
    // markresetregion / repairtrees / preventfallingblocks / sleepers /
    // reapvehicles / reapdrones / reloadchunk ...).  The runtime-safe ones are
    // implemented; the destructive region/chunk RESETS are PANEL operations
    // (they wipe region files off-game) and the direct mutations are stubs.
    //
    // Shared by the bare-verb aliases below and the "rb-region" dispatcher.
    //
    // IMPLEMENTED (runtime, reversible-by-server-restart):
    //   pfb [N]                         falling-block threshold
    //   sleepers <on|off|bm|respawn>    runtime sleeper toggle
    //   reapvehicles | reapdrones       remove loaded vehicles/drones NOW
    // ---------------------------------------------------------------------
    internal static class RegionConsole
    {
        internal static void Out(string s) { SdtdConsole.Instance.Output(s); }

        /// <summary>
        /// Routes one command line to a handler by its first word, with several spellings accepted
        /// per verb. For example "rb-region preventfallingblocks 8" and "pfb 8" both reach
        /// Pfb("8").
        /// </summary>
        internal static void Dispatch(List<string> p)
        {
            // A null or empty argument list behaves like "status", so the bare command is a
            // read-only view.
            if (p == null || p.Count == 0) { Status(); return; }
            // Only the verb is lowercased here. The argument is passed as typed, and each handler
            // trims or lowercases it itself.
            string verb = p[0].ToLowerInvariant();
            // Only the second token is used and any further tokens are ignored. For example "pfb
            // 10 20" sets the threshold to 10.
            string arg = p.Count >= 2 ? p[1] : null;
            switch (verb)
            {
                case "status": case "show": Status(); break;
                case "pfb": case "preventfallingblocks": Pfb(arg); break;
                case "sleepers": Sleepers(arg); break;
                case "reapvehicles": Reap(true, false); break;
                case "reapdrones": Reap(false, true); break;
                case "resetregions": case "reset": PanelStub("region reset"); break;
                case "reset-unclaimed": case "resetunclaimedregions": PanelStub("unclaimed-region reset"); break;
                case "rrp": case "resetrwgprefabs": case "reset-prefabs": PanelStub("RWG-prefab reset"); break;
                case "resetchunks": PanelStub("chunk reset"); break;
                case "mrr": case "markresetregion": case "markreset": PanelStub("mark-region-for-reset"); break;
                case "repairtrees": case "rt": PanelStub("tree repair"); break;
                case "reloadchunk": case "forcechunkreload": PanelStub("force chunk reload"); break;
                default:
                    // An unknown verb only prints the hint list and changes no state.
                    Out("[rb-region] unknown verb '" + verb + "'. Try: status|pfb|sleepers|reapvehicles|reapdrones (reset* = panel).");
                    break;
            }
        }

        internal static void Status()
        {
            Out("[rb-region] " + WorldProtectionConfig.StatusLine());
        }

        /// <summary>
        /// A null value means report only. Otherwise the value is parsed, stored in the shared
        /// config and echoed back.
        /// </summary>
        internal static void Pfb(string v)
        {
            if (v == null)
            {
                int cur = WorldProtectionConfig.PreventFallingBlocks;
                // Any value of 0 or below is shown as off, so a negative stored value reads the
                // same as 0.
                Out("[rb-region] pfb (falling-block threshold) = " + (cur <= 0 ? "0 (off)" : cur.ToString()));
                return;
            }
            int n;
            // Parsing happens after Trim, so " 25 " becomes 25. Non-numbers and negatives such as
            // "-3" are rejected and leave the config unchanged.
            if (!int.TryParse(v.Trim(), out n) || n < 0) { Out("[rb-region] expected a non-negative number (0 = off), got '" + v + "'."); return; }
            // This is written straight into the shared static. Per the output text, 0 means off
            // and N means collapses larger than N blocks are cancelled.
            WorldProtectionConfig.PreventFallingBlocks = n;
            Out("[rb-region] pfb (falling-block threshold) = " + (n == 0 ? "0 (off, vanilla collapses)" : n.ToString() + " (cancel collapses larger than " + n + " blocks)") + "  [live-session only; the admin UI persists]");
        }

        /// <summary>
        /// Maps one mode word onto the three sleeper flags and then reports the combined state
        /// through SleeperState.
        /// </summary>
        internal static void Sleepers(string v)
        {
            if (v == null)
            {
                Out("[rb-region] sleepers = " + SleeperState() + "  (use: on|off|bm|respawn)");
                return;
            }
            // The match ignores case and surrounding whitespace, and each mode has two accepted
            // spellings.
            switch (v.Trim().ToLowerInvariant())
            {
                // Every branch assigns all three flags, so the resulting mode never depends on
                // what was set before. For example, switching from bm to respawn clears both
                // disable flags.
                case "on": case "vanilla":
                    WorldProtectionConfig.DisableSleepers = false;
                    WorldProtectionConfig.DisableSleeperRespawn = false;
                    WorldProtectionConfig.DisableSleepersBloodmoonOnly = false;
                    break;
                case "off": case "all":
                    WorldProtectionConfig.DisableSleepers = true;
                    WorldProtectionConfig.DisableSleepersBloodmoonOnly = false;
                    WorldProtectionConfig.DisableSleeperRespawn = false;
                    break;
                case "bm": case "bloodmoon":
                    WorldProtectionConfig.DisableSleepers = true;
                    WorldProtectionConfig.DisableSleepersBloodmoonOnly = true;
                    WorldProtectionConfig.DisableSleeperRespawn = false;
                    break;
                case "respawn": case "norespawn":
                    WorldProtectionConfig.DisableSleeperRespawn = true;
                    WorldProtectionConfig.DisableSleepers = false;
                    WorldProtectionConfig.DisableSleepersBloodmoonOnly = false;
                    break;
                default:
                    // An unrecognised word returns before the summary line, leaving all flags as
                    // they were.
                    Out("[rb-region] expected on|off|bm|respawn, got '" + v + "'."); return;
            }
            Out("[rb-region] sleepers = " + SleeperState() + "  [live-session only; the admin UI persists]");
        }

        /// <summary>
        /// DisableSleepers is checked first, so while it is set the respawn flag is not reported.
        /// The blood-moon-only flag only affects the text when DisableSleepers is true, which
        /// matches the bm branch that sets both.
        /// </summary>
        private static string SleeperState()
        {
            if (WorldProtectionConfig.DisableSleepers)
                return WorldProtectionConfig.DisableSleepersBloodmoonOnly ? "off (blood-moon only)" : "off (all)";
            if (WorldProtectionConfig.DisableSleeperRespawn) return "no-respawn";
            return "on (vanilla)";
        }

        // Reaps all loaded entities of a class (vehicles and/or drones), marshalled onto the
        // MAIN thread. Bounded one-shot world op.
        internal static void Reap(bool vehicles, bool drones)
        {
            // The label is built from the two flags. Reap(true, false) prints "reaping vehicles…",
            // and with both flags true it would read "reaping vehicles+drones…".
            Out("[rb-region] reaping " + (vehicles ? "vehicles" : "") + (vehicles && drones ? "+" : "") + (drones ? "drones" : "") + "…");
            // The line above prints at once. The result line comes from inside this delegate,
            // whenever it runs.
            MainThread.Run(delegate
            {
                try
                {
                    World w = GameManager.Instance?.World;
                    // With no world, the method reports and removes nothing.
                    if (w == null) { Out("[rb-region] world not ready; nothing reaped."); return; }
                    // Ids are gathered first and removed in a separate loop, and each source is
                    // copied with ToList. This means no entity collection is being enumerated
                    // while removals change it.
                    var ids = new List<int>();
                    if (vehicles)
                    {
                        VehicleManager vm = VehicleManager.Instance;
                        // The active list of VehicleManager is used when the manager exists.
                        // Otherwise the world entity list is scanned for EntityVehicle. Both
                        // results are cast to Entity so they share one list type.
                        var vs = (vm != null ? vm.vehiclesActive.Cast<Entity>() : w.Entities.list.OfType<EntityVehicle>().Cast<Entity>()).ToList();
                        foreach (Entity v in vs) if (v != null) ids.Add(v.entityId);
                    }
                    if (drones)
                    {
                        // Drones always come from a scan of the world entity list, and null
                        // entries are skipped.
                        foreach (EntityDrone d in w.Entities.list.OfType<EntityDrone>().ToList()) if (d != null) ids.Add(d.entityId);
                    }
                    int removed = 0;
                    foreach (int id in ids)
                    {
                        // Each removal is tried on its own, so one failure is logged and skipped
                        // without stopping the rest. The count covers only successful calls.
                        // Removal uses the Killed reason, so the managers drop the entity for good.
                        try { w.RemoveEntity(id, EnumRemoveEntityReason.Killed); removed++; }
                        catch (Exception e) { Log.Warning("[CylaLix] rb-region reap RemoveEntity(" + id + "): " + e.Message); }
                    }
                    // The reported number counts successful removals, so it can be lower than the
                    // number of ids gathered.
                    Out("[rb-region] reaped " + removed + " entity(ies).");
                }
                catch (Exception e) { Out("[rb-region] reap failed: " + e.Message); Log.Warning("[CylaLix] rb-region reap: " + e.Message); }
            });
        }

        /// <summary>
        /// Prints three lines of guidance and touches no state. Every reset-style verb and alias
        /// ends here.
        /// </summary>
        internal static void PanelStub(string what)
        {
            Out("[rb-region] " + what + " is a PANEL operation, not an in-game command.");
            Out("  Region-file wiping/healing runs off-game while the instance is stopped:");
            Out("  use the panel Chunk Resets / Region Backups pages. RB will not mutate save files from this console alias.");
        }
    }

    // -------------------------- bare-verb Prisma aliases -------------------------
    // Each delegates to RegionConsole so behavior matches "rb-region <verb>".

    public class ConsoleCmdPreventFallingBlocks : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("pfb", null, new[] { "preventfallingblocks", "pfb", "pc-pfb" }); }
        public override string getDescription() { return "CylaLix: falling-block threshold (Prisma: preventfallingblocks/pfb)."; }
        public override string getHelp() { return "pfb [N]   0 = off; cancel collapses larger than N blocks (alias for rb-region pfb)."; }
        public override int DefaultPermissionLevel => 0;
        /// <summary>
        /// A missing first argument becomes null, which puts Pfb into report-only mode.
        /// </summary>
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.Pfb(p != null && p.Count >= 1 ? p[0] : null); }
    }

    public class ConsoleCmdSleepers : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("sleepers", null, new[] { "sleepers", "pc-sleepers" }); }
        public override string getDescription() { return "CylaLix: runtime sleeper control (Prisma: sleepers)."; }
        public override string getHelp() { return "sleepers <on|off|bm|respawn>   runtime sleeper toggle (alias for rb-region sleepers)."; }
        public override int DefaultPermissionLevel => 0;
        /// <summary>
        /// A missing first argument becomes null, so Sleepers only prints the current state.
        /// </summary>
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.Sleepers(p != null && p.Count >= 1 ? p[0] : null); }
    }

    public class ConsoleCmdResetRegions : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("resetregions", null, new[] { "resetregions", "pc-resetregions" }); }
        public override string getDescription() { return "CylaLix: region reset is a panel op (Prisma: resetregions)."; }
        public override string getHelp() { return "resetregions   use the panel Chunk Resets / Region Backups pages."; }
        public override int DefaultPermissionLevel => 0;
        /// <summary>
        /// Arguments are ignored; the command only prints the panel guidance.
        /// </summary>
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("region reset"); }
    }

    public class ConsoleCmdResetUnclaimedRegions : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("resetunclaimed", null, new[] { "resetunclaimedregions", "pc-resetunclaimedregions" }); }
        public override string getDescription() { return "CylaLix: unclaimed-region reset is a panel op (Prisma: resetunclaimedregions)."; }
        public override string getHelp() { return "resetunclaimedregions   use the panel Chunk Resets / Region Backups pages."; }
        public override int DefaultPermissionLevel => 0;
        /// <summary>
        /// Arguments are ignored; the command only prints the panel guidance.
        /// </summary>
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("unclaimed-region reset"); }
    }

    public class ConsoleCmdResetRwgPrefabs : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("resetrwg", null, new[] { "resetrwgprefabs", "rrp", "pc-resetrwgprefabs" }); }
        public override string getDescription() { return "CylaLix: RWG-prefab reset is a panel op (Prisma: resetrwgprefabs/rrp)."; }
        public override string getHelp() { return "resetrwgprefabs   use the panel Chunk Resets page for a guided native reset."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("RWG-prefab reset"); }
    }

    public class ConsoleCmdResetChunks : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("resetchunks", null, new[] { "resetchunks", "pc-resetchunks" }); }
        public override string getDescription() { return "CylaLix: chunk reset is a panel op (Prisma: resetchunks)."; }
        public override string getHelp() { return "resetchunks   use the panel Chunk Resets page for preview, claim check, backup, lock, and reset."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("chunk reset"); }
    }

    public class ConsoleCmdMarkResetRegion : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("markreset", null, new[] { "markresetregion", "mrr", "pc-mrr" }); }
        public override string getDescription() { return "CylaLix: mark-region-for-reset is a panel op (Prisma: markresetregion/mrr)."; }
        public override string getHelp() { return "markresetregion   use the panel Chunk Resets page."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("mark-region-for-reset"); }
    }

    public class ConsoleCmdRepairTrees : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("repairtrees", null, new[] { "repairtrees", "pc-rt" }); }
        public override string getDescription() { return "CylaLix: tree repair is a panel op (Prisma: repairtrees)."; }
        public override string getHelp() { return "repairtrees   use the panel Chunk Resets page when the area must be rebuilt."; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> p, CommandSenderInfo s) { RegionConsole.PanelStub("tree repair"); }
    }
}
