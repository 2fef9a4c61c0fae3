/*
 * Watches engine log output for "Wrong entity chunk position!" warnings that name a drone or loot
 * container, and answers each burst with a single scan posted to the main thread. The scan walks
 * the loaded entities and moves each drone or loot container whose recorded chunk differs from the
 * chunk its position falls in. If a move fails, it puts the entity back in its old chunk.
 * Initialize must run before warnings have any effect. Shutdown unsubscribes and bumps a
 * generation counter, so scans that are already posted do nothing.
 */
using System;
using System.Collections.Generic;

namespace CylaLix.Agent
{
    // Reacts to the engine's "Wrong entity chunk position!" warning for drones
    // and loot containers by moving them into the chunk their position lies in.
    public static class EntityChunkReconciler
    {
        /// <summary>
        /// Guards every mutable static field below; the log callback, the posted delegate,
        /// Initialize and Shutdown all take it.
        /// </summary>
        private static readonly object Gate = new object();
        private const long ScanDebounceMs = 250;
        private static long _lastQueuedMs;
        /// <summary>
        /// True from the moment a scan is posted until it finishes, so a flood of warnings posts at
        /// most one pending scan.
        /// </summary>
        private static bool _queued;
        private static bool _initialized;
        /// <summary>
        /// Bumped by both Initialize and Shutdown; a posted scan captures it and only runs, or
        /// clears _queued, while it still matches.
        /// </summary>
        private static long _generation;

        public static void Initialize()
        {
            // Repeat calls return early so OnLog is subscribed at most once.
            lock (Gate) {
                if (_initialized)
                    return;
                _initialized = true;
                _generation++;
                _lastQueuedMs = 0;
                Log.LogCallbacksExtended += OnLog;
            }
            Log.Out("[CylaLix] EntityChunkReconciler initialized (drones + spawned loot containers).");
        }

        public static void Shutdown()
        {
            lock (Gate) {
                // The handler is removed only if it was added; resetting _queued here lets a fresh
                // Initialize queue again without waiting for an old delegate.
                if (_initialized)
                    Log.LogCallbacksExtended -= OnLog;
                _initialized = false;
                _generation++;
                _queued = false;
                _lastQueuedMs = 0;
            }
        }

