// Stand-in for the game server: entities (players, zombies, items, vehicles), their classes, damage and creation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Entity classes are stored in a static table keyed by a hash of their name (seed 23, times 31 per
/// char, unchecked). EntityFactory builds an instance of the registered type, uses the id from the
/// creation data or else the shared nextEntityID counter, and returns null for an unknown class.
/// DamageEntity ignores entities that are dead or in godmode and any damage of zero or less.
/// Otherwise it lowers health and calls Kill at zero. Kill records the killer, raises its kill
/// counters, and fires ModEvents.EntityKilled. For a player, it also stores a dropped backpack
/// under a fresh entity id and sends a death message. Vehicles and drones share a lock whose
/// correct password adds the caller to its users. VehicleManager reads vehicles from the world's
/// entities and saves them as "class id x y z" lines. Its Load respawns them and moves nextEntityID
/// past every loaded id.
/// </summary>
public enum EnumSpawnerSource { Unknown, Static, Dynamic }
public enum EnumDamageSource { Internal, External }
public enum EnumDamageTypes { None, Melee, Ranged, Explosion, Falling, Environment }
public enum RespawnType { NewGame, LoadedGame, Died, Teleport }

public class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;
    private readonly int ownerEntityId;
    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType) : this(_damageSource, _damageType, -1) { }
    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType, int _ownerEntityId)
    { damageSource = _damageSource; damageType = _damageType; ownerEntityId = _ownerEntityId; }
    public int getEntityId() => ownerEntityId;
}

public struct DamageResponse
{
    public DamageSource Source;
    public int Strength;
    public bool Fatal;
    public bool Critical;
    public static DamageResponse New(DamageSource _source, bool _fatal) => new DamageResponse { Source = _source, Fatal = _fatal };
}

public class EntityClass
{
    public static readonly DictionarySave<int, EntityClass> list = new DictionarySave<int, EntityClass>();
    public string entityClassName;
    public Type classname;
    public bool bIsEnemyEntity;
    public int userSpawnType;

    static EntityClass()
    {
        Add("player", typeof(EntityPlayer), false);
        Add("zombie", typeof(EntityZombie), true);
        Add("zombieFast", typeof(EntityZombie), true);
        Add("wolf", typeof(EntityEnemy), true);
        Add("chicken", typeof(EntityAnimal), false);
        Add("item", typeof(EntityItem), false);
        Add("lootContainer", typeof(EntityLootContainer), false);
        Add("minibike", typeof(EntityMinibike), false);
        Add("bicycle", typeof(EntityBicycle), false);
        Add("motorcycle", typeof(EntityMotorcycle), false);
        Add("jeep", typeof(EntityVJeep), false);
        Add("gyrocopter", typeof(EntityVGyroCopter), false);
        Add("helicopter", typeof(EntityVHelicopter), false);
        Add("blimp", typeof(EntityVBlimp), false);
        Add("drone", typeof(EntityDrone), false);
    }

    /// <summary>Registers a class under the hash of its name; returns the class id.</summary>
    public static int Add(string _name, Type _type, bool _enemy)
    {
        int id = FromString(_name);
        list[id] = new EntityClass { entityClassName = _name, classname = _type, bIsEnemyEntity = _enemy };
        return id;
    }
    public static int FromString(string _name) => StableHash(_name ?? "");
    private static int StableHash(string s) { unchecked { int h = 23; foreach (char c in s) h = h * 31 + c; return h; } }
    public static string GetEntityClassName(int _entityClass) => list[_entityClass]?.entityClassName ?? "";
}

public class EntityCreationData
{
    public int id = -1;
    public int entityClass;
    public string entityName;
    public Vector3 pos;
    public Vector3 rot;
    public ItemStack itemStack;
    public float lifetime = float.MaxValue;
    public int belongsPlayerId = -1;
    public ItemValue holdingItem;
    public Vector3i homePosition;
    public EntityStats stats = new EntityStats();
    public PlayerProfile playerProfile;
    public byte[] entityData = new byte[0];
    public EntityCreationData() { }
    public EntityCreationData(Entity _e)
    {
        id = _e.entityId; entityClass = _e.entityClass; pos = _e.position; rot = _e.rotation; belongsPlayerId = _e.belongsPlayerId;
        entityName = (_e as EntityAlive)?.EntityName;
        if (_e is EntityItem ei) { itemStack = ei.itemStack; lifetime = ei.lifetime; }
        if (_e is EntityPlayer ep) playerProfile = ep.playerProfile;
    }
}

