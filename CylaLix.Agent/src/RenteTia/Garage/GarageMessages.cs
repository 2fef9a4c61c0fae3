/*
 * Plain data holders for the garage with no behaviour of their own. They cover a snapshot that
 * combines slot contents, nearby vehicles, the current vehicle and the outcome of an operation, as
 * well as a standalone operation result, vehicle and cargo item summaries, and a policy record of
 * cargo limits and slot counts. String and collection fields start as empty strings, empty arrays
 * or new lists, so readers need no null checks for them unless other code assigns null.
 */
using System;
using System.Collections.Generic;

namespace RenteTia.Garage
{
    internal sealed class GarageSnapshot
    {
        /// <summary>
        /// Fixed at 12 entries. The array reference is readonly, but its elements start null and
        /// are assigned one by one.
        /// </summary>
        internal readonly VehicleSummary[] Slots = new VehicleSummary[12];
        internal readonly List<VehicleSummary> Nearby = new List<VehicleSummary>();
        internal VehicleSummary Current;
        internal string Message = string.Empty;
        /// <summary>
        /// The Result fields match GarageResult's fields by name and type, but this code defaults
        /// to snapshot_ready rather than empty.
        /// </summary>
        internal string ResultCode = "snapshot_ready";
        internal string ResultVehicleName = string.Empty;
        internal int ResultSlot;
        internal int ResultCapacity;
        internal int ResultCargoStacks;
        internal int ResultMaxCargoStacks;
        internal bool ResultSwapped;
    }

    internal sealed class GarageResult
    {
        internal int Slot;
        internal int Capacity;
        internal int CargoStacks;
        internal int MaxCargoStacks;
        internal bool Swapped;
        internal string Code = string.Empty;
        internal string Message = string.Empty;
        internal string VehicleName = string.Empty;
    }

    internal sealed class VehicleSummary
    {
        internal bool Present;
        internal string Name = string.Empty;
        internal string Icon = string.Empty;
        internal string ItemName = string.Empty;
        internal int DurabilityPercent;
        internal float Fuel;
        internal int ModCount;
        internal int CargoSlots;
        internal int CargoStacks;
        internal long CargoItems;
        /// <summary>
        /// Starts at -1 rather than 0 until an entity is assigned.
        /// </summary>
        internal int EntityId = -1;
        internal float Distance;
        internal CargoItemSummary[] Contents = Array.Empty<CargoItemSummary>();
    }

    internal sealed class CargoItemSummary
    {
        internal int Slot;
        internal string ItemName = string.Empty;
        internal string Name = string.Empty;
        internal int Count;
        internal int Quality;
        internal int DurabilityPercent;
        internal int ModCount;
    }

    internal sealed class GaragePolicySnapshot
    {
        internal bool AllowCargo;
        internal int MaxCargoStacks;
        internal int BaseSlots;
        internal int Tier1Slots;
        internal int Tier2Slots;
        internal int Tier3Slots;
        internal int Tier4Slots;
        internal string Message = string.Empty;
    }
}
