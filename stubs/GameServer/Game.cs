// Stand-in for the game server: the game manager (chat, block changes, logins, saves), prefs, stats, paths and helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game server's manager and helpers, keeping shared state in static tables and
/// singletons. StartServer roots the save, user-data and game-data folders under one directory,
/// creates the world and the connection and console singletons, then reloads the player list and
/// the "x y z raw" block lines that SaveWorld writes. Logins, chat and game messages go through mod
/// event handlers first, which can stop them. Only then does the manager change the world and send
/// packages to each connected client. GameStats follow the fixed GamePrefs table unless overridden,
/// and world time counts 1000 per hour and 24000 per day. The rest holds lock tables, explosion
/// damage, game event sequences built from XML, sandbox options, PNG map tiles, and a chunk visitor
/// coroutine that yields after every 64 chunks.
/// </summary>
public enum EChatType { Global, Friends, Party, Whisper }
public enum EMessageSender { None, Player, Server }

public class ChatLine
{
    public EChatType ChatType;
    public int SenderEntityId;
    public string Message;
    public List<int> Recipients;
    public EMessageSender Sender;
    public override string ToString() => ChatType + " from " + SenderEntityId + ": " + Message;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; set; }

    public World World;
    public PersistentPlayerList persistentPlayers = new PersistentPlayerList();
    public readonly AdminTools adminTools = new AdminTools();
    /// <summary>Which player has which tile entity open; made with room up front, so every lookup hashes its key.</summary>
    public readonly Dictionary<ITileEntity, int> lockedTileEntities = new Dictionary<ITileEntity, int>(16);
    private readonly DynamicPrefabDecorator prefabDecorator = new DynamicPrefabDecorator();
    private readonly List<ChunkManager.ChunkObserver> chunkObservers = new List<ChunkManager.ChunkObserver>();
    private int nextObserverId = 1;
    /// <summary>Every chat line the server delivered (newest last).</summary>
    public readonly List<ChatLine> ChatHistory = new List<ChatLine>();
    public readonly List<string> Tooltips = new List<string>();
    public bool gameStateManagerStarted;

    public GameManager(World _world) { World = _world; }

    /// <summary>
    /// Starts the stand-in server on the calling (main) thread with everything under the data folder:
    /// saves in Saves/, the user-data folder in UserData/, the game's prefabs and worlds in Data/. Loads the
    /// persistent player list and the changed blocks of an earlier run.
    /// </summary>
    public static GameManager StartServer(string _dataDir)
    {
        string root = Path.GetFullPath(_dataDir);
        GameIO.SaveGameRoot = Path.Combine(root, "Saves");
        GameIO.UserDataDir = Path.Combine(root, "UserData");
        PathAbstractions.GameDataPrefabsDir = Path.Combine(root, "Data", "Prefabs");
        PathAbstractions.GameDataWorldsDir = Path.Combine(root, "Data", "Worlds");
        Directory.CreateDirectory(GameIO.GetPlayerDataDir());
        Directory.CreateDirectory(GameIO.UserDataDir);
        ThreadManager.MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        var world = new World(GamePrefs.GetString(EnumGamePrefs.GameWorld));
        Directory.CreateDirectory(Path.Combine(PathAbstractions.GameDataWorldsDir, world.ChunkCache.Name));
        var gm = new GameManager(world);
        Instance = gm;
        ConnectionManager.Instance = new ConnectionManager();
        SdtdConsole.Instance = new SdtdConsole();
        gm.persistentPlayers = PersistentPlayerList.Read(Path.Combine(GameIO.GetSaveGameDir(), "players.txt"));
        WorldStore.Load(world, Path.Combine(GameIO.GetSaveGameDir(), "blocks.txt"));
        Log.Out("Stand-in server started: world '" + world.ChunkCache.Name + "', saves in " + GameIO.GetSaveGameDir());
        return gm;
    }

    public PersistentPlayerList GetPersistentPlayerList() => persistentPlayers;
    public DynamicPrefabDecorator GetDynamicPrefabDecorator() => prefabDecorator;
    public IReadOnlyList<ChunkManager.ChunkObserver> ChunkObservers => chunkObservers;

    public static void ShowTooltipMP(EntityPlayer _player, string _text, string _alertSound = "")
    {
        Instance?.Tooltips.Add((_player?.EntityName ?? "?") + ": " + _text);
        var ci = ConnectionManager.Instance?.Clients.ForEntityId(_player?.entityId ?? -1);
        ci?.SendPackage(NetPackageManager.GetPackage<NetPackageShowToolbeltMessage>().Setup(_text, _alertSound));
    }

    // ---- chat ----

    /// <summary>A chat line arriving at the server: mods see it first, then it goes to its recipients.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageServer(ClientInfo _cInfo, EChatType _chatType, int _senderEntityId, string _msg, List<int> _recipientEntityIds, EMessageSender _msgSender, GeneratedTextManager.BbCodeSupportMode _bbMode = GeneratedTextManager.BbCodeSupportMode.Supported)
    {
        string mainName = _cInfo?.playerName ?? (_msgSender == EMessageSender.Server ? "Server" : null);
        var data = new ModEvents.SChatMessageData(_cInfo, _chatType, _senderEntityId, _msg, mainName, _recipientEntityIds);
        if (ModEvents.ChatMessage.Invoke(ref data) != ModEvents.EModEventResult.Continue) return;
        Log.Out("Chat [" + _chatType + "] " + (mainName ?? "#" + _senderEntityId) + ": " + _msg);
        var line = new ChatLine { ChatType = _chatType, SenderEntityId = _senderEntityId, Message = _msg, Recipients = _recipientEntityIds, Sender = _msgSender };
        lock (ChatHistory) ChatHistory.Add(line);
        foreach (var ci in ConnectionManager.Instance.Clients.List)
        {
            if (_recipientEntityIds != null && !_recipientEntityIds.Contains(ci.entityId)) continue;
            ci.SendPackage(NetPackageManager.GetPackage<NetPackageChat>().Setup(_chatType, _senderEntityId, _msg, _recipientEntityIds, _msgSender, _bbMode));
        }
    }

    /// <summary>A join, leave or death: mods see it first; unless one stops the game's own handling, its plain line goes to every client's chat.</summary>
    public void GameMessageServer(ClientInfo _cInfo, EnumGameMessages _type, string _mainName, string _secondaryName)
    {
        var data = new ModEvents.SGameMessageData(_cInfo, _type, _mainName, _secondaryName);
        if (ModEvents.GameMessage.Invoke(ref data) == ModEvents.EModEventResult.StopHandlersAndVanilla) return;
        string msg = data.MessageType == EnumGameMessages.JoinedGame ? "Player '" + data.MainName + "' joined the game"
            : data.MessageType == EnumGameMessages.LeftGame ? "Player '" + data.MainName + "' left the game"
            : string.IsNullOrEmpty(data.SecondaryName) ? "Player '" + data.MainName + "' died" : "Player '" + data.MainName + "' was killed by " + data.SecondaryName;
        Log.Out("GMSG: " + msg);
        lock (ChatHistory) ChatHistory.Add(new ChatLine { ChatType = EChatType.Global, SenderEntityId = -1, Message = msg, Sender = EMessageSender.Server });
        foreach (var ci in ConnectionManager.Instance.Clients.List)
            ci.SendPackage(NetPackageManager.GetPackage<NetPackageChat>().Setup(EChatType.Global, -1, msg, null, EMessageSender.Server, GeneratedTextManager.BbCodeSupportMode.Supported));
    }

    /// <summary>Shows a chat line locally (on a dedicated server: the log).</summary>
    public void ChatMessageClient(EChatType _chatType, int _senderId, string _msg, List<int> _recipientEntityIds, EMessageSender _msgSender, GeneratedTextManager.BbCodeSupportMode _bbMode = GeneratedTextManager.BbCodeSupportMode.Supported)
    {
        Log.Out("Chat handled locally (" + _chatType + ", " + _senderId + "): " + _msg);
    }

    // ---- blocks ----

    /// <summary>Applies block changes to the world (the path every player edit takes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeBlocks(PlatformUserIdentifierAbs persistentPlayerId, List<BlockChangeInfo> _blocksToChange)
    {
        if (_blocksToChange == null) return;
        foreach (var bci in _blocksToChange)
        {
            if (bci.bChangeBlockValue) World.SetBlock(bci.pos, bci.blockValue, persistentPlayerId);
            if (bci.bChangeDensity) World.GetOrCreateChunk(World.toChunkXZ(bci.pos.x), World.toChunkXZ(bci.pos.z)).SetDensity(bci.pos.x, bci.pos.y, bci.pos.z, bci.density);
        }
    }

    /// <summary>Server-side block change that is applied and sent to the clients.</summary>
    public void SetBlocksRPC(List<BlockChangeInfo> _changes, PlatformUserIdentifierAbs _persistentPlayerId = null)
    {
        ChangeBlocks(_persistentPlayerId, _changes);
        foreach (var ci in ConnectionManager.Instance.Clients.List)
            ci.SendPackage(NetPackageManager.GetPackage<NetPackageSetBlock>().Setup(_changes, _persistentPlayerId));
    }

    // ---- chunk observers ----

    public ChunkManager.ChunkObserver AddChunkObserver(Vector3 _initialPosition, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdToSendChunksTo)
    {
        var o = new ChunkManager.ChunkObserver { id = nextObserverId++, position = _initialPosition, bBuildVisualMeshAround = _bBuildVisualMeshAround, viewDim = _viewDim, entityIdToSendChunksTo = _entityIdToSendChunksTo };
        int cx = World.toChunkXZ(Mathf.FloorToInt(_initialPosition.x)), cz = World.toChunkXZ(Mathf.FloorToInt(_initialPosition.z));
        for (int dx = -_viewDim; dx <= _viewDim; dx++)
            for (int dz = -_viewDim; dz <= _viewDim; dz++)
                o.chunksAround.Add(World.GetOrCreateChunk(cx + dx, cz + dz).Key);
        lock (chunkObservers) chunkObservers.Add(o);
        return o;
    }
    public void RemoveChunkObserver(ChunkManager.ChunkObserver _observer) { lock (chunkObservers) chunkObservers.Remove(_observer); }

    // ---- tile entity access ----

    /// <summary>Whether the entity may open the tile entity (false while another player has it open).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OpenTileEntityAllowed(int _entityIdThatOpenedIt, TileEntity _te, string _customUi)
    {
        if (_te == null) return false;
        lock (lockedTileEntities)
        {
            if (lockedTileEntities.TryGetValue(_te, out int holder) && holder != _entityIdThatOpenedIt && World.GetEntity(holder) != null) return false;
            lockedTileEntities[_te] = _entityIdThatOpenedIt;
        }
        return true;
    }
    public void CloseTileEntity(int _entityId, TileEntity _te) { lock (lockedTileEntities) if (lockedTileEntities.TryGetValue(_te, out int h) && h == _entityId) lockedTileEntities.Remove(_te); }

    /// <summary>Releases every tile entity the player holds open.</summary>
    public IEnumerator ResetWindowsAndLocksByPlayer(int _entityId)
    {
        var release = new List<ITileEntity>();
        lock (lockedTileEntities) foreach (var kv in lockedTileEntities) if (kv.Value == _entityId) release.Add(kv.Key);
        foreach (var te in release) { lock (lockedTileEntities) lockedTileEntities.Remove(te); yield return null; }
        LockManager.Instance.ForceUnlockByPlayer(_entityId);
    }

    // ---- players ----

    /// <summary>
    /// A client asks to join: runs the login handlers, then makes the player entity, spawns it and raises the
    /// join and spawn events. Returns the client, or null (with the refusal reason) when a handler refused it.
    /// </summary>
    public ClientInfo PlayerLogin(string _playerName, PlatformUserIdentifierAbs _platformId, PlatformUserIdentifierAbs _crossId, Vector3 _spawnPos, out string _rejectReason)
    {
        _rejectReason = null;
        var cm = ConnectionManager.Instance;
        if (adminTools.Blacklist.IsBanned(_platformId, out var until, out var reason) || adminTools.Blacklist.IsBanned(_crossId, out until, out reason))
        {
            _rejectReason = "Banned until " + until.ToString("u") + ": " + reason;
            Log.Out("Login refused for " + _playerName + ": " + _rejectReason);
            return null;
        }
        var ci = new ClientInfo { playerName = _playerName, PlatformId = _platformId, CrossplatformId = _crossId, ClientNumber = cm.NextClientNumber() };
        AuthorizationManager.Instance.BeginAuthorization(ci);
        cm.Clients.Add(ci);
        var login = new ModEvents.SPlayerLoginData(ci, Constants.cVersionInformation.LongString);
        var result = ModEvents.PlayerLogin.Invoke(ref login);
        AuthorizationManager.Instance.EndAuthorization(ci);
        if (result == ModEvents.EModEventResult.StopHandlersAndVanilla || ci.disconnecting)
        {
            _rejectReason = login.CustomMessage ?? "refused";
            Log.Out("Login refused for " + _playerName + ": " + _rejectReason);
            cm.Clients.Remove(ci);
            return null;
        }
        var ppd = persistentPlayers.GetPlayerData(_crossId ?? _platformId);
        var player = (EntityPlayer)EntityFactory.CreateEntity(EntityClass.FromString("player"), _spawnPos);
        if (ppd != null && ppd.EntityId >= 0 && World.GetEntity(ppd.EntityId) == null) player.entityId = ppd.EntityId;
        player.EntityName = _playerName;
        ppd = persistentPlayers.CreatePlayerData(_crossId ?? _platformId, _platformId, _playerName);
        ppd.EntityId = player.entityId;
        ci.entityId = player.entityId;
        ci.loginDone = true;
        var pdf = new PlayerDataFile();
        string dir = GameIO.GetPlayerDataDir();
        pdf.Load(dir, (_crossId ?? _platformId).CombinedString);
        pdf.ToPlayer(player);
        ci.latestPlayerData = pdf;
        Log.Out("PlayerLogin: " + _playerName + " " + ci);
        var joined = new ModEvents.SPlayerJoinedGameData(ci);
        ModEvents.PlayerJoinedGame.Invoke(ref joined);
        World.SpawnEntityInWorld(player);
        player.Spawned = true;
        ci.Position = player.position;
        var spawned = new ModEvents.SPlayerSpawnedInWorldData(ci, false, player.entityId, pdf.bLoaded ? RespawnType.LoadedGame : RespawnType.NewGame, player.GetBlockPosition());
        ModEvents.PlayerSpawnedInWorld.Invoke(ref spawned);
        GameMessageServer(ci, EnumGameMessages.JoinedGame, _playerName, null);
        return ci;
    }

    /// <summary>Moves the player's entity (and the client's position).</summary>
    public void MovePlayer(ClientInfo _cInfo, Vector3 _pos)
    {
        if (World.GetEntity(_cInfo.entityId) is EntityPlayer p) { p.SetPosition(_pos); _cInfo.Position = _pos; }
    }

    /// <summary>A dead player respawns at the position and the spawn event is raised.</summary>
    public void RespawnPlayer(ClientInfo _cInfo, Vector3 _pos, RespawnType _type)
    {
        if (!(World.GetEntity(_cInfo.entityId) is EntityPlayer p)) return;
        if (_type == RespawnType.Died) p.Health = p.GetMaxHealth();
        p.SetPosition(_pos);
        _cInfo.Position = _pos;
        var spawned = new ModEvents.SPlayerSpawnedInWorldData(_cInfo, false, p.entityId, _type, p.GetBlockPosition());
        ModEvents.PlayerSpawnedInWorld.Invoke(ref spawned);
    }

    /// <summary>Writes each online player's save file.</summary>
    public void SavePlayerData(ClientInfo _cInfo)
    {
        if (!(World.GetEntity(_cInfo.entityId) is EntityPlayer p)) return;
        var pdf = _cInfo.latestPlayerData ?? new PlayerDataFile();
        pdf.FromPlayer(p);
        pdf.Save(GameIO.GetPlayerDataDir(), (_cInfo.CrossplatformId ?? _cInfo.PlatformId).CombinedString);
        _cInfo.latestPlayerData = pdf;
    }

    public void SavePersistentPlayerData()
    {
        Directory.CreateDirectory(GameIO.GetSaveGameDir());
        persistentPlayers.Write(Path.Combine(GameIO.GetSaveGameDir(), "players.txt"));
    }

    /// <summary>Saves players, the persistent player list, the world's blocks and its vehicles; logs the vehicles.</summary>
    public void SaveWorld()
    {
        foreach (var ci in ConnectionManager.Instance.Clients.List) SavePlayerData(ci);
        SavePersistentPlayerData();
        WorldStore.Save(World, Path.Combine(GameIO.GetSaveGameDir(), "blocks.txt"));
        VehicleManager.Instance.Save(Path.Combine(GameIO.GetSaveGameDir(), "vehicles.txt"));
        VehicleManager.Instance.LogVehicles(false);
        Log.Out("World saved");
    }

    // ---- frame and shutdown ----

    /// <summary>One host frame: world time advances, GameUpdate is raised, main-thread tasks and coroutines run.</summary>
    public void Tick(float _deltaTime)
    {
        Time.deltaTime = _deltaTime;
        int perHour = GameStats.GetInt(EnumGameStats.TimeOfDayIncPerHour);
        worldTimeFraction += _deltaTime * 1000f / Math.Max(1, GamePrefs.GetInt(EnumGamePrefs.DayNightLength) * 60f / 24f);
        if (worldTimeFraction >= 1f) { ulong add = (ulong)worldTimeFraction; World.worldTime += add; worldTimeFraction -= add; }
        foreach (var p in World.Players.list) p.totalTimePlayed += _deltaTime;
        World.aiDirector.BloodMoonComponent.Tick(World);
        var data = new ModEvents.SGameUpdateData();
        ModEvents.GameUpdate.Invoke(ref data);
        ThreadManager.RunMainThreadTasks();
    }
    private float worldTimeFraction;

    public bool IsQuitting;

    /// <summary>Server shutdown: disconnects players, saves, raises the shutdown events.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApplicationQuit()
    {
        if (IsQuitting) return;
        IsQuitting = true;
        var ws = new ModEvents.SWorldShuttingDownData();
        ModEvents.WorldShuttingDown.Invoke(ref ws);
        SaveWorld();
        foreach (var ci in new List<ClientInfo>(ConnectionManager.Instance.Clients.List)) ConnectionManager.Instance.DisconnectClient(ci, true);
        var gs = new ModEvents.SGameShutdownData();
        ModEvents.GameShutdown.Invoke(ref gs);
        Log.Out("Server shut down");
    }
}

