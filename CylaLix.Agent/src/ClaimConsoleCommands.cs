/*
 * Console commands for checking land-claim enforcement by hand. `rb-claimtest` replaces the
 * enforcer's cached zones with a single zone built from console arguments, or clears the cache.
 * `rb-claimstatus` prints the enforcer's status line and can optionally probe one x/z position.
 */
using System;
using System.Collections.Generic;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    public class ConsoleCmdRbClaimTest : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("claimtest", new[] { "rb-claimtest" }, null); }
        public override string getDescription()
        {
            return "CylaLix: inject a test claim zone into the enforcer (live claims test, no Service needed).";
        }

        public override string getHelp()
        {
            return "rb-claimtest <type> <wBound> <eBound> <sBound> <nBound> [accessLevel] [whitelistCsv]\n"
                 + "rb-claimtest clear\n"
                 + "types: normal/landclaim/access/leveled (eject), hostilefree (despawn), notify, command";
        }

        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // "clear" swaps in an empty array, which removes every cached zone, not just the test
            // zone.
            if (_params.Count >= 1 && _params[0].Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                ClaimEnforcer.SetClaims(new ClaimDto[0]);
                SdtdConsole.Instance.Output("rb-claimtest: enforcer cache cleared");
                return;
            }

            // need at least type + 4 bounds for a zone
            if (_params.Count < 5
                || !int.TryParse(_params[1], out var w) || !int.TryParse(_params[2], out var e)
                || !int.TryParse(_params[3], out var s) || !int.TryParse(_params[4], out var n))
            {
                // This is reached when there are fewer than five parameters or any of the four
                // bounds is not an integer. Nothing is changed in that case.
                SdtdConsole.Instance.Output("usage: rb-claimtest <type> <wBound> <eBound> <sBound> <nBound> [access] [whitelistCsv]");
                return;
            }

            // A missing or non-numeric access level quietly becomes 0, and a missing whitelist
            // becomes an empty string.
            int access = 0;
            if (_params.Count >= 6 && int.TryParse(_params[5], out var a)) access = a;
            string wl = _params.Count >= 7 ? _params[6] : "";

            // The zone always gets the id "test-zone". The type text is passed through as typed,
            // without checking it against the listed types.
            var zone = new ClaimDto
            {
                ClaimId = "test-zone",
                Type = _params[0],
                AccessLevel = access,
                Whitelist = wl,
                WBound = w, EBound = e, SBound = s, NBound = n,
            };
            // `SetClaims` receives a one-element array, so injecting a zone replaces whatever
            // zones were cached before rather than adding to them.
            ClaimEnforcer.SetClaims(new[] { zone });

            SdtdConsole.Instance.Output(string.Format(
                "rb-claimtest: injected '{0}' zone W{1} E{2} S{3} N{4} access={5} whitelist='{6}'. Walk into it to test.",
                zone.Type, w, e, s, n, access, wl));
        }
    }

    public class ConsoleCmdRbClaimStatus : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return PrismaCompat.Keep(new[] { "rb-claimstatus" }); }
        public override string getDescription() { return "CylaLix: show live web-map claim enforcement status."; }
        public override string getHelp() { return "rb-claimstatus [x z [nativePermission]]\nShows cached zones, native hook readiness, auto-lock activity and optional read-only policy probe. Omit permission to probe anonymous/zombie protection."; }
        public override int DefaultPermissionLevel { get { return 0; } }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole.Instance.Output("[rb-claimstatus] " + ClaimEnforcer.StatusLine());
            // The status line always prints. The probe runs only when both x and z parse as
            // integers, so non-numeric input silently skips it.
            if (_params.Count >= 2 && int.TryParse(_params[0], out var x) && int.TryParse(_params[1], out var z))
            {
                // If the third value is missing or unparsable, permission is null, which is shown
                // as "anonymous" in the output.
                int? permission = _params.Count >= 3 && int.TryParse(_params[2], out var parsed)
                    ? (int?)parsed : null;
                // Both checks use the same position and permission and differ only in the final
                // flag: false is reported as world-edit, true as loot.
                SdtdConsole.Instance.Output(string.Format(
                    "[rb-claimstatus] probe x={0} z={1} nativePermission={2} worldEditDenied={3} lootDenied={4}",
                    x, z, permission?.ToString() ?? "anonymous",
                    ClaimEnforcer.BlocksWorldEdit(x, z, permission, false),
                    ClaimEnforcer.BlocksWorldEdit(x, z, permission, true)));
            }
        }
    }
}
