/*
 * Logs either the joined arguments or the output of another console command to the server log,
 * with each line prefixed by [w2l], then reports back to the caller's console. In the command
 * form, the inner command runs synchronously and every line it returns is counted as it is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent {
    // --- w2l: write a message (or a console command's output) to the server log ---
    public class ConsoleCmdW2l : ConsoleCmdAbstract {
        public override string[] getCommands() { return PrismaCompat.Cmds("w2l", null, new[] { "w2l" }); }
        public override string getDescription() { return "CylaLix: write a string (or a command's output) to the server log."; }
        public override string getHelp() { return "w2l <message>\nw2l command <consoleCommand>"; }
        public override int DefaultPermissionLevel => 0;
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo) {
            if (_params.Count < 1) { SdtdConsole.Instance.Output("usage: w2l <message | command <cmd>>"); return; }
            // The command form needs at least one word after the keyword. A lone "command" falls
            // through and is logged as plain text.
            if (_params[0].Equals("command", StringComparison.OrdinalIgnoreCase) && _params.Count >= 2) {
                string cmd = string.Join(" ", _params.Skip(1));
                int lines = 0;
                try {
                    // If the inner command throws, the exception message is logged, and the reply
                    // still counts the lines written before the throw.
                    List<string> output = SdtdConsole.Instance.ExecuteSync(cmd, null);
                    if (output != null) {
                        foreach (string line in output) { Log.Out("[w2l] " + line); lines++; }
                    }
                } catch (Exception e) { Log.Out("[w2l] error: " + e.Message); }
                SdtdConsole.Instance.Output("w2l: wrote " + lines + " line(s) to the log");
                return;
            }
            Log.Out("[w2l] " + string.Join(" ", _params));
            SdtdConsole.Instance.Output("w2l: written to log");
        }
    }
}
