namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// mcp &lt;player&gt; [true/false]  (CylaLix command)
/// Mutes/unmutes a player's public chat. Omit the flag to mute, or pass `false` to unmute.
/// </summary>
public class ConsoleCmdMutePlayer : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("mcp", null, new[] { "mcp", "mutechatplayer" });

    public override string getDescription() =>
        "CylaLix: mute/unmute a player's public chat.";

    public override string getHelp() =>
        "mcp <player> [true/false]   (omit to mute; 'false' to unmute)";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1)
        {
            SdtdConsole.Instance.Output("usage: mcp <player> [true/false]");
            return;
        }

        var player = ConsoleHelper.ParseParamIdOrName(_params[0]);
        if (player == null)
        {
            SdtdConsole.Instance.Output($"mcp: player not online: {_params[0]}");
            return;
        }

        // Mute by default; explicit `false` unmutes.
        bool muted = _params.Count < 2 || !bool.TryParse(_params[1], out var flag) || flag;
        // State is keyed on the readable platform id; a player without one shares the empty key
        // with every other such player.
        var key = player.PlatformId?.ReadablePlatformUserIdentifier ?? "";
        // Muting is recorded here rather than in the player object, so it follows the platform id.
        ChatState.SetMuted(key, muted);
        SdtdConsole.Instance.Output($"mcp: {(muted ? "muted" : "unmuted")} {player.playerName}");
    }
}
