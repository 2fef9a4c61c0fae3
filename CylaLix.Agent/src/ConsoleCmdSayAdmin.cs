/*
 * Whispers a message to each connected client whose admin permission level is at or below a given
 * number, where lower means more privileged. It then reports how many clients were sent the
 * message.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>sayadmin &lt;chatName&gt; &lt;permLevel&gt; &lt;message...&gt;
/// Private-message every player whose permission &lt;= permLevel (more privileged staff).
/// OP/staff announces without a global broadcast.</summary>
public class ConsoleCmdSayAdmin : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("sayadmin", null, new[] { "sayadmin" });

    public override string getDescription() =>
        "CylaLix: private-message all staff at or above a permission level.";

    public override string getHelp() =>
        "sayadmin <chatName> <permLevel> <message>\n" +
        "Lower level = more privileged (0=owner). Sends to all players whose permission <= permLevel.";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 3 || !int.TryParse(_params[1], out int maxLevel))
        {
            SdtdConsole.Instance.Output("usage: sayadmin <chatName> <permLevel> <message>");
            return;
        }
        var msg = string.Join(" ", _params.Skip(2));
        int delivered = 0;

        // ToList iterates a snapshot of the client list.
        foreach (var client in ConnectionManager.Instance.Clients.List.ToList())
        {
            if (client == null) continue;
            int level;
            try { level = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client); }
            catch { level = 1000; }
            if (level > maxLevel) continue;
            ChatNative.Whisper(client, _params[0], msg);
            delivered++;
        }
        SdtdConsole.Instance.Output($"sayadmin: delivered to {delivered} player(s) with perm <= {maxLevel}");
    }
}
