/*
 * Reads and changes player storage crates, and the locks and signs on composite tile entities, in
 * the running game world. Engine members are reached by reflection so that one build works across
 * game builds. Read and Take each resolve the tile entity at a position and check the expected
 * block name. They then get the container through V3Compat, refuse a crate whose lock probe
 * reports it open or unknown, and require the player-storage flag. Every slot write is bracketed
 * by TryObserveCrate and SameSlot, which re-read the same world, tile entity and container and
 * compare the slot with a snapshot, so a concurrent change stops the loop. SourceUncertain is
 * raised before each write and lowered only once that write's outcome has been observed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Holds no state of its own; each public call fetches the world afresh from
    /// GameManager.Instance and resolves the tile entity again.
    /// </summary>
    public static class CrateReader
    {
        // Reads a player storage crate by position, optionally clearing it slot by slot.
        public static ReadCrateResponse Read(ReadCrateRequest req)
        {
            // Found and SourceUncertain start false, so every early return means nothing was read
            // and the crate was not touched.
            var resp = new ReadCrateResponse { Found = false, SourceUncertain = false };
            try
            {
                var world = GameManager.Instance?.World;
                if (world == null) { resp.Error = "world not loaded"; return resp; }
                // Block coordinates become chunk coordinates by an arithmetic shift of 4, which
                // floors negatives: X = 35 gives chunk 2, X = -1 gives chunk -1. ChunkLoaded is
                // only reported; the read goes on whether or not the chunk is ready.
                resp.ChunkLoaded = ChunkObserverLoader.IsChunkReady(req.X >> 4, req.Z >> 4);

                var pos = new Vector3i(req.X, req.Y, req.Z);
                // ResolveTileEntity sets teErr only when no overload exists or reflection throws;
                // a plain null tile entity leaves it null, hence the fallback message.
                TileEntity tileEntity = ResolveTileEntity(world, req.ClrIdx, pos, out string teErr);
                if (tileEntity == null) { resp.Error = teErr ?? "no tile entity at position"; return resp; }

                // block read-back: the placed block name lets the caller detect a mismatch against what it expects.
                try { resp.BlockName = tileEntity.blockValue.Block?.GetBlockName() ?? ""; } catch { }
                // An empty or missing ExpectBlock skips the check; the block names are compared
                // without regard to case.
                if (!string.IsNullOrEmpty(req.ExpectBlock) && !string.Equals(resp.BlockName, req.ExpectBlock, StringComparison.OrdinalIgnoreCase))
                {
                    resp.Error = "block mismatch: found '" + resp.BlockName + "', expected '" + req.ExpectBlock + "'";
                    return resp;
                }

                // the TileEntity's underlying lootable container.
                if (!TryCastAsLootable(tileEntity, out object container) || container == null)
                {
                    resp.Error = "tile entity is not a lootable container"; return resp;
                }

                // Busy = the crate is open or in use. A failed lock probe is never treated as "closed".
                LockProbeResult lockProbe = ProbeCrateLock(tileEntity, container);
                // An unknown lock state is reported as Busy, with an error, so the caller handles
                // it like an open crate instead of reading or clearing it.
                if (!lockProbe.Known) { resp.Busy = true; resp.Error = "crate lock state unavailable"; return resp; }
                // An open crate returns Busy with no error and Found still false; nothing is read.
                if (lockProbe.Open) { resp.Busy = true; return resp; }

                // bPlayerStorage must be true and bPlayerBackpack false.
                bool hasStorage = V3Compat.ContainerBool(container, "bPlayerStorage", out bool storageOk);
                bool hasBackpack = V3Compat.ContainerBool(container, "bPlayerBackpack", out _);
                if (!storageOk) { resp.Error = "cannot read bPlayerStorage on this build"; return resp; }
                if (!hasStorage || hasBackpack) { resp.Error = "not player writable storage"; return resp; }

                // itemsOk separates a build where the items cannot be read from a container whose
                // items array is null.
                var items = ReadItems(container, out bool itemsOk);
                if (!itemsOk) { resp.Error = "cannot read items on this build"; return resp; }
                if (items == null) { resp.Error = "items array null"; return resp; }

                var outItems = new List<CrateItem>();
                var filledSlots = new List<int>();
                // For each reported slot this holds a clone taken before any write; during
                // clearing it is the reference for what the slot must still hold, and nothing is
                // written back from it.
                var clearRollback = new Dictionary<int, ItemStack>();
                for (int i = 0; i < items.Length; i++)
                {
                    ItemStack stack = items[i];
                    // Null, empty or itemless stacks are skipped, so the Slot values keep the real
                    // array indexes and may have gaps.
                    if (stack == null || stack.IsEmpty() || V3Compat.StackItem(stack) == null) continue;
                    ItemValue iv = V3Compat.StackItem(stack);
                    // The snapshot is cloned from the same read that produces the reported item,
                    // and only when a clear was requested.
                    ItemStack rollbackSnapshot = req.Clear ? stack.Clone() : null;
                    var ci = new CrateItem
                    {
                        Slot = i,
                        Count = V3Compat.StackCount(stack),
                        ItemName = InternalName(iv),
                        LocalName = LocalizedName(iv),
                        Quality = -1
                    };
                    // Quality stays -1 when the item has no quality or reading it throws.
                    try { if (iv.HasQuality) ci.Quality = (int)V3Compat.ItemQuality(iv); } catch { }
                    ci.EconomicValue = ReadEconomicValue(iv);
                    ItemValueBlob.Capture(iv, out int magnitude, out string blob);
                    ci.Magnitude = magnitude; ci.StackBlob = blob;
                    // Stacks whose internal name resolves to empty are left out of Items and are
                    // never cleared, so Cleared can be true while such slots still hold something.
                    if (!string.IsNullOrEmpty(ci.ItemName))
                    {
                        outItems.Add(ci);
                        filledSlots.Add(i);
                        if (rollbackSnapshot != null) clearRollback.Add(i, rollbackSnapshot);
                    }
                }
                // Found is set only after the whole scan; an exception during the scan leaves
                // Found false and sets Error.
                resp.Found = true;
                resp.Items = outItems.ToArray();

                // Clearing starts only after the item list is complete, so Items shows the
                // contents before the clear even when clearing stops partway.
                if (req.Clear && outItems.Count > 0)
                {
                    // sourceModified records that at least one write was attempted, while
                    // SourceUncertain tells whether the latest attempted write's outcome is
                    // unknown.
                    bool sourceModified = false;
                    var verifiedCleared = new List<int>();
                    foreach (int i in filledSlots)
                    {
                        ItemStack before = clearRollback[i];
                        ItemValue expectedItem = V3Compat.StackItem(before);
                        int expectedCount = V3Compat.StackCount(before);

                        // Re-check the slot's identity right before each clear; once a clear has started,
                        // the source may be dirty even if its result is indeterminate.
                        ItemStack[] before_clear;
                        // If the slot no longer matches its snapshot before any write,
                        // SourceUncertain stays false; after earlier clears it becomes true,
                        // because sourceModified is already set.
                        if (!TryObserveCrate(world, tileEntity, container, req.ClrIdx, pos, out before_clear) ||
                            i >= before_clear.Length || !SameSlot(before_clear[i], expectedItem, expectedCount))
                        {
                            resp.SourceUncertain = sourceModified;
                            resp.Error = "crate source changed before clear";
                            break;
                        }

                        // Both flags are raised before the write, so an exception thrown by
                        // ClearSlot or by the next observation reaches the catch with
                        // SourceUncertain true.
                        sourceModified = true;
                        resp.SourceUncertain = true;
                        // The return value of ClearSlot is not used; the outcome is judged only
                        // from the slot as observed again.
                        ClearSlot(container, i);
                        ItemStack[] after_clear;
                        if (!TryObserveCrate(world, tileEntity, container, req.ClrIdx, pos, out after_clear) ||
                            i >= after_clear.Length)
                        {
                            resp.Error = "crate source unavailable after clear";
                            break;
                        }
                        // Given a snapshot of 20 of item A: an empty slot afterwards is a verified
                        // clear; a slot still holding 20 A means the write was refused and the
                        // crate is unchanged; anything else, such as 5 A or another item, is a
                        // concurrent change and stays uncertain.
                        if (SameSlot(after_clear[i], expectedItem, 0))
                        {
                            verifiedCleared.Add(i);
                            // ClearedSlots is refreshed after each success, so partial progress
                            // survives a later break or exception.
                            resp.ClearedSlots = verifiedCleared.ToArray();
                            resp.SourceUncertain = false;
                        }
                        else if (SameSlot(after_clear[i], expectedItem, expectedCount))
                        {
                            resp.SourceUncertain = false;
                            resp.Error = "crate source clear rejected";
                            break;
                        }
                        else
                        {
                            resp.Error = "crate source changed during clear";
                            break;
                        }
                    }
                    // SetModified is looked up as a public parameterless method and called after
                    // the loop even when no slot was cleared; a missing method or a failure is
                    // ignored.
                    try { container.GetType().GetMethod("SetModified", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(container, null); }
                    catch { }
                    resp.ClearedSlots = verifiedCleared.ToArray();
                    // After the notification the crate is observed once more; if it can no longer
                    // be observed after a write, the outcome is reported as uncertain.
                    if (resp.SourceUncertain == false && sourceModified &&
                        !TryObserveCrate(world, tileEntity, container, req.ClrIdx, pos, out _))
                    {
                        resp.SourceUncertain = true;
                        resp.Error = "crate source unavailable after clear notification";
                    }
                    // Every reported slot must be verified and nothing uncertain: with 3 filled
                    // slots, 2 verified and then a refused write, Cleared is false and
                    // ClearedSlots lists the 2.
                    resp.Cleared = resp.SourceUncertain == false && verifiedCleared.Count == filledSlots.Count;
                }
            }
            catch (Exception ex) { resp.Error = "read_crate: " + ex.Message; }
            // Exceptions end up in Error, and fields already set, such as Found, Items,
            // ClearedSlots and SourceUncertain, keep their values.
            return resp;
        }

        // Removes at most the requested quantity of a matching item from one player storage crate,
        // verifying each slot write. Earlier slots may already have been consumed when a later slot fails.
        public static TakeCrateResponse Take(TakeCrateRequest req)
        {
            // Found and SourceUncertain start false, so every return before the scan means nothing
            // was taken.
            var resp = new TakeCrateResponse { Found = false, SourceUncertain = false };
            try
            {
                var world = GameManager.Instance?.World;
                if (world == null) { resp.Error = "world not loaded"; return resp; }
                var pos = new Vector3i(req.X, req.Y, req.Z);

                TileEntity te = ResolveTileEntity(world, req.ClrIdx, pos, out string err);
                if (te == null) { resp.Error = err ?? "no tile entity at position"; return resp; }
                // Skip a stale coordinate whose block is not the expected one.
                if (!string.IsNullOrEmpty(req.ExpectBlock))
                {
                    string found = "";
                    try { found = te.blockValue.Block?.GetBlockName() ?? ""; } catch { }
                    // Unlike Read, a block name that cannot be read becomes an empty string, which
                    // fails any non-empty expectation.
                    if (!string.Equals(found, req.ExpectBlock, StringComparison.OrdinalIgnoreCase))
                    { resp.Error = "block mismatch: found '" + found + "'"; return resp; }
                }
                if (!TryCastAsLootable(te, out object container) || container == null)
                { resp.Error = "not a lootable container"; return resp; }
                LockProbeResult lockProbe = ProbeCrateLock(te, container);
                if (!lockProbe.Known) { resp.Busy = true; resp.Error = "crate lock state unavailable"; return resp; }
                if (lockProbe.Open) { resp.Busy = true; return resp; }
                // Both the flag's value and its read-success must be true; the backpack flag is
                // not checked here.
                if (!V3Compat.ContainerBool(container, "bPlayerStorage", out bool storeOk) || !storeOk)
                { resp.Error = "not player writable storage"; return resp; }

                ItemStack[] items = ReadItems(container, out bool itemsOk);
                if (!itemsOk || items == null) { resp.Error = "cannot read items"; return resp; }
                // The copy builds new stacks over cloned item values, so later writes to the
                // container cannot change this reference. Null slots stay null.
                var before = new ItemStack[items.Length];
                for (int i = 0; i < items.Length; i++)
                    if (items[i] != null)
                        before[i] = new ItemStack(V3Compat.StackItem(items[i]).Clone(), V3Compat.StackCount(items[i]));

                resp.Found = true;
                // A negative quantity is treated as 0, so the loop never runs and the response is
                // Found with Taken 0.
                int want = Math.Max(0, req.Quantity);
                bool modified = false;
                bool sourceModified = false;
                for (int i = 0; i < before.Length && resp.Taken < want; i++)
                {
                    var stack = before[i];
                    // Matching uses the snapshot, and the live slot must still equal it before the
                    // write.
                    if (!MatchesTake(stack, req)) continue;

                    ItemValue originalItem = V3Compat.StackItem(stack);
                    int originalCount = V3Compat.StackCount(stack);
                    ItemStack[] current;
                    // As in Read, a stop before any write leaves SourceUncertain false; after
                    // earlier writes it is true.
                    if (!TryObserveCrate(world, te, container, req.ClrIdx, pos, out current) ||
                        i >= current.Length || !SameSlot(current[i], originalItem, originalCount))
                    {
                        resp.SourceUncertain = sourceModified;
                        resp.Error = "crate source changed before the next write";
                        break;
                    }

                    // With want 25 and matching slots of 10 and 30, the first slot loses 10 and is
                    // emptied; the second loses min(30, 15) = 15 and keeps 15, giving Taken 25.
                    int removed = Math.Min(originalCount, want - resp.Taken);
                    int remainder = originalCount - removed;
                    sourceModified = true;
                    resp.SourceUncertain = true;
                    // An emptied slot goes through ClearSlotHandle; a partial take writes a new
                    // stack of the snapshot item with the remaining count.
                    if (remainder <= 0)
                    {
                        ClearSlotHandle(container, i);
                    }
                    else
                    {
                        SetSlotCount(container, i, stack, remainder);
                    }

                    ItemStack[] after;
                    if (!TryObserveCrate(world, te, container, req.ClrIdx, pos, out after) || i >= after.Length)
                    {
                        resp.Error = "crate source write could not be verified"; break;
                    }
                    // Taken grows only after the slot reads back as exactly the snapshot item with
                    // the expected remainder.
                    if (SameSlot(after[i], originalItem, remainder))
                    {
                        resp.Taken += removed; modified = true;
                        resp.SourceUncertain = false;
                    }
                    else if (SameSlot(after[i], originalItem, originalCount))
                    {
                        resp.SourceUncertain = false;
                        resp.Error = "crate source write was rejected"; break;
                    }
                    else { resp.Error = "crate source changed during the write"; break; }
                }
                // SetModified is called only when at least one write was verified, unlike Read,
                // which calls it in any case.
                if (modified)
                {
                    try { container.GetType().GetMethod("SetModified", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(container, null); }
                    catch { }
                }

                // The final tally runs only when the latest outcome is known, and counts every
                // matching stack still in the live crate.
                if (resp.SourceUncertain == false)
                {
                    ItemStack[] finalStacks;
                    if (!TryObserveCrate(world, te, container, req.ClrIdx, pos, out finalStacks))
                    {
                        // When the crate cannot be observed, Remaining keeps its default and the
                        // uncertainty follows whether anything was written.
                        resp.SourceUncertain = sourceModified;
                        resp.Error = "crate remaining stock could not be verified";
                    }
                    else
                    {
                        // SourceUncertain is set from sourceModified before the tally, so an
                        // OverflowException from the checked sum reaches the catch still flagged
                        // when writes happened.
                        resp.SourceUncertain = sourceModified;
                        int total = 0;
                        foreach (var stack in finalStacks)
                            if (MatchesTake(stack, req)) total = checked(total + V3Compat.StackCount(stack));
                        resp.Remaining = total;
                        resp.SourceUncertain = false;
                    }
                }
                Log.Out(string.Format("[CylaLix] take_crate ({0},{1},{2}) item={3} want={4} taken={5} remaining={6} sourceUncertain={7} modified={8}",
                    req.X, req.Y, req.Z, req.ItemName, want, resp.Taken, resp.Remaining,
                    resp.SourceUncertain, modified));
            }
            catch (Exception ex)
            {
                // When the outcome is uncertain, Remaining is zeroed so the caller does not rely
                // on a count taken before the failure.
                if (resp.SourceUncertain == true) resp.Remaining = 0;
                resp.Error = "take_crate: " + ex.Message;
            }
            return resp;
        }

        // Matches by internal item name and an optional exact quality.
        private static bool MatchesTake(ItemStack stack, TakeCrateRequest req)
        {
            // A null or empty stack never matches.
            if (stack == null || stack.IsEmpty()) return false;
            ItemValue iv = V3Compat.StackItem(stack);
            // Item names are compared ordinally and case-sensitively, unlike the block-name
            // checks.
            if (iv == null || !string.Equals(InternalName(iv), req.ItemName, StringComparison.Ordinal)) return false;
            // A quality of 0 or more must match exactly, and an item without quality counts as -1;
            // any negative request accepts every quality.
            if (req.Quality >= 0) return (iv.HasQuality ? (int)V3Compat.ItemQuality(iv) : -1) == req.Quality;
            return true;
        }

        /// <summary>
        /// A count of 0 expects an empty slot whatever its item; any other count needs that exact
        /// count and an item equal to the snapshot's under ItemValue.Equals.
        /// </summary>
        private static bool SameSlot(ItemStack stack, ItemValue originalItem, int count)
        {
            if (count == 0) return stack == null || stack.IsEmpty();
            return stack != null && !stack.IsEmpty() &&
                   V3Compat.StackCount(stack) == count && originalItem.Equals(V3Compat.StackItem(stack));
        }

        /// <summary>
        /// Returns false when the world instance has been replaced, a different tile entity object
        /// sits at the position, or the container resolved now is not the same object; otherwise it
        /// hands back the freshly read live array.
        /// </summary>
        private static bool TryObserveCrate(
            object world, TileEntity tile, object container, int clrIdx, Vector3i pos, out ItemStack[] items)
        {
            items = null;
            try
            {
                // Reference checks are used because an equal-looking object at the same position
                // may be a newly created tile entity.
                if (!ReferenceEquals(GameManager.Instance?.World, world)) return false;
                TileEntity current = ResolveTileEntity(world, clrIdx, pos, out _);
                if (!ReferenceEquals(current, tile) || !TryCastAsLootable(tile, out object typed) ||
                    !ReferenceEquals(typed, container)) return false;
                ItemStack[] observed = ReadItems(container, out bool observedOk);
                if (!observedOk || observed == null) return false;
                items = observed;
                return true;
            }
            catch { return false; }
        }

        // Tries the take on the main thread; if the tile entity isn't loaded, force-loads its chunk
        // through the observer and retries the take on the main thread.
        public static async Task<TakeCrateResponse> TakeWithForceLoad(TakeCrateRequest req)
        {
            // resp is replaced inside the callbacks below; each check reads whatever it holds
            // after the call returns.
            TakeCrateResponse resp = new TakeCrateResponse { Found = false };
            MainThread.Run(() => { try { resp = Take(req); } catch (Exception ex) { resp.Error = ex.Message; } });
            // A found or busy crate needs no loading.
            if (resp.Found || resp.Busy) return resp;
            // Only errors whose text contains one of these substrings, produced by Take and
            // ResolveTileEntity, lead to a force-load; a block mismatch, for example, returns at
            // once.
            if (string.IsNullOrEmpty(resp.Error) || !(resp.Error.Contains("no tile entity") ||
                resp.Error.Contains("GetTileEntity") || resp.Error.Contains("not a lootable")))
                return resp;
            // The area is the single column at X, Z; the callback runs Take again on the main
            // thread and overwrites resp with its result.
            ChunkObserverLoader.Result loadResult = await ChunkObserverLoader.LoadAreaAsync(
                req.X, req.Z, req.X, req.Z, 1, 1, 12,
                null, () => MainThread.Run(() => { try { resp = Take(req); } catch (Exception ex) { resp.Error = ex.Message; } }), null, 0).ConfigureAwait(false);
            // A failed load replaces only Error; the other fields keep the values from the last
            // Take.
            if (!loadResult.Ok) resp.Error = "force-load: " + loadResult.Error;
            return resp;
        }

        /// <summary>
        /// Prefers UpdateSlot(int, ItemStack); otherwise it writes a cloned items array with the
        /// slot emptied, and returns false for an index out of range.
        /// </summary>
        private static bool ClearSlotHandle(object container, int idx)
        {
            try
            {
                var update = container.GetType().GetMethod("UpdateSlot", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(int), typeof(ItemStack) }, null);
                if (update != null) { update.Invoke(container, new object[] { idx, EmptyStack() }); return true; }
                ItemStack[] items = V3Compat.ContainerItems(container, out bool hadItems);
                if (!hadItems || items == null || idx < 0 || idx >= items.Length) return false;
                var cloned = (ItemStack[])items.Clone();
                cloned[idx] = EmptyStack();
                return V3Compat.SetContainerItems(container, cloned);
            }
            catch { return false; }
        }

        // Binds a placed composite crate's lock to the given owner, locks it and makes the owner's resolved
        // allowed users the sole user list. Returns true only when owner, lock state and user list read back
        // exactly on the same world, tile entity and lock feature.
        public static bool LockToOwner(int clrIdx, int x, int y, int z, object ownerId)
        {
            try
            {
                World world = GameManager.Instance?.World;
                // A null owner fails at once, before any lock state is touched.
                if (world == null || ownerId == null) return false;
                TileEntity te = ResolveTileEntity(world, clrIdx, new Vector3i(x, y, z), out string err);
                if (te == null) return false;
                // Composite tile entities host the TEFeatureLockable feature.
                if (te.GetTileEntityType() != TileEntityType.Composite) return false;
                var composite = te as TileEntityComposite;
                if (composite == null) return false;
                object lockable = null;
                MethodInfo getFeature = null;
                try
                {
                    // The feature type is found by its global name in any loaded assembly, and
                    // GetFeature is closed over it.
                    var lockableType = FindGameType("TEFeatureLockable");
                    if (lockableType == null) return false;
                    var generic = typeof(TileEntityComposite).GetMethod("GetFeature", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (generic == null) return false;
                    getFeature = generic.MakeGenericMethod(lockableType);
                    lockable = getFeature.Invoke(composite, null);
                }
                catch { }
                // A composite with no such feature, or any failure while finding it, ends here
                // with false.
                if (lockable == null) return false;
                var lockType = lockable.GetType();
                var setOwner = lockType.GetMethod("SetOwner", BindingFlags.Public | BindingFlags.Instance);
                var getOwner = lockType.GetMethod("GetOwner", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                var setLocked = lockType.GetMethod("SetLocked", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(bool) }, null);
                var isLocked = lockType.GetMethod("IsLocked", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                var getUsers = lockType.GetMethod("GetUsers", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // All five members are required; without them the result could not be read back.
                if (setOwner == null || getOwner == null || setLocked == null || isLocked == null || getUsers == null) return false;
                var allowedUsers = new List<PlatformUserIdentifierAbs>();
                // ownerId is cast with as, so a non-identifier owner passes null to
                // ResolveAllowedUsers; duplicates are dropped and the first order is kept.
                foreach (var allowedUser in MarketCratePolicy.ResolveAllowedUsers(ownerId as PlatformUserIdentifierAbs))
                    if (!allowedUsers.Contains(allowedUser)) allowedUsers.Add(allowedUser);
                try
                {
                    // A failed SetOwner is ignored here because success is judged only by reading
                    // the owner back.
                    setOwner.Invoke(lockable, new object[] { ownerId });
                }
                catch { }
                if (getOwner.Invoke(lockable, null)?.Equals(ownerId) != true) return false;
                // Lock it so only the listed users can open it.
                try { setLocked.Invoke(lockable, new object[] { true }); }
                catch { }
                // After locking, the lock state, the owner, the world, the tile entity and the
                // feature instance must all be unchanged; any swap during the call returns false.
                var postLocked = isLocked.Invoke(lockable, null);
                if (!(postLocked is bool) || !(bool)postLocked ||
                    getOwner.Invoke(lockable, null)?.Equals(ownerId) != true ||
                    !ReferenceEquals(GameManager.Instance?.World, world) ||
                    !ReferenceEquals(ResolveTileEntity(world, clrIdx, new Vector3i(x, y, z), out _), te) ||
                    !ReferenceEquals(getFeature.Invoke(composite, null), lockable)) return false;
                // Replace the user list with exactly the resolved allowed users.
                if (!(getUsers.Invoke(lockable, null) is IList users)) return false;
                // The live user list is changed in place, and a failed Clear shows up as a
                // non-zero count.
                try { users.Clear(); } catch { }
                if (users.Count != 0) return false;
                foreach (PlatformUserIdentifierAbs allowedUser in allowedUsers)
                {
                    try { users.Add(allowedUser); } catch { }
                    // Each add is checked with Contains, so a list that rejects an entry fails the
                    // whole bind.
                    if (!users.Contains(allowedUser)) return false;
                }
                // SetModified is called on the tile entity, and everything is checked again
                // afterwards.
                try { ((TileEntity)composite).SetModified(); } catch { }
                // Unlike cosmetic signs, this mutation is the authorization boundary.
                if (!ReferenceEquals(GameManager.Instance?.World, world) ||
                    !ReferenceEquals(ResolveTileEntity(world, clrIdx, new Vector3i(x, y, z), out _), te) ||
                    !ReferenceEquals(getFeature.Invoke(composite, null), lockable) ||
                    getOwner.Invoke(lockable, null)?.Equals(ownerId) != true) return false;
                // The lock must still read true after the modification.
                var postModifyLocked = isLocked.Invoke(lockable, null);
                if (!(postModifyLocked is bool) || !(bool)postModifyLocked) return false;
                var observedUsers = getUsers.Invoke(lockable, null) as IList;
                // The count must match exactly, so an extra entry, including one added after the
                // clear, makes the result false.
                if (observedUsers == null || observedUsers.Count != allowedUsers.Count) return false;
                foreach (PlatformUserIdentifierAbs allowedUser in allowedUsers)
                    if (!observedUsers.Contains(allowedUser)) return false;
                return true;
            }
            catch (Exception ex) { Log.Warning("[CylaLix] LockToOwner: " + ex.Message); return false; }
        }

        // Sets the text of a placed composite sign, skipping the write when the text is already current.
        public static bool SetSignText(int clrIdx, int x, int y, int z, string text, object signingPlayer)
        {
            // Any failure, including a throwing GetFeature, is logged as a warning and returns
            // false.
            try
            {
                var world = GameManager.Instance?.World;
                if (world == null) return false;
                var te = ResolveTileEntity(world, clrIdx, new Vector3i(x, y, z), out string err);
                if (te == null || te.GetTileEntityType() != TileEntityType.Composite) return false;
                var composite = te as TileEntityComposite;
                if (composite == null) return false;
                var signableType = FindGameType("TEFeatureSignable");
                if (signableType == null) return false;

                var genericGetFeature = typeof(TileEntityComposite).GetMethod(
                    "GetFeature", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                object signable = genericGetFeature?.MakeGenericMethod(signableType).Invoke(composite, null);
                if (signable == null) return false;

                var signableRuntimeType = signable.GetType();
                try
                {
                    var readMethod = signableRuntimeType.GetMethod("GetText", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                                     ?? signableRuntimeType.GetMethod("GetAuthoredText", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    // GetText is tried before GetAuthoredText; equal text returns true without
                    // writing or calling SetModified, and a failed read falls through to the
                    // write.
                    if (string.Equals(readMethod?.Invoke(signable, null) as string, text, StringComparison.Ordinal)) return true;
                }
                catch { }

                // Each SetText overload with three, two or one parameters is tried; the first that
                // does not throw wins. Reflection does not fix the order of methods, so with
                // several overloads it is not set which runs first.
                foreach (MethodInfo m in signableRuntimeType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "SetText") continue;
                    var ps = m.GetParameters();
                    try
                    {
                        if (ps.Length == 3) m.Invoke(signable, new object[] { text, true, signingPlayer });
                        else if (ps.Length == 2) m.Invoke(signable, new object[] { text, true });
                        else if (ps.Length == 1) m.Invoke(signable, new object[] { text });
                        else continue;
                        // SetModified runs only after a successful write.
                        try { ((TileEntity)composite).SetModified(); } catch { }
                        return true;
                    }
                    catch { /* try another overload */ }
                }
                // Reached when no SetText overload exists or every attempt threw.
                return false;
            }
            catch (Exception ex) { Log.Warning("[CylaLix] SetSignText: " + ex.Message); return false; }
        }

        /// <summary>
        /// Assembly.GetType matches full names, so only a type in the global namespace is found,
        /// and the first assembly in the list that has it wins.
        /// </summary>
        private static Type FindGameType(string simpleName)
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(simpleName, false);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        private static ItemStack EmptyStack()
        {
            // A new instance on each call, so no two slots share one stack.
            return new ItemStack(new ItemValue(0, false), 0);
        }

        /// <summary>
        /// The new stack carries a clone of the snapshot item with the new count, written through
        /// UpdateSlot or, failing that, a cloned items array.
        /// </summary>
        private static bool SetSlotCount(object container, int idx, ItemStack original, int newCount)
        {
            try
            {
                ItemStack replacement = new ItemStack(V3Compat.StackItem(original).Clone(), newCount);
                var update = container.GetType().GetMethod("UpdateSlot", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(int), typeof(ItemStack) }, null);
                if (update != null) { update.Invoke(container, new object[] { idx, replacement }); return true; }
                ItemStack[] items = V3Compat.ContainerItems(container, out bool hadItems);
                if (!hadItems || items == null || idx < 0 || idx >= items.Length) return false;
                var cloned = (ItemStack[])items.Clone();
                cloned[idx] = replacement;
                return V3Compat.SetContainerItems(container, cloned);
            }
            catch { return false; }
        }

        /// <summary>
        /// The one-parameter GetTileEntity is preferred and clrIdx is used only by the
        /// two-parameter form; err is set only when neither exists or the call throws, with the
        /// inner exception's message unwrapped.
        /// </summary>
        private static TileEntity ResolveTileEntity(object world, int clrIdx, Vector3i pos, out string err)
        {
            err = null;
            if (world == null) { err = "world null"; return null; }
            var wt = world.GetType();
            try
            {
                var m = wt.GetMethod("GetTileEntity", BindingFlags.Public | BindingFlags.Instance, null,
                                     new Type[] { typeof(Vector3i) }, null);
                if (m != null) return m.Invoke(world, new object[] { pos }) as TileEntity;
                var m2 = wt.GetMethod("GetTileEntity", BindingFlags.Public | BindingFlags.Instance, null,
                                      new Type[] { typeof(int), typeof(Vector3i) }, null);
                if (m2 != null) return m2.Invoke(world, new object[] { clrIdx, pos }) as TileEntity;
                err = "no GetTileEntity(Vector3i) or (int,Vector3i) on " + wt.Name; return null;
            }
            catch (Exception e) { err = "GetTileEntity reflect failed: " + (e.InnerException?.Message ?? e.Message); return null; }
        }

        private static ItemStack[] ReadItems(object container, out bool had)
        {
            return V3Compat.ContainerItems(container, out had);
        }

        /// <summary>
        /// Unlike ClearSlotHandle, this has no array fallback: with no UpdateSlot it returns false
        /// without writing.
        /// </summary>
        private static bool ClearSlot(object container, int idx)
        {
            try
            {
                var update = container.GetType().GetMethod("UpdateSlot", BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(int), typeof(ItemStack) }, null);
                if (update == null) return false;
                update.Invoke(container, new object[] { idx, EmptyStack() });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Open has meaning only when Known is true.
        /// </summary>
        private readonly struct LockProbeResult
        {
            public LockProbeResult(bool known, bool open) { Known = known; Open = open; }
            public bool Known { get; }
            public bool Open { get; }
        }

        // LockManager first, then the legacy lockedTileEntities field. A failed probe is reported as
        // unknown, never as closed.
        private static LockProbeResult ProbeCrateLock(object tileEntity, object container)
        {
            // The lock manager is asked first, then the legacy field, and the first source that
            // answers decides.
            if (TryLockManagerProbe(container, out bool open)) return new LockProbeResult(true, open);
            if (TryLegacyLockField(tileEntity, container, out open)) return new LockProbeResult(true, open);
            // IsUserAccessing only counts when it reports the crate as open.
            if (TryUserAccessing(container, out open) && open) return new LockProbeResult(true, true);
            // When neither lock source answers and nobody is reported as accessing the crate, the
            // state is unknown, and both Read and Take refuse the crate.
            return new LockProbeResult(false, false);
        }

        private static bool TryLockManagerProbe(object target, out bool open)
        {
            open = false;
            try
            {
                // The LockManager type is looked up by its global name in the game's own assembly.
                Type lockManagerType = GameManager.Instance?.GetType().Assembly.GetType("LockManager");
                if (lockManagerType == null) return false;
                object manager = null;
                var instance = lockManagerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (instance != null) manager = instance.GetValue(null, null);
                // A public or non-public Instance property is tried first, then an _instance
                // field.
                if (manager == null) manager = lockManagerType.GetField("_instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                if (manager == null) return false;

                MethodInfo probe = null;
                foreach (MethodInfo candidate in lockManagerType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!string.Equals(candidate.Name, "IsLockedServer", StringComparison.Ordinal)) continue;
                    var parameters = candidate.GetParameters();
                    // Takes the first IsLockedServer overload whose first parameter accepts the
                    // container and whose second parameter type has a zero value in
                    // TryDefaultValue.
                    if (parameters.Length == 2 && parameters[0].ParameterType.IsInstanceOfType(target) && TryDefaultValue(parameters[1].ParameterType, out _)) { probe = candidate; break; }
                }
                if (probe == null) return false;
                if (!TryDefaultValue(probe.GetParameters()[1].ParameterType, out object defaultState)) return false;
                object value = probe.Invoke(manager, new[] { target, defaultState });
                if (!(value is bool)) return false;
                // A true result is read as the crate being open or in use.
                open = (bool)value;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Supplies a zero of the supported integer types, or of any enum; other types are not
        /// supported, so overloads that need them are skipped.
        /// </summary>
        private static bool TryDefaultValue(Type type, out object value)
        {
            if (type == typeof(ushort)) { value = (ushort)0; return true; }
            if (type == typeof(short)) { value = (short)0; return true; }
            if (type == typeof(uint)) { value = 0U; return true; }
            if (type == typeof(int)) { value = 0; return true; }
            if (type == typeof(byte)) { value = (byte)0; return true; }
            if (type.IsEnum) { value = Enum.ToObject(type, 0); return true; }
            value = null; return false;
        }

        private static bool TryLegacyLockField(object tileEntity, object container, out bool open)
        {
            open = false;
            try
            {
                GameManager manager = GameManager.Instance;
                if (manager == null) return false;
                FieldInfo field = manager.GetType().GetField(
                    "lockedTileEntities", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) return false;
                var dictionary = field.GetValue(manager) as IDictionary;
                if (dictionary == null) return false;
                // IDictionary.Contains checks keys, so the crate counts as open when either the
                // tile entity or the container is a key.
                open = dictionary.Contains(tileEntity) || dictionary.Contains(container);
                return true;
            }
            catch { return false; }
        }

        private static bool TryUserAccessing(object target, out bool open)
        {
            open = false;
            try
            {
                var isUserAccessing = target.GetType().GetMethod("IsUserAccessing",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                object value = isUserAccessing?.Invoke(target, null);
                // A missing method or a non-bool result means no answer.
                if (!(value is bool)) return false;
                open = (bool)value;
                return true;
            }
            catch { return false; }
        }

        // Fallback: scan a small cube around the predicted coordinate for a placed marketCrate, returning
        // the nearest one's real coords (or null).
        public static Vector3i? FindNearbyCrate(int clrIdx, int cx, int cy, int cz, int radius = 2)
        {
            try
            {
                var world = GameManager.Instance?.World;
                if (world == null) return null;
                // Distance is Manhattan and only a strictly smaller one replaces the best, so ties
                // keep the first hit in dx, dy, dz order from the negative corner; radius 2 checks
                // 125 positions, and a negative radius returns null.
                Vector3i? best = null; int bestDist = int.MaxValue;
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dy = -radius; dy <= radius; dy++)
                        for (int dz = -radius; dz <= radius; dz++)
                        {
                            int x = cx + dx, y = cy + dy, z = cz + dz;
                            var te = ResolveTileEntity(world, clrIdx, new Vector3i(x, y, z), out _);
                            if (te == null) continue;
                            string b = "";
                            try { b = te.blockValue.Block?.GetBlockName() ?? ""; } catch { }
                            // Only this block name counts, compared without regard to case.
                            if (!string.Equals(b, "cntRgMarketCrate", StringComparison.OrdinalIgnoreCase)) continue;
                            int d = Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz);
                            if (d < bestDist) { bestDist = d; best = new Vector3i(x, y, z); }
                        }
                return best;
            }
            catch { return null; }
        }

        // Resolves the tile entity's storage container through V3Compat.
        private static bool TryCastAsLootable(TileEntity entity, out object typed)
        {
            // The result is taken straight from V3Compat; Read and Take also reject a null
            // container.
            bool ok = V3Compat.TryGetStorageContainer(entity, out object container);
            typed = container;
            return ok;
        }

        // Internal item name: GetItemName, then ItemData.Name, then the same via a lookup by item id.
        private static string InternalName(ItemValue iv)
        {
            try { var n = iv.ItemClass?.GetItemName(); if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try { var n = (iv.ItemClass as XMLData.Item.ItemData)?.Name; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            try
            {
                int id = V3Compat.ItemType(iv);
                // The id lookup is tried only for ids above 0, with the same two name sources in
                // the same order.
                if (id > 0) { var ic = ItemClass.GetForId(id); var n = ic?.GetItemName(); if (!string.IsNullOrEmpty(n)) return n; n = (ic as XMLData.Item.ItemData)?.Name; if (!string.IsNullOrEmpty(n)) return n; }
            }
            catch { }
            return "";
        }

        // Engine base price (`ItemClass.EconomicValue`), rounded. 0 if unreadable.
        private static int ReadEconomicValue(ItemValue iv)
        {
            try
            {
                // The item's own class is preferred and the id lookup is used only when it is
                // missing.
                int id = V3Compat.ItemType(iv);
                var ic = iv.ItemClass ?? (id > 0 ? ItemClass.GetForId(id) : null);
                if (ic == null) return 0;
                float f = ic.EconomicValue;
                // Zero or negative values give 0; Math.Round rounds halves to even, so 2.5 becomes
                // 2 and 3.5 becomes 4.
                if (f > 0f) return (int)Math.Round(f);
            }
            catch { }
            return 0;
        }

        // Display name: GetLocalizedItemName, else GetItemName, else the internal name.
        private static string LocalizedName(ItemValue iv)
        {
            // Both methods are found by reflection, so a build that lacks one still works, and
            // empty strings fall through to the next source.
            try {
                var ic = iv.ItemClass;
                if (ic != null) {
                    var t = ic.GetType();
                    foreach (var nm in new[] { "GetLocalizedItemName", "GetItemName" }) {
                        try {
                            var m = t.GetMethod(nm, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                            var s = m?.Invoke(ic, null) as string;
                            if (!string.IsNullOrEmpty(s)) return s;
                        } catch { }
                    }
                }
            } catch { }
            return InternalName(iv);
        }
    }
}
