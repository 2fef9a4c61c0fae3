// Stand-in for the game server: tile entities (block-attached state such as storage crates,
// locks, doors and workstations), and owned-entity records. Plain in-memory state with binary
// read/write for the network and save paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public enum TileEntityType { None, Loot, Workstation, Composite }

public interface ITileEntity
{
    Vector3i ToWorldPos();
    void SetModified();
}

/// <summary>Who asks for a lock (the requesting player and the channel).</summary>
public interface ILockContext
{
    int EntityId { get; }
}

public interface ILockable
{
    bool IsLocked();
    void SetLocked(bool _isLocked);
    PlatformUserIdentifierAbs GetOwner();
    void SetOwner(PlatformUserIdentifierAbs _userIdentifier);
    bool HasPassword();
    string GetPassword();
    bool CheckPassword(string _password, PlatformUserIdentifierAbs _userIdentifier, out bool changed);
    bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier);
    List<PlatformUserIdentifierAbs> GetUsers();
}

public class TileEntity : ITileEntity
{
    public BlockValue blockValue;
    public bool bChanged;
    public int changeCount;
    protected Vector3i worldPos;

    public TileEntity(Vector3i _worldPos) { worldPos = _worldPos; }

    public Vector3i ToWorldPos() { return worldPos; }
    public void SetWorldPos(Vector3i _pos) { worldPos = _pos; }
    public virtual TileEntityType GetTileEntityType() { return TileEntityType.None; }
    public virtual void SetModified() { bChanged = true; changeCount++; }

    public virtual void read(PooledBinaryReader _br, StreamModeRead _eStreamMode) { }
    public virtual void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { }
}

/// <summary>A tile entity made of features (storage, lock, door, ...).</summary>
public class TileEntityComposite : TileEntity
{
    public PlatformUserIdentifierAbs Owner;
    public bool PlayerPlaced;
    public readonly List<TEFeatureAbs> Features = new List<TEFeatureAbs>();
    public readonly HashSet<int> UsersAccessing = new HashSet<int>();
    /// <summary>Neither the lock manager nor the open-entity map can read this entity's lock state.</summary>
    public bool LockStateUnreadable;

    public TileEntityComposite(Vector3i _worldPos) : base(_worldPos) { }

    /// <summary>An entity whose lock state is unreadable cannot be looked up in the open-entity map.</summary>
    public override int GetHashCode() { if (LockStateUnreadable) throw new InvalidOperationException("lock state unreadable"); return base.GetHashCode(); }

    public override TileEntityType GetTileEntityType() { return TileEntityType.Composite; }

    public T AddFeature<T>(T _feature) where T : TEFeatureAbs
    {
        _feature.Parent = this;
        Features.Add(_feature);
        return _feature;
    }

    public T GetFeature<T>() where T : class
    {
        foreach (var f in Features) if (f is T t) return t;
        return null;
    }

    public bool IsUserAccessing() { return UsersAccessing.Count > 0; }

    /// <summary>A storage crate as placed by a player: storage, a lock and the owner.</summary>
    public static TileEntityComposite CreateStorage(Vector3i _worldPos, BlockValue _blockValue, PlatformUserIdentifierAbs _owner, int _size = 20)
    {
        var te = new TileEntityComposite(_worldPos) { blockValue = _blockValue, Owner = _owner, PlayerPlaced = _owner != null };
        te.AddFeature(new TEFeatureStorage(_size));
        te.AddFeature(new TEFeatureLockable());
        // The market crate also carries a sign.
        if (_blockValue.Block?.blockName == "cntRgMarketCrate") te.AddFeature(new TEFeatureSignable());
        return te;
    }

    /// <summary>A player asks to open this entity: every storage feature may refuse, then the
    /// lock manager gives the player the exclusive lock on the storage, which counts as touched.</summary>
    public bool TryLockServer(int _entityIdThatLocks, ILockContext _context, ushort _channel = 0)
    {
        foreach (var f in Features)
            if (f is TEFeatureStorage s && !s.CanLockOnServer(_entityIdThatLocks, _context, _channel)) return false;
        if (!LockManager.Instance.TryLockServer(LockTarget, _entityIdThatLocks, _channel)) return false;
        UsersAccessing.Add(_entityIdThatLocks);
        foreach (var f in Features) if (f is TEFeatureStorage s) s.itemGrid.Touched = true;
        return true;
    }

    /// <summary>A player closes this entity: the lock is released and the features are told.</summary>
    public void UnlockServer(int _entityId, ushort _channel = 0)
    {
        LockManager.Instance.UnlockServer(LockTarget, _entityId, _channel);
        if (!UsersAccessing.Remove(_entityId)) return;
        foreach (var f in Features) f.OnUnlockedServer(_entityId, _channel);
    }

    private object LockTarget => (object)GetFeature<TEFeatureStorage>() ?? this;

    public override void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        foreach (var f in Features) f.Read(_br, _eStreamMode);
    }

    public override void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        foreach (var f in Features) f.Write(_bw, _eStreamMode);
    }
}

public abstract class TEFeatureAbs
{
    public TileEntityComposite Parent { get; internal set; }
    public Vector3i ToWorldPos() { return Parent.ToWorldPos(); }
    public BlockValue blockValue => Parent.blockValue;
    public void SetModified() { Parent?.SetModified(); }
    public virtual void OnUnlockedServer(int _unlockingPlayerId, ushort _channel) { }
    public virtual void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode) { }
    public virtual void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { }
}

public class TEFeatureStorage : TEFeatureAbs
{
    public ItemStackGrid itemGrid;
    public string lootListName;

    public TEFeatureStorage(int _size = 20) { itemGrid = new ItemStackGrid(_size) { PlayerOwned = true }; }

