using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>
    /// The web map: the tile tree the game's map renderer writes (zoom/x/y.png under its map
    /// folder, found through V3Compat.Map), a base image drawn from terrain heights, and the
    /// entities, POIs and land claims to draw on top. Every method except
    /// SnapshotPoiVoxelsAsync reads game state and runs on the main thread.
    /// </summary>
    public static class MapHelper
    {
        /// <summary>Largest side of the base image in pixels.</summary>
        private const int BaseMaxPx = 512;
        /// <summary>Largest block volume a voxel preview reads.</summary>
        private const int MaxPreviewVolume = 128 * 128 * 128;

        // ---- tiles ---------------------------------------------------------

        private static string MapDir()
        {
            string dir = V3Compat.Map.MapDirectory();
            if (string.IsNullOrEmpty(dir)) return "";
            // A relative map folder lives in the save folder of the running game.
            if (!Path.IsPathRooted(dir))
            {
                string save = "";
                try { save = GameIO.GetSaveGameDir() ?? ""; } catch { }
                if (string.IsNullOrEmpty(save)) return "";
                dir = Path.Combine(save, dir);
            }
            return dir;
        }

        /// <summary>
        /// The tile folder and its generation id. The id is derived from the world identity and the
        /// folder's creation time, so it changes when the map is deleted and rendered again.
        /// ("", "") when there is no map yet.
        /// </summary>
        public static (string Dir, string GenerationId) CurrentMapSnapshot()
        {
            string dir = MapDir();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return ("", "");
            string epoch = "";
            try { epoch = NativeWorldEpoch.Read(GameManager.Instance?.World) ?? ""; } catch { }
            string input = epoch + "|" + Path.GetFullPath(dir) + "|" + Directory.GetCreationTimeUtc(dir).Ticks;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return (dir, sb.ToString());
            }
        }

        /// <summary>Bytes of one tile, or null when it is not rendered.</summary>
        public static byte[] ReadTile(string dir, int z, int x, int y)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string path = Path.Combine(dir, z.ToString(), x.ToString(), y + ".png");
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch { return null; }
        }

        public static MapInfoResponse GetInfo()
        {
            var resp = new MapInfoResponse();
            var (dir, generation) = CurrentMapSnapshot();
            resp.Found = dir.Length > 0;
            resp.GenerationId = generation;
            resp.TileSize = V3Compat.Map.MapBlockSize();
            World world = GameManager.Instance?.World;
            if (world != null)
            {
                world.GetWorldExtent(out Vector3i lo, out Vector3i hi);
                resp.WorldMinX = lo.x; resp.WorldMinZ = lo.z;
                resp.WorldMaxX = hi.x; resp.WorldMaxZ = hi.z;
            }
            return resp;
        }

        // ---- base image ----------------------------------------------------

        /// <summary>
        /// One picture of the whole world, shaded from the terrain height (low = dark green, high =
        /// light). png is null when no world is loaded.
        /// </summary>
        public static (byte[] png, int widthPx, int heightPx, int tileSize, int worldMinX, int worldMinZ, int worldMaxX, int worldMaxZ) GenerateBase()
        {
            World world = GameManager.Instance?.World;
            if (world == null) return (null, 0, 0, 0, 0, 0, 0, 0);
            world.GetWorldExtent(out Vector3i lo, out Vector3i hi);
            int sizeX = hi.x - lo.x, sizeZ = hi.z - lo.z;
            if (sizeX <= 0 || sizeZ <= 0) return (null, 0, 0, 0, 0, 0, 0, 0);
            int step = Math.Max(1, (Math.Max(sizeX, sizeZ) + BaseMaxPx - 1) / BaseMaxPx);
            int w = Math.Max(1, sizeX / step), h = Math.Max(1, sizeZ / step);
            var heights = new int[w * h];
            int min = int.MaxValue, max = int.MinValue;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    // Row 0 is the north edge, so z runs from the top of the picture down.
                    int hgt = world.GetTerrainHeight(lo.x + col * step, hi.z - 1 - row * step);
                    heights[row * w + col] = hgt;
                    if (hgt < min) min = hgt;
                    if (hgt > max) max = hgt;
                }
            var rgb = new byte[w * h * 3];
            float range = Math.Max(1, max - min);
            for (int i = 0; i < heights.Length; i++)
            {
                float t = (heights[i] - min) / range;
                rgb[i * 3] = (byte)(40 + t * 180);
                rgb[i * 3 + 1] = (byte)(80 + t * 160);
                rgb[i * 3 + 2] = (byte)(30 + t * 170);
            }
            return (EncodePng(rgb, w, h), w, h, V3Compat.Map.MapBlockSize(), lo.x, lo.z, hi.x, hi.z);
        }

        /// <summary>Plain 8-bit RGB PNG, no filtering, one zlib stream.</summary>
        private static byte[] EncodePng(byte[] rgb, int w, int h)
        {
            var raw = new byte[(w * 3 + 1) * h];
            for (int row = 0; row < h; row++)
                Buffer.BlockCopy(rgb, row * w * 3, raw, row * (w * 3 + 1) + 1, w * 3);
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13];
                BigEndian(ihdr, 0, w); BigEndian(ihdr, 4, h);
                ihdr[8] = 8; ihdr[9] = 2;
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", idat);
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[4];
            BigEndian(head, 0, data.Length);
            s.Write(head, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            BigEndian(head, 0, (int)crc);
            s.Write(head, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        // ---- overlays ------------------------------------------------------

        /// <summary>Players first, then other entities, at most max in total.</summary>
        public static MapEntitiesResponse Snapshot(int max)
        {
            var list = new List<MapEntity>();
            World world = GameManager.Instance?.World;
            if (world == null) return new MapEntitiesResponse();
            foreach (var c in (SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List ?? new List<ClientInfo>().AsReadOnly()).ToArray())
            {
                if (c == null || list.Count >= max) continue;
                if (!(world.GetEntity(c.entityId) is EntityPlayer p)) continue;
                Vector3 pos = p.GetPosition();
                list.Add(new MapEntity { EntityId = c.entityId, Name = c.playerName ?? "", PlatformId = c.PlatformId?.CombinedString, X = pos.x, Y = pos.y, Z = pos.z });
            }
            foreach (Entity e in world.Entities.list.ToArray())
            {
                if (list.Count >= max) break;
                if (e == null || e is EntityPlayer) continue;
                Vector3 pos = e.GetPosition();
                string name = (e as EntityAlive)?.EntityName ?? e.EntityClass?.entityClassName ?? "";
                list.Add(new MapEntity { EntityId = e.entityId, Name = name, X = pos.x, Y = pos.y, Z = pos.z });
            }
            return new MapEntitiesResponse { Entities = list.ToArray() };
        }

        /// <summary>Every prefab instance the world's decorator holds, by reflection over its lists.</summary>
        private static List<PrefabInstance> AllPrefabInstances()
        {
            var result = new List<PrefabInstance>();
            object decorator = GameManager.Instance?.GetDynamicPrefabDecorator();
            if (decorator == null) return result;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            IEnumerable<object> members = decorator.GetType().GetFields(flags).Select(f => { try { return f.GetValue(decorator); } catch { return null; } })
                .Concat(decorator.GetType().GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Select(p => { try { return p.GetValue(decorator); } catch { return null; } }));
            foreach (object value in members)
            {
                // The first list of prefab instances found is the decorator's own list.
                if (!(value is IEnumerable seq) || value is string) continue;
                var found = seq.OfType<PrefabInstance>().ToList();
                if (found.Count == 0) continue;
                result.AddRange(found);
                break;
            }
            return result;
        }

        public static MapPoisResponse SnapshotPois(int max)
        {
            var pois = new List<MapPoiInfo>();
            var all = AllPrefabInstances();
            foreach (PrefabInstance pi in all)
            {
                if (pois.Count >= max) break;
                Vector3i o = pi.boundingBoxPosition, s = pi.boundingBoxSize;
                string prefabName = pi.prefab?.PrefabName ?? pi.name ?? "";
                pois.Add(new MapPoiInfo
                {
                    Name = pi.name ?? prefabName,
                    EntityId = pi.id,
                    PrefabName = prefabName,
                    DisplayName = prefabName,
                    X = o.x + s.x / 2.0, Y = o.y, Z = o.z + s.z / 2.0,
                    OriginX = o.x, OriginY = o.y, OriginZ = o.z,
                    SizeX = s.x, SizeY = s.y, SizeZ = s.z,
                    ResetCapable = s.x > 0 && s.y > 0 && s.z > 0,
                });
            }
            return new MapPoisResponse { Pois = pois.ToArray(), Truncated = all.Count > pois.Count };
        }

        /// <summary>
        /// Land claim blocks with their owners. Without includeExpired, claims whose owner's
        /// protection has lapsed (the game's own check) are left out.
        /// </summary>
        public static MapClaimsResponse SnapshotClaims(bool includeExpired)
        {
            var claims = new List<MapLandClaim>();
            World world = GameManager.Instance?.World;
            var players = GameManager.Instance?.persistentPlayers?.Players;
            if (world == null || players == null) return new MapClaimsResponse();
            foreach (PersistentPlayerData ppd in players.Values.ToArray())
            {
                if (ppd == null) continue;
                if (!includeExpired && !world.IsLandProtectionValidForPlayer(ppd)) continue;
                foreach (Vector3i pos in ppd.GetLandProtectionBlocks() ?? new List<Vector3i>())
                    claims.Add(new MapLandClaim { X = pos.x, Y = pos.y, Z = pos.z, OwnerPlatformId = ppd.PrimaryId?.CombinedString ?? "", OwnerName = ppd.PlayerName ?? "" });
            }
            return new MapClaimsResponse { Claims = claims.ToArray() };
        }

        // ---- POI voxel preview ---------------------------------------------

        /// <summary>
        /// Solid/air occupancy of the requested box, read layer by layer on the main thread while
        /// stillWanted holds. Runs64 is base64 of little-endian int32 run lengths that alternate
        /// air, solid, air, … starting with air, x fastest, then z, then y. With IncludeTerrain the
        /// terrain mesh of the POI prefab at the box origin is added.
        /// </summary>
        public static async Task<PoiVoxelPreviewResponse> SnapshotPoiVoxelsAsync(PoiVoxelPreviewRequest req, Func<bool> stillWanted)
        {
            req = req ?? new PoiVoxelPreviewRequest();
            var resp = new PoiVoxelPreviewResponse
            {
                Name = req.Name ?? "", OriginX = req.OriginX, OriginY = req.OriginY, OriginZ = req.OriginZ,
                SizeX = req.SizeX, SizeY = req.SizeY, SizeZ = req.SizeZ,
            };
            if (req.SizeX <= 0 || req.SizeY <= 0 || req.SizeZ <= 0) { resp.Error = "empty box"; return resp; }
            if ((long)req.SizeX * req.SizeY * req.SizeZ > MaxPreviewVolume) { resp.Error = "box too large"; return resp; }
            var runs = new List<int>();
            bool solid = false;
            int run = 0, solidCount = 0;
            for (int y = 0; y < req.SizeY; y++)
            {
                if (!stillWanted()) { resp.Error = "cancelled"; return resp; }
                bool[] layer = new bool[req.SizeX * req.SizeZ];
                string err = null;
                int layerY = req.OriginY + y;
                await Task.Run(() => MainThread.Run(() =>
                {
                    World world = GameManager.Instance?.World;
                    if (world == null) { err = "world not ready"; return; }
                    for (int z = 0; z < req.SizeZ; z++)
                        for (int x = 0; x < req.SizeX; x++)
                            layer[z * req.SizeX + x] = !world.GetBlock(new Vector3i(req.OriginX + x, layerY, req.OriginZ + z)).isair;
                })).ConfigureAwait(false);
                if (err != null) { resp.Error = err; return resp; }
                foreach (bool cell in layer)
                {
                    if (cell) solidCount++;
                    if (cell == solid) { run++; continue; }
                    runs.Add(run);
                    solid = cell;
                    run = 1;
                }
            }
            runs.Add(run);
            var bytes = new byte[runs.Count * 4];
            for (int i = 0; i < runs.Count; i++) BitConverter.GetBytes(runs[i]).CopyTo(bytes, i * 4);
            resp.Runs64 = Convert.ToBase64String(bytes);
            resp.SolidBlocks = solidCount;
            if (req.IncludeTerrain)
            {
                Prefab prefab = null;
                MainThread.Run(() =>
                {
                    prefab = AllPrefabInstances().FirstOrDefault(p => p.boundingBoxPosition.x == req.OriginX && p.boundingBoxPosition.y == req.OriginY && p.boundingBoxPosition.z == req.OriginZ)?.prefab;
                });
                if (prefab != null) resp.TerrainMesh = await PoiTerrainMeshReader.ReadAsync(prefab, stillWanted, stillWanted).ConfigureAwait(false);
            }
            resp.Available = true;
            return resp;
        }
    }
}
