/*
 * Sets or clears the server chat name held in ChatState, joining every argument into one name.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// scn &lt;name&gt;  (CylaLix global-chat command)
/// Sets the global server chat name used for server broadcasts. `scn clear` restores default.
/// </summary>
public class ConsoleCmdServerChatName : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("scn", null, new[] { "scn", "serverchatname" });

    public override string getDescription() =>
        "CylaLix: set (or clear) the global server chat name used for server broadcasts.";

    public override string getHelp() =>
        "scn <name>\nscn clear";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1)
        {
            SdtdConsole.Instance.Output("usage: scn <name|clear>");
            return;
        }

        // A first argument of "clear", in any case, clears the name even when more words follow,
        // so "scn Clear Sky" resets the name instead of setting it.
        if (_params[0].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            ChatState.ServerChatName = null;
            SdtdConsole.Instance.Output("scn: cleared server chat name");
            return;
        }

        // All arguments are joined with single spaces, so "scn Server Bot" stores "Server Bot".
        var name = string.Join(" ", _params);
        ChatState.ServerChatName = name;
        SdtdConsole.Instance.Output($"scn: server chat name set to '{name}'");
    }
}
