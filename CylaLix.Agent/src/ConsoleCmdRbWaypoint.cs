/*
 * Adds or removes public waypoints by raising WaypointAdminRequest objects through AgentMod for
 * the Service to store; nothing is kept locally. "list" only prints a pointer to the panel. It is
 * answered before the connection check, so it works while disconnected. Add and remove require
 * AgentMod.ServiceConnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    // wpc add <name> <x> <y> <z>   — add/update a public waypoint
    // wpc remove <name>            — delete a public waypoint
    // wpc list                     — managed via the CylaLix panel (Map tab -> Public Waypoints)
    // Alias: rb-wpc (back-compat).
    public class ConsoleCmdRbWaypoint : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("wpc", new[] { "rb-wpc" }, new[] { "wpc", "pc-wpc" });
        public override string getDescription() => "CylaLix: manage public waypoints (Service-DB-backed).";
        public override string getHelp() => "wpc add <name> <x> <y> <z>   add or update a public waypoint\nwpc remove <name>            delete a public waypoint\nwpc list                     (managed by the CylaLix panel)\nWaypoints are stored by the CylaLix panel, not on disk. Players /ftw <name> to travel.";
        public override int DefaultPermissionLevel => 0;

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: wpc add <name> <x> <y> <z> | wpc remove <name> | wpc list"); return; }
            string sub = _params[0].ToLowerInvariant();

            if (sub == "list")
            {
                SdtdConsole.Instance.Output("[CylaLix] Public waypoints are managed by the CylaLix panel (Map tab -> Public Waypoints). In-game, players can run /wplist.");
                return;
            }

            if (!AgentMod.ServiceConnected)
            {
                SdtdConsole.Instance.Output("[CylaLix] Waypoints are managed by the CylaLix panel; reconnect to add/remove.");
                return;
            }

            if (sub == "add")
            {
                // All three coordinates must parse as integers, and the name is only the token at
                // index 1.
                if (_params.Count < 5 || !int.TryParse(_params[2], out int x) || !int.TryParse(_params[3], out int y) || !int.TryParse(_params[4], out int z))
                { SdtdConsole.Instance.Output("usage: wpc add <name> <x> <y> <z>"); return; }
                string name = _params[1];
                AgentMod.RaiseWaypointAdmin(new WaypointAdminRequest { Op = "add", Name = name, X = x, Y = y, Z = z, ActorName = "console" });
                // The confirmation is printed as soon as the request is raised, echoing the name
                // in lowercase. The code does not wait for the Service to accept the request.
                SdtdConsole.Instance.Output($"[CylaLix] Waypoint '{name.ToLower()}' saved at ({x}, {y}, {z}).");
            }
            else if (sub == "remove" || sub == "delete" || sub == "del")
            {
                if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: wpc remove <name>"); return; }
                string name = _params[1];
                // Remove sends only the name; the coordinate fields are left unset.
                AgentMod.RaiseWaypointAdmin(new WaypointAdminRequest { Op = "remove", Name = name, ActorName = "console" });
                SdtdConsole.Instance.Output($"[CylaLix] Waypoint '{name.ToLower()}' removed.");
            }
            else SdtdConsole.Instance.Output("usage: wpc add <name> <x> <y> <z> | wpc remove <name> | wpc list");
        }
    }
}
