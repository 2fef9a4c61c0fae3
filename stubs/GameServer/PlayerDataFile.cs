// Stand-in for the game server: the player save file (<players dir>/<id>.ttp plus <id>.ttp.meta).
// The .ttp is the bytes 't','t','p',0, a version byte, then the body written by
// PlayerDataFile.Write; Load/Read read it back. ToPlayer puts the saved state on a player entity
// and FromPlayer takes it from one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The small side file shown in a save browser (name, level, last played).</summary>
public struct PlayerMetaInfo
{
    public bool valid;
    public string playerName;
    public int level;
    public long lastPlayedUtcTicks;

    public static bool TryRead(string _path, out PlayerMetaInfo _info)
    {
        _info = default(PlayerMetaInfo);
        try
        {
            if (!File.Exists(_path)) return false;
            using (var br = new BinaryReader(File.OpenRead(_path)))
            {
                if (br.ReadByte() != 1) return false;
                _info = new PlayerMetaInfo { valid = true, playerName = br.ReadString(), level = br.ReadInt32(), lastPlayedUtcTicks = br.ReadInt64() };
                return true;
            }
        }
        catch { return false; }
    }

    public void Write(string _path)
    {
        using (var bw = new BinaryWriter(File.Create(_path)))
        {
            bw.Write((byte)1); bw.Write(playerName ?? ""); bw.Write(level); bw.Write(lastPlayedUtcTicks);
        }
    }
}

public struct SpawnPosition
{
    public Vector3 position;
    public float heading;
    public SpawnPosition(Vector3 _position, float _heading) { position = _position; heading = _heading; }
}

public class Waypoint
{
    public string name = "";
    public string icon = "ui_game_symbol_map_waypoint";
    public Vector3i pos;
    public bool bTracked;
    public bool hiddenOnCompass;
    public bool hiddenOnMap;
    public int lastKnownPositionEntityId = -1;
    public string lastKnownPositionEntityType = "";
}

public class WaypointCollection
{
    public List<Waypoint> Collection = new List<Waypoint>();
}

public class PlayerDataFile
{
    public const byte cFileVersion = 60;

    public bool bLoaded;
    public PlayerMetaInfo metadata;
    public EntityCreationData ecd = new EntityCreationData();
    public int id = -1;
    public bool bModdedSaveGame;
    public bool bDead;
    public Vector3i markerPosition;
    public bool markerHidden;
    public bool bCrouchedLocked;
    public int selectedInventorySlot;
    public List<Vector3i> spawnPoints = new List<Vector3i>();
    public SpawnPosition lastSpawnPosition;
    public float currentLife;
    public float longestLife;
    public float totalTimePlayed;
    public int playerKills;
    public int zombieKills;
    public int deaths;
    public int score;
    public uint totalItemsCrafted;
    public float distanceWalked;
    public int deathUpdateTime;
    public long selectedSpawnPointKey;
    public ulong gameStageBornAtWorldTime;
    public Vector3i rentedVMPosition;
    public ulong rentalEndTime;
    public int rentalEndDay;
    public MemoryStream inventoryData = StreamUtils.ToBlob(w => new Inventory().Write(w, StreamModeWrite.Persistency));
    public MemoryStream bagData = StreamUtils.ToBlob(w => new Bag().Write(w, StreamModeWrite.Persistency));
    public MemoryStream equipmentData = StreamUtils.ToBlob(w => new Equipment().Write(w, StreamModeWrite.Persistency));
    public ItemStack dragAndDropItem = ItemStack.Empty;
    public CraftingData craftingData = new CraftingData();
    public HashSet<string> alreadyCraftedList = new HashSet<string>();
    public List<string> unlockedRecipeList = new List<string>();
    public List<string> favoriteRecipeList = new List<string>();
    public List<string> favoriteShapes = new List<string>();
    public List<ushort> favoriteCreativeStacks = new List<ushort>();
    public MemoryStream progressionData = new Progression().ToBlob();
    public MemoryStream buffData = StreamUtils.ToBlob(w => new EntityBuffs(null).Write(w, false));
    public MemoryStream stealthData = StreamUtils.ToBlob(w => { w.Write((byte)1); w.Write(0f); });
    public ChallengeJournal challengeJournal = new ChallengeJournal();
    public QuestJournal questJournal = new QuestJournal();
    public WaypointCollection waypoints = new WaypointCollection();
    public List<OwnedEntityData> ownedEntities = new List<OwnedEntityData>();

