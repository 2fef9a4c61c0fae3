/*
 * Previews, places, exports and undoes prefabs in the running world, and builds the catalog of
 * prefabs that callers can choose from. ListPrefabs merges the game's search paths with a
 * recursive scan of LocalPrefabs and removes duplicates by canonical path. It adds a difficulty
 * tier and an image flag from the data that Initialize loads, so Initialize should run first;
 * without it every tier is 0 and no entry has an image. PreviewPrefab and PlacePrefab map a chosen
 * name and path back onto a catalog entry so that a same-named file elsewhere is not loaded in its
 * place, then work out the placement height, require loaded chunks and check for collisions.
 * Before any write, each placement snapshots the target box into a bounded, newest-first undo list
 * shared under a lock, and UndoPrefab writes a snapshot back over the same box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Linq;
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class PrefabManager
    {
        /// <summary>
        /// Newest-first list of undo snapshots shared by PlacePrefab, PlacePreparedPrefab,
        /// UndoPrefab and GetUndoHistory; index 0 is the latest placement, and every read or write
        /// of it happens inside _undoLock.
        /// </summary>
        private static readonly List<UndoEntry> _undoHistory = new List<UndoEntry>();
        /// <summary>
        /// Guards only the undo list; the world writes around each push or removal happen outside
        /// this lock.
        /// </summary>
        private static readonly object _undoLock = new object();
        /// <summary>
        /// Cap on the undo list: when a 21st entry is about to be inserted, the oldest entry (the
        /// last index) is removed first.
        /// </summary>
        private const int MaxUndoHistory = 20;

        // --- Catalog (cosmetic enrichment only; refreshed with each list) ---
        private static Dictionary<string, int> _difficulties = new Dictionary<string, int>();
        /// <summary>
        /// Folder for per-prefab jpg files and the difficulties json; it stays empty until
        /// Initialize runs, and while empty HasImage returns false.
        /// </summary>
        private static string _imageDir = "";
        /// <summary>
        /// Compared against the lowercased prefab name, so "Test_Hut" is excluded exactly like
        /// "test_hut".
        /// </summary>
        private static readonly string[] ExcludePrefixes =
            { "aaa_", "000_", "2_3_", "test_", "tile_" };

        /// <summary>
        /// A copy of the world volume as it was before a placement, plus where to write it back and
        /// which RWG instance id to remove on undo.
        /// </summary>
        internal class UndoEntry
        {
            /// <summary>
            /// Holds the blocks that were there before placement, not the placed prefab; UndoPrefab
            /// copies it back over the same box.
            /// </summary>
            public Prefab Prefab;
            public string PrefabName;
            public Vector3i Position;
            /// <summary>
            /// Set to -1 by PlacePreparedPrefab and by PlacePrefab without addToRWG; UndoPrefab
            /// only removes an RWG instance when this is above zero.
            /// </summary>
            public int PrefabInstanceId;
            public DateTime CreatedAt;
        }

        /// <summary>
        /// Intermediate record built by DescribePrefab, converted to a PrefabEntry at the end of
        /// ListPrefabs.
        /// </summary>
        private class PrefabInfo
        {
            public string Name;
            public string FullPath;
            /// <summary>
            /// One of "game", "local" or "mod", chosen by DescribePrefab from where the file path
            /// lies.
            /// </summary>
            public string Source;
            /// <summary>
            /// Shortened, human-readable form of FullPath; see DescribePrefab for how each source
            /// is shortened.
            /// </summary>
            public string DisplayPath;
        }

        /// <summary>
        /// Points the image folder at modFolder/prefab_images and loads the name-to-tier map from
        /// it; every failure is logged as a warning and does not throw, so listings still work with
        /// tier 0 and no images.
        /// </summary>
        public static void Initialize(string modFolder)
        {
            try
            {
                // A null modFolder yields the relative path "prefab_images" rather than an
                // exception.
                _imageDir = Path.Combine(modFolder ?? "", "prefab_images");
                if (Directory.Exists(_imageDir))
                {
                    // The jpg count is used only in the log line.
                    int n = Directory.GetFiles(_imageDir, "*.jpg").Length;
                    Log.Out("[CylaLix] PrefabManager image dir: " + _imageDir + " (" + n + " jpgs)");
                }
                else
                    Log.Out("[CylaLix] PrefabManager image dir not present: " + _imageDir);

                string dpath = Path.Combine(_imageDir, "prefab-difficulties.json");
                if (File.Exists(dpath))
                {
                    try
                    {
                        // Expects a JSON object that maps prefab names to integers; a document
                        // that deserializes to null is replaced by an empty map.
                        _difficulties = Newtonsoft.Json.JsonConvert
                            .DeserializeObject<Dictionary<string, int>>(File.ReadAllText(dpath))
                            ?? new Dictionary<string, int>();
                        Log.Out("[CylaLix] PrefabManager loaded " + _difficulties.Count + " difficulty entries");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] PrefabManager difficulties parse failed: " + ex.Message);
                        // A malformed file resets the map, so entries from an earlier load are not
                        // kept.
                        _difficulties = new Dictionary<string, int>();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrefabManager.Initialize: " + ex.Message);
            }
        }

        /// <summary>
        /// Tier lookup uses the default case-sensitive comparer of the deserialized dictionary, so
        /// the key must match the prefab name's case exactly; unknown names give 0.
        /// </summary>
        private static int GetDifficulty(string name)
        {
            int v;
            return _difficulties.TryGetValue(name, out v) ? v : 0;
        }

        private static bool HasImage(string name)
        {
            // Checked first because Path.Combine with an empty folder would probe "name.jpg"
            // relative to the working directory.
            if (string.IsNullOrEmpty(_imageDir))
                return false;
            // The image must be named exactly after the prefab, for example prefab "cabin" needs
            // prefab_images/cabin.jpg.
            return File.Exists(Path.Combine(_imageDir, name + ".jpg"));
        }

        /// <summary>
        /// Resolves where a new prefab should be saved: it uses the game's public static
        /// Prefab.LocationForNewPrefab(string, string) when that overload exists and returns an
        /// AbstractedLocation, and otherwise builds a user-data location for
        /// LocalPrefabs/&lt;name&gt;.tts.
        /// </summary>
        private static PathAbstractions.AbstractedLocation LocationForNewPrefabCompat(string name)
        {
            try
            {
                // Looked up by reflection so the code runs whether or not this overload exists on
                // the loaded Prefab type; a missing method falls through to the manual location.
                System.Reflection.MethodInfo m = typeof(Prefab).GetMethod(
                    "LocationForNewPrefab",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(string) },
                    null);
                if (m != null)
                {
                    // The second string argument is passed as null; any result other than an
                    // AbstractedLocation also falls through to the fallback.
                    object location = m.Invoke(null, new object[] { name, null });
                    if (location is PathAbstractions.AbstractedLocation)
                        return (PathAbstractions.AbstractedLocation)location;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] LocationForNewPrefab compatibility call failed: " + ex.Message);
            }

            // The fallback path matches the file that ExportPrefab later checks with File.Exists,
            // so a save to it passes that check.
            string dir = Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs");
            string fileName = name + ".tts";
            return new PathAbstractions.AbstractedLocation(
                PathAbstractions.EAbstractedLocationType.UserDataPath,
                name,
                Path.Combine(dir, fileName),
                null,
                true);
        }

        /// <summary>
        /// Exclusion-prefix check applied to catalog entries only; the
        /// explicit place/&lt;name&gt; command path is never filtered.
        /// </summary>
        private static bool IsTestPrefab(string name)
        {
            // Lowercases once with the invariant culture so the prefix test does not depend on the
            // machine's locale.
            string n = name.ToLowerInvariant();
            for (int i = 0; i < ExcludePrefixes.Length; i++)
            {
                if (n.StartsWith(ExcludePrefixes[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the catalog: it scans the game's search paths and then LocalPrefabs recursively,
        /// filters out test prefixes and non-matching keywords, removes duplicates by canonical
        /// path, sorts, and adds tier and image data. A null or empty keyword keeps every name, and
        /// the keyword match is a case-insensitive substring, so "bar" matches "Barn_01".
        /// </summary>
        public static PrefabEntry[] ListPrefabs(string keyword, bool includeTest)
        {
            // Case-insensitive so that a file reported by both scans is kept once; the game-path
            // scan runs first, so its entry is the one kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<PrefabInfo> found = new List<PrefabInfo>();
            try
            {
                // Use game-provided search paths (includes mods)
                List<PathAbstractions.AbstractedLocation> gamePrefabsList = V3Compat.GetAvailablePaths(PathAbstractions.PrefabsSearchPaths).Cast<PathAbstractions.AbstractedLocation>().ToList();
                // Each game location contributes its Name and FullPath; a null FullPath falls back
                // to a name-based dedup key.
                foreach (var prefabLoc in gamePrefabsList)
                {
                    string prefabName = prefabLoc.Name;

                    // Exclude test prefabs unless explicitly requested
                    if (!includeTest && IsTestPrefab(prefabName))
                        continue;

                    if (!string.IsNullOrEmpty(keyword) &&
                        prefabName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    string full = prefabLoc.FullPath ?? "";
                    // The key is the absolute path, or "name:<name>" when there is no usable path,
                    // so two pathless locations with the same name collapse into one entry.
                    string key = CanonicalPath(full, prefabName);
                    if (!seen.Add(key))
                        continue;
                    found.Add(DescribePrefab(prefabName, full));
                }

                // Local prefabs also live beneath LocalPrefabs subfolders. An exact
                // enumerator is needed so same-named assets are both visible.
                string localPrefabDir = Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs");
                if (Directory.Exists(localPrefabDir))
                {
                    // Recursive, so files in LocalPrefabs subfolders are listed too; two
                    // same-named files in different subfolders get different path keys and both
                    // appear.
                    foreach (string file in Directory.GetFiles(localPrefabDir, "*.tts", SearchOption.AllDirectories))
                    {
                        string prefabName = Path.GetFileNameWithoutExtension(file);
                        if (!includeTest && IsTestPrefab(prefabName))
                            continue;
                        if (!string.IsNullOrEmpty(keyword) &&
                            prefabName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        string key = CanonicalPath(file, prefabName);
                        if (!seen.Add(key))
                            continue;
                        found.Add(DescribePrefab(prefabName, file));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception partway through keeps the entries found so far, so the result may
                // be partial rather than empty.
                Log.Warning("[CylaLix] PrefabManager.ListPrefabs: " + ex.Message);
            }

            // Sorts by name, then by full path, so same-named prefabs from different folders come
            // in a stable order.
            found.Sort(delegate(PrefabInfo a, PrefabInfo b)
            {
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                return string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase);
            });

            PrefabEntry[] result = new PrefabEntry[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                // Tier and HasImage are looked up by name alone, so same-named prefabs from
                // different folders share both values.
                result[i] = new PrefabEntry
                {
                    Name = found[i].Name,
                    FullPath = found[i].FullPath ?? "",
                    Source = found[i].Source ?? "game",
                    DisplayPath = found[i].DisplayPath ?? found[i].FullPath ?? "",
                    Tier = GetDifficulty(found[i].Name),
                    HasImage = HasImage(found[i].Name)
                };
            }
            return result;
        }

        /// <summary>
        /// Returns the absolute path, or the "name:" key when the path is blank or GetFullPath
        /// throws. Both dedup and the matching of caller paths to catalog entries rely on this, so
        /// both sides of a comparison must pass through it.
        /// </summary>
        private static string CanonicalPath(string fullPath, string name)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(fullPath))
                    return Path.GetFullPath(fullPath);
            }
            catch { }
            return "name:" + name;
        }

        /// <summary>
        /// Sorts a path into a source and a short display path. For example
        /// …/LocalPrefabs/sub/a.tts becomes "local" with "LocalPrefabs/sub/a.tts";
        /// …/Mods/M/Prefabs/a.tts becomes "mod" with "Mods/M/Prefabs/a.tts"; any other path stays
        /// "game" and shows only its parent folder and file name, such as "Prefabs/a.tts".
        /// </summary>
        private static PrefabInfo DescribePrefab(string name, string fullPath)
        {
            string full = fullPath ?? "";
            string source = "game";
            string display = full;
            try
            {
                full = Path.GetFullPath(full);
                string localRoot = Path.Combine(Path.GetFullPath(GameIO.GetUserGameDataDir() ?? ""), "LocalPrefabs");
                // The separator suffix keeps a sibling folder such as "LocalPrefabsOld" from being
                // counted as local.
                if (full.StartsWith(localRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(full, localRoot, StringComparison.OrdinalIgnoreCase))
                {
                    source = "local";
                    display = "LocalPrefabs" + full.Substring(localRoot.Length);
                }
                else
                {
                    string mods = Path.DirectorySeparatorChar + "Mods" + Path.DirectorySeparatorChar;
                    int modIndex = full.IndexOf(mods, StringComparison.OrdinalIgnoreCase);
                    if (modIndex >= 0)
                    {
                        source = "mod";
                        // Skips the leading separator, so the display starts at "Mods".
                        display = full.Substring(modIndex + 1);
                    }
                    else
                    {
                        string parent = Path.GetFileName(Path.GetDirectoryName(full) ?? "");
                        display = string.IsNullOrEmpty(parent)
                            ? Path.GetFileName(full)
                            : parent + Path.DirectorySeparatorChar + Path.GetFileName(full);
                    }
                }
            }
            catch { }

            // If an exception occurred earlier, the fields keep whatever was set before it;
            // FullPath may then be the unnormalized input.
            return new PrefabInfo
            {
                Name = name,
                FullPath = full,
                Source = source,
                DisplayPath = display
            };
        }

        /// <summary>
        /// Loads a prefab for preview, trying the exact file first and then resolution by name; it
        /// returns false with a message on failure and never throws.
        /// </summary>
        private static bool TryLoadPlacementPrefab(string prefabName, string fullPath, out Prefab prefab, out string error)
        {
            prefab = new Prefab { bCopyAirBlocks = true };
            error = "";
            try
            {
                // Explicit source first; a duplicate name must not be replaced by
                // game or mod resolution during the later write.
                if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
                {
                    string dir = Path.GetDirectoryName(fullPath);
                    string name = Path.GetFileNameWithoutExtension(fullPath);
                    // Splits the path into its folder and file name with a ".tts" extension so
                    // that this exact file is loaded, not whichever same-named prefab resolution
                    // would find first.
                    var exactLocation = new PathAbstractions.AbstractedLocation(
                        PathAbstractions.EAbstractedLocationType.UserDataPath,
                        name,
                        dir,
                        null,
                        name,
                        ".tts",
                        true);
                    if (prefab.Load(exactLocation, true, true, false, false))
                        return true;
                }

                // Reached when there is no path, the file is gone, or loading the exact file
                // failed; the game's own lookup by name then decides which file is used.
                if (prefab.Load(prefabName, true, true, false, false))
                    return true;

                error = "Unable to load prefab '" + prefabName + "'";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Scans every non-air cell of the prefab placed at offset, in x-then-y-then-z order, and
        /// reports the first world block there that is not air, has a Block, and is neither
        /// terrain-shaped nor terrain decoration. It returns an empty string when the box is clear,
        /// and position and blockName are set only on a hit. A missing world returns a non-empty
        /// message, so callers treat it as not clear.
        /// </summary>
        private static string FindPlacementCollision(
            Prefab prefab, Vector3i offset, out Vector3i position, out string blockName)
        {
            position = new Vector3i();
            blockName = "";
            World world = GameManager.Instance?.World;
            if (world == null)
                return "The game world is unavailable.";

            for (int dx = 0; dx < prefab.size.x; dx++)
            {
                for (int dy = 0; dy < prefab.size.y; dy++)
                {
                    for (int dz = 0; dz < prefab.size.z; dz++)
                    {
                        if (prefab.GetBlock(dx, dy, dz).isair)
                            continue;

                        Vector3i candidate = new Vector3i(offset.x + dx, offset.y + dy, offset.z + dz);
                        BlockValue existing = world.GetBlock(candidate);
                        if (existing.isair)
                            continue;
                        Block block = existing.Block;
                        if (block == null)
                            continue;

                        // Natural terrain and terrain decoration under a prefab's
                        // solid blocks are not treated as collisions.
                        bool exposedTerrain = false;
                        // If the shape check throws, the block is treated as not terrain and
                        // therefore counts as a collision.
                        try { exposedTerrain = block.shape != null && block.shape.IsTerrain(); }
                        catch { }
                        if (exposedTerrain || block.IsTerrainDecoration)
                            continue;

                        position = candidate;
                        blockName = block.GetBlockName() ?? "unknown";
                        return "Destination is not clear near " + candidate.x + "," +
                            candidate.y + "," + candidate.z + " (" + blockName + ").";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Runs the same load, rotation, height, loaded-chunk and collision steps as PlacePrefab
        /// but writes nothing. Rotation is clamped into 0..3, so 5 becomes 3 and -2 becomes 0.
        /// Errors are returned in Error rather than thrown.
        /// </summary>
        public static PrefabPreviewResponse PreviewPrefab(
            string prefabName, string fullPath, int rotation, int x = 0, int y = -1,
            int z = 0, bool snapToTerrain = true, int verticalOffset = 0)
        {
            PrefabPreviewResponse response = new PrefabPreviewResponse
            {
                Name = prefabName ?? "",
                Rotation = Math.Max(0, Math.Min(3, rotation))
            };
            try
            {
                if (string.IsNullOrWhiteSpace(prefabName))
                {
                    response.Error = "prefab name required";
                    return response;
                }

                // Passing the name as the keyword narrows the scan to substring matches before the
                // exact-name test; with no fullPath, the first match in sorted order (by path) is
                // chosen.
                PrefabEntry entry = ListPrefabs(prefabName, true).FirstOrDefault(delegate(PrefabEntry p)
                {
                    return string.Equals(p.Name, prefabName, StringComparison.OrdinalIgnoreCase) &&
                        (string.IsNullOrWhiteSpace(fullPath) ||
                         string.Equals(CanonicalPath(p.FullPath, p.Name),
                            CanonicalPath(fullPath, prefabName), StringComparison.OrdinalIgnoreCase));
                });
                if (entry == null)
                {
                    response.Error = "selected prefab source is no longer available; refresh the catalog";
                    return response;
                }

                Prefab prefab;
                string loadError;
                if (!TryLoadPlacementPrefab(entry.Name, entry.FullPath, out prefab, out loadError))
                {
                    response.Error = loadError;
                    return response;
                }
                // Rotation is applied before the size is read, so the reported dimensions and all
                // later checks use the rotated footprint.
                if (response.Rotation != 0)
                    prefab.RotateY(true, response.Rotation);

                Vector3i size = prefab.size;
                int sizeX = size.x, sizeY = size.y, sizeZ = size.z;
                // Rejects empty prefabs and sizes above 2048 on x or z or above 1024 on y before
                // any world checks run.
                if (sizeX < 1 || sizeY < 1 || sizeZ < 1 ||
                    sizeX > 2048 || sizeY > 1024 || sizeZ > 2048)
                {
                    response.Error = "prefab dimensions are missing or invalid";
                    return response;
                }

                response.SizeX = sizeX;
                response.SizeY = sizeY;
                response.SizeZ = sizeZ;
                // The file's yOffset is clamped to ±1024 before it joins the height sum.
                response.YOffset = Math.Max(-1024, Math.Min(1024, prefab.yOffset));
                World world = GameManager.Instance?.World;
                // Terrain height is clamped into 1..252; without a world it is 0, and AreaLoaded
                // then stays false.
                response.TerrainY = world == null
                    ? 0
                    : Math.Max(1, Math.Min(252, (int)world.GetTerrainHeight(x, z)));

                // For example, with snapToTerrain false, y 40, yOffset -3 and verticalOffset 2,
                // PlacementY is 39; with snapToTerrain true and terrain at 60 it is 59. The nudge
                // is clamped to ±255.
                int baseY = snapToTerrain || y < 0 ? response.TerrainY : y;
                response.PlacementY = baseY + response.YOffset +
                    Math.Max(-255, Math.Min(255, verticalOffset));
                // The top must stay at or below 255: PlacementY 240 with sizeY 16 gives 256, which
                // is invalid. On x and z the box must lie within ±1,000,000.
                response.BoundsValid = x >= -1000000 && z >= -1000000 &&
                    x + sizeX <= 1000000 && z + sizeZ <= 1000000 &&
                    response.PlacementY >= 0 && response.PlacementY + sizeY <= 255;
                // GetChunksInArea returns null as soon as one cell in the box is in an unloaded
                // chunk.
                response.AreaLoaded = world != null && GetChunksInArea(
                    new Vector3i(x, response.PlacementY, z), size) != null;

                // Collisions are checked only when the bounds and loaded-area tests pass;
                // otherwise CollisionFree stays false even if nothing is in the way.
                response.CollisionFree = false;
                if (response.BoundsValid && response.AreaLoaded)
                {
                    Vector3i collisionPosition;
                    string collisionBlock;
                    string collisionError = FindPlacementCollision(
                        prefab, new Vector3i(x, response.PlacementY, z),
                        out collisionPosition, out collisionBlock);
                    response.CollisionFree = string.IsNullOrEmpty(collisionError);
                    if (!response.CollisionFree)
                    {
                        response.CollisionX = collisionPosition.x;
                        response.CollisionY = collisionPosition.y;
                        response.CollisionZ = collisionPosition.z;
                        response.CollisionBlock = collisionBlock;
                    }
                }
                // Available means the preview was fully worked out, not that placement would
                // succeed; callers still need BoundsValid, AreaLoaded and CollisionFree.
                response.Available = true;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Loads the prefab, sets the final y, rotates it, requires loaded chunks and a clear box,
        /// snapshots the box for undo, optionally clears sleeper volumes, writes the blocks,
        /// resends chunks, recalculates stability, optionally registers an RWG instance and pushes
        /// the undo entry. Failures are returned as strings starting with "Error: " instead of
        /// being thrown. A rotation outside 0..3 leaves the prefab unrotated.
        /// </summary>
        public static string PlacePrefab(string prefabName, string fullPath, int x, int y, int z,
                                         int rotation, bool noSleepers, bool addToRWG,
                                         bool snapToTerrain = false, int verticalOffset = 0)
        {
            if (string.IsNullOrEmpty(prefabName))
                return "Error: prefab name required";

            try
            {
                Prefab prefab = new Prefab { bCopyAirBlocks = true };
                bool loaded = false;

                if (!string.IsNullOrWhiteSpace(fullPath))
                {
                    // A given path must match a catalog entry by name and canonical path; the
                    // catalog's normalized path then replaces the caller's.
                    PrefabEntry exact = ListPrefabs("", true).FirstOrDefault(delegate(PrefabEntry p) {
                        return string.Equals(p.Name, prefabName, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(CanonicalPath(p.FullPath, p.Name), CanonicalPath(fullPath, prefabName), StringComparison.OrdinalIgnoreCase);
                    });
                    if (exact == null)
                        return "Error: selected prefab source is no longer available; refresh the catalog";
                    fullPath = exact.FullPath;
                }

                // Use an existing explicit file. This preserves the selected
                // instance when names collide.
                if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
                {
                    // The name taken from the file replaces prefabName, so the undo history and
                    // result message show the file's own name.
                    string dir = Path.GetDirectoryName(fullPath);
                    string name = Path.GetFileNameWithoutExtension(fullPath);
                    var loc = new PathAbstractions.AbstractedLocation(
                        PathAbstractions.EAbstractedLocationType.UserDataPath,
                        name, dir, null, name, ".tts", true);
                    if (prefab.Load(loc, true, true, false, false))
                    {
                        loaded = true;
                        prefabName = name;
                    }
                }
                else
                {
                    // Without a usable path, the game's lookup by name is tried first, then a file
                    // directly inside LocalPrefabs (subfolders are not searched here).
                    if (prefab.Load(prefabName, true, true, false, false))
                        loaded = true;
                    else
                    {
                        string gameData = GameIO.GetUserGameDataDir();
                        string local = Path.Combine(gameData, "LocalPrefabs");
                        if (Directory.Exists(local))
                        {
                            var loc2 = new PathAbstractions.AbstractedLocation(
                                PathAbstractions.EAbstractedLocationType.UserDataPath,
                                prefabName, local, null, prefabName, ".tts", true);
                            if (prefab.Load(loc2, true, true, false, false))
                                loaded = true;
                        }
                    }
                }

                // Last resort: if prefabName itself is an existing file path, it is loaded as an
                // exact file.
                if (!loaded && File.Exists(prefabName))
                {
                    string dir = Path.GetDirectoryName(prefabName);
                    string name = Path.GetFileNameWithoutExtension(prefabName);
                    var loc3 = new PathAbstractions.AbstractedLocation(
                        PathAbstractions.EAbstractedLocationType.UserDataPath,
                        name, dir, null, name, ".tts", true);
                    if (prefab.Load(loc3, true, true, false, false))
                    {
                        loaded = true;
                        prefabName = name;
                    }
                }

                if (!loaded)
                    return "Error: Unable to load prefab '" + prefabName + "'";

                // Auto-detect ground level if y=-1
                if (snapToTerrain || y < 0)
                {
                    // Terrain height is clamped into 1..252 and the file's yOffset is added; for
                    // example, terrain 60 with yOffset -2 gives 58 before the nudge.
                    int groundY = GameManager.Instance.World.GetTerrainHeight(x, z);
                    y = Math.Max(1, Math.Min(252, (int)groundY));
                    // Prefab's own yOffset (already set by Load from .tts file)
                    y += prefab.yOffset;
                }
                else
                {
                    // Use specified y + prefab's yOffset
                    y += prefab.yOffset;
                }

                // Apply explicit vertical nudge after .tts yOffset compensation.
                y += Math.Max(-255, Math.Min(255, verticalOffset));

                // Rotation happens after the y calculation but before the size is read, so the
                // chunk check, collision scan and undo snapshot all use the rotated footprint.
                if (rotation >= 0 && rotation <= 3)
                    prefab.RotateY(true, rotation);

                Vector3i size = prefab.size;
                Vector3i offset = new Vector3i(x, y, z);

                // Must pass before anything is written, so an unloaded area leaves the world and
                // the undo list unchanged.
                HashSet<Chunk> chunks = GetChunksInArea(offset, size);
                if (chunks == null)
                    return "Error: Target area not loaded. Chunks must be loaded (players nearby).";

                Vector3i collisionPosition;
                string collisionBlock;
                string collisionError = FindPlacementCollision(
                    prefab, offset, out collisionPosition, out collisionBlock);
                if (!string.IsNullOrEmpty(collisionError))
                    return "Error: " + collisionError;

                // The snapshot covers exactly offset through offset+size-1; for example, size
                // 10×5×8 at (100,40,200) copies (100,40,200) to (109,44,207). It is taken before
                // the write so undo restores the earlier blocks.
                Prefab undoCopy = new Prefab(size) { bCopyAirBlocks = true };
                undoCopy.copyFromWorld(GameManager.Instance.World, offset, offset + size - new Vector3i(1, 1, 1));

                if (noSleepers)
                {
                    try
                    {
                        // Use reflection for sleeper volumes (API differs across versions)
                        System.Type prefabType = prefab.GetType();
                        // Tried in order: field SleeperVolumes, field SleeperVolumeList, property
                        // SleeperVolumes, property SleeperVolumeList; the first non-null one gets
                        // a parameterless Clear. If none is found, nothing is cleared and nothing
                        // is logged.
                        object sleeperVolumesObj = prefabType.GetField("SleeperVolumes")?.GetValue(prefab);
                        if (sleeperVolumesObj == null)
                            sleeperVolumesObj = prefabType.GetField("SleeperVolumeList")?.GetValue(prefab) ??
                                                prefabType.GetProperty("SleeperVolumes")?.GetValue(prefab) ??
                                                prefabType.GetProperty("SleeperVolumeList")?.GetValue(prefab);
                        var clearMethod = sleeperVolumesObj?.GetType().GetMethod("Clear", Type.EmptyTypes);
                        clearMethod?.Invoke(sleeperVolumesObj, null);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, and placement still goes ahead with the
                        // sleeper volumes in place.
                        Log.Warning("[CylaLix] clear sleeper volumes: " + ex.Message);
                    }
                }

                // Writes the blocks into the world's chunk cache at offset.
                prefab.CopyIntoLocal(
                    GameManager.Instance.World.ChunkCache, offset, true, true,
                    FastTags<TagGroup.Global>.none
                );

                // Chunks are resent to nearby clients first; stability is then recalculated over
                // the same box.
                ForceReloadChunks(chunks);
                CalculateStability(offset, size);

                int prefabInstanceId = -1;
                // The returned id is stored in the undo entry so UndoPrefab can remove this
                // instance later.
                if (addToRWG)
                    prefabInstanceId = AddPrefabToRWG(prefab, offset);

                // The undo entry is pushed only after a write without exceptions, so a failed
                // placement leaves no undo record.
                lock (_undoLock)
                {
                    if (_undoHistory.Count >= MaxUndoHistory)
                        _undoHistory.RemoveAt(_undoHistory.Count - 1);
                    _undoHistory.Insert(0, new UndoEntry
                    {
                        Prefab = undoCopy,
                        PrefabName = prefabName,
                        Position = offset,
                        PrefabInstanceId = prefabInstanceId,
                        CreatedAt = DateTime.Now
                    });
                }

                Log.Out("[CylaLix] Prefab '" + prefabName + "' placed at " + offset.ToString());
                return "Prefab '" + prefabName + "' placed at " + offset.x + ", " + offset.y + ", " + offset.z;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrefabManager.PlacePrefab: " + ex);
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Restores the snapshot at the given index of the newest-first list, which is the Id that
        /// GetUndoHistory reports. The entry is read under the lock, the area is checked, and only
        /// then is the entry removed by reference under a second lock. A failed area check
        /// therefore leaves the entry in place for a retry, and if another call has already removed
        /// it, Remove fails and nothing is written.
        /// </summary>
        public static string UndoPrefab(int index)
        {
            try
            {
                UndoEntry entry;
                lock (_undoLock)
                {
                    if (index < 0 || index >= _undoHistory.Count)
                        return "Error: Nothing to undo at that index.";
                    entry = _undoHistory[index];
                }

                Prefab prefab = entry.Prefab;
                Vector3i size = prefab.size;
                Vector3i offset = entry.Position;

                HashSet<Chunk> chunks = GetChunksInArea(offset, size);
                if (chunks == null)
                    return "Error: Target area not loaded. Cannot undo.";

                lock (_undoLock)
                {
                    if (!_undoHistory.Remove(entry))
                        return "Error: Nothing to undo at that index.";
                }

                // Clears the sleeper volumes of every chunk the box touches, including parts of
                // those chunks outside the box.
                foreach (Chunk chunk in chunks)
                    chunk.GetSleeperVolumes().Clear();

                // Writes the saved pre-placement blocks back over the same box.
                prefab.CopyIntoLocal(
                    GameManager.Instance.World.ChunkCache,
                    offset, true, true, FastTags<TagGroup.Global>.none
                );

                ForceReloadChunks(chunks);
                CalculateStability(offset, size);
                // Enemies inside the box's x/z footprint are then despawned.
                RemoveEnemiesInArea(offset, size);
                // Only positive ids were stored by AddPrefabToRWG; -1 marks placements without an
                // RWG instance.
                if (entry.PrefabInstanceId > 0)
                    RemovePrefabFromRWG(entry.PrefabInstanceId);

                Log.Out("[CylaLix] Prefab '" + entry.PrefabName + "' undone at " + offset.ToString());
                return "Undone: '" + entry.PrefabName + "' at " + offset.x + ", " + offset.y + ", " + offset.z;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrefabManager.UndoPrefab: " + ex);
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Each Id is the entry's current list position, which shifts after every placement or
        /// undo, so callers should refresh before passing an Id to UndoPrefab.
        /// </summary>
        public static PrefabHistoryEntry[] GetUndoHistory()
        {
            lock (_undoLock)
            {
                PrefabHistoryEntry[] result = new PrefabHistoryEntry[_undoHistory.Count];
                for (int i = 0; i < _undoHistory.Count; i++)
                {
                    UndoEntry e = _undoHistory[i];
                    result[i] = new PrefabHistoryEntry
                    {
                        Id = i,
                        Name = e.PrefabName,
                        X = e.Position.x,
                        Y = e.Position.y,
                        Z = e.Position.z,
                        Time = e.CreatedAt.ToString("HH:mm:ss")
                    };
                }
                return result;
            }
        }

        /// <summary>
        /// Saves the world box between two corners as LocalPrefabs/&lt;name&gt;.tts. The name is
        /// trimmed and one ".tts" suffix is removed, so " base.TTS " becomes "base". Names longer
        /// than 96 characters, names "." and "..", names with invalid file-name characters and
        /// names with separators are all rejected.
        /// </summary>
        public static string ExportPrefab(string name, int x1, int y1, int z1, int x2, int y2, int z2, bool overwrite)
        {
            try
            {
                name = (name ?? "").Trim();
                if (name.EndsWith(".tts", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - ".tts".Length);
                if (string.IsNullOrEmpty(name))
                    return "Error: prefab name required";
                if (name.Length > 96 ||
                    name == "." || name == ".." ||
                    name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    name.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                    name.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
                {
                    return "Error: prefab name contains invalid path characters";
                }

                string gameData = GameIO.GetUserGameDataDir();
                string localPrefabs = Path.Combine(gameData, "LocalPrefabs");
                if (!Directory.Exists(localPrefabs))
                    Directory.CreateDirectory(localPrefabs);

                // Game stores TTS as Name.tts (no extra "Prefabs" subfolder)
                string prefabPath = Path.Combine(localPrefabs, name + ".tts");
                // Refuses to replace an existing file unless overwrite is set; the check uses the
                // LocalPrefabs path, not the location the save may resolve to.
                if (!overwrite && File.Exists(prefabPath))
                    return "Error: Prefab '" + name + "' already exists. Use overwrite option.";

                // Swaps each axis so pos1 holds the lower corner and pos2 the higher one; corners
                // given in either order select the same box.
                if (x2 < x1) { int t = x1; x1 = x2; x2 = t; }
                if (y2 < y1) { int t = y1; y1 = y2; y2 = t; }
                if (z2 < z1) { int t = z1; z1 = z2; z2 = t; }

                Vector3i pos1 = new Vector3i(x1, y1, z1);
                Vector3i pos2 = new Vector3i(x2, y2, z2);

                Prefab prefab = new Prefab { bCopyAirBlocks = true };
                // The location is set before the copy and is the one Save writes to.
                prefab.location = LocationForNewPrefabCompat(name);
                prefab.copyFromWorld(GameManager.Instance.World, pos1, pos2);

                bool saved = prefab.Save(prefab.location, true);
                if (!saved)
                    return "Error: Failed to save prefab file.";
                // Save can report success for a location other than LocalPrefabs/<name>.tts, such
                // as one from LocationForNewPrefab; this check turns that case into an error that
                // shows the saved location.
                if (!File.Exists(prefabPath))
                    return "Error: The game reported success but did not create '" + name +
                        ".tts' in LocalPrefabs. Saved location: " + prefab.location;

                Log.Out("[CylaLix] Prefab '" + name + "' exported from " + pos1.ToString() + " to " + pos2.ToString() + " at " + prefabPath);
                return "Exported '" + name + "' to LocalPrefabs — area " + pos1.ToString() + " to " + pos2.ToString();
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrefabManager.ExportPrefab: " + ex);
                return "Error: " + ex.Message;
            }
        }

        // Places an already-loaded, already-rotated prefab at the provided
        // final world position and pushes an undo entry. Unlike PlacePrefab()
        // this does not load from disk, does not clear sleeper volumes, does
        // not add to the RWG prefab list and takes no rotation argument.
        // The chunk area guard, chunk reload, stability sweep and the shared
        // undo stack are reused unchanged.
        internal static string PlacePreparedPrefab(string label, Prefab prefab,
                                                   Vector3i offsetPosition)
        {
            // A null label still gets an undo entry named "player-base", but the returned message
            // shows an empty label.
            if (prefab == null)
                return "Error: prefab required";
            try
            {
                // The prefab is used as given, so its current size, including any earlier
                // rotation, sets the chunk check and the snapshot box.
                Vector3i size = prefab.size;

                HashSet<Chunk> chunks = GetChunksInArea(offsetPosition, size);
                if (chunks == null)
                    return "Error: Target area not loaded. Chunks must be loaded (players nearby).";

                Prefab undoCopy = new Prefab(size) { bCopyAirBlocks = true };
                undoCopy.copyFromWorld(GameManager.Instance.World,
                    offsetPosition,
                    offsetPosition + size - new Vector3i(1, 1, 1));

                prefab.CopyIntoLocal(
                    GameManager.Instance.World.ChunkCache, offsetPosition, true, true,
                    FastTags<TagGroup.Global>.none);

                ForceReloadChunks(chunks);
                CalculateStability(offsetPosition, size);

                lock (_undoLock)
                {
                    if (_undoHistory.Count >= MaxUndoHistory)
                        _undoHistory.RemoveAt(_undoHistory.Count - 1);
                    _undoHistory.Insert(0, new UndoEntry
                    {
                        Prefab = undoCopy,
                        PrefabName = label ?? "player-base",
                        Position = offsetPosition,
                        PrefabInstanceId = -1,
                        CreatedAt = DateTime.Now
                    });
                }

                return "Placed '" + label + "' at " + offsetPosition.x + ", " + offsetPosition.y + ", " + offsetPosition.z;
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] PrefabManager.PlacePreparedPrefab: " + ex);
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Visits every cell of the box and returns null at the first one whose chunk area is not
        /// loaded; otherwise it returns the distinct chunks touched. The cost grows with volume;
        /// for example, a 50×30×50 box means 75,000 checks.
        /// </summary>
        private static HashSet<Chunk> GetChunksInArea(Vector3i offset, Vector3i size)
        {
            HashSet<Chunk> chunks = new HashSet<Chunk>();
            for (int ix = 0; ix < size.x; ix++)
            {
                for (int iz = 0; iz < size.z; iz++)
                {
                    for (int iy = 0; iy < size.y; iy++)
                    {
                        int wx = offset.x + ix;
                        int wy = offset.y + iy;
                        int wz = offset.z + iz;
                        if (!GameManager.Instance.World.IsChunkAreaLoaded(wx, wy, wz))
                            return null;
                        Chunk chunk = (Chunk)GameManager.Instance.World.GetChunkFromWorldPos(wx, wy, wz);
                        chunks.Add(chunk);
                    }
                }
            }
            return chunks;
        }

        /// <summary>
        /// For each connected client with a player entity, resends every chunk whose world position
        /// is within 200 on both x and z of the player. Errors for one client are swallowed so the
        /// others are still served, and the send queues are flushed at the end. Without a client
        /// list it returns before the flush.
        /// </summary>
        private static void ForceReloadChunks(HashSet<Chunk> chunks)
        {
            var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
            if (clients == null) return;

            foreach (var cInfo in clients)
            {
                try
                {
                    var player = GameManager.Instance?.World?.GetEntity(cInfo.entityId) as EntityPlayer;
                    if (player == null) continue;

                    Vector3 pPos = player.GetPosition();
                    foreach (var chunk in chunks)
                    {
                        Vector3i cPos = chunk.GetWorldPos();
                        if (Math.Abs(pPos.x - cPos.x) < 200 && Math.Abs(pPos.z - cPos.z) < 200)
                            cInfo.SendPackage(NetPackageManager.GetPackage<NetPackageChunk>().Setup(chunk, true));
                    }
                }
                catch { }
            }
            SingletonMonoBehaviour<ConnectionManager>.Instance.FlushClientSendQueues();
        }

        /// <summary>
        /// Uses a new calculator for each call, reports every non-air cell in the box as placed,
        /// and cleans the calculator up at the end.
        /// </summary>
        private static void CalculateStability(Vector3i offset, Vector3i size)
        {
            StabilityCalculator calculator = new StabilityCalculator();
            calculator.Init(GameManager.Instance.World);

            for (int ix = 0; ix < size.x; ix++)
            {
                for (int iz = 0; iz < size.z; iz++)
                {
                    for (int iy = 0; iy < size.y; iy++)
                    {
                        Vector3i pos = new Vector3i(offset.x + ix, offset.y + iy, offset.z + iz);
                        if (!GameManager.Instance.World.GetBlock(pos).Equals(BlockValue.Air))
                            calculator.BlockPlacedAt(pos, false);
                    }
                }
            }
            calculator.Cleanup();
        }

        /// <summary>
        /// Despawns living enemies strictly inside the footprint on x and z, whatever their height.
        /// Their positions are converted to whole blocks first, so with offset x 100 and size 10 an
        /// enemy at x 101 through 109 is removed, but not one at x 100 or x 110.
        /// </summary>
        private static void RemoveEnemiesInArea(Vector3i offset, Vector3i size)
        {
            int minX = offset.x, minZ = offset.z;
            int maxX = minX + size.x, maxZ = minZ + size.z;

            List<Entity> toRemove = new List<Entity>();
            foreach (var entity in GameManager.Instance.World.Entities.list)
            {
                if (entity is EntityEnemy enemy && enemy.IsAlive())
                {
                    Vector3i p = new Vector3i(enemy.GetPosition());
                    if (p.x > minX && p.x < maxX && p.z > minZ && p.z < maxZ)
                        toRemove.Add(enemy);
                }
            }
            foreach (var enemy in toRemove)
                GameManager.Instance.World.RemoveEntity(enemy.entityId, EnumRemoveEntityReason.Despawned);
        }

        /// <summary>
        /// Registers the placed prefab as a new instance with the next decorator id, the given
        /// offset and the prefab's current rotation. It adds the instance to both lists when they
        /// exist and saves the decorator to the world's folder. The id is returned for later
        /// removal on undo.
        /// </summary>
        private static int AddPrefabToRWG(Prefab prefab, Vector3i offset)
        {
            string saveDir = V3Compat.WorldLocation(GameManager.Instance.World.ChunkCache.Name).FullPath;
            DynamicPrefabDecorator dpd = GameManager.Instance.GetDynamicPrefabDecorator();
            int id = dpd.GetNextId();
            PrefabInstance pi = new PrefabInstance(id, prefab.location, offset, (byte)prefab.GetLocalRotation(), prefab, 0);
            pi.bPrefabCopiedIntoWorld = true;
            V3Compat.GetDynamicPrefabList(dpd)?.Add(pi);
            V3Compat.GetPoiPrefabList(dpd)?.Add(pi);
            dpd.Save(saveDir);
            return id;
        }

        /// <summary>
        /// Looks up the instance by id in the dynamic list, removes it from both lists, saves, and
        /// stops right after the removal. If the dynamic list is missing, nothing is removed from
        /// either list.
        /// </summary>
        private static void RemovePrefabFromRWG(int id)
        {
            string saveDir = V3Compat.WorldLocation(GameManager.Instance.World.ChunkCache.Name).FullPath;
            DynamicPrefabDecorator dpd = GameManager.Instance.GetDynamicPrefabDecorator();
            System.Collections.IList room = V3Compat.GetDynamicPrefabList(dpd);
            System.Collections.IList poiPrefabs = V3Compat.GetPoiPrefabList(dpd);
            if (room == null) return;
            foreach (PrefabInstance pi in room)
            {
                if (pi != null && pi.id == id)
                {
                    room.Remove(pi); if (poiPrefabs != null) poiPrefabs.Remove(pi);
                    dpd.Save(saveDir);
                    break;
                }
            }
        }
    }
}