/// <summary>Saves and loads the world's non-air blocks as text lines "x y z raw".</summary>
public static class WorldStore
{
    public static void Save(World _world, string _path)
    {
        using var w = new StreamWriter(_path);
        foreach (var c in _world.LoadedChunks)
        {
            var origin = c.GetWorldPos();
            foreach (var (x, y, z, bv) in c.ChangedBlocks()) w.WriteLine((origin.x + x) + " " + y + " " + (origin.z + z) + " " + bv.rawData);
        }
    }
    public static void Load(World _world, string _path)
    {
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadLines(_path))
        {
            var f = line.Split(' ');
            if (f.Length < 4) continue;
            var pos = new Vector3i(int.Parse(f[0]), int.Parse(f[1]), int.Parse(f[2]));
            _world.GetOrCreateChunk(World.toChunkXZ(pos.x), World.toChunkXZ(pos.z)).SetBlockRaw(pos.x, pos.y, pos.z, new BlockValue(uint.Parse(f[3])));
        }
    }
}

public enum EnumGamePrefs
{
    GameName, GameWorld, GameMode, WorldGenSeed, ServerName, ServerPassword, ServerPort, ServerMaxPlayerCount, EACEnabled,
    DayNightLength, DayLightLength, BloodMoonFrequency, XPMultiplier, PlayerKillingMode, LandClaimSize, LandClaimDeadZone,
    LandClaimCount, LandClaimExpiryTime, LandClaimDecayMode, LandClaimOnlineDurabilityModifier, LandClaimOfflineDurabilityModifier,
    LandClaimOfflineDelay, MaxChunkAge, GameDifficulty, Last
}

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>
    {
        { EnumGamePrefs.GameName, "StandInGame" }, { EnumGamePrefs.GameWorld, "StandInWorld" }, { EnumGamePrefs.GameMode, "Survival" },
        { EnumGamePrefs.WorldGenSeed, "StandInGame" }, { EnumGamePrefs.ServerName, "Stand-in Server" }, { EnumGamePrefs.ServerPassword, "" },
        { EnumGamePrefs.ServerPort, 26900 }, { EnumGamePrefs.ServerMaxPlayerCount, 8 }, { EnumGamePrefs.EACEnabled, false },
        { EnumGamePrefs.DayNightLength, 60 }, { EnumGamePrefs.DayLightLength, 18 }, { EnumGamePrefs.BloodMoonFrequency, 7 },
        { EnumGamePrefs.XPMultiplier, 100 }, { EnumGamePrefs.PlayerKillingMode, 3 }, { EnumGamePrefs.LandClaimSize, 41 },
        { EnumGamePrefs.LandClaimDeadZone, 30 }, { EnumGamePrefs.LandClaimCount, 5 }, { EnumGamePrefs.LandClaimExpiryTime, 7 },
        { EnumGamePrefs.LandClaimDecayMode, 0 }, { EnumGamePrefs.LandClaimOnlineDurabilityModifier, 4 },
        { EnumGamePrefs.LandClaimOfflineDurabilityModifier, 4 }, { EnumGamePrefs.LandClaimOfflineDelay, 0 },
        { EnumGamePrefs.MaxChunkAge, -1 }, { EnumGamePrefs.GameDifficulty, 1 },
    };
    public static object GetObject(EnumGamePrefs _pref) { lock (values) return values.TryGetValue(_pref, out var v) ? v : null; }
    public static int GetInt(EnumGamePrefs _pref) => GetObject(_pref) is int i ? i : 0;
    public static string GetString(EnumGamePrefs _pref) => GetObject(_pref)?.ToString() ?? "";
    public static bool GetBool(EnumGamePrefs _pref) => GetObject(_pref) is bool b && b;
    public static void Set(EnumGamePrefs _pref, object _value) { lock (values) values[_pref] = _value; }
}

