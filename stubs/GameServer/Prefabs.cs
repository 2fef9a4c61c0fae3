// Stand-in for the game server: prefabs (block boxes saved as text files), prefab instances, path lookup,
// sleeper volumes, stability and the terrain mesh generator of a prefab.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Locates, stores and places box-shaped sets of blocks and densities, held in flat arrays indexed
/// x + size.x*(y + size.y*z), where reads outside the box give air and writes outside it are
/// dropped. The search definitions list matching files or folders from each root in turn, sorted
/// ordinally within a root, and a name lookup takes the first case-insensitive match, so for
/// prefabs a file in the user folder hides a game-data file of the same name. A prefab loads from
/// and saves to a line-based text file, and saving skips cells that are air with air density. The
/// decorator reads a world's prefabs.xml, loads and rotates each named prefab, and adds it as a POI
/// with the next free id; instances test overlap on x and z only. The stability helper queues
/// unsupported blocks between Init and Cleanup, and the mesh generator adds one upward quad for
/// each cell whose density is below zero and whose upper neighbour's density is zero or above,
/// grouping the triangles into one submesh per block type.
/// </summary>
public static class PathAbstractions
{
    public enum EAbstractedLocationType { None, Mods, UserDataPath, GameData, HostSave, LocalSave }

    public class AbstractedLocation : IEquatable<AbstractedLocation>
    {
        public readonly EAbstractedLocationType Type;
        public readonly string Name;
        public readonly string Folder;
        public readonly string RelativePath;
        public readonly string FileNameNoExtension;
        public readonly string Extension;
        public readonly bool IsFolder;
        public readonly Mod ContainingMod;

        public AbstractedLocation(EAbstractedLocationType _type, string _name, string _fullPath, string _relativePath, bool _isFolder, Mod _containingMod = null)
        {
            Type = _type; Name = _name; RelativePath = _relativePath; IsFolder = _isFolder; ContainingMod = _containingMod;
            Folder = Path.GetDirectoryName(_fullPath) ?? "";
            FileNameNoExtension = Path.GetFileNameWithoutExtension(_fullPath);
            Extension = Path.GetExtension(_fullPath);
        }
        public AbstractedLocation(EAbstractedLocationType _type, string _name, string _folder, string _relativePath, string _fileNameNoExtension, string _extension, bool _isFolder, Mod _containingMod = null)
        {
            Type = _type; Name = _name; Folder = _folder; RelativePath = _relativePath; FileNameNoExtension = _fileNameNoExtension;
            Extension = _extension; IsFolder = _isFolder; ContainingMod = _containingMod;
        }
        public string FullPath => Path.Combine(Folder ?? "", (FileNameNoExtension ?? "") + (Extension ?? ""));
        public string FullPathNoExtension => Path.Combine(Folder ?? "", FileNameNoExtension ?? "");
        public bool Exists() => IsFolder ? Directory.Exists(FullPath) : File.Exists(FullPath);
        public bool Equals(AbstractedLocation o) => o != null && o.FullPath == FullPath;
        public override bool Equals(object o) => Equals(o as AbstractedLocation);
        public override int GetHashCode() => FullPath.GetHashCode();
        public override string ToString() => Name + " (" + FullPath + ")";
    }

    /// <summary>Folders searched for files of one kind (prefabs: *.tts files; worlds: sub-folders).</summary>
    public class SearchDefinition
    {
        public readonly string Extension;
        public readonly bool IsFolder;
        public readonly List<(EAbstractedLocationType Type, Func<string> Dir)> Roots = new List<(EAbstractedLocationType, Func<string>)>();
        public SearchDefinition(string _extension, bool _isFolder) { Extension = _extension; IsFolder = _isFolder; }

