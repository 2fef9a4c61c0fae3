/*
 * Sets or clears a player's global-chat color in ChatState. The key is the same readable platform
 * identifier used by the name-override and mute commands.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// pcc &lt;player&gt; &lt;hex e.g. ff8800&gt;  (CylaLix global-chat command)
/// Sets a player's chat color. `pcc &lt;player&gt; clear` removes it.
/// </summary>
public class ConsoleCmdPlayerChatColor : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("pcc", null, new[] { "pcc", "playerchatcolor" });

    public override string getDescription() =>
        "CylaLix: set (or clear) a player's chat color on global chat.";

    public override string getHelp() =>
        "pcc <player> <hex e.g. ff8800>\npcc <player> clear";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 2)
        {
            SdtdConsole.Instance.Output("usage: pcc <player> <hex|clear>");
            return;
        }

        var player = ConsoleHelper.ParseParamIdOrName(_params[0]);
        if (player == null)
        {
            SdtdConsole.Instance.Output($"pcc: player not online: {_params[0]}");
            return;
        }

        var key = player.PlatformId?.ReadablePlatformUserIdentifier ?? "";
        // "clear", in any case, passes null to ChatState.SetColor, which removes the color instead
        // of storing the word.
        if (_params[1].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            ChatState.SetColor(key, null);
            SdtdConsole.Instance.Output($"pcc: cleared color for {player.playerName}");
            return;
        }

        // The argument is stored exactly as typed, with no hex check here. Only the echoed text
        // has leading "[" and trailing "]" removed, so "[ff8800]" is reported as [ff8800] rather
        // than [[ff8800]].
        ChatState.SetColor(key, _params[1]);
        SdtdConsole.Instance.Output($"pcc: {player.playerName} chat color set to [{_params[1].TrimStart('[').TrimEnd(']')}]");
    }
}