    /// <summary>Reads <_dir>/<_playerName>.ttp; a missing file leaves bLoaded false.</summary>
    public void Load(string _dir, string _playerName)
    {
        bLoaded = false;
        string path = Path.Combine(_dir, _playerName + ".ttp");
        if (!File.Exists(path)) return;
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 5 || bytes[0] != 't' || bytes[1] != 't' || bytes[2] != 'p' || bytes[3] != 0)
            throw new InvalidDataException("not a player save: " + path);
        using (var ms = new MemoryStream(bytes, 5, bytes.Length - 5, false))
        {
            var reader = new PooledBinaryReader();
            reader.SetBaseStream(ms);
            try { Read(reader, bytes[4], StreamModeRead.Persistency); }
            finally { reader.SetBaseStream(null); }
            if (ms.Position != ms.Length) throw new InvalidDataException("trailing bytes in player save: " + path);
        }
        PlayerMetaInfo meta;
        if (PlayerMetaInfo.TryRead(path + ".meta", out meta)) metadata = meta;
    }

    /// <summary>Writes <_dir>/<_playerName>.ttp and its .meta side file.</summary>
    public void Save(string _dir, string _playerName)
    {
        Directory.CreateDirectory(_dir);
        string path = Path.Combine(_dir, _playerName + ".ttp");
        using (var ms = new MemoryStream())
        {
            ms.Write(new byte[] { (byte)'t', (byte)'t', (byte)'p', 0, cFileVersion }, 0, 5);
            var writer = new PooledBinaryWriter();
            writer.SetBaseStream(ms);
            try { Write(writer); writer.Flush(); }
            finally { writer.SetBaseStream(null); }
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ms.ToArray());
            File.Move(tmp, path, true);
        }
        var info = new PlayerMetaInfo
        {
            valid = true, playerName = ecd?.entityName ?? "", level = SavedLevel(),
            lastPlayedUtcTicks = metadata.valid ? metadata.lastPlayedUtcTicks : DateTime.UtcNow.Ticks
        };
        info.Write(path + ".meta");
        metadata = info;
    }

    private int SavedLevel()
    {
        try { return Progression.FromBlob(progressionData, null).Level; } catch { return 0; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Read(PooledBinaryReader _br, uint _version, StreamModeRead _mode)
    {
        if (_version == 0 || _version > cFileVersion) throw new InvalidDataException("unsupported player save version " + _version);
        bLoaded = false;
        ecd = new EntityCreationData();
        ecd.entityName = _br.ReadString();
        ecd.id = _br.ReadInt32();
        ecd.entityClass = _br.ReadInt32();
        ecd.pos = ReadV3(_br);
        ecd.rot = ReadV3(_br);
        ecd.homePosition = ReadV3i(_br);
        ecd.stats = EntityStats.Read(_br);
        ecd.entityData = StreamUtils.ReadBlob(_br).ToArray();
        ecd.belongsPlayerId = _br.ReadInt32();
        ecd.playerProfile = null;
        if (_br.ReadBoolean())
            ecd.playerProfile = new PlayerProfile
            {
                ProfileArchetype = _br.ReadString(), IsMale = _br.ReadBoolean(), RaceName = _br.ReadString(), VariantNumber = _br.ReadInt32(),
                HairName = _br.ReadString(), HairColor = _br.ReadString(), EyeColor = _br.ReadString()
            };
        id = _br.ReadInt32();
        bModdedSaveGame = _br.ReadBoolean();
        bDead = _br.ReadBoolean();
        markerPosition = ReadV3i(_br);
        markerHidden = _br.ReadBoolean();
        bCrouchedLocked = _br.ReadBoolean();
        selectedInventorySlot = _br.ReadInt32();
        spawnPoints = new List<Vector3i>();
        for (int i = _br.ReadInt32(); i > 0; i--) spawnPoints.Add(ReadV3i(_br));
        lastSpawnPosition = new SpawnPosition(ReadV3(_br), _br.ReadSingle());
        currentLife = _br.ReadSingle();
        longestLife = _br.ReadSingle();
        totalTimePlayed = _br.ReadSingle();
        playerKills = _br.ReadInt32();
        zombieKills = _br.ReadInt32();
        deaths = _br.ReadInt32();
        score = _br.ReadInt32();
        totalItemsCrafted = _br.ReadUInt32();
        distanceWalked = _br.ReadSingle();
        deathUpdateTime = _br.ReadInt32();
        selectedSpawnPointKey = _br.ReadInt64();
        gameStageBornAtWorldTime = _br.ReadUInt64();
        rentedVMPosition = ReadV3i(_br);
        rentalEndTime = _br.ReadUInt64();
        rentalEndDay = _br.ReadInt32();
        inventoryData = StreamUtils.ReadBlob(_br);
        bagData = StreamUtils.ReadBlob(_br);
        equipmentData = StreamUtils.ReadBlob(_br);
        dragAndDropItem = new ItemStack().Read(_br);
        craftingData = CraftingData.Read(_br);
        alreadyCraftedList = new HashSet<string>(ReadStrings(_br));
        unlockedRecipeList = ReadStrings(_br);
        favoriteRecipeList = ReadStrings(_br);
        favoriteShapes = ReadStrings(_br);
        favoriteCreativeStacks = new List<ushort>();
        for (int i = _br.ReadInt32(); i > 0; i--) favoriteCreativeStacks.Add(_br.ReadUInt16());
        progressionData = StreamUtils.ReadBlob(_br);
        buffData = StreamUtils.ReadBlob(_br);
        stealthData = StreamUtils.ReadBlob(_br);
        challengeJournal = ChallengeJournal.Read(_br);
        questJournal = QuestJournal.Read(_br);
        waypoints = new WaypointCollection();
        for (int i = _br.ReadInt32(); i > 0; i--)
        {
            waypoints.Collection.Add(new Waypoint
            {
                name = _br.ReadString(), icon = _br.ReadString(), pos = ReadV3i(_br), bTracked = _br.ReadBoolean(),
                hiddenOnCompass = _br.ReadBoolean(), hiddenOnMap = _br.ReadBoolean(),
                lastKnownPositionEntityId = _br.ReadInt32(), lastKnownPositionEntityType = _br.ReadString()
            });
        }
        ownedEntities = new List<OwnedEntityData>();
        for (int i = _br.ReadInt32(); i > 0; i--) ownedEntities.Add(OwnedEntityData.Read(_br));
        bLoaded = true;
    }

    public void Write(PooledBinaryWriter _bw)
    {
        var e = ecd ?? new EntityCreationData();
        _bw.Write(e.entityName ?? "");
        _bw.Write(e.id);
        _bw.Write(e.entityClass);
        WriteV3(_bw, e.pos);
        WriteV3(_bw, e.rot);
        WriteV3i(_bw, e.homePosition);
        (e.stats ?? new EntityStats()).Write(_bw);
        StreamUtils.WriteBlob(_bw, new MemoryStream(e.entityData ?? new byte[0], false));
        _bw.Write(e.belongsPlayerId);
        var pp = e.playerProfile;
        _bw.Write(pp != null);
        if (pp != null)
        {
            _bw.Write(pp.ProfileArchetype ?? ""); _bw.Write(pp.IsMale); _bw.Write(pp.RaceName ?? ""); _bw.Write(pp.VariantNumber);
            _bw.Write(pp.HairName ?? ""); _bw.Write(pp.HairColor ?? ""); _bw.Write(pp.EyeColor ?? "");
        }
        _bw.Write(id);
        _bw.Write(bModdedSaveGame);
        _bw.Write(bDead);
        WriteV3i(_bw, markerPosition);
        _bw.Write(markerHidden);
        _bw.Write(bCrouchedLocked);
        _bw.Write(selectedInventorySlot);
        _bw.Write(spawnPoints.Count);
        foreach (var p in spawnPoints) WriteV3i(_bw, p);
        WriteV3(_bw, lastSpawnPosition.position);
        _bw.Write(lastSpawnPosition.heading);
        _bw.Write(currentLife);
        _bw.Write(longestLife);
        _bw.Write(totalTimePlayed);
        _bw.Write(playerKills);
        _bw.Write(zombieKills);
        _bw.Write(deaths);
        _bw.Write(score);
        _bw.Write(totalItemsCrafted);
        _bw.Write(distanceWalked);
        _bw.Write(deathUpdateTime);
        _bw.Write(selectedSpawnPointKey);
        _bw.Write(gameStageBornAtWorldTime);
        WriteV3i(_bw, rentedVMPosition);
        _bw.Write(rentalEndTime);
        _bw.Write(rentalEndDay);
        StreamUtils.WriteBlob(_bw, inventoryData);
        StreamUtils.WriteBlob(_bw, bagData);
        StreamUtils.WriteBlob(_bw, equipmentData);
        (dragAndDropItem ?? ItemStack.Empty).Write(_bw);
        (craftingData ?? new CraftingData()).Write(_bw);
        WriteStrings(_bw, alreadyCraftedList);
        WriteStrings(_bw, unlockedRecipeList);
        WriteStrings(_bw, favoriteRecipeList);
        WriteStrings(_bw, favoriteShapes);
        _bw.Write(favoriteCreativeStacks.Count);
        foreach (var s in favoriteCreativeStacks) _bw.Write(s);
        StreamUtils.WriteBlob(_bw, progressionData);
        StreamUtils.WriteBlob(_bw, buffData);
        StreamUtils.WriteBlob(_bw, stealthData);
        (challengeJournal ?? new ChallengeJournal()).Write(_bw);
        (questJournal ?? new QuestJournal()).Write(_bw);
        var wps = waypoints?.Collection ?? new List<Waypoint>();
        _bw.Write(wps.Count);
        foreach (var w in wps)
        {
            _bw.Write(w.name ?? ""); _bw.Write(w.icon ?? ""); WriteV3i(_bw, w.pos); _bw.Write(w.bTracked);
            _bw.Write(w.hiddenOnCompass); _bw.Write(w.hiddenOnMap); _bw.Write(w.lastKnownPositionEntityId); _bw.Write(w.lastKnownPositionEntityType ?? "");
        }
        _bw.Write(ownedEntities.Count);
        foreach (var o in ownedEntities) o.Write(_bw);
    }

    /// <summary>Puts the saved state on a player entity that is joining. A save that was not loaded
    /// (first join) leaves the entity as the world created it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToPlayer(EntityPlayer _player)
    {
        if (_player == null || !bLoaded) return;
        if (!string.IsNullOrEmpty(ecd.entityName)) _player.EntityName = ecd.entityName;
        if (ecd.playerProfile != null) _player.playerProfile = ecd.playerProfile;
        var stats = ecd.stats ?? new EntityStats();
        _player.Stats = stats;
        _player.MaxHealth = Math.Max(1, (int)stats.Health.Max);
        _player.Health = (int)stats.Health.Value;
        _player.MaxStamina = stats.Stamina.Max;
        _player.Stamina = stats.Stamina.Value;
        StreamUtils.FromBlob(inventoryData, r => _player.inventory = Inventory.Read(r));
        StreamUtils.FromBlob(bagData, r => _player.bag = Bag.Read(r, XUiC_ItemStack.StackLocationTypes.Backpack, StreamModeRead.Persistency, null));
        StreamUtils.FromBlob(equipmentData, r => _player.equipment = Equipment.Read(r, StreamModeRead.Persistency));
        _player.Progression = Progression.FromBlob(progressionData, _player);
        if (buffData != null && buffData.Length > 0) StreamUtils.FromBlob(buffData, r => _player.Buffs.Read(r));
        _player.Died = deaths;
        _player.KilledZombies = zombieKills;
        _player.KilledPlayers = playerKills;
        _player.totalTimePlayed = totalTimePlayed;
        _player.ownedEntities.Clear();
        _player.ownedEntities.AddRange(ownedEntities);
        _player.InitLocation(ecd.pos, ecd.rot);
    }

    /// <summary>Takes the current state of a player entity, as the server does before saving it.</summary>
    public void FromPlayer(EntityPlayer _player)
    {
        if (_player == null) return;
        ecd.entityName = _player.EntityName;
        ecd.id = _player.entityId;
        ecd.entityClass = _player.entityClass;
        ecd.pos = _player.position;
        ecd.rot = _player.rotation;
        ecd.playerProfile = _player.playerProfile;
        var stats = _player.Stats ?? ecd.stats ?? new EntityStats();
        stats.Health = new Stat(_player.Health, _player.GetMaxHealth());
        stats.Stamina = new Stat(_player.Stamina, _player.GetMaxStamina());
        ecd.stats = stats;
        id = _player.entityId;
        bDead = _player.IsDead();
        deaths = _player.Died;
        zombieKills = _player.KilledZombies;
        playerKills = _player.KilledPlayers;
        totalTimePlayed = _player.totalTimePlayed;
        var inv = _player.inventory ?? new Inventory();
        selectedInventorySlot = inv.holdingItemIdx;
        inventoryData = StreamUtils.ToBlob(w => inv.Write(w, StreamModeWrite.Persistency));
        var bag = _player.bag ?? new Bag();
        bagData = StreamUtils.ToBlob(w => bag.Write(w, StreamModeWrite.Persistency));
        var eq = _player.equipment ?? new Equipment();
        equipmentData = StreamUtils.ToBlob(w => eq.Write(w, StreamModeWrite.Persistency));
        progressionData = (_player.Progression ?? new Progression()).ToBlob();
        if (_player.Buffs != null) buffData = StreamUtils.ToBlob(w => _player.Buffs.Write(w, false));
        ownedEntities = new List<OwnedEntityData>(_player.ownedEntities ?? new List<OwnedEntityData>());
        bLoaded = true;
    }

    private static Vector3 ReadV3(BinaryReader _br) { return new Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle()); }
    private static Vector3i ReadV3i(BinaryReader _br) { return new Vector3i(_br.ReadInt32(), _br.ReadInt32(), _br.ReadInt32()); }
    private static void WriteV3(BinaryWriter _bw, Vector3 _v) { _bw.Write(_v.x); _bw.Write(_v.y); _bw.Write(_v.z); }
    private static void WriteV3i(BinaryWriter _bw, Vector3i _v) { _bw.Write(_v.x); _bw.Write(_v.y); _bw.Write(_v.z); }

    private static List<string> ReadStrings(BinaryReader _br)
    {
        var r = new List<string>();
        for (int i = _br.ReadInt32(); i > 0; i--) r.Add(_br.ReadString());
        return r;
    }

    private static void WriteStrings(BinaryWriter _bw, ICollection<string> _list)
    {
        _bw.Write(_list.Count);
        foreach (var s in _list) _bw.Write(s ?? "");
    }
}
