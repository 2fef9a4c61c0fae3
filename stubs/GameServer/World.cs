// Stand-in for the game server: the world, its chunks of blocks and its entities, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A list and a dictionary kept side by side.</summary>
public class DictionaryList<TKey, TValue>
{
    public readonly List<TValue> list = new List<TValue>();
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public int Count => list.Count;
    public void Add(TKey key, TValue value) { if (dict.TryGetValue(key, out var old)) list.Remove(old); dict[key] = value; list.Add(value); }
    public bool Remove(TKey key) { if (!dict.TryGetValue(key, out var v)) return false; dict.Remove(key); list.Remove(v); return true; }
    public void Clear() { list.Clear(); dict.Clear(); }
}

/// <summary>An int-indexed list whose values are also kept in Dict.</summary>
public class DictionarySave<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> Dict = new Dictionary<TKey, TValue>();
    public TValue this[TKey key] { get => Dict.TryGetValue(key, out var v) ? v : default; set => Dict[key] = value; }
    public bool ContainsKey(TKey key) => Dict.ContainsKey(key);
    public int Count => Dict.Count;
}

public enum EnumRemoveEntityReason { Default, Killed, Despawned, Unloaded, Undef }
public enum EnumLandClaimOwner { None, Self, Ally, Other }

public class BiomeDefinition
{
    public string m_sBiomeName;
    public byte m_Id;
    public BiomeDefinition(byte id, string name) { m_Id = id; m_sBiomeName = name; }
}

public interface IChunk
{
    int X { get; }
    int Z { get; }
    BlockValue GetBlock(int _x, int _y, int _z);
}

public class Chunk : IChunk
{
    public const int Size = 16;
    public const int Height = 256;
    private readonly Dictionary<int, BlockValue> blocks = new Dictionary<int, BlockValue>();
    private readonly Dictionary<int, sbyte> densities = new Dictionary<int, sbyte>();
    private readonly DictionaryList<Vector3i, TileEntity> tileEntities = new DictionaryList<Vector3i, TileEntity>();
    private readonly List<int> sleeperVolumes = new List<int>();
    public readonly List<Entity>[] entityLists = new List<Entity>[Height / 16];
    public int X { get; }
    public int Z { get; }
    public bool NeedsDecoration;
    public bool NeedsSaving;
    public bool InProgressUnloading;

    public Chunk(int _x, int _z) { X = _x; Z = _z; for (int i = 0; i < entityLists.Length; i++) entityLists[i] = new List<Entity>(); }
    /// <summary>Back to the generated terrain: changed blocks, densities and tile entities dropped.</summary>
    public void Regenerate() { blocks.Clear(); densities.Clear(); tileEntities.Clear(); NeedsSaving = true; }
    public long Key => World.ChunkKey(X, Z);
    private static int Index(int x, int y, int z) => (y << 8) | (z << 4) | x;

    /// <summary>Ground level of the generated terrain: stone below, dirt on the top three layers, air above.</summary>
    public int GroundLevel = 60;
    private static readonly BlockValue Stone = Block.GetBlockValue("stone"), Dirt = Block.GetBlockValue("dirt");