public enum EnumGameStats { GameDifficulty, DayCount, DayLightLength, BloodMoonDay, TimeOfDayIncPerHour, LandClaimSize, LandClaimCount, LandClaimDeadZone, BloodMoonEnemyCount, Last }

public static class GameStats
{
    private static readonly Dictionary<EnumGameStats, int> overrides = new Dictionary<EnumGameStats, int>();
    /// <summary>Stats follow the prefs and the world unless the host sets them.</summary>
    public static int GetInt(EnumGameStats _stat)
    {
        lock (overrides) if (overrides.TryGetValue(_stat, out int v)) return v;
        switch (_stat)
        {
            case EnumGameStats.GameDifficulty: return GamePrefs.GetInt(EnumGamePrefs.GameDifficulty);
            case EnumGameStats.DayLightLength: return GamePrefs.GetInt(EnumGamePrefs.DayLightLength);
            case EnumGameStats.LandClaimSize: return GamePrefs.GetInt(EnumGamePrefs.LandClaimSize);
            case EnumGameStats.LandClaimCount: return GamePrefs.GetInt(EnumGamePrefs.LandClaimCount);
            case EnumGameStats.LandClaimDeadZone: return GamePrefs.GetInt(EnumGamePrefs.LandClaimDeadZone);
            case EnumGameStats.TimeOfDayIncPerHour: return 1000;
            case EnumGameStats.DayCount: return GameUtils.WorldTimeToDays(GameManager.Instance?.World?.worldTime ?? 0);
            case EnumGameStats.BloodMoonDay:
            {
                int freq = GamePrefs.GetInt(EnumGamePrefs.BloodMoonFrequency);
                if (freq <= 0) return 0;
                // The horde night lasts until dawn of the next day, so the hours before dawn still count as the horde day.
                ulong before = (ulong)GameUtils.CalcDuskDawnHours(GetInt(EnumGameStats.DayLightLength)).dawnHour * 1000UL;
                ulong now = GameManager.Instance?.World?.worldTime ?? 0;
                int day = GameUtils.WorldTimeToDays(now >= before ? now - before : 0);
                return ((day - 1) / freq + 1) * freq;
            }
            case EnumGameStats.BloodMoonEnemyCount: return 8;
        }
        return 0;
    }
    public static void Set(EnumGameStats _stat, int _value) { lock (overrides) overrides[_stat] = _value; }
}

