/*
 * Finds the current world's terrain heightmap, works out its square side and sample width from its
 * byte count, and shrinks it to a square grid of one-byte elevations for a MapTerrainResponse.
 * Build drives the work: ResolveHeightmapPath picks the file, and PerfectSquare tests the file
 * length (or the gzip trailer length) to choose one or two bytes per sample. SampleRaw then seeks
 * straight to each chosen row, while SampleGzip decompresses every row in order; both pass the
 * chosen rows to SampleRow. Exceptions inside Build become the response's Error text instead of
 * escaping. A biomes.png beside the heightmap is attached when its header passes checks.
 */
namespace CylaLix.Agent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Reads the world's terrain heightmap and downsamples it. The heightmap is a raw grid
    /// of surface elevations (dtm_processed.raw, dtm.raw or the gzipped dtm_block.raw.gz),
    /// stored with one or two bytes per sample.
    /// </summary>
    internal static class TerrainMapHelper
    {
        private const int DefaultSamples = 512;
        private const int MinWorldSize = 512;
        private const int MaxWorldSize = 32768;

        internal static Protocol.MapTerrainResponse Build(int requestedSamples)
        {
            var response = new Protocol.MapTerrainResponse();
            try
            {
                string path = ResolveHeightmapPath();
                if (path is null) { response.Error = "World heightmap (dtm.raw) was not found."; return response; }

                bool compressed = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
                long fileLength = compressed ? ReadGzipLength(path) : new FileInfo(path).Length;
                int bytesPerSample = 1;
                // A file of 16,777,216 bytes is 4096 squared, so it reads as 4096 by 4096 at one
                // byte per sample.
                int sourceSize = PerfectSquare(fileLength);
                // When the length is not a square, half of it is tried as 16-bit samples:
                // 33,554,432 bytes is not square, but 16,777,216 is, giving 4096 at two bytes.
                if (sourceSize == 0 && fileLength % 2 == 0)
                {
                    sourceSize = PerfectSquare(fileLength / 2);
                    bytesPerSample = 2;
                }
                // A zero from PerfectSquare also ends here, so lengths matching neither layout are
                // rejected.
                if (sourceSize < MinWorldSize || sourceSize > MaxWorldSize)
                {
                    response.Error = "World heightmap has an unsupported size.";
                    return response;
                }

                // Missing or non-positive requests use 512, and the rest are clamped to 128..512:
                // a request of 1000 gives 512 and 50 gives 128.
                int target = Math.Max(128, Math.Min(512, requestedSamples <= 0 ? DefaultSamples : requestedSamples));
                target = Math.Min(target, sourceSize);
                byte[] samples = compressed ? SampleGzip(path, sourceSize, target, bytesPerSample)
                                            : SampleRaw(path, sourceSize, target, bytesPerSample);
                // The bounds start inverted so the first sample sets both; the grid holds at least
                // 128 by 128 samples, so they always end up set.
                int minimum = 255, maximum = 0;
                for (int index = 0; index < samples.Length; ++index)
                {
                    if (samples[index] < minimum) minimum = samples[index];
                    if (samples[index] > maximum) maximum = samples[index];
                }

                response.Available = true;
                response.Width = target;
                response.Height = target;
                response.WorldSize = sourceSize;
                // World bounds are centred on the origin: a 4096 source spans -2048 to 2048 on X
                // and Z.
                response.WorldMinX = -(sourceSize / 2);
                response.WorldMinZ = -(sourceSize / 2);
                response.WorldMaxX = sourceSize / 2;
                response.WorldMaxZ = sourceSize / 2;
                response.MinElevation = minimum;
                response.MaxElevation = maximum;
                // The "O" format writes the timestamp as a round-trip ISO 8601 string.
                response.SourceStampUtc = File.GetLastWriteTimeUtc(path).ToString("O");
                response.SamplesBase64 = Convert.ToBase64String(samples);
                // An empty string here means no usable biome image, not an error.
                response.BiomesPngBase64 = ReadBiomePng(path);
            }
            catch (Exception exception)
            {
                response.Error = exception.Message;
                Log.Warning("[CylaLix] TerrainMapHelper: " + exception.Message);
            }
            return response;
        }

        /// <summary>Raw PNG bytes as base64 when biomes.png lies next to the heightmap.</summary>
        private static string ReadBiomePng(string heightmapPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(heightmapPath);
                if (string.IsNullOrWhiteSpace(dir)) return "";
                string pngPath = Path.Combine(dir, "biomes.png");
                if (!File.Exists(pngPath)) return "";
                var fi = new FileInfo(pngPath);
                // At least 24 bytes are needed to read the width and height below; files over 4
                // MiB are skipped.
                if (fi.Length < 24L || fi.Length > 4L * 1024L * 1024L) return "";
                byte[] bytes = File.ReadAllBytes(pngPath);
                // These eight bytes are the fixed PNG signature.
                if (bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71
                    || bytes[4] != 13 || bytes[5] != 10 || bytes[6] != 26 || bytes[7] != 10)
                    return "";
                // Width and height sit big-endian in the IHDR chunk at bytes 16 to 19 and 20 to
                // 23.
                int w = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                int h = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
                if (w < 1 || w > 4096 || h < 1 || h > 4096) return "";
                return Convert.ToBase64String(bytes);
            }
            catch (Exception x)
            {
                Log.Warning("[CylaLix] TerrainMapHelper biome texture: " + x.Message);
                return "";
            }
        }

        private static string ResolveHeightmapPath()
        {
            string gameDataDir = "";
            string saveDir = "";
            try { gameDataDir = GameIO.GetUserGameDataDir() ?? ""; } catch { }
            try { saveDir = GameIO.GetSaveGameDir() ?? ""; } catch { }

            string worldName = "";
            // The world name is taken from the folder holding the save directory, with a stored
            // preference as fallback.
            try { worldName = Directory.GetParent(saveDir)?.Name ?? ""; } catch { }
            if (string.IsNullOrWhiteSpace(worldName)) worldName = WorldStatsHelper.PrefString("GameWorld");

            // Search order: the save directory, then GeneratedWorlds and Worlds under the game
            // data directory, then Data/Worlds under the application base directory and up to five
            // of its parents.
            var directories = new List<string>();
            if (!string.IsNullOrWhiteSpace(saveDir)) directories.Add(saveDir);
            if (!string.IsNullOrWhiteSpace(gameDataDir))
            {
                directories.Add(Path.Combine(gameDataDir, "GeneratedWorlds", worldName));
                directories.Add(Path.Combine(gameDataDir, "Worlds", worldName));
            }
            try
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                for (int levels = 0; directory != null && levels < 6; ++levels, directory = directory.Parent)
                    directories.Add(Path.Combine(directory.FullName, "Data", "Worlds", worldName));
            }
            catch { }

            foreach (string directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory)) continue;
                // Within one folder the processed heightmap wins over dtm.raw, which wins over the
                // gzipped block.
                foreach (string fileName in new[] { "dtm_processed.raw", "dtm.raw", "dtm_block.raw.gz" })
                {
                    string path = Path.Combine(directory, fileName);
                    if (File.Exists(path)) return path;
                }
            }

            // If the world name does not lead to a folder, recover only when
            // exactly one generated world contains a heightmap.
            string generatedRoot = string.IsNullOrWhiteSpace(gameDataDir) ? "" : Path.Combine(gameDataDir, "GeneratedWorlds");
            if (Directory.Exists(generatedRoot))
            {
                var candidates = new List<string>();
                foreach (string child in Directory.GetDirectories(generatedRoot))
                {
                    foreach (string fileName in new[] { "dtm_processed.raw", "dtm.raw", "dtm_block.raw.gz" })
                    {
                        string path = Path.Combine(child, fileName);
                        if (File.Exists(path)) candidates.Add(path);
                    }
                }
                // With zero or several candidates no guess is made and the caller reports that
                // nothing was found.
                if (candidates.Count == 1) return candidates[0];
            }
            return null;
        }

        private static int PerfectSquare(long length)
        {
            // The 1 GiB cap matches the largest allowed world, 32768 squared.
            if (length <= 0 || length > 1024L * 1024L * 1024L) return 0;
            int side = (int)Math.Sqrt(length);
            // Squaring again confirms the exact root, since Math.Sqrt rounding could otherwise
            // accept a near miss; non-squares return 0.
            return (long)side * side == length ? side : 0;
        }

        private static long ReadGzipLength(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                if (stream.Length < 4) return 0;
                stream.Seek(-4, SeekOrigin.End);
                byte[] length = new byte[4];
                if (stream.Read(length, 0, 4) != 4) return 0;
                // The gzip trailer ends with the uncompressed length as a little-endian 32-bit
                // value (modulo 2^32), so the size is known without decompressing.
                return (uint)(length[0] | (length[1] << 8) | (length[2] << 16) | (length[3] << 24));
            }
        }

        private static byte[] SampleRaw(string path, int sourceSize, int target, int bytesPerSample)
        {
            var output = new byte[target * target];
            var row = new byte[sourceSize * bytesPerSample];
            // The buffer is one source row, and ReadWrite sharing lets the file stay open
            // elsewhere while it is read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, row.Length, FileOptions.RandomAccess))
            {
                for (int y = 0; y < target; ++y)
                {
                    // Each output row takes the source row nearest its cell centre: with 4096 rows
                    // down to 512, row 0 reads row 4 and row 1 reads row 12.
                    int sourceY = Math.Min(sourceSize - 1, (int)((((long)y * sourceSize) + (sourceSize / 2)) / target));
                    // Rows are stored back to back, so a row's offset is its index times the row
                    // length in bytes.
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
                int sampledRow = 0;
                // A gzip stream cannot seek, so every source row is decompressed in order and only
                // the rows the mapping selects are kept.
                for (int sourceY = 0; sourceY < sourceSize; ++sourceY)
                {
                    ReadExactly(gzip, row);
                    // The loop writes every output row whose mapped source row is the one just
                    // read, then waits for the next source row.
                    while (sampledRow < target)
                    {
                        int selectedSourceY = Math.Min(sourceSize - 1, (int)((((long)sampledRow * sourceSize) + (sourceSize / 2)) / target));
                        if (selectedSourceY != sourceY) break;
                        SampleRow(row, output, sampledRow * target, sourceSize, target, bytesPerSample);
                        ++sampledRow;
                    }
                }
            }
            return output;
        }

        private static void SampleRow(byte[] source, byte[] output, int offset, int sourceSize, int target, int bytesPerSample)
        {
            for (int x = 0; x < target; ++x)
            {
                // Columns use the same centre mapping as rows, so the sampling is the same along
                // both axes.
                int sourceX = Math.Min(sourceSize - 1, (int)((((long)x * sourceSize) + (sourceSize / 2)) / target));
                if (bytesPerSample == 1)
                    output[offset + x] = source[sourceX];
                else
                {
                    // Two-byte samples are little-endian 16-bit heights.
                    int height = source[sourceX * 2] | (source[sourceX * 2 + 1] << 8);
                    // Dividing by 257 with rounding scales 0..65535 onto 0..255: 65535 gives 255
                    // and 300 gives 1.
                    output[offset + x] = (byte)Math.Max(0, Math.Min(255, (height + 128) / 257));
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so reading repeats until the buffer is
        /// full.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                // A short file throws here, and Build turns the exception into the response's
                // Error.
                if (read <= 0) throw new EndOfStreamException("World heightmap ended early.");
                total += read;
            }
        }
    }
}
