/*
 * Broadcasts a message to all players under a sender name given as the first argument. Every later
 * argument is joined with single spaces to form the message text.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// say2 <senderName> <message...>
/// Broadcast a custom-named message to all players.
/// </summary>
public class ConsoleCmdSay2 : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("say2", null, new[] { "say2" });

    public override string getDescription() =>
        "CylaLix: broadcast a message to all players with a custom sender name.";

    public override string getHelp() =>
        "say2 <senderName> <message>";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 2)
        {
            SdtdConsole.Instance.Output("usage: say2 <senderName> <message>");
            return;
        }
        // Nothing is printed to the console after the broadcast.
        ChatNative.Broadcast(_params[0], string.Join(" ", _params.Skip(1)));
    }
}
