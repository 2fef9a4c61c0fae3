/*
 * Models a vehicle held in a garage slot, with its item, access list, lock state, serialized cargo
 * and cargo summary. PendingTransaction records a slot's vehicle before and after a change, plus a
 * world position and rotation. StoredVehicle.Clone gives a copy whose byte buffer, arrays and user
 * list are new objects, so later edits to the source's buffer or lists do not show through the
 * copy.
 */
using System;
using System.Collections.Generic;

namespace RenteTia.Garage
{
    internal sealed class StoredVehicle
    {
        internal ItemValue Item;
        internal readonly List<string> AllowedUsers = new List<string>();
        internal string ItemName = string.Empty;
        internal string EntityClassName = string.Empty;
        internal bool Locked;
        internal string PasswordHash = string.Empty;
        internal bool HeadlightOn;
        internal byte[] Cargo = Array.Empty<byte>();
        internal string CargoFingerprint = string.Empty;
        internal int CargoSlots;
        internal int CargoStacks;
        internal long CargoItems;
        internal string StoredUtc = string.Empty;
        internal string TransactionId = string.Empty;
        internal CargoItemSummary[] Contents = Array.Empty<CargoItemSummary>();

        internal StoredVehicle Clone()
        {
            // Null strings become empty. Cargo is copied into a new array, and Contents into a new
            // array that still shares its CargoItemSummary elements with the source, so changing
            // one of those elements shows in both.
            StoredVehicle copy = new StoredVehicle
            {
                Item = Item == null ? null : Item.Clone(),
                ItemName = ItemName ?? string.Empty,
                EntityClassName = EntityClassName ?? string.Empty,
                Locked = Locked,
                PasswordHash = PasswordHash ?? string.Empty,
                HeadlightOn = HeadlightOn,
                Cargo = Cargo == null ? Array.Empty<byte>() : (byte[])Cargo.Clone(),
                CargoFingerprint = CargoFingerprint ?? string.Empty,
                CargoSlots = CargoSlots,
                CargoStacks = CargoStacks,
                CargoItems = CargoItems,
                StoredUtc = StoredUtc ?? string.Empty,
                TransactionId = TransactionId ?? string.Empty,
                Contents = Contents == null ? Array.Empty<CargoItemSummary>() : (CargoItemSummary[])Contents.Clone()
            };
            // Copies the user strings into the copy's own readonly list, which can only be filled
            // after construction.
            copy.AllowedUsers.AddRange(AllowedUsers);
            return copy;
        }
    }

    internal sealed class PendingTransaction
    {
        internal string Action = string.Empty;
        internal int Slot;
        internal string OwnerId = string.Empty;
        internal StoredVehicle OriginalSlot;
        internal StoredVehicle ReplacementSlot;
        /// <summary>
        /// Both entity ids start at -1 rather than 0 until assigned.
        /// </summary>
        internal int ExistingEntityId = -1;
        internal float X;
        internal float Y;
        internal float Z;
        internal float RotX;
        internal float RotY;
        internal float RotZ;
        internal int SpawnedEntityId = -1;
    }
}
