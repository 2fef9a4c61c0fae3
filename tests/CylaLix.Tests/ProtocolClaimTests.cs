/*
 * Exercises the claim rules: who may enter a claim and why, how the claims over one point are
 * explained, how ids are compared, how schedules switch timed behaviors, and when protected claims
 * block an action. Gate builds a 0..10 square claim with an owner and one denied id. Player builds
 * a subject whose level, party and ally answers are fixed lambdas. Each test changes only the
 * fields it needs and checks the reason string that Decide or Explain returns.
 */
using System;
using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    public class ProtocolClaimTests
    {
        static ClaimDto Gate(string type = "normal") => new ClaimDto
        {
            ClaimId = "gate", Type = type, WBound = 0, EBound = 10, SBound = 0, NBound = 10,
            AccessOwnerPlatformId = "Steam_100", AccessDeniedPlatformIds = new[] { "eos_bad" },
        };

        /// <summary>
        /// Because the level arrives as a callback, a test can tell whether it is read at all.
        /// Permission defaults to 1000, and lower values carry more authority.
        /// </summary>
        static ClaimAccessSubject Player(string id, int permission = 1000, int level = 0,
            bool party = false, bool ally = false) =>
            new ClaimAccessSubject(new[] { id }, permission, () => level, _ => party, (_, __) => ally);

        [Fact]
        public void DecideAdmitsOwnerAndStaffAndRefusesDeniedAndUnlisted()
        {
            var claim = Gate();
            // Owner ids match without regard to case, so steam_100 admits the owner Steam_100.
            Assert.Equal("owner", ClaimAccessPolicy.Decide(claim, Player("steam_100")).Reason);
            Assert.Equal("denied", ClaimAccessPolicy.Decide(claim, Player("eos_bad")).Reason);
            // Permission 0 counts as staff and overrides even the denied list.
            Assert.Equal("staff_override", ClaimAccessPolicy.Decide(claim, Player("eos_bad", permission: 0)).Reason);
            var stranger = ClaimAccessPolicy.Decide(claim, Player("eos_other"));
            Assert.False(stranger.Allowed);
            Assert.Equal("not_listed", stranger.Reason);
        }

        [Fact]
        public void DecideReadsListsPartyAlliesAndPermissionCeiling()
        {
            var listed = Gate();
            // The whitelist is split on commas, with spaces and empty items ignored. x_7 admits
            // steam_7 because ids are matched on the part after the underscore.
            listed.Whitelist = " x_7 , ,eos_8 ";
            Assert.Equal("listed", ClaimAccessPolicy.Decide(listed, Player("steam_7")).Reason);

            var open = Gate();
            open.AccessAllowParty = true;
            open.AccessAllowAllies = true;
            Assert.Equal("party", ClaimAccessPolicy.Decide(open, Player("eos_1", party: true)).Reason);
            Assert.Equal("ally", ClaimAccessPolicy.Decide(open, Player("eos_1", ally: true)).Reason);

            var ceiling = Gate();
            // AccessLevel works as a permission ceiling: 2 is admitted, and 3, the weaker value,
            // is not.
            ceiling.AccessLevel = 2;
            Assert.True(ClaimAccessPolicy.Decide(ceiling, Player("eos_1", permission: 2)).Allowed);
            Assert.False(ClaimAccessPolicy.Decide(ceiling, Player("eos_1", permission: 3)).Allowed);
        }

        [Fact]
        public void ExclusionModeKeepsOutOnlyTheListedAndSkipsPartyRules()
        {
            var claim = Gate();
            claim.AccessMode = "Exclusion";
            claim.AccessPlatformIds = new[] { "eos_9" };
            claim.AccessAllowParty = true;
            // The excluded id matches despite its different case, and party membership does not
            // lift the exclusion.
            Assert.Equal("excluded", ClaimAccessPolicy.Decide(claim, Player("EOS_9", party: true)).Reason);
            // Exclusion lists match whole ids only, not the tail after the underscore.
            Assert.Equal("exclusion_open", ClaimAccessPolicy.Decide(claim, Player("steam_9")).Reason);
        }

        [Fact]
        public void LeveledClaimJudgesByLevelAndAsksForTheLevelOnlyThere()
        {
            var leveled = Gate("leveled");
            leveled.AccessLevel = 5;
            // Level 5 meets a requirement of 5, so the bound is inclusive.
            Assert.Equal("level_too_low", ClaimAccessPolicy.Decide(leveled, Player("eos_1", level: 4)).Reason);
            Assert.Equal("level_ok", ClaimAccessPolicy.Decide(leveled, Player("eos_1", level: 5)).Reason);

            var normal = Gate();
            // The level callback throws, so this passes only if Decide never reads the level for a
            // normal claim.
            var noLevel = new ClaimAccessSubject(new[] { "steam_100" }, 1000,
                () => throw new InvalidOperationException("level read"), _ => false, (_, __) => false);
            Assert.True(ClaimAccessPolicy.Decide(normal, noLevel).Allowed);
        }

        [Fact]
        public void LeveledIsResolvedByBehaviorForAnyCasingAndForTimedClaims()
        {
            var capital = Gate(" Leveled ");
            capital.AccessLevel = 5;
            Assert.Equal("level_ok", ClaimAccessPolicy.Decide(capital, Player("eos_1", level: 9)).Reason);

            var timed = Gate("timed");
            timed.TimedBehavior = "leveled";
            // A start and end of 0, with all seven day bits set (127), must count as active here,
            // or the timed claim would not act as leveled.
            timed.ScheduleStartMinute = timed.ScheduleEndMinute = 0;
            timed.ScheduleDaysMask = 127;
            timed.AccessLevel = 5;
            Assert.Equal("level_ok", ClaimAccessPolicy.Decide(timed, Player("eos_1", level: 9)).Reason);
        }

        [Fact]
        public void ExplainNamesTheFirstRefusingGateAndTheAreaRules()
        {
            var outer = Gate();
            outer.ClaimId = "outer";
            var inner = Gate();
            inner.ClaimId = "inner";
            var noBuild = new ClaimDto { ClaimId = "nb", Type = "antiblock", EBound = 10, NBound = 10 };
            var lcb = new ClaimDto { ClaimId = "lcb", Type = "lcbfree", EBound = 10, NBound = 10 };
            var pvp = new ClaimDto { ClaimId = "arena", Type = "pvp", EBound = 10, NBound = 10 };
            var elsewhere = new ClaimDto { ClaimId = "far", Type = "pvp", WBound = 50, EBound = 60, NBound = 10 };
            var claims = new[] { outer, inner, noBuild, lcb, pvp, elsewhere };

            // The point 5,5 lies inside every claim except far, which starts at x 50, so five
            // claims are listed. outer is named as the first refusing gate, although inner refuses
            // too.
            var result = ClaimAccessPolicy.Explain(claims, 5, 5, DateTime.Now, Player("eos_x"), null);
            Assert.False(result.EntryAllowed);
            Assert.Equal("outer", result.EjectedBy);
            Assert.Equal(5, result.Claims.Count);
            Assert.False(result.Claims[1].Access.Value.Allowed);
            // antiblock is reported even though lcbfree also covers the point.
            Assert.Equal("antiblock", result.PlacementRestriction);
            Assert.Equal("arena", result.PvpClaimId);
            Assert.Equal("entry_gate", result.Claims[0].Effect);

            // With no subject, access is not evaluated: entry is allowed and Access stays null.
            var nobody = ClaimAccessPolicy.Explain(claims, 5, 5, DateTime.Now, null, null);
            Assert.True(nobody.EntryAllowed);
            Assert.Null(nobody.Claims[0].Access);
        }

        [Fact]
        public void SameIdentityMatchesTheTailAndNeverBlanks()
        {
            // Matching compares the part after the underscore, or the whole id when there is none,
            // and ignores case.
            Assert.True(ClaimAccessPolicy.SameIdentity("x_42", "Steam_42"));
            Assert.True(ClaimAccessPolicy.SameIdentity("42", "eos_42"));
            Assert.False(ClaimAccessPolicy.SameIdentity(" ", " "));
            Assert.False(ClaimAccessPolicy.SameIdentity("eos_41", "eos_42"));
        }

        [Fact]
        public void BehaviorResolvesTimedAndOpenHoursClaimsBySchedule()
        {
            var monday0900 = new DateTime(2024, 1, 1, 9, 0, 0);
            var monday2300 = new DateTime(2024, 1, 1, 23, 0, 0);
            // Minutes 480 and 1020 are 08:00 and 17:00, and the type and behavior are trimmed and
            // lowercased. At 09:00 the claim is pvp, even with ScheduleDaysMask unset, and at
            // 23:00 a timed claim has no behavior.
            var timed = new ClaimDto { Type = " TIMED ", TimedBehavior = " PvP ", ScheduleStartMinute = 480, ScheduleEndMinute = 1020 };
            Assert.Equal("pvp", ClaimProtectionPolicy.Behavior(timed, monday0900));
            Assert.Equal("", ClaimProtectionPolicy.Behavior(timed, monday2300));

            // Outside its hours, an openhours claim falls back to access rather than to nothing.
            var shop = new ClaimDto { Type = "openhours", ScheduleStartMinute = 480, ScheduleEndMinute = 1020 };
            Assert.Equal("open", ClaimProtectionPolicy.Behavior(shop, monday0900));
            Assert.Equal("access", ClaimProtectionPolicy.Behavior(shop, monday2300));
        }

        [Fact]
        public void ScheduleWrapsPastMidnightIntoTheDayItStarted()
        {
            // Minutes 1320 to 360 run from 22:00 to 06:00, and bit 5 marks Friday.
            int friday = 1 << (int)DayOfWeek.Friday;
            Assert.True(ClaimSchedule.IsActive(1320, 360, friday, new DateTime(2024, 1, 5, 23, 0, 0)));
            // Saturday 05:00 is the tail of Friday's window. Friday 05:00 would be the tail of
            // Thursday's window, and Thursday is not in the mask.
            Assert.True(ClaimSchedule.IsActive(1320, 360, friday, new DateTime(2024, 1, 6, 5, 0, 0)));
            Assert.False(ClaimSchedule.IsActive(1320, 360, friday, new DateTime(2024, 1, 5, 5, 0, 0)));
            // End is exclusive.
            Assert.False(ClaimSchedule.IsActive(480, 1020, 127, new DateTime(2024, 1, 5, 17, 0, 0)));
        }

        [Fact]
        public void BlocksOnlyProtectedClaimsAboveTheClampedLevel()
        {
            // AccessLevel 150 is clamped to 100, so a value of 100 passes, 101 is blocked, and
            // null is blocked inside the claim. x 11 lies past EBound 10.
            var claim = new ClaimDto { Type = "Protected", EBound = 10, NBound = 10, AccessLevel = 150 };
            var claims = new[] { claim };
            Assert.False(ClaimProtectionPolicy.Blocks(claims, 5, 5, 100));
            Assert.True(ClaimProtectionPolicy.Blocks(claims, 5, 5, 101));
            Assert.True(ClaimProtectionPolicy.Blocks(claims, 5, 5, null));
            Assert.False(ClaimProtectionPolicy.Blocks(claims, 11, 5, null));
            // Loot is only guarded where the claim says so.
            Assert.False(ClaimProtectionPolicy.Blocks(claims, 5, 5, null, loot: true));
        }
    }
}
