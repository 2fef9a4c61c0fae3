// Stand-in for the game server: network packages. Packages sent to a client are recorded on its connection;
// packages from a client are processed by the server through ProcessPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Packages here are plain objects that are never serialized. The server runs a client's package by
/// calling ProcessPackage with Sender set.
/// </summary>
public abstract class NetPackage
{
    /// <summary>The client that sent this package (null for packages made by the server).</summary>
    public ClientInfo Sender;
    /// <summary>
    /// This body is empty, so a package that does not override it does nothing when the server
    /// processes it.
    /// </summary>
    public virtual void ProcessPackage(World _world, GameManager _callbacks) { }
    public override string ToString() => GetType().Name;
}

public static class NetPackageManager
{
    /// <summary>
    /// Each call returns a new instance, and nothing is pooled.
    /// </summary>
    public static T GetPackage<T>() where T : NetPackage, new() => new T();
}

public class NetPackageChat : NetPackage
{
    public EChatType chatType;
    public int senderEntityId;
    public string msg;
    public List<int> recipientEntityIds;
    public EMessageSender msgSender;
    public GeneratedTextManager.BbCodeSupportMode bbMode;
    public NetPackageChat Setup(EChatType _chatType, int _senderEntityId, string _msg, List<int> _recipientEntityIds, EMessageSender _msgSender, GeneratedTextManager.BbCodeSupportMode _bbMode)
    { chatType = _chatType; senderEntityId = _senderEntityId; msg = _msg; recipientEntityIds = _recipientEntityIds; msgSender = _msgSender; bbMode = _bbMode; return this; }
    /// <summary>A chat line typed by the sending client goes through the server's chat path.</summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
        => _callbacks.ChatMessageServer(Sender, chatType, Sender?.entityId ?? senderEntityId, msg, recipientEntityIds, EMessageSender.Player, bbMode);
    public override string ToString() => "Chat(" + chatType + ", " + msg + ")";
}

public class NetPackageChunk : NetPackage
{
    public Chunk chunk;
    public bool bOverwriteExisting;
    public NetPackageChunk Setup(Chunk _chunk, bool _bOverwriteExisting = false) { chunk = _chunk; bOverwriteExisting = _bOverwriteExisting; return this; }
}

public class NetPackageConsoleCmdClient : NetPackage
{
    public string cmd;
    public bool bExecute;
    public NetPackageConsoleCmdClient Setup(string _cmd, bool _bExecute) { cmd = _cmd; bExecute = _bExecute; return this; }
    public override string ToString() => "ConsoleCmdClient(" + cmd + ")";
}

public class NetPackageSetBlock : NetPackage
{
    public List<BlockChangeInfo> blockChanges;
    public PlatformUserIdentifierAbs persistentPlayerId;
    public NetPackageSetBlock Setup(List<BlockChangeInfo> _blockChanges, PlatformUserIdentifierAbs _persistentPlayerId)
    { blockChanges = _blockChanges; persistentPlayerId = _persistentPlayerId; return this; }
    /// <summary>Block edits from a client go through the server's block change path.</summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (blockChanges == null) return;
        foreach (var c in blockChanges) if (c.changedByEntityId < 0 && Sender != null) c.changedByEntityId = Sender.entityId;
        _callbacks.ChangeBlocks(Sender?.InternalId ?? persistentPlayerId, blockChanges);
    }
}

public class NetPackagePlayerDenied : NetPackage
{
    public GameUtils.KickPlayerData kickData;
    public NetPackagePlayerDenied Setup(GameUtils.KickPlayerData _kickData) { kickData = _kickData; return this; }
    public override string ToString() => "PlayerDenied(" + kickData + ")";
}

public class NetPackageShowToolbeltMessage : NetPackage
{
    public string text;
    public string sound;
    public NetPackageShowToolbeltMessage Setup(string _text, string _sound) { text = _text; sound = _sound; return this; }
}

/// <summary>A client picks up an item entity: the item goes to the player's bag and the entity is removed.</summary>
public class NetPackageEntityCollect : NetPackage
{
    public int entityId;
    public int playerId;
    public NetPackageEntityCollect Setup(int _entityId, int _playerId) { entityId = _entityId; playerId = _playerId; return this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        // There is no distance or ownership check. The item entity is removed even when the bag is
        // null or AddItem takes nothing.
        if (!(_world.GetEntity(entityId) is EntityItem item) || !(_world.GetEntity(playerId) is EntityPlayer player)) return;
        if (item.itemStack != null && !item.itemStack.IsEmpty()) player.bag?.AddItem(item.itemStack.Clone());
        _world.RemoveEntity(entityId, EnumRemoveEntityReason.Killed);
    }
}

