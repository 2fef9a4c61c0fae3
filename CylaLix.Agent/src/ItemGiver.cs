/*
 * Delivers a quantity of one item to an online player by spawning item pickup entities at the
 * player's position and sending the client a collect package for each one. GiveDetailed does the
 * work and returns an ItemDeliveryResult. The Give overloads unpack that result into out values
 * and a bool that is true only for Accepted. The item comes from a stack blob rebuilt by
 * ItemValueBlob when the blob names the same item; otherwise it is built from the item name with
 * an optional quality tier and magnitude. The quantity is split into stacks no larger than the
 * item's stack size.
 */
using System;

namespace CylaLix.Agent
{
    /// <summary>
    /// Immutable outcome of one delivery. AcceptedQuantity and EmittedStacks count the stacks
    /// confirmed before any failure, and UncertainQuantity is the size of the single stack whose
    /// delivery is unknown.
    /// </summary>
    public readonly struct ItemDeliveryResult
    {
        public ItemDeliveryOutcome Outcome { get; }
        public bool Boosted { get; }
        public int AcceptedQuantity { get; }
        public int EmittedStacks { get; }
        public int MaxStackSize { get; }
        public int UncertainQuantity { get; }
        public string Error { get; }

        public ItemDeliveryResult(ItemDeliveryOutcome outcome, bool boosted, int acceptedQuantity,
                                  int emittedStacks, int maxStackSize,
                                  int uncertainQuantity, string error)
        {
            Outcome = outcome;
            Boosted = boosted;
            AcceptedQuantity = acceptedQuantity;
            EmittedStacks = emittedStacks;
            MaxStackSize = maxStackSize;
            UncertainQuantity = uncertainQuantity;
            Error = error;
        }
    }

    /// <summary>
    /// Delivers items to an online player as native world item pickups. Structured quality and magnitude are
    /// applied only when the target item actually supports them.
    /// </summary>
    public static class ItemGiver
    {
        public static bool Give(ClientInfo client, string itemName, int quantity,
                                int? quality, int? magnitude, out string error)
        {
            bool boosted;
            return Give(client, itemName, quantity, quality, magnitude, out boosted, out error);
        }

        public static bool Give(ClientInfo client, string itemName, int quantity,
                                int? quality, int? magnitude, out bool boosted, out string error)
        {
            return Give(client, itemName, quantity, quality, magnitude, null, out boosted, out error);
        }

        /// <summary>
        /// Exact give: when <paramref name="stackBlob"/> rebuilds to the named item, that item state is
        /// applied as-is so the stack keeps its exact state. Otherwise the structured quality/magnitude
        /// path is used.
        /// </summary>
        public static bool Give(ClientInfo client, string itemName, int quantity,
                                int? quality, int? magnitude, string stackBlob,
                                out bool boosted, out string error, bool requireExact = false)
        {
            int accepted, emitted, maximum;
            return Give(client, itemName, quantity, quality, magnitude, stackBlob,
                        out boosted, out accepted, out emitted, out maximum, out error, requireExact);
        }

        /// <summary>Compatibility wrapper. Prefer <see cref="GiveDetailed"/> for accounting decisions.</summary>
        public static bool Give(ClientInfo client, string itemName, int quantity,
                                int? quality, int? magnitude, string stackBlob,
                                out bool boosted, out int acceptedQuantity,
                                out int emittedStacks, out int maxStackSize,
                                out string error, bool requireExact = false)
        {
            var outcome = GiveDetailed(client, itemName, quantity, quality, magnitude,
                                       stackBlob, requireExact);
            boosted = outcome.Boosted;
            acceptedQuantity = outcome.AcceptedQuantity;
            emittedStacks = outcome.EmittedStacks;
            maxStackSize = outcome.MaxStackSize;
            error = outcome.Error;
            // Rejected, Failed and Uncertain all map to false; callers that need to tell them
            // apart use GiveDetailed.
            return outcome.Outcome == ItemDeliveryOutcome.Accepted;
        }

