/*
 * Finds the current world's heightmap file and works out its square edge length and sample width
 * from the byte count alone. It then downsamples it to a square grid of 8-bit elevations, at most
 * 512 on a side, by nearest-neighbour picking. Build runs the whole path: ResolveHeightmapPath
 * picks the file, PerfectSquare and ReadGzipLength size it, and SampleRaw (seeking) or SampleGzip
 * (streaming) fill the grid through SampleRow and ReadExactly. Build returns the grid with world
 * bounds, elevation range, file timestamp and an optional biome PNG. Any exception becomes the
 * response's Error and a logged warning instead of escaping.
 */
using System;
using System.IO;
using System.IO.Compression;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    internal static class TerrainMapHelper
    {
        private const int DefaultSamples = 512;
        private const int MinWorldSize = 512;
        private const int MaxWorldSize = 32768;
        internal static MapTerrainResponse Build(int requestedSamples)
        {
            var response = new MapTerrainResponse();
            try
            {
                var path = ResolveHeightmapPath();
                if (path == null)
                {
                    response.Error = "World heightmap (dtm.raw) was not found.";
                    return response;
                }
                bool gzip = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
                // For gzip files the length comes from the trailer, which holds the uncompressed
                // size modulo 2^32, so no decompression is needed to size the map.
                long fileLength = gzip ? ReadGzipLength(path) : new FileInfo(path).Length;
                int bytesPerSample = 1;
                // One byte per sample is tried first. Only a length that is not a perfect square
                // and is even is retried as 16-bit. For example, 33,554,432 bytes is not a square,
                // and half of it is 4096², so it reads as a 4096-edge map with 2 bytes per sample.
                int sourceSize = PerfectSquare(fileLength);
                if (sourceSize == 0 && (fileLength & 1L) == 0L)
                {
                    sourceSize = PerfectSquare(fileLength / 2);
                    bytesPerSample = 2;
                }
                if (sourceSize < MinWorldSize || sourceSize > MaxWorldSize)
                {
                    response.Error = "World heightmap has an unsupported size.";
                    return response;
                }
                // A non-positive request means 512, and any other request is clamped to 128..512,
                // so a request of 2000 gives 512 and 50 gives 128.
                int target = Math.Max(128, Math.Min(DefaultSamples, requestedSamples <= 0 ? DefaultSamples : requestedSamples));
                target = Math.Min(target, sourceSize);
                byte[] samples = gzip
                    ? SampleGzip(path, sourceSize, target, bytesPerSample)
                    : SampleRaw(path, sourceSize, target, bytesPerSample);
                // The grid is never empty because target is at least 128, so min and max always
                // end up taken from real samples.
                int min = 255, max = 0;
                for (int i = 0; i < samples.Length; i++)
                {
                    if (samples[i] < min) min = samples[i];
                    if (samples[i] > max) max = samples[i];
                }
                response.Available = true;
                response.Width = target;
                response.Height = target;
                response.WorldSize = sourceSize;
                // The bounds are centred on the origin with integer halving. An odd edge such as
                // 1025 gives -512..512.
                response.WorldMinX = -sourceSize / 2;
                response.WorldMinZ = -sourceSize / 2;
                response.WorldMaxX = sourceSize / 2;
                response.WorldMaxZ = sourceSize / 2;
                response.MinElevation = min;
                response.MaxElevation = max;
                // Round-trip "O" format, so the timestamp string can be compared exactly.
                response.SourceStampUtc = File.GetLastWriteTimeUtc(path).ToString("O");
                response.SamplesBase64 = Convert.ToBase64String(samples);
                response.BiomesPngBase64 = ReadBiomePng(path);
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
                Log.Warning("[CylaLix] TerrainMapHelper: " + ex.Message);
            }
            return response;
        }

        /// <summary>Optional biomes.png beside the heightmap, returned as base64 when it is a valid PNG.</summary>
        private static string ReadBiomePng(string heightmapPath)
        {
            try
            {
                var dir = Path.GetDirectoryName(heightmapPath);
                if (string.IsNullOrWhiteSpace(dir)) return "";
                var pngPath = Path.Combine(dir, "biomes.png");
                if (!File.Exists(pngPath)) return "";
                var info = new FileInfo(pngPath);
                // A file must hold at least 24 bytes to contain the signature and the width and
                // height fields read below.
                if (info.Length < 24L || info.Length > 4L * 1024L * 1024L) return "";
                var bytes = File.ReadAllBytes(pngPath);
                // The 8-byte PNG signature.
                if (bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71 ||
                    bytes[4] != 13 || bytes[5] != 10 || bytes[6] != 26 || bytes[7] != 10)
                    return "";
                // Width and height are the big-endian IHDR fields at byte offsets 16–23 of a PNG.
                var width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                var height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
                if (width < 1 || width > 4096 || height < 1 || height > 4096) return "";
                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] TerrainMapHelper biome texture: " + ex.Message);
                return "";
            }
        }

        private static string ResolveHeightmapPath()
        {
            string userDataDir = "";
            string saveDir = "";
            try { userDataDir = GameIO.GetUserGameDataDir() ?? ""; } catch { }
            try { saveDir = GameIO.GetSaveGameDir() ?? ""; } catch { }
            var worldLeaf = "";
            // The world name is taken as the name of the save directory's parent. When that is
            // blank, the stored GameWorld preference is used instead.
            try { worldLeaf = System.IO.Directory.GetParent(saveDir)?.Name ?? ""; } catch { }
            if (string.IsNullOrWhiteSpace(worldLeaf))
                worldLeaf = WorldStatsHelper.PrefString("GameWorld");

            // The order matters because the first existing file wins: the save directory, then
            // GeneratedWorlds and Worlds under user data, then Data/Worlds under the base
            // directory and up to five of its ancestors.
            var candidates = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(saveDir))
                candidates.Add(saveDir);
            if (!string.IsNullOrWhiteSpace(userDataDir))
            {
                candidates.Add(Path.Combine(userDataDir, "GeneratedWorlds", worldLeaf));
                candidates.Add(Path.Combine(userDataDir, "Worlds", worldLeaf));
            }
            try
            {
                var probe = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                for (int hop = 0; probe != null && hop < 6; hop++, probe = probe.Parent)
                    candidates.Add(Path.Combine(probe.FullName, "Data", "Worlds", worldLeaf));
            }
            catch { }

            foreach (var dir in candidates)
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                // Names are in order of preference within each directory.
                foreach (var name in new[] { "dtm_processed.raw", "dtm.raw", "dtm_block.raw.gz" })
                {
                    var path = Path.Combine(dir, name);
                    if (File.Exists(path)) return path;
                }
            }

            // This is the fallback when no candidate holds a heightmap. Directory.Exists is false
            // for the empty path, so this scan is skipped when there is no user data directory.
            var generatedRoot = string.IsNullOrWhiteSpace(userDataDir)
                ? ""
                : Path.Combine(userDataDir, "GeneratedWorlds");
            if (Directory.Exists(generatedRoot))
            {
                var heightmaps = new System.Collections.Generic.List<string>();
                foreach (var world in Directory.GetDirectories(generatedRoot))
                    foreach (var name in new[] { "dtm_processed.raw", "dtm.raw", "dtm_block.raw.gz" })
                    {
                        var path = Path.Combine(world, name);
                        if (File.Exists(path)) heightmaps.Add(path);
                    }
                // A result is returned only when exactly one file is found across all generated
                // worlds. Two worlds, or one world holding two of the names, yields null.
                if (heightmaps.Count == 1) return heightmaps[0];
            }
            return null;
        }

        private static int PerfectSquare(long length)
        {
            // Lengths above 1 GiB are rejected. Below that bound, the double square root is
            // precise enough for the exact check on the next lines.
            if (length <= 0L || length > 1073741824L) return 0;
            int root = (int)Math.Sqrt(length);
            return (long)root * root == length ? root : 0;
        }

        private static long ReadGzipLength(string path)
        {
            using (var raw = File.OpenRead(path))
            {
                // A file too short for a trailer reports length 0, which PerfectSquare turns into
                // an unsupported size.
                if (raw.Length < 4L) return 0L;
                raw.Seek(-4L, SeekOrigin.End);
                var b = new byte[4];
                if (raw.Read(b, 0, 4) != 4) return 0L;
                return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
            }
        }

        private static byte[] SampleRaw(string path, int sourceSize, int target, int bytesPerSample)
        {
            var output = new byte[target * target];
            var row = new byte[sourceSize * bytesPerSample];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, row.Length, FileOptions.RandomAccess))
            {
                for (int y = 0; y < target; y++)
                {
                    // Picks the source row at the centre of each output row's span. With
                    // sourceSize 4096 and target 512, y=0 reads row 4 and y=1 reads row 12.
                    int sourceY = Math.Min(sourceSize - 1, (int)((((long)y * sourceSize) + (sourceSize / 2)) / target));
                    // Each chosen row is reached by seeking, so only target rows are read from
                    // disk.
                    stream.Position = (long)sourceY * row.Length;
                    ReadExactly(stream, row);
                    SampleRow(row, output, y * target, sourceSize, target, bytesPerSample);
                }
            }
            return output;
        }

        private static byte[] SampleGzip(string path, int sourceSize, int target, int bytesPerSample)
        {
            var output = new byte[target * target];
            var row = new byte[sourceSize * bytesPerSample];
            using (var file = File.OpenRead(path))
            using (var gzip = new GZipStream(file, CompressionMode.Decompress))
            {
                int nextTarget = 0;
                // A gzip stream cannot seek, so every source row is decompressed in order. Each
                // one is then handed to the output rows that map onto it.
                for (int sy = 0; sy < sourceSize; sy++)
                {
                    ReadExactly(gzip, row);
                    // nextTarget carries over between source rows. Because the mapped source row
                    // never decreases as nextTarget grows, stopping at the first mismatch leaves
                    // no output row skipped.
                    for (; nextTarget < target; nextTarget++)
                    {
                        int sourceY = Math.Min(sourceSize - 1, (int)((((long)nextTarget * sourceSize) + (sourceSize / 2)) / target));
                        if (sourceY != sy) break;
                        SampleRow(row, output, nextTarget * target, sourceSize, target, bytesPerSample);
                    }
                }
            }
            return output;
        }

        private static void SampleRow(byte[] source, byte[] output, int offset, int sourceSize, int target, int bytesPerSample)
        {
            for (int x = 0; x < target; x++)
            {
                int sourceX = Math.Min(sourceSize - 1, (int)((((long)x * sourceSize) + (sourceSize / 2)) / target));
                if (bytesPerSample == 1)
                {
                    // One byte per sample.
                    output[offset + x] = source[sourceX];
                    continue;
                }
                // 16-bit little-endian samples are scaled to an 8-bit value with rounding.
                int value16 = source[sourceX * 2] | (source[(sourceX * 2) + 1] << 8);
                // Dividing by 257 maps 0..65535 onto 0..255 with rounding: 65535 gives 255 and
                // 32768 gives 128.
                output[offset + x] = (byte)Math.Max(0, Math.Min(255, ((value16 + 128) / 257)));
            }
        }

        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                // Read may return fewer bytes than asked for, hence the loop. A zero-byte read
                // means the file is shorter than its size implied, and the exception surfaces as
                // the response's Error.
                if (read <= 0) throw new EndOfStreamException("World heightmap ended early.");
                offset += read;
            }
        }
    }
}