/// <summary>Folders of the running server; the host sets the roots.</summary>
public static class GameIO
{
    public static string SaveGameRoot = Path.Combine(Path.GetTempPath(), "standin-saves");
    public static string UserDataDir = Path.Combine(Path.GetTempPath(), "standin-userdata");
    public static string GetSaveGameDir() => Path.Combine(SaveGameRoot, GamePrefs.GetString(EnumGamePrefs.GameWorld), GamePrefs.GetString(EnumGamePrefs.GameName));
    public static string GetUserGameDataDir() => UserDataDir;
    public static string GetPlayerDataDir() => Path.Combine(GetSaveGameDir(), "Player");
    public static string GetGameDir(string _relative) => Path.Combine(AppContext.BaseDirectory, _relative ?? "");
}

public static class GameUtils
{
    public enum EKickReason { ManualKick, Banned, ModDecision }

    public struct KickPlayerData
    {
        public EKickReason reason;
        public int apiResponseEnum;
        public DateTime banUntil;
        public string customReason;
        public KickPlayerData(EKickReason _reason, int _apiResponseEnum = 0, DateTime _banUntil = default, string _customReason = "")
        { reason = _reason; apiResponseEnum = _apiResponseEnum; banUntil = _banUntil; customReason = _customReason; }
        public override string ToString() => reason + (string.IsNullOrEmpty(customReason) ? "" : ": " + customReason);
    }

