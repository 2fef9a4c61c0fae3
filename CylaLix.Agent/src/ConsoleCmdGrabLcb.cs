/*
 * Removes the online player's land claims that lie within a radius of where the player stands,
 * turns each removed claim block into air, and gives back one land-claim block per removed claim
 * through ItemGiver. The block changes are collected into one list and sent in a single
 * SetBlocksRPC after the loop, and the persistent player data is then saved once. The final
 * console line reports the quantity delivered and the counts of rejected and uncertain deliveries.
 */
namespace CylaLix.Agent;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// grablcb &lt;player&gt; [radius=30]
/// CylaLix command. Removes a player's land claims within &lt;radius&gt; of the player
/// and queues one land-claim block return per removed claim.
/// </summary>
public class ConsoleCmdGrabLcb : ConsoleCmdAbstract
{
    public override string[] getCommands() => PrismaCompat.Cmds("grablcb", null, new[] { "grablcb" });

    public override string getDescription() =>
        "CylaLix: remove a player's nearby claims and queue their land-claim block returns.";

    public override string getHelp() => "grablcb <player> [radius=30]";

    public override int DefaultPermissionLevel => 0;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count < 1)
        {
            SdtdConsole.Instance.Output("usage: grablcb <player> [radius]");
            return;
        }
        var player = ConsoleHelper.ParseParamIdOrName(_params[0]);
        if (player == null) { SdtdConsole.Instance.Output($"grablcb: player not online: {_params[0]}"); return; }

        // The console lookup only shows that the client is connected. The position comes from the
        // world's player entity, so a client whose entity is not in the world yet stops here.
        var ep = GameManager.Instance.World.Players.dict.TryGetValue(player.entityId, out var e) ? e as EntityPlayer : null;
        if (ep == null) { SdtdConsole.Instance.Output("grablcb: player entity not loaded"); return; }

        int radius = 30;
        // Only a positive integer replaces the default: "15" gives 15, while "0", "-5" or "abc"
        // keep 30.
        if (_params.Count >= 2 && int.TryParse(_params[1], out var r) && r > 0) radius = r;

        var persistentPlayers = GameManager.Instance.persistentPlayers;
        // The cross-platform id is used when present, and the platform id is used when it is null.
        var playerId = player.CrossplatformId ?? player.PlatformId;
        var data = persistentPlayers != null && playerId != null ? persistentPlayers.GetPlayerData(playerId) : null;
        if (data == null) { SdtdConsole.Instance.Output("grablcb: no player data"); return; }

        List<Vector3i> claims;
        try { claims = data.GetLandProtectionBlocks(); }
        catch { claims = new List<Vector3i>(); }

        var center = ep.position;
        var changes = new List<BlockChangeInfo>();
        int queued = 0;
        int rejected = 0;
        int unconfirmed = 0;
        // ToList walks a separate snapshot, so removing claims inside the loop cannot change the
        // sequence being enumerated.
        foreach (var pos in claims.ToList())
        {
            if (Vector3.Distance(new Vector3(pos.x, pos.y, pos.z), center) > radius) continue;
            try
            {
                persistentPlayers.RemoveLandProtectionBlock(pos);
                var change = V3Compat.MakeBlockChange(0, pos, BlockValue.Air, true, false);
                if (change != null) changes.Add(change);
                var delivery = ItemGiver.GiveDetailed(player, "landClaimBlock", 1, null, null);
                // queued adds up the quantity the giver accepted, so it can differ from the number
                // of claims removed; rejected and uncertain deliveries are counted separately.
                queued += delivery.AcceptedQuantity;
                if (delivery.Outcome == ItemDeliveryOutcome.Rejected)
                    rejected++;
                else if (delivery.Outcome == ItemDeliveryOutcome.Uncertain)
                    unconfirmed++;
            }
            catch { }
        }

        // One save + one RPC for the whole batch rather than per block.
        try { if (changes.Count > 0) GameManager.Instance.SetBlocksRPC(changes); } catch { }
        try { V3Compat.SavePersistentPlayerData(); } catch { }

        SdtdConsole.Instance.Output(
            $"grablcb: queued {queued} land-claim block(s) for {player.playerName}; " +
            $"rejected={rejected}; unconfirmed={unconfirmed}");
    }

}
