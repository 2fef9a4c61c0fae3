/*
 * Guards server-side block edits against protected POIs, land claims, reset regions and
 * market-crate rules by patching GameManager.ChangeBlocks with Harmony. Prefix scans the caller's
 * change list, records one Violation per rejected position in a StateBox, then rewrites every
 * rejected entry so it writes the block already in the world. Harmony passes that StateBox to
 * Postfix after the original method has run. Postfix confirms or forces the previous block, sends
 * a correction to clients, and then either whispers a notice or drops a returned item. A
 * thread-static flag keeps the patch from intercepting its own calls, and a static failure counter
 * can switch the patch off for the rest of the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// Protected-POI and claim block-edit interception on the server-side
    /// GameManager.ChangeBlocks pipeline. The prefix decides allow/deny per position and
    /// rewrites each rejected entry in the caller's list so that it writes the previous block
    /// back. The postfix checks that the previous block is in place, broadcasts a correction
    /// to clients and, where allowed, drops an owner-associated item at the player's feet.
    ///
    /// The patch never throws: every failure degrades to "do not intercept", and three
    /// consecutive failures disable the patch for the rest of the process.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ChangeBlocks))]
    public static class PoiProtectionPatch
    {
        /// <summary>
        /// Per-call state that Harmony carries from Prefix to Postfix through __state. A null box
        /// means the call was not inspected, and Postfix then does nothing.
        /// </summary>
        public sealed class StateBox
        {
            /// <summary>
            /// May be null. ResolveClient uses it only when the change entry names no entity id
            /// above zero.
            /// </summary>
            public PlatformUserIdentifierAbs PlayerId;
            /// <summary>
            /// Holds one entry per rejected position, in the order each position first appeared in
            /// the change list.
            /// </summary>
            internal List<Violation> Violations { get; } = new List<Violation>();
        }

        /// <summary>
        /// A single rejected position, with everything Postfix needs to restore the block, correct
        /// clients and decide whether an item is returned.
        /// </summary>
        internal sealed class Violation
        {
            /// <summary>
            /// Index of the first change entry at this position. Its rewritten entry is kept in
            /// Change, and Postfix reads the cluster index and changing entity from it.
            /// </summary>
            internal int ChangeIndex;
            /// <summary>
            /// Holds every entry index at this position, including ChangeIndex. Prefix rewrites
            /// each of them.
            /// </summary>
            internal List<int> ChangeIndices { get; } = new List<int>();
            internal BlockChangeInfo Change;
            internal Vector3i Position;
            /// <summary>
            /// Block read from the world before the original method ran. Restore, client correction
            /// and the post-checks all compare against this value.
            /// </summary>
            internal BlockValue PreviousBlock;
            /// <summary>
            /// When the block already in place was itself a protected kind, Postfix returns no
            /// item, so a rejected write onto it cannot produce a free one.
            /// </summary>
            internal bool PreviousBlockWasProtected;
            internal ProtectedPlacementKind Kind;
            internal string ItemName = "";
            /// <summary>
            /// Empty when only POI protection applied. Otherwise it holds "protected",
            /// "reset-region:" plus a region name, or a value from TryGetPlacementRestriction;
            /// CompleteViolation maps these to the whisper text.
            /// </summary>
            internal string ClaimRestriction = "";
            /// <summary>
            /// False only for claim-protected edits that did not place a non-air block onto air.
            /// </summary>
            internal bool ReturnItem = true;
        }

        /// <summary>Thread-static re-entrance guard, set while this patch itself calls back
        /// into the block-change pipeline.</summary>
        [ThreadStatic] private static bool _reentrant;
        /// <summary>
        /// Stays null when the game build has no parameterless HasQuestTag. IsQuestPoi then uses
        /// only its name and trader-area fallback.
        /// </summary>
        private static readonly MethodInfo _hasQuestTagMethod = AccessTools.Method(typeof(Prefab), "HasQuestTag", Type.EmptyTypes);

        // Supervisor: 3 failures in a row disable the patch for this process.
        // A clean postfix pass resets the counter.
        private static int _consecutiveFailures;
        /// <summary>
        /// Nothing shown clears this once it is set, so Prefix and Postfix both stay inert until
        /// the process restarts.
        /// </summary>
        private static bool _disabledThisProcess;
        private const int _maxFailures = 3;

        /// <summary>
        /// Read-only views of the supervisor state for other agent code.
        /// </summary>
        internal static bool CircuitDisabled => _disabledThisProcess;
        internal static int FailureStreak => _consecutiveFailures;

        /// <summary>
        /// Always returns true, so the original ChangeBlocks always runs. Rejection works only by
        /// rewriting entries of _blocksToChange in place before the original reads them.
        /// </summary>
        public static bool Prefix(
            PlatformUserIdentifierAbs persistentPlayerId,
            List<BlockChangeInfo> _blocksToChange,
            ref StateBox __state)
        {
            // Cleared first so that every early return below hands Postfix a null box, which it
            // ignores.
            __state = null;

            // Re-entrance guard: the restore and correction paths call back into the
            // block-change pipeline and must not be intercepted themselves.
            if (_reentrant)
                return true;
            // A disabled patch does no work at all, not even the monitor call below.
            if (_disabledThisProcess)
                return true;
            // A null or empty list has nothing to protect. Postfix will also skip it because
            // __state stays null.
            if (_blocksToChange == null || _blocksToChange.Count == 0)
                return true;

            // Any exception from the monitor is discarded, so it cannot block the decision pass or
            // count as a patch failure.
            try { SafetyMonitor.Build(persistentPlayerId?.ReadablePlatformUserIdentifier); }
            catch { }

            try
            {
                // If this throws partway through, some entries may already have been rewritten.
                // __state is still nulled, so Postfix neither restores nor returns items for this
                // call.
                __state = PrepareViolations(persistentPlayerId, _blocksToChange);
            }
            catch (Exception ex)
            {
                // Never swallow silently: a broken prefix would otherwise look like "POI
                // protection mysteriously stopped working" with no log trail.
                __state = null;
                // A prefix failure leaves __state null, so Postfix cannot reset the counter for
                // this call. Three prefix failures in a row therefore disable the patch.
                RecordPatchFailure("Prefix", ex);
            }

            return true;
        }

        /// <summary>
        /// Runs after the original ChangeBlocks has applied the rewritten entries, so the world
        /// should already hold each violation's previous block.
        /// </summary>
        public static void Postfix(ref StateBox __state)
        {
            if (_disabledThisProcess) return;
            // Copied to a local so the null check and the later use see the same reference.
            PoiProtectionPatch.StateBox state = __state;
            if (state == null)
                return;

            try
            {
                CompleteViolations(state);
                // Only a pass that completes without throwing resets the streak. A call that
                // recorded no violations returns at the null check before this line and leaves the
                // counter unchanged.
                _consecutiveFailures = 0; // a clean decision pass rearms the supervisor
            }
            catch (Exception ex)
            {
                RecordPatchFailure("Postfix", ex);
            }
        }

        /// <summary>
        /// Classifies every entry, groups rejections by position, and only then rewrites the
        /// rejected entries in the caller's list. The returned box may have no violations, in which
        /// case Postfix loops over nothing.
        /// </summary>
        private static StateBox PrepareViolations(
            PlatformUserIdentifierAbs playerId,
            List<BlockChangeInfo> changes)
        {
            StateBox state = new StateBox { PlayerId = playerId };
            // Without a world there is nothing to compare against. The empty box still reaches
            // Postfix, which also returns early when the world is null.
            World world = GameManager.Instance?.World;
            if (world == null)
                return state;

            // Which POI kinds to protect; both are off while the Prisma compatibility mode is enabled.
            bool wantAllPois = !PrismaCompat.Enabled && WorldProtectionConfig.AllPoiProtection;
            bool wantQuestPois = !PrismaCompat.Enabled && WorldProtectionConfig.QuestPoiProtection;

            // One decision per unique position, however many entries share it.
            Dictionary<string, Violation> byPos = new Dictionary<string, Violation>(StringComparer.Ordinal);

            // Null entries and entries whose position cannot be resolved are left untouched and
            // never rejected.
            for (int i = 0; i < changes.Count; i++)
            {
                BlockChangeInfo change = changes[i];
                if (change == null)
                    continue;

                Vector3i pos;
                bool resolved;
                pos = V3Compat.GetChangePos(change, out resolved);
                if (!resolved)
                    continue;

                // True when claim world protection is on, the current edit is not flagged trusted,
                // and the claim enforcer blocks this entry's client at x,z. The check runs before
                // the bChangeBlockValue test, so edits that change only damage or density inside
                // such a claim are still caught.
                bool landClaimWrite = ClaimEnforcer.HasWorldProtection &&
                    !ClaimWorldProtection.TrustedEdit &&
                    ClaimEnforcer.BlocksWorldEdit(pos.x, pos.z,
                        ClaimWorldProtection.Permission(ResolveClient(change, playerId)), false);
                // Entries that do not change the block value pass, unless the land-claim check
                // above already rejected them.
                if (!change.bChangeBlockValue && !landClaimWrite)
                    continue;

                Block block;
                // A block value that cannot resolve its Block, or resolves to null, is left alone
                // rather than rejected.
                try { block = change.blockValue.Block; }
                catch { continue; }
                if (block == null)
                    continue;
                string blockName = "";
                try { blockName = block.GetBlockName() ?? ""; } catch { }
                // An empty name is still classified. A kind of None can be rejected here only
                // through a claim or reset-region decision.
                ProtectedPlacementKind kind = PoiProtectionNames.Classify(blockName);

                // A placement is a non-air block written onto an air position.
                BlockValue current = world.GetBlock(pos);
                // Writing a non-air value where the world holds air makes this true. Replacing an
                // existing block, or writing air, leaves it false, so claim restrictions and reset
                // regions below apply only to writes onto air.
                bool removesBlock = !change.blockValue.Equals(BlockValue.Air) && current.Equals(BlockValue.Air);

                // Claimed territory: placements consult the claim restriction; claim-protected
                // edits are always rejected.
                string claimDecision = landClaimWrite ? "protected" : "";
                // Only writes onto air that were not already claim-protected ask the claim
                // enforcer. Its out value replaces the empty decision and may stay empty, which
                // means no restriction.
                if (removesBlock && !landClaimWrite)
                    ClaimEnforcer.TryGetPlacementRestriction(
                        pos.x,
                        pos.z,
                        kind == ProtectedPlacementKind.LandClaim,
                        out claimDecision);
                string resetRegionName;
                // For claim blocks and bedrolls written onto air, a reset region replaces any
                // claim decision. Its name is kept after the prefix for the whisper text.
                if (removesBlock &&
                    (kind == ProtectedPlacementKind.LandClaim ||
                     kind == ProtectedPlacementKind.Bedroll) &&
                    ResetRegionPolicy.BlocksClaimOrBed(pos.x, pos.z, out resetRegionName))
                    claimDecision = "reset-region:" + resetRegionName;

                // Bazaar entries are allowed when no claim decision exists and the market policy
                // either needs no claim or lets this player place here. Any claim decision rejects
                // them. Other kinds are allowed when no claim decision exists and they are
                // unclassified, POI protection is off, or no qualifying POI is found.
                if (kind == ProtectedPlacementKind.Bazaar)
                {
                    if (string.IsNullOrEmpty(claimDecision) && !MarketCratePolicy.RequiresClaim)
                        continue;
                    string marketReason;
                    if (string.IsNullOrEmpty(claimDecision) &&
                        MarketCratePolicy.CanPlace(pos, playerId, out marketReason))
                        continue;
                }
                else if (string.IsNullOrEmpty(claimDecision) &&
                    (kind == ProtectedPlacementKind.None || (!wantAllPois && !wantQuestPois) ||
                        FindProtectedPoi(world, pos, wantAllPois, wantQuestPois) == null))
                    continue;

                // Position key, for example "10:64:-3". The y coordinate is part of it, so
                // different heights in the same column get separate decisions.
                string key = pos.x + ":" + pos.y + ":" + pos.z;
                Violation violation;
                // Only the first rejected entry at a position builds the Violation. Its
                // PreviousBlock and ReturnItem are then fixed for all later entries at that
                // position.
                if (!byPos.TryGetValue(key, out violation))
                {
                    violation = new Violation
                    {
                        ChangeIndex = i,
                        Change = change,
                        Position = pos,
                        PreviousBlock = current,
                        PreviousBlockWasProtected = ProtectedKind(current) != ProtectedPlacementKind.None,
                        ItemName = PoiProtectionNames.ReturnItemName(blockName),
                        Kind = kind,
                        ClaimRestriction = claimDecision,
                        // Claim-protected edits that place nothing return no item.
                        ReturnItem = !landClaimWrite || removesBlock,
                    };
                    byPos.Add(key, violation);
                    state.Violations.Add(violation);
                }
                // Every rejected entry at the position is recorded, including the first, so all of
                // them get rewritten below.
                violation.ChangeIndices.Add(i);
            }

            // Neutralize AFTER the whole scan so a mid-scan rewrite cannot change the
            // classification of later entries. Every entry for a rejected position is
            // rewritten to put the previous block back.
            for (int v = 0; v < state.Violations.Count; v++)
            {
                Violation violation = state.Violations[v];
                for (int k = 0; k < violation.ChangeIndices.Count; k++)
                {
                    // Rewrites go through a local copy, and the slot is then reassigned, so the
                    // list ends up holding whatever NeutralizeChange produced.
                    int changeIndex = violation.ChangeIndices[k];
                    BlockChangeInfo rewritten = changes[changeIndex];
                    NeutralizeChange(ref rewritten, violation.PreviousBlock);
                    changes[changeIndex] = rewritten;
                    // Keeps Violation.Change pointing at the rewritten first entry, which Postfix
                    // reads for the cluster index and changing entity.
                    if (changeIndex == violation.ChangeIndex)
                        violation.Change = rewritten;
                }
            }

            return state;
        }

        /// <summary>
        /// Classifies the block already in the world. Any failure, including a block that cannot be
        /// resolved, counts as unprotected.
        /// </summary>
        private static ProtectedPlacementKind ProtectedKind(BlockValue value)
        {
            try { return PoiProtectionNames.Classify(value.Block?.GetBlockName()); }
            catch { return ProtectedPlacementKind.None; }
        }

        /// <summary>Returns the qualifying POI that contains pos, or else the nearest
        /// qualifying POI within the configured protection radius, or null. A POI qualifies
        /// when all POIs are protected, or quest POIs are protected and it is one.</summary>
        private static PrefabInstance FindProtectedPoi(World world, Vector3i pos, bool all, bool quest)
        {
            PrefabInstance inside = null;
            // A POI containing the point wins at once if it qualifies. A non-qualifying containing
            // POI does not stop the radius search below.
            inside = V3Compat.GetPoiAtPosition(world, new Vector3(pos.x, pos.y, pos.z));
            if (inside != null && (all || (quest && IsQuestPoi(inside))))
                return inside;

            int radius = WorldProtectionConfig.PoiProtectionRadius;
            // A radius of zero or less turns off the nearby check, so only containment counts.
            if (radius <= 0)
                return null;

            IList prefabs = null;
            // Any failure while fetching the prefab list, or a missing decorator, ends the search
            // with null.
            try
            {
                DynamicPrefabDecorator decorator = GameManager.Instance?.GetDynamicPrefabDecorator();
                if (decorator != null)
                    prefabs = V3Compat.GetPoiPrefabList(decorator);
            }
            catch { }
            if (prefabs == null)
                return null;

            // The square of the radius is computed in long so that large configured radii cannot
            // overflow int.
            long radiusSquared = (long)radius * radius;
            PrefabInstance nearbyQualifying = null;
            for (int i = 0; i < prefabs.Count; i++)
            {
                PrefabInstance poi = prefabs[i] as PrefabInstance;
                // With all false and quest false, nothing qualifies and the loop returns null.
                if (poi == null || (!all && !(quest && IsQuestPoi(poi))))
                    continue;
                try
                {
                    Vector3i bbPos = poi.boundingBoxPosition;
                    Vector3i bbSize = poi.boundingBoxSize;
                    int minX = bbPos.x;
                    int minZ = bbPos.z;
                    // The box maximum is inclusive. A size of 0 or 1 gives max equal to min.
                    int maxX = bbPos.x + Math.Max(0, bbSize.x - 1);
                    int maxZ = bbPos.z + Math.Max(0, bbSize.z - 1);

                    // The horizontal distance from the point to the box edge, which is zero inside
                    // the box. Example: a box at x 100 with size 20 gives maxX 119; pos.x 125
                    // gives dx 6, and if pos.z is inside, distSq is 36.
                    long dx = pos.x < minX ? (long)minX - pos.x
                        : (pos.x > maxX ? (long)pos.x - maxX : 0L);
                    long dz = pos.z < minZ ? (long)minZ - pos.z
                        : (pos.z > maxZ ? (long)pos.z - maxZ : 0L);
                    long distSq = dx * dx + dz * dz;
                    // Each hit shrinks radiusSquared, so the nearest qualifying POI wins. With
                    // radius 8, the 36 above passes 64 and later POIs must then be within 36. With
                    // <=, a tie goes to the POI seen later.
                    if (distSq <= radiusSquared)
                    {
                        radiusSquared = distSq;
                        nearbyQualifying = poi;
                    }
                }
                catch { }
            }
            return nearbyQualifying;
        }

        /// <summary>True when a POI is quest or trader content. Primary signal: the native
        /// Prefab quest tag when the game build exposes it. Fallback: the trader-area flag or a
        /// name containing "_tier" or "quest".</summary>
        private static bool IsQuestPoi(PrefabInstance poi)
        {
            try
            {
                Prefab prefab = poi.prefab;
                if (prefab == null) return false;
                // A boolean result from the native tag is final, even when it is false. The trader
                // and name fallbacks run only when the method is missing, throws, or returns a
                // non-boolean.
                if (_hasQuestTagMethod != null)
                {
                    try
                    {
                        object tagResult = _hasQuestTagMethod.Invoke(prefab, null);
                        if (tagResult is bool) return (bool)tagResult;
                    }
                    catch { }
                }
                if (prefab.bTraderArea) return true;
                // Uses the instance name first, then the prefab name, and matches lower-case text,
                // so "Quest" and "_TIER" also count.
                string name = (poi.name ?? prefab.PrefabName ?? "").ToLowerInvariant();
                return name.Contains("_tier") || name.Contains("quest");
            }
            catch { }
            // Any failure, including a null prefab, classifies the POI as not quest content.
            return false;
        }

        /// <summary>
        /// Reports the bounds of the quest POI that contains the player's position. It returns
        /// false with an error code when there is none, and never throws.
        /// </summary>
        internal static bool TryResolveQuestPoi(EntityPlayer player, out CylaLix.Protocol.ResolvePlayerQuestPoiResponse response)
        {
            // The default error stands when the player is outside any POI or inside one that does
            // not count as quest content.
            response = new CylaLix.Protocol.ResolvePlayerQuestPoiResponse { Error = "not_in_quest_poi" };
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null || player == null)
                {
                    response.Error = "world_or_player_unavailable";
                    return false;
                }
                PrefabInstance poi = V3Compat.GetPoiAtPosition(world, player.GetPosition());
                if (poi == null || !IsQuestPoi(poi))
                    return false;
                Vector3i pos = poi.boundingBoxPosition;
                Vector3i size = poi.boundingBoxSize;
                // PoiKey combines the name with the box corner, for example "name:100:40". The E
                // and N bounds use the inclusive maximum, so a size of 20 at x 100 gives WBound
                // 100 and EBound 119.
                string name = poi.name ?? poi.prefab?.PrefabName ?? "quest-poi";
                response = new CylaLix.Protocol.ResolvePlayerQuestPoiResponse
                {
                    Ok = true,
                    PoiName = name,
                    PoiKey = name + ":" + pos.x + ":" + pos.z,
                    WBound = pos.x,
                    EBound = pos.x + Math.Max(0, size.x - 1),
                    SBound = pos.z,
                    NBound = pos.z + Math.Max(0, size.z - 1)
                };
                return true;
            }
            catch (Exception ex)
            {
                // On failure the exception message becomes the error and Ok stays at its default.
                response.Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns any entry into a plain write of the previous block. Forcing bChangeBlockValue also
        /// covers damage-only or density-only edits, and the optional flags stop damage, density
        /// and texture from being applied.
        /// </summary>
        private static void NeutralizeChange(ref BlockChangeInfo change, BlockValue previous)
        {
            change.blockValue = previous;
            change.bChangeBlockValue = true;
            SetOptionalBool(ref change, "bChangeDamage", false);
            SetOptionalBool(ref change, "bChangeDensity", false);
            SetOptionalBool(ref change, "bForceDensity", false);
            SetOptionalBool(ref change, "bChangeTexture", false);
            SetOptionalBool(ref change, "bUpdateLight", true);
        }

        // These fields don't exist on every game build, so they are set by reflection
        // when present.
        private static void SetOptionalBool(ref BlockChangeInfo change, string fieldName, bool value)
        {
            try
            {
                // The value is boxed and set by reflection, then unboxed back into change, so the
                // write also takes effect if BlockChangeInfo is a value type.
                object boxed = change;
                FieldInfo field = boxed.GetType().GetField(fieldName);
                // Fields that are missing, or that are not bool, are skipped without error.
                if (field != null && field.FieldType == typeof(bool))
                {
                    field.SetValue(boxed, value);
                    change = (BlockChangeInfo)boxed;
                }
            }
            catch { }
        }

        private static void CompleteViolations(StateBox state)
        {
            World world = GameManager.Instance?.World;
            // Without a world no restore can be checked, so every violation in the box is dropped
            // without notice.
            if (world == null)
                return;

            for (int i = 0; i < state.Violations.Count; i++)
                CompleteViolation(world, state.PlayerId, state.Violations[i]);
        }

        /// <summary>
        /// Order matters here: first the server block is confirmed or restored, then clients are
        /// corrected, then the block is checked again. Only after that is an item considered, so a
        /// failed restore never yields both the block and the item.
        /// </summary>
        private static void CompleteViolation(World world, PlatformUserIdentifierAbs playerId, Violation violation)
        {
            // Normally the rewritten entries already put the previous block back, and the explicit
            // restore runs only when they did not.
            bool restored = WorldMatches(world, violation.Position, violation.PreviousBlock);
            if (!restored)
                restored = TryRestorePreviousBlock(world, violation);

            // Resolved from the rewritten first entry, falling back to the player id passed to
            // ChangeBlocks.
            ClientInfo client = ResolveClient(violation.Change, playerId);
            string objectName = violation.Kind == ProtectedPlacementKind.LandClaim ? "LCB"
                : (violation.Kind == ProtectedPlacementKind.Bazaar ? "Bazaar Box"
                : (violation.Kind == ProtectedPlacementKind.Bedroll ? "bedroll" : "block"));
            if (!restored)
            {
                Log.Error("[CylaLix] WorldProtection: FAILED to remove " + objectName +
                    " placed inside a protected POI at " + violation.Position +
                    "; item was not returned to avoid duplication.");
                if (client != null)
                    TryWhisper(
                        client,
                        "[FFAA66]This area is protected, but CylaLix could not remove that block. Please contact an admin.[-]");
                return;
            }

            // A failed correction does not stop the flow. It only changes the final whisper to a
            // reconnect hint.
            bool corrected = TryBroadcastCorrection(violation, out string correctionError);
            // Once the previous block is back on the server, no later failure may hand the
            // player the item, so the world is checked again after the client refresh.
            if (!WorldMatches(world, violation.Position, violation.PreviousBlock))
            {
                Log.Error("[CylaLix] WorldProtection: " + objectName + " correction at " +
                    violation.Position + " did not preserve the previous server block after client refresh dispatch; no item was returned.");
                if (client != null)
                    TryWhisper(
                        client,
                        "[FFAA66]This area is protected, but CylaLix could not safely correct that block. Please contact an admin.[-]");
                return;
            }
            // Claim-protected edits without item return get the claim notice only. The correction
            // result is not reported to them.
            if (!violation.ReturnItem)
            {
                // Claim-protected edits that placed nothing only get the notice.
                if (client != null)
                    TryWhisper(client, AgentMessages.T("agent.claim_protected"));
                return;
            }
            // This branch and the missing-client branch both end the flow without a drop.
            if (violation.PreviousBlockWasProtected)
            {
                Log.Warning("[CylaLix] WorldProtection: rejected " + objectName + " no-op at " + violation.Position + "; the previous block was already protected, so no item was returned.");
                if (client != null)
                    TryWhisper(client, "[FFAA66]That protected block position was already occupied. No item was returned.[-]");
                return;
            }
            else if (client == null)
            {
                Log.Warning(
                    "[CylaLix] WorldProtection: prevented " + objectName + " at " + violation.Position +
                    ", but could not resolve the placing player to return '" + violation.ItemName + "'.");
                return;
            }
            // Only a drop confirmed in the world counts. Exceptions from the drop call are caught
            // here as well.
            bool dropCreated = false;
            int dropEntityId = -1;
            string dropError = null;
            try
            {
                dropCreated = TryCreateReturnDrop(
                    world, client, violation.ItemName, out dropEntityId, out dropError);
            }
            catch (Exception ex)
            {
                dropError = ex.GetType().Name + ": " + ex.Message;
            }
            if (!dropCreated)
            {
                Log.Warning(
                    "[CylaLix] WorldProtection: prevented " + objectName + " at " + violation.Position +
                    ", but owner-associated return drop '" + violation.ItemName + "' failed: " + (dropError ?? "unknown error") + ".");
                TryWhisper(client,
                    "[FFAA66]That block cannot be placed here. It was removed, but CylaLix could not return the item. Please contact an admin.[-]");
                return;
            }
            Log.Out("[CylaLix] WorldProtection: prevented " + objectName + " inside a protected POI at " +
                violation.Position + " and created owner-associated return drop '" +
                violation.ItemName + "' (entity " + dropEntityId + ").");
            // A confirmed drop is kept even when the client correction failed, because the server
            // block is already restored.
            if (!corrected)
            {
                Log.Warning("[CylaLix] WorldProtection: server state is corrected and return drop " +
                    dropEntityId + " exists, but the explicit client correction failed: " +
                    (correctionError ?? "unknown error") + ".");
                TryWhisper(client,
                    "[FFAA66]The server rejected that block and dropped the item at your feet, but your client could not be refreshed. Reconnect if the block still appears.[-]");
                return;
            }
            string blockReason;
            // Claim and reset-region decisions take priority over the kind-based POI texts. An
            // unknown non-empty restriction falls through to the switch.
            if (violation.ClaimRestriction.StartsWith("reset-region:", StringComparison.Ordinal))
                blockReason = AgentMessages.T("agent.reset_region_rejected", new Dictionary<string, object> { ["name"] = violation.ClaimRestriction.Substring("reset-region:".Length) });
            else if (violation.ClaimRestriction == "antiblock")
                blockReason = AgentMessages.T("agent.claim_no_build");
            else if (violation.ClaimRestriction == "protected")
                blockReason = AgentMessages.T("agent.claim_protected");
            else if (violation.ClaimRestriction == "lcbfree")
                blockReason = AgentMessages.T("agent.claim_no_lcb");
            else
            {
                // Every kind except LandClaim and Bazaar, including None, gets the bedroll text.
                switch (violation.Kind)
                {
                    case ProtectedPlacementKind.LandClaim:
                        blockReason = LocalizedProtectionMessage(
                            WorldProtectionConfig.PoiLcbMessage,
                            "This is a POI - you can't place a land claim here. LCB returned.",
                            "agent.poi_lcb_rejected");
                        break;
                    case ProtectedPlacementKind.Bazaar:
                        blockReason = AgentMessages.T("agent.bazaar_claim_required");
                        break;
                    default:
                        blockReason = LocalizedProtectionMessage(
                            WorldProtectionConfig.PoiBedMessage,
                            "This is a POI - you can't place a bedroll here. Bedroll returned.",
                            "agent.poi_bed_rejected");
                        break;
                }
            }
            var droppedAtFeetNote = AgentMessages.T("agent.item_dropped_at_feet");
            // An empty reason leaves only the dropped-item note, with no leading space.
            TryWhisper(client,
                string.IsNullOrEmpty(blockReason) ? droppedAtFeetNote : blockReason + " " + droppedAtFeetNote);
        }

        /// <summary>Use the operator's exact customized text. The shipped legacy values were
        /// hardcoded English, so replace only those untouched defaults with the localized text.</summary>
        private static string LocalizedProtectionMessage(string configured, string legacyEnglish, string key)
        {
            // Example: a configured value of "[F7FE2E]This is a POI - you can't place a land claim
            // here. LCB returned.[-]" strips to the legacy text and is swapped for the localized
            // one. Any edited wording is returned exactly as configured.
            string plain = (configured ?? "")
                .Trim().Replace("[F7FE2E]", "").Replace("[-]", "").Trim();
            return !string.IsNullOrWhiteSpace(configured) && !string.Equals(plain, legacyEnglish, StringComparison.Ordinal)
                ? configured
                : AgentMessages.T(key);
        }

        /// <summary>Send the original block to the connected clients so their own
        /// prediction of the rejected edit is rolled back.</summary>
        private static bool TryBroadcastCorrection(Violation violation, out string error)
        {
            error = null;
            try
            {
                // Rebuilt from the position and previous block rather than reusing the rewritten
                // entry, in the same cluster as the first rejected entry.
                BlockChangeInfo correction = V3Compat.MakeBlockChange(
                    V3Compat.GetChangeClrIdx(violation.Change),
                    violation.Position,
                    violation.PreviousBlock,
                    true,    // set block
                    false);  // question
                if (correction == null)
                {
                    error = "no compatible BlockChangeInfo constructor";
                    return false;
                }

                // Set just before the RPC and cleared in finally, so any ChangeBlocks call this
                // broadcast triggers on this thread passes through Prefix uninspected.
                _reentrant = true;
                GameManager.Instance.SetBlocksRPC(
                    new List<BlockChangeInfo> { correction },
                    null);  // no sender is skipped
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                _reentrant = false;
            }
        }

        /// <summary>Creates the block's item entity, owned by the offending player, at the
        /// player's feet. Never throws: failures ride the out parameter so the caller
        /// whispers instead of exploding.</summary>
        private static bool TryCreateReturnDrop(
            World world, ClientInfo client, string itemName, out int entityId, out string error)
        {
            // Both out values are assigned before any exit, so the caller can read them on every
            // path.
            entityId = -1;
            error = null;
            ItemValue item;
            EntityPlayer player;
            Entity entity;

            try
            {
                // An unknown name either throws or returns an empty item, and both count as
                // failure.
                item = ItemClass.GetItem(itemName, true);
            }
            catch (Exception ex)
            {
                error = "unknown item: " + ex.Message;
                return false;
            }
            if (V3Compat.IsEmptyItem(item))
            {
                error = "unknown item class: " + itemName;
                return false;
            }
            // The drop is placed at the player entity's position, so a client without a loaded
            // player entity gets no drop.
            if (!world.Players.dict.TryGetValue(client.entityId, out player) ||
                player == null)
            {
                error = "player entity not loaded";
                return false;
            }

            var creationData = new EntityCreationData
            {
                entityClass = EntityClass.FromString("item"),
                id = EntityFactory.nextEntityID++,
                itemStack = new ItemStack(item, 1),
                // A little above the player's feet so the drop is visible.
                pos = player.position + new Vector3(0f, 0.25f, 0f),
                rot = new Vector3(20f, 0f, 20f),
                lifetime = 300f,
                // Ownership from creation.
                belongsPlayerId = client.entityId
            };

            try
            {
                entity = EntityFactory.CreateEntity(creationData);
                if (entity == null)
                {
                    error = "failed to create item entity";
                    return false;
                }

                // Also set the owner field by reflection when the entity type has one.
                try
                {
                    object boxedEntity = entity;
                    FieldInfo ownerField = boxedEntity.GetType().GetField("OwnerId");
                    // Written only when the entity type has an int field named OwnerId.
                    if (ownerField != null && ownerField.FieldType == typeof(int))
                        ownerField.SetValue(boxedEntity, client.entityId);
                }
                catch { }

                // Any exception from creation or spawning becomes the error text. No drop is
                // reported in that case.
                world.SpawnEntityInWorld(entity);
            }
            catch (Exception ex)
            {
                error = "failed to spawn item entity: " + ex.Message;
                return false;
            }

            entityId = entity.entityId;
            // The world is looked up again so that a spawn which did not register is reported as a
            // failure.
            if (world.GetEntity(entityId) == null)
            {
                error = "spawned item entity was not present in the world";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks the client up by the entity that made the change first, then by platform user id.
        /// It returns null when neither matches or when the lookup throws.
        /// </summary>
        private static ClientInfo ResolveClient(BlockChangeInfo offending, PlatformUserIdentifierAbs playerId)
        {
            ClientInfo client = null;
            try
            {
                ClientInfoCollection clients =
                    SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients;
                if (clients != null)
                {
                    // Only ids above zero are looked up, so the user-id fallback handles entries
                    // with no changing entity.
                    if (offending.changedByEntityId > 0)
                    {
                        client = clients.ForEntityId(offending.changedByEntityId);
                    }
                    if (client == null && playerId != null)
                    {
                        client = clients.ForUserId(playerId);
                    }
                }
            }
            catch
            {
                client = null;
            }
            return client;
        }

        /// <summary>
        /// A read failure counts as a mismatch, which sends callers down their no-item paths.
        /// </summary>
        private static bool WorldMatches(World world, Vector3i position, BlockValue expected)
        {
            try
            {
                BlockValue current = world.GetBlock(position);
                return current.Equals(expected);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Forces the previous block back through ChangeBlocks itself, then reports whether the
        /// world now holds it.
        /// </summary>
        private static bool TryRestorePreviousBlock(World world, Violation violation)
        {
            try
            {
                // Set before the nested ChangeBlocks call so that Prefix lets the restore through.
                // The finally block clears it on every path, including the early false return.
                _reentrant = true;
                BlockChangeInfo correction = V3Compat.MakeBlockChange(
                    V3Compat.GetChangeClrIdx(violation.Change), violation.Position, violation.PreviousBlock,
                    true, false);
                if (correction == null)
                    return false;
                // Passing a null player id means ResolveClient would have no user id to fall back
                // on for this change.
                GameManager.Instance.ChangeBlocks(null, new List<BlockChangeInfo> { correction });
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PoiProtectionPatch restore: " + ex.Message);
                return false;
            }
            finally
            {
                _reentrant = false;
            }

            // Success is measured by the world state after the call, not by the call returning
            // without an exception.
            return WorldMatches(world, violation.Position, violation.PreviousBlock);
        }

        private static void TryWhisper(ClientInfo client, string message)
        {
            try
            {
                // A failed whisper is discarded, so messaging can never stop the rest of the
                // postfix flow.
                ChatNative.Whisper(client, "CylaLix", message);
            }
            catch { }
        }

        /// <summary>
        /// Example: the first failure logs a warning, the second is silent, and the third disables
        /// the patch and logs an error. Only a clean Postfix pass resets the count.
        /// </summary>
        private static void RecordPatchFailure(string phase, Exception ex)
        {
            _consecutiveFailures++;
            if (_consecutiveFailures >= _maxFailures)
            {
                _disabledThisProcess = true;
                Log.Error("[CylaLix] PoiProtectionPatch disabled for this session after " +
                    _maxFailures + " consecutive failures (block editing is unaffected). Last error in " +
                    phase + ": " + ex.GetType().Name + ": " + ex.Message + ". This usually means a 7DTD update changed a type this patch reads — update CylaLix to the latest version.");
            }
            else if (_consecutiveFailures == 1)
            {
                // First failure is logged loudly.
                Log.Warning("[CylaLix] PoiProtectionPatch." + phase + ": " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