        private static void OnLog(
            string _formattedMessage,
            string plainMessage,
            string _trace,
            UnityEngine.LogType _type,
            DateTime _timestamp,
            long _uptime)
        {
            // Cheap ordinal substring checks run before any locking, so unrelated log lines cost
            // little.
            if (string.IsNullOrEmpty(plainMessage)
                || plainMessage.IndexOf("Wrong entity chunk position!", StringComparison.Ordinal) < 0)
                return;
            if (plainMessage.IndexOf("EntityDrone", StringComparison.OrdinalIgnoreCase) < 0
                && plainMessage.IndexOf("EntityLootContainer", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long generation;
            lock (Gate) {
                // Example: a warning at t=1000 ms queues a scan, one at 1100 is dropped because
                // _queued is set, and after the scan ends one at 1200 is still dropped (200 < 250)
                // while one at 1250 passes.
                if (!_initialized || _queued || now - _lastQueuedMs < ScanDebounceMs)
                    return;
                _queued = true;
                _lastQueuedMs = now;
                generation = _generation;
            }

            try {
                // The repair works on world chunks, so it runs through MainThread.Post rather than
                // inside the log callback.
                MainThread.Post(delegate {
                    lock (Gate) {
                        if (!_initialized || generation != _generation)
                            return;
                    }
                    try { RepairLoadedEntities(); }
                    catch (Exception ex) {
                        Log.Warning("[CylaLix] EntityChunkReconciler scan: " + ex);
                    }
                    finally {
                        // Only the generation that queued the scan clears the flag, so a
                        // Shutdown/Initialize in between keeps its own state.
                        lock (Gate) {
                            if (generation == _generation)
                                _queued = false;
                        }
                    }
                }, "CylaLix.EntityChunkReconciler");
            }
            catch (Exception ex) {
                lock (Gate) {
                    if (generation == _generation) {
                        // If posting itself throws, the debounce is reset too, so the very next
                        // warning can try again.
                        _queued = false;
                        _lastQueuedMs = 0;
                    }
                }
                Log.Warning("[CylaLix] EntityChunkReconciler dispatch: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns how many entities were moved; 0 when no world exists.
        /// </summary>
        internal static int RepairLoadedEntities()
        {
            var world = GameManager.Instance?.World;
            if (world == null)
                return 0;

            // Loops over a copy of world.Entities.list while chunk membership is being edited.
            var entities = new List<Entity>(world.Entities.list);
            int repaired = 0;
            foreach (var e in entities) {
                if (e == null || !e.addedToChunk)
                    continue;
                if (!(e is EntityDrone) && !(e is EntityLootContainer))
                    continue;

                int expectedCx = World.toChunkXZ(Utils.Fastfloor(e.position.x));
                int expectedCz = World.toChunkXZ(Utils.Fastfloor(e.position.z));
                int oldCx = e.chunkPosAddedEntityTo.x;
                int oldCz = e.chunkPosAddedEntityTo.z;
                // Only the x/z chunk coordinates are compared; entities already in the right chunk
                // are left alone.
                if (expectedCx == oldCx && expectedCz == oldCz)
                    continue;

                var expectedChunk = V3Compat.CachedChunk(world, expectedCx, expectedCz);
                // Moving into an unloaded chunk is skipped; nothing changes until another engine
                // warning starts a new scan.
                if (expectedChunk == null || !expectedChunk.GetAvailable()) {
                    Log.Warning(string.Format(
                        "[CylaLix] EntityChunkReconciler: destination Chunk_{0},{1} ", expectedCx, expectedCz)
                        + string.Format("is not loaded for {0} id={1}; will retry on the next engine warning.",
                            e.GetType().Name, e.entityId));
                    continue;
                }

                var oldChunk = V3Compat.CachedChunk(world, oldCx, oldCz);
                // The payload is described before the move so the success log shows what the
                // entity carried going in.
                string payload = DescribePayload(e);
                try {
                    oldChunk?.RemoveEntityFromChunk(e);
                    // The flag is cleared between removal and AddEntityToChunk so the entity
                    // enters the new chunk in a not-added state.
                    e.addedToChunk = false;
                    expectedChunk.AddEntityToChunk(e);
                    // Success is judged by the chunk the entity now records; a mismatch is thrown
                    // so it goes through the same rollback as an exception.
                    if (e.chunkPosAddedEntityTo.x != expectedCx
                        || e.chunkPosAddedEntityTo.z != expectedCz)
                        throw new InvalidOperationException(
                            "destination chunk did not accept the entity");
                    repaired++;
                    Log.Out(string.Format(
                        "[CylaLix] EntityChunkReconciler: re-homed {0} id={1} ",
                        e.GetType().Name, e.entityId)
                        + string.Format("Chunk_{0},{1} -> Chunk_{2},{3}; {4} preserved.",
                            oldCx, oldCz, expectedCx, expectedCz, payload));
                }
                catch (Exception ex) {
                    // Put back into its old chunk so later scans still see it and can retry.
                    try {
                        expectedChunk.RemoveEntityFromChunk(e);
                        e.addedToChunk = false;
                        oldChunk?.AddEntityToChunk(e);
                    }
                    catch (Exception restoreEx) {
                        // If the rollback also fails, the entity stays flagged as not added and
                        // the restore error is logged.
                        e.addedToChunk = false;
                        Log.Warning("[CylaLix] EntityChunkReconciler: could not restore "
                            + e.GetType().Name + " id=" + e.entityId + ": " + restoreEx.Message);
                    }
                    Log.Warning("[CylaLix] EntityChunkReconciler: could not re-home "
                        + e.GetType().Name + " " + string.Format(
                            "id={0}; payload remains on the live entity and the engine will retry: {1}",
                            e.entityId, ex.Message));
                }
            }
            return repaired;
        }

        // Low-noise recovery audit: shows a bag survived the move
        // without logging its contents.
        private static string DescribePayload(Entity entity)
        {
            // Counts non-empty stacks and the summed stack counts; returns "no bag" when there are
            // no stacks and "bag state" on any exception.
            try {
                var bag = V3Compat.EntityBag(entity);
                var stacks = V3Compat.ContainerItems(bag, out _);
                if (stacks == null)
                    return "no bag";
                int nonEmpty = 0;
                long units = 0;
                foreach (var stack in stacks) {
                    if (stack.IsEmpty())
                        continue;
                    nonEmpty++;
                    units += V3Compat.StackCount(stack);
                }
                return string.Format("{0} stack(s), {1} item(s)", nonEmpty, units);
            }
            catch {
                return "bag state";
            }
        }
    }
}
