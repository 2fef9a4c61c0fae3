/*
 * Copies prefab cells in bounded batches by mapping a linear cursor to x, y, z, and decides when a
 * zero saved density becomes the engine's air value. Sizes are capped at 384 × 256 × 384 and at
 * 2,000,000 cells in total.
 */
#nullable disable

using System;

namespace CylaLix.Agent
{
    internal static class PoiTerrainPreparation
    {
        internal const int MaxCellsPerBatch = 4096;

        /// <summary>
        /// Only a zero saved density is replaced, and only for air blocks or blocks that are
        /// neither terrain nor solid cubes. Example: saved 0 on a non-terrain, non-cube shape gives
        /// nativeAir; saved 5 is always returned as 5.
        /// </summary>
        internal static sbyte Density(
            sbyte saved, bool isAir, bool isTerrain,
            bool isSolidCube, sbyte nativeAir)
        {
            return saved == 0 && (isAir || (!isTerrain && !isSolidCube))
                ? nativeAir : saved;
        }

        /// <summary>
        /// Copies cells from cursor up to MaxCellsPerBatch further or to the end, stopping early
        /// when yieldBatch reports true. Returns the next cursor, which equals the total when done.
        /// </summary>
        internal static int CopyBatch(
            int cursor, int sx, int sy, int sz,
            Action<int, int, int> copyCell,
            Func<bool> isCurrent,
            Func<bool> withinDeadline,
            Func<bool> yieldBatch)
        {
            long totalCells = (long)sx * sy * sz;
            if (sx < 1 || sy < 1 || sz < 1
                    || sx > 384
                    || sy > 256
                    || sz > 384
                    || totalCells > 2000000L
                    || cursor < 0 || cursor > totalCells)
                throw new ArgumentOutOfRangeException("cursor");
            int end = Math.Min(
                (int)totalCells,
                cursor + MaxCellsPerBatch);
            for (; cursor < end; cursor++)
            {
                if (!isCurrent()) throw new OperationCanceledException();
                if (!withinDeadline()) throw new PoiTerrainLimitException();
                // x varies fastest, then z, then y. Example with sx = 4, sz = 3: cursor 13 gives x
                // = 1, voxel 3, y = 1, z = 0.
                int layer = cursor % sx;
                int voxel = cursor / sx;
                int x = layer, y = voxel / sz, z = voxel % sz;
                copyCell(x, y, z);
                // The increment before break makes the returned cursor point past the cell just
                // copied.
                if (yieldBatch()) { cursor++; break; }
            }
            return cursor;
        }
    }
}