    public static void KickPlayerForClientInfo(ClientInfo _cInfo, KickPlayerData _kickData)
    {
        if (_cInfo == null) return;
        Log.Out("Kicking player (" + _kickData + "): " + _cInfo);
        _cInfo.SendPackage(NetPackageManager.GetPackage<NetPackagePlayerDenied>().Setup(_kickData));
        ConnectionManager.Instance.DisconnectClient(_cInfo, false);
    }

    public static int WorldTimeToDays(ulong _worldTime) => (int)(_worldTime / 24000UL) + 1;
    public static int WorldTimeToHours(ulong _worldTime) => (int)(_worldTime / 1000UL) % 24;
    public static int WorldTimeToMinutes(ulong _worldTime) => (int)((_worldTime % 1000UL) * 60UL / 1000UL);
    public static (int Days, int Hours, int Minutes) WorldTimeToElements(ulong _worldTime)
        => (WorldTimeToDays(_worldTime), WorldTimeToHours(_worldTime), WorldTimeToMinutes(_worldTime));
    public static ulong DaysToWorldTime(int _day) => _day < 1 ? 0 : (ulong)(_day - 1) * 24000UL;

    /// <summary>Dusk and dawn hours for the given daylight length.</summary>
    public static (int duskHour, int dawnHour) CalcDuskDawnHours(int _dayLightLength)
    {
        int len = Math.Max(0, Math.Min(24, _dayLightLength));
        int dawn = (24 - len) / 2;
        return (dawn + len, dawn);
    }

    /// <summary>The blood moon night runs from dusk of the blood moon day to dawn of the next day.</summary>
    public static bool IsBloodMoonTime(ulong _worldTime, (int duskHour, int dawnHour) _duskDawnTimes, int _bmDay)
    {
        if (_bmDay <= 0) return false;
        int day = WorldTimeToDays(_worldTime), hour = WorldTimeToHours(_worldTime);
        return (day == _bmDay && hour >= _duskDawnTimes.duskHour) || (day == _bmDay + 1 && hour < _duskDawnTimes.dawnHour);
    }