/// <summary>A client drops an item: an item entity is spawned at the position.</summary>
public class NetPackageItemDrop : NetPackage
{
    public ItemStack itemStack;
    public Vector3 dropPos;
    public Vector3 initialMotion;
    public int entityId;
    public int clientInstanceId = -1;
    public float lifetime = 300f;
    public NetPackageItemDrop Setup(ItemStack _itemStack, Vector3 _dropPos, Vector3 _initialMotion, int _entityId, float _lifetime, int _clientInstanceId = -1)
    { itemStack = _itemStack; dropPos = _dropPos; initialMotion = _initialMotion; entityId = _entityId; lifetime = _lifetime; clientInstanceId = _clientInstanceId; return this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (itemStack == null || itemStack.IsEmpty()) return;
        var e = (EntityItem)EntityFactory.CreateEntity(new EntityCreationData
        {
            entityClass = EntityClass.FromString("item"), id = EntityFactory.nextEntityID++, itemStack = itemStack, pos = dropPos,
            lifetime = lifetime, belongsPlayerId = entityId
        });
        e.clientEntityId = clientInstanceId == -1 ? 0 : clientInstanceId;
        _world.SpawnEntityInWorld(e);
    }
}

public class NetPackageGameEventResponse : NetPackage
{
    public enum ResponseTypes { Approved, Denied, TwitchPartyActionApproved, TwitchRefundNeeded, TwitchSetOwner, EventComplete, ClientSequenceAction, Refund }
    public string eventName;
    public int targetEntityId;
    public string extraData;
    public string tag;
    public ResponseTypes responseType;
    public int entitySpawned = -1;
    public int index = -1;
    public bool isDespawn;
    public string sequenceLink;
    public NetPackageGameEventResponse Setup(string _event, int _targetEntityId, string _extraData, string _tag, ResponseTypes _responseType, int _entitySpawned = -1, int _index = -1, bool _isDespawn = false, string _sequenceLink = "")
    {
        eventName = _event; targetEntityId = _targetEntityId; extraData = _extraData; tag = _tag; responseType = _responseType;
        entitySpawned = _entitySpawned; index = _index; isDespawn = _isDespawn; sequenceLink = _sequenceLink; return this;
    }
}

public class NetPackagePlayerStats : NetPackage
{
    public int entityId;
    public int health;
    public float stamina;
    public int level;
    public NetPackagePlayerStats Setup(EntityAlive _entity)
    {
        entityId = _entity.entityId; health = _entity.Health; stamina = _entity.Stamina; level = _entity.Progression?.Level ?? 0; return this;
    }
}

/// <summary>A client sends its inventory: the server copies it onto its player entity.</summary>
public class NetPackagePlayerInventory : NetPackage
{
    public ItemStack[] toolbelt;
    public ItemStack[] bag;
    public ItemValue[] equipment;
    public NetPackagePlayerInventory Setup(EntityPlayer _player, bool _changedToolbelt, bool _changedBag, bool _changedEquipment)
    {
        if (_changedToolbelt) toolbelt = ItemStack.Clone(_player.inventory.GetSlots());
        if (_changedBag) bag = ItemStack.Clone(_player.bag.GetSlots());
        if (_changedEquipment) { equipment = new ItemValue[_player.equipment.GetSlotCount()]; for (int i = 0; i < equipment.Length; i++) equipment[i] = _player.equipment.GetSlotItem(i)?.Clone(); }
        return this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (Sender == null || !(_world.GetEntity(Sender.entityId) is EntityPlayer p)) return;
        if (toolbelt != null) p.inventory.SetSlots(toolbelt);
        if (bag != null) p.bag.SetSlots(bag);
        // Only as many slots as both arrays have are copied. For example, 5 sent and 4 on the
        // player copies 4.
        if (equipment != null) for (int i = 0; i < equipment.Length && i < p.equipment.GetSlotCount(); i++) p.equipment.SetSlotItem(i, equipment[i]);
    }
}

/// <summary>A client sends changed tile entity contents: the server reads them into its tile entity.</summary>
public class NetPackageTileEntity : NetPackage
{
    public Vector3i pos;
    public byte[] data;
    public NetPackageTileEntity Setup(TileEntity _te, byte[] _data) { pos = _te.ToWorldPos(); data = _data; return this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        var te = _world.GetTileEntity(pos);
        if (te == null || data == null) return;
        using var ms = new System.IO.MemoryStream(data);
        var br = new PooledBinaryReader();
        br.SetBaseStream(ms);
        te.read(br, StreamModeRead.FromClient);
        te.SetModified();
    }
}
