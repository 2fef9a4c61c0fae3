// Stand-in for the game server: blocks, block values and block positions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Integer block positions, packed block values and a block table that the static constructor of
/// Block fills with eleven fixed types: air at id 0, then the rest at ids 1 to 10 in the order
/// listed, each of these ten also entered as an item with the same name and id. Placing a block
/// flagged as a land claim in a World with a known player, or removing one, passes its position to
/// the persistent player list. Damage adds up on a copy of the value, which turns into air once the
/// sum reaches MaxDamage and is sent through GameManager only when the world is a World.
/// </summary>
public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;
    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }
    public Vector3i(Vector3 _v) { x = Mathf.FloorToInt(_v.x); y = Mathf.FloorToInt(_v.y); z = Mathf.FloorToInt(_v.z); }
    public Vector3i(float _x, float _y, float _z) : this(new Vector3(_x, _y, _z)) { }
    public static readonly Vector3i zero = new Vector3i(0, 0, 0);
    public static readonly Vector3i one = new Vector3i(1, 1, 1);
    public static readonly Vector3i up = new Vector3i(0, 1, 0);
    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3i operator -(Vector3i a, Vector3i b) => new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3i operator *(Vector3i a, int s) => new Vector3i(a.x * s, a.y * s, a.z * s);
    public static bool operator ==(Vector3i a, Vector3i b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3i a, Vector3i b) => !(a == b);
    public static explicit operator Vector3(Vector3i v) => new Vector3(v.x, v.y, v.z);
    public Vector3 ToVector3() => new Vector3(x, y, z);
    public Vector3 ToVector3Center() => new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
    public bool Equals(Vector3i o) => this == o;
    public override bool Equals(object o) => o is Vector3i v && this == v;
    public override int GetHashCode() => (x * 8976890) + (y * 981131) + z;
    public override string ToString() => x + ", " + y + ", " + z;
    public static Vector3i Parse(string s)
    {
        var p = s.Split(',');
        return new Vector3i(int.Parse(p[0].Trim()), int.Parse(p[1].Trim()), int.Parse(p[2].Trim()));
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 31 + y;
    public override string ToString() => x + ", " + y;
}

/// <summary>A block in the world: the block type id in the low bits, rotation and damage beside it.</summary>
public struct BlockValue : IEquatable<BlockValue>
{
    public uint rawData;
    public int damage;
    public static readonly BlockValue Air = new BlockValue(0);

    public BlockValue(uint _rawData) { rawData = _rawData; damage = 0; }
    public int type { get => (int)(rawData & 0xFFFF); set => rawData = (rawData & ~0xFFFFu) | ((uint)value & 0xFFFF); }
    public byte rotation { get => (byte)((rawData >> 16) & 0x1F); set => rawData = (rawData & ~(0x1Fu << 16)) | ((uint)(value & 0x1F) << 16); }
    public bool isair => type == 0;
    public bool isWater => Block.list[type]?.blockMaterialIsWater == true;
    public Block Block => type < Block.list.Length ? Block.list[type] : null;
    public bool Equals(BlockValue o) => rawData == o.rawData;
    public override bool Equals(object o) => o is BlockValue b && Equals(b);
    public override int GetHashCode() => (int)rawData;
    public override string ToString() => (Block?.GetBlockName() ?? "?") + "(" + rawData + ")";
}

public class BlockShape
{
    public bool isTerrain;
    public bool IsSolidCube = true;
    public bool IsTerrain() => isTerrain;
    public static int convertRotationUVDirs(int _rotation, int _face) => (_face + _rotation) % 6;
}

/// <summary>A reference to a block, as damage methods of some blocks receive it.</summary>
public struct BlockValueRef
{
    public BlockValue BlockValue;
    public Vector3i BlockPosition;
    public BlockValueRef(BlockValue _bv, Vector3i _pos) { BlockValue = _bv; BlockPosition = _pos; }
    public Vector3i ToBlockPos(WorldBase _world) => BlockPosition;
    public bool TryGetBlockPos(out Vector3i _pos) { _pos = BlockPosition; return true; }
}

public class Block
{
    public static Block[] list = new Block[1024];
    public static readonly Dictionary<string, Block> nameToBlock = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Item ids of blocks and items share one range; items start here.</summary>
    public static int ItemsStartHere = 1024;

    public int blockID;
    public string blockName;
    public string localizedName;
    public BlockShape shape = new BlockShape();
    public bool IsTerrainDecoration;
    public int MaxDamage = 100;
    public bool HasTileEntity;
    public bool blockMaterialIsWater;
    public bool IsLandClaim;
    public FastTags<TagGroup.Global> Tags;