        public List<AbstractedLocation> GetAvailablePathsList(System.Text.RegularExpressions.Regex _nameMatch = null, string _worldName = null, string _gameName = null, bool _ignoreDuplicateNames = false)
        {
            var result = new List<AbstractedLocation>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (type, dir) in Roots)
            {
                string d = dir();
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                IEnumerable<string> entries = IsFolder ? Directory.GetDirectories(d) : Directory.GetFiles(d, "*" + Extension, SearchOption.AllDirectories);
                foreach (var e in entries.OrderBy(x => x, StringComparer.Ordinal))
                {
                    string name = IsFolder ? Path.GetFileName(e) : Path.GetFileNameWithoutExtension(e);
                    if (_nameMatch != null && !_nameMatch.IsMatch(name)) continue;
                    if (_ignoreDuplicateNames && !seen.Add(name)) continue;
                    result.Add(IsFolder ? new AbstractedLocation(type, name, e, null, true) : new AbstractedLocation(type, name, Path.GetDirectoryName(e), null, name, Extension, false));
                }
            }
            return result;
        }

        /// <summary>The first location with the name, or null.</summary>
        public AbstractedLocation GetLocation(string _name, string _worldName = null, string _gameName = null)
            => GetAvailablePathsList().FirstOrDefault(l => string.Equals(l.Name, _name, StringComparison.OrdinalIgnoreCase));
    }

    public static readonly SearchDefinition PrefabsSearchPaths = new SearchDefinition(".tts", false)
    {
        Roots =
        {
            (EAbstractedLocationType.UserDataPath, () => Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs")),
            (EAbstractedLocationType.GameData, () => GameDataPrefabsDir),
        }
    };
    public static readonly SearchDefinition WorldsSearchPaths = new SearchDefinition("", true)
    {
        Roots =
        {
            (EAbstractedLocationType.UserDataPath, () => Path.Combine(GameIO.GetUserGameDataDir(), "GeneratedWorlds")),
            (EAbstractedLocationType.GameData, () => GameDataWorldsDir),
        }
    };
    /// <summary>The game's own prefab and world folders (set by the host).</summary>
    public static string GameDataPrefabsDir;
    public static string GameDataWorldsDir;
}

/// <summary>A box of blocks with densities, saved as a text file: a "size x y z yOffset" line, an optional "tags a,b" line, then "x y z raw density" per cell.</summary>
public class Prefab
{
    public Vector3i size;
    public int yOffset;
    public bool bCopyAirBlocks;
    public bool bTraderArea;
    public bool bExcludeDistantPOIMesh;
    public PathAbstractions.AbstractedLocation location;
    public int rotationToFaceNorth;
    public readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    public readonly List<EntityCreationData> entities = new List<EntityCreationData>();
    public readonly Dictionary<Vector3i, byte[]> triggerData = new Dictionary<Vector3i, byte[]>();
    public readonly List<SleeperVolume> SleeperVolumes = new List<SleeperVolume>();
    public FastTags<TagGroup.Global> Tags;
    private BlockValue[] blocks = new BlockValue[0];
    private sbyte[] densities = new sbyte[0];
    // Lookup cache used while meshing.
    private int currX = -1, currZ = -1;
    private Dictionary<long, int> dictChunks = new Dictionary<long, int>();
    private int localRotation;

    public Prefab() { }
    public Prefab(Vector3i _size) { Resize(_size); }

    public string PrefabName => location?.Name ?? "";

    private void Resize(Vector3i _size)
    {
        size = _size;
        int n = Math.Max(0, _size.x * _size.y * _size.z);
        blocks = new BlockValue[n];
        densities = new sbyte[n];
        for (int i = 0; i < n; i++) densities[i] = MarchingCubes.DensityAir;
    }
    private int Index(int x, int y, int z) => x + size.x * (y + size.y * z);
    private bool Inside(int x, int y, int z) => x >= 0 && y >= 0 && z >= 0 && x < size.x && y < size.y && z < size.z;

    public BlockValue GetBlock(int _x, int _y, int _z) => Inside(_x, _y, _z) ? blocks[Index(_x, _y, _z)] : BlockValue.Air;
    public void SetBlock(int _x, int _y, int _z, BlockValue _bv) { if (Inside(_x, _y, _z)) blocks[Index(_x, _y, _z)] = _bv; }
    public sbyte GetDensity(int _x, int _y, int _z) => Inside(_x, _y, _z) ? densities[Index(_x, _y, _z)] : MarchingCubes.DensityAir;
    public void SetDensity(int _x, int _y, int _z, sbyte _d) { if (Inside(_x, _y, _z)) densities[Index(_x, _y, _z)] = _d; }
    public int GetLocalRotation() => localRotation;
    public bool HasQuestTag() => Tags.Test_AnySet(QuestEventManager.manualResetTag);

