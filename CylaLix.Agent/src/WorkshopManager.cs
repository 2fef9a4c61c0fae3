/*
 * Runs bounded block edits ("pad", "flatten", "fill", "replace") on a box of world coordinates,
 * and also runs one background chunk-load job that callers start and then poll. Preview validates
 * the request, can shift its Y range onto sampled terrain, and reports nearby players and whether
 * the chunks are loaded. Apply reruns Preview, exports a prefab snapshot for Undo, then writes
 * changed blocks in batches and saves the world. The *WithChunkLoad wrappers have
 * ChunkObserverLoader prepare the area first and run the edit through MainThread.Run. Job state is
 * one shared field guarded by ChunkLoadGate, and callers only receive copies of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    internal static class WorkshopManager
    {
        /// <summary>
        /// Limit for each box side, for the box volume and for a request's MaxBlocks in Validate.
        /// </summary>
        private const int HardCap = 32768;
        /// <summary>
        /// Most chunks one load job may cover; also used as the maximum length of JobId and
        /// OperationId.
        /// </summary>
        private const int ChunkLoadCap = 64;
        /// <summary>
        /// Passed unchanged to every ChunkObserverLoader.LoadAreaAsync call, together with
        /// ChunkLoadCap and the timeout.
        /// </summary>
        private const int ObserverCap = 12;
        private const int ChunkLoadTimeoutSeconds = 20;
        /// <summary>
        /// Every read and write of chunkLoadState happens under this lock, including progress
        /// updates from the background task.
        /// </summary>
        private static readonly object ChunkLoadGate = new object();
        /// <summary>
        /// Only the most recent job is tracked; starting a new job replaces this object, so an
        /// older job's id stops matching.
        /// </summary>
        private static WorkshopChunkLoadResponse chunkLoadState = new WorkshopChunkLoadResponse();

        /// <summary>
        /// Validates the id, rejects a second concurrent job, checks the chunk count, then marks
        /// the job running and starts RunChunkLoad without awaiting it.
        /// </summary>
        public static WorkshopChunkLoadResponse StartChunkLoad(WorkshopChunkLoadRequest request)
        {
            if (!ValidChunkLoadJob(request))
                return new WorkshopChunkLoadResponse { JobId = request?.JobId ?? "", Status = "error", Error = "Invalid chunk-load request." };
            lock (ChunkLoadGate)
            {
                if (chunkLoadState.Status == "running")
                {
                    // A repeat start for the job that is already running returns its current state
                    // instead of launching a second load, so the call can be retried.
                    if (chunkLoadState.JobId == request.JobId) return CopyChunkLoadState();
                    return new WorkshopChunkLoadResponse { JobId = request.JobId, Status = "busy", Error = "Another Workshop chunk-load job is already running." };
                }
                // Example: X from -1 to 40 spans chunks -1..2 (4 chunks) and Z from 0 to 15 spans
                // 1 chunk, so total is 4.
                long total = ChunkCount(request.X1, request.Z1, request.X2, request.Z2);
                // ChunkCount returns long.MaxValue for over-wide spans; it lands here and is
                // reported as int.MaxValue.
                if (total <= 0 || total > ChunkLoadCap)
                    return new WorkshopChunkLoadResponse { JobId = request.JobId, Status = "error", TotalChunks = total > int.MaxValue ? int.MaxValue : (int)total, Error = "Selected area exceeds the " + ChunkLoadCap + "-chunk loader limit." };
                // The state is marked running before the task starts, so a status poll right after
                // this call already sees the job. A finished job, ready or error, is simply
                // replaced.
                chunkLoadState = new WorkshopChunkLoadResponse { Ok = true, JobId = request.JobId, Status = "running", TotalChunks = (int)total };
                // Not awaited; RunChunkLoad records its own outcome, exceptions included, in
                // chunkLoadState.
                Task.Run(() => RunChunkLoad(request));
                return CopyChunkLoadState();
            }
        }

        public static WorkshopChunkLoadResponse ChunkLoadStatus(WorkshopChunkLoadRequest request)
        {
            lock (ChunkLoadGate)
            {
                // Only the latest job is known, so an older id gets not_found once a newer job has
                // started.
                if (string.IsNullOrWhiteSpace(request?.JobId) || chunkLoadState.JobId != request.JobId)
                    return new WorkshopChunkLoadResponse { JobId = request?.JobId ?? "", Status = "not_found", Error = "Chunk-load job was not found." };
                return CopyChunkLoadState();
            }
        }

        public static Task<WorkshopResponse> PreviewWithChunkLoad(WorkshopRequest request)
        {
            return WithLoadedArea(request, () => Preview(request));
        }

        public static Task<WorkshopResponse> ApplyWithChunkLoad(WorkshopRequest request)
        {
            return WithLoadedArea(request, () => Apply(request));
        }

        /// <summary>
        /// Same flow as WithLoadedArea, but it uses the X/Z to X2/Z2 area of the undo request and
        /// runs Undo.
        /// </summary>
        public static async Task<WorkshopResponse> UndoWithChunkLoad(WorkshopUndoRequest request)
        {
            WorkshopResponse response = null;
            var loaded = await ChunkObserverLoader.LoadAreaAsync(
                request.X, request.Z, request.X2, request.Z2, ChunkLoadCap, ObserverCap, ChunkLoadTimeoutSeconds,
                null, () => MainThread.Run(() => response = Undo(request)), null, 0).ConfigureAwait(false);
            if (!loaded.Ok) return new WorkshopResponse { Error = "Chunk preparation failed: " + loaded.Error };
            return response ?? new WorkshopResponse { Error = "Loaded-area restore did not run." };
        }

        private static async Task<WorkshopResponse> WithLoadedArea(WorkshopRequest request, Func<WorkshopResponse> action)
        {
            WorkshopResponse response = null;
            // response stays null unless the loader invokes the callback; when it does, the action
            // runs through MainThread.Run and its result is captured here.
            var loaded = await ChunkObserverLoader.LoadAreaAsync(
                request.X1, request.Z1, request.X2, request.Z2, ChunkLoadCap, ObserverCap, ChunkLoadTimeoutSeconds,
                null, () => MainThread.Run(() => response = action()), null, 0).ConfigureAwait(false);
            if (!loaded.Ok)
                return new WorkshopResponse { Error = "Chunk preparation failed: " + loaded.Error };
            // A successful load with no captured response yields an error response instead of
            // null.
            return response ?? new WorkshopResponse { Error = "Loaded-area action did not run." };
        }

        private static async Task RunChunkLoad(WorkshopChunkLoadRequest request)
        {
            try
            {
                // The progress callback updates ReadyChunks and TotalChunks while the load runs,
                // so ChunkLoadStatus can report partial progress.
                var result = await ChunkObserverLoader.LoadAreaAsync(
                    request.X1, request.Z1, request.X2, request.Z2, ChunkLoadCap, ObserverCap, ChunkLoadTimeoutSeconds,
                    (ready, total) => {
                        lock (ChunkLoadGate)
                        {
                            // Ignore updates once a newer job has replaced the state, so this task
                            // cannot overwrite another job's numbers.
                            if (chunkLoadState.JobId != request.JobId) return;
                            chunkLoadState.ReadyChunks = ready;
                            chunkLoadState.TotalChunks = total;
                        }
                    }, null, null, 0).ConfigureAwait(false);
                lock (ChunkLoadGate)
                {
                    if (chunkLoadState.JobId != request.JobId) return;
                    // The final result overwrites the progress counts and moves Status to ready or
                    // error, which frees the gate for a new job.
                    chunkLoadState.Ok = result.Ok;
                    chunkLoadState.Status = result.Ok ? "ready" : "error";
                    chunkLoadState.ReadyChunks = result.ReadyChunks;
                    chunkLoadState.TotalChunks = result.TotalChunks;
                    chunkLoadState.Error = result.Error;
                }
            }
            catch (Exception ex)
            {
                lock (ChunkLoadGate)
                {
                    // Same id check as above; the warning is still logged even when the state
                    // belongs to a newer job.
                    if (chunkLoadState.JobId != request.JobId) return;
                    chunkLoadState.Ok = false; chunkLoadState.Status = "error"; chunkLoadState.Error = ex.Message;
                }
                Log.Warning("[CylaLix] World Workshop chunk loader failed: " + ex);
            }
        }

        private static bool ValidChunkLoadJob(WorkshopChunkLoadRequest request)
        {
            // A JobId must be non-blank, at most 64 characters, and only letters, digits or '-'.
            return request != null && !string.IsNullOrWhiteSpace(request.JobId) && request.JobId.Length <= ChunkLoadCap &&
                request.JobId.All(c => char.IsLetterOrDigit(c) || c == '-');
        }

        /// <summary>
        /// Each coordinate is shifted right by 4 to get its 16-block chunk index, rounding
        /// negatives down (-1 &gt;&gt; 4 is -1). Spans over 64 chunks on either axis return
        /// long.MaxValue, which StartChunkLoad rejects.
        /// </summary>
        private static long ChunkCount(int x1, int z1, int x2, int z2)
        {
            long cx = (long)(Math.Max(x1, x2) >> 4) - (long)(Math.Min(x1, x2) >> 4) + 1;
            long cz = (long)(Math.Max(z1, z2) >> 4) - (long)(Math.Min(z1, z2) >> 4) + 1;
            return cx <= 0 || cz <= 0 || cx > 64 || cz > 64 ? long.MaxValue : cx * cz;
        }

        /// <summary>
        /// Returns a separate object so callers never hold the live state that the background task
        /// keeps updating. Every caller holds ChunkLoadGate while it reads.
        /// </summary>
        private static WorkshopChunkLoadResponse CopyChunkLoadState() => new WorkshopChunkLoadResponse {
            Ok = chunkLoadState.Ok, JobId = chunkLoadState.JobId, Status = chunkLoadState.Status,
            TotalChunks = chunkLoadState.TotalChunks, ReadyChunks = chunkLoadState.ReadyChunks, Error = chunkLoadState.Error
        };

        /// <summary>
        /// Returns a response whose Ok flag is false on a validation, snap or loaded-area failure.
        /// PlayersNearby and the resolved Y values are filled in once the second validation passes.
        /// </summary>
        public static WorkshopResponse Preview(WorkshopRequest request)
        {
            // The first validation rejects bad ids, kinds and sizes before any world lookups for
            // snapping.
            var response = Validate(request);
            if (!response.Ok) return response;
            int terrainFloor = 0;
            int originalY1 = request?.Y1 ?? 0;
            int originalY2 = request?.Y2 ?? 0;
            // On success TryResolveGroundSnap rewrites request.Y1 and Y2 in place, so later Bounds
            // calls, including Apply's, use the snapped range.
            if (request?.SnapToGround == true && !TryResolveGroundSnap(request, out terrainFloor, out originalY1, out originalY2, out string snapError))
                return new WorkshopResponse { Error = snapError };
            // Validated again so that the response is built from the possibly shifted Y range.
            response = Validate(request);
            if (!response.Ok) return response;
            response.GroundSnapped = request.SnapToGround;
            response.TerrainFloorY = terrainFloor;
            response.ResolvedY1 = request.Y1;
            response.ResolvedY2 = request.Y2;
            var b = Bounds(request);
            // Players are listed even when the area is not loaded; Apply refuses to run while this
            // array is non-empty.
            response.PlayersNearby = NearbyPlayers(b).ToArray();
            if (!AreaLoaded(b))
            {
                response.Ok = false;
                response.Error = "Target chunks are not loaded. Bring an administrator near the area and preview again.";
            }
            return response;
        }

        public static WorkshopResponse Apply(WorkshopRequest request)
        {
            // Preview may snap the request's Y range, so b below is the snapped box.
            var preview = Preview(request);
            if (!preview.Ok) return preview;
            if (preview.PlayersNearby.Length > 0)
            {
                preview.Ok = false;
                preview.Error = "Players are inside or within 16 blocks of the work area: " + string.Join(", ", preview.PlayersNearby);
                return preview;
            }
            var b = Bounds(request);
            BlockValue target;
            if (!TryResolveBlock(request.TargetBlock, out target))
            {
                preview.Ok = false;
                preview.Error = "Unknown target block: " + request.TargetBlock;
                return preview;
            }
            // The source stays Air unless the kind is replace; the other kinds never read it.
            BlockValue source = BlockValue.Air;
            if (request.Kind == "replace" && !TryResolveBlock(request.SourceBlock, out source))
            {
                preview.Ok = false;
                preview.Error = "Unknown source block: " + request.SourceBlock;
                return preview;
            }
            // OperationId must hold only letters, digits, '-' and '_', so the snapshot name stays
            // a plain file name. Undo rejects any name with characters other than letters, digits and '_'.
            if (request.OperationId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
            {
                preview.Ok = false;
                preview.Error = "Invalid operation id.";
                return preview;
            }
            // Dashes are removed, so an id like ab-12 gives rbws_ab12.
            string prefab = "rbws_" + request.OperationId.Replace("-", "");
            preview.SnapshotRef = prefab;
            // The snapshot covers the whole box and is written before any block changes. An export
            // result starting with "Error" aborts with no world edits.
            string exportResult = PrefabManager.ExportPrefab(prefab, b.minX, b.minY, b.minZ, b.maxX, b.maxY, b.maxZ, false);
            if (exportResult.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            {
                preview.Ok = false;
                preview.Error = "Snapshot failed: " + exportResult;
                return preview;
            }
            try
            {
                // The initial capacity is bounded by the 4096 batch size even for larger
                // estimates.
                var changes = new List<BlockChangeInfo>(Math.Min(preview.EstimatedBlocks, 4096));
                int changed = 0;
                // Iterates X, then Z, then Y from the bottom up. pad matches only the bottom
                // layer, flatten and fill match every cell, and replace matches only cells that
                // currently equal the source.
                for (int x = b.minX; x <= b.maxX; x++)
                    for (int z = b.minZ; z <= b.maxZ; z++)
                        for (int y = b.minY; y <= b.maxY; y++)
                        {
                            bool match;
                            switch (request.Kind)
                            {
                                case "pad": match = y == b.minY; break;
                                case "flatten": match = true; break;
                                case "fill": match = true; break;
                                case "replace": match = GameManager.Instance.World.GetBlock(new Vector3i(x, y, z)).Equals(source); break;
                                default: match = false; break;
                            }
                            if (!match) continue;
                            // flatten puts the target on the bottom layer and air above it: a box
                            // at Y 10..12 gets the target at 10 and air at 11 and 12.
                            BlockValue value = request.Kind == "flatten" && y > b.minY ? BlockValue.Air : target;
                            var pos = new Vector3i(x, y, z);
                            // Cells that already hold the value are skipped, so ChangedBlocks
                            // counts real changes and can be below EstimatedBlocks.
                            if (GameManager.Instance.World.GetBlock(pos).Equals(value)) continue;
                            var change = V3Compat.MakeBlockChange(0, pos, value, true, false);
                            // A null from V3Compat.MakeBlockChange skips the cell without counting
                            // it.
                            if (change == null) continue;
                            changes.Add(change);
                            changed++;
                            // Changes are sent in batches of 4096 as the loop runs; whatever is
                            // left is sent after the loop.
                            if (changes.Count >= 4096) { GameManager.Instance.SetBlocksRPC(changes, null); changes.Clear(); }
                        }
                if (changes.Count > 0) GameManager.Instance.SetBlocksRPC(changes, null);
                SdtdConsole.Instance.ExecuteSync("saveworld", null);
                preview.ChangedBlocks = changed;
                Log.Out($"[CylaLix] World Workshop {request.OperationId}: {request.Kind}, {changed} blocks, snapshot {prefab}");
                return preview;
            }
            catch (Exception ex)
            {
                // Batches sent before the exception stay applied. SnapshotRef is kept on the error
                // response, so the box can still be restored through Undo.
                preview.Ok = false; preview.Error = ex.Message; preview.SnapshotRef = prefab;
                Log.Warning("[CylaLix] World Workshop apply failed: " + ex);
                return preview;
            }
        }

        /// <summary>
        /// Places the named snapshot prefab back at the request's X, Y, Z and saves the world only
        /// if the placement succeeded.
        /// </summary>
        public static WorkshopResponse Undo(WorkshopUndoRequest request)
        {
            var response = new WorkshopResponse();
            // A reference must start with rbws_ and hold only letters, digits and '_', which
            // matches the names Apply builds.
            if (string.IsNullOrWhiteSpace(request.SnapshotRef) || !request.SnapshotRef.StartsWith("rbws_", StringComparison.Ordinal) || request.SnapshotRef.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
            {
                response.Error = "Invalid snapshot reference."; return response;
            }
            string result = PrefabManager.PlacePrefab(request.SnapshotRef, "", request.X, request.Y, request.Z, 0, true, false, false, 0);
            // Like ExportPrefab in Apply, PlacePrefab signals failure by a result beginning with
            // "Error".
            response.Ok = !result.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
            response.Error = response.Ok ? "" : result;
            response.SnapshotRef = request.SnapshotRef;
            if (response.Ok) SdtdConsole.Instance.ExecuteSync("saveworld", null);
            return response;
        }

        /// <summary>
        /// Sizes are computed as long so that wide spans cannot overflow before the caps. Example:
        /// a 20x10x20 box has volume 4000; fill estimates 4000, but pad estimates only 20x20 = 400,
        /// since it touches one layer. The volume must still stay within HardCap.
        /// </summary>
        private static WorkshopResponse Validate(WorkshopRequest request)
        {
            var response = new WorkshopResponse();
            if (request == null || string.IsNullOrWhiteSpace(request.OperationId) || request.OperationId.Length > ChunkLoadCap) { response.Error = "Invalid operation id."; return response; }
            if (request.Kind != "pad" && request.Kind != "flatten" && request.Kind != "fill" && request.Kind != "replace") { response.Error = "Unsupported operation kind."; return response; }
            var b = Bounds(request);
            long cx = (long)b.maxX - b.minX + 1, cy = (long)b.maxY - b.minY + 1, cz = (long)b.maxZ - b.minZ + 1;
            if (cx <= 0 || cy <= 0 || cz <= 0 || cx > HardCap || cy > HardCap || cz > HardCap)
            { response.Error = "Work area exceeds the " + HardCap.ToString("N0") + "-block safety cap."; return response; }
            long volume = cx * cy * cz;
            // A MaxBlocks of zero or less means no limit beyond HardCap, and larger values are
            // capped at HardCap.
            int configuredLimit = Math.Min(HardCap, request.MaxBlocks <= 0 ? HardCap : request.MaxBlocks);
            long estimate = request.Kind == "pad" ? cx * cz : volume;
            // EstimatedBlocks is set even when the cap check below fails, clamped to the int
            // range.
            response.EstimatedBlocks = estimate > int.MaxValue ? int.MaxValue : (int)estimate;
            if (volume <= 0 || volume > HardCap || estimate > configuredLimit)
            { response.Error = "Work area exceeds the " + configuredLimit.ToString("N0") + "-block safety cap."; return response; }
            if (b.minY < 1 || b.maxY > 252) { response.Error = "Y bounds must stay between 1 and 252."; return response; }
            response.Ok = true;
            return response;
        }

        /// <summary>
        /// Normalizes the corners so that either order of X1/X2, Y1/Y2 and Z1/Z2 gives the same
        /// box.
        /// </summary>
        private static (int minX, int minY, int minZ, int maxX, int maxY, int maxZ) Bounds(WorkshopRequest r)
            => (Math.Min(r.X1,r.X2), Math.Min(r.Y1,r.Y2), Math.Min(r.Z1,r.Z2), Math.Max(r.X1,r.X2), Math.Max(r.Y1,r.Y2), Math.Max(r.Z1,r.Z2));

        /// <summary>
        /// Samples terrain over a grid of the box's X/Z area, takes the highest surface floor, and
        /// shifts Y1 and Y2 by the same delta so that the box bottom sits on it.
        /// </summary>
        private static bool TryResolveGroundSnap(WorkshopRequest request, out int terrainFloorY, out int resolvedY1, out int resolvedY2, out string error)
        {
            terrainFloorY = 0;
            resolvedY1 = request.Y1;
            resolvedY2 = request.Y2;
            error = "";
            var world = GameManager.Instance?.World;
            if (world == null)
            {
                error = "World is not ready for terrain snapping.";
                return false;
            }
            var b = Bounds(request);
            foreach (int x in SampleAxis(b.minX, b.maxX))
                foreach (int z in SampleAxis(b.minZ, b.maxZ))
                {
                    // Any unloaded or unreadable sample aborts with that sample's error.
                    if (!TryGetTerrainSurfaceFloor(world, x, z, out int floorY, out error)) return false;
                    // The highest sampled floor wins, so the box bottom ends up level with the
                    // highest sampled floor.
                    terrainFloorY = Math.Max(terrainFloorY, floorY);
                }
            if (terrainFloorY < 1)
            {
                error = "No safe terrain surface was found in the selected area.";
                return false;
            }
            // Example: Y1 = 10, Y2 = 14 and a highest floor of 61 give delta 51, so the box moves
            // to Y 61..65 and keeps its height.
            int delta = terrainFloorY - b.minY;
            resolvedY1 = request.Y1 + delta;
            resolvedY2 = request.Y2 + delta;
            if (Math.Min(resolvedY1, resolvedY2) < 1 || Math.Max(resolvedY1, resolvedY2) > 252)
            {
                error = "Ground snapping would move the operation outside Y 1-252.";
                return false;
            }
            // The request is changed only after the shifted range passes the check; earlier
            // failures leave Y1 and Y2 as they were.
            request.Y1 = resolvedY1;
            request.Y2 = resolvedY2;
            return true;
        }

        /// <summary>
        /// Yields at most 9 evenly spaced values, always including both ends. Example: 0..20 gives
        /// step ceil(20/8) = 3 and the values 0, 3, 6, 9, 12, 15, 18, 20.
        /// </summary>
        private static IEnumerable<int> SampleAxis(int min, int max)
        {
            if (min == max) { yield return min; yield break; }
            long span = (long)max - min;
            long step = Math.Max(1L, (span + 7L) / 8L);
            for (long value = min; value < max; value += step) yield return (int)value;
            yield return max;
        }

        /// <summary>
        /// floorY is the first Y above the terrain surface at (x, z): a surface at 60 gives 61. It
        /// fails if the column is not loaded or if no surface is found in 1..251.
        /// </summary>
        private static bool TryGetTerrainSurfaceFloor(World world, int x, int z, out int floorY, out string error)
        {
            floorY = 0;
            error = "";
            if (!AreaLoaded((x, 1, z, x, 252, z)))
            {
                error = "Selected terrain is not loaded. Bring an administrator near the area and preview again.";
                return false;
            }

            int terrainHeight = 0;
            try
            {
                // GetTerrainHeight(int, int) is looked up by reflection, public or not. If it is
                // missing, throws, or returns a non-convertible value, terrainHeight stays 0 and
                // the scan below is used.
                var method = world.GetType().GetMethod("GetTerrainHeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(int) }, null);
                object value = method?.Invoke(world, new object[] { x, z });
                if (value is IConvertible convertible) terrainHeight = convertible.ToInt32(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { terrainHeight = 0; }
            // The fallback scan starts at world.GetHeight clamped to 1..252 (or 252 if that
            // throws) and walks down to the first block whose shape is terrain, skipping cells
            // that throw.
            if (terrainHeight < 1)
            {
                int start = 252;
                try { start = Math.Max(1, Math.Min(252, (int)world.GetHeight(x, z))); } catch { }
                for (int y = start; y >= 1; y--)
                {
                    try
                    {
                        var block = world.GetBlock(new Vector3i(x, y, z)).Block;
                        if (block == null || block.shape?.IsTerrain() != true) continue;
                    }
                    catch { continue; }
                    terrainHeight = y;
                    break;
                }
            }
            // A surface at 252 is rejected because the floor above it would leave the 1..252
            // range.
            if (terrainHeight < 1 || terrainHeight >= 252)
            {
                error = "CylaLix could not find safe terrain in the selected area.";
                return false;
            }
            floorY = terrainHeight + 1;
            return true;
        }

        /// <summary>
        /// Checks one point every 16 blocks along X and Z at minY, starting from the min corner,
        /// plus the max corner at maxY.
        /// </summary>
        private static bool AreaLoaded((int minX, int minY, int minZ, int maxX, int maxY, int maxZ) b)
        {
            for (int x = b.minX; x <= b.maxX; x += 16)
                for (int z = b.minZ; z <= b.maxZ; z += 16)
                    if (!GameManager.Instance.World.IsChunkAreaLoaded(x, b.minY, z)) return false;
            return GameManager.Instance.World.IsChunkAreaLoaded(b.maxX, b.maxY, b.maxZ);
        }

        /// <summary>
        /// Matches players whose block position is inside the box grown by 16 blocks on every axis,
        /// Y included. The name falls back to the entity id when EntityName is null.
        /// </summary>
        private static IEnumerable<string> NearbyPlayers((int minX, int minY, int minZ, int maxX, int maxY, int maxZ) b)
        {
            foreach (EntityPlayer p in GameManager.Instance.World.Players.dict.Values)
            {
                if (p == null) continue;
                var q = p.GetBlockPosition();
                if (q.x >= b.minX - 16 && q.x <= b.maxX + 16 && q.y >= b.minY - 16 && q.y <= b.maxY + 16 && q.z >= b.minZ - 16 && q.z <= b.maxZ + 16)
                    yield return p.EntityName ?? p.entityId.ToString();
            }
        }

        /// <summary>
        /// "air" in any case resolves to Air. Otherwise every public static Block.GetBlockValue
        /// overload that returns BlockValue and takes a string first is tried, and the first that
        /// yields a non-null Block wins.
        /// </summary>
        private static bool TryResolveBlock(string name, out BlockValue value)
        {
            value = BlockValue.Air;
            if (string.Equals(name, "air", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(name) || name.Length > 100) return false;
            try
            {
                foreach (var method in typeof(Block).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == "GetBlockValue" && x.ReturnType == typeof(BlockValue)))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(string)) continue;
                    var args = new object[parameters.Length];
                    args[0] = name;
                    for (int i = 1; i < parameters.Length; i++)
                        args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : (parameters[i].ParameterType == typeof(bool) ? false : Activator.CreateInstance(parameters[i].ParameterType));
                    var result = method.Invoke(null, args);
                    if (!(result is BlockValue parsed) || parsed.Block == null) continue;
                    value = parsed;
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
