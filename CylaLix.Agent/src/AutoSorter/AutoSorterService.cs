/*
 * Moves items out of a sorter container into nearby player storage that already holds the same
 * item type, working as a coroutine that spreads the work over frames. Enqueue checks a request,
 * marks its position in BusySources and starts a single worker. The worker drains the queue one
 * request at a time and steps ProcessRequest by hand so that errors can be caught. ProcessRequest
 * gathers candidate containers nearest first, checks each against locks, owners, claims and
 * passwords, and passes accepted pairs to TransferAtomic. TransferAtomic edits clones, checks item
 * totals, then writes both containers or restores them. Each request ends with one tooltip to the
 * requesting player, and positions reserved through TryReserveExternal are kept out of sorting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CylaLix.Agent;
using UnityEngine;

namespace AutoSorter
{
    internal static class AutoSorterService
    {
        /// <summary>
        /// Tag test for sources: only blocks carrying this tag can start a sort.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> SorterTag = FastTags<TagGroup.Global>.Parse("autosorter");
        /// <summary>
        /// Matches either tag and is used to exclude every sorter, including those tagged
        /// autosorterinsecure, as a target, so one sorter never fills another.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> AllSorterTags = FastTags<TagGroup.Global>.Parse("autosorter,autosorterinsecure");
        /// <summary>
        /// Pending requests in arrival order. Only the worker coroutine removes them, apart from
        /// Shutdown and CancelPending, which clear the queue.
        /// </summary>
        private static readonly Queue<SortRequest> Queue = new Queue<SortRequest>();
        /// <summary>
        /// Positions with a queued or running request. Enqueue adds a position and the worker
        /// removes it after the request ends, so a second request for the same inbox merges into
        /// the first.
        /// </summary>
        private static readonly HashSet<Vector3i> BusySources = new HashSet<Vector3i>();
        /// <summary>
        /// Positions reserved through TryReserveExternal. A sort will not be queued from one, and a
        /// reserved target is counted as in use and skipped.
        /// </summary>
        private static readonly HashSet<Vector3i> ExternalReservations = new HashSet<Vector3i>();
        /// <summary>
        /// The running ProcessQueue coroutine, or null when idle. Enqueue starts one only when this
        /// is null, so at most one worker exists.
        /// </summary>
        private static Coroutine worker;
        /// <summary>
        /// Set by Shutdown. After that, Enqueue ignores requests, the worker loop ends and
        /// IsCurrent rejects every request; nothing in this class clears it again.
        /// </summary>
        private static bool shuttingDown;

        /// <summary>
        /// False while no ConnectionManager instance exists.
        /// </summary>
        internal static bool IsServer
        {
            get
            {
                var manager = SingletonMonoBehaviour<ConnectionManager>.Instance;
                return manager != null && manager.IsServer;
            }
        }

        /// <summary>
        /// A position counts as busy if a sort owns it or another caller has reserved it.
        /// </summary>
        internal static bool IsBusy(Vector3i position)
        {
            return BusySources.Contains(position) || ExternalReservations.Contains(position);
        }

        /// <summary>
        /// Fails without changing anything if either set already holds the position, so a
        /// reservation cannot overlap a queued or running sort. A successful call should be paired
        /// with ReleaseExternal.
        /// </summary>
        internal static bool TryReserveExternal(Vector3i position)
        {
            if (BusySources.Contains(position) || ExternalReservations.Contains(position))
            {
                return false;
            }
            ExternalReservations.Add(position);
            return true;
        }

        /// <summary>
        /// Removing a position that is not reserved does nothing. BusySources is left alone.
        /// </summary>
        internal static void ReleaseExternal(Vector3i position)
        {
            ExternalReservations.Remove(position);
        }

        /// <summary>
        /// Accepts a request only for a live sorter whose current tile entity exposes this same
        /// storage object. playerId is kept only for the final tooltip, and a negative id gets
        /// none.
        /// </summary>
        internal static void Enqueue(TEFeatureStorage storage, int playerId)
        {
            AutoSorterConfig settings = AutoSorterSettings.Current;
            if (!settings.Enabled || storage == null || shuttingDown)
            {
                return;
            }

            BlockValue block = storage.blockValue;
            // A reserved inbox is not sorted. BusySources is checked further down, where the add
            // also merges duplicates.
            if (!IsSorter(block.Block) || ExternalReservations.Contains(storage.ToWorldPos()))
            {
                return;
            }

            Vector3i position = storage.ToWorldPos();
            GameManager manager = GameManager.Instance;
            World world = manager == null ? null : manager.World;
            if (world == null)
            {
                return;
            }

            TileEntity current = world.GetTileEntity(position);
            // The reference comparison drops a stale storage object left by a block that has since
            // been replaced at the same position.
            if (!TryGetContainer(current, out object container) || container != storage)
            {
                return;
            }

            // HashSet.Add returns false when the position is already present, so the duplicate is
            // dropped; the earlier request will sort whatever is in the inbox when it runs.
            if (!BusySources.Add(position))
            {
                Debug("Coalesced duplicate request at " + position + ".");
                return;
            }

            // The request captures the world, the tile entity and the settings instance. IsCurrent
            // compares these by reference, so reloaded settings or a new world make queued work
            // stop.
            Queue.Enqueue(new SortRequest(position, playerId, world, current, settings));
            if (worker == null)
            {
                worker = ThreadManager.StartCoroutine(ProcessQueue());
            }
        }

        /// <summary>
        /// Stops all work and also drops external reservations. The shuttingDown flag keeps later
        /// Enqueue calls from queuing anything.
        /// </summary>
        internal static void Shutdown()
        {
            shuttingDown = true;
            Queue.Clear();
            BusySources.Clear();
            ExternalReservations.Clear();
            if (worker != null)
            {
                ThreadManager.StopCoroutine(worker);
                worker = null;
            }
        }

        /// <summary>
        /// Runs on the main thread, where the queue is used. It cancels nothing while the current
        /// settings are enabled. When sorting has been disabled it drops pending and running work
        /// but, unlike Shutdown, keeps external reservations.
        /// </summary>
        internal static void CancelPending()
        {
            MainThread.Run(() =>
            {
                if (AutoSorterSettings.Current.Enabled)
                {
                    return;
                }
                Queue.Clear();
                BusySources.Clear();
                if (worker != null)
                {
                    ThreadManager.StopCoroutine(worker);
                    worker = null;
                }
            });
        }

        /// <summary>
        /// Handles one request per pass. A request that throws is logged and recorded in its
        /// result, and the loop then moves on to the next request.
        /// </summary>
        private static System.Collections.IEnumerator ProcessQueue()
        {
            while (!shuttingDown && Queue.Count > 0)
            {
                SortRequest request = Queue.Dequeue();
                SortResult result = new SortResult();
                // Waits one frame before each request, so back-to-back requests do not run in the
                // same frame.
                yield return null;
                // C# forbids yield return inside a try block that has a catch clause. The
                // request's iterator is therefore advanced by hand inside try, and each step it
                // produces is yielded outside.
                System.Collections.IEnumerator operation = ProcessRequest(request, result);
                while (true)
                {
                    object step = null;
                    bool hasStep;
                    try
                    {
                        hasStep = operation.MoveNext();
                        if (hasStep)
                        {
                            step = operation.Current;
                        }
                    }
                    catch (Exception error)
                    {
                        result.Error = true;
                        // A restoration failure is reported apart from other errors, because the
                        // container contents may then differ from both their before and after
                        // states.
                        result.CustodyUncertain = error is TransferRestorationException;
                        Log.Error("[AutoSorter] Sort failed at " + request.Position + ": " + error);
                        // The rest of the failed request is abandoned. Items already moved into
                        // earlier containers stay there.
                        break;
                    }
                    if (!hasStep)
                    {
                        break;
                    }
                    yield return step;
                }
                // The position is released whatever the outcome, so a failed sort does not block
                // later requests for that inbox.
                BusySources.Remove(request.Position);
                try
                {
                    Notify(request, result);
                }
                catch (Exception error)
                {
                    Log.Warning("[AutoSorter] Could not notify player " + request.PlayerId + ": " + error.Message);
                }
                // One more frame passes before the next request is taken.
                yield return null;
            }
            // Reached when the queue is empty or shutdown begins. Clearing the field lets the next
            // Enqueue start a new worker.
            worker = null;
        }

        /// <summary>
        /// Each yield gives up the frame. After every yield, and before each candidate, the request
        /// is checked again, because the world can change between frames.
        /// </summary>
        private static System.Collections.IEnumerator ProcessRequest(SortRequest request, SortResult result)
        {
            if (!IsCurrent(request))
            {
                yield break;
            }

            GameManager gameManager = GameManager.Instance;
            World world = request.World;
            TileEntity sourceEntity = request.Source;
            if (!TryGetContainer(sourceEntity, out object sourceContainer))
            {
                yield break;
            }

            BlockValue sourceBlock = sourceEntity.blockValue;
            if (!IsSorter(sourceBlock.Block))
            {
                yield break;
            }

            // If NativeStorageLock reports the inbox busy, nothing is moved and SourceInUse
            // selects the "inbox still in use" message.
            if (NativeStorageLock.IsBusy(sourceContainer))
            {
                result.SourceInUse = true;
                yield break;
            }

            AutoSorterConfig settings = request.Settings;
            // Stops before the costly candidate search when every slot is empty or locked.
            if (!HasMovableItem(sourceContainer))
            {
                yield break;
            }

            ClaimRecord sourceClaim = default(ClaimRecord);
            // The claim lookup runs only when PreventCrossClaimTransfers is on. If the source lies
            // inside no claim, sourceHasClaim is false and no claim limit applies to targets.
            bool sourceHasClaim = settings.PreventCrossClaimTransfers && TryFindClaimContaining(world, request.Position, out sourceClaim);
            List<Candidate> candidates = FindCandidates(world, request.Position, settings);
            result.Candidates = candidates.Count;
            int processedThisFrame = 0;
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                // SourceRemoved is set only when the tile entity at the position is no longer the
                // recorded one, not when the stop was caused by a settings reload or a world
                // change.
                if (!IsCurrent(request))
                {
                    result.SourceRemoved = !ReferenceEquals(world.GetTileEntity(request.Position), sourceEntity);
                    break;
                }
                Candidate candidate = candidates[candidateIndex];
                // With ContainersPerFrame = 4, four candidates are inspected, then the loop yields
                // a frame and resets the counter. A value of 0 or less yields before every
                // candidate. After the yield, the request and the inbox are checked again.
                if (processedThisFrame >= settings.ContainersPerFrame)
                {
                    processedThisFrame = 0;
                    yield return null;
                    if (!IsCurrent(request))
                    {
                        break;
                    }
                    if (NativeStorageLock.IsBusy(sourceContainer))
                    {
                        result.SourceInUse = true;
                        break;
                    }
                }

                // Reserved targets are counted as in use and do not use up the per-frame budget.
                if (ExternalReservations.Contains(candidate.Position))
                {
                    result.InUse++;
                    continue;
                }
                processedThisFrame++;
                // The target is read again because the candidate list was built before any yield;
                // the block may since have been replaced or lost its storage.
                TileEntity targetEntity = world.GetTileEntity(candidate.Position);
                if (!TryGetContainer(targetEntity, out object targetContainer) || !V3Compat.ContainerBool(targetContainer, "bPlayerStorage", out bool hasPlayerStorage) || !hasPlayerStorage)
                {
                    continue;
                }
                BlockValue targetBlock = targetEntity.blockValue;
                if (IsAnySorter(targetBlock.Block))
                {
                    continue;
                }
                if (NativeStorageLock.IsBusy(targetContainer))
                {
                    result.InUse++;
                    continue;
                }
                // Requires both owners to match or to be mutual allies. A failure counts toward
                // SecurityRejected.
                if (settings.RequireOwnerOrMutualAlly && !OwnersAreCompatible(gameManager, sourceEntity, targetEntity))
                {
                    result.SecurityRejected++;
                    continue;
                }
                // Claim bounds test x and z only, so a target above or below the claim area still
                // passes.
                if (sourceHasClaim && !sourceClaim.Contains(candidate.Position))
                {
                    result.SecurityRejected++;
                    continue;
                }
                // With strict lock matching, the lock states must agree and, when locked, so must
                // the passwords.
                if (settings.StrictLockMatching && !LocksAreCompatible(sourceEntity, targetEntity))
                {
                    result.SecurityRejected++;
                    continue;
                }

                // Counts only containers that actually received items; zero means nothing fitted.
                int moved = TransferAtomic(sourceEntity, sourceContainer, targetEntity, targetContainer);
                if (moved > 0)
                {
                    result.ItemsMoved += moved;
                    result.ContainersChanged++;
                }
            }
        }

        /// <summary>
        /// Returns player storage near the source, nearest first. Sorters and the source itself are
        /// left out.
        /// </summary>
        private static List<Candidate> FindCandidates(World world, Vector3i source, AutoSorterConfig settings)
        {
            List<Candidate> candidates = new List<Candidate>();
            // Arithmetic shift by 4 divides by 16 rounding down. Source x = 100 with range 20
            // gives (80 >> 4) = 5 to (120 >> 4) = 7, so chunk columns 5 to 7 are scanned; x = -1
            // falls in chunk -1.
            int minChunkX = (source.x - settings.HorizontalRange) >> 4;
            int maxChunkX = (source.x + settings.HorizontalRange) >> 4;
            int minChunkZ = (source.z - settings.HorizontalRange) >> 4;
            int maxChunkZ = (source.z + settings.HorizontalRange) >> 4;
            // A negative VerticalRange removes the vertical limit (0 to 253). Otherwise, y = 60
            // with range 10 gives 50 to 70, clamped to 0 to 253.
            int minY = settings.VerticalRange >= 0 ? Math.Max(0, source.y - settings.VerticalRange) : 0;
            int maxY = settings.VerticalRange < 0 ? 253 : Math.Min(253, source.y + settings.VerticalRange);

            for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
            {
                for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                {
                    // Chunks the cache does not hold are skipped, so storage in those chunks is
                    // not considered.
                    Chunk chunk = V3Compat.CachedChunk(world, chunkX, chunkZ);
                    if (chunk == null)
                    {
                        continue;
                    }
                    List<TileEntity> tileEntities = chunk.GetTileEntities().list;
                    for (int entityIndex = 0; entityIndex < tileEntities.Count; entityIndex++)
                    {
                        TileEntity entity = tileEntities[entityIndex];
                        if (entity == null)
                        {
                            continue;
                        }
                        Vector3i position = entity.ToWorldPos();
                        // The horizontal test is a square (each axis within range), not a circle.
                        // Corner containers are kept, and the sort below still puts them last.
                        if (position == source || Math.Abs(position.x - source.x) > settings.HorizontalRange || Math.Abs(position.z - source.z) > settings.HorizontalRange || position.y < minY || position.y > maxY)
                        {
                            continue;
                        }
                        if (!TryGetContainer(entity, out object container) || !V3Compat.ContainerBool(container, "bPlayerStorage", out bool hasPlayerStorage) || !hasPlayerStorage)
                        {
                            continue;
                        }
                        BlockValue block = entity.blockValue;
                        if (IsAnySorter(block.Block))
                        {
                            continue;
                        }
                        // The offsets are squared in long so the sum of squares cannot overflow
                        // int for wide ranges.
                        long dx = position.x - source.x;
                        long dy = position.y - source.y;
                        long dz = position.z - source.z;
                        candidates.Add(new Candidate(position, dx * dx + dy * dy + dz * dz));
                    }
                }
            }
            // Sorting makes the nearest containers receive items first.
            candidates.Sort(Candidate.Compare);
            return candidates;
        }

        /// <summary>
        /// Either both containers get the new contents or both get their original arrays back. A
        /// failed restore raises TransferRestorationException, which tells the worker the contents
        /// are uncertain.
        /// </summary>
        private static int TransferAtomic(TileEntity sourceEntity, object source, TileEntity targetEntity, object target)
        {
            bool readSource, readTarget;
            ItemStack[] sourceOriginal = V3Compat.ContainerItems(source, out readSource);
            ItemStack[] targetOriginal = V3Compat.ContainerItems(target, out readTarget);
            if (!readSource || !readTarget || sourceOriginal == null || targetOriginal == null)
            {
                return 0;
            }

            // All work happens on clones, so the live containers are untouched until the grids are
            // written.
            ItemStack[] sourceItems = ItemStack.Clone(sourceOriginal);
            ItemStack[] targetItems = ItemStack.Clone(targetOriginal);
            // Per-type totals across both containers. Items only move between the two arrays, so
            // the totals must be equal afterwards.
            Dictionary<int, long> before = CountItems(sourceItems, targetItems);
            int moved = TransferItems(sourceItems, V3Compat.ContainerSlotLocks(source), targetItems, V3Compat.ContainerSlotLocks(target));
            // Nothing is written and nothing is marked modified when no item moved.
            if (moved <= 0)
            {
                return 0;
            }

            Dictionary<int, long> after = CountItems(sourceItems, targetItems);
            // Thrown before any write, so a failed check leaves both containers unchanged.
            if (!CountsMatch(before, after))
            {
                throw new InvalidOperationException("Item conservation check failed.");
            }
            try
            {
                // If the source write succeeds and the target write fails, the catch block below
                // restores both.
                if (!V3Compat.SetContainerItems(source, sourceItems) || !V3Compat.SetContainerItems(target, targetItems))
                {
                    throw new InvalidOperationException("Container grid rejected updated items.");
                }
                sourceEntity.SetModified();
                targetEntity.SetModified();
                return moved;
            }
            catch (Exception error)
            {
                // Both restores are attempted, even if the first one fails, so that as much
                // original content as possible is put back.
                bool sourceRestored = V3Compat.SetContainerItems(source, sourceOriginal);
                bool targetRestored = V3Compat.SetContainerItems(target, targetOriginal);
                if (!sourceRestored || !targetRestored)
                {
                    // Carries the original failure as the cause. ProcessQueue checks for this type
                    // to set CustodyUncertain.
                    throw new TransferRestorationException(sourceEntity.ToWorldPos(), targetEntity.ToWorldPos(), sourceRestored, targetRestored, error);
                }
                sourceEntity.SetModified();
                targetEntity.SetModified();
                // After a confirmed restore, the original error is rethrown and reported as a
                // plain sort error.
                throw;
            }
        }

        /// <summary>
        /// Moves unlocked source stacks only into containers that already hold the same item type.
        /// Stacks are first topped up, then any leftover goes to one empty slot. Both arrays are
        /// changed in place, and the return value is the number of items moved.
        /// </summary>
        internal static int TransferItems(ItemStack[] source, PackedBoolArray sourceLocks, ItemStack[] target, PackedBoolArray targetLocks)
        {
            int moved = 0;
            for (int sourceIndex = 0; sourceIndex < source.Length; sourceIndex++)
            {
                ItemStack sourceStack = source[sourceIndex];
                if (sourceStack == null || sourceStack.IsEmpty() || IsSlotLocked(sourceLocks, sourceIndex))
                {
                    continue;
                }
                int itemType = V3Compat.ItemType(V3Compat.StackItem(sourceStack));
                // This presence check scans every target slot, locked ones included, and compares
                // item type only.
                bool destinationHasSameItem = false;
                for (int i = 0; i < target.Length; i++)
                {
                    ItemStack stack = target[i];
                    if (stack != null && !stack.IsEmpty() && V3Compat.ItemType(V3Compat.StackItem(stack)) == itemType)
                    {
                        destinationHasSameItem = true;
                        break;
                    }
                }
                if (!destinationHasSameItem)
                {
                    continue;
                }
                // Stops as soon as the source stack is used up.
                for (int targetIndex = 0; targetIndex < target.Length && V3Compat.StackCount(sourceStack) > 0; targetIndex++)
                {
                    if (IsSlotLocked(targetLocks, targetIndex))
                    {
                        continue;
                    }
                    ItemStack targetStack = target[targetIndex];
                    // CanStackPartly reports how many items can be merged. For example, if it
                    // reports 20 for a 30-item stack, the target grows by 20 and 10 remain for the
                    // empty-slot step.
                    if (targetStack == null || targetStack.IsEmpty() || !AutoSorterNativeCompat.CanStackPartly(targetStack, sourceStack, V3Compat.StackCount(sourceStack), out int merged))
                    {
                        continue;
                    }
                    V3Compat.SetStackCount(targetStack, V3Compat.StackCount(targetStack) + merged);
                    V3Compat.SetStackCount(sourceStack, V3Compat.StackCount(sourceStack) - merged);
                    moved += merged;
                }
                if (V3Compat.StackCount(sourceStack) > 0)
                {
                    // The leftover is placed whole in the first unlocked empty slot. If there is
                    // none, it stays in the source.
                    int emptyTarget = FindUnlockedEmptySlot(target, targetLocks);
                    if (emptyTarget >= 0)
                    {
                        int remaining = V3Compat.StackCount(sourceStack);
                        // The target gets a clone and the source slot is replaced with an empty
                        // stack, so the two arrays never share one ItemStack object.
                        target[emptyTarget] = sourceStack.Clone();
                        source[sourceIndex] = V3Compat.EmptyStack();
                        moved += remaining;
                    }
                }
                // A stack fully merged into existing targets is replaced with an empty stack.
                if (V3Compat.StackCount(sourceStack) <= 0)
                {
                    source[sourceIndex] = V3Compat.EmptyStack();
                }
            }
            return moved;
        }

        /// <summary>
        /// Returns -1 when every slot is locked or filled.
        /// </summary>
        private static int FindUnlockedEmptySlot(ItemStack[] items, PackedBoolArray locks)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (!IsSlotLocked(locks, i) && (items[i] == null || items[i].IsEmpty()))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True if any slot holds a non-empty, unlocked stack. A container that cannot be read
        /// counts as having nothing movable.
        /// </summary>
        private static bool HasMovableItem(object container)
        {
            bool readContainer;
            ItemStack[] items = V3Compat.ContainerItems(container, out readContainer);
            if (!readContainer || items == null)
            {
                return false;
            }
            PackedBoolArray locks = V3Compat.ContainerSlotLocks(container);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null && !items[i].IsEmpty() && !IsSlotLocked(locks, i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing lock array, or one shorter than the grid, leaves the extra slots unlocked.
        /// </summary>
        private static bool IsSlotLocked(PackedBoolArray locks, int index)
        {
            return locks != null && index < locks.Length && locks[index];
        }

        /// <summary>
        /// Totals every item type in both arrays together, summed as long.
        /// </summary>
        private static Dictionary<int, long> CountItems(ItemStack[] first, ItemStack[] second)
        {
            Dictionary<int, long> counts = new Dictionary<int, long>();
            AddCounts(counts, first);
            AddCounts(counts, second);
            return counts;
        }

        private static void AddCounts(Dictionary<int, long> counts, ItemStack[] items)
        {
            foreach (ItemStack stack in items)
            {
                if (stack == null || stack.IsEmpty())
                {
                    continue;
                }
                int itemType = V3Compat.ItemType(V3Compat.StackItem(stack));
                long current;
                counts.TryGetValue(itemType, out current);
                counts[itemType] = current + V3Compat.StackCount(stack);
            }
        }

        /// <summary>
        /// Equal key counts, plus every key in first matching in second, means the two maps are
        /// identical.
        /// </summary>
        private static bool CountsMatch(Dictionary<int, long> first, Dictionary<int, long> second)
        {
            if (first.Count != second.Count)
            {
                return false;
            }
            foreach (KeyValuePair<int, long> pair in first)
            {
                long value;
                if (!second.TryGetValue(pair.Key, out value) || value != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlocked only matches unlocked. A locked source needs a locked target, and both must
        /// have passwords that PasswordsMatch accepts. An unlocked source never feeds a locked
        /// target.
        /// </summary>
        private static bool LocksAreCompatible(TileEntity source, TileEntity target)
        {
            ILockable sourceLock;
            bool hasSourceLock = TryGetLock(source, out sourceLock);
            ILockable targetLock;
            bool hasTargetLock = TryGetLock(target, out targetLock);
            bool sourceLocked = hasSourceLock && sourceLock.IsLocked();
            bool targetLocked = hasTargetLock && targetLock.IsLocked();
            if (!sourceLocked)
            {
                return !targetLocked;
            }
            return targetLocked && sourceLock.HasPassword() && targetLock.HasPassword() && AutoSorterNativeCompat.PasswordsMatch(sourceLock, targetLock);
        }

        /// <summary>
        /// Entities that are not composites have no owner here and are rejected. Different owners
        /// pass only if AreMutualAllies accepts their persistent data.
        /// </summary>
        private static bool OwnersAreCompatible(GameManager gameManager, TileEntity source, TileEntity target)
        {
            TileEntityComposite sourceComposite = source as TileEntityComposite;
            TileEntityComposite targetComposite = target as TileEntityComposite;
            PlatformUserIdentifierAbs sourceOwner = sourceComposite == null ? null : sourceComposite.Owner;
            PlatformUserIdentifierAbs targetOwner = targetComposite == null ? null : targetComposite.Owner;
            if (sourceOwner == null || targetOwner == null)
            {
                return false;
            }
            if (sourceOwner.Equals(targetOwner))
            {
                return true;
            }
            if (gameManager.persistentPlayers == null)
            {
                return false;
            }
            PersistentPlayerData sourceData = gameManager.persistentPlayers.GetPlayerData(sourceOwner);
            PersistentPlayerData targetData = gameManager.persistentPlayers.GetPlayerData(targetOwner);
            return AutoSorterNativeCompat.AreMutualAllies(sourceData, targetData);
        }

        /// <summary>
        /// Goes through every persistent player whose land protection is valid, and the first claim
        /// containing the position wins. Overlapping claims are therefore decided by iteration
        /// order.
        /// </summary>
        private static bool TryFindClaimContaining(World world, Vector3i position, out ClaimRecord claim)
        {
            claim = default(ClaimRecord);
            GameManager gameManager = GameManager.Instance;
            if (gameManager == null || gameManager.persistentPlayers == null)
            {
                return false;
            }
            int configuredSize = GameStats.GetInt(EnumGameStats.LandClaimSize);
            // An odd size drops to the even size below it before halving: size 41 gives 40 / 2 =
            // 20, and size 40 also gives 20.
            int fallbackRadius = (configuredSize % 2 == 1 ? configuredSize - 1 : configuredSize) / 2;
            foreach (KeyValuePair<PlatformUserIdentifierAbs, PersistentPlayerData> entry in gameManager.persistentPlayers.Players)
            {
                if (!world.IsLandProtectionValidForPlayer(entry.Value))
                {
                    continue;
                }
                foreach (Vector3i claimBlock in entry.Value.GetLandProtectionBlocks())
                {
                    Vector3i minimum, maximum;
                    // Uses the optional adapter's bounds when it supplies them. Otherwise a square
                    // of fallbackRadius around the claim block is used.
                    ClaimRecord candidate = SmartClaimCompatibility.TryGetBounds(world, claimBlock, out minimum, out maximum)
                        ? new ClaimRecord(minimum, maximum)
                        : new ClaimRecord(claimBlock, fallbackRadius);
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
        /// A null entity gives false with container set to null.
        /// </summary>
        private static bool TryGetContainer(TileEntity entity, out object container)
        {
            container = null;
            return entity != null && V3Compat.TryGetStorageContainer(entity, out container);
        }

        /// <summary>
        /// Composite entities expose their lock as a TEFeatureLockable feature, while other
        /// entities are tested as ILockable directly.
        /// </summary>
        private static bool TryGetLock(TileEntity entity, out ILockable lockable)
        {
            lockable = null;
            if (entity == null)
            {
                return false;
            }
            TileEntityComposite composite = entity as TileEntityComposite;
            if (composite != null)
            {
                lockable = composite.GetFeature<TEFeatureLockable>();
            }
            else
            {
                lockable = entity as ILockable;
            }
            return lockable != null;
        }

        private static bool IsSorter(Block block)
        {
            return block != null && block.Tags.Test_AnySet(SorterTag);
        }

        private static bool IsAnySorter(Block block)
        {
            return block != null && block.Tags.Test_AnySet(AllSorterTags);
        }

        /// <summary>
        /// Nothing is shown if the settings or the world changed after the request was made.
        /// </summary>
        private static void Notify(SortRequest request, SortResult result)
        {
            AutoSorterConfig settings = request.Settings;
            GameManager gameManager = GameManager.Instance;
            if (!ReferenceEquals(settings, AutoSorterSettings.Current) || gameManager == null || !ReferenceEquals(request.World, gameManager.World))
            {
                return;
            }
            if (settings.NotifyPlayer && request.PlayerId >= 0)
            {
                EntityPlayer player = request.World.GetEntity(request.PlayerId) as EntityPlayer;
                if (player != null)
                {
                    string message;
                    // The first matching case wins, so an uncertain restore outranks a plain
                    // error, which outranks in-use, removed and no-match.
                    if (result.CustodyUncertain)
                    {
                        message = "AutoSorter stopped because container restoration was not confirmed. Review both containers and the server log before retrying.";
                    }
                    else if (result.Error)
                    {
                        message = "AutoSorter encountered an error. Check storage and the server log before retrying.";
                    }
                    else if (result.SourceInUse)
                    {
                        message = "AutoSorter paused because the inbox is still in use.";
                    }
                    else if (result.SourceRemoved)
                    {
                        message = "AutoSorter stopped because the source block was removed.";
                    }
                    else if (result.ItemsMoved <= 0)
                    {
                        message = "AutoSorter found no matching available storage.";
                    }
                    else
                    {
                        // Moving 1 item into 3 containers reads "moved 1 item into 3 containers".
                        message = string.Format("AutoSorter moved {0} item{1} into {2} container{3}.", result.ItemsMoved, result.ItemsMoved == 1 ? string.Empty : "s", result.ContainersChanged, result.ContainersChanged == 1 ? string.Empty : "s");
                    }
                    GameManager.ShowTooltipMP(player, message, string.Empty);
                    // The counters for candidates, security rejections and in-use targets appear
                    // only in this debug line.
                    Debug(request.Position + ": " + message + " candidates=" + result.Candidates + " securityRejected=" + result.SecurityRejected + " inUse=" + result.InUse);
                }
            }
        }

        private static void Debug(string message)
        {
            if (AutoSorterSettings.Current.DebugLogging)
            {
                Log.Out("[AutoSorter] DEBUG: " + message);
            }
        }

        /// <summary>
        /// A request is current only while there is no shutdown, its settings are enabled and still
        /// the live instance, the world is unchanged, and the same tile entity object still sits at
        /// its position.
        /// </summary>
        private static bool IsCurrent(SortRequest request)
        {
            GameManager manager = GameManager.Instance;
            return !shuttingDown && request.Settings.Enabled && ReferenceEquals(request.Settings, AutoSorterSettings.Current) && manager != null && ReferenceEquals(request.World, manager.World) && ReferenceEquals(request.World.GetTileEntity(request.Position), request.Source);
        }

        /// <summary>
        /// Holds what was true when the request was queued. IsCurrent compares these fields by
        /// reference.
        /// </summary>
        private sealed class SortRequest
        {
            internal readonly Vector3i Position;
            internal readonly int PlayerId; internal readonly World World; internal readonly TileEntity Source; internal readonly AutoSorterConfig Settings;
            internal SortRequest(Vector3i position, int playerId, World world, TileEntity source, AutoSorterConfig settings)
            {
                Position = position; PlayerId = playerId; World = world; Source = source; Settings = settings;
            }
        }

        /// <summary>
        /// Counters and flags gathered during one request and read only by Notify.
        /// </summary>
        private sealed class SortResult
        {
            internal int Candidates; internal int ContainersChanged; internal int ItemsMoved; internal int SecurityRejected; internal int InUse;
            internal bool Error; internal bool CustodyUncertain; internal bool SourceInUse; internal bool SourceRemoved;
        }

        /// <summary>
        /// Its message records which sides were restored, for the server log.
        /// </summary>
        private sealed class TransferRestorationException : InvalidOperationException
        {
            internal TransferRestorationException(Vector3i sourcePosition, Vector3i targetPosition, bool sourceRestored, bool targetRestored, Exception cause)
                : base("Container update failed and rollback was not confirmed: source=" + sourcePosition + ", sourceRestored=" + sourceRestored + ", target=" + targetPosition + ", targetRestored=" + targetRestored + ".", cause) { }
        }

        /// <summary>
        /// Holds a container position and its squared distance from the source.
        /// </summary>
        private sealed class Candidate
        {
            internal readonly Vector3i Position;
            internal readonly long DistanceSquared;
            internal Candidate(Vector3i position, long distanceSquared) { Position = position; DistanceSquared = distanceSquared; }
            /// <summary>
            /// Ties in distance are broken by x, then y, then z, so containers at equal distance
            /// always come in the same order.
            /// </summary>
            internal static int Compare(Candidate left, Candidate right)
            {
                int result = left.DistanceSquared.CompareTo(right.DistanceSquared);
                if (result != 0) return result;
                result = left.Position.x.CompareTo(right.Position.x);
                if (result != 0) return result;
                result = left.Position.y.CompareTo(right.Position.y);
                return result != 0 ? result : left.Position.z.CompareTo(right.Position.z);
            }
        }

        /// <summary>
        /// A horizontal box. The center constructor keeps the center's y, and Contains ignores y
        /// entirely.
        /// </summary>
        private struct ClaimRecord
        {
            private readonly Vector3i minimum; private readonly Vector3i maximum;
            internal ClaimRecord(Vector3i center, int radius)
            {
                minimum = new Vector3i(center.x - radius, center.y, center.z - radius);
                maximum = new Vector3i(center.x + radius, center.y, center.z + radius);
            }
            internal ClaimRecord(Vector3i minimum, Vector3i maximum) { this.minimum = minimum; this.maximum = maximum; }
            internal bool Contains(Vector3i position) { return position.x >= minimum.x && position.x <= maximum.x && position.z >= minimum.z && position.z <= maximum.z; }
        }

        /// <summary>
        /// Looks up an optional claim-bounds API by type name in the loaded assemblies, once, when
        /// this class is first used.
        /// </summary>
        private static class SmartClaimCompatibility
        {
            private delegate bool TryGetBoundsDelegate(World world, Vector3i claimBlock, out Vector3i minimum, out Vector3i maximum);
            private static readonly TryGetBoundsDelegate TryGetBoundsMethod = ResolveAdapter();

            internal static bool TryGetBounds(World world, Vector3i claimBlock, out Vector3i minimum, out Vector3i maximum)
            {
                minimum = default(Vector3i); maximum = default(Vector3i);
                // No adapter means false, and the caller falls back to the square radius.
                if (TryGetBoundsMethod == null) return false;
                try { return TryGetBoundsMethod(world, claimBlock, out minimum, out maximum); }
                catch (Exception error)
                {
                    // An adapter error is logged and treated as "no bounds", so the fallback
                    // applies.
                    Log.Warning("[AutoSorter] SmartClaim bounds lookup failed; using normal claim bounds: " + error.Message);
                    return false;
                }
            }

            /// <summary>
            /// The first assembly that defines the type is used. The method must be public, static,
            /// and match the exact parameters, with two by-ref Vector3i outputs; otherwise null is
            /// returned.
            /// </summary>
            private static TryGetBoundsDelegate ResolveAdapter()
            {
                Type type = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType("RenteTia.SmartClaim.SmartClaimApi", false);
                    if (type != null) break;
                }
                if (type == null) return null;
                MethodInfo method = type.GetMethod("TryGetClaimBounds", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(World), typeof(Vector3i), typeof(Vector3i).MakeByRefType(), typeof(Vector3i).MakeByRefType() }, null);
                if (method == null) return null;
                Log.Out("[AutoSorter] SmartClaim compatibility enabled.");
                return (TryGetBoundsDelegate)Delegate.CreateDelegate(typeof(TryGetBoundsDelegate), method);
            }
        }
    }
}