    public static void SetMeshVertexAttributes(Mesh _mesh, bool _hasColors) { }
    public static string SafeStringFormat(string _s) => _s?.Replace("{", "{{").Replace("}", "}}");
}

public class VersionInformation
{
    public int Major, Minor, Build;
    public string LongString => "V " + Major + "." + Minor + " (b" + Build + ")";
    public string ShortString => "V" + Major + "." + Minor;
    public override string ToString() => LongString;
}

public static class Constants
{
    public static int cVersionMajor = 2;
    public static readonly VersionInformation cVersionInformation = new VersionInformation { Major = 2, Minor = 0, Build = 1 };
}

/// <summary>Localised texts by key (the stand-in knows only what the host adds).</summary>
public static class Localization
{
    public static string[] allLanguages = { "english", "german", "french", "spanish" };
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static void Add(string _key, string _text) { lock (texts) texts[_key] = _text; }
    public static string Get(string _key, bool _caseInsensitive = false) { if (_key == null) return null; lock (texts) return texts.TryGetValue(_key, out var t) ? t : _key; }
    public static bool Exists(string _key) { lock (texts) return _key != null && texts.ContainsKey(_key); }
}

public static class Utils
{
    public static int Fastfloor(float _x) => _x >= 0 ? (int)_x : (int)_x - ((int)_x == _x ? 0 : 1);
}

public class GameRandom
{
    private System.Random rng;
    public GameRandom(int _seed) { rng = new System.Random(_seed); }
    public void SetSeed(int _seed) { rng = new System.Random(_seed); }
    public int RandomRange(int _min, int _maxExclusive) => rng.Next(_min, _maxExclusive);
    public float RandomRange(float _min, float _max) => _min + (float)rng.NextDouble() * (_max - _min);
    public float RandomFloat => (float)rng.NextDouble();
    public int RandomInt => rng.Next();
}

public class GameRandomManager
{
    public static GameRandomManager Instance { get; } = new GameRandomManager();
    private readonly Stack<GameRandom> pool = new Stack<GameRandom>();
    public GameRandom CreateGameRandom() => CreateGameRandom(Environment.TickCount);
    public GameRandom CreateGameRandom(int _seed)
    {
        lock (pool) { if (pool.Count > 0) { var r = pool.Pop(); r.SetSeed(_seed); return r; } }
        return new GameRandom(_seed);
    }
    public void FreeGameRandom(GameRandom _random) { if (_random != null) lock (pool) pool.Push(_random); }
}

/// <summary>Which player holds which lock (one holder per target and channel).</summary>
public class LockManager
{
    public class LockEntry
    {
        public object Target;
        public int Channel;
        public int EntityId;
    }

    /// <summary>Lock entries keyed by the holding entity.</summary>
    public class LockTable
    {
        private readonly Dictionary<int, List<LockEntry>> byEntity = new Dictionary<int, List<LockEntry>>();
        public bool TryGetByKey(int _entityId, out List<LockEntry> _entries) { lock (byEntity) return byEntity.TryGetValue(_entityId, out _entries); }
        internal LockEntry Find(object _target, int _channel)
        {
            lock (byEntity) foreach (var l in byEntity.Values) foreach (var e in l) if (e.Target == _target && e.Channel == _channel) return e;
            return null;
        }
        internal void Add(LockEntry _e) { lock (byEntity) { if (!byEntity.TryGetValue(_e.EntityId, out var l)) byEntity[_e.EntityId] = l = new List<LockEntry>(); l.Add(_e); } }
        internal void Remove(LockEntry _e) { lock (byEntity) if (byEntity.TryGetValue(_e.EntityId, out var l)) { l.Remove(_e); if (l.Count == 0) byEntity.Remove(_e.EntityId); } }
        internal List<LockEntry> RemoveAll(int _entityId) { lock (byEntity) { if (!byEntity.TryGetValue(_entityId, out var l)) return new List<LockEntry>(); byEntity.Remove(_entityId); return l; } }
    }

    private static LockManager _instance;
    public static LockManager Instance => _instance ??= new LockManager();
    private readonly LockTable singleLocks = new LockTable();
    /// <summary>Shared (read) locks; several entities may hold one target.</summary>
    private readonly LockTable sharedLocks = new LockTable();
    public void AddSharedLock(object _target, int _entityId, int _channel = 0) => sharedLocks.Add(new LockEntry { Target = _target, Channel = _channel, EntityId = _entityId });

    /// <summary>Takes the lock for the entity; false when another entity holds it.</summary>
    public bool TryLockServer(object _target, int _entityId, int _channel = 0)
    {
        var held = singleLocks.Find(_target, _channel);
        if (held != null) return held.EntityId == _entityId;
        singleLocks.Add(new LockEntry { Target = _target, Channel = _channel, EntityId = _entityId });
        return true;
    }
    public void UnlockServer(object _target, int _entityId, int _channel = 0)
    {
        var held = singleLocks.Find(_target, _channel);
        if (held != null && held.EntityId == _entityId) singleLocks.Remove(held);
    }
    public bool IsLockedServer(object _target, int _channel)
    {
        if ((_target as TEFeatureAbs)?.Parent?.LockStateUnreadable == true) throw new InvalidOperationException("lock state unreadable");
        return singleLocks.Find(_target, _channel) != null;
    }
    public void ForceUnlockByPlayer(int _entityId) { singleLocks.RemoveAll(_entityId); sharedLocks.RemoveAll(_entityId); }
}

/// <summary>An explosion at a position destroying the blocks in its radius.</summary>
public class Explosion
{
    public readonly World world;
    public readonly Vector3 worldPos;
    public readonly float blockRadius;
    public readonly int blockDamage;
    public Explosion(World _world, Vector3 _worldPos, float _blockRadius, int _blockDamage) { world = _world; worldPos = _worldPos; blockRadius = _blockRadius; blockDamage = _blockDamage; }