    public BlockValue GetBlock(int _x, int _y, int _z)
    {
        if (blocks.TryGetValue(Index(_x & 15, _y, _z & 15), out var bv)) return bv;
        return _y > GroundLevel || _y < 0 ? BlockValue.Air : _y > GroundLevel - 3 ? Dirt : Stone;
    }
    public void SetBlockRaw(int _x, int _y, int _z, BlockValue _bv)
    {
        blocks[Index(_x & 15, _y, _z & 15)] = _bv;
        NeedsSaving = true;
    }
    /// <summary>Blocks that differ from the generated terrain, as (local x, y, local z, value).</summary>
    public IEnumerable<(int x, int y, int z, BlockValue bv)> ChangedBlocks()
    {
        foreach (var kv in blocks) yield return (kv.Key & 15, kv.Key >> 8, (kv.Key >> 4) & 15, kv.Value);
    }
    public sbyte GetDensity(int _x, int _y, int _z) => densities.TryGetValue(Index(_x & 15, _y, _z & 15), out var d) ? d : (GetBlock(_x, _y, _z).Block?.shape.IsTerrain() == true ? MarchingCubes.DensityTerrain : MarchingCubes.DensityAir);
    public void SetDensity(int _x, int _y, int _z, sbyte _d) { densities[Index(_x & 15, _y, _z & 15)] = _d; }
    /// <summary>Highest non-air block in the column, or 0.</summary>
    public int GetHeight(int _x, int _z)
    {
        int top = GroundLevel;
        foreach (var kv in blocks) if ((kv.Key & 255) == (((_z & 15) << 4) | (_x & 15)) && !kv.Value.isair) top = Math.Max(top, kv.Key >> 8);
        for (int y = top; y > 0; y--) if (!GetBlock(_x, y, _z).isair) return y;
        return 0;
    }
    public Vector3i GetWorldPos() => new Vector3i(X * Size, 0, Z * Size);
    public DictionaryList<Vector3i, TileEntity> GetTileEntities() => tileEntities;
    public List<int> GetSleeperVolumes() => sleeperVolumes;
    public bool GetAvailable() => !InProgressUnloading;
    public void AddEntityToChunk(Entity _entity)
    {
        int slot = Mathf.Clamp(Mathf.FloorToInt(_entity.position.y) / 16, 0, entityLists.Length - 1);
        if (!entityLists[slot].Contains(_entity)) entityLists[slot].Add(_entity);
        _entity.addedToChunk = true;
        _entity.chunkPosAddedEntityTo = new Vector3i(X, slot, Z);
    }
    public void RemoveEntityFromChunk(Entity _entity)
    {
        foreach (var l in entityLists) l.Remove(_entity);
        _entity.addedToChunk = false;
    }
    public void RemoveEntityFromChunk(Entity _entity, int _slot) => RemoveEntityFromChunk(_entity);
    /// <summary>One colour per column, from the top block's id.</summary>
    public ushort[] GetMapColors()
    {
        var colors = new ushort[Size * Size];
        for (int z = 0; z < Size; z++) for (int x = 0; x < Size; x++)
        {
            int h = GetHeight(x, z);
            colors[z * Size + x] = (ushort)((GetBlock(x, h, z).type * 2654435761u) & 0x7FFF);
        }
        return colors;
    }
    public override string ToString() => "Chunk(" + X + ", " + Z + ")";
}

/// <summary>The block store of the world; the game knows it as the chunk cache.</summary>
public class ChunkCluster
{
    public string Name;
    public ChunkCluster(string _name) { Name = _name; }
}

public class ChunkManager
{
    public class ChunkObserver
    {
        public int id;
        public Vector3 position;
        public bool bBuildVisualMeshAround;
        public int viewDim;
        public int entityIdToSendChunksTo;
        public readonly HashSet<long> chunksAround = new HashSet<long>();
    }
}

public abstract class WorldBase
{
    public abstract BlockValue GetBlock(Vector3i _pos);
    public abstract Entity GetEntity(int _entityId);
    public abstract Entity RemoveEntity(int _entityId, EnumRemoveEntityReason _reason);
}

public class AIDirectorBloodMoonComponent
{
    public bool BloodMoonActive;
    public AIDirectorBloodMoonParty CurrentParty;
    private bool wasNight;

    /// <summary>Each frame: at the horde night's dusk a party of the players in the world is built (InitParty); at dawn it ends.</summary>
    public void Tick(World _world)
    {
        bool night = GameUtils.IsBloodMoonTime(_world.worldTime, GameUtils.CalcDuskDawnHours(GameStats.GetInt(EnumGameStats.DayLightLength)), GameStats.GetInt(EnumGameStats.BloodMoonDay));
        if (night == wasNight) return;
        wasNight = night;
        BloodMoonActive = night;
        CurrentParty = null;
        if (!night) { Log.Out("Blood moon ended"); return; }
        var party = new AIDirectorBloodMoonParty();
        party.players.AddRange(_world.Players.list);
        party.InitParty();
        CurrentParty = party;
        Log.Out("Blood moon party of " + party.players.Count + " player(s), enemyActiveMax " + party.enemyActiveMax);
    }
}

