/*
 * Moves a player to a named public waypoint by handing a "movewp" request to the Service instead
 * of teleporting locally. The last argument is the waypoint and all earlier arguments form the
 * player text. That text is first matched against connected clients so their platform ID can be
 * sent instead. If there is no match, the text is sent as typed. The request is raised only while
 * AgentMod reports a Service connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    // mvw <player name / id> <waypoint>   — move a player to a public waypoint.
    //   Online now  → teleports immediately.
    //   Offline     → Service stores a pending move; teleports on the player's next spawn.
    // Alias: rb-mvw (back-compat).
    public class ConsoleCmdRbMoveWp : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("mvw", new[] { "rb-mvw" }, new[] { "mvw", "pc-mvw" });
        public override string getDescription() => "CylaLix: move a player to a public waypoint (online now or on next spawn if offline).";
        public override string getHelp() => "mvw <player name / id> <waypoint>   move the player to the waypoint\nOnline players are teleported immediately; offline players are teleported on their next spawn.";
        public override int DefaultPermissionLevel => 0;

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 2) { SdtdConsole.Instance.Output("usage: mvw <player> <waypoint>"); return; }

            // Joining every token but the last lets multi-word names through: "mvw Some Player
            // base" yields player "Some Player" and waypoint "base".
            string waypoint = _params[_params.Count - 1];
            string playerInput = string.Join(" ", _params.GetRange(0, _params.Count - 1));

            string resolvedPlatformId = playerInput; // fallback: send as typed
            bool isOnline = false;
            // Any exception from the lookup is swallowed, so a failed match keeps the typed text
            // and leaves isOnline false.
            try
            {
                // Try to resolve online player to their current platform ID.
                ClientInfo ci = ConsoleHelper.ParseParamIdOrName(playerInput, true, false);
                if (ci != null)
                {
                    // The cross-platform identifier is preferred; the platform ID is used only
                    // when the first is null.
                    string pid = ci.CrossplatformId?.ReadablePlatformUserIdentifier
                              ?? ci.PlatformId?.ReadablePlatformUserIdentifier;
                    if (!string.IsNullOrEmpty(pid)) { resolvedPlatformId = pid; isOnline = true; }
                }
            }
            catch { }

            if (!AgentMod.ServiceConnected)
            {
                SdtdConsole.Instance.Output("[CylaLix] Move-to-waypoint is managed by the CylaLix panel; reconnect to use mvw.");
                return;
            }

            AgentMod.RaiseWaypointAdmin(new WaypointAdminRequest
            {
                Op = "movewp",
                Name = waypoint,
                TargetPlatformId = resolvedPlatformId,
                ActorName = "console",
            });

            // The wording depends only on whether the lookup matched a connected client. The code
            // does not wait for any reply from the Service.
            SdtdConsole.Instance.Output(isOnline
                ? $"[CylaLix] Moving '{playerInput}' to waypoint '{waypoint.ToLower()}'."
                : $"[CylaLix] Queued move of '{playerInput}' to waypoint '{waypoint.ToLower()}' (will apply now if online, else on next spawn).");
        }
    }
}