    public static PathAbstractions.AbstractedLocation LocationForNewPrefab(string _name, string _prefabsFolder = null)
    {
        string dir = _prefabsFolder ?? Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs");
        return new PathAbstractions.AbstractedLocation(PathAbstractions.EAbstractedLocationType.UserDataPath, _name, Path.Combine(dir, _name + ".tts"), null, false);
    }

    /// <summary>Copies the world's blocks between the two corners (inclusive) into this prefab.</summary>
    public void copyFromWorld(World _world, Vector3i _startPos, Vector3i _endPos)
    {
        var min = new Vector3i(Math.Min(_startPos.x, _endPos.x), Math.Min(_startPos.y, _endPos.y), Math.Min(_startPos.z, _endPos.z));
        var max = new Vector3i(Math.Max(_startPos.x, _endPos.x), Math.Max(_startPos.y, _endPos.y), Math.Max(_startPos.z, _endPos.z));
        Resize(max - min + Vector3i.one);
        for (int x = 0; x < size.x; x++) for (int y = 0; y < size.y; y++) for (int z = 0; z < size.z; z++)
        {
            var wp = new Vector3i(min.x + x, min.y + y, min.z + z);
            SetBlock(x, y, z, _world.GetBlock(wp));
            var c = _world.GetChunkFromWorldPos(wp);
            if (c != null) SetDensity(x, y, z, c.GetDensity(wp.x, wp.y, wp.z));
        }
    }

    /// <summary>Writes the prefab's blocks into the world at the position (air only when bCopyAirBlocks).</summary>
    public void CopyBlocksIntoWorld(World _world, Vector3i _pos)
    {
        var changes = new List<BlockChangeInfo>();
        for (int x = 0; x < size.x; x++) for (int y = 0; y < size.y; y++) for (int z = 0; z < size.z; z++)
        {
            var bv = GetBlock(x, y, z);
            if (bv.isair && !bCopyAirBlocks) continue;
            var wp = new Vector3i(_pos.x + x, _pos.y + y, _pos.z + z);
            _world.SetBlock(wp, bv);
            _world.GetOrCreateChunk(World.toChunkXZ(wp.x), World.toChunkXZ(wp.z)).SetDensity(wp.x, wp.y, wp.z, GetDensity(x, y, z));
        }
    }

    public void CopyIntoLocal(ChunkCluster _cluster, Vector3i _destinationPos, bool _bOverwriteExistingBlocks, bool _bSetChunkToRegenerate, FastTags<TagGroup.Global> _questTags)
    {
        var world = GameManager.Instance.World;
        for (int x = 0; x < size.x; x++) for (int y = 0; y < size.y; y++) for (int z = 0; z < size.z; z++)
        {
            var bv = GetBlock(x, y, z);
            if (bv.isair && !bCopyAirBlocks) continue;
            var wp = new Vector3i(_destinationPos.x + x, _destinationPos.y + y, _destinationPos.z + z);
            if (!_bOverwriteExistingBlocks && !world.GetBlock(wp).isair) continue;
            world.SetBlock(wp, bv);
            world.GetOrCreateChunk(World.toChunkXZ(wp.x), World.toChunkXZ(wp.z)).SetDensity(wp.x, wp.y, wp.z, GetDensity(x, y, z));
        }
    }

