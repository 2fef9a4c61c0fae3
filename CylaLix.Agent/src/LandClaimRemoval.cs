/*
 * Removes the land-claim block at the requested coordinates and reports the result in a
 * RemoveLandClaimResponse, with Error holding a short code for each refusal. A fixed chain of
 * checks runs first and returns early on the first failure. Only then is the block change handed
 * to ClaimWorldProtection.RunAdminEdit, inside which the block is cleared, the result is re-read,
 * the owner record is dropped and the persistent player data is saved.
 */
using CylaLix.Protocol;
using System;

namespace CylaLix.Agent
{
    /// <summary>Removes one exact land-claim block through native blocking.</summary>
    public static class LandClaimRemoval
    {
        public static RemoveLandClaimResponse Remove(RemoveLandClaimRequest request)
        {
            var response = new RemoveLandClaimResponse();
            // Set just before the edit is handed over, so the catch can tell a request refused
            // before any change (false) from one whose world state may already have changed (true,
            // reported as OutcomeUnknown).
            var removalAttempted = false;
            try
            {
                var gameManager = GameManager.Instance;
                var world = gameManager?.World;
                var players = gameManager?.GetPersistentPlayerList()
                    ?? gameManager?.persistentPlayers;
                if (world == null || players == null)
                {
                    response.Error = "world_or_player_data_unavailable";
                    return response;
                }
                var position = new Vector3i(request.X, request.Y, request.Z);
                if (players.GetLandProtectionBlockOwner(position) == null)
                {
                    response.Error = "no_claim_at_position";
                    return response;
                }
                // With ProtectBase set, removal is refused while MaxChunkAge is zero or above;
                // only a negative value gets past this check.
                if (request.ProtectBase &&
                    GamePrefs.GetInt(EnumGamePrefs.MaxChunkAge) >= 0)
                {
                    response.Error = "native_chunk_expiry_enabled_disable_MaxChunkAge_before_protected_removal";
                    return response;
                }
                // A protected removal also needs ClaimEnforcer to confirm an active protected
                // claim for the given id at this X/Z.
                if (request.ProtectBase && !ClaimEnforcer.HasProtectedClaim(
                        request.ProtectionClaimId, request.X, request.Z))
                {
                    response.Error = "base_protection_not_active";
                    return response;
                }
                // Refuses when no chunk is loaded at the position, so the block read below comes
                // from a loaded chunk.
                if (world.GetChunkFromWorldPos(position.x, position.y, position.z) == null)
                {
                    response.Error = "claim_chunk_not_loaded";
                    return response;
                }
                var existing = world.GetBlock(position);
                // A registered claim owner is not enough: the block actually at the position must
                // classify as a LandClaim.
                if (PoiProtectionNames.Classify(existing.Block?.GetBlockName()) !=
                    ProtectedPlacementKind.LandClaim)
                {
                    response.Error = "claim_block_mismatch";
                    return response;
                }
                var change = V3Compat.MakeBlockChange(
                    0, position, BlockValue.Air, true, false);
                if (change == null)
                {
                    response.Error = "block_change_unavailable";
                    return response;
                }
                removalAttempted = true;
                ClaimWorldProtection.RunAdminEdit(() =>
                {
                    gameManager.SetBlocksRPC(
                        new System.Collections.Generic.List<BlockChangeInfo>{ change }, null);
                    // The block is read back after the RPC; anything other than air throws, and
                    // the catch then reports OutcomeUnknown because removalAttempted is already
                    // true.
                    if (!world.GetBlock(position).Equals(BlockValue.Air))
                        throw new InvalidOperationException("claim_block_removal_not_verified");
                    // The owner record is removed only if it is still present after the block
                    // change, and it is checked once more afterwards.
                    if (players.GetLandProtectionBlockOwner(position) != null)
                        players.RemoveLandProtectionBlock(position);
                    if (players.GetLandProtectionBlockOwner(position) != null)
                        throw new InvalidOperationException("claim_owner_removal_not_verified");
                    V3Compat.SavePersistentPlayerDataChecked();
                });
                // Ok is set only when the callback returns without throwing.
                response.Ok = true;
            }
            catch (Exception exception)
            {
                response.Error = exception.Message;
                response.OutcomeUnknown = removalAttempted;
                Log.Warning("[CylaLix] land-claim removal not confirmed: " + exception);
            }
            return response;
        }
    }
}