    public ItemStack[] GetSlots() { return itemGrid.items; }
    public void SetSlots(ItemStack[] _items) { itemGrid.SetSlots(_items); SetModified(); }
    public void UpdateSlot(int _idx, ItemStack _stack) { itemGrid.UpdateSlot(_idx, _stack); SetModified(); }

    /// <summary>May this player lock (open) the storage?</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanLockOnServer(int _entityIdThatLocks, ILockContext _context, ushort _channel)
    {
        var lockable = Parent?.GetFeature<TEFeatureLockable>();
        if (lockable == null || !lockable.IsLocked()) return true;
        var client = ConnectionManager.Instance?.Clients?.ForEntityId(_entityIdThatLocks);
        return client != null && (lockable.IsUserAllowed(client.InternalId) || lockable.IsUserAllowed(client.PlatformId)
            || lockable.IsUserAllowed(client.CrossplatformId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUnlockedServer(int _unlockingPlayerId, ushort _channel)
    {
        if (itemGrid.Touched) SetModified();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        var grid = ItemStackGrid.Read(_br);
        itemGrid.items = grid.items;
        itemGrid.SlotLocks = grid.SlotLocks;
        if (_eStreamMode == StreamModeRead.FromClient) { itemGrid.Touched = true; SetModified(); }
    }

    public override void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { itemGrid.Write(_bw); }
}

public class TEFeatureLockable : TEFeatureAbs, ILockable
{
    private bool locked;
    private PlatformUserIdentifierAbs owner;
    private string password = "";
    private readonly List<PlatformUserIdentifierAbs> users = new List<PlatformUserIdentifierAbs>();

    public bool IsLocked() { return locked; }
    public void SetLocked(bool _isLocked) { locked = _isLocked; SetModified(); }
    public PlatformUserIdentifierAbs GetOwner() { return owner ?? Parent?.Owner; }
    public void SetOwner(PlatformUserIdentifierAbs _userIdentifier) { owner = _userIdentifier; if (Parent != null) Parent.Owner = _userIdentifier; SetModified(); }
    public bool HasPassword() { return !string.IsNullOrEmpty(password); }
    public string GetPassword() { return password; }
    public void SetPassword(string _password) { password = _password ?? ""; users.Clear(); SetModified(); }
    public List<PlatformUserIdentifierAbs> GetUsers() { return users; }

    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier)
    {
        if (_userIdentifier == null) return false;
        var o = GetOwner();
        return o != null && o.Equals(_userIdentifier) || users.Any(u => u.Equals(_userIdentifier));
    }

    public bool CheckPassword(string _password, PlatformUserIdentifierAbs _userIdentifier, out bool changed)
    {
        changed = false;
        var o = GetOwner();
        if (_userIdentifier != null && o != null && o.Equals(_userIdentifier))
        {
            changed = _password != password;
            SetPassword(_password);
            return true;
        }
        if (!HasPassword() || _password != password) return false;
        if (_userIdentifier != null && !users.Any(u => u.Equals(_userIdentifier))) users.Add(_userIdentifier);
        return true;
    }

    public void Clear() { users.Clear(); password = ""; locked = false; SetModified(); }
}

/// <summary>A sign's text.</summary>
public class TEFeatureSignable : TEFeatureAbs
{
    private string text = "";
    public string GetText() { return text; }
    public void SetText(string _text, bool _syncData, PlatformUserIdentifierAbs _signingPlayer) { text = _text ?? ""; SetModified(); }
}

public class TEFeatureDoor : TEFeatureAbs
{
    public bool IsOpen;
}

/// <summary>A crafting station with its finished output.</summary>
public class TileEntityWorkstation : TileEntity
{
    public ItemStack[] output = ItemStack.CreateArray(6);
    public int totalCrafted;

    public TileEntityWorkstation(Vector3i _worldPos) : base(_worldPos) { }

    public override TileEntityType GetTileEntityType() { return TileEntityType.Workstation; }

    /// <summary>A craft finished: the result goes into the output slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCraftComplete(int _crafterEntityID, ItemValue _itemCrafted, string _recipeName, string _itemName, int _craftExpGain, int _craftedCount)
    {
        var grid = new ItemStackGrid(output);
        grid.AddItem(new ItemStack(_itemCrafted.Clone(), _craftedCount));
        totalCrafted += _craftedCount;
        SetModified();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        output = ItemStack.ReadArray(_br);
        if (_eStreamMode == StreamModeRead.FromClient) SetModified();
    }

    public override void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { ItemStack.WriteArray(_bw, output); }
}

/// <summary>A record of an entity (vehicle, drone, ...) owned by a player.</summary>
public class OwnedEntityData
{
    public int Id;
    public int ClassId;
    public bool hasLastKnownPosition;
    public UnityEngine.Vector3 LastKnownPosition;

    public OwnedEntityData() { Id = -1; ClassId = -1; }
    public OwnedEntityData(int _entityId, int _classId) { Id = _entityId; ClassId = _classId; }

    public void SetLastKnownPosition(UnityEngine.Vector3 _pos) { LastKnownPosition = _pos; hasLastKnownPosition = true; }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(Id); _bw.Write(ClassId); _bw.Write(hasLastKnownPosition);
        _bw.Write(LastKnownPosition.x); _bw.Write(LastKnownPosition.y); _bw.Write(LastKnownPosition.z);
    }

    public static OwnedEntityData Read(BinaryReader _br)
    {
        var d = new OwnedEntityData(_br.ReadInt32(), _br.ReadInt32());
        d.hasLastKnownPosition = _br.ReadBoolean();
        d.LastKnownPosition = new UnityEngine.Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
        return d;
    }
}