public class AIDirector
{
    public readonly AIDirectorBloodMoonComponent BloodMoonComponent = new AIDirectorBloodMoonComponent();
}

public class AIDirectorGameStagePartyMember
{
    public EntityPlayer player;
    public int groupIndex;
}

public class AIDirectorGameStagePartySpawner
{
    public readonly List<AIDirectorGameStagePartyMember> partyMembers = new List<AIDirectorGameStagePartyMember>();
    public int gameStage;
}

public class AIDirectorBloodMoonParty
{
    public AIDirectorGameStagePartySpawner partySpawner = new AIDirectorGameStagePartySpawner();
    public int enemyActiveMax = 8;
    public readonly List<EntityPlayer> players = new List<EntityPlayer>();

    /// <summary>Builds the party's spawner from its players; called when a blood moon starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitParty()
    {
        partySpawner = new AIDirectorGameStagePartySpawner();
        int gs = 0;
        foreach (var p in players) { partySpawner.partyMembers.Add(new AIDirectorGameStagePartyMember { player = p }); gs += p.gameStage; }
        partySpawner.gameStage = gs;
        enemyActiveMax = Math.Max(8, players.Count * 8);
    }
}

public class World : WorldBase
{
    private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public readonly ChunkCluster ChunkCache;
    public readonly AIDirector aiDirector = new AIDirector();
    public ulong worldTime = 7000;
    public Guid Guid { get; } = Guid.NewGuid();
    /// <summary>World extent in blocks (square, centred on 0).</summary>
    public int WorldSize = 2048;
    /// <summary>Ground level of newly made chunks.</summary>
    public int GroundLevel = 60;
    public readonly List<(Vector3i Min, Vector3i Max)> TraderAreas = new List<(Vector3i, Vector3i)>();
    public readonly List<Vector3i> FallingBlocks = new List<Vector3i>();

    public World(string _name) { ChunkCache = new ChunkCluster(_name); }

    public static int toChunkXZ(int _v) => _v >> 4;
    public static int toBlockXZ(int _v) => _v & 15;
    public static long ChunkKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    /// <summary>The chunk at the chunk position; chunks inside the world are made (loaded) on first use, outside it there are none.</summary>
    public Chunk GetChunkSync(int _chunkX, int _chunkZ)
    {
        if (chunks.TryGetValue(ChunkKey(_chunkX, _chunkZ), out var c)) return c;
        int half = WorldSize / 2;
        if (_chunkX * 16 < -half || _chunkX * 16 >= half || _chunkZ * 16 < -half || _chunkZ * 16 >= half) return null;
        return GetOrCreateChunk(_chunkX, _chunkZ);
    }
    public Chunk GetChunkFromWorldPos(int _x, int _y, int _z) => GetChunkSync(toChunkXZ(_x), toChunkXZ(_z));
    public Chunk GetChunkFromWorldPos(Vector3i _pos) => GetChunkFromWorldPos(_pos.x, _pos.y, _pos.z);
    /// <summary>Returns the chunk, making an empty one when it does not exist yet.</summary>
    public Chunk GetOrCreateChunk(int _chunkX, int _chunkZ)
    {
        long k = ChunkKey(_chunkX, _chunkZ);
        if (!chunks.TryGetValue(k, out var c)) { c = new Chunk(_chunkX, _chunkZ) { GroundLevel = GroundLevel }; chunks[k] = c; }
        return c;
    }
    public IEnumerable<Chunk> LoadedChunks => chunks.Values;
    public bool IsChunkAreaLoaded(int _x, int _y, int _z) => GetChunkFromWorldPos(_x, _y, _z) != null;

    public override BlockValue GetBlock(Vector3i _pos) => GetBlock(_pos.x, _pos.y, _pos.z);
    public BlockValue GetBlock(int _x, int _y, int _z)
    {
        if (_y < 0 || _y >= Chunk.Height) return BlockValue.Air;
        return GetChunkFromWorldPos(_x, _y, _z)?.GetBlock(_x, _y, _z) ?? BlockValue.Air;
    }
    public BlockValue GetBlock(int _clrIdx, Vector3i _pos) => GetBlock(_pos);

