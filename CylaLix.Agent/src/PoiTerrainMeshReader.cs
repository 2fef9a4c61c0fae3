/*
 * Builds a terrain mesh for a prefab by running short steps on the Unity main thread through
 * PoiTerrainDispatch, with async pauses between them, and reports every outcome as a
 * PoiTerrainMeshData result instead of throwing. A semaphore lets only one read run at a time. The
 * first step reads the prefab size and allocates the output data and an empty scratch prefab.
 * Batched steps copy blocks and adjusted densities into that scratch prefab, and a further step
 * creates the mesh generator and six voxel meshes. Region-by-region steps then mesh the scratch
 * prefab and append vertices, indices and an optional basis to the data. Every step rechecks the
 * connected and isCurrent callbacks and a shared 20 s deadline.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    internal static class PoiTerrainMeshReader
    {
        /// <summary>
        /// Overall deadline in milliseconds. Each dispatch receives what remains of it, and the
        /// loops throw PoiTerrainLimitException once it is reached, which ends the read as
        /// "limited".
        /// </summary>
        private const int MaxElapsedMs = 20000;
        /// <summary>
        /// Main-thread time budget per dispatch. A copy batch or meshing slice stops after the
        /// first cell or region that brings its own stopwatch to 4 ms.
        /// </summary>
        private const int SliceBudgetMs = 4;
        /// <summary>
        /// Upper bound on the 8-cell regions meshed in one dispatch, even when the slice budget
        /// still has time left.
        /// </summary>
        private const int MaxSlicesPerBatch = 16;
        /// <summary>
        /// Single slot, so only one read runs at a time. ReadAsync waits for it for up to 3 s and
        /// releases it in its outermost finally.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Reflection handle to TerrainSubMesh's "needToAdd" member. If the field is not found this
        /// is null, and Clear skips that list.
        /// </summary>
        private static readonly FieldInfo NeedToAdd =
            typeof(TerrainSubMesh).GetField(
                "needToAdd",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Returns "unsupported", "limited", "cancelled" or "failed" failures from the catch
        /// blocks. Only when every stage completes does it return data.Finish. isCurrent is checked
        /// at the start of each main-thread step; connected is also checked per copied cell and per
        /// meshed region.
        /// </summary>
        internal static async Task<PoiTerrainMesh> ReadAsync(
                Prefab prefab, Func<bool> isCurrent, Func<bool> connected)
        {
            // Started before the gate wait, so time spent waiting counts against the deadline and
            // appears in the reported milliseconds.
            Stopwatch elapsed = Stopwatch.StartNew();
            // Without a main-thread context nothing can be dispatched, so the result is
            // "unsupported" with 0 ms.
            if (MainThread.Context == null)
                return PoiTerrainMeshData.Failure("unsupported", 0);

            // After 3 s without the slot this returns "limited". The return sits before the try,
            // so the finally's Gate.Release only runs after a successful wait.
            if (!await Gate.WaitAsync(3000).ConfigureAwait(false))
                return PoiTerrainMeshData.Failure(
                        "limited", (int)elapsed.ElapsedMilliseconds);

            // Declared outside the try so the finally can clear the meshes and dispose the data
            // whichever stage threw.
            VoxelMesh[] meshes = null;
            MeshGeneratorPrefab generator = null;
            Prefab preparedPrefab = null;
            PoiTerrainMeshData data = null;
            try
            {
                // Captured by the dispatched delegates. The x, y, z cursor survives across
                // dispatches, so each meshing slice resumes where the previous one stopped.
                int sx = 0, sy = 0, sz = 0;
                int x = 0, y = 0, z = 0;
                // First main-thread step. It captures the size and creates the output data and an
                // empty scratch prefab of the same size, which the later steps fill.
                await PoiTerrainDispatch.RunAsync(
                        MainThread.Context,
                        delegate
                        {
                            if (!connected() || !isCurrent())
                                throw new OperationCanceledException();
                            sx = prefab.size.x;
                            sy = prefab.size.y;
                            sz = prefab.size.z;
                            data = new PoiTerrainMeshData(sx, sy, sz);
                            preparedPrefab = new Prefab(new Vector3i(sx, sy, sz));
                        },
                        connected,
                        MaxElapsedMs - (int)elapsed.ElapsedMilliseconds)
                    .ConfigureAwait(false);

                // Linear cell cursor handed to CopyBatch and replaced by its return value after
                // every batch.
                int preparedCells = 0;
                // checked makes an int overflow throw OverflowException, which reaches the general
                // catch and yields "failed". CopyBatch itself rejects sizes beyond its limits.
                int totalCells = checked(sx * sy * sz);
                while (preparedCells < totalCells)
                {
                    // Each dispatch copies at most PoiTerrainPreparation.MaxCellsPerBatch cells
                    // and stops earlier once the 4 ms batch budget is used.
                    await PoiTerrainDispatch.RunAsync(
                            MainThread.Context,
                            delegate
                            {
                                if (!connected() || !isCurrent())
                                    throw new OperationCanceledException();
                                Stopwatch batch = Stopwatch.StartNew();
                                using (new PoiTerrainCacheScope(prefab))
                                {
                                    preparedCells = PoiTerrainPreparation.CopyBatch(
                                        preparedCells, sx, sy, sz,
                                        delegate(int cx, int cy, int cz)
                                        {
                                            // A legacy water block raises NotSupportedException,
                                            // so the whole read ends as "unsupported".
                                            BlockValue block = prefab.GetBlock(cx, cy, cz);
                                            if (block.isWater)
                                                throw new NotSupportedException(
                                                    "Legacy water block in terrain preparation.");
                                            Block blockType = block.Block;
                                            BlockShape shape = blockType?.shape;
                                            bool isTerrain = shape != null && shape.IsTerrain();
                                            // A block without a shape counts as a solid cube, so a
                                            // zero saved density is not turned into air for it.
                                            bool isSolidCube = shape == null || shape.IsSolidCube;
                                            // Example: an air block with saved density 0 yields
                                            // MarchingCubes.DensityAir. A terrain block with saved
                                            // density 0 keeps 0.
                                            sbyte density = PoiTerrainPreparation.Density(
                                                prefab.GetDensity(cx, cy, cz),
                                                block.isair,
                                                isTerrain,
                                                isSolidCube,
                                                MarchingCubes.DensityAir);
                                            if (isTerrain)
                                                data.MarkTerrain(cx, cy, cz);
                                            // Only non-zero raw blocks and densities other than
                                            // air are written, so the scratch prefab receives
                                            // nothing for cells that are empty on both counts.
                                            if (block.rawData != 0)
                                                preparedPrefab.SetBlock(cx, cy, cz, block);
                                            if (density != MarchingCubes.DensityAir)
                                                preparedPrefab.SetDensity(
                                                    cx, cy, cz, density);
                                        },
                                        connected,
                                        delegate { return elapsed.ElapsedMilliseconds < MaxElapsedMs; },
                                        delegate
                                        {
                                            // Checked after each copied cell, so at least one cell
                                            // is copied per dispatch.
                                            return batch.ElapsedMilliseconds >= SliceBudgetMs;
                                        });
                                }
                            },
                            connected,
                            MaxElapsedMs - (int)elapsed.ElapsedMilliseconds)
                        .ConfigureAwait(false);
                    // Pauses 1 ms off the main thread between batches; after the last batch the
                    // loop exits without waiting.
                    if (preparedCells < totalCells)
                        await Task.Delay(1).ConfigureAwait(false);
                }

                // Third step. It builds a generator over the scratch prefab and six meshes. Only
                // index 5 is a VoxelMeshTerrain, and that is the one Append reads; the others are
                // plain VoxelMesh instances with color and UV flags.
                await PoiTerrainDispatch.RunAsync(
                        MainThread.Context,
                        delegate
                        {
                            if (!connected() || !isCurrent())
                                throw new OperationCanceledException();
                            generator = new MeshGeneratorPrefab(preparedPrefab);
                            meshes = new VoxelMesh[6];
                            for (int voxelDirection = 0;
                                    voxelDirection < 6;
                                    voxelDirection++)
                                meshes[voxelDirection] = voxelDirection == 5
                                    ? new VoxelMeshTerrain(5, 500) {
                                        IsPreviewVoxelMesh = true
                                    }
                                    : new VoxelMesh(
                                            voxelDirection,
                                            1,
                                            VoxelMesh.CreateFlags.Color
                                                | VoxelMesh.CreateFlags.UV);
                        },
                        connected,
                        MaxElapsedMs - (int)elapsed.ElapsedMilliseconds)
                    .ConfigureAwait(false);

                // The cursor moves in steps of 8: x first, then z, then y. A start equal to the
                // size is still meshed. Example with sx = 10: x goes 0, 8, then 16 > 10 resets x
                // to 0 and adds 8 to z.
                while (y <= sy)
                {
                    // The same checks run before each dispatch and again for every region inside
                    // it.
                    if (!connected()) throw new OperationCanceledException();
                    if (elapsed.ElapsedMilliseconds >= MaxElapsedMs)
                        throw new PoiTerrainLimitException();

                    await PoiTerrainDispatch.RunAsync(
                            MainThread.Context,
                            delegate
                            {
                                if (!connected() || !isCurrent())
                                    throw new OperationCanceledException();
                                Stopwatch slice = Stopwatch.StartNew();
                                // One scratch Mesh is shared by all regions of this dispatch for
                                // the basis step and destroyed in the finally below.
                                Mesh basisScratch = null;
                                try
                                {
                                    for (int completed = 0;
                                            y <= sy && completed < MaxSlicesPerBatch;
                                            completed++)
                                    {
                                        if (!connected())
                                            throw new OperationCanceledException();
                                        if (elapsed.ElapsedMilliseconds >= MaxElapsedMs)
                                            throw new PoiTerrainLimitException();
                                        // Region bounds come from PoiTerrainMeshData.InclusiveEnd
                                        // and are passed as the generator's end corner.
                                        int endX = PoiTerrainMeshData.InclusiveEnd(x, sx);
                                        int endY = PoiTerrainMeshData.InclusiveEnd(y, sy);
                                        int endZ = PoiTerrainMeshData.InclusiveEnd(z, sz);
                                        try
                                        {
                                            // The generator reads the scratch prefab, not the
                                            // source prefab, inside its own cache scope.
                                            using (new PoiTerrainCacheScope(preparedPrefab))
                                                generator.GenerateMeshTerrainOnly(
                                                    new Vector3i(x, y, z),
                                                    new Vector3i(endX, endY, endZ),
                                                    meshes);
                                            // Only the terrain mesh at index 5 feeds the output.
                                            Append(
                                                data,
                                                (VoxelMeshTerrain)meshes[5],
                                                ref basisScratch);
                                        }
                                        finally { Clear(meshes); }
                                        x += 8;
                                        if (x > sx)
                                        {
                                            x = 0;
                                            z += 8;
                                            if (z > sz)
                                            {
                                                z = 0;
                                                y += 8;
                                            }
                                        }
                                        // Checked after the cursor has advanced, so the next
                                        // dispatch does not repeat a finished region.
                                        if (slice.ElapsedMilliseconds >= SliceBudgetMs)
                                            break;
                                    }
                                }
                                finally
                                {
                                    // A failed destroy of the scratch mesh disables the basis with
                                    // "failed" instead of aborting the read.
                                    if (basisScratch != null)
                                    {
                                        try
                                        {
                                            UnityEngine.Object.DestroyImmediate(basisScratch);
                                        }
                                        catch (Exception)
                                        {
                                            data.DisableBasis("failed");
                                        }
                                    }
                                }
                            },
                            connected,
                            MaxElapsedMs - (int)elapsed.ElapsedMilliseconds)
                        .ConfigureAwait(false);
                    // Pauses only while regions remain.
                    if (y <= sy)
                        await Task.Delay(1).ConfigureAwait(false);
                }
                // Final main-thread check that the request is still connected and current before
                // building the result.
                await PoiTerrainDispatch.RunAsync(
                        MainThread.Context,
                        delegate
                        {
                            if (!connected() || !isCurrent())
                                throw new OperationCanceledException();
                        },
                        connected,
                        MaxElapsedMs - (int)elapsed.ElapsedMilliseconds)
                    .ConfigureAwait(false);

                // The elapsed milliseconds are passed to Finish along with the collected data.
                return data.Finish((int)elapsed.ElapsedMilliseconds);
            }
            catch (PoiTerrainLimitException)
            {
                // Deadline hits from any loop end up here.
                return PoiTerrainMeshData.Failure(
                    "limited", (int)elapsed.ElapsedMilliseconds);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any connected or isCurrent check ends up here.
                return PoiTerrainMeshData.Failure(
                    "cancelled", (int)elapsed.ElapsedMilliseconds);
            }
            catch (MissingMemberException)
            {
                // Missing game members, type load failures and NotSupportedException, including
                // legacy water, all map to "unsupported".
                return PoiTerrainMeshData.Failure(
                    "unsupported", (int)elapsed.ElapsedMilliseconds);
            }
            catch (TypeLoadException)
            {
                return PoiTerrainMeshData.Failure(
                    "unsupported", (int)elapsed.ElapsedMilliseconds);
            }
            catch (NotSupportedException)
            {
                return PoiTerrainMeshData.Failure(
                    "unsupported", (int)elapsed.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                // Any other exception is logged only by its type name and reported as "failed".
                Log.Warning(
                    "[CylaLix] Native POI terrain failed: "
                    + exception.GetType().Name);
                return PoiTerrainMeshData.Failure(
                    "failed", (int)elapsed.ElapsedMilliseconds);
            }
            finally
            {
                // The nested finally makes the gate release and data disposal run even if clearing
                // the meshes throws.
                try
                {
                    if (meshes != null) Clear(meshes);
                }
                finally
                {
                    generator = null;
                    preparedPrefab = null;
                    // Data is disposed on every path, including after Finish has produced the
                    // result.
                    data?.Dispose();
                    Gate.Release();
                }
            }
        }

        /// <summary>
        /// Flattens one region's terrain mesh into arrays: 3 position floats and 2 color floats
        /// (red and green only) per vertex. It then appends each non-empty submesh's triangles with
        /// its three texture slots, and finally tries to add a basis. Example: 4 vertices give 12
        /// position floats and 8 color floats. A region with no vertices or no triangles adds
        /// nothing.
        /// </summary>
        private static void Append(PoiTerrainMeshData data,
                VoxelMeshTerrain mesh, ref Mesh basisMesh)
        {
            int vertexCount = mesh.m_Vertices.Count;
            if (vertexCount == 0 || mesh.Triangles == 0) return;
            // More than 8192 vertices, or a color count that differs from the vertex count, throws
            // InvalidOperationException and fails the whole read as "failed".
            if (vertexCount > 8192 || vertexCount != mesh.m_ColorVertices.Count)
                throw new InvalidOperationException("Invalid native terrain vertices.");
            float[] vertices = new float[vertexCount * 3];
            float[] colors = new float[vertexCount * 2];
            for (int vi = 0; vi < vertexCount; vi++)
            {
                Vector3 vertex = mesh.m_Vertices[vi];
                Color color = mesh.m_ColorVertices[vi];
                vertices[vi * 3] = vertex.x;
                vertices[vi * 3 + 1] = vertex.y;
                vertices[vi * 3 + 2] = vertex.z;
                colors[vi * 2] = color.r;
                colors[vi * 2 + 1] = color.g;
            }
            // The returned offset goes with vertexCount to AppendIndices and to the basis step, so
            // both refer to this region's appended vertices.
            int vertexOffset = data.AppendVertices(vertices, colors);
            foreach (TerrainSubMesh sub in mesh.submeshes)
            {
                if (sub.triangles.Count == 0) continue;
                // A slot without data stays -1. Any texture id set whose size is not 3 throws
                // before reading.
                int[] textureSlots = { -1, -1, -1 };
                if (sub.textureIds.Size != 3)
                    throw new InvalidOperationException("Unsupported native terrain texture slots.");
                for (int ti = 0; ti < 3; ti++)
                    if (sub.textureIds.DataAvail[ti])
                        textureSlots[ti] = sub.textureIds.Data[ti];
                data.AppendIndices(
                    textureSlots, sub.triangles.ToArray(),
                    vertexOffset, vertexCount);
            }
            // Basis failures do not fail the read; they only disable the basis. Missing members,
            // types, entry points or DLLs give "unavailable", out of memory gives "limited", and
            // anything else gives "failed".
            if (data.CanAppendBasis(vertexCount))
            {
                try
                {
                    AppendNativeBasis(data, mesh, vertexOffset, ref basisMesh);
                }
                catch (Exception exception)
                {
                    data.DisableBasis(
                        exception is MissingMemberException
                                || exception is TypeLoadException
                                || exception is NotSupportedException
                                || exception is EntryPointNotFoundException
                                || exception is DllNotFoundException
                            ? "unavailable"
                            : exception is OutOfMemoryException
                                ? "limited"
                                : "failed");
                }
            }
        }

        /// <summary>
        /// NoInlining keeps this method's engine calls in their own compiled method, so type or
        /// member resolution errors thrown when it is compiled surface at the call inside Append's
        /// try. The method loads the region into a Unity Mesh, lets Unity compute tangents, and
        /// computes normals too when the source has none. It reads back uv0, normals and tangents
        /// as 2, 3 and 4 floats per vertex for TryAppendBasis at the given offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AppendNativeBasis(PoiTerrainMeshData data,
            VoxelMeshTerrain source, int offset, ref Mesh scratch)
        {
            int count = source.m_Vertices.Count;
            // UVs must match the vertex count. Normals may be absent (count 0) or must match it.
            if (source.m_Uvs.Count != count || (source.m_Normals.Count != 0
                    && source.m_Normals.Count != count))
                throw new InvalidOperationException("Invalid native terrain basis source.");
            // The scratch mesh is created once per dispatch and reused; Clear(false) empties it
            // and also resets its vertex layout.
            if (scratch == null)
            {
                scratch = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            }
            else
            {
                scratch.Clear(false);
            }
            MeshUnsafeCopyHelper.CopyVertices(source.m_Vertices, scratch);
            MeshUnsafeCopyHelper.CopyUV(source.m_Uvs, scratch);
            // Optional UV channels are copied only when present.
            if (source.UvsCrack != null)
                MeshUnsafeCopyHelper.CopyUV2(source.UvsCrack, scratch);
            if (source.m_Uvs3 != null && source.m_Uvs3.Items != null)
                MeshUnsafeCopyHelper.CopyUV3(source.m_Uvs3, scratch);
            if (source.m_Uvs4 != null && source.m_Uvs4.Items != null)
                MeshUnsafeCopyHelper.CopyUV4(source.m_Uvs4, scratch);
            MeshUnsafeCopyHelper.CopyColors(source.m_ColorVertices, scratch);
            // One Unity submesh per source submesh, including empty ones, so submesh indices stay
            // aligned.
            scratch.subMeshCount = source.submeshes.Count;
            for (int i = 0; i < source.submeshes.Count; i++)
                MeshUnsafeCopyHelper.CopyTriangles(source.submeshes[i].triangles, scratch, i);
            // Tangents are recalculated every time after the UVs and normals are set.
            if (source.m_Normals.Count == 0) scratch.RecalculateNormals();
            else MeshUnsafeCopyHelper.CopyNormals(source.m_Normals, scratch);
            scratch.RecalculateTangents();
            GameUtils.SetMeshVertexAttributes(scratch, false);
            var uvs = new List<Vector2>(count);
            var normals = new List<Vector3>(count);
            var tangents = new List<Vector4>(count);
            scratch.GetUVs(0, uvs);
            scratch.GetNormals(normals);
            scratch.GetTangents(tangents);
            // A count mismatch on read-back throws; Append turns this into a disabled basis with
            // "failed".
            if (uvs.Count != count || normals.Count != count || tangents.Count != count)
                throw new InvalidOperationException("Native terrain basis is incomplete.");
            var uvArray = new float[count * 2];
            var normalArray = new float[count * 3];
            var tangentArray = new float[count * 4];
            for (int i = 0; i < count; i++)
            {
                uvArray[i * 2] = uvs[i].x;
                uvArray[i * 2 + 1] = uvs[i].y;
                normalArray[i * 3] = normals[i].x;
                normalArray[i * 3 + 1] = normals[i].y;
                normalArray[i * 3 + 2] = normals[i].z;
                tangentArray[i * 4] = tangents[i].x;
                tangentArray[i * 4 + 1] = tangents[i].y;
                tangentArray[i * 4 + 2] = tangents[i].z;
                tangentArray[i * 4 + 3] = tangents[i].w;
            }
            data.TryAppendBasis(offset, uvArray, normalArray, tangentArray);
        }

        /// <summary>
        /// Empties the meshes between regions. For the terrain mesh it also clears each submesh's
        /// triangle list and, through reflection, its needToAdd list when that field exists. Null
        /// entries are skipped.
        /// </summary>
        private static void Clear(VoxelMesh[] meshes)
        {
            foreach (VoxelMesh vm in meshes)
            {
                if (vm is VoxelMeshTerrain tm)
                {
                    foreach (TerrainSubMesh sm in tm.submeshes)
                    {
                        sm.triangles.Clear();
                        (NeedToAdd?.GetValue(sm) as ArrayListMP<int>)?.Clear();
                    }
                }
                vm?.ClearMesh();
            }
        }
    }
}
