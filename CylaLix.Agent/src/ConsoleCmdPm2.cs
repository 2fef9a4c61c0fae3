/*
 * Whispers one message to a single online player, shown under a sender name the caller chooses.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// pm2 &lt;senderName&gt; &lt;receiverId/name&gt; &lt;message...&gt;  (CylaLix command)
/// Private-message a single online player with a custom-named message.
/// </summary>
public class ConsoleCmdPm2 : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("pm2", null, new[] { "pm2", "sayplayer2" });

    public override string getDescription() =>
        "CylaLix: private-message a single player with a custom sender name.";

    public override string getHelp() =>
        "pm2 <senderName> <receiver name/id> <message>";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 3)
        {
            SdtdConsole.Instance.Output("usage: pm2 <senderName> <receiver> <message>");
            return;
        }

        // The receiver is the second argument and the first is only the display name, so "pm2
        // Admin bob hi there" whispers "hi there" to bob as Admin.
        var receiver = ConsoleHelper.ParseParamIdOrName(_params[1]);
        if (receiver == null)
        {
            SdtdConsole.Instance.Output($"pm2: receiver not found / not online: {_params[1]}");
            return;
        }

        // Every argument from the third on is joined with single spaces to form the message text.
        ChatNative.Whisper(receiver, _params[0], string.Join(" ", _params.Skip(2)));
        SdtdConsole.Instance.Output($"pm2: sent to {receiver.playerName}");
    }
}