    /// <summary>Damages the blocks in range; blocks inside a trader area are spared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackBlocks(int _entityThatCausedExplosion, ItemValue _itemValueExplosionSource)
    {
        int r = (int)Math.Ceiling(blockRadius);
        var center = new Vector3i(worldPos);
        for (int dx = -r; dx <= r; dx++) for (int dy = -r; dy <= r; dy++) for (int dz = -r; dz <= r; dz++)
        {
            if (dx * dx + dy * dy + dz * dz > blockRadius * blockRadius) continue;
            var pos = new Vector3i(center.x + dx, center.y + dy, center.z + dz);
            if (world.IsWithinTraderArea(pos)) continue;
            var bv = world.GetBlock(pos);
            if (bv.isair) continue;
            bv.Block.DamageBlock(world, 0, pos, bv, blockDamage, _entityThatCausedExplosion);
        }
    }
}

public class GameEventActionSequence
{
    public string Name;
    public Action<EntityPlayer> Action;
}

public class GameEventManager
{
    public static readonly Dictionary<string, GameEventActionSequence> GameEventSequences = new Dictionary<string, GameEventActionSequence>();
    public static GameEventManager Current { get; } = new GameEventManager();
    public readonly List<string> HandledActions = new List<string>();

    /// <summary>Runs a registered game event sequence on the target; false when the name is unknown.</summary>
    public bool HandleAction(string _name, EntityPlayer _requester, Entity _entity, bool _twitchActivated, string _extraData = "", string _tag = "", bool _crateShare = false, bool _allowRefunds = true, string _sequenceLink = "", GameEventActionSequence _ownerSeq = null)
    {
        if (!GameEventSequences.TryGetValue(_name ?? "", out var seq)) return false;
        lock (HandledActions) HandledActions.Add(_name + " -> " + _entity?.entityId);
        seq.Action?.Invoke(_entity as EntityPlayer);
        // The sequence runs on the player's client, which then sends its changed inventory and player data.
        var p = _entity as EntityPlayer;
        var ci = p != null ? ConnectionManager.Instance?.Clients.ForEntityId(p.entityId) : null;
        if (ci != null)
        {
            var sync = NetPackageManager.GetPackage<NetPackagePlayerInventory>().Setup(p, true, true, true);
            sync.Sender = ci;
            sync.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            ci.latestPlayerData?.FromPlayer(p);
        }
        return true;
    }
}

public static class QuestEventManager
{
    public static readonly FastTags<TagGroup.Global> manualResetTag = FastTags<TagGroup.Global>.Parse("manual");
}

namespace SandboxOptions
{
    public enum SandboxOptions { BloodMoonFrequency, DayNightLength, XPMultiplier, Max }

    public class SandboxOption
    {
        public readonly SandboxOptions Option;
        public readonly string[] Values;
        public int Index;
        public SandboxOption(SandboxOptions _option, int _index, params string[] _values) { Option = _option; Index = _index; Values = _values; }
        public string OptionNameText => Localization.Get("sandbox" + Option);
        public string ValueText => GetValueTextFromIndex(Index);
        public string DescriptionText => Localization.Get("sandbox" + Option + "Desc");
        public string CategoryName => "Gameplay";
        public object GetValue() => Values[Index];
        public int GetValueIndex() => Index;
        public string GetValueTextFromIndex(int _index) => _index >= 0 && _index < Values.Length ? Values[_index] : "";
    }

    public class SandboxOptionManager
    {
        public static bool HasInstance => Current != null;
        public static SandboxOptionManager Current { get; set; } = new SandboxOptionManager();
        public bool IsInit { get; set; } = true;
        private readonly Dictionary<SandboxOptions, SandboxOption> options = new Dictionary<SandboxOptions, SandboxOption>
        {
            { SandboxOptions.BloodMoonFrequency, new SandboxOption(SandboxOptions.BloodMoonFrequency, 2, "0", "3", "7", "14") },
            { SandboxOptions.DayNightLength, new SandboxOption(SandboxOptions.DayNightLength, 1, "30", "60", "90", "120") },
            { SandboxOptions.XPMultiplier, new SandboxOption(SandboxOptions.XPMultiplier, 2, "0.5", "0.75", "1", "1.5", "2") },
        };
        public static SandboxOption GetOption(SandboxOptions _option) => Current?.options.TryGetValue(_option, out var o) == true ? o : null;
        public static Type GetOptionType(SandboxOptions _option) => typeof(SandboxOption);
        public static int GetInt(SandboxOptions _option) => (int)GetFloat(_option);
        public static float GetFloat(SandboxOptions _option) => float.Parse((string)GetOption(_option)?.GetValue() ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        public static bool GetBool(SandboxOptions _option) => GetFloat(_option) != 0f;
        public static void Set(SandboxOptions _option, int _index) { var o = GetOption(_option); if (o != null) o.Index = _index; }
    }
}

namespace MapRendering
{
    public static class Constants
    {
        public static string MapDirectory = "map";
        public static int MapBlockSize = 128;
        public static int Zoomlevels = 5;
    }