public class PlayerProfile
{
    public string ProfileArchetype = "Default";
    public bool IsMale = true;
    public string RaceName = "";
    public int VariantNumber = 1;
    public string HairName = "";
    public string HairColor = "";
    public string EyeColor = "";
}

public static class EntityFactory
{
    public static int nextEntityID = 171;

    public static Entity CreateEntity(int _entityClass, Vector3 _pos) => CreateEntity(_entityClass, _pos, Vector3.zero);
    public static Entity CreateEntity(int _entityClass, Vector3 _pos, Vector3 _rot)
        => CreateEntity(new EntityCreationData { entityClass = _entityClass, id = nextEntityID++, pos = _pos, rot = _rot });

    /// <summary>Makes an entity of the class's type; it is not in the world until SpawnEntityInWorld.</summary>
    public static Entity CreateEntity(EntityCreationData _ecd)
    {
        var cls = EntityClass.list[_ecd.entityClass];
        if (cls == null) return null;
        var e = (Entity)Activator.CreateInstance(cls.classname);
        e.entityId = _ecd.id >= 0 ? _ecd.id : nextEntityID++;
        e.entityClass = _ecd.entityClass;
        e.position = _ecd.pos;
        e.rotation = _ecd.rot;
        e.belongsPlayerId = _ecd.belongsPlayerId;
        if (e is EntityAlive ea && !string.IsNullOrEmpty(_ecd.entityName)) ea.EntityName = _ecd.entityName;
        if (e is EntityItem ei) { ei.itemStack = _ecd.itemStack ?? ItemStack.Empty; ei.lifetime = _ecd.lifetime; }
        if (e is EntityPlayer ep && _ecd.playerProfile != null) ep.playerProfile = _ecd.playerProfile;
        return e;
    }
}

public class Entity : UnityEngine.Object
{
    public int entityId;
    public int entityClass;
    public Vector3 position;
    public Vector3 rotation;
    public int belongsPlayerId = -1;
    public int clientEntityId;
    public bool addedToChunk;
    public Vector3i chunkPosAddedEntityTo;
    public bool IsDespawned;
    public bool markedForUnload;
    public EnumRemoveEntityReason removedReason;
    public EnumSpawnerSource spawnerSource;
    public World world;
    public Entity AttachedToEntity;

    public EntityClass EntityClass => EntityClass.list[entityClass];
    public Vector3 GetPosition() => position;
    public Vector3i GetBlockPosition() => new Vector3i(position);
    public void SetSpawnerSource(EnumSpawnerSource _src) { spawnerSource = _src; }
    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        world?.UpdateEntityChunk(this);
    }
    public virtual void SetRotation(Vector3 _rot) { rotation = _rot; }
    public void MarkToUnload() { markedForUnload = true; }
    public virtual void OnAddedToWorld() { }
    public virtual bool IsSpawned() => world != null && !IsDespawned;
    public virtual string LocalizedEntityName => EntityClass?.entityClassName ?? GetType().Name;
    public override string ToString() => GetType().Name + "(" + entityId + ", " + EntityClass?.entityClassName + ")";
}

public class EntityAlive : Entity
{
    public string EntityName = "";
    public int Health = 100;
    public int MaxHealth = 100;
    public float Stamina = 100f;
    public float MaxStamina = 100f;
    public int Died;
    public bool IsSpectator;
    public DataItem<bool> IsGodMode = new DataItem<bool>(false);
    public EntityAlive entityThatKilledMe;
    public DamageResponse lastDamageResponse;
    public DamageResponse RecordedDamage;
    public readonly List<OwnedEntityData> ownedEntities = new List<OwnedEntityData>();
    public EntityBuffs Buffs;
    public EntityStats Stats = new EntityStats();
    public Progression Progression;

    public EntityAlive() { Buffs = new EntityBuffs(this); }

    public override string LocalizedEntityName => string.IsNullOrEmpty(EntityName) ? base.LocalizedEntityName : EntityName;
    public int GetMaxHealth() => MaxHealth;
    public int GetMaxStamina() => (int)MaxStamina;
    public bool IsAlive() => Health > 0 && !IsDespawned;
    public bool IsDead() => Health <= 0;
    public void AddHealth(int _v) { Health = Math.Max(0, Math.Min(MaxHealth, Health + _v)); }
    public void RemoveOwnedEntity(OwnedEntityData _data) { ownedEntities.Remove(_data); }

