/*
 * Forces a rectangular block area to load by registering temporary chunk observers over it, then
 * polls until every chunk in the area is cached and decorated or a timeout passes. LoadAreaAsync
 * converts the corners to chunk coordinates and checks the chunk and observer counts against the
 * caller's limits. It then registers observers on the main thread and polls CountReady every 250
 * ms, reporting progress. Once the area is ready, it runs the optional sync callback and then the
 * async one while the observers are still registered. The finally block removes every observer
 * that was added, on the main thread, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace CylaLix.Agent
{
    internal static class ChunkObserverLoader
    {
        /// <summary>
        /// Each observer gets this view and sits on a tile 2*3+1 = 7 chunks wide.
        /// </summary>
        private const int ObserverView = 3;
        private const int ObserverSpan = ObserverView * 2 + 1;

        internal static async Task<Result> LoadAreaAsync(
            int x1, int z1, int x2, int z2, int maxChunks, int maxObservers, int timeoutSeconds,
            Action<int, int> onProgress = null, Action whileLoaded = null, Func<Task> whileLoadedAsync = null,
            int observerPaddingChunks = 0)
        {
            // The arithmetic shift floors toward negative infinity, so block -1 lands in chunk -1
            // and block 15 in chunk 0.
            int minCx = Math.Min(x1, x2) >> 4, maxCx = Math.Max(x1, x2) >> 4;
            int minCz = Math.Min(z1, z2) >> 4, maxCz = Math.Max(z1, z2) >> 4;
            // Computed in long so very wide areas cannot overflow before the maxChunks check.
            // TotalChunks is clamped to int.MaxValue for reporting.
            long width = (long)maxCx - minCx + 1, height = (long)maxCz - minCz + 1;
            long totalLong = width * height;
            var result = new Result { TotalChunks = totalLong > int.MaxValue ? int.MaxValue : (int)totalLong };
            if (width <= 0 || height <= 0 || totalLong <= 0 || totalLong > maxChunks)
            {
                result.Error = $"Selected area spans {totalLong:N0} chunks; the safe loader limit is {maxChunks:N0}.";
                return result;
            }

            // Padding is clamped to 0..2 extra chunks per side and widens only the observer grid.
            // Readiness is still counted over the unpadded area.
            int padding = Math.Max(0, Math.Min(2, observerPaddingChunks));
            long expandedMinCx = (long)minCx - padding, expandedMaxCx = (long)maxCx + padding;
            long expandedMinCz = (long)minCz - padding, expandedMaxCz = (long)maxCz + padding;

            var observerCenters = new List<(int X, int Z)>();
            // Tiles the padded area in 7-chunk steps and centers an observer in each tile,
            // clipping the last tile at the edge. Example: chunks 0..9 give tile 0..6 with center
            // 3 and tile 7..9 with center 8.
            for (long ox = expandedMinCx; ox <= expandedMaxCx; ox += ObserverSpan)
                for (long oz = expandedMinCz; oz <= expandedMaxCz; oz += ObserverSpan)
                {
                    int endX = (int)Math.Min(ox + ObserverSpan - 1, expandedMaxCx);
                    int endZ = (int)Math.Min(oz + ObserverSpan - 1, expandedMaxCz);
                    observerCenters.Add(((int)ox + (endX - (int)ox) / 2, (int)oz + (endZ - (int)oz) / 2));
                }
            if (observerCenters.Count > maxObservers)
            {
                result.Error = $"Selected area needs {observerCenters.Count:N0} transient observers; the safe limit is {maxObservers:N0}.";
                return result;
            }

            var observers = new List<object>();
            var loadingClock = Stopwatch.StartNew();
            var loadingLimit = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds));
            try
            {
                result.ReadyChunks = CountReady(minCx, minCz, maxCx, maxCz);
                Report(onProgress, result.ReadyChunks, result.TotalChunks);
                // When everything is already loaded and there is no async callback, no observers
                // are registered. With an async callback, observers are registered first so the
                // callback runs with them in place.
                if (result.ReadyChunks == result.TotalChunks && whileLoadedAsync == null)
                {
                    result.Ok = true;
                    InvokeWhileLoaded(result, whileLoaded);
                    await InvokeWhileLoadedAsync(result, whileLoadedAsync).ConfigureAwait(false);
                    return result;
                }

                string registrationError = null;
                MainThread.Run(() =>
                {
                    try
                    {
                        var game = GameManager.Instance;
                        if (game == null) { registrationError = "no GameManager"; return; }
                        foreach (var center in observerCenters)
                        {
                            var observer = game.AddChunkObserver(
                                new Vector3((float)(center.X * 16L + 8L), 0f, (float)(center.Z * 16L + 8L)),
                                false, ObserverView, -1);
                            // Registration stops at the first null. Observers added so far stay in
                            // the list and are removed in finally.
                            if (observer == null) { registrationError = "AddChunkObserver returned null"; return; }
                            observers.Add(observer);
                        }
                    }
                    catch (Exception ex) { registrationError = ex.Message; }
                });
                if (!string.IsNullOrWhiteSpace(registrationError) || observers.Count != observerCenters.Count)
                {
                    result.Error = "force-load: " + (registrationError ?? "not every observer was registered");
                    return result;
                }

                // The timeout is at least one second. Because the check comes before each 250 ms
                // delay, the last poll can land up to one delay past the limit.
                while (loadingClock.Elapsed < loadingLimit)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    result.ReadyChunks = CountReady(minCx, minCz, maxCx, maxCz);
                    Report(onProgress, result.ReadyChunks, result.TotalChunks);
                    if (result.ReadyChunks == result.TotalChunks)
                    {
                        result.Ok = true;
                        InvokeWhileLoaded(result, whileLoaded);
                        await InvokeWhileLoadedAsync(result, whileLoadedAsync).ConfigureAwait(false);
                        return result;
                    }
                }
                result.Error = $"Chunk loading timed out with {result.ReadyChunks:N0} of {result.TotalChunks:N0} chunks ready.";
                return result;
            }
            finally
            {
                if (observers.Count > 0)
                    MainThread.Run(() =>
                    {
                        foreach (var observer in observers)
                            try { GameManager.Instance?.RemoveChunkObserver((ChunkManager.ChunkObserver)observer); }
                            catch (Exception ex) { Log.Warning("[CylaLix] RemoveChunkObserver: " + ex.Message); }
                    });
            }
        }

        private static int CountReady(int minCx, int minCz, int maxCx, int maxCz)
        {
            int ready = 0;
            MainThread.Run(() =>
            {
                for (int cx = minCx; cx <= maxCx; cx++)
                    for (int cz = minCz; cz <= maxCz; cz++)
                        if (IsChunkReady(cx, cz)) ready++;
            });
            return ready;
        }

        internal static bool IsChunkReady(int cx, int cz)
        {
            try
            {
                var world = GameManager.Instance?.World;
                if (world == null) return false;
                var chunk = V3Compat.CachedChunk(world, cx, cz);
                if (chunk == null) return false;
                // A cached chunk that still needs decoration is not ready. If reading that flag
                // throws, the chunk counts as ready.
                try { if (chunk.NeedsDecoration) return false; } catch { }
                return true;
            }
            catch { return false; }
        }

        private static void Report(Action<int, int> callback, int ready, int total)
        {
            // Progress callback exceptions are swallowed so a failing listener cannot abort the
            // load.
            try { callback?.Invoke(ready, total); } catch { }
        }

        private static void InvokeWhileLoaded(Result result, Action callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Error = "loaded-area action failed: " + ex.Message;
            }
        }

        private static async Task InvokeWhileLoadedAsync(Result result, Func<Task> callback)
        {
            // Skipped when the sync callback already failed, so its error message is kept.
            if (callback == null || !result.Ok) return;
            try { await callback().ConfigureAwait(false); }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Error = "loaded-area action failed: " + ex.Message;
            }
        }

        internal sealed class Result
        {
            public bool Ok;
            public int TotalChunks;
            public int ReadyChunks;
            /// <summary>
            /// Empty rather than null, so callers can read it without a null check.
            /// </summary>
            public string Error = "";
        }
    }
}
