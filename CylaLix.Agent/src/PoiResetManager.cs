/*
 * Refreshes a chosen POI (point of interest: a placed prefab in the world) back to its prefab
 * state, and provides helpers for building its terrain mesh. PoiResetManager.Preview finds the
 * request's prefab in the live catalog and gathers its safety data. ExecuteAsync then holds
 * WorldResetGate, checks that preview and the typed confirmation, saves the world, and loads the
 * area's chunks, and RunNativeResetAsync runs the game's reset coroutine with a timeout.
 * PoiTerrainMeshData collects terrain mesh buffers within fixed size limits, and
 * PoiTerrainDispatch runs work through a SynchronizationContext with cancellation and a time
 * budget. PoiTerrainCacheScope saves and restores three fields of a prefab object, and
 * PoiShapeTransform rotates and offsets a point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    internal static class PoiResetManager
    {
        /// <summary>
        /// Builds the response by running ResolveAndInspect through MainThread.Run and returns it,
        /// so every check reflects the world as it is now rather than what the caller last saw.
        /// </summary>
        internal static PoiResetResponse Preview(PoiResetRequest request)
        {
            var response = new PoiResetResponse();
            MainThread.Run(() => ResolveAndInspect(request, response));
            return response;
        }

        internal static async Task<PoiResetResponse> ExecuteAsync(PoiResetRequest request)
        {
            // The early return sits outside the try, so Release in the finally runs only when the
            // gate was actually entered.
            if (!await WorldResetGate.TryEnterAsync().ConfigureAwait(false))
                return new PoiResetResponse { Error = "Another chunk reset or POI refresh is already running." };
            try
            {
                // The preview is run again rather than trusting the client's copy, so claims,
                // guards and players are checked against the current world.
                var response = Preview(request);
                if (!response.Ok)
                    return response;
                if (response.ClaimConflicts.Length > 0)
                    return Refuse(response, "This POI overlaps a land claim. Remove the claim before refreshing it.");
                if (response.ResetGuardConflicts.Length > 0)
                    return Refuse(response, "This POI overlaps a reset-guard zone and cannot be refreshed.");
                if (response.PlayersInArea.Length > 0)
                    return Refuse(response, "A player is inside this POI. Ask them to leave the building, then preview again.");
                // A null confirmation counts as blank, and only outer whitespace is trimmed; the
                // compare is case-sensitive. For a POI named house_01, " RESET POI house_01 "
                // passes but "reset poi house_01" is refused.
                if (!string.Equals((request.Confirmation ?? "").Trim(), response.ConfirmationPhrase, StringComparison.Ordinal))
                    return Refuse(response, "The confirmation no longer matches this POI. Preview it again.");

                // Persist ordinary edits before the native refresh mutates the world.
                MainThread.Run(() => SdtdConsole.Instance.ExecuteSync("saveworld", null));

                // Loads the merged inclusive bounds from the preview and hands RunNativeResetAsync
                // as the callback, so the native reset runs only once the loader has the area in
                // hand; any loader failure, including a reset timeout, comes back as load.Error.
                var load = await ChunkObserverLoader.LoadAreaAsync(
                    response.X1, response.Z1, response.X2, response.Z2, 1024, 32, 45, null, null,
                    () => RunNativeResetAsync(request, TimeSpan.FromMinutes(3)), 0).ConfigureAwait(false);
                if (!load.Ok) return Refuse(response, load.Error);
                // Persist the refreshed POI before releasing the loaded chunks.
                MainThread.Run(() => SdtdConsole.Instance.ExecuteSync("saveworld", null));

                response.Ok = true;
                // PrefabCount counts intersecting prefab instances, which can exceed the number of
                // distinct names in PrefabNames.
                response.Message = $"Refreshed {response.Name} from its original prefab ({response.PrefabCount} linked prefab part(s), {response.ChunkCount} chunk(s)).";
                return response;
            }
            catch (Exception e)
            {
                // Any exception becomes a fresh response with only Error set, so bounds and
                // conflict lists from the preview are not returned in this case.
                Log.Warning("[CylaLix] POI refresh failed: " + e);
                return new PoiResetResponse { Error = e.Message };
            }
            finally { WorldResetGate.Release(); }
        }

        /// <summary>
        /// Reuses the preview response so the caller still gets the bounds, chunk count and
        /// conflict lists along with the reason.
        /// </summary>
        private static PoiResetResponse Refuse(PoiResetResponse response, string error)
        { response.Ok = false; response.Error = error; return response; }

        /// <summary>
        /// The match needs exact bounding-box origin and size plus a case-insensitive name, and the
        /// first match in catalog order wins. Name falls back from instance.name to the prefab's
        /// PrefabName to "POI".
        /// </summary>
        private static void ResolveAndInspect(PoiResetRequest request, PoiResetResponse response)
        {
            try
            {
                var world = GameManager.Instance?.World;
                var decorator = GameManager.Instance?.GetDynamicPrefabDecorator();
                var prefabs = decorator == null ? null : V3Compat.GetCompletePrefabList(decorator);
                if (world == null || decorator == null || prefabs == null)
                {
                    response.Error = "The world prefab catalog is not ready."; return;
                }
                PrefabInstance prefab = null;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    var instance = prefabs[i];
                    if (instance == null) continue;
                    var p = instance.boundingBoxPosition;
                    var s = instance.boundingBoxSize;
                    string name = instance.name ?? instance.prefab?.PrefabName ?? "POI";
                    if (p.x == request.OriginX && p.y == request.OriginY && p.z == request.OriginZ &&
                        s.x == request.SizeX && s.y == request.SizeY && s.z == request.SizeZ &&
                        string.Equals(name, request.Name, StringComparison.OrdinalIgnoreCase))
                    { prefab = instance; break; }
                }
                if (prefab == null) { response.Error = "That POI no longer matches the live world. Refresh the map and select it again."; return; }

                // Every prefab that intersects the selected one is refreshed with it; if the
                // decorator returns none, the selected prefab is used alone so the bounds below
                // are never computed over an empty list.
                var connected = decorator.GetPrefabsIntersecting(prefab).Where(x => x != null).Distinct().ToList();
                if (connected.Count == 0) connected.Add(prefab);
                int x1 = connected.Min(x => x.boundingBoxPosition.x);
                int z1 = connected.Min(x => x.boundingBoxPosition.z);
                // The bounds are inclusive, and a size below 1 counts as 1. For example, position
                // x 100 and size 20 give x2 = 119, while size 0 gives x2 = 100.
                int x2 = connected.Max(x => x.boundingBoxPosition.x + Math.Max(1, x.boundingBoxSize.x) - 1);
                int z2 = connected.Max(x => x.boundingBoxPosition.z + Math.Max(1, x.boundingBoxSize.z) - 1);
                // The merged rectangle is checked as an area chunk reset, which supplies the chunk
                // count and any claim, reset-guard and player conflicts.
                var preview = ChunkResetSafety.Preview(new ChunkResetRequest { Scope = "area", X1 = x1, Z1 = z1, X2 = x2, Z2 = z2 });
                if (!preview.Ok) { response.Error = preview.Error; return; }

                response.Ok = true;
                // Unlike the matching loop, the last fallback here is the requested name, so the
                // confirmation phrase stays tied to what the caller asked for.
                response.Name = prefab.name ?? prefab.prefab?.PrefabName ?? request.Name;
                response.X1 = x1; response.Z1 = z1; response.X2 = x2; response.Z2 = z2;
                response.ChunkCount = preview.ChunkCount;
                response.PrefabCount = connected.Count;
                response.PrefabNames = connected.Select(x => x.name ?? x.prefab?.PrefabName ?? "POI").Distinct().ToArray();
                response.ClaimConflicts = preview.ClaimConflicts;
                response.ResetGuardConflicts = preview.ResetGuardConflicts;
                response.PlayersInArea = preview.PlayersInArea;
                // ExecuteAsync compares the caller's confirmation against this exact phrase.
                response.ConfirmationPhrase = "RESET POI " + response.Name;
            }
            catch (Exception e) { response.Ok = false; response.Error = "Unable to inspect this POI: " + e.Message; }
        }

        /// <summary>
        /// This is invoked by the chunk loader once the area is loaded. Conditions are checked
        /// again because claims, players or the catalog may have changed during loading, and any
        /// failure is placed on the completion so that the awaiting code receives it.
        /// </summary>
        private static async Task RunNativeResetAsync(PoiResetRequest request, TimeSpan timeout)
        {
            // Continuations run asynchronously because TrackCoroutine completes this on the main
            // thread, and the awaiting code must not resume inline inside the coroutine step.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // These are captured by the main-thread lambda and read by the timeout path, which
            // needs them to stop the coroutine and dispose the wrapper.
            Coroutine running = null;
            IEnumerator tracked = null;
            MainThread.Run(() =>
            {
                try
                {
                    var preview = Preview(request);
                    if (!preview.Ok)
                        throw new InvalidOperationException(preview.Error);
                    if (preview.ClaimConflicts.Length > 0 ||
                        preview.ResetGuardConflicts.Length > 0)
                        throw new InvalidOperationException("Land claims or reset guards changed while the POI was loading. Preview again; the POI was not refreshed.");
                    if (preview.PlayersInArea.Length > 0)
                        throw new InvalidOperationException("A player entered the POI while it was loading. Ask them to leave and preview again; the POI was not refreshed.");

                    var decorator = GameManager.Instance?.GetDynamicPrefabDecorator();
                    if (decorator == null)
                        throw new InvalidOperationException("The generated-world POI catalog is unavailable.");
                    var prefabs = V3Compat.GetCompletePrefabList(decorator)
                        ?? throw new InvalidOperationException("The world prefab catalog is unavailable.");
                    PrefabInstance selected = null;
                    for (int i = 0; i < prefabs.Count; i++)
                    {
                        var instance = prefabs[i];
                        if (instance == null) continue;
                        var p = instance.boundingBoxPosition;
                        var s = instance.boundingBoxSize;
                        string name = instance.name ?? instance.prefab?.PrefabName ?? "POI";
                        if (p.x == request.OriginX && p.y == request.OriginY && p.z == request.OriginZ &&
                            s.x == request.SizeX && s.y == request.SizeY && s.z == request.SizeZ &&
                            string.Equals(name, request.Name, StringComparison.OrdinalIgnoreCase))
                        { selected = instance; break; }
                    }
                    if (selected == null)
                        throw new InvalidOperationException("The selected POI changed while its chunks were loading.");

                    var connected = decorator.GetPrefabsIntersecting(selected)
                        .Where(x => x != null).Distinct().ToList();
                    if (connected.Count == 0) connected.Add(selected);
                    // Asks the game to reset all connected prefabs with the manual reset tag; the
                    // returned enumerator is the work, which must be run as a coroutine.
                    var parts = GameManager.Instance.World.ResetPOIS(
                        connected, QuestEventManager.manualResetTag, -1, null, null);
                    if (parts == null)
                        throw new InvalidOperationException("The game did not start the native POI refresh.");
                    tracked = TrackCoroutine(parts, completion);
                    running = GameManager.Instance.StartCoroutine(tracked);
                }
                catch (Exception e) { completion.TrySetException(e); }
            });

            // If the delay finishes first, the coroutine is stopped and the wrapper disposed on
            // the main thread. Disposing the wrapper runs its finally, which also disposes the
            // native enumerator.
            if (await Task.WhenAny(completion.Task, Task.Delay(timeout)).ConfigureAwait(false) != completion.Task)
            {
                MainThread.Run(() =>
                {
                    if (running != null) GameManager.Instance.StopCoroutine(running);
                    (tracked as IDisposable)?.Dispose();
                });
                throw new TimeoutException(
                    "The game did not finish refreshing the POI within three minutes. Its coroutine was stopped before releasing the loaded chunks; inspect the server log before retrying.");
            }
            // Rethrows any exception set by the main-thread setup or by a failing coroutine step.
            await completion.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the native enumerator step by step and reports success at its end or the first
        /// exception it throws. MoveNext sits in its own try/catch because C# does not allow yield
        /// return inside a try that has a catch clause, so Current is yielded outside it.
        /// </summary>
        private static IEnumerator TrackCoroutine(
            IEnumerator inner, TaskCompletionSource<bool> completion)
        {
            try
            {
                while (true)
                {
                    object current;
                    try
                    {
                        if (!inner.MoveNext())
                        {
                            completion.TrySetResult(true);
                            break;
                        }
                        current = inner.Current;
                    }
                    catch (Exception e)
                    {
                        completion.TrySetException(e);
                        break;
                    }
                    yield return current;
                }
            }
            finally
            {
                (inner as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Collects one POI's terrain as raw float position and blend-weight streams, a
    /// one-bit-per-cell terrain mask, index streams grouped by texture triple, and an optional
    /// UV/normal/tangent basis. Geometry over the limits throws PoiTerrainLimitException, while
    /// basis problems only switch the basis off.
    /// </summary>
    internal sealed class PoiTerrainMeshData : IDisposable
    {
        /// <summary>
        /// The cell edge length of one meshing block, used by InclusiveEnd and the worst-case
        /// estimates.
        /// </summary>
        internal const int EdgeCells = 8;
        internal const int MaxVertices = 131072;
        internal const int MaxIndices = 786432;
        internal const int MaxSubmeshes = 256;
        /// <summary>
        /// Byte budget shared by geometry and basis streams: 4 MiB.
        /// </summary>
        internal const int MaxBytes = 4194304;

        internal readonly int SizeX, SizeY, SizeZ;
        internal int TerrainCells { get; private set; }
        private readonly byte[] mask;
        private readonly MemoryStream positions = new MemoryStream(), weights = new MemoryStream(),
            uvs = new MemoryStream(), normals = new MemoryStream(), tangents = new MemoryStream();
        private string basisStatus = "native";
        private int vertices, indices, basisVertices;
        internal int VertexCount => vertices;
        internal int IndexCount => indices;
        /// <summary>
        /// The basis stays usable only while basisStatus is "native"; DisableBasis moves it to
        /// another status and nothing switches it back.
        /// </summary>
        internal bool NativeBasisEnabled => basisStatus == "native";
        private sealed class Part
        {
            internal int[] Textures = Array.Empty<int>();
            internal readonly MemoryStream Indices = new MemoryStream();
        }
        private readonly List<Part> parts = new List<Part>();
        internal PoiTerrainMeshData(int sx, int sy, int sz)
        {
            // The Y size is capped by MaxSubmeshes (256), and the volume may not exceed 2,000,000
            // cells; each failure reports sx as the parameter name.
            if (sx < 1 || sy < 1 || sz < 1 || sx > 384 || sy > MaxSubmeshes || sz > 384 || (long)sx * sy * sz > 2000000L) throw new ArgumentOutOfRangeException(nameof(sx));
            // One bit per cell, rounded up to whole bytes: 10×10×10 = 1000 bits gives 125 bytes,
            // and 3×3×3 = 27 bits gives 4.
            SizeX = sx; SizeY = sy; SizeZ = sz; mask = new byte[((long)sx * sy * sz + 7) / 8];
        }

        /// <summary>
        /// Last cell of a block that starts at start, clamped to last: start 0, last 100 gives 7;
        /// start 16, last 20 gives 20. checked throws OverflowException if start + 7 overflows.
        /// </summary>
        internal static int InclusiveEnd(int start, int last)
            => Math.Min(last, checked(start + EdgeCells - 1));

        /// <summary>
        /// Per 8×8×8 block this is 512 × 13 = 6656 vertices and 512 × 5 = 2560 triangles.
        /// </summary>
        internal static int WorstCaseVertices => EdgeCells * EdgeCells * EdgeCells * 13;
        internal static int WorstCaseTriangles => EdgeCells * EdgeCells * EdgeCells * 5;

        internal void MarkTerrain(int x, int y, int z)
        {
            // Cells outside the grid are ignored without error.
            if (x < 0 || y < 0 || z < 0 || x >= SizeX || y >= SizeY || z >= SizeZ) return;
            // X varies fastest, then Z, then Y. With SizeX and SizeZ both 10, cell (1, y 3, z 2)
            // is 1 + 10 × (2 + 10 × 3) = 321, which is bit 1 of byte 40.
            int index = x + SizeX * (z + SizeZ * y);
            int bit = 1 << (index & 7);
            // TerrainCells rises only when the bit was clear, so marking a cell twice counts it
            // once.
            if ((mask[index >> 3] & bit) == 0) { mask[index >> 3] |= (byte)bit; TerrainCells++; }
        }

        /// <summary>
        /// Takes XYZ triplets and one pair of blend weights per vertex, and returns the index of
        /// the first new vertex. AppendIndices and TryAppendBasis use that index as vertexOffset.
        /// Every check runs before any write, so a rejected call leaves the buffers unchanged.
        /// </summary>
        internal int AppendVertices(float[] xyz, float[] rg)
        {
            if (xyz.Length % 3 != 0 || rg.Length != xyz.Length / 3 * 2)
                throw new InvalidDataException("Invalid native terrain attributes.");
            int count = xyz.Length / 3;
            int offset = vertices;
            if (vertices + (long)count > MaxVertices) throw new PoiTerrainLimitException();
            // Counts four bytes per float, for positions and weights alike.
            RequireGeometryCapacity(xyz.Length * 4L + rg.Length * 4L);
            for (int i = 0; i < xyz.Length; i++)
            {
                // Some game builds legitimately return a tiny negative value at
                // a terrain edge. Allow a small tolerance, but still reject
                // missing/corrupt arrays and far-outside data.
                if (!Finite(xyz[i]) || xyz[i] < -1f ||
                    xyz[i] > (i % 3 == 0 ? SizeX : i % 3 == 1 ? SizeY : SizeZ) + 1)
                    throw new InvalidDataException("Native terrain position is outside the POI.");
            }
            // Both weights must be non-negative and finite, with a sum of at most 1 plus a tiny
            // rounding allowance.
            for (int i = 0; i < rg.Length; i += 2)
                if (!Finite(rg[i]) || !Finite(rg[i + 1]) || rg[i] < 0 || rg[i + 1] < 0 ||
                    rg[i] + rg[i + 1] > 1.00001f)
                    throw new InvalidDataException("Invalid native terrain blend weights.");
            using (var w = new BinaryWriter(positions, Encoding.UTF8, true))
                foreach (float v in xyz) w.Write(v);
            using (var w = new BinaryWriter(weights, Encoding.UTF8, true))
                foreach (float v in rg) w.Write(v);
            vertices += count;
            return offset;
        }

        /// <summary>
        /// Indices are local to one native chunk of chunkVertexCount vertices and are stored as
        /// absolute vertex numbers (vertexOffset + index).
        /// </summary>
        internal void AppendIndices(int[] textures, int[] sourceIndices, int vertexOffset, int chunkVertexCount)
        {
            // Exactly three texture slots are required, and at least one of them must not be -1.
            if (textures.Length != 3 || (Array.TrueForAll(textures, v => v == -1) ||
                sourceIndices.Length % 3 != 0))
                throw new InvalidDataException("Invalid native terrain submesh.");
            foreach (int texture in textures)
                if (texture != -1 && ((texture >>> 16) >= 0xffff || (texture & 0xffff) >= 0xffff))
                    throw new InvalidDataException("Invalid native terrain texture mapping.");
            if (indices + (long)sourceIndices.Length > MaxIndices)
                throw new PoiTerrainLimitException();
            RequireGeometryCapacity(sourceIndices.Length * 4L);
            // Triangles with an identical texture triple share one submesh; a new triple adds a
            // submesh, up to MaxSubmeshes.
            var part = parts.Find(p => p.Textures[0] == textures[0] && p.Textures[1] == textures[1] && p.Textures[2] == textures[2]);
            if (part == null)
            {
                if (parts.Count == MaxSubmeshes) throw new PoiTerrainLimitException();
                parts.Add(part = new Part { Textures = (int[])textures.Clone() });
            }
            using (var w = new BinaryWriter(part.Indices, Encoding.UTF8, true))
            {
                foreach (int index in sourceIndices)
                {
                    // Each index must fall inside its chunk and point to a vertex that has already
                    // been appended.
                    if (index < 0 || index >= chunkVertexCount || vertexOffset < 0 || (long)vertexOffset + index >= vertices)
                        throw new InvalidDataException("Invalid native terrain index.");
                    w.Write((uint)(vertexOffset + index));
                }
            }
            indices += sourceIndices.Length;
        }

        /// <summary>
        /// Counts the mask and all position, weight and index streams, but not the basis streams.
        /// </summary>
        private long GeometryBytes
        {
            get
            {
                long b = positions.Length + weights.Length + mask.Length;
                foreach (var p in parts) b += p.Indices.Length;
                return b;
            }
        }

        private long Bytes => GeometryBytes + uvs.Length + normals.Length + tangents.Length;

        /// <summary>
        /// Geometry must fit the budget or the build fails. If geometry fits but the basis does
        /// not, the basis is dropped as "limited" so that geometry keeps priority.
        /// </summary>
        private void RequireGeometryCapacity(long additionalBytes)
        {
            if (GeometryBytes + additionalBytes > MaxBytes) throw new PoiTerrainLimitException();
            if (Bytes + additionalBytes > MaxBytes) DisableBasis("limited");
        }

        internal void DisableBasis(string status)
        {
            // Only the statuses "unavailable", "limited" and "failed" are kept; any other value is
            // stored as "failed".
            if (status != "unavailable" && status != "limited" && status != "failed") status = "failed";
            // Only the first change is recorded, so a later call cannot overwrite the first
            // reason.
            if (basisStatus != "native") return;
            basisStatus = status;
            basisVertices = 0;
            foreach (var stream in new[] { uvs, normals, tangents })
            {
                stream.SetLength(0);
                // Setting Capacity to 0 also frees the stream's buffer, not just its length, which
                // returns the memory to the budget.
                stream.Capacity = 0;
            }
        }

        internal bool CanAppendBasis(int count)
        {
            if (!NativeBasisEnabled) return false;
            if (count <= 0 || basisVertices + (long)count > vertices)
            {
                DisableBasis("failed");
                return false;
            }
            // Each basis vertex costs 36 bytes (2 UV, 3 normal and 4 tangent floats at 4 bytes
            // each), so 1000 vertices need 36,000 bytes.
            if (Bytes + (long)count * 36 > MaxBytes)
            {
                DisableBasis("limited");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The basis must keep pace with the vertex data. Call this after AppendVertices and before
        /// the next vertex batch, using the offset that batch returned. For a batch of 100 at
        /// offset 200, uv needs 200 floats, normal 300 and tangent 400. Any mismatch or bad value
        /// turns the basis off for the whole mesh instead of throwing.
        /// </summary>
        internal bool TryAppendBasis(int vertexOffset, float[] uv, float[] normal, float[] tangent)
        {
            if (!NativeBasisEnabled) return false;
            int count = vertices - vertexOffset;
            if (vertexOffset != basisVertices || count <= 0 ||
                uv.Length != count * 2 || normal.Length != count * 3 || tangent.Length != count * 4)
            {
                DisableBasis("failed");
                return false;
            }
            foreach (float value in uv)
                if (!Finite(value) || Math.Abs(value) > 65504f)
                {
                    DisableBasis("failed");
                    return false;
                }
            foreach (float value in normal)
                if (!Finite(value) || Math.Abs(value) > 1.001f)
                {
                    DisableBasis("failed");
                    return false;
                }
            foreach (float value in tangent)
                if (!Finite(value) || Math.Abs(value) > 1.001f)
                {
                    DisableBasis("failed");
                    return false;
                }
            if (!CanAppendBasis(count)) return false;
            using (var w = new BinaryWriter(uvs, Encoding.UTF8, true))
                foreach (float value in uv) w.Write(value);
            using (var w = new BinaryWriter(normals, Encoding.UTF8, true))
                foreach (float value in normal) w.Write(value);
            using (var w = new BinaryWriter(tangents, Encoding.UTF8, true))
                foreach (float value in tangent) w.Write(value);
            basisVertices += count;
            return true;
        }

        internal PoiTerrainMesh Finish(int elapsedMs)
        {
            // A basis that does not cover every vertex is discarded: "unavailable" if none was
            // added, "failed" if only part was.
            if (NativeBasisEnabled && (vertices == 0 || basisVertices != vertices))
                DisableBasis(basisVertices == 0 ? "unavailable" : "failed");
            var subs = new List<PoiTerrainSubmesh>();
            foreach (var p in parts)
                if (p.Indices.Length > 0) subs.Add(new PoiTerrainSubmesh { TextureIds = p.Textures, Indices64 = Convert.ToBase64String(p.Indices.ToArray()) });
            return new PoiTerrainMesh {
                Complete = true, Status = "ready", Vertices64 = Convert.ToBase64String(positions.ToArray()),
                Weights64 = Convert.ToBase64String(weights.ToArray()), CellMask64 = Convert.ToBase64String(mask),
                Submeshes = subs.ToArray(), ElapsedMs = elapsedMs, BasisStatus = basisStatus,
                Uvs64 = Convert.ToBase64String(uvs.ToArray()),
                Normals64 = Convert.ToBase64String(normals.ToArray()),
                Tangents64 = Convert.ToBase64String(tangents.ToArray())
            };
        }
        /// <summary>
        /// Statuses without a message of their own get the generic message. Complete keeps its
        /// default value here, unlike in Finish.
        /// </summary>
        internal static PoiTerrainMesh Failure(string status, int elapsedMs) => new PoiTerrainMesh {
            Status = status, ElapsedMs = elapsedMs,
            Error = status == "limited" ? "Native terrain exceeds the current preview budget; existing ground is retained." : status == "cancelled" ? "The POI or connection changed before terrain finished." : status == "unsupported" ? "This game build does not expose the native prefab terrain mesher." : "Native terrain could not be completed; existing ground is retained."
        };
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        public void Dispose()
        {
            positions.Dispose(); weights.Dispose(); uvs.Dispose(); normals.Dispose(); tangents.Dispose();
            foreach (var p in parts) p.Indices.Dispose();
        }
    }

    internal static class PoiTerrainDispatch
    {
        /// <summary>
        /// Posts action to context, then polls the completion at most every 50 ms. It throws
        /// OperationCanceledException when valid() turns false and PoiTerrainLimitException when
        /// remainingMs has passed, both before the run and after it.
        /// </summary>
        internal static async Task RunAsync(
            SynchronizationContext context, Action action, Func<bool> valid, int remainingMs)
        {
            if (remainingMs <= 0) throw new PoiTerrainLimitException();
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The lambda captures state, so both sides use Interlocked on the same variable, and
            // only one of them wins the move out of 0.
            int state = 0;
            var watch = Stopwatch.StartNew();
            context.Post(_ =>
            {
                // 0 waiting: execute; 1 running: result is committed;
                // 2 finished: do nothing; 3 cancelled by the waiter.
                if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
                try
                {
                    if (!valid()) throw new OperationCanceledException();
                    if (watch.ElapsedMilliseconds >= remainingMs)
                        throw new PoiTerrainLimitException();
                    action();
                    completion.TrySetResult(true);
                }
                catch (Exception e) { completion.TrySetException(e); }
                finally { Volatile.Write(ref state, 2); }
            }, null);

            while (!completion.Task.IsCompleted)
            {
                bool cancelled = !valid();
                bool timedOut = watch.ElapsedMilliseconds >= remainingMs;
                if (cancelled || timedOut)
                {
                    // Winning the move from 0 to 3 means the posted callback will find a non-zero
                    // state and return without running action.
                    if (Interlocked.CompareExchange(ref state, 3, 0) == 0)
                    {
                        if (cancelled) throw new OperationCanceledException();
                        throw new PoiTerrainLimitException();
                    }
                    // The posted call has already started. Wait for it to
                    // finish; its result is discarded afterward.
                    await completion.Task.ConfigureAwait(false);
                    if (cancelled) throw new OperationCanceledException();
                    throw new PoiTerrainLimitException();
                }
                // Waits until the next check, but never past the budget and never less than 1 ms.
                // With remainingMs 120 and 100 ms elapsed, the wait is 20 ms.
                int delay = Math.Max(1, Math.Min(
                    50, remainingMs - (int)watch.ElapsedMilliseconds));
                await Task.WhenAny(completion.Task, Task.Delay(delay))
                    .ConfigureAwait(false);
            }
            await completion.Task.ConfigureAwait(false);
            // Even a finished action is rejected if the request became invalid or the budget ran
            // out while it was running.
            if (!valid()) throw new OperationCanceledException();
            if (watch.ElapsedMilliseconds >= remainingMs)
                throw new PoiTerrainLimitException();
        }
    }

    internal sealed class PoiTerrainLimitException : Exception { }

    /// <summary>
    /// Reads currX, currZ and dictChunks from the object at construction and writes those values
    /// back on Dispose, for use around code that changes them. Each type in the chain is searched
    /// with DeclaredOnly, so private fields of base types are found; a missing field throws
    /// MissingFieldException at construction.
    /// </summary>
    internal sealed class PoiTerrainCacheScope : IDisposable
    {
        private readonly object prefab;
        private readonly FieldInfo[] fields;
        private readonly object[] before;

        internal PoiTerrainCacheScope(object value)
        {
            prefab = value;
            fields = new FieldInfo[3];
            before = new object[3];
            string[] names = { "currX", "currZ", "dictChunks" };
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo field = null;
                for (var type = value.GetType(); type != null && field == null; type = type.BaseType)
                    field = type.GetField(names[i], BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                fields[i] = field ?? throw new MissingFieldException(
                    "Native prefab lookup cache is unavailable.");
                before[i] = field.GetValue(value);
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < fields.Length; i++)
                fields[i].SetValue(prefab, before[i]);
        }
    }

    internal static class PoiShapeTransform
    {
        // Compute in float precision.
        internal struct Point { public float X, Y, Z; }
        /// <summary>
        /// Shifts the point by the model position minus 0.5, rotates it about the origin by
        /// quaternion (qx, qy, qz, qw), then adds back 0.5 and the offset. With the identity
        /// quaternion the result is x + modelX + offsetX on each axis.
        /// </summary>
        internal static Point Transform(
            float x, float y, float z, float modelX, float modelY, float modelZ,
            float qx, float qy, float qz, float qw, float offsetX, float offsetY, float offsetZ)
        {
            x += modelX - 0.5f;
            y += modelY - 0.5f;
            z += modelZ - 0.5f;
            // Unity's standard Quaternion rotation v: q * v * conjugate(q).
            float uvx = 2f * (qy * z - qz * y);
            float uvy = 2f * (qz * x - qx * z);
            float uvz = 2f * (qx * y - qy * x);
            return new Point {
                X = x + qw * uvx + qy * uvz - qz * uvy + 0.5f + offsetX,
                Y = y + qw * uvy + qz * uvx - qx * uvz + 0.5f + offsetY,
                Z = z + qw * uvz + qx * uvy - qy * uvx + 0.5f + offsetZ
            };
        }
    }
}