    /// <summary>Rotates the prefab around Y by 90° steps.</summary>
    public void RotateY(bool _bLeft, int _rotCount)
    {
        int turns = ((_bLeft ? -_rotCount : _rotCount) % 4 + 4) % 4;
        for (int t = 0; t < turns; t++)
        {
            var old = this.MemberwiseCloneArrays();
            var oldSize = size;
            Resize(new Vector3i(oldSize.z, oldSize.y, oldSize.x));
            for (int x = 0; x < oldSize.x; x++) for (int y = 0; y < oldSize.y; y++) for (int z = 0; z < oldSize.z; z++)
            {
                int i = x + oldSize.x * (y + oldSize.y * z);
                int nx = oldSize.z - 1 - z, nz = x;
                var bv = old.b[i];
                if (!bv.isair) bv.rotation = (byte)((bv.rotation + 1) & 3);
                SetBlock(nx, y, nz, bv);
                SetDensity(nx, y, nz, old.d[i]);
            }
        }
        localRotation = (localRotation + turns) & 3;
    }
    private (BlockValue[] b, sbyte[] d) MemberwiseCloneArrays() => ((BlockValue[])blocks.Clone(), (sbyte[])densities.Clone());

    public bool Save(PathAbstractions.AbstractedLocation _location, bool _bSaveTileEntities = true)
    {
        try
        {
            Directory.CreateDirectory(_location.Folder);
            using var w = new StreamWriter(_location.FullPath);
            w.WriteLine("size " + size.x + " " + size.y + " " + size.z + " " + yOffset);
            if (!Tags.IsEmpty) w.WriteLine("tags " + Tags);
            for (int x = 0; x < size.x; x++) for (int y = 0; y < size.y; y++) for (int z = 0; z < size.z; z++)
            {
                var bv = GetBlock(x, y, z);
                var d = GetDensity(x, y, z);
                if (bv.isair && d == MarchingCubes.DensityAir) continue;
                w.WriteLine(x + " " + y + " " + z + " " + bv.rawData + " " + d);
            }
            location = _location;
            return true;
        }
        catch (Exception e) { Log.Error("Prefab save failed: " + e.Message); return false; }
    }

    public bool Load(PathAbstractions.AbstractedLocation _location, bool _applyMapping = true, bool _fixChildblocks = true, bool _allowMissingBlocks = false, bool _skipLoadingBlockData = false)
    {
        if (_location == null || !File.Exists(_location.FullPath)) return false;
        try
        {
            using var r = new StreamReader(_location.FullPath);
            var head = r.ReadLine()?.Split(' ');
            if (head == null || head.Length < 4 || head[0] != "size") return false;
            Resize(new Vector3i(int.Parse(head[1]), int.Parse(head[2]), int.Parse(head[3])));
            yOffset = head.Length > 4 ? int.Parse(head[4]) : 0;
            string line;
            while (!_skipLoadingBlockData && (line = r.ReadLine()) != null)
            {
                var f = line.Split(' ');
                // An optional "tags a,b" line holds the prefab's tags.
                if (f[0] == "tags") { Tags = FastTags<TagGroup.Global>.Parse(f.Length > 1 ? f[1] : ""); continue; }
                if (f.Length < 5) continue;
                int x = int.Parse(f[0]), y = int.Parse(f[1]), z = int.Parse(f[2]);
                SetBlock(x, y, z, new BlockValue(uint.Parse(f[3])));
                SetDensity(x, y, z, sbyte.Parse(f[4], CultureInfo.InvariantCulture));
            }
            location = _location;
            return true;
        }
        catch (Exception e) { Log.Error("Prefab load failed: " + e.Message); return false; }
    }

    public bool Load(string _name, bool _applyMapping = true, bool _fixChildblocks = true, bool _allowMissingBlocks = false, bool _skipLoadingBlockData = false)
        => Load(PathAbstractions.PrefabsSearchPaths.GetLocation(_name), _applyMapping, _fixChildblocks, _allowMissingBlocks, _skipLoadingBlockData);
}

public class PrefabInstance
{
    public int id;
    public string name;
    public PathAbstractions.AbstractedLocation location;
    public Prefab prefab;
    public Vector3i boundingBoxPosition;
    public Vector3i boundingBoxSize;
    public byte rotation;
    public bool bPrefabCopiedIntoWorld;
    public int standaloneBlockSize;
    public int lastQuestClass;

