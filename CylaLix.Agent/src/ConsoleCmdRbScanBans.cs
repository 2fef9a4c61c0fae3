/*
 * Reports, without changing anything, which held items a player lacks the permission level for.
 * The hits come from BannedItems.ScanByPlatformId. BannedItems.Snapshot supplies the banlist size,
 * enabled flag and action shown in the summary. Output is one summary line, then one line per hit.
 */
using System;
using System.Collections.Generic;

namespace CylaLix.Agent
{
    // rb-scanbans <platformId> — server-side banned-item audit (diagnostic)
    // Scans a player's belt/bag/equipment against bannedItems.json and reports
    // exactly the items they are NOT privileged enough to hold. No enforcement.
    public class ConsoleCmdRbScanBans : ConsoleCmdAbstract
    {
        public override string[] getCommands() => PrismaCompat.Cmds("scanbans", new[] { "rb-scanbans" }, null);
        public override string getDescription() => "CylaLix: scan a player for banned items (diagnostic, no enforcement).";
        public override string getHelp() =>
@"Usage:
  rb-scanbans <platformId>

Scans the player's belt/bag/equipment against bannedItems.json and reports
which held items they are not privileged enough to hold. Does NOT enforce.";
        public override int DefaultPermissionLevel => 0; // read-only diagnostic

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 1)
            {
                SdtdConsole.Instance.Output("usage: rb-scanbans <platformId>");
                return;
            }

            string input = _params[0];
            bool online;
            int permLevel;
            string playerName;
            // The out values describe the player the scan resolved: online state, permission level
            // and name, all echoed in the summary line.
            var hits = BannedItems.ScanByPlatformId(input, out online, out permLevel, out playerName);

            var cfg = BannedItems.Snapshot();
            SdtdConsole.Instance.Output(
                $"[rb-scanbans] {input} player='{playerName}' online={online} perm={permLevel} " +
                $"hits={hits.Count} (banlist={cfg.Items.Count} items, enabled={cfg.Enabled}, action={cfg.Action})");
            foreach (var h in hits)
                SdtdConsole.Instance.Output(
                    $"  HIT {h.Location}: {h.Count} x {h.ItemName} (allowed perm <= {h.RequiredPerm}, player perm {permLevel})");
            // Zero hits can mean either that nothing banned is held or that the banlist is empty;
            // the message covers both.
            if (hits.Count == 0)
                SdtdConsole.Instance.Output("  (no banned items held — or banlist empty)");
        }
    }
}