    /// <summary>Writes a block and calls the block's add/remove hooks; returns the previous value.</summary>
    public BlockValue SetBlock(Vector3i _pos, BlockValue _bv, PlatformUserIdentifierAbs _addedBy = null)
    {
        if (_pos.y < 0 || _pos.y >= Chunk.Height) return BlockValue.Air;
        var chunk = GetOrCreateChunk(toChunkXZ(_pos.x), toChunkXZ(_pos.z));
        var old = chunk.GetBlock(_pos.x, _pos.y, _pos.z);
        chunk.SetBlockRaw(_pos.x, _pos.y, _pos.z, _bv);
        if (old.type != _bv.type)
        {
            if (!old.isair) old.Block?.OnBlockRemoved(this, chunk, _pos, old);
            if (old.Block?.HasTileEntity == true) chunk.GetTileEntities().Remove(_pos);
            if (!_bv.isair) _bv.Block?.OnBlockAdded(this, chunk, _pos, _bv, _addedBy);
        }
        return old;
    }

    public int GetHeight(int _x, int _z) => GetChunkFromWorldPos(_x, 0, _z)?.GetHeight(_x, _z) ?? 0;
    /// <summary>Highest terrain block in the column.</summary>
    public byte GetTerrainHeight(int _x, int _z)
    {
        var c = GetChunkFromWorldPos(_x, 0, _z);
        if (c == null) return 0;
        for (int y = c.GetHeight(_x, _z); y > 0; y--)
            if (c.GetBlock(_x, y, _z).Block?.shape.IsTerrain() == true) return (byte)Math.Min(255, y);
        return 0;
    }
    public BiomeDefinition GetBiome(int _x, int _z)
    {
        string[] names = { "forest", "desert", "snow", "plains", "hills" };
        int i = (int)(((uint)(toChunkXZ(_x) / 32 * 73856093) ^ (uint)(toChunkXZ(_z) / 32 * 19349663)) % (uint)names.Length);
        return new BiomeDefinition((byte)i, names[i]);
    }
    public bool GetWorldExtent(out Vector3i _minSize, out Vector3i _maxSize)
    {
        _minSize = new Vector3i(-WorldSize / 2, 0, -WorldSize / 2);
        _maxSize = new Vector3i(WorldSize / 2, Chunk.Height - 1, WorldSize / 2);
        return true;
    }
    public bool IsRemote() => false;

    /// <summary>The POI whose bounding box holds the position, or null.</summary>
    public PrefabInstance GetPOIAtPosition(Vector3 _position, bool _checkTags = true)
    {
        int x = Utils.Fastfloor(_position.x), y = Utils.Fastfloor(_position.y), z = Utils.Fastfloor(_position.z);
        foreach (var pi in GameManager.Instance.GetDynamicPrefabDecorator().GetPOIPrefabs())
        {
            Vector3i p = pi.boundingBoxPosition, s = pi.boundingBoxSize;
            if (x >= p.x && x < p.x + s.x && y >= p.y && y < p.y + s.y && z >= p.z && z < p.z + s.z) return pi;
        }
        return null;
    }