    public PrefabInstance(int _id, PathAbstractions.AbstractedLocation _location, Vector3i _position, byte _rotation, Prefab _bad, int _standaloneBlockSize)
    {
        id = _id; location = _location; name = _location?.Name ?? _bad?.PrefabName; boundingBoxPosition = _position; rotation = _rotation;
        prefab = _bad; boundingBoxSize = _bad?.size ?? Vector3i.one; standaloneBlockSize = _standaloneBlockSize;
    }

    public bool Overlaps(PrefabInstance _o)
        => boundingBoxPosition.x < _o.boundingBoxPosition.x + _o.boundingBoxSize.x && _o.boundingBoxPosition.x < boundingBoxPosition.x + boundingBoxSize.x
        && boundingBoxPosition.z < _o.boundingBoxPosition.z + _o.boundingBoxSize.z && _o.boundingBoxPosition.z < boundingBoxPosition.z + boundingBoxSize.z;

    /// <summary>Resets the switches of the POI this prefab belongs to (called when a quest starts in it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshSwitchesInContainingPoi(Quest _currentQuest)
    {
        lastQuestClass++;
    }
}

public class DynamicPrefabDecorator
{
    public readonly List<PrefabInstance> allPrefabs = new List<PrefabInstance>();
    public readonly List<PrefabInstance> poiPrefabs = new List<PrefabInstance>();
    public List<PrefabInstance> GetDynamicPrefabs() => allPrefabs;
    public List<PrefabInstance> GetPOIPrefabs() => poiPrefabs;
    public int GetNextId() { int max = -1; foreach (var p in allPrefabs) max = Math.Max(max, p.id); foreach (var p in poiPrefabs) max = Math.Max(max, p.id); return max + 1; }
    public void AddPrefab(PrefabInstance _pi, bool _isPoi) { allPrefabs.Add(_pi); if (_isPoi) poiPrefabs.Add(_pi); }

    /// <summary>Every other prefab whose box overlaps the given one's, the given one first.</summary>
    public List<PrefabInstance> GetPrefabsIntersecting(PrefabInstance _pi)
    {
        var result = new List<PrefabInstance> { _pi };
        foreach (var p in poiPrefabs.Concat(allPrefabs).Distinct())
            if (p != _pi && p.Overlaps(_pi)) result.Add(p);
        return result;
    }

    /// <summary>Writes the world's POI list, prefabs.xml in the world folder, in the form <see cref="Load"/> reads.</summary>
    public void Save(string _path)
    {
        Directory.CreateDirectory(_path);
        new XDocument(new XElement("prefabs", allPrefabs.Concat(poiPrefabs).Distinct().Select(p => new XElement("decoration",
            new XAttribute("name", p.name ?? ""), new XAttribute("position", p.boundingBoxPosition.x + "," + p.boundingBoxPosition.y + "," + p.boundingBoxPosition.z),
            new XAttribute("rotation", p.rotation))))).Save(Path.Combine(_path, "prefabs.xml"));
    }

    /// <summary>
    /// Reads the world's POI list, prefabs.xml in the world folder: one &lt;decoration name="prefab" position="x,y,z"
    /// rotation="0..3"/&gt; per POI, each with the size, tags and blocks of its prefab file.
    /// </summary>
    public void Load(string _worldFolder)
    {
        string file = Path.Combine(_worldFolder, "prefabs.xml");
        if (!File.Exists(file)) return;
        foreach (var e in XDocument.Load(file).Descendants("decoration"))
        {
            string name = (string)e.Attribute("name");
            var location = PathAbstractions.PrefabsSearchPaths.GetLocation(name);
            var prefab = new Prefab();
            if (location == null || !prefab.Load(location)) { Log.Warning("POI " + name + " skipped: no prefab file"); continue; }
            byte rotation = byte.Parse((string)e.Attribute("rotation") ?? "0");
            prefab.RotateY(false, rotation);
            AddPrefab(new PrefabInstance(GetNextId(), location, Vector3i.Parse((string)e.Attribute("position")), rotation, prefab, 0), true);
        }
        Log.Out("POIs loaded: " + poiPrefabs.Count + " from " + file);
    }
}