    public class MapRenderer
    {
        public static bool HasInstance => true;
        public static readonly HashSet<long> RenderedChunks = new HashSet<long>();
        /// <summary>
        /// Renders the chunk's map tile: a 16x16 PNG of its column colours at the deepest zoom level,
        /// written to &lt;save&gt;/map/&lt;zoom&gt;/&lt;chunk x&gt;/&lt;chunk z&gt;.png (stand-in: one tile per chunk).
        /// </summary>
        public static void RenderSingleChunk(Chunk _chunk)
        {
            if (_chunk == null) return;
            ushort[] colors = _chunk.GetMapColors();
            lock (RenderedChunks) RenderedChunks.Add(_chunk.Key);
            var rgb = new byte[Chunk.Size * Chunk.Size * 3];
            for (int i = 0; i < colors.Length; i++)
            {
                rgb[i * 3] = (byte)(((colors[i] >> 10) & 31) << 3);
                rgb[i * 3 + 1] = (byte)(((colors[i] >> 5) & 31) << 3);
                rgb[i * 3 + 2] = (byte)((colors[i] & 31) << 3);
            }
            string dir = Path.Combine(GameIO.GetSaveGameDir(), Constants.MapDirectory, (Constants.Zoomlevels - 1).ToString(), _chunk.X.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, _chunk.Z + ".png"), Png(rgb, Chunk.Size, Chunk.Size));
        }

        /// <summary>A plain RGB PNG: signature, IHDR, one zlib IDAT of filter-0 rows, IEND.</summary>
        private static byte[] Png(byte[] rgb, int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++) { raw.WriteByte(0); raw.Write(rgb, y * w * 3, w * 3); }
            var z = new MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, w); BigEndian(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 2;
            PngChunk(png, "IHDR", ihdr); PngChunk(png, "IDAT", z.ToArray()); PngChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void PngChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }
    }
}

/// <summary>Visits every chunk of an area in turn (loading them), raising an event per chunk and one at the end.</summary>
public class MapVisitor
{
    public delegate void VisitChunkDelegate(Chunk _chunk, int _chunksVisited, int _chunksTotal, float _elapsedSeconds);
    public delegate void VisitMapDoneDelegate(int _chunks, float _elapsedSeconds);
    public event VisitChunkDelegate OnVisitChunk;
    public event VisitMapDoneDelegate OnVisitMapDone;
    public Vector3i WorldPosStart { get; }
    public Vector3i WorldPosEnd { get; }
    public MapVisitor(Vector3i _worldPosStart, Vector3i _worldPosEnd) { WorldPosStart = _worldPosStart; WorldPosEnd = _worldPosEnd; }

    public void Start() { ThreadManager.StartCoroutine(Visit()); }

    private IEnumerator Visit()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var world = GameManager.Instance.World;
        int x0 = World.toChunkXZ(WorldPosStart.x), x1 = World.toChunkXZ(WorldPosEnd.x), z0 = World.toChunkXZ(WorldPosStart.z), z1 = World.toChunkXZ(WorldPosEnd.z);
        int total = (x1 - x0 + 1) * (z1 - z0 + 1), visited = 0;
        for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                var c = world.GetOrCreateChunk(cx, cz);
                visited++;
                OnVisitChunk?.Invoke(c, visited, total, (float)sw.Elapsed.TotalSeconds);
                if (visited % 64 == 0) yield return null;
            }
        OnVisitMapDone?.Invoke(visited, (float)sw.Elapsed.TotalSeconds);
    }
}

/// <summary>The game's data files; ReplaceXml swaps one of them at run time (the stand-in knows "gameevents").</summary>
public static class WorldStaticData
{
    /// <summary>
    /// "gameevents": &lt;sequences&gt;&lt;sequence name="…"&gt;&lt;remove item="name or *" sections="belt,bag,equipment"/&gt;&lt;/sequence&gt;…
    /// Each sequence replaces the one of the same name in GameEventManager.GameEventSequences.
    /// </summary>
    public static void ReplaceXml(string _name, string _xml)
    {
        if (_name != "gameevents") { Log.Warning("WorldStaticData: no data file named " + _name); return; }
        var root = System.Xml.Linq.XDocument.Parse(_xml).Root;
        foreach (var seq in root.Elements("sequence"))
        {
            string name = (string)seq.Attribute("name");
            if (string.IsNullOrEmpty(name)) continue;
            var steps = new List<Action<EntityPlayer>>();
            foreach (var rm in seq.Elements("remove"))
            {
                string item = (string)rm.Attribute("item") ?? "*";
                string[] sections = ((string)rm.Attribute("sections") ?? "").Split(',');
                steps.Add(p => RemoveItems(p, item, sections));
            }
            GameEventManager.GameEventSequences[name] = new GameEventActionSequence { Name = name, Action = p => { foreach (var s in steps) s(p); } };
        }
    }

    private static bool Matches(ItemValue _v, string _item) => _v != null && !_v.IsEmpty() && (_item == "*" || _v.ItemClass?.Name == _item);

    /// <summary>Empties every slot holding the item ("*" = any) in the named sections of the player.</summary>
    private static void RemoveItems(EntityPlayer _p, string _item, string[] _sections)
    {
        if (_p == null) return;
        foreach (var section in _sections)
        {
            switch (section.Trim())
            {
                case "belt":
                {
                    var slots = _p.inventory.GetSlots();
                    for (int i = 0; i < slots.Length; i++) if (slots[i] != null && Matches(slots[i].itemValue, _item)) slots[i] = ItemStack.Empty;
                    _p.inventory.SetSlots(slots);
                    break;
                }
                case "bag":
                {
                    var slots = _p.bag.GetSlots();
                    for (int i = 0; i < slots.Length; i++) if (slots[i] != null && Matches(slots[i].itemValue, _item)) slots[i] = ItemStack.Empty;
                    _p.bag.SetSlots(slots);
                    break;
                }
                case "equipment":
                    for (int i = 0; i < _p.equipment.GetSlotCount(); i++) if (Matches(_p.equipment.GetSlotItem(i), _item)) _p.equipment.SetSlotItem(i, new ItemValue());
                    break;
            }
        }
    }
}
