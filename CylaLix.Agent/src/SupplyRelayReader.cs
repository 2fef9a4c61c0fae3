/*
 * Lists the item stacks held in player storage boxes inside the caller's own land claim near where
 * they stand, and moves chosen quantities from those boxes to the player. Scan is read-only: it
 * walks the cached chunks that overlap the claim and the range box, and filters tile entities down
 * to unlocked player-storage containers. TakeCore re-checks every selected slot against the live
 * container, then removes each quantity, writes the box and hands the items to native delivery,
 * rolling the box back when the write or the delivery fails. The static Busy set, guarded by Sync,
 * reserves container positions for the length of one take so that concurrent takes cannot use the
 * same box. Prepare stops after building a plan; TakePrepared rebuilds that plan, requires the
 * same fingerprint and only then moves items; Take does both steps in a single pass without the
 * admission check.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CylaLix.Agent
{
    public static class SupplyRelayReader
    {
        /// <summary>
        /// These defaults apply when the request gives a non-positive horizontal range. For
        /// vertical range, Scan falls back only on a negative value, while TakeCore falls back on
        /// any non-positive value.
        /// </summary>
        private const int DefaultHorizontalRange = 20;
        private const int DefaultVerticalRange = 20;
        /// <summary>
        /// Busy is read and changed only inside lock (Sync) in TakeCore, so the check-and-reserve
        /// step happens as one atomic step.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds the block positions of the containers that a running TakeCore call has reserved. A
        /// second take that names any of them is refused until the first call's finally block
        /// removes them. Scan neither reads nor writes this set.
        /// </summary>
        private static readonly HashSet<Vector3i> Busy = new HashSet<Vector3i>();
        /// <summary>
        /// Bound once when the type initializes. While it is null, ClaimBounds retries the lookup
        /// on each call and otherwise falls back to a square claim built from the land-claim size
        /// stat.
        /// </summary>
        private static TryGetBoundsDelegate SmartBounds = ResolveSmartBounds();

        /// <summary>
        /// Every failure is reported through Error with Ok false; thrown exceptions are caught and
        /// turned into the same kind of response.
        /// </summary>
        public static CylaLix.Protocol.SupplyRelayScanResponse Scan(
            CylaLix.Protocol.SupplyRelayScanRequest request)
        {
            // All three flags start false, so any early return or caught exception reports a
            // result that cannot be used.
            var response = new CylaLix.Protocol.SupplyRelayScanResponse
            {
                Ok = false,
                Available = false,
                Complete = false
            };
            try
            {
                var resolved = ResolvePlayer(request.PlatformId);
                ClientInfo info = resolved.Item1;
                EntityPlayer player = resolved.Item2;
                if (info == null || player == null)
                {
                    response.Error = "player must be online";
                    return response;
                }
                World world = GameManager.Instance?.World;
                if (world == null)
                {
                    response.Error = "world not loaded";
                    return response;
                }

                response.PlayerOnline = true;
                // The epoch is returned so that a later prepared take can be refused if the save
                // changed after this scan; TakeCore compares it against request.WorldEpoch.
                response.WorldEpoch = NativeWorldEpoch.Read(world);
                response.PlayerName = info.playerName ?? ((EntityAlive)player).EntityName ?? "";
                // Flooring the player's float position gives the block that contains it. This
                // station block is the centre for every range check.
                Vector3i station = ToBlock(((Entity)player).GetPosition());
                response.StationX = station.x;
                response.StationY = station.y;
                response.StationZ = station.z;

                if (!TryFindOwnedClaim(world, station, request.PlatformId, out Claim ownedClaim))
                {
                    response.Error = "stand inside your active land claim to use the Supply Relay";
                    return response;
                }

                response.ClaimOwner = ownedClaim.Owner;
                response.ClaimMinX = ownedClaim.Minimum.x;
                response.ClaimMaxX = ownedClaim.Maximum.x;
                response.ClaimMinZ = ownedClaim.Minimum.z;
                response.ClaimMaxZ = ownedClaim.Maximum.z;

                // A non-positive request means the default of 20, and the result is clamped into
                // 0..64. Example: a request of 100 gives 64 and a request of 0 gives 20.
                int horizontal = Math.Max(0, Math.Min(64,
                    request.HorizontalRange <= 0 ? DefaultHorizontalRange : request.HorizontalRange));
                // Only a negative value falls back to the default here, so a request of 0 scans
                // just the station's own layer. The result is clamped into 0..253, the same
                // ceiling used for maxY below.
                int vertical = Math.Max(0, Math.Min(253,
                    request.VerticalRange < 0 ? DefaultVerticalRange : request.VerticalRange));
                // The scan box is the claim's x/z rectangle intersected with a square of side
                // 2*horizontal+1 around the station. Example: station x=100, horizontal 20 and
                // claim x 80..115 give minX 80 and maxX 115. The y limits come only from the
                // vertical range.
                int minX = Math.Max(ownedClaim.Minimum.x, station.x - horizontal);
                int maxX = Math.Min(ownedClaim.Maximum.x, station.x + horizontal);
                int minZ = Math.Max(ownedClaim.Minimum.z, station.z - horizontal);
                int maxZ = Math.Min(ownedClaim.Maximum.z, station.z + horizontal);
                int minY = Math.Max(0, station.y - vertical);
                int maxY = Math.Min(253, station.y + vertical);
                // An arithmetic shift by 4 turns a block coordinate into its 16-block chunk index
                // and floors negative values. Example: x=-1 gives chunk -1, x=15 gives chunk 0 and
                // x=16 gives chunk 1.
                int minChunkX = minX >> 4;
                int maxChunkX = maxX >> 4;
                int minChunkZ = minZ >> 4;
                int maxChunkZ = maxZ >> 4;

                var stacks = new List<CylaLix.Protocol.SupplyRelayStack>();
                // missing counts chunks that are not in the cache. containers counts boxes that
                // passed every filter before their items were read. skipped counts in-box tile
                // entities that were rejected after the bounds check.
                int missing = 0;
                int containers = 0;
                int skipped = 0;
                for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
                {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                    {
                        // Only chunks that are already cached are read. A null result is counted
                        // as missing, which marks the scan incomplete instead of loading the
                        // chunk.
                        Chunk chunk = V3Compat.CachedChunk(world, chunkX, chunkZ);
                        if (chunk == null) { missing++; continue; }
                        IList<TileEntity> tileEntities = null;
                        // If fetching the tile-entity list throws, that chunk is passed over
                        // without being counted as missing.
                        try { tileEntities = chunk.GetTileEntities()?.list; } catch { }
                        if (tileEntities == null) continue;
                        for (int i = 0; i < tileEntities.Count; i++)
                        {
                            TileEntity entity = tileEntities[i];
                            if (entity == null) continue;
                            Vector3i position;
                            try { position = entity.ToWorldPos(); } catch { continue; }
                            // Chunks extend past the box edges, so each tile entity is filtered
                            // back to the exact box. Entities outside the box are not counted as
                            // skipped.
                            if (position.x < minX || position.x > maxX ||
                                position.z < minZ || position.z > maxZ ||
                                position.y < minY || position.y > maxY)
                                continue;
                            if (!ownedClaim.Contains(position)) { skipped++; continue; }
                            // Only containers flagged as player storage, and not as a backpack,
                            // are listed. A box that the lock checks report as locked or open is
                            // skipped as well, so no stacks are shown from a box another client is
                            // editing.
                            if (!TryGetContainer(entity, out object container) ||
                                !IsPlayerStorage(container))
                            {
                                skipped++; continue;
                            }
                            if (IsBusy(entity, container)) { skipped++; continue; }
                            containers++;
                            // containers was already incremented, so a box whose items cannot be
                            // read is counted both as scanned and as skipped.
                            ItemStack[] items = ReadItems(container, out bool exists);
                            if (!exists || items == null) { skipped++; continue; }
                            for (int slot = 0; slot < items.Length; slot++)
                            {
                                ItemStack stack = items[slot];
                                ItemValue value = V3Compat.StackItem(stack);
                                // Null, empty and zero-count slots and items without a resolvable
                                // name are left out. The slot index recorded is the position in
                                // the container's array, which TakeCore uses to address the slot.
                                if (stack == null || stack.IsEmpty() || value == null ||
                                    V3Compat.StackCount(stack) <= 0) continue;
                                string name = ItemName(value);
                                if (string.IsNullOrEmpty(name)) continue;
                                // Variant hashes the item's exact state, and Signature also folds
                                // in the count. TakeCore compares Signature to detect a slot that
                                // changed after this scan.
                                stacks.Add(new CylaLix.Protocol.SupplyRelayStack
                                {
                                    X = position.x,
                                    Y = position.y,
                                    Z = position.z,
                                    Slot = slot,
                                    ItemName = name,
                                    Count = V3Compat.StackCount(stack),
                                    Quality = Quality(value),
                                    DurabilityPercent = Durability(value),
                                    ModCount = ModCount(value),
                                    CosmeticModCount = CosmeticModCount(value),
                                    Variant = VariantSignature(value),
                                    Signature = Signature(stack)
                                });
                            }
                        }
                    }
                }

                response.Ok = true;
                response.Available = true;
                response.Complete = missing == 0;
                // This is the number of chunk indices in the rectangle minus the missing ones.
                // Example: chunk x 5..7 by chunk z 2..3 gives 3*2=6 chunks, or 5 if one of them
                // was missing.
                response.ChunksScanned = ((maxChunkX - minChunkX) + 1) * ((maxChunkZ - minChunkZ) + 1) - missing;
                response.ChunksMissing = missing;
                response.ContainersScanned = containers;
                response.ContainersSkipped = skipped;
                // The order is item name ignoring case, then quality, then x, z and slot.
                // Identical items from different boxes therefore end up next to each other.
                response.Stacks = stacks
                    .OrderBy(x => x.ItemName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Quality)
                    .ThenBy(x => x.X)
                    .ThenBy(x => x.Z)
                    .ThenBy(x => x.Slot)
                    .ToArray();
                // Complete is true only when no chunk was missing, and the message wording follows
                // that flag.
                response.Message = response.Complete
                    ? $"Supply Relay found {response.Stacks.Length} storage stack(s) in {containers} container(s)."
                    : $"Supply Relay found {response.Stacks.Length} stack(s); {missing} chunk(s) were not loaded yet.";
                return response;
            }
            catch (Exception ex)
            {
                response.Error = "supply relay scan: " + ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Runs validation and the moves in one call. Because both callbacks are null, the
        /// admission check on expiry and world epoch is not applied.
        /// </summary>
        public static CylaLix.Protocol.SupplyRelayTakeResponse Take(
            CylaLix.Protocol.SupplyRelayTakeRequest request)
        {
            return TakeCore(request, null, null);
        }

        /// <summary>
        /// The capture callback stores the plan on the result and makes TakeCore return before any
        /// container is changed. If validation fails, Plan stays null and Response carries the
        /// Error.
        /// </summary>
        internal static SupplyRelayPreparation Prepare(
            CylaLix.Protocol.SupplyRelayTakeRequest request)
        {
            var result = new SupplyRelayPreparation();
            result.Response = TakeCore(request, plan => { result.Plan = plan; }, null);
            return result;
        }

        /// <summary>
        /// The plan is rebuilt from live storage and must have the same fingerprint as the prepared
        /// plan before any item moves.
        /// </summary>
        internal static CylaLix.Protocol.SupplyRelayTakeResponse TakePrepared(
            CylaLix.Protocol.SupplyRelayTakeRequest request,
            SupplyRelayPlan plan)
        {
            return TakeCore(request, null, plan);
        }

        /// <summary>
        /// A non-null capture means stop after planning. A non-null expected means verify the
        /// rebuilt plan against it and then move items. When both are null, this is a plain take.
        /// Once positions are reserved in Busy, every exit path releases them.
        /// </summary>
        private static CylaLix.Protocol.SupplyRelayTakeResponse TakeCore(
            CylaLix.Protocol.SupplyRelayTakeRequest request,
            Action<SupplyRelayPlan> capture,
            SupplyRelayPlan expected)
        {
            // Nothing later in this method changes InventoryCapacity or DeliveryPath.
            var response = new CylaLix.Protocol.SupplyRelayTakeResponse
            {
                RequestId = request.RequestId ?? "",
                InventoryCapacity = -1,
                DeliveryPath = "inventory-or-ground"
            };
            // Null lines, non-positive quantities and blank item names are dropped, and only the
            // first 128 lines that remain are kept.
            CylaLix.Protocol.SupplyRelayTakeLine[] lines = (request.Lines ?? Array.Empty<CylaLix.Protocol.SupplyRelayTakeLine>())
                .Where(x => x != null && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.ItemName))
                .Take(128)
                .ToArray();
            // Requested is the sum of the kept quantities. A value of zero means no usable line
            // was selected.
            response.Requested = lines.Sum(x => Math.Max(0, x.Quantity));
            if (response.Requested <= 0)
            {
                response.Error = "select at least one item";
                return response;
            }

            // Each line's quantity is checked against the same planning snapshot of its slot. Two
            // lines naming one slot could therefore ask together for more than the slot holds, so
            // a repeated coordinate-and-slot key refuses the whole request.
            var selectedSlots = new HashSet<string>(StringComparer.Ordinal);
            foreach (CylaLix.Protocol.SupplyRelayTakeLine line in lines)
            {
                string key = line.X + ":" + line.Y + ":" + line.Z + ":" + line.Slot;
                if (!selectedSlots.Add(key))
                {
                    response.Error = "a storage slot was selected more than once; scan again";
                    return response;
                }
            }

            try
            {
                var resolved = ResolvePlayer(request.PlatformId);
                ClientInfo info = resolved.Item1;
                EntityPlayer player = resolved.Item2;
                World world = GameManager.Instance?.World;
                if (info == null || player == null || world == null)
                {
                    response.Error = "player must be online";
                    return response;
                }
                // These checks apply only to the prepare and prepared paths. The request must pass
                // protocol validation and still be before NotAfterUtc, and the world epoch must
                // equal the one taken when the request was made.
                if ((capture != null || expected != null) &&
                    (!CylaLix.Protocol.SupplyRelayOperation.Valid(request) ||
                    DateTime.UtcNow > request.NotAfterUtc ||
                    NativeWorldEpoch.Read(world) != request.WorldEpoch))
                {
                    response.Error = "relay admission expired or the game save changed";
                    return response;
                }
                // The station and the claim are resolved again from the player's current position.
                // A player who left the claim after the scan is refused.
                Vector3i station = ToBlock(((Entity)player).GetPosition());
                if (!TryFindOwnedClaim(world, station, request.PlatformId, out Claim ownedClaim))
                {
                    response.Error = "stand inside your active land claim to use the Supply Relay";
                    return response;
                }

                // Unlike Scan, both ranges fall back to 20 for any non-positive value and are
                // clamped into 1..64.
                int horizontal = Math.Max(1, Math.Min(64,
                    request.HorizontalRange <= 0 ? DefaultHorizontalRange : request.HorizontalRange));
                int vertical = Math.Max(1, Math.Min(64,
                    request.VerticalRange <= 0 ? DefaultVerticalRange : request.VerticalRange));
                // Several lines can share one box, so the positions are made distinct. These are
                // the keys reserved in Busy and later released.
                Vector3i[] targetPositions = lines
                    .Select(x => new Vector3i(x.X, x.Y, x.Z))
                    .Distinct()
                    .ToArray();
                // Checking and adding under one lock stops two concurrent takes from both
                // reserving an overlapping box. If any position is already held, nothing is added
                // and the caller is asked to rescan.
                lock (Sync)
                {
                    if (targetPositions.Any(Busy.Contains))
                    {
                        response.Error = "one of those containers is already being used; scan again";
                        return response;
                    }
                    foreach (Vector3i position in targetPositions) Busy.Add(position);
                }

                // Everything after the reservation sits inside this try, so every return,
                // including the error returns and the Prepare return, passes through the finally
                // that releases the positions.
                try
                {
                    var moves = new List<Move>();
                    // One Source is built per box the first time a line references it. Later lines
                    // for the same box reuse its snapshot and its working Items array, which the
                    // move loop updates slot by slot.
                    var sources = new Dictionary<Vector3i, Source>();
                    foreach (CylaLix.Protocol.SupplyRelayTakeLine line in lines)
                    {
                        var position = new Vector3i(line.X, line.Y, line.Z);
                        if (!ownedClaim.Contains(position))
                        {
                            response.Error = "a selected container is outside your claim";
                            return response;
                        }
                        // Range is checked per axis from the current station, not from the station
                        // at scan time. Example: with horizontal 20, a box 21 blocks east of the
                        // player is refused even if it lies inside the claim.
                        if (Math.Abs(position.x - station.x) > horizontal ||
                            Math.Abs(position.z - station.z) > horizontal ||
                            Math.Abs(position.y - station.y) > vertical)
                        {
                            response.Error = "a selected container is outside your current relay range";
                            return response;
                        }
                        if (!sources.TryGetValue(position, out Source source))
                        {
                            // The tile entity is looked up directly at the requested position; the
                            // chunk walk that Scan uses is not repeated here.
                            TileEntity entity = ResolveTileEntity(world, position);
                            if (!TryGetContainer(entity, out object container) ||
                                !IsPlayerStorage(container) ||
                                IsBusy(entity, container))
                            {
                                response.Error = "a selected container is unavailable or open";
                                return response;
                            }
                            ItemStack[] items = ReadItems(container, out bool exists);
                            if (!exists || items == null)
                            {
                                response.Error = "cannot read the selected container on this build";
                                return response;
                            }
                            // Two separate deep copies are kept. OriginalItems is the reference
                            // that the live container is compared against later, and Items is the
                            // working copy that gets written back.
                            source = new Source
                            {
                                Position = position,
                                Entity = entity,
                                Container = container,
                                OriginalItems = CloneSlots(items),
                                Items = CloneSlots(items)
                            };
                            sources[position] = source;
                        }
                        if (line.Slot < 0 || line.Slot >= source.Items.Length)
                        {
                            response.Error = "a selected storage slot is no longer available";
                            return response;
                        }
                        ItemStack stack = source.Items[line.Slot];
                        ItemValue value = V3Compat.StackItem(stack);
                        // The slot must still hold an item with the same name. When the line
                        // carries a signature, the hash of the slot's exact state and count must
                        // also match. A line without a signature is matched on name alone.
                        if (stack == null || stack.IsEmpty() || value == null ||
                            !string.Equals(ItemName(value), line.ItemName, StringComparison.OrdinalIgnoreCase) ||
                            (!string.IsNullOrEmpty(line.Signature) &&
                             !string.Equals(Signature(stack), line.Signature, StringComparison.Ordinal)))
                        {
                            response.Error = "storage changed; scan again before taking items";
                            return response;
                        }
                        // The quantity is capped at the slot's count. Example: a line asks for 50
                        // from a slot holding 30, so the move takes 30 and the 20 shortfall is
                        // handled by AllOrNothing or by the final Ok check.
                        int quantity = Math.Min(line.Quantity, V3Compat.StackCount(stack));
                        if (quantity <= 0)
                        {
                            response.Error = "a selected stack is empty";
                            return response;
                        }
                        moves.Add(new Move { Request = line, Source = source, Stack = stack, Quantity = quantity });
                    }

                    int availableTotal = moves.Sum(x => x.Quantity);
                    // With AllOrNothing, any capped line refuses the whole take before anything
                    // moves. Without it, the smaller total goes ahead and the final response
                    // reports Ok false.
                    if (availableTotal != response.Requested && request.AllOrNothing)
                    {
                        response.Error = "one or more selected quantities are no longer available; scan again";
                        return response;
                    }

                    // Each box is read again and compared with its snapshot. This catches edits
                    // that another client made while the lines were being validated.
                    foreach (Source source in sources.Values)
                    {
                        ItemStack[] current = ReadItems(source.Container, out bool exists);
                        if (!SlotsMatch(current, source.OriginalItems) || !exists)
                        {
                            response.Error = "storage changed while preparing retrieval; scan again";
                            return response;
                        }
                    }
                    // Each stack's exact state is serialized and must round-trip to the same
                    // value. At this point nothing has moved, so a failure leaves every item in
                    // storage.
                    foreach (Move move in moves)
                    {
                        ItemValue value = V3Compat.StackItem(move.Stack);
                        move.ExactBlob = ItemValueBlob.CaptureExact(value);
                        if (!ItemValueBlob.RoundTripsExactly(value, move.ExactBlob))
                        {
                            response.Error = "exact item state could not be verified; items remained in storage";
                            return response;
                        }
                    }
                    // Each plan line records the slot address, the original count, the quantity,
                    // the name and the exact-state blob. The fingerprint computed from these is
                    // what links Prepare to TakePrepared.
                    var plan = new SupplyRelayPlan
                    {
                        Lines = moves.Select(m => new SupplyRelayPlanLine
                        {
                            X = m.Request.X,
                            Y = m.Request.Y,
                            Z = m.Request.Z,
                            Slot = m.Request.Slot,
                            OriginalCount = V3Compat.StackCount(m.Stack),
                            Quantity = m.Quantity,
                            ItemName = m.Request.ItemName,
                            ExactBlob = m.ExactBlob
                        }).ToArray()
                    };
                    if (expected != null && plan.Fingerprint() != expected.Fingerprint())
                    {
                        response.Error = "storage changed while saving the transfer intent; items remained in storage";
                        return response;
                    }
                    // The Prepare path returns here with no Error and no container changed. The
                    // finally block still releases the reservation.
                    if (capture != null)
                    {
                        capture(plan);
                        return response;
                    }

                    // Moves run one at a time: remove from the box, write the box, then deliver. A
                    // failure stops the loop, and the response flags report which earlier moves
                    // already completed.
                    foreach (Move move in moves)
                    {
                        Source source = move.Source;
                        // This snapshot of the working slots taken before the move is what gets
                        // written back if the write or the delivery fails.
                        ItemStack[] beforeSource = CloneSlots(source.Items);
                        ItemStack selected = source.Items[move.Request.Slot];
                        ItemValue item = V3Compat.StackItem(selected);
                        string exactBlob = move.ExactBlob;
                        // The blob is checked against the slot's current item just before removal.
                        // If it no longer round-trips, this move stops before touching the box,
                        // and the earlier moves stay done.
                        if (!ItemValueBlob.RoundTripsExactly(item, exactBlob))
                        {
                            response.Partial = response.Moved > 0;
                            response.SourceCommitted = response.Moved > 0;
                            response.Error = "exact item state could not be verified; this item remained in its storage box";
                            return response;
                        }
                        int quality = Quality(item);
                        // The slot keeps a fresh stack holding the remainder, or becomes empty.
                        // Example: a slot of 30 with a move of 30 leaves 0, so EmptyStack is
                        // written; a move of 10 leaves a stack of 20.
                        int remainingInSlot = V3Compat.StackCount(selected) - move.Quantity;
                        source.Items[move.Request.Slot] = remainingInSlot > 0
                            ? new ItemStack(item.Clone(), remainingInSlot)
                            : EmptyStack();
                        // These flags are raised before the write, so an exception thrown from the
                        // write leaves the response marked as possibly having changed storage.
                        response.SourceCommitted = true;
                        response.SourceUncertain = true;
                        // When the write fails, the pre-move slots are written back.
                        // SourceUncertain stays true only if that restore also failed.
                        if (!WriteItems(source.Container, source.Items))
                        {
                            bool restored = WriteItems(source.Container, beforeSource);
                            source.Items = beforeSource;
                            if (restored)
                            {
                                MarkModified(source.Entity);
                                MarkModified(source.Container);
                            }
                            response.Partial = response.Moved > 0;
                            response.SourceCommitted = response.Moved > 0 || !restored;
                            response.SourceUncertain = !restored;
                            response.Error = restored
                                ? "could not update one selected storage box; remaining items were not touched"
                                : "a storage update failed and could not be verified; an administrator must review this request";
                            return response;
                        }
                        MarkModified(source.Entity);
                        MarkModified(source.Container);
                        response.SourceCommitted = true;
                        response.SourceUncertain = true;

                        // Delivery passes the exact blob so the item's state travels with it.
                        // Quality is passed only when it is positive; otherwise the argument is
                        // null.
                        ItemDeliveryResult delivery = ItemGiver.GiveDetailed(
                            info, move.Request.ItemName, move.Quantity, quality > 0 ? quality : (int?)null,
                            null, exactBlob, true);
                        // When delivery is not fully accepted, the accepted and uncertain
                        // quantities are treated as having left the box, and only the rest is put
                        // back. Example: a move of 10 with 4 accepted and 2 uncertain gives a
                        // lease of 6 and a return of 4.
                        if (delivery.Outcome != ItemDeliveryOutcome.Accepted)
                        {
                            response.Moved += delivery.AcceptedQuantity;
                            if (delivery.AcceptedQuantity > 0) response.DeliveredLines++;
                            int leaseQuantity = delivery.AcceptedQuantity + delivery.UncertainQuantity;
                            int returnQuantity = move.Quantity - leaseQuantity;
                            bool restored = true;
                            if (returnQuantity > 0)
                            {
                                ItemStack[] restore = CloneSlots(beforeSource);
                                // The slot is rewritten to its pre-move count minus the lease.
                                // Example: a pre-move count of 30 with a lease of 6 restores 24 to
                                // the slot.
                                int restoredInSlot = V3Compat.StackCount(beforeSource[move.Request.Slot]) -
                                                    leaseQuantity;
                                restore[move.Request.Slot] = restoredInSlot > 0
                                    ? new ItemStack(item.Clone(), restoredInSlot)
                                    : EmptyStack();
                                restored = WriteItems(source.Container, restore);
                                if (restored)
                                {
                                    source.Items = restore;
                                    MarkModified(source.Entity);
                                    MarkModified(source.Container);
                                }
                            }
                            response.Partial = response.Moved > 0;
                            // Storage counts as committed if anything was delivered, anything is
                            // uncertain, or the restore failed. It is uncertain only in the last
                            // two cases.
                            response.SourceCommitted = response.Moved > 0 ||
                                                       delivery.UncertainQuantity > 0 || !restored;
                            response.SourceUncertain = delivery.UncertainQuantity > 0 || !restored;
                            // The message depends on the case: an uncertain outcome, a partial
                            // acceptance with a restore, a rejection with a restore, or a failed
                            // restore.
                            response.Error = delivery.Outcome == ItemDeliveryOutcome.Uncertain
                                ? "native delivery is uncertain; the accepted or uncertain quantity remains removed from storage. An administrator must review this request before retrying"
                                : restored ? (delivery.AcceptedQuantity > 0
                                    ? $"native delivery stopped after {delivery.AcceptedQuantity} accepted; the remaining items were restored to their storage box"
                                    : "native delivery was rejected; this item was restored to its storage box")
                                    : "native delivery failed after the source changed; an administrator must review this request";
                            if (delivery.Outcome == ItemDeliveryOutcome.Uncertain && !restored)
                                response.Error += "; the known unaccepted remainder could not be restored";
                            if (!string.IsNullOrWhiteSpace(delivery.Error))
                                response.Error += " (" + delivery.Error + ")";
                            return response;
                        }
                        // After full acceptance, the whole quantity counts as moved and
                        // SourceUncertain is cleared because the removed items are accounted for.
                        response.Moved += move.Quantity;
                        response.SourceUncertain = false;
                        response.DeliveredLines++;
                        Log.Out("[CylaLix] supply_relay_take: request=" + response.RequestId +
                                " player=" + request.PlatformId + " item=" + move.Request.ItemName +
                                " qty=" + move.Quantity + " source=" + source.Position.x + "," +
                                source.Position.y + "," + source.Position.z + ":" + move.Request.Slot +
                                " delivery=native-queue");
                    }

                    // Ok requires every requested unit to have moved. A shortfall comes from
                    // capped lines when AllOrNothing is off. Example: 50 requested and 30 moved
                    // gives Ok false and Partial true.
                    response.Ok = response.Moved == response.Requested;
                    response.Partial = response.Moved > 0 && response.Moved < response.Requested;
                    if (!response.Ok)
                        response.Error = "the available quantity was smaller than requested; rescan the remaining sources";
                    response.Message = response.Ok
                        ? $"Submitted {response.Moved} item(s) for native pickup. Client collection chooses inventory placement or ground drops."
                        : $"Submitted {response.Moved} of {response.Requested} item(s) for native pickup; scan again before retrying.";
                    return response;
                }
                finally
                {
                    // The try begins only after the reservation succeeded, so this removes exactly
                    // the positions this call added and no other take's reservations.
                    lock (Sync)
                    {
                        foreach (Vector3i position in targetPositions) Busy.Remove(position);
                    }
                }
            }
            catch (Exception ex)
            {
                // Moved and the source flags keep the values they had when the exception was
                // thrown, so the caller can still see that items may already have left storage.
                response.Error = "supply relay take: " + ex.Message;
                response.Ok = false;
                response.Partial = response.Moved > 0;
                return response;
            }
        }

        /// <summary>
        /// Either element of the tuple may be null; callers treat a null in either as an offline
        /// player.
        /// </summary>
        private static (ClientInfo, EntityPlayer) ResolvePlayer(string token)
        {
            EntityPlayer player;
            return (PlayerResolve.Online(token, out player), player);
        }

        /// <summary>
        /// Floor, rather than an int cast, maps negative coordinates to the block that contains
        /// them. Example: -0.5 gives block -1, where a cast would give 0.
        /// </summary>
        private static Vector3i ToBlock(UnityEngine.Vector3 position)
        {
            return new Vector3i((int)Math.Floor(position.x), (int)Math.Floor(position.y),
                                (int)Math.Floor(position.z));
        }

        /// <summary>
        /// Goes through persistent player data for entries whose identity matches platformId, and
        /// skips entries whose land protection the world reports as invalid. Returns the first
        /// claim block whose bounds contain the position in x and z.
        /// </summary>
        private static bool TryFindOwnedClaim(World world, Vector3i position, string platformId,
                                              out Claim claim)
        {
            claim = null;
            GameManager gameManager = GameManager.Instance;
            // The method is tried first and the field is used when the method yields null.
            PersistentPlayerList persistent = gameManager?.GetPersistentPlayerList() ??
                                              gameManager?.persistentPlayers;
            if (persistent == null) return false;
            foreach (System.Collections.Generic.KeyValuePair<PlatformUserIdentifierAbs, PersistentPlayerData> kvp in persistent.Players)
            {
                PersistentPlayerData data = kvp.Value;
                if (data == null) continue;
                string owner = ReadIdentity(data);
                if (!SameIdentity(owner, platformId)) continue;
                bool valid = false;
                // An exception from the validity check counts as an invalid claim.
                try { valid = world.IsLandProtectionValidForPlayer(data); } catch { }
                if (!valid) continue;
                foreach (Vector3i center in LandBlocks(data))
                {
                    (Vector3i minimum, Vector3i maximum) = ClaimBounds(world, center);
                    var candidate = new Claim { Owner = owner, Center = center, Minimum = minimum, Maximum = maximum };
                    if (candidate.Contains(position))
                    {
                        claim = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the claim-block list by member name. Entries that are not Vector3i are ignored,
        /// and any error yields whatever had been collected up to that point.
        /// </summary>
        private static IEnumerable<Vector3i> LandBlocks(object ppd)
        {
            var landBlocks = new List<Vector3i>();
            try
            {
                if (V3Compat.GetMember(ppd, "LPBlocks") is IEnumerable blocks)
                {
                    foreach (object block in blocks)
                        if (block is Vector3i position) landBlocks.Add(position);
                }
            }
            catch { }
            return landBlocks;
        }

        /// <summary>
        /// Uses the external bounds delegate when it answers. Otherwise it builds a square from the
        /// claim size stat: size 41 gives an even size of 40, a radius of 20 and a width of 41
        /// blocks, and size 40 gives the same. Both corners carry the centre's y, so only x and z
        /// matter to callers.
        /// </summary>
        private static (Vector3i, Vector3i) ClaimBounds(World world, Vector3i center)
        {
            // The lookup is retried lazily, so an assembly loaded after this type initialized can
            // still be found.
            if (SmartBounds == null) SmartBounds = ResolveSmartBounds();
            if (SmartBounds != null)
            {
                try
                {
                    if (SmartBounds(world, center, out Vector3i minimum, out Vector3i maximum))
                        return (minimum, maximum);
                }
                catch { }
            }
            int size = 41;
            try { size = GameStats.GetInt(EnumGameStats.LandClaimSize); } catch { }
            int evenSize = size % 2 == 1 ? size - 1 : size;
            int radius = Math.Max(1, evenSize / 2);
            return (new Vector3i(center.x - radius, center.y, center.z - radius),
                    new Vector3i(center.x + radius, center.y, center.z + radius));
        }

        /// <summary>
        /// Searches every loaded assembly for a public static method with the exact parameters
        /// (World, Vector3i, out Vector3i, out Vector3i) and binds the first match to the delegate.
        /// Returns null on any error or when no match is found.
        /// </summary>
        private static TryGetBoundsDelegate ResolveSmartBounds()
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type api = assembly.GetType("RenteTia.SmartClaim.SmartClaimApi", false);
                    MethodInfo method = api?.GetMethod(
                        "TryGetClaimBounds",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(World), typeof(Vector3i), typeof(Vector3i).MakeByRefType(),
                                typeof(Vector3i).MakeByRefType() },
                        null);
                    if (method != null)
                        return (TryGetBoundsDelegate)Delegate.CreateDelegate(typeof(TryGetBoundsDelegate), method);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers the native id over the primary id, and the readable form over the combined
        /// string. Returns an empty string when neither id is available.
        /// </summary>
        private static string ReadIdentity(object ppd)
        {
            try
            {
                if (V3Compat.GetMember(ppd, "NativeId") is PlatformUserIdentifierAbs native)
                    return native.ReadablePlatformUserIdentifier ?? native.CombinedString ?? "";
                if (V3Compat.GetMember(ppd, "PrimaryId") is PlatformUserIdentifierAbs primary)
                    return primary.ReadablePlatformUserIdentifier ?? primary.CombinedString ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// A blank identity never matches. Otherwise two ids match if they are equal ignoring case,
        /// or equal after removing everything up to and including the first underscore on each
        /// side. Example: "A_123" and "123" both reduce to "123". An underscore at index 0 is not
        /// stripped.
        /// </summary>
        private static bool SameIdentity(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            int leftDomain = left.IndexOf('_');
            int rightDomain = right.IndexOf('_');
            string leftName = leftDomain > 0 ? left.Substring(leftDomain + 1) : left;
            string rightName = rightDomain > 0 ? right.Substring(rightDomain + 1) : right;
            return string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries a GetTileEntity overload that takes only a position, then one with a leading int
        /// argument set to 0. Returns null when neither exists or the call throws.
        /// </summary>
        private static TileEntity ResolveTileEntity(World world, Vector3i position)
        {
            try
            {
                Type type = world.GetType();
                MethodInfo oneArgument = type.GetMethod(
                    "GetTileEntity", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(Vector3i) }, null);
                if (oneArgument != null) return oneArgument.Invoke(world, new object[] { position }) as TileEntity;

                MethodInfo twoArgument = type.GetMethod(
                    "GetTileEntity", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(int), typeof(Vector3i) }, null);
                return twoArgument?.Invoke(world, new object[] { 0, position }) as TileEntity;
            }
            catch { return null; }
        }

        private static bool TryGetContainer(TileEntity entity, out object container)
        {
            container = null;
            if (entity == null) return false;
            return V3Compat.TryGetStorageContainer(entity, out container);
        }

        private static bool IsPlayerStorage(object container)
        {
            bool playerStorage = V3Compat.ContainerBool(container, "bPlayerStorage", out bool hasPlayerStorage);
            bool backpack = V3Compat.ContainerBool(container, "bPlayerBackpack", out bool hasBackpack);
            // A box counts only if it reports a player-storage flag that is true and no backpack
            // flag that is true. Containers that expose neither flag are excluded.
            return hasPlayerStorage && playerStorage && !backpack;
        }

        /// <summary>
        /// Asks the game's lock manager first: it finds its instance through a property or a static
        /// field, then calls the first IsLockedServer overload that accepts this container along
        /// with a zero-valued second argument. Failing that, it checks a lockedTileEntities
        /// dictionary for the entity or the container. If neither source answers, the box is
        /// reported as busy.
        /// </summary>
        internal static bool IsBusy(TileEntity entity, object container)
        {
            try
            {
                Type lockManager = GameManager.Instance?.GetType().Assembly.GetType("LockManager");
                if (lockManager != null)
                {
                    object manager = lockManager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                                               ?.GetValue(null, null) ??
                                     lockManager.GetField("_instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                                               ?.GetValue(null);
                    if (manager != null)
                    {
                        foreach (MethodInfo candidate in lockManager.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (!string.Equals(candidate.Name, "IsLockedServer", StringComparison.Ordinal)) continue;
                            ParameterInfo[] parameters = candidate.GetParameters();
                            if (parameters.Length != 2 || !parameters[0].ParameterType.IsInstanceOfType(container)) continue;
                            // The second argument gets a zero of its own numeric or enum type. An
                            // overload whose second parameter has another type is passed over.
                            if (!TryDefaultLockArgument(parameters[1].ParameterType, out object sessionId)) continue;
                            object result = candidate.Invoke(manager, new[] { container, sessionId });
                            // The first overload that returns a bool decides the answer; a
                            // non-bool result moves on to the next candidate.
                            if (result is bool locked) return locked;
                        }
                    }
                }
            }
            catch { }

            try
            {
                FieldInfo lockField = GameManager.Instance?.GetType().GetField("lockedTileEntities", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (lockField?.GetValue(GameManager.Instance) is IDictionary locked)
                    return (entity != null && locked.Contains(entity)) || locked.Contains(container);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Only the numeric types listed and enum types get a zero default. Any other type returns
        /// false with a null value.
        /// </summary>
        private static bool TryDefaultLockArgument(Type type, out object value)
        {
            if (type == typeof(ushort)) { value = (ushort)0; return true; }
            if (type == typeof(short)) { value = (short)0; return true; }
            if (type == typeof(uint)) { value = 0U; return true; }
            if (type == typeof(int)) { value = 0; return true; }
            if (type == typeof(byte)) { value = (byte)0; return true; }
            if (type.IsEnum) { value = Enum.ToObject(type, 0); return true; }
            value = null;
            return false;
        }

        private static ItemStack[] ReadItems(object container, out bool exists)
        {
            return V3Compat.ContainerItems(container, out exists);
        }

        private static bool WriteItems(object container, ItemStack[] items)
        {
            return V3Compat.SetContainerItems(container, items);
        }

        /// <summary>
        /// Calls a public parameterless SetModified if the object has one. TakeCore calls this on
        /// both the tile entity and its container object, and errors are ignored.
        /// </summary>
        private static void MarkModified(object entity)
        {
            try
            {
                entity.GetType().GetMethod("SetModified", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(entity, null);
            }
            catch { }
        }

        private static Type FindGameType(string name)
        {
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(name, false);
                    if (type != null) return type;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// An item id of 0 with a count of 0 is the stack written into slots that become empty and
        /// used when cloning null slots.
        /// </summary>
        private static ItemStack EmptyStack()
        {
            return new ItemStack(new ItemValue(0, false), 0);
        }

        /// <summary>
        /// Prefers the item class's display-method result over its Name. Returns an empty string
        /// when neither is available, and Scan and TakeCore treat that as no usable item.
        /// </summary>
        private static string ItemName(ItemValue value)
        {
            try { return value.ItemClass?.GetItemName() ?? value.ItemClass?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns -1 for items without quality or on error. TakeCore forwards the quality to
        /// delivery only when it is above 0.
        /// </summary>
        private static int Quality(ItemValue value)
        {
            try { return value.HasQuality ? V3Compat.ItemQuality(value) : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// The remaining-use percentage is 100*(1 - used/max), rounded and clamped into 0..100.
        /// Example: max 200 and 50 used gives 75. Items with no positive max report 0.
        /// </summary>
        private static int Durability(ItemValue value)
        {
            try
            {
                float max = value.ItemClass?.MaxUseTimes?.Value ?? 0f;
                if (max <= 0f) return 0;
                return Math.Max(0, Math.Min(100,
                    (int)Math.Round(100f * (1f - (V3Compat.ItemUseTimes(value) / max)))));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Counts the non-empty ItemValue entries in the Modifications array. Returns 0 when the
        /// member is missing or not an array.
        /// </summary>
        private static int ModCount(ItemValue value)
        {
            try
            {
                if (V3Compat.GetMember(value, "Modifications") is Array mods)
                    return mods.Cast<object>().Count(x => x is ItemValue mod && !V3Compat.IsEmptyItem(mod));
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Works the same way as ModCount, but on the cosmetic mods array.
        /// </summary>
        private static int CosmeticModCount(ItemValue value)
        {
            try
            {
                if (V3Compat.GetMember(value, "CosmeticMods") is Array mods)
                    return mods.Cast<object>().Count(x => x is ItemValue mod && !V3Compat.IsEmptyItem(mod));
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The SHA-256 of the variant signature, a separator and the count, as 64 lowercase hex
        /// characters. The same item with a different count therefore hashes differently. If
        /// hashing throws, a plain name|count|quality string is used instead.
        /// </summary>
        private static string Signature(ItemStack stack)
        {
            try
            {
                string raw = VariantSignature(V3Compat.StackItem(stack)) + "|" + V3Compat.StackCount(stack);
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                                      .Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return ItemName(V3Compat.StackItem(stack)) + "|" + V3Compat.StackCount(stack) + "|" + Quality(V3Compat.StackItem(stack));
            }
        }

        /// <summary>
        /// Hashes the exact serialized item when the capture yields one. Otherwise it hashes name,
        /// quality, use times to three decimals and mod count. If an exception is thrown, that
        /// field string is returned without hashing.
        /// </summary>
        private static string VariantSignature(ItemValue value)
        {
            try
            {
                string exact = ItemValueBlob.CaptureExact(value);
                string raw = string.IsNullOrEmpty(exact) ?
                    ItemName(value) + "|" + Quality(value) + "|" +
                    V3Compat.ItemUseTimes(value).ToString("0.###") + "|" +
                    ModCount(value) :
                    // Scan and selection can take place on different poll
                    // cycles. When the dependency exposes the complete item
                    // value, use its exact serialized contents rather than
                    // collapsing distinct stacked mods or cosmetics.
                    exact;
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                                      .Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return ItemName(value) + "|" + Quality(value) + "|" +
                       V3Compat.ItemUseTimes(value).ToString("0.###") + "|" + ModCount(value);
            }
        }

        /// <summary>
        /// Makes a deep copy: each slot gets a new stack with a cloned item value, and null or
        /// empty slots become EmptyStack. Edits to the copy therefore do not reach the container's
        /// own array. A null input gives an empty array.
        /// </summary>
        private static ItemStack[] CloneSlots(ItemStack[] source)
        {
            if (source == null) return Array.Empty<ItemStack>();
            var copy = new ItemStack[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                copy[i] = source[i] == null || source[i].IsEmpty()
                    ? EmptyStack()
                    : new ItemStack(V3Compat.StackItem(source[i]).Clone(),
                                    V3Compat.StackCount(source[i]));
            }
            return copy;
        }

        /// <summary>
        /// Arrays match when they have the same length, empty slots pair with empty slots, and
        /// every other slot has an equal count and an equal Signature.
        /// </summary>
        private static bool SlotsMatch(ItemStack[] left, ItemStack[] right)
        {
            if (left == null || left.Length != right.Length) return false;
            for (int i = 0; i < right.Length; i++)
            {
                ItemStack a = left[i];
                ItemStack b = right[i];
                if (a == null || a.IsEmpty())
                {
                    if (b != null && !b.IsEmpty()) return false;
                    continue;
                }
                if (b == null || b.IsEmpty() || V3Compat.StackCount(a) != V3Compat.StackCount(b) ||
                    !string.Equals(Signature(a), Signature(b), StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Contains compares only x and z, so a claim covers every height. The y values from
        /// ClaimBounds are not checked.
        /// </summary>
        private sealed class Claim
        {
            public string Owner = "";
            public Vector3i Center;
            public Vector3i Minimum;
            public Vector3i Maximum;
            public bool Contains(Vector3i p)
            {
                return p.x >= Minimum.x && p.x <= Maximum.x && p.z >= Minimum.z && p.z <= Maximum.z;
            }
        }

        /// <summary>
        /// One instance exists per container touched by a take. OriginalItems stays fixed for the
        /// staleness check, while Items is replaced as moves are written or rolled back.
        /// </summary>
        private sealed class Source
        {
            public Vector3i Position;
            public TileEntity Entity;
            public object Container;
            public ItemStack[] OriginalItems = Array.Empty<ItemStack>();
            public ItemStack[] Items = Array.Empty<ItemStack>();
        }

        /// <summary>
        /// Stack is the working slot stack at planning time, Quantity is the capped amount, and
        /// ExactBlob is filled in by the verification pass before the plan is built.
        /// </summary>
        private sealed class Move
        {
            public CylaLix.Protocol.SupplyRelayTakeLine Request;
            public Source Source;
            public ItemStack Stack;
            public int Quantity;
            public string ExactBlob = "";
        }

        /// <summary>
        /// This signature must match the externally found method exactly, including both out
        /// parameters, for CreateDelegate to bind it.
        /// </summary>
        private delegate bool TryGetBoundsDelegate(World world, Vector3i claimBlock, out Vector3i minimum, out Vector3i maximum);
    }
}