    static Block()
    {
        Register(new Block { blockName = "air", MaxDamage = 0 });
        Register(new Block { blockName = "dirt", shape = new BlockShape { isTerrain = true } });
        Register(new Block { blockName = "stone", shape = new BlockShape { isTerrain = true }, MaxDamage = 1500 });
        Register(new Block { blockName = "water", blockMaterialIsWater = true, MaxDamage = 0 });
        Register(new Block { blockName = "grass", IsTerrainDecoration = true, MaxDamage = 1 });
        Register(new Block { blockName = "wood", MaxDamage = 500 });
        Register(new Block { blockName = "concrete", MaxDamage = 5000 });
        Register(new Block { blockName = "keystoneBlock", IsLandClaim = true, MaxDamage = 30000 });
        Register(new Block { blockName = "chest", HasTileEntity = true, MaxDamage = 300 });
        Register(new Block { blockName = "cntRgMarketCrate", HasTileEntity = true, MaxDamage = 300 });
        Register(new Block { blockName = "sorterChest", HasTileEntity = true, MaxDamage = 300, Tags = FastTags<TagGroup.Global>.Parse("autosorter") });
    }

    /// <summary>Adds a block type at the next free id (or at blockID when set).</summary>
    public static Block Register(Block _b)
    {
        if (_b.blockID == 0 && !(nameToBlock.Count == 0))
        {
            int id = 1;
            while (list[id] != null) id++;
            _b.blockID = id;
        }
        list[_b.blockID] = _b;
        nameToBlock[_b.blockName] = _b;
        // Each block is also an item of its name under the block's id (air is the empty item, id 0).
        if (_b.blockID == 0) return _b;
        if (ItemClass.list.Length <= _b.blockID) Array.Resize(ref ItemClass.list, _b.blockID + 1);
        ItemClass.list[_b.blockID] = ItemClass.nameToItem[_b.blockName] = new ItemClass { Name = _b.blockName, Id = _b.blockID };
        return _b;
    }

    public static BlockValue GetBlockValue(string _blockName, bool _caseInsensitive = false)
        => nameToBlock.TryGetValue(_blockName ?? "", out var b) ? new BlockValue((uint)b.blockID) : BlockValue.Air;
    public static BlockValue GetBlockValue(int _type) => new BlockValue((uint)_type);

    public string GetBlockName() => blockName;
    public string GetLocalizedBlockName() => localizedName ?? Localization.Get(blockName);
    public int GetUVMode(int _side, int _channel) => 0;
    public BlockValue ToBlockValue() => new BlockValue((uint)blockID);

    /// <summary>Called by the world after a block of this type was placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue, PlatformUserIdentifierAbs _addedByPlayer)
    {
        if (IsLandClaim && _addedByPlayer != null && _world is World w)
            GameManager.Instance?.persistentPlayers?.PlaceLandProtectionBlock(_blockPos, _addedByPlayer);
    }

    public virtual void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        if (IsLandClaim) GameManager.Instance?.persistentPlayers?.RemoveLandProtectionBlock(_blockPos);
    }

    /// <summary>Adds damage to the block at the position; a block at or past MaxDamage becomes air. Returns the damage dealt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int DamageBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged)
    {
        if (_blockValue.isair || _damagePoints <= 0) return 0;
        var bv = _blockValue;
        bv.damage += _damagePoints;
        var change = bv.damage >= MaxDamage ? BlockValue.Air : bv;
        if (_world is World w)
        {
            var info = new BlockChangeInfo(_clrIdx, _blockPos, change) { changedByEntityId = _entityIdThatDamaged };
            GameManager.Instance.ChangeBlocks(null, new List<BlockChangeInfo> { info });
        }
        return _damagePoints;
    }

    public override string ToString() => blockName;
}

public class BlockChangeInfo
{
    public int clrIdx;
    public Vector3i pos;
    public bool bChangeBlockValue;
    public BlockValue blockValue;
    public bool bChangeDamage;
    public bool bChangeDensity;
    public sbyte density;
    public int changedByEntityId = -1;
    public BlockValueRef blockValueRef;

    public BlockChangeInfo() { }
    public BlockChangeInfo(Vector3i _blockPos, BlockValue _blockValue, bool _updateLight = false) : this(0, _blockPos, _blockValue) { }
    public BlockChangeInfo(int _clrIdx, Vector3i _blockPos, BlockValue _blockValue) { clrIdx = _clrIdx; pos = _blockPos; blockValue = _blockValue; bChangeBlockValue = true; blockValueRef = new BlockValueRef(_blockValue, _blockPos); }
    public BlockChangeInfo(int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _changedByEntityId) : this(_clrIdx, _blockPos, _blockValue) { changedByEntityId = _changedByEntityId; }
    public BlockChangeInfo(Vector3i _blockPos, BlockValue _blockValue, sbyte _density) : this(0, _blockPos, _blockValue) { bChangeDensity = true; density = _density; }
    public override string ToString() => pos + " -> " + blockValue;
}

public static class MarchingCubes
{
    public const sbyte DensityAir = sbyte.MaxValue;
    public const sbyte DensityTerrain = sbyte.MinValue;
}
