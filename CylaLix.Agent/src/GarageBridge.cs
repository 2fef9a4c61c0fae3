/*
 * Bridges agent garage requests to RenteTia.Garage.GarageService and maps its policy and snapshot
 * types onto protocol responses. Snapshot and Act both go through Run, which resolves the player
 * by platform id, checks online state, identity, slot and action, picks one of three service calls
 * and then copies the result code and vehicle summaries. Failures become a ResultCode and Error on
 * the response rather than exceptions, and are logged as warnings. The vault is treated as exactly
 * 12 slots throughout.
 */
using System;
using System.Linq;
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    static class GarageBridge
    {
        /// <summary>
        /// This is a read-only request: no action and vehicle id -1. ownerId is only used when the
        /// player is offline.
        /// </summary>
        public static GarageSnapshotResponse Snapshot(string platformId, string ownerId, int capacity)
        {
            return Run(platformId, ownerId, null, 0, -1, capacity);
        }

        public static GarageSnapshotResponse Act(string platformId, string action, int oneBasedSlot, int vehicleEntityId, int capacity)
        {
            // The owner id is empty here, but an offline player with an action is rejected before
            // ownerId would be used.
            return Run(platformId, "", action, oneBasedSlot, vehicleEntityId, capacity);
        }
        /// <summary>
        /// The update flag chooses between changing the policy and only reading it. Available is
        /// set even when the call fails, while Ok becomes true only after every field has been
        /// copied.
        /// </summary>
        public static GaragePolicyResponse Policy(bool update, bool allowCargo, int maxCargoStacks, int baseSlots, int tier1Slots, int tier2Slots, int tier3Slots, int tier4Slots)
        {
            var response = new GaragePolicyResponse();
            try
            {
                response.Available = true;
                var policy = update ? RenteTia.Garage.GarageService.UpdatePolicy(allowCargo, maxCargoStacks, baseSlots, tier1Slots, tier2Slots, tier3Slots, tier4Slots) : RenteTia.Garage.GarageService.GetPolicy();
                response.AllowCargo = policy.AllowCargo; response.MaxCargoStacks = policy.MaxCargoStacks;
                response.BaseSlots = policy.BaseSlots;
                response.Tier1Slots = policy.Tier1Slots;
                response.Tier2Slots = policy.Tier2Slots;
                response.Tier3Slots = policy.Tier3Slots;
                response.Tier4Slots = policy.Tier4Slots;
                response.Message = policy.Message; response.Ok = true;
            }
            catch (Exception ex) { response.Error = ex.Message; Log.Warning("[CylaLix] garage policy bridge: " + ex); }
            return response;
        }
        static GarageSnapshotResponse Run(string platformId, string ownerId, string action, int oneBasedSlot, int vehicleEntityId, int capacity)
        {
            var response = new GarageSnapshotResponse();
            try
            {
                response.Available = true;
                EntityPlayer player;
                // The player counts as online only when both the client and the in-world player
                // were resolved.
                var client = PlayerResolve.Online(platformId, out player);
                response.Online = client != null && player != null;
                string normalizedAction = (action ?? "").Trim().ToLowerInvariant();
                var world = response.Online ? GameManager.Instance?.World : null;
                // The identity is the first non-null value among InternalId, CrossplatformId and
                // PlatformId.
                var identity = client != null ? (client.InternalId ?? client.CrossplatformId ?? client.PlatformId) : null;

                // Store accepts slot 0 for the next available slot; recall needs
                // an explicit slot.
                if (!response.Online)
                {
                    // An offline request with no action falls through to the stored-snapshot path
                    // keyed by ownerId.
                    if (normalizedAction.Length != 0)
                    {
                        response.ResultCode = "online_required";
                        response.Error = "You must be online in-game to store or recall a vehicle.";
                        return response;
                    }
                    // Reading the owner's remote vault does not need a frame-late
                    // in-world player, a safe inventory or a server claim source.
                }
                else
                {
                    if (world == null || identity == null)
                    {
                        response.ResultCode = "identity_not_ready";
                        response.Error = "Your live player identity is not ready yet. Try again in a moment.";
                        return response;
                    }

                    // Recall accepts slots 1–12 and store accepts 0–12. An unknown action fails
                    // neither range test and is caught by the next check.
                    if (normalizedAction.Length != 0 &&
                        ((normalizedAction == "recall" && (oneBasedSlot < 1 || oneBasedSlot > 12)) ||
                         (normalizedAction == "store" && (oneBasedSlot < 0 || oneBasedSlot > 12))))
                    {
                        response.ResultCode = "invalid_slot";
                        response.ResultSlot = oneBasedSlot;
                        response.Error = "Choose Vehicle Vault slot 1 through 12, or use slot 0 for the next available slot.";
                        return response;
                    }
                    if (normalizedAction.Length != 0 && normalizedAction != "store" && normalizedAction != "recall")
                    {
                        response.ResultCode = "invalid_action";
                        response.Error = "Garage action must be store or recall.";
                        return response;
                    }
                }

                RenteTia.Garage.GarageSnapshot snapshot;
                try
                {
                    // Exactly one service call runs: a stored snapshot when offline, a live
                    // snapshot when there is no action, and otherwise store or recall. Slots are
                    // converted to zero-based, so store slot 0 becomes -1 and recall slot 3
                    // becomes 2.
                    if (!response.Online)
                        snapshot = RenteTia.Garage.GarageService.BuildStoredSnapshot(ownerId, "");
                    else if (normalizedAction.Length == 0)
                        snapshot = RenteTia.Garage.GarageService.BuildSnapshot(world, player, identity, "");
                    else
                        snapshot = RenteTia.Garage.GarageService.ExecuteAdvanced(
                            world, player, identity,
                            normalizedAction == "store" ? RenteTia.Garage.GarageAction.Store : RenteTia.Garage.GarageAction.Recall,
                            oneBasedSlot - 1, vehicleEntityId, capacity);
                }
                catch (Exception ex)
                {
                    // Service failures pass their own message through to the client, whereas
                    // failures later in the mapping get the generic message in the outer catch.
                    response.ResultCode = "operation_failed";
                    response.Error = ex.Message;
                    Log.Warning("[CylaLix] garage bridge: " + ex);
                    return response;
                }

                response.Message = snapshot.Message;
                ReadResult(response, snapshot);
                response.Current = Vehicle(snapshot.Current);
                // This expects snapshot.Slots to hold at least 12 entries. A shorter array throws
                // and ends in the outer catch. Empty slots map to null entries.
                response.Slots = Enumerable.Range(0, 12).Select(i => Vehicle(snapshot.Slots[i])).ToArray();
                // Nearby vehicles whose summary is null are left out rather than sent as null.
                response.Nearby = snapshot.Nearby.Select(Vehicle).Where(v => v != null).Cast<GarageVehicleSummary>().ToArray();
                // The capacity is clamped into 1–12: 0 becomes 1 and 20 becomes 12.
                response.AllowedSlots = Math.Max(1, Math.Min(12, capacity));
                response.TotalSlots = 12;
                // Ok depends only on the service's result code, so a snapshot that came back with
                // any other code is reported as not OK.
                response.Ok = IsSuccessfulResult(response.ResultCode);
            }
            catch (Exception ex)
            {
                response.ResultCode = "operation_failed";
                response.Error = "Vehicle Vault could not complete that request safely.";
                Log.Warning("[CylaLix] garage bridge: " + ex);
            }
            return response;
        }

        static void ReadResult(GarageSnapshotResponse response, RenteTia.Garage.GarageSnapshot snapshot)
        {
            response.ResultCode = snapshot.ResultCode;
            response.ResultSlot = snapshot.ResultSlot;
            response.ResultCapacity = snapshot.ResultCapacity;
            response.ResultCargoStacks = snapshot.ResultCargoStacks;
            response.ResultMaxCargoStacks = snapshot.ResultMaxCargoStacks;
            response.ResultVehicleName = snapshot.ResultVehicleName;
            response.ResultSwapped = snapshot.ResultSwapped;
        }
        static bool IsSuccessfulResult(string code)
        {
            string normalized = (code ?? "").Trim().ToLowerInvariant();
            // The comparison trims and lower-cases the code, so differences in case or whitespace
            // still count as success.
            return normalized == "snapshot_ready" || normalized == "offline_snapshot_ready" || normalized == "stored" || normalized == "recalled" || normalized == "recalled_swapped";
        }

        static GarageVehicleSummary Vehicle(RenteTia.Garage.VehicleSummary value)
        {
            // A null summary maps to null, which lets Run drop it from Nearby or leave a slot
            // empty.
            if (value == null) return null;
            return new GarageVehicleSummary {
                Present=value.Present,Name=value.Name,Icon=value.Icon,ItemName=value.ItemName,
                DurabilityPercent=value.DurabilityPercent,Fuel=value.Fuel,ModCount=value.ModCount,
                CargoSlots=value.CargoSlots,CargoStacks=value.CargoStacks,CargoItems=value.CargoItems,
                EntityId=value.EntityId,Distance=value.Distance,Contents=Cargo(value.Contents)};
        }
        static GarageCargoItem[] Cargo(RenteTia.Garage.CargoItemSummary[] values)
        {
            // A null cargo array becomes an empty array, and null items inside it are skipped.
            return values == null ? Array.Empty<GarageCargoItem>() : values.Where(v => v != null).Select(value => new GarageCargoItem{
                Slot=value.Slot,ItemName=value.ItemName,Name=value.Name,Count=value.Count,Quality=value.Quality,
                DurabilityPercent=value.DurabilityPercent,ModCount=value.ModCount}).ToArray();
        }
    }
}