public class SleeperVolume
{
    public Vector3i BoxMin;
    public Vector3i BoxMax;
    public bool wasCleared;
    public int spawnCount;
    public int maxSpawns = 5;
    public readonly List<int> spawnedIds = new List<int>();

    /// <summary>Spawns one sleeper while players are near and the volume is not cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawn(World _world)
    {
        if (wasCleared || spawnCount >= maxSpawns) return;
        var pos = new Vector3((BoxMin.x + BoxMax.x) / 2f, BoxMin.y, (BoxMin.z + BoxMax.z) / 2f);
        var e = EntityFactory.CreateEntity(EntityClass.FromString("zombie"), pos);
        _world.SpawnEntityInWorld(e);
        spawnedIds.Add(e.entityId);
        if (++spawnCount >= maxSpawns) wasCleared = true;
    }
}

/// <summary>Finds placed blocks with air right under them (no support) and lets them fall.</summary>
public class StabilityCalculator
{
    private World world;
    private readonly List<Vector3i> unstable = new List<Vector3i>();
    public void Init(World _world) { world = _world; unstable.Clear(); }
    public void BlockPlacedAt(Vector3i _pos, bool _isForceFall)
    {
        if (world == null) return;
        if (_isForceFall) { unstable.Add(_pos); return; }
        var bv = world.GetBlock(_pos);
        if (bv.isair || bv.Block?.shape.IsTerrain() == true || _pos.y <= 0) return;
        if (!world.GetBlock(new Vector3i(_pos.x, _pos.y - 1, _pos.z)).isair) return;
        unstable.Add(_pos);
    }
    public void Cleanup()
    {
        if (world != null && unstable.Count > 0) world.AddFallingBlocks(new List<Vector3i>(unstable));
        unstable.Clear();
        world = null;
    }
}

/// <summary>Texture slots of a terrain submesh.</summary>
public class TextureIdSlots
{
    public int Size = 3;
    public bool[] DataAvail = new bool[3];
    public int[] Data = new int[3];
}

public class TerrainSubMesh
{
    public readonly ArrayListMP<int> triangles = new ArrayListMP<int>();
    public readonly TextureIdSlots textureIds = new TextureIdSlots();
    private readonly ArrayListMP<int> needToAdd = new ArrayListMP<int>();
}

public class VoxelMesh
{
    [Flags] public enum CreateFlags { None = 0, Color = 1, UV = 2, Normals = 4, Default = 7 }
    public readonly int meshIndex;
    public readonly CreateFlags flags;
    public readonly List<Vector3> m_Vertices = new List<Vector3>();
    public readonly List<Color> m_ColorVertices = new List<Color>();
    public readonly List<Vector2> m_Uvs = new List<Vector2>();
    public readonly List<Vector3> m_Normals = new List<Vector3>();
    public readonly ArrayListMP<int> m_Indices = new ArrayListMP<int>();
    public VoxelMesh(int _meshIndex, int _minSize = 500, CreateFlags _flags = CreateFlags.Default) { meshIndex = _meshIndex; flags = _flags; }
    public int Triangles => m_Indices.Count / 3;
    public virtual void ClearMesh() { m_Vertices.Clear(); m_ColorVertices.Clear(); m_Uvs.Clear(); m_Normals.Clear(); m_Indices.Clear(); }
}

public class VoxelMeshTerrain : VoxelMesh
{
    public bool IsPreviewVoxelMesh;
    public List<Vector2> UvsCrack = new List<Vector2>();
    public ArrayListMP<Vector2> m_Uvs3 = new ArrayListMP<Vector2>();
    public ArrayListMP<Vector2> m_Uvs4 = new ArrayListMP<Vector2>();
    public readonly List<TerrainSubMesh> submeshes = new List<TerrainSubMesh>();
    public VoxelMeshTerrain(int _meshIndex, int _minSize = 500) : base(_meshIndex, _minSize) { }
    public new int Triangles { get { int n = 0; foreach (var s in submeshes) n += s.triangles.Count / 3; return n; } }
    public override void ClearMesh() { base.ClearMesh(); UvsCrack.Clear(); m_Uvs3.Clear(); m_Uvs4.Clear(); foreach (var s in submeshes) s.triangles.Clear(); submeshes.Clear(); }