    /// <summary>Takes damage unless godmode; returns the damage dealt. A fatal hit kills the entity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (!IsAlive() || IsGodMode.Value || _strength <= 0) return 0;
        var resp = new DamageResponse { Source = _damageSource, Strength = _strength, Critical = _criticalHit, Fatal = _strength >= Health };
        ProcessDamageResponse(resp);
        return _strength;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ProcessDamageResponse(DamageResponse _dmResponse)
    {
        lastDamageResponse = _dmResponse;
        RecordedDamage = _dmResponse;
        Health = Math.Max(0, Health - _dmResponse.Strength);
        if (Health <= 0) Kill(_dmResponse);
    }

    /// <summary>Dies: records the killer and raises ModEvents.EntityKilled.</summary>
    public virtual void Kill(DamageResponse _dmResponse)
    {
        Health = 0;
        Died++;
        var killer = world?.GetEntity(_dmResponse.Source?.getEntityId() ?? -1);
        entityThatKilledMe = killer as EntityAlive;
        if (entityThatKilledMe is EntityPlayer kp)
        {
            if (this is EntityPlayer) kp.KilledPlayers++; else if (this is EntityZombie || this is EntityEnemy) kp.KilledZombies++;
        }
        var data = new ModEvents.SEntityKilledData(this, killer);
        ModEvents.EntityKilled.Invoke(ref data);
        if (this is EntityPlayer)
        {
            var ci = ConnectionManager.Instance?.Clients.ForEntityId(entityId);
            // The player drops its backpack where it died; the player's data keeps its position under the backpack's entity id.
            GameManager.Instance?.persistentPlayers?.GetPlayerDataFromEntityID(entityId)?.AddDroppedBackpack(EntityFactory.nextEntityID++, GetBlockPosition());
            GameManager.Instance?.GameMessageServer(ci, EnumGameMessages.EntityWasKilled, EntityName, (killer as EntityAlive)?.EntityName ?? killer?.LocalizedEntityName);
        }
    }
}

public class EntityEnemy : EntityAlive { }
public class EntityZombie : EntityEnemy { }
public class EntityAnimal : EntityAlive { }

public class EntityPlayer : EntityAlive
{
    public Inventory inventory;
    public Equipment equipment;
    public Bag bag;
    public Party Party;
    public int KilledZombies;
    public int KilledPlayers;
    public int gameStage = 1;
    public float totalTimePlayed;
    public PlayerProfile playerProfile = new PlayerProfile();
    public bool Spawned;

    public EntityPlayer()
    {
        inventory = new Inventory();
        equipment = new Equipment();
        bag = new Bag();
        Progression = new Progression(this);
    }

    public string PlayerDisplayName => EntityName;
    public Vector3 getHeadPosition() => position + new Vector3(0f, 1.6f, 0f);
    public void InitLocation(Vector3 _pos, Vector3 _rot) { position = _pos; rotation = _rot; world?.UpdateEntityChunk(this); }
    public override bool IsSpawned() => Spawned && base.IsSpawned();
    /// <summary>Friends are the saved players' allies: the other player is in this player's ACL.</summary>
    public bool IsFriendsWith(EntityPlayer _other)
    {
        var players = GameManager.Instance?.persistentPlayers;
        var other = _other == null ? null : players?.GetPlayerDataFromEntityID(_other.entityId);
        return other != null && players.GetPlayerDataFromEntityID(entityId)?.ACL.Contains(other.PrimaryId) == true;
    }
}

public class EntityPlayerLocal : EntityPlayer { }

public class EntityItem : Entity
{
    public ItemStack itemStack = ItemStack.Empty;
    public float lifetime = 300f;
    public int OwnerId = -1;
}

public class EntityLootContainer : Entity { }

