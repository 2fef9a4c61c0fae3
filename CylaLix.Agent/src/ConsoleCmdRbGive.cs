/*
 * Implements `rb-give`, which hands items directly to an online player. Arguments are parsed and
 * validated, the player is resolved with `PlayerResolve.Online`, and the item is created by
 * `ItemGiver.Give`. The command prints one result line built from the give outcome and the
 * optional quality and magnitude.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CylaLix.Agent
{
    public class ConsoleCmdRbGive : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Keep(new[] { "rb-give" }); }

        public override string getDescription()
        {
            return "CylaLix: native give item into an online player's backpack (ItemGiver).";
        }

        public override string getHelp()
        {
            return "Usage:\n" +
                   "  rb-give <platformId|entityId> <itemName> <qty> [quality 1-6] [magnitude]\n\n" +
                   "Resolves the online player (by readable platformId or numeric entityId) and\n" +
                   "gives <qty> of <itemName> straight into their backpack. quality (1-6) only\n" +
                   "applies to tiered items (weapons/tools/armor). magnitude (3.0 only) is a\n" +
                   "gameStage that rolls boosted/GSStats onto the item (chance-gated; 2.6 ignores).";
        }

        public override int DefaultPermissionLevel { get { return 0; } } // admin

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params.Count < 3)
            {
                SdtdConsole.Instance.Output("usage: rb-give <platformId|entityId> <itemName> <qty> [quality] [magnitude]");
                return;
            }

            string target = _params[0];
            string itemName = _params[1];
            // The quantity must parse and be at least 1. "0", "-2" or "abc" stops the command
            // before any lookup.
            if (!int.TryParse(_params[2], out int count) || count <= 0)
            {
                SdtdConsole.Instance.Output("qty must be a positive integer");
                return;
            }

            int? quality = null;
            // Quality and magnitude are optional. A non-numeric value is silently treated as
            // absent rather than reported as an error, and quality is not range-checked here.
            if (_params.Count >= 4 && int.TryParse(_params[3], out int q)) quality = q;

            int? magnitude = null;
            if (_params.Count >= 5 && int.TryParse(_params[4], out int m)) magnitude = m;

            // Only online players can be targets. An offline player ends the command before
            // `ItemGiver` is called.
            var ci = PlayerResolve.Online(target);
            if (ci == null)
            {
                SdtdConsole.Instance.Output("[rb-give] player not online: " + target);
                return;
            }

            bool ok = ItemGiver.Give(ci, itemName, count, quality, magnitude, out bool boosted, out string detail);
            // A boost note appears only when a positive magnitude was given. It then reports
            // whether `ItemGiver` rolled a boost.
            string boostNote = (magnitude != null && magnitude.Value > 0)
                ? (boosted ? " (boosted)" : " (no boost rolled)") : "";
            // For example, "rb-give 171 ammo 5 3 50" with a rolled boost prints "gave 5 x ammo
            // (q3) (boosted) to <name> (entityId 171)". On failure, `ItemGiver`'s detail text is
            // shown instead.
            SdtdConsole.Instance.Output(
                ok
                    ? string.Format("[rb-give] gave {0} x {1}{2}{3} to {4} (entityId {5})",
                                    count, itemName,
                                    quality != null ? string.Format(" (q{0})", quality) : "",
                                    boostNote,
                                    ci.playerName, ci.entityId)
                    : "[rb-give] FAILED: " + detail);
        }
    }
}
