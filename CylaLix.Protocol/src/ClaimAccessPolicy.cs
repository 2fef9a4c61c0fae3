using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Protocol
{
    /// <summary>Subject evaluated against a claim: who is asking and how to answer questions about them.</summary>
    public sealed class ClaimAccessSubject
    {
        public ClaimAccessSubject(string[] ids, int permission, Func<int> level,
                                  Func<string, bool> isPartyMemberOf, Func<string, string, bool> isAllyOf)
        {
            Ids = ids;
            Permission = permission;
            Level = level;
            IsPartyMemberOf = isPartyMemberOf;
            IsAllyOf = isAllyOf;
        }

        public string[] Ids { get; }
        public int Permission { get; }
        /// <summary>Lazy. Evaluated only for leveled claims.</summary>
        public Func<int> Level { get; }
        /// <summary>True when a player on this account is in the owner's party.</summary>
        public Func<string, bool> IsPartyMemberOf { get; }
        /// <summary>True when subject id is an ally of owner id.</summary>
        public Func<string, string, bool> IsAllyOf { get; }
    }

    /// <summary>Why the gate decided what it decided.</summary>
    public readonly struct ClaimAccessDecision
    {
        public ClaimAccessDecision(bool allowed, string reason) { Allowed = allowed; Reason = reason; }
        public bool Allowed { get; }
        public string Reason { get; }
    }

    /// <summary>One claim's verdict on a player, recorded so the outcome can be explained.</summary>
    public sealed class ClaimTrace
    {
        public ClaimDto Claim { get; set; } = new ClaimDto();
        /// <summary>Resolved behavior of the claim.</summary>
        public string Behavior { get; set; } = "";
        /// <summary><see cref="ClaimAccessPolicy.Effect"/> of <see cref="Behavior"/>.</summary>
        public string Effect { get; set; } = "";
        /// <summary>Present only where <see cref="ClaimAccessPolicy.EntryGateBehaviors"/>
        /// lets <see cref="ClaimAccessPolicy.Decide"/> refuse.</summary>
        public ClaimAccessDecision? Access { get; set; }
    }

    /// <summary>
    /// Every claim at a location and how each one resolved, so a player who is refused
    /// or stopped can be told which claim and why.
    /// </summary>
    public sealed class ClaimExplanation
    {
        /// <summary>Every covering claim, in the order given.</summary>
        public List<ClaimTrace> Claims { get; } = new List<ClaimTrace>();
        /// <summary>True unless an access gate refused somewhere. An inner claim must not be
        /// allowed to grant what an outer one refuses.</summary>
        public bool EntryAllowed { get; set; } = true;
        /// <summary>Id of the first gate whose <see cref="ClaimTrace.Access"/> is a refusal.</summary>
        public string EjectedBy { get; set; }
        public bool BuildingProtected { get; set; }
        public bool LootProtected { get; set; }
        /// <summary>The first placement restriction found here, "antiblock" or "lcbfree".</summary>
        public string PlacementRestriction { get; set; }
        /// <summary>Id of the pvp claim that applies here, when one does.</summary>
        public string PvpClaimId { get; set; }
        /// <summary>True where a problock applies.</summary>
        public bool PveSanctuary { get; set; }
    }

    /// <summary>
    /// Pure claim access decisions. Owns no state and touches no game API; callers supply a
    /// <see cref="ClaimAccessSubject"/> of lazily evaluated answers.
    /// </summary>
    public static class ClaimAccessPolicy
    {
        /// <summary>
        /// Behaviors that judge a subject by who it is or what it carries, so
        /// <see cref="Decide"/> may refuse entry there.
        ///
        /// Every other behavior admits unconditionally.
        /// </summary>
        public static readonly string[] EntryGateBehaviors = { "normal", "landclaim", "access", "leveled", "questreservation" };

        public static ClaimAccessDecision Decide(ClaimDto claim, ClaimAccessSubject subject)
        {
            // Lower Permission means higher rank, so a subject at or below
            // AccessStaffPermissionLevel passes before any list is read, including the deny list.
            if (subject.Permission <= claim.AccessStaffPermissionLevel) return new ClaimAccessDecision(true, "staff_override");

            // Blank ids are dropped. If none remain, the owner, deny and list checks cannot match,
            // and the result falls to the party, ally, level or permission rules.
            var ids = subject.Ids.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The single AccessOwnerPlatformId is merged with the list, so either field alone
            // identifies owners.
            var ownerIds = (claim.AccessOwnerPlatformIds ?? Array.Empty<string>()).Concat(new[] { claim.AccessOwnerPlatformId }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // Owner is checked before the deny list, so an owner id that also appears in
            // AccessDeniedPlatformIds is still admitted.
            if (ids.Any(id => ownerIds.Any(owner => SameIdentity(id, owner)))) return new ClaimAccessDecision(true, "owner");
            if (claim.AccessDeniedPlatformIds != null && ids.Any(id => claim.AccessDeniedPlatformIds.Any(x => SameIdentity(id, x)))) return new ClaimAccessDecision(false, "denied");

            // In exclusion mode the access list names who is kept out, and party, ally and level
            // rules are never consulted. A subject not on the list gets in.
            if (string.Equals(claim.AccessMode, "exclusion", StringComparison.OrdinalIgnoreCase))
            {
                if (!InSelectedAccessList(claim, ids)) return new ClaimAccessDecision(true, "exclusion_open");
                return new ClaimAccessDecision(false, "excluded");
            }

            if (InSelectedAccessList(claim, ids)) return new ClaimAccessDecision(true, "listed");
            if (claim.AccessAllowParty && ownerIds.Any(owner => subject.IsPartyMemberOf(owner))) return new ClaimAccessDecision(true, "party");
            if (claim.AccessAllowAllies && ownerIds.Any(owner => ids.Any(id => subject.IsAllyOf(owner, id)))) return new ClaimAccessDecision(true, "ally");
            // Level is only invoked here, after the list, party and ally checks have failed, which
            // keeps the lazy lookup off other claim types.
            if (ClaimProtectionPolicy.Behavior(claim, DateTime.Now) == "leveled")
            {
                if (subject.Level() < claim.AccessLevel) return new ClaimAccessDecision(false, "level_too_low");
                return new ClaimAccessDecision(true, "level_ok");
            }
            // For non-leveled gates AccessLevel works as a permission ceiling. A Permission of 2
            // passes an AccessLevel of 2 but fails one of 1.
            if (subject.Permission > claim.AccessLevel) return new ClaimAccessDecision(false, "not_listed");
            return new ClaimAccessDecision(true, "permission_ok");
        }

        public static ClaimExplanation Explain(ClaimDto[] claims, double x, double z, DateTime localNow, ClaimAccessSubject subject, int? buildPermission)
        {
            var result = new ClaimExplanation();
            foreach (var claim in claims)
            {
                if (!ClaimProtectionPolicy.Contains(claim, x, z)) continue;
                var behavior = ClaimProtectionPolicy.Behavior(claim, localNow);
                var trace = new ClaimTrace { Claim = claim, Behavior = behavior, Effect = Effect(behavior) };
                // With a null subject no gate is evaluated, and EntryAllowed stays true.
                if (subject != null && EntryGateBehaviors.Contains(behavior))
                {
                    trace.Access = Decide(claim, subject);
                    // Only the first refusing claim is recorded in EjectedBy. Later refusals still
                    // get their own trace, but they do not overwrite it.
                    if (!trace.Access.Value.Allowed && result.EntryAllowed)
                    {
                        result.EntryAllowed = false;
                        result.EjectedBy = claim.ClaimId;
                    }
                }
                // The first antiblock or lcbfree claim in the given order wins. A later claim of
                // the other kind never replaces it.
                if (behavior == "antiblock" && result.PlacementRestriction == null) result.PlacementRestriction = "antiblock";
                else if (behavior == "lcbfree" && result.PlacementRestriction == null) result.PlacementRestriction = "lcbfree";
                if (behavior == "problock") result.PveSanctuary = true;
                result.Claims.Add(trace);
            }
            // The pvp claim and both protection flags are computed from the full claims array with
            // the point, not from the traces gathered above.
            result.PvpClaimId = ClaimProtectionPolicy.PvpClaim(claims, x, z, localNow)?.ClaimId;
            // Building and loot protection differ only in the final flag passed to Blocks.
            result.BuildingProtected = ClaimProtectionPolicy.Blocks(claims, x, z, buildPermission, false);
            result.LootProtected = ClaimProtectionPolicy.Blocks(claims, x, z, buildPermission, true);
            return result;
        }

        /// <summary>What a claim does to the player inside it, for a log that has to say why.</summary>
        public static string Effect(string behavior)
        {
            switch (behavior)
            {
                // An empty behavior means the claim does not currently apply.
                case "": return "inactive";
                case "normal":
                case "access":
                case "landclaim":
                case "leveled":
                case "questreservation": return "entry_gate";
                case "open": return "open";
                case "pvp": return "pvp";
                case "problock": return "pve_sanctuary";
                case "protected": return "build_protection";
                case "antiblock": return "no_building";
                case "lcbfree": return "no_land_claims";
                case "hostilefree": return "hostile_free";
                case "reset": return "reset_guard";
                // Any behavior not listed here is reported as a notice with no effect on the
                // player.
                default: return "notice";
            }
        }

        public static bool InSelectedAccessList(ClaimDto claim, string[] ids)
        {
            // With no ids there is nothing to compare, so no list can match.
            if (ids.Length == 0) return false;
            var selected = (claim.AccessPlatformIds ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (selected.Length != 0)
            {
                // Exclusion lists match ids exactly, ignoring case. Other modes use SameIdentity,
                // so a prefix-free tail match counts only when not excluding.
                if (string.Equals(claim.AccessMode, "exclusion", StringComparison.OrdinalIgnoreCase))
                    return selected.Any(x => ids.Any(id => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)));
                return selected.Any(x => ids.Any(id => SameIdentity(x, id)));
            }
            // The comma-separated Whitelist is read only when AccessPlatformIds holds no non-blank
            // entry. For example, " a_1 , ,b " yields "a_1" and "b".
            return (claim.Whitelist ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Any(x => ids.Any(id => SameIdentity(x, id)));
        }

        public static bool SameIdentity(string a, string b)
        {
            // Tail keeps the text after the last underscore, so "x_42" and "y_42" count as the
            // same identity, and so do "42" and "x_42".
            string Tail(string v) { var sep = v.LastIndexOf('_'); return sep < 0 ? v : v.Substring(sep + 1); }
            // Blank or null on either side never matches, even against another blank.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && (a.Equals(b, StringComparison.OrdinalIgnoreCase) || Tail(a).Equals(Tail(b), StringComparison.OrdinalIgnoreCase));
        }
    }
}