/// <summary>Stand-in only: the lock and owner that vehicles and drones share.</summary>
public abstract class OwnedLockableEntity : EntityAlive, ILockable
{
    public PlatformUserIdentifierAbs OwnerID;
    // A vehicle or drone is locked and owned as a secure container is; its owner is OwnerID.
    private bool locked; private string password = ""; private readonly List<PlatformUserIdentifierAbs> users = new List<PlatformUserIdentifierAbs>();
    public bool IsLocked() => locked;
    public void SetLocked(bool _isLocked) { locked = _isLocked; }
    public PlatformUserIdentifierAbs GetOwner() => OwnerID;
    public void SetOwner(PlatformUserIdentifierAbs _userIdentifier) { OwnerID = _userIdentifier; }
    public bool HasPassword() => !string.IsNullOrEmpty(password);
    public string GetPassword() => password;
    public bool CheckPassword(string _password, PlatformUserIdentifierAbs _userIdentifier, out bool changed) { changed = false; if (_password != password) return false; if (_userIdentifier != null && !users.Contains(_userIdentifier)) { users.Add(_userIdentifier); changed = true; } return true; }
    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier) => _userIdentifier != null && (_userIdentifier.Equals(OwnerID) || users.Contains(_userIdentifier));
    public List<PlatformUserIdentifierAbs> GetUsers() => users;
}

public class EntityVehicle : OwnedLockableEntity
{
    public bool HasStorage = true;
    /// <summary>The vehicle's storage (cargo).</summary>
    public Bag bag = new Bag();
    public bool hasStorage() => HasStorage;
}
public class EntityDriveable : EntityVehicle { }
public class EntityMinibike : EntityVehicle { }
public class EntityBicycle : EntityVehicle { }
public class EntityMotorcycle : EntityVehicle { }
public class EntityVJeep : EntityVehicle { }
public class EntityVGyroCopter : EntityVehicle { }
public class EntityVHelicopter : EntityVehicle { }
public class EntityVBlimp : EntityVehicle { }

public class EntityDrone : OwnedLockableEntity { }

public class VehicleManager
{
    public static VehicleManager Instance { get; set; } = new VehicleManager();
    /// <summary>Vehicles currently in the world.</summary>
    public List<EntityVehicle> vehiclesActive
    {
        get
        {
            var l = new List<EntityVehicle>();
            var w = GameManager.Instance?.World;
            if (w != null) foreach (var e in w.Entities.list) if (e is EntityVehicle v) l.Add(v);
            return l;
        }
    }

    /// <summary>
    /// Logs the vehicles as the game's vehicle manager does: on a world save "saving N", one "write #i" line each and
    /// "saved N bytes"; when the world is read one "read #i" line each and "…, loaded N".
    /// </summary>
    public void LogVehicles(bool _read)
    {
        var vehicles = vehiclesActive;
        if (!_read) Log.Out("VehicleManager saving " + vehicles.Count);
        int bytes = 0;
        for (int i = 0; i < vehicles.Count; i++)
        {
            var p = vehicles[i].position;
            string line = "VehicleManager " + (_read ? "read" : "write") + " #" + i + ", id " + vehicles[i].entityId + ", " + EntityClass.GetEntityClassName(vehicles[i].entityClass)
                + ", (" + string.Join(", ", p.x.ToString(CultureInfo.InvariantCulture), p.y.ToString(CultureInfo.InvariantCulture), p.z.ToString(CultureInfo.InvariantCulture)) + ")";
            bytes += line.Length;
            Log.Out(line);
        }
        Log.Out(_read ? "VehicleManager read vehicles, loaded " + vehicles.Count : "VehicleManager saved " + bytes + " bytes");
    }

    /// <summary>Writes the vehicles with the world's save as lines "class id x y z".</summary>
    public void Save(string _path)
    {
        string F(float x) => x.ToString("R", CultureInfo.InvariantCulture);
        var lines = new List<string>();
        foreach (var v in vehiclesActive) lines.Add(EntityClass.GetEntityClassName(v.entityClass) + " " + v.entityId + " " + F(v.position.x) + " " + F(v.position.y) + " " + F(v.position.z));
        System.IO.File.WriteAllLines(_path, lines);
    }

    /// <summary>Puts the saved vehicles back into the world when it loads.</summary>
    public void Load(string _path)
    {
        if (!System.IO.File.Exists(_path)) return;
        foreach (var line in System.IO.File.ReadAllLines(_path))
        {
            var f = line.Split(' ');
            if (f.Length < 5) continue;
            float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            int id = int.Parse(f[1]);
            GameManager.Instance.World.SpawnEntityInWorld(EntityFactory.CreateEntity(new EntityCreationData { entityClass = EntityClass.FromString(f[0]), id = id, pos = new Vector3(F(2), F(3), F(4)) }));
            EntityFactory.nextEntityID = Math.Max(EntityFactory.nextEntityID, id + 1);
        }
    }
}
