/*
 * Sets or clears a per-player display name for global chat, stored in ChatState under the player's
 * readable platform user identifier.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// ocn &lt;player&gt; &lt;newName&gt;  (CylaLix global-chat command)
/// Overrides a player's name on global chat. `ocn &lt;player&gt; clear` removes the override.
/// </summary>
public class ConsoleCmdOverrideChatName : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("ocn", null, new[] { "ocn", "overridechatname" });

    public override string getDescription() =>
        "CylaLix: override (or clear) a player's chat name on global chat.";

    public override string getHelp() =>
        "ocn <player> <newName>\nocn <player> clear";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 2)
        {
            SdtdConsole.Instance.Output("usage: ocn <player> <newName|clear>");
            return;
        }

        var player = ConsoleHelper.ParseParamIdOrName(_params[0]);
        if (player == null)
        {
            SdtdConsole.Instance.Output($"ocn: player not online: {_params[0]}");
            return;
        }

        // The color and mute commands build their key the same way, so every per-player chat
        // setting for one player is stored under the same identifier.
        var key = player.PlatformId?.ReadablePlatformUserIdentifier ?? "";
        // Only a second argument of "clear", in any case, removes the override; passing null to
        // SetNameOverride is the signal to clear.
        if (_params[1].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            ChatState.SetNameOverride(key, null);
            SdtdConsole.Instance.Output($"ocn: cleared name override for {player.playerName}");
            return;
        }

        // Every argument after the player is joined with single spaces, so "ocn bob Big Bob" sets
        // the name "Big Bob".
        var name = string.Join(" ", _params.Skip(1));
        ChatState.SetNameOverride(key, name);
        SdtdConsole.Instance.Output($"ocn: {player.playerName} now chats as '{name}'");
    }
}