        // Spawn/collect exceptions preserve any earlier confirmed stacks; uncertainty is reported
        // separately for fail-closed accounting.
        public static ItemDeliveryResult GiveDetailed(
            ClientInfo client, string itemName, int quantity,
            int? quality, int? magnitude, string stackBlob = null,
            bool requireExact = false)
        {
            // The local result function reads these variables, so each return reports whatever has
            // been accumulated at that point.
            string error = null;
            bool boosted = false;
            int acceptedQuantity = 0;
            int emittedStacks = 0;
            // Starts at 1, so early rejections report a stack size of 1.
            int maxStackSize = 1;
            if (client == null) { error = "player not online"; return result(ItemDeliveryOutcome.Rejected, 0); }
            if (!client.loginDone) { error = "player is not authenticated"; return result(ItemDeliveryOutcome.Rejected, 0); }
            if (string.IsNullOrEmpty(itemName)) { error = "no item specified"; return result(ItemDeliveryOutcome.Rejected, 0); }
            if (quantity <= 0) { error = "quantity must be greater than zero"; return result(ItemDeliveryOutcome.Rejected, 0); }

            // Prefer the exact-state blob; fall back to the item name plus structured quality
            // when the blob can't rebuild to the named item.
            var rebuiltItem = ItemValueBlob.Rebuild(stackBlob);
            // The blob is used only if the rebuilt item's class name equals itemName exactly
            // (ordinal comparison), so a blob for another item is never delivered under this name.
            bool blobOk = false;
            if (!V3Compat.IsEmptyItem(rebuiltItem))
            {
                try { blobOk = string.Equals(rebuiltItem.ItemClass?.GetItemName(), itemName, StringComparison.Ordinal); }
                catch { blobOk = false; }
            }
            if (requireExact)
            {
                // requireExact also demands that capturing the rebuilt item again reproduces the
                // same blob string. Any mismatch rejects the request instead of falling back to
                // the name path.
                if (rebuiltItem == null || !blobOk || !string.Equals(stackBlob,
                        ItemValueBlob.CaptureExact(rebuiltItem), StringComparison.Ordinal))
                {
                    error = "exact item state could not be verified";
                    return result(ItemDeliveryOutcome.Rejected, 0);
                }
            }
            ItemValue template;
            if (rebuiltItem != null && blobOk)
            {
                template = rebuiltItem;
                // A template built from a blob always counts as boosted.
                boosted = true; // the blob carries the source's real advantages — never present it as a plain item
            }
            else
            {
                try { template = ItemClass.GetItem(itemName, true); }
                catch (Exception ex) { error = "unknown item: " + ex.Message; return result(ItemDeliveryOutcome.Rejected, 0); }
                if (V3Compat.IsEmptyItem(template))
                {
                    error = "unknown item class: " + itemName;
                    return result(ItemDeliveryOutcome.Rejected, 0);
                }

                // Quality is applied only for tiers 1 to 6 and only when the item supports
                // quality, so a value such as 0 or 7 is ignored. The new ItemValue passes the tier
                // for both quality arguments.
                if (quality.HasValue && quality.Value >= 1 && quality.Value <= 6 && template.HasQuality)
                {
                    int tier = quality.Value;
                    template = new ItemValue(V3Compat.ItemType(template), tier, tier, false, null, 1f);
                }

                // boosted takes ApplyMagnitude's result; a magnitude of 0 or less leaves the
                // template unchanged.
                if (magnitude.HasValue && magnitude.Value > 0)
                    boosted = V3Compat.ApplyMagnitude(template, magnitude.Value);
            }

            var world = GameManager.Instance?.World;
            if (world == null) { error = "world not loaded"; return result(ItemDeliveryOutcome.Rejected, 0); }

            if (!world.Players.dict.TryGetValue(client.entityId, out EntityPlayer player) || player == null)
            { error = "player entity not loaded"; return result(ItemDeliveryOutcome.Rejected, 0); }

            // Each stack holds at most Stacknumber items, with a minimum of 1; if the class or
            // value is missing, each stack holds a single item.
            try { maxStackSize = Math.Max(1, template.ItemClass?.Stacknumber?.Value ?? 1); }
            catch { maxStackSize = 1; }

            // For example, quantity 250 with a stack size of 100 spawns stacks of 100, 100 and 50,
            // giving EmittedStacks 3.
            int remaining = quantity;
            while (remaining > 0)
            {
                int count = Math.Min(maxStackSize, remaining);
                // Each stack gets a new id from the shared entity counter, appears at the player's
                // position, and is tied to the player through belongsPlayerId with lifetime 60.
                var creationData = new EntityCreationData
                {
                    entityClass = EntityClass.FromString("item"),
                    id = EntityFactory.nextEntityID++,
                    itemStack = new ItemStack(template, count),
                    pos = player.position,
                    rot = new UnityEngine.Vector3(20f, 0f, 20f),
                    lifetime = 60f,
                    belongsPlayerId = client.entityId
                };

                // The two flags record how far the attempt got, which lets the catch tell whether
                // the client may have received this stack.
                Entity entity = null;
                bool entitySpawned = false;
                bool pickupSent = false;
                try
                {
                    entity = EntityFactory.CreateEntity(creationData);
                    if (entity == null)
                        throw new InvalidOperationException("entity factory returned null");
                    entitySpawned = true;
                    world.SpawnEntityInWorld(entity);

                    var pickup = NetPackageManager
                        .GetPackage<NetPackageEntityCollect>()
                        .Setup(entity.entityId, client.entityId);
                    // Set before sending, so an exception thrown by SendPackage itself still
                    // counts as possibly delivered.
                    pickupSent = true;
                    client.SendPackage(pickup);
                }
                catch (Exception ex)
                {
                    // On failure the entity is removed. If that removal throws after the entity
                    // was created, the stack may remain in the world and the result counts as
                    // uncertain.
                    bool entityRemovalFailed = false;
                    if (entity != null)
                    {
                        try
                        {
                            world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Unloaded);
                        }
                        catch (Exception cleanup)
                        {
                            entityRemovalFailed = entitySpawned;
                            Log.Warning("[CylaLix] item delivery cleanup failed for entity "
                                + entity.entityId + ": " + cleanup);
                        }
                    }
                    // Uncertain reports this stack's count as UncertainQuantity, while Failed
                    // reports 0; earlier stacks stay in AcceptedQuantity either way. Failing on
                    // the third stack of 100 gives AcceptedQuantity 200 and, if uncertain,
                    // UncertainQuantity 100.
                    bool uncertain = pickupSent || entityRemovalFailed;
                    error = uncertain
                        ? "native delivery is uncertain after " + acceptedQuantity + "/" + quantity
                            + " accepted: " + ex.Message
                        : acceptedQuantity > 0
                            ? "delivery stopped after " + acceptedQuantity + "/" + quantity + ": " + ex.Message
                            : "failed to prepare item entity: " + ex.Message;
                    return result(uncertain ? ItemDeliveryOutcome.Uncertain : ItemDeliveryOutcome.Failed,
                                  uncertain ? count : 0);
                }

                // Collect/cleanup errors must never spawn a second redundant copy.
                acceptedQuantity += count;
                emittedStacks++;
                remaining -= count;
                // The entity is removed after its collect package was sent, and a failed removal
                // is tried once more; neither outcome changes the counts already recorded.
                try { world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Unloaded); }
                catch
                {
                    try { world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Unloaded); }
                    catch (Exception cleanup)
                    {
                        // The native collect package has already been sent; a remove failure is ordinary
                        // residual entity cleanup, never an excuse to spawn an additional stack.
                        Log.Warning("[CylaLix] Accepted item pickup entity " + entity.entityId
                            + " could not be cleaned up: " + cleanup);
                    }
                }
            }
            // Reached only after every unit of the quantity has gone out in a sent stack.
            return result(ItemDeliveryOutcome.Accepted);

            ItemDeliveryResult result(ItemDeliveryOutcome outcome, int uncertainQuantity = 0)
                => new ItemDeliveryResult(outcome, boosted, acceptedQuantity, emittedStacks,
                                          maxStackSize, uncertainQuantity, error);
        }
    }
}
