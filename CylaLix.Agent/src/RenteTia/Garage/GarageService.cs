/*
 * Keeps per-owner vehicle vaults in memory and in garage.json, and moves vehicles between the
 * world and those vaults. Initialize loads the shared State, and every entry point takes the Sync
 * lock, so reading a vault, changing it, saving and changing the world run as one step.
 * ExecuteAdvanced resolves the owner's vault, or a fresh unsaved one, and hands it to Store or
 * Recall; these report outcomes through a GarageResult. ExecuteAdvanced then builds a snapshot of
 * the saved slots and of the vehicles nearby. Store and Recall write the changed record with Save
 * before removing or spawning entities, and undo the in-memory change if the write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CylaLix.Agent;
using Newtonsoft.Json;
using UnityEngine;

namespace RenteTia.Garage
{
    /// <summary>
    /// Vehicle Vault: a player stores an owned vehicle standing next to them, with its cargo, into
    /// one of twelve slots and recalls it later beside them. How many slots a player may use comes
    /// from the donor tier (the capacity the caller passes). Vaults and the policy are kept in
    /// garage.json in the agent's data folder, written before the world changes.
    /// </summary>
    internal static class GarageService
    {
        /// <summary>
        /// Fixed slot count: vault arrays are resized to this on load, and capacities and policy
        /// slot values are clamped to it.
        /// </summary>
        internal const int TotalSlots = 12;
        /// <summary>A vehicle must stand within this many blocks of its owner to be stored.</summary>
        private const float NearbyRange = 12f;
        /// <summary>
        /// Guards _state and _path; each entry point holds it for its whole body.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Resolved in Initialize, or lazily by Save and ResetPlayerData if Initialize has not run.
        /// </summary>
        private static string _path;
        private static State _state = new State();

        /// <summary>
        /// Root object written to garage.json: the policy plus vaults keyed by the owner's
        /// CombinedString, as produced by Key.
        /// </summary>
        private sealed class State
        {
            [JsonProperty("policy")] public PolicyRecord Policy = new PolicyRecord();
            [JsonProperty("vaults")] public Dictionary<string, VaultRecord> Vaults = new Dictionary<string, VaultRecord>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Only AllowCargo and MaxCargoStacks are read by this class; the slot counts are only
        /// stored and reported through Policy(), since capacity is passed in by the caller.
        /// </summary>
        private sealed class PolicyRecord
        {
            [JsonProperty("allowCargo")] public bool AllowCargo = true;
            [JsonProperty("maxCargoStacks")] public int MaxCargoStacks = 100;
            [JsonProperty("baseSlots")] public int BaseSlots = 1;
            [JsonProperty("tier1Slots")] public int Tier1Slots = 3;
            [JsonProperty("tier2Slots")] public int Tier2Slots = 6;
            [JsonProperty("tier3Slots")] public int Tier3Slots = 9;
            [JsonProperty("tier4Slots")] public int Tier4Slots = 12;
        }

        private sealed class VaultRecord
        {
            [JsonProperty("readableId")] public string ReadableId = "";
            /// <summary>
            /// A null element marks an empty slot.
            /// </summary>
            [JsonProperty("slots")] public SlotRecord[] Slots = new SlotRecord[TotalSlots];
        }

        private sealed class SlotRecord
        {
            [JsonProperty("entityClass")] public string EntityClassName = "";
            [JsonProperty("name")] public string Name = "";
            [JsonProperty("durabilityPercent")] public int DurabilityPercent = 100;
            [JsonProperty("storedUtc")] public string StoredUtc = "";
            [JsonProperty("transactionId")] public string TransactionId = "";
            /// <summary>
            /// Size of the vehicle's storage when captured; RestoreCargo uses it to size the
            /// recalled vehicle's bag.
            /// </summary>
            [JsonProperty("cargoSlots")] public int CargoSlots;
            [JsonProperty("cargo")] public List<CargoRecord> Cargo = new List<CargoRecord>();
        }

        private sealed class CargoRecord
        {
            /// <summary>
            /// Index into the vehicle's storage array, so cargo returns to the same positions, gaps
            /// included.
            /// </summary>
            [JsonProperty("slot")] public int Slot;
            [JsonProperty("item")] public string ItemName = "";
            [JsonProperty("count")] public int Count;
            [JsonProperty("quality")] public int Quality;
        }

        internal static void Initialize()
        {
            lock (Sync)
            {
                _path = CylaLixPaths.DataFile(AgentMod.ResolveModFolder(), "garage.json");
                _state = new State();
                if (File.Exists(_path))
                {
                    // A file holding only null deserializes to null and also falls back to an
                    // empty State.
                    try { _state = JsonConvert.DeserializeObject<State>(File.ReadAllText(_path)) ?? new State(); }
                    catch (Exception ex) { Log.Warning("[CylaLix] Vehicle Vault store unreadable; starting empty: " + ex.Message); _state = new State(); }
                }
                // Vaults whose slot array is missing or of another length are resized to twelve,
                // keeping the first twelve entries, so indexing slots 0 to 11 later stays in
                // range.
                foreach (var vault in _state.Vaults.Values)
                    if (vault.Slots == null || vault.Slots.Length != TotalSlots) vault.Slots = Resize(vault.Slots);
                Log.Out("[CylaLix] Vehicle Vault ready: " + _state.Vaults.Count + " owner(s)");
            }
        }

        internal static GaragePolicySnapshot UpdatePolicy(bool allowCargo, int maxCargoStacks, int baseSlots, int tier1Slots, int tier2Slots, int tier3Slots, int tier4Slots)
        {
            lock (Sync)
            {
                // Values are clamped before saving: maxCargoStacks 5000 becomes 1000 and -3
                // becomes 0; a tier slot count of 0 becomes 1, and 20 becomes 12.
                var policy = new PolicyRecord
                {
                    AllowCargo = allowCargo,
                    MaxCargoStacks = Math.Max(0, Math.Min(1000, maxCargoStacks)),
                    BaseSlots = Clamp(baseSlots), Tier1Slots = Clamp(tier1Slots), Tier2Slots = Clamp(tier2Slots),
                    Tier3Slots = Clamp(tier3Slots), Tier4Slots = Clamp(tier4Slots)
                };
                var previous = _state.Policy;
                _state.Policy = policy;
                // If the write fails, the previous policy is put back and the exception
                // propagates, so memory matches the file.
                try { Save(); } catch { _state.Policy = previous; throw; }
                var snapshot = Policy();
                snapshot.Message = "Vehicle Vault policy updated.";
                return snapshot;
            }
        }

        internal static GaragePolicySnapshot GetPolicy()
        {
            lock (Sync) return Policy();
        }

        /// <summary>The stored slots of an owner who is not in the world; no live vehicles are read.</summary>
        internal static GarageSnapshot BuildStoredSnapshot(string ownerId, string message)
        {
            lock (Sync)
            {
                var snapshot = new GarageSnapshot { Message = message ?? "", ResultCode = "offline_snapshot_ready" };
                // Find accepts either the combined key or a readable id; an unknown owner yields a
                // snapshot with every slot null.
                var vault = Find(ownerId);
                FillSlots(snapshot, vault);
                return snapshot;
            }
        }

        internal static GarageSnapshot BuildSnapshot(World world, EntityPlayer player, PlatformUserIdentifierAbs owner, string message)
        {
            lock (Sync)
            {
                var snapshot = new GarageSnapshot { Message = message ?? "" };
                FillSlots(snapshot, Find(Key(owner)));
                FillNearby(snapshot, world, player, owner);
                return snapshot;
            }
        }

        /// <summary>
        /// slot0 is the zero-based slot (-1 on store picks the first free slot the capacity
        /// allows). Store takes the given owned vehicle, or the nearest one. Recall places the
        /// slot's vehicle beside the player; when vehicleEntityId names an owned vehicle nearby,
        /// that vehicle goes into the slot in its place (a swap).
        /// </summary>
        internal static GarageSnapshot ExecuteAdvanced(World world, EntityPlayer player, PlatformUserIdentifierAbs owner, GarageAction action, int slot0, int vehicleEntityId, int capacity)
        {
            if (world == null || player == null || owner == null) throw new InvalidOperationException("The player is not ready.");
            lock (Sync)
            {
                // The caller's capacity is clamped to 1 to 12, so a capacity of 0 still allows
                // slot 1 and 15 allows twelve.
                int allowed = Math.Max(1, Math.Min(TotalSlots, capacity));
                // Slot is reported one-based; for -1 it starts at 0, and Store overwrites it with
                // the slot it picks.
                var result = new GarageResult { Slot = slot0 + 1, Capacity = allowed, MaxCargoStacks = _state.Policy.MaxCargoStacks };
                string key = Key(owner);
                _state.Vaults.TryGetValue(key, out VaultRecord vault);
                // A new vault enters _state only inside Store or Recall, right before Save, so an
                // action refused earlier adds no empty vault.
                if (vault == null) vault = new VaultRecord { ReadableId = owner.ReadablePlatformUserIdentifier ?? "" };
                if (action == GarageAction.Store) Store(world, player, owner, key, vault, slot0, vehicleEntityId, allowed, result);
                else Recall(world, player, owner, key, vault, slot0, vehicleEntityId, allowed, result);

                var snapshot = new GarageSnapshot { Message = result.Message };
                // Reads back through Find rather than the local vault, so a new vault that was
                // never added shows as empty.
                FillSlots(snapshot, Find(key));
                FillNearby(snapshot, world, player, owner);
                snapshot.ResultCode = result.Code; snapshot.ResultSlot = result.Slot; snapshot.ResultCapacity = result.Capacity;
                snapshot.ResultCargoStacks = result.CargoStacks; snapshot.ResultMaxCargoStacks = result.MaxCargoStacks;
                snapshot.ResultVehicleName = result.VehicleName; snapshot.ResultSwapped = result.Swapped;
                return snapshot;
            }
        }

        /// <summary>Season reset: the store file is archived, then every vault is emptied; the policy stays.</summary>
        internal static void ResetPlayerData(string operationId, Action<string> archiveFile)
        {
            lock (Sync)
            {
                if (_path == null) _path = CylaLixPaths.DataFile(AgentMod.ResolveModFolder(), "garage.json");
                // The archive callback runs before the vaults are cleared, so it sees the file
                // with the old contents.
                archiveFile?.Invoke(_path);
                var previous = _state.Vaults;
                _state.Vaults = new Dictionary<string, VaultRecord>(StringComparer.Ordinal);
                // On a failed write the old vaults are restored in memory and the exception
                // propagates.
                try { Save(); } catch { _state.Vaults = previous; throw; }
                Log.Out("[CylaLix] Vehicle Vault cleared for reset " + operationId);
            }
        }

        private static void Store(World world, EntityPlayer player, PlatformUserIdentifierAbs owner, string key, VaultRecord vault, int slot0, int vehicleEntityId, int allowed, GarageResult result)
        {
            int slot = slot0;
            if (slot < 0)
            {
                // Scans only slots below the allowed count for the first null; with allowed 3 and
                // slots 0 and 1 filled this gives 2, and with none free it gives -1.
                slot = Enumerable.Range(0, allowed).FirstOrDefault(i => vault.Slots[i] == null, -1);
                if (slot < 0) { Fail(result, "vault_full", "Every Vehicle Vault slot you can use is full."); return; }
            }
            result.Slot = slot + 1;
            // An explicit slot above the capacity is refused here, which also keeps indexes of 12
            // or more from reaching the array.
            if (slot >= allowed) { Fail(result, "slot_locked", "Slot " + (slot + 1) + " needs a higher supporter tier (you can use " + allowed + ")."); return; }
            if (vault.Slots[slot] != null) { Fail(result, "slot_occupied", "Slot " + (slot + 1) + " already holds a vehicle."); return; }
            var vehicle = PickVehicle(world, player, owner, vehicleEntityId, out string refusal, out string code);
            if (vehicle == null) { Fail(result, code, refusal); return; }
            // Capture writes its own failure code into result when the cargo policy refuses, hence
            // the bare return.
            var record = Capture(vehicle, result);
            if (record == null) return;
            vault.Slots[slot] = record;
            _state.Vaults[key] = vault;
            // The vault is written before the vehicle leaves the world, so a failed write keeps
            // the vehicle where it is.
            try { Save(); }
            catch { vault.Slots[slot] = null; throw; }
            // The vehicle leaves the world only after its record is on disk.
            world.RemoveEntity(vehicle.entityId, EnumRemoveEntityReason.Despawned);
            result.Code = "stored"; result.VehicleName = record.Name;
            result.Message = record.Name + " stored in Vehicle Vault slot " + (slot + 1) + ".";
        }

        private static void Recall(World world, EntityPlayer player, PlatformUserIdentifierAbs owner, string key, VaultRecord vault, int slot0, int vehicleEntityId, int allowed, GarageResult result)
        {
            // Recall has no automatic slot choice, so -1 and anything past twelve are refused.
            if (slot0 < 0 || slot0 >= TotalSlots) { Fail(result, "invalid_slot", "Choose a Vehicle Vault slot."); return; }
            if (slot0 >= allowed) { Fail(result, "slot_locked", "Slot " + (slot0 + 1) + " needs a higher supporter tier (you can use " + allowed + ")."); return; }
            var stored = vault.Slots[slot0];
            if (stored == null) { Fail(result, "slot_empty", "Slot " + (slot0 + 1) + " is empty."); return; }
            EntityVehicle swapOut = null;
            SlotRecord swapRecord = null;
            // A named swap vehicle is checked and captured first, so ownership and cargo refusals
            // happen before anything changes.
            if (vehicleEntityId > 0)
            {
                swapOut = PickVehicle(world, player, owner, vehicleEntityId, out string refusal, out string code);
                if (swapOut == null) { Fail(result, code, refusal); return; }
                swapRecord = Capture(swapOut, result);
                if (swapRecord == null) return;
            }
            int classId = EntityClass.FromString(stored.EntityClassName);
            // A class id of 0 is treated as a class name the game no longer knows; the slot is
            // left untouched.
            if (classId == 0) { Fail(result, "unknown_vehicle", "The stored vehicle type " + stored.EntityClassName + " no longer exists."); return; }
            // The slot is updated on disk before the world changes.
            vault.Slots[slot0] = swapRecord;
            _state.Vaults[key] = vault;
            try { Save(); }
            catch { vault.Slots[slot0] = stored; throw; }
            // The swapped-in vehicle is removed only after the file holds its record.
            if (swapOut != null) world.RemoveEntity(swapOut.entityId, EnumRemoveEntityReason.Despawned);
            // The vehicle spawns 3 blocks along +x from the player and half a block up.
            Vector3 pos = player.position + new Vector3(3f, 0f, 0f);
            Entity entity = EntityFactory.CreateEntity(classId, new Vector3(pos.x, pos.y + 0.5f, pos.z));
            if (entity == null)
            {
                // The stored record is written back so the vault still holds the vehicle that
                // could not be created.
                vault.Slots[slot0] = stored;
                Save();
                Fail(result, "operation_failed", "The vehicle could not be placed.");
                return;
            }
            // Ownership is set before spawning; a failing SetOwner is ignored and the vehicle
            // still spawns.
            try { (entity as ILockable)?.SetOwner(owner); } catch { }
            world.SpawnEntityInWorld(entity);
            // Health is restored from the stored percentage: a max of 200 at 75 percent gives 150.
            if (entity is EntityAlive alive && alive.GetMaxHealth() > 0) alive.Health = (int)Math.Round(alive.GetMaxHealth() * stored.DurabilityPercent / 100.0);
            RestoreCargo(entity, stored);
            result.Swapped = swapOut != null;
            result.Code = result.Swapped ? "recalled_swapped" : "recalled";
            result.VehicleName = stored.Name;
            result.CargoStacks = stored.Cargo.Count;
            result.Message = stored.Name + " recalled from slot " + (slot0 + 1) + (result.Swapped ? "; " + swapRecord.Name + " took its place." : ".");
        }

        private static void Fail(GarageResult result, string code, string message)
        {
            result.Code = code; result.Message = message;
        }

        /// <summary>An owned vehicle near the player: the one named, or else the nearest.</summary>
        private static EntityVehicle PickVehicle(World world, EntityPlayer player, PlatformUserIdentifierAbs owner, int vehicleEntityId, out string refusal, out string code)
        {
            refusal = ""; code = "";
            if (vehicleEntityId > 0)
            {
                var named = world.GetEntity(vehicleEntityId) as EntityVehicle;
                // Distance is checked before ownership, so a far vehicle always reports
                // no_vehicle_nearby.
                if (named == null || Vector3.Distance(named.position, player.position) > NearbyRange)
                { code = "no_vehicle_nearby"; refusal = "That vehicle is not next to you."; return null; }
                if (!Owns(named, player, owner)) { code = "not_owner"; refusal = "You can only store your own vehicle."; return null; }
                return named;
            }
            // Nearby is sorted by distance, so the first owned match is the nearest owned vehicle.
            var nearest = Nearby(world, player).Where(v => Owns(v, player, owner)).FirstOrDefault();
            if (nearest == null)
            {
                // Vehicles nearby but none owned gives not_owner; no vehicles at all gives
                // no_vehicle_nearby.
                code = Nearby(world, player).Any() ? "not_owner" : "no_vehicle_nearby";
                refusal = code == "not_owner" ? "You can only store your own vehicle." : "Stand next to the vehicle you want to store.";
            }
            return nearest;
        }

        private static IEnumerable<EntityVehicle> Nearby(World world, EntityPlayer player)
        {
            // Each call rescans the whole entity list; ToList fixes the result so it is not
            // re-evaluated per use.
            return world.Entities.list.OfType<EntityVehicle>()
                .Where(v => v != null && Vector3.Distance(v.position, player.position) <= NearbyRange)
                .OrderBy(v => Vector3.Distance(v.position, player.position))
                .ToList();
        }

        private static bool Owns(EntityVehicle vehicle, EntityPlayer player, PlatformUserIdentifierAbs owner)
        {
            try
            {
                // A lock owner takes precedence and is compared with the platform id. Without one,
                // or if reading it throws, the vehicle's belongsPlayerId is compared with the
                // player's entity id.
                var lockOwner = (vehicle as ILockable)?.GetOwner();
                if (lockOwner != null) return lockOwner.Equals(owner);
            }
            catch { }
            return vehicle.belongsPlayerId == player.entityId;
        }

        /// <summary>Reads the vehicle and its cargo into a slot record, checking the cargo policy.</summary>
        private static SlotRecord Capture(EntityVehicle vehicle, GarageResult result)
        {
            var bag = V3Compat.EntityBag(vehicle);
            var stacks = bag == null ? Array.Empty<ItemStack>() : V3Compat.BagStacks(bag);
            var cargo = new List<CargoRecord>();
            // The loop keeps each stack's storage index, so empty positions between stacks are
            // preserved.
            for (int i = 0; i < stacks.Length; i++)
            {
                var stack = stacks[i];
                if (stack == null || stack.IsEmpty()) continue;
                var item = V3Compat.StackItem(stack);
                string name = item?.ItemClass?.GetItemName();
                // Stacks whose item has no name are left out, so they are neither stored nor
                // counted.
                if (string.IsNullOrEmpty(name)) continue;
                cargo.Add(new CargoRecord { Slot = i, ItemName = name, Count = V3Compat.StackCount(stack), Quality = V3Compat.ItemQuality(item) });
            }
            // CargoStacks is set even when the capture is refused, so the result can report the
            // stack count.
            result.CargoStacks = cargo.Count;
            if (cargo.Count > 0 && !_state.Policy.AllowCargo) { Fail(result, "cargo_not_allowed", "Empty the vehicle's storage first; cargo cannot be stored."); return null; }
            if (cargo.Count > _state.Policy.MaxCargoStacks) { Fail(result, "cargo_limit", "The vehicle carries " + cargo.Count + " stacks; at most " + _state.Policy.MaxCargoStacks + " can be stored."); return null; }
            return new SlotRecord
            {
                EntityClassName = vehicle.EntityClass?.entityClassName ?? "",
                Name = string.IsNullOrEmpty(vehicle.EntityName) ? vehicle.EntityClass?.entityClassName ?? "Vehicle" : vehicle.EntityName,
                DurabilityPercent = vehicle.GetMaxHealth() > 0 ? (int)Math.Round(100.0 * vehicle.Health / vehicle.GetMaxHealth()) : 100,
                StoredUtc = DateTime.UtcNow.ToString("o"),
                TransactionId = Guid.NewGuid().ToString("N"),
                CargoSlots = stacks.Length,
                Cargo = cargo
            };
        }

        private static void RestoreCargo(Entity entity, SlotRecord record)
        {
            if (record.Cargo.Count == 0) return;
            var bag = V3Compat.EntityBag(entity);
            if (bag == null) { Log.Warning("[CylaLix] Vehicle Vault: recalled vehicle has no storage; cargo kept in the log only."); return; }
            // Null entries become empty stacks so every index can be assigned below.
            var stacks = V3Compat.BagStacks(bag).Select(s => s ?? V3Compat.EmptyStack()).ToArray();
            // The bag is grown to the largest of its current size, the recorded size and the
            // highest stored slot plus one; a bag of 8 with a recorded size of 12 and a top slot
            // of 10 grows to 12.
            int size = Math.Max(stacks.Length, Math.Max(record.CargoSlots, record.Cargo.Max(c => c.Slot) + 1));
            if (stacks.Length < size) stacks = stacks.Concat(Enumerable.Range(0, size - stacks.Length).Select(_ => V3Compat.EmptyStack())).ToArray();
            foreach (var c in record.Cargo)
            {
                ItemValue value = ItemClass.GetItem(c.ItemName, false);
                // Cargo whose item name no longer resolves is logged and dropped; the rest is
                // still restored.
                if (value == null || V3Compat.IsEmptyItem(value)) { Log.Warning("[CylaLix] Vehicle Vault: unknown cargo item " + c.ItemName); continue; }
                // Quality 0 means none was recorded, so the item keeps its default quality.
                if (c.Quality > 0) V3Compat.SetItemQuality(value, (ushort)c.Quality);
                stacks[c.Slot] = new ItemStack(value, c.Count);
            }
            object kept = V3Compat.SetBagStacks(bag, stacks);
            // If setting the stacks produced a different bag object, it is attached to the entity
            // so the restored cargo is kept.
            if (kept is Bag newBag && !ReferenceEquals(newBag, bag)) V3Compat.SetEntityBag(entity, newBag);
        }

        private static void FillSlots(GarageSnapshot snapshot, VaultRecord vault)
        {
            // All twelve slots are written whatever the owner's capacity, so locked slots that
            // hold vehicles still show; a null vault gives twelve nulls.
            for (int i = 0; i < TotalSlots; i++)
            {
                var record = vault?.Slots[i];
                snapshot.Slots[i] = record == null ? null : Summary(record);
            }
        }

        private static void FillNearby(GarageSnapshot snapshot, World world, EntityPlayer player, PlatformUserIdentifierAbs owner)
        {
            if (world == null || player == null) return;
            foreach (var vehicle in Nearby(world, player))
            {
                var summary = Live(vehicle, player);
                snapshot.Nearby.Add(summary);
                // Nearby is sorted by distance, so Current is the nearest vehicle the player owns.
                if (snapshot.Current == null && Owns(vehicle, player, owner)) snapshot.Current = summary;
            }
        }

        private static VehicleSummary Summary(SlotRecord record)
        {
            return new VehicleSummary
            {
                Present = true, Name = record.Name, ItemName = record.EntityClassName, Icon = record.EntityClassName, DurabilityPercent = record.DurabilityPercent,
                CargoSlots = record.CargoSlots, CargoStacks = record.Cargo.Count, CargoItems = record.Cargo.Sum(c => (long)c.Count),
                Contents = record.Cargo.Select(c => new CargoItemSummary { Slot = c.Slot, ItemName = c.ItemName, Name = c.ItemName, Count = c.Count, Quality = c.Quality }).ToArray()
            };
        }

        private static VehicleSummary Live(EntityVehicle vehicle, EntityPlayer player)
        {
            var bag = V3Compat.EntityBag(vehicle);
            var stacks = bag == null ? Array.Empty<ItemStack>() : V3Compat.BagStacks(bag);
            var contents = new List<CargoItemSummary>();
            for (int i = 0; i < stacks.Length; i++)
            {
                var stack = stacks[i];
                if (stack == null || stack.IsEmpty()) continue;
                var item = V3Compat.StackItem(stack);
                string name = item?.ItemClass?.GetItemName() ?? "";
                contents.Add(new CargoItemSummary { Slot = i, ItemName = name, Name = name, Count = V3Compat.StackCount(stack), Quality = V3Compat.ItemQuality(item) });
            }
            int durability = 100;
            // If reading health fails, the vehicle is reported at 100 percent.
            try { var alive = vehicle as EntityAlive; if (alive != null && alive.GetMaxHealth() > 0) durability = (int)Math.Round(100.0 * alive.Health / alive.GetMaxHealth()); } catch { }
            return new VehicleSummary
            {
                Present = true, Name = vehicle.EntityName ?? "", ItemName = vehicle.EntityClass?.entityClassName ?? "",
                Icon = vehicle.EntityClass?.entityClassName ?? "", DurabilityPercent = durability,
                CargoSlots = stacks.Length, CargoStacks = contents.Count, CargoItems = contents.Sum(c => (long)c.Count),
                EntityId = vehicle.entityId, Distance = Vector3.Distance(vehicle.position, player.position), Contents = contents.ToArray()
            };
        }

        private static GaragePolicySnapshot Policy()
        {
            var p = _state.Policy;
            return new GaragePolicySnapshot
            {
                AllowCargo = p.AllowCargo, MaxCargoStacks = p.MaxCargoStacks, BaseSlots = p.BaseSlots,
                Tier1Slots = p.Tier1Slots, Tier2Slots = p.Tier2Slots, Tier3Slots = p.Tier3Slots, Tier4Slots = p.Tier4Slots
            };
        }

        private static VaultRecord Find(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return null;
            if (_state.Vaults.TryGetValue(ownerId, out VaultRecord vault)) return vault;
            // Falls back to the first vault whose readable id matches case-insensitively, so
            // offline lookups can use either form.
            return _state.Vaults.Values.FirstOrDefault(v => string.Equals(v.ReadableId, ownerId, StringComparison.OrdinalIgnoreCase));
        }

        private static string Key(PlatformUserIdentifierAbs owner)
        {
            // A null owner gives an empty key, which Find treats as having no vault.
            return owner?.CombinedString ?? "";
        }

        private static int Clamp(int slots) { return Math.Max(1, Math.Min(TotalSlots, slots)); }

        private static SlotRecord[] Resize(SlotRecord[] slots)
        {
            var resized = new SlotRecord[TotalSlots];
            if (slots != null) Array.Copy(slots, resized, Math.Min(slots.Length, TotalSlots));
            return resized;
        }

        /// <summary>Writes garage.json through a temporary file and a rename.</summary>
        private static void Save()
        {
            if (_path == null) _path = CylaLixPaths.DataFile(AgentMod.ResolveModFolder(), "garage.json");
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A unique temporary name per write keeps an earlier temp file from colliding with
            // this one.
            string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(_state, Formatting.Indented));
                // CreateNew fails if the temporary file already exists, so another writer's file
                // is not overwritten.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename replaces garage.json.
                    stream.Flush(true);
                }
                // The overwriting move replaces the old file in one step. If the move never
                // happens, the finally block deletes the temp file.
                File.Move(temp, _path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
