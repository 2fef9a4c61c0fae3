/*
 * Lists land-claim blocks from the game's persistent player data. With no filter it prints a claim
 * count per owner; with a filter it prints the coordinates of every matching owner's claims. Each
 * listed owner adds one to the owner total and adds their claim count to the block total in the
 * closing line.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// llp [playerNameOrId]  (CylaLix command)
/// <para>
/// Reads owners + per-owner LCB positions from native
/// <c>GameManager.Instance.persistentPlayers</c> via
/// <see cref="PersistentPlayerData.GetLandProtectionBlocks"/>, and can filter
/// by owner (name substring or PlatformId.CombinedString) before listing
/// coordinates.
/// </para>
/// </summary>
public class ConsoleCmdListLandProtection : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("llp", null, new[] { "llp", "listlandprotection" });

    public override string getDescription() =>
        "CylaLix: list land-claim blocks and their owners (native persistentPlayers).";

    public override string getHelp() =>
        "llp                  -> per-owner summary\n" +
        "llp <player name/id> -> that owner's claim positions";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        var persistentPlayers = GameManager.Instance.persistentPlayers;
        if (persistentPlayers == null)
        {
            SdtdConsole.Instance.Output("llp: persistentPlayers unavailable");
            return;
        }

        // The word "summary", in any case, behaves like no argument. Any other first argument
        // becomes the owner filter, so "llp summary" prints counts while "llp bob" prints
        // positions.
        string filter = _params.Count >= 1 && !_params[0].Equals("summary", StringComparison.OrdinalIgnoreCase)
            ? _params[0] : null;

        int totalBlocks = 0;
        int ownersListed = 0;
        foreach (var e in persistentPlayers.Players)
        {
            var data = e.Value;
            if (data == null) continue;

            List<Vector3i> positions;
            try { positions = data.GetLandProtectionBlocks(); }
            catch { continue; }
            // Owners whose claim list cannot be read, is null or is empty are skipped and never
            // counted in either total.
            if (positions == null || positions.Count == 0) continue;

            string name = "";
            // The name and id fall back to empty strings, and an empty string never contains a
            // non-empty filter, so that half of the match simply fails.
            try { name = data.PlayerName?.DisplayName ?? ""; } catch { /* cosmetic */ }
            string uid = "";
            try { uid = data.PrimaryId?.CombinedString ?? ""; } catch { /* cosmetic */ }

            // Owner filter: case-insensitive substring match on display name OR
            // the full PlatformId.CombinedString.
            if (filter != null
                && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                && uid.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // Totals include only owners that pass the filter, so with a filter the closing line
            // covers just the matched owners.
            ownersListed++;
            totalBlocks += positions.Count;

            if (filter != null)
            {
                // Detailed per-owner listing.
                SdtdConsole.Instance.Output($"Player \"{name} ({uid})\" owns {positions.Count} claim(s):");
                foreach (var p in positions)
                    SdtdConsole.Instance.Output($"  ({p.x}, {p.y}, {p.z})");
            }
            else
            {
                // Summary only.
                SdtdConsole.Instance.Output($"\"{name} ({uid})\": {positions.Count} claim(s)");
            }
        }
        SdtdConsole.Instance.Output($"Total of {totalBlocks} keystones for {ownersListed} owner(s).");
    }
}