    // ---- entities ----
    public override Entity GetEntity(int _entityId) => Entities.dict.TryGetValue(_entityId, out var e) ? e : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntityInWorld(Entity _entity)
    {
        if (_entity == null) return;
        _entity.world = this;
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityPlayer p) Players.Add(p.entityId, p);
        GetOrCreateChunk(toChunkXZ(Utils.Fastfloor(_entity.position.x)), toChunkXZ(Utils.Fastfloor(_entity.position.z))).AddEntityToChunk(_entity);
        _entity.OnAddedToWorld();
    }

    public override Entity RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        var e = GetEntity(_entityId);
        if (e == null) return null;
        Entities.Remove(_entityId);
        Players.Remove(_entityId);
        if (e.addedToChunk) GetChunkSync(e.chunkPosAddedEntityTo.x, e.chunkPosAddedEntityTo.z)?.RemoveEntityFromChunk(e);
        e.IsDespawned = true;
        e.removedReason = _reason;
        return e;
    }

    /// <summary>Moves an entity to the chunk of its current position (called when it moves).</summary>
    public void UpdateEntityChunk(Entity _e)
    {
        int cx = toChunkXZ(Utils.Fastfloor(_e.position.x)), cz = toChunkXZ(Utils.Fastfloor(_e.position.z));
        if (_e.addedToChunk && _e.chunkPosAddedEntityTo.x == cx && _e.chunkPosAddedEntityTo.z == cz) return;
        if (_e.addedToChunk) GetChunkSync(_e.chunkPosAddedEntityTo.x, _e.chunkPosAddedEntityTo.z)?.RemoveEntityFromChunk(_e);
        if (Entities.dict.ContainsKey(_e.entityId)) GetOrCreateChunk(cx, cz).AddEntityToChunk(_e);
    }

    // ---- tile entities ----
    public TileEntity GetTileEntity(Vector3i _blockPos)
    {
        var c = GetChunkFromWorldPos(_blockPos);
        return c != null && c.GetTileEntities().dict.TryGetValue(_blockPos, out var te) ? te : null;
    }
    public TileEntity GetTileEntity(int _clrIdx, Vector3i _blockPos) => GetTileEntity(_blockPos);
    public void AddTileEntity(Vector3i _blockPos, TileEntity _te) => GetOrCreateChunk(toChunkXZ(_blockPos.x), toChunkXZ(_blockPos.z)).GetTileEntities().Add(_blockPos, _te);

    // ---- land claims ----
    public bool IsLandProtectionValidForPlayer(PersistentPlayerData _ppData) => _ppData != null && _ppData.LPBlocks.Count > 0 && !_ppData.ClaimsExpired;

    /// <summary>The relation between the player and the claim covering the position.</summary>
    public EnumLandClaimOwner GetLandClaimOwner(Vector3i _worldBlockPos, PersistentPlayerData _lpRelative)
    {
        var list = GameManager.Instance?.persistentPlayers;
        if (list == null) return EnumLandClaimOwner.None;
        int half = GameStats.GetInt(EnumGameStats.LandClaimSize) / 2;
        foreach (var ppd in list.Players.Values)
        {
            if (!IsLandProtectionValidForPlayer(ppd)) continue;
            foreach (var lp in ppd.LPBlocks)
            {
                if (Math.Abs(lp.x - _worldBlockPos.x) > half || Math.Abs(lp.z - _worldBlockPos.z) > half) continue;
                if (_lpRelative == null) return EnumLandClaimOwner.Other;
                if (ReferenceEquals(ppd, _lpRelative) || Equals(ppd.PrimaryId, _lpRelative.PrimaryId)) return EnumLandClaimOwner.Self;
                if (ppd.ACL.Contains(_lpRelative.PrimaryId)) return EnumLandClaimOwner.Ally;
                return EnumLandClaimOwner.Other;
            }
        }
        return EnumLandClaimOwner.None;
    }
    public bool GetLandClaimOwnerInParty(EntityPlayer _player, PersistentPlayerData _claimOwner)
    {
        if (_player?.Party == null || _claimOwner == null) return false;
        return _player.Party.MemberList.Exists(m => m.entityId == _claimOwner.EntityId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWithinTraderArea(Vector3i _worldBlockPos)
    {
        foreach (var (min, max) in TraderAreas)
            if (_worldBlockPos.x >= min.x && _worldBlockPos.x <= max.x && _worldBlockPos.z >= min.z && _worldBlockPos.z <= max.z) return true;
        return false;
    }

    /// <summary>Blocks that lost their support fall: each listed block becomes air.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFallingBlocks(IList<Vector3i> _list)
    {
        if (_list == null) return;
        foreach (var pos in _list) { FallingBlocks.Add(pos); SetBlock(pos, BlockValue.Air); }
    }

    /// <summary>Restores each prefab from its own block data, one prefab per step.</summary>
    public IEnumerator ResetPOIS(List<PrefabInstance> _prefabInstances, FastTags<TagGroup.Global> _questTags, int _entityID, int[] _sharedWith, Action _onComplete)
    {
        foreach (var pi in _prefabInstances)
        {
            pi?.prefab?.CopyBlocksIntoWorld(this, pi.boundingBoxPosition);
            yield return null;
        }
        _onComplete?.Invoke();
    }
}