    internal TerrainSubMesh SubmeshFor(int _texture)
    {
        foreach (var s in submeshes) if (s.textureIds.Data[0] == _texture) return s;
        var n = new TerrainSubMesh();
        n.textureIds.Data[0] = _texture; n.textureIds.DataAvail[0] = true;
        submeshes.Add(n);
        return n;
    }
}

/// <summary>Makes a terrain surface mesh of a prefab: one upward quad per terrain cell with air above it.</summary>
public class MeshGeneratorPrefab
{
    private readonly Prefab prefab;
    public MeshGeneratorPrefab(Prefab _prefab) { prefab = _prefab; }

    public void GenerateMeshTerrainOnly(Vector3i _worldStartPos, Vector3i _worldEndPos, VoxelMesh[] _meshes)
    {
        if (!(_meshes?[5] is VoxelMeshTerrain mesh)) return;
        for (int y = _worldStartPos.y; y <= _worldEndPos.y; y++)
            for (int z = _worldStartPos.z; z <= _worldEndPos.z; z++)
                for (int x = _worldStartPos.x; x <= _worldEndPos.x; x++)
                {
                    if (prefab.GetDensity(x, y, z) >= 0 || prefab.GetDensity(x, y + 1, z) < 0) continue;
                    var bv = prefab.GetBlock(x, y, z);
                    int baseIndex = mesh.m_Vertices.Count;
                    float top = y + 1;
                    mesh.m_Vertices.Add(new Vector3(x, top, z));
                    mesh.m_Vertices.Add(new Vector3(x + 1, top, z));
                    mesh.m_Vertices.Add(new Vector3(x + 1, top, z + 1));
                    mesh.m_Vertices.Add(new Vector3(x, top, z + 1));
                    for (int k = 0; k < 4; k++)
                    {
                        mesh.m_ColorVertices.Add(new Color(1f, 0f, 0f));
                        mesh.m_Normals.Add(Vector3.up);
                        mesh.UvsCrack.Add(Vector2.zero);
                    }
                    mesh.m_Uvs.Add(new Vector2(0, 0)); mesh.m_Uvs.Add(new Vector2(1, 0)); mesh.m_Uvs.Add(new Vector2(1, 1)); mesh.m_Uvs.Add(new Vector2(0, 1));
                    var sub = mesh.SubmeshFor(bv.type);
                    sub.triangles.Add(baseIndex); sub.triangles.Add(baseIndex + 2); sub.triangles.Add(baseIndex + 1);
                    sub.triangles.Add(baseIndex); sub.triangles.Add(baseIndex + 3); sub.triangles.Add(baseIndex + 2);
                }
    }
}

public static class MeshUnsafeCopyHelper
{
    public static void CopyVertices(List<Vector3> _source, Mesh _mesh) { _mesh.vertexList.Clear(); _mesh.vertexList.AddRange(_source); }
    public static void CopyNormals(List<Vector3> _source, Mesh _mesh) { _mesh.normalList.Clear(); _mesh.normalList.AddRange(_source); }
    public static void CopyColors(List<Color> _source, Mesh _mesh) { _mesh.colorList.Clear(); _mesh.colorList.AddRange(_source); }
    public static void CopyUV(List<Vector2> _source, Mesh _mesh) => _mesh.SetUVs(0, _source);
    public static void CopyUV2(List<Vector2> _source, Mesh _mesh) => _mesh.SetUVs(1, _source);
    public static void CopyUV3(ArrayListMP<Vector2> _source, Mesh _mesh) => _mesh.SetUVs(2, new List<Vector2>(_source.ToArray()));
    public static void CopyUV4(ArrayListMP<Vector2> _source, Mesh _mesh) => _mesh.SetUVs(3, new List<Vector2>(_source.ToArray()));
    public static void CopyTriangles(ArrayListMP<int> _source, Mesh _mesh, int _submesh) => _mesh.SetTriangles(_source.ToArray(), _submesh);
}
