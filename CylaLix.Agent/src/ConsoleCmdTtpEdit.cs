/*
 * Provides a console command that edits one field of an offline player profile. It passes the
 * player id, field name and value arguments to TtpProfileEditor.Edit, then prints and logs either
 * the refusal reason or the edited stem, field, value, file version and backup path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    public sealed class ConsoleCmdTtpEdit : ConsoleCmdAbstract
    {
        public override string[] getCommands() =>
            new[] { "rb-ttp-edit" };
        public override string getDescription() =>
            "CylaLix: backup-first edit of an OFFLINE player profile.";
        public override int DefaultPermissionLevel => 0;
        public override string getHelp() =>
            "rb-ttp-edit <player-id> <field> <value> confirm\n" +
            "rb-ttp-edit <player-id> progressionlevel <entry-name> <level> confirm\n" +
            "rb-ttp-edit <player-id> inventoryslot <belt|bag|equipment> <index> <action> [values...] confirm\n" +
            "rb-ttp-edit <player-id> <position|rotation|homeposition> <x> <y> <z> confirm\n" +
            "fields: deaths, score, zombiekills, playerkills, level, skillpoints, xptonext, progressionlevel, inventoryslot, health, stamina, food, water, recipe, position, rotation, homeposition\n" +
            "The target must be offline. The command backs up, saves, reloads, validates, and restores on failure.";
        public override void Execute(List<string> args, CommandSenderInfo sender)
        {
            // At least four arguments are required, and the last must be confirm (ignoring case);
            // otherwise only help is printed.
            if (args.Count < 4 || !string.Equals(args[args.Count - 1], "confirm",
                    StringComparison.OrdinalIgnoreCase))
            {
                SdtdConsole.Instance.Output(getHelp());
                return;
            }
            string token = args[0];
            string field = args[1];
            // Values are all arguments between the field name and the trailing confirm; "id
            // position 1 2 3 confirm" gives values 1, 2 and 3.
            string[] values = args.Skip(2).Take(args.Count - 3).ToArray();
            var result = TtpProfileEditor.Edit(token, field, values);
            if (!result.Ok)
            {
                string msg = "[rb-ttp-edit] refused/failed: " + result.Error;
                SdtdConsole.Instance.Output(msg);
                // Failures go to the server log as warnings as well as to the console.
                Log.Warning(msg);
                return;
            }
            string ok = "[rb-ttp-edit] edited " + result.Stem + ": " +
                        result.Field + "=" + result.Value + ", " +
                        $"ttpVersion={result.FileVersion}, backup={result.Backup}";
            SdtdConsole.Instance.Output(ok);
            Log.Out(ok);
        }
    }
}
