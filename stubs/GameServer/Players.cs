// Stand-in for the game server: client connections, platform ids, persistent player data with land claims, parties.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

/// <summary>A platform user id, written "Platform_id" in its combined form.</summary>
public class PlatformUserIdentifierAbs : IEquatable<PlatformUserIdentifierAbs>
{
    public string PlatformIdentifierString { get; }
    public string ReadablePlatformUserIdentifier { get; }
    public string CombinedString => PlatformIdentifierString + "_" + ReadablePlatformUserIdentifier;

    public PlatformUserIdentifierAbs(string _platform, string _id) { PlatformIdentifierString = _platform; ReadablePlatformUserIdentifier = _id; }

    public static PlatformUserIdentifierAbs FromCombinedString(string _combinedString, bool _logErrors = true)
    {
        if (string.IsNullOrEmpty(_combinedString)) return null;
        int i = _combinedString.IndexOf('_');
        if (i <= 0 || i == _combinedString.Length - 1)
        {
            if (_logErrors) Log.Error("Invalid user identifier: " + _combinedString);
            return null;
        }
        string platform = _combinedString.Substring(0, i);
        if (platform != "Steam" && platform != "EOS" && platform != "XBL" && platform != "PSN" && platform != "Local")
        {
            if (_logErrors) Log.Error("Unknown platform in user identifier: " + _combinedString);
            return null;
        }
        return new PlatformUserIdentifierAbs(platform, _combinedString.Substring(i + 1));
    }

    public bool Equals(PlatformUserIdentifierAbs o) => o is not null && o.PlatformIdentifierString == PlatformIdentifierString && o.ReadablePlatformUserIdentifier == ReadablePlatformUserIdentifier;
    public override bool Equals(object o) => Equals(o as PlatformUserIdentifierAbs);
    public override int GetHashCode() => CombinedString.GetHashCode();
    public static bool operator ==(PlatformUserIdentifierAbs a, PlatformUserIdentifierAbs b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PlatformUserIdentifierAbs a, PlatformUserIdentifierAbs b) => !(a == b);
    public override string ToString() => CombinedString;
}

/// <summary>The connection of a client to the server (stand-in: records what was sent).</summary>
public class NetConnection
{
    public readonly List<NetPackage> Sent = new List<NetPackage>();
    public bool Dropped;
    /// <summary>
    /// Only sets Dropped and ignores both arguments, so no connection is closed here, whereas the
    /// game server's DropClient ends the client's connection.
    /// </summary>
    public void DropClient(ClientInfo _cInfo, bool _clientDisconnect) { Dropped = true; }
}

public class ClientInfo
{
    public int entityId = -1;
    public string playerName;
    public PlatformUserIdentifierAbs PlatformId;
    public PlatformUserIdentifierAbs CrossplatformId;
    public string ip = "127.0.0.1";
    public int ClientNumber;
    public int ping;
    public bool disconnecting;
    public bool loginDone;
    public NetConnection network = new NetConnection();
    public PlayerDataFile latestPlayerData;
    public Vector3 Position;
    public bool statsSyncQueued;

    public PlatformUserIdentifierAbs InternalId => CrossplatformId ?? PlatformId;
    /// <summary>
    /// Packages are only appended to network.Sent and never reach a client, unlike the game server,
    /// which sends them over the connection; a null package or a client already marked
    /// disconnecting is dropped without a trace.
    /// </summary>
    public void SendPackage(NetPackage _package)
    {
        if (_package == null || disconnecting) return;
        lock (network.Sent) network.Sent.Add(_package);
        // The client collects an item it is told to collect: the item goes into its bag, the entity is removed and
        // the client sends its player data.
        var world = GameManager.Instance?.World;
        if (_package is NetPackageEntityCollect collect && world?.GetEntity(collect.entityId) is EntityItem item && world.GetEntity(collect.playerId) is EntityPlayer player)
        {
            if (item.itemStack != null && !item.itemStack.IsEmpty()) player.bag?.AddItem(item.itemStack.Clone());
            world.RemoveEntity(collect.entityId, EnumRemoveEntityReason.Killed);
            latestPlayerData?.FromPlayer(player);
        }
    }
    /// <summary>
    /// Only raises statsSyncQueued; no entity stats are gathered or sent to the client, unlike the
    /// game server, which queues a stats sync for that client.
    /// </summary>
    public void ClearAndQueueEntityStatsSync() { statsSyncQueued = true; }
    public override string ToString() => "EntityID=" + entityId + ", PltfmId='" + PlatformId?.CombinedString + "', CrossId='" + CrossplatformId?.CombinedString + "', PlayerName='" + playerName + "', ClientNumber='" + ClientNumber + "'";
}

public class ClientInfoCollection
{
    private readonly List<ClientInfo> clients = new List<ClientInfo>();
    public readonly ReadOnlyCollection<ClientInfo> List;
    public ClientInfoCollection() { List = clients.AsReadOnly(); }
    public int Count => clients.Count;
    public void Add(ClientInfo _cInfo) { lock (clients) if (!clients.Contains(_cInfo)) clients.Add(_cInfo); }
    public void Remove(ClientInfo _cInfo) { lock (clients) clients.Remove(_cInfo); }
    public bool Contains(ClientInfo _cInfo) { lock (clients) return clients.Contains(_cInfo); }
    public ClientInfo ForEntityId(int _entityId) { lock (clients) return clients.Find(c => c.entityId == _entityId); }
    public ClientInfo ForUserId(PlatformUserIdentifierAbs _userId) { lock (clients) return _userId == null ? null : clients.Find(c => c.PlatformId == _userId || c.CrossplatformId == _userId); }
    public ClientInfo ForClientNumber(int _n) { lock (clients) return clients.Find(c => c.ClientNumber == _n); }

    /// <summary>Finds a client by entity id, platform id (combined or readable) or name.</summary>
    public ClientInfo GetForNameOrId(string _nameOrId, bool _considerIps, bool _considerNames)
    {
        if (string.IsNullOrEmpty(_nameOrId)) return null;
        lock (clients)
        {
            if (int.TryParse(_nameOrId, out int id)) { var c = clients.Find(x => x.entityId == id); if (c != null) return c; }
            var byId = clients.Find(x => x.PlatformId?.CombinedString == _nameOrId || x.CrossplatformId?.CombinedString == _nameOrId
                || x.PlatformId?.ReadablePlatformUserIdentifier == _nameOrId);
            if (byId != null) return byId;
            if (_considerIps) { var byIp = clients.Find(x => x.ip == _nameOrId); if (byIp != null) return byIp; }
            return clients.Find(x => string.Equals(x.playerName, _nameOrId, StringComparison.OrdinalIgnoreCase));
        }
    }
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : class
{
    public static T Instance { get; set; }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public new static ConnectionManager Instance { get => SingletonMonoBehaviour<ConnectionManager>.Instance; set => SingletonMonoBehaviour<ConnectionManager>.Instance = value; }
    public readonly ClientInfoCollection Clients = new ClientInfoCollection();
    public bool IsServer = true;
    private int nextClientNumber = 1;
    public int NextClientNumber() => nextClientNumber++;

    /// <summary>Disconnects the client: raises PlayerDisconnected, removes the player entity and the client.</summary>
    public void DisconnectClient(ClientInfo _cInfo, bool _bShutdown = false, bool _clientDisconnect = false)
    {
        if (_cInfo == null || !Clients.Contains(_cInfo)) return;
        _cInfo.disconnecting = true;
        var data = new ModEvents.SPlayerDisconnectedData(_cInfo, _bShutdown);
        ModEvents.PlayerDisconnected.Invoke(ref data);
        var gm = GameManager.Instance;
        gm?.GameMessageServer(_cInfo, EnumGameMessages.LeftGame, _cInfo.playerName, null);
        var player = gm?.World?.GetEntity(_cInfo.entityId) as EntityPlayer;
        if (player != null)
        {
            gm.SavePlayerData(_cInfo);
            var ppd = gm.persistentPlayers?.GetPlayerDataFromEntityID(_cInfo.entityId);
            if (ppd != null) { ppd.LastLogin = DateTime.Now; ppd.Position = player.GetBlockPosition(); }
            gm.World.RemoveEntity(player.entityId, EnumRemoveEntityReason.Unloaded);
        }
        Clients.Remove(_cInfo);
        _cInfo.network?.DropClient(_cInfo, _clientDisconnect);
        Log.Out("Player disconnected: " + _cInfo);
    }

    /// <summary>
    /// Empty body: nothing is flushed, since packages here only collect in each client's Sent list,
    /// whereas the game server pushes its queued packages out to the clients.
    /// </summary>
    public void FlushClientSendQueues() { }
}

public class AuthorizationManager
{
    public static AuthorizationManager Instance { get; set; } = new AuthorizationManager();
    private readonly HashSet<ClientInfo> clientsInAuthorization = new HashSet<ClientInfo>();
    public void BeginAuthorization(ClientInfo _cInfo) { lock (clientsInAuthorization) clientsInAuthorization.Add(_cInfo); }
    public void EndAuthorization(ClientInfo _cInfo) { lock (clientsInAuthorization) clientsInAuthorization.Remove(_cInfo); }
    public bool IsInAuthorization(ClientInfo _cInfo) { lock (clientsInAuthorization) return clientsInAuthorization.Contains(_cInfo); }
}

/// <summary>Admin permission levels per user (0 = highest, 1000 = everyone).</summary>
public class AdminTools
{
    public class AdminUsers
    {
        public readonly Dictionary<PlatformUserIdentifierAbs, int> Levels = new Dictionary<PlatformUserIdentifierAbs, int>();
        public int GetUserPermissionLevel(ClientInfo _cInfo)
        {
            if (_cInfo == null) return 0;
            if (_cInfo.PlatformId != null && Levels.TryGetValue(_cInfo.PlatformId, out int l)) return l;
            if (_cInfo.CrossplatformId != null && Levels.TryGetValue(_cInfo.CrossplatformId, out l)) return l;
            return 1000;
        }
        public int GetUserPermissionLevel(PlatformUserIdentifierAbs _id) => _id != null && Levels.TryGetValue(_id, out int l) ? l : 1000;
        public void AddUser(PlatformUserIdentifierAbs _id, int _level) { Levels[_id] = _level; }
        public void RemoveUser(PlatformUserIdentifierAbs _id) { Levels.Remove(_id); }
    }
    public class AdminBlacklist
    {
        public readonly Dictionary<PlatformUserIdentifierAbs, (DateTime Until, string Reason)> Bans = new Dictionary<PlatformUserIdentifierAbs, (DateTime, string)>();
        public bool IsBanned(PlatformUserIdentifierAbs _id, out DateTime _until, out string _reason)
        {
            _until = default; _reason = null;
            if (_id == null || !Bans.TryGetValue(_id, out var b) || b.Until < DateTime.Now) return false;
            _until = b.Until; _reason = b.Reason; return true;
        }
        public void AddBan(PlatformUserIdentifierAbs _id, DateTime _until, string _reason) { Bans[_id] = (_until, _reason); }
        public void RemoveBan(PlatformUserIdentifierAbs _id) { Bans.Remove(_id); }
    }
    public readonly AdminUsers Users = new AdminUsers();
    public readonly AdminBlacklist Blacklist = new AdminBlacklist();
}

/// <summary>A text together with the user who wrote it (player names are kept this way).</summary>
public class AuthoredText
{
    public string Text;
    public PlatformUserIdentifierAbs Author;
    public AuthoredText(string _text, PlatformUserIdentifierAbs _author) { Text = _text; Author = _author; }
    public string DisplayName => Text;
    public static implicit operator string(AuthoredText _t) => _t?.Text;
    public override string ToString() => Text;
}

public class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId;
    public PlatformUserIdentifierAbs NativeId;
    public AuthoredText PlayerName;
    public int EntityId = -1;
    public readonly List<Vector3i> LPBlocks = new List<Vector3i>();
    public readonly HashSet<PlatformUserIdentifierAbs> ACL = new HashSet<PlatformUserIdentifierAbs>();
    public bool HasBedrollPos;
    public Vector3i BedrollPos;
    public readonly Dictionary<int, Vector3i> backpacksByID = new Dictionary<int, Vector3i>();
    public DateTime LastLogin = DateTime.Now;
    public Vector3i Position;
    public bool ClaimsExpired;

    public PersistentPlayerData(PlatformUserIdentifierAbs _primaryId, PlatformUserIdentifierAbs _nativeId, string _playerName)
    { PrimaryId = _primaryId; NativeId = _nativeId ?? _primaryId; PlayerName = new AuthoredText(_playerName, _primaryId); }

    public List<Vector3i> GetLandProtectionBlocks() => LPBlocks;
    public List<Vector3i> GetDroppedBackpackPositions() { var l = new List<int>(backpacksByID.Keys); l.Sort(); return l.ConvertAll(k => backpacksByID[k]); }
    public Vector3i MostRecentBackpackPosition { get { var l = GetDroppedBackpackPositions(); return l.Count > 0 ? l[l.Count - 1] : Vector3i.zero; } }
    public void AddDroppedBackpack(int _entityId, Vector3i _pos) { backpacksByID[_entityId] = _pos; }
    public void AddPlayerToACL(PlatformUserIdentifierAbs _id) { ACL.Add(_id); }
    public void RemovePlayerFromACL(PlatformUserIdentifierAbs _id) { ACL.Remove(_id); }
    public void SetBedroll(Vector3i _pos) { HasBedrollPos = true; BedrollPos = _pos; }
}

/// <summary>Ally relations between users (kept both ways).</summary>
public class PlayerAllies
{
    private readonly PersistentPlayerList owner;
    internal PlayerAllies(PersistentPlayerList _owner) { owner = _owner; }
    public IEnumerable<PlatformUserIdentifierAbs> EnumerateAllies(PlatformUserIdentifierAbs _userId)
    {
        var ppd = _userId == null ? null : owner.GetPlayerData(_userId);
        return ppd == null ? new PlatformUserIdentifierAbs[0] : new List<PlatformUserIdentifierAbs>(ppd.ACL);
    }
}

public class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();
    private readonly Dictionary<Vector3i, PersistentPlayerData> lpBlockMap = new Dictionary<Vector3i, PersistentPlayerData>();
    public readonly PlayerAllies Allies;
    public PersistentPlayerList() { Allies = new PlayerAllies(this); }

    public PersistentPlayerData GetPlayerData(PlatformUserIdentifierAbs _userIdentifier)
    {
        if (_userIdentifier == null) return null;
        if (Players.TryGetValue(_userIdentifier, out var d)) return d;
        foreach (var p in Players.Values) if (p.NativeId == _userIdentifier) return p;
        return null;
    }
    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        foreach (var p in Players.Values) if (p.EntityId == _entityId) return p;
        return null;
    }
    public PersistentPlayerData CreatePlayerData(PlatformUserIdentifierAbs _primaryId, PlatformUserIdentifierAbs _nativeId, string _playerName)
    {
        var d = GetPlayerData(_primaryId);
        if (d == null) { d = new PersistentPlayerData(_primaryId, _nativeId, _playerName); Players[_primaryId] = d; }
        d.PlayerName = new AuthoredText(_playerName, d.PrimaryId);
        return d;
    }
    public PersistentPlayerData GetLandProtectionBlockOwner(Vector3i _blockPos) => lpBlockMap.TryGetValue(_blockPos, out var d) ? d : null;
    public void PlaceLandProtectionBlock(Vector3i _blockPos, PlatformUserIdentifierAbs _owner)
    {
        var d = GetPlayerData(_owner);
        if (d == null) return;
        RemoveLandProtectionBlock(_blockPos);
        d.LPBlocks.Add(_blockPos);
        lpBlockMap[_blockPos] = d;
        // Claims beyond the allowed count drop the oldest.
        int max = GameStats.GetInt(EnumGameStats.LandClaimCount);
        while (max > 0 && d.LPBlocks.Count > max) { lpBlockMap.Remove(d.LPBlocks[0]); d.LPBlocks.RemoveAt(0); }
    }
    public void RemoveLandProtectionBlock(Vector3i _blockPos)
    {
        if (lpBlockMap.TryGetValue(_blockPos, out var d)) { d.LPBlocks.Remove(_blockPos); lpBlockMap.Remove(_blockPos); }
    }

    /// <summary>Writes the list as text lines (one player, then one line per claim).</summary>
    public void Write(string _path)
    {
        var lines = new List<string>();
        foreach (var p in Players.Values)
        {
            lines.Add("P\t" + p.PrimaryId.CombinedString + "\t" + p.NativeId?.CombinedString + "\t" + p.PlayerName + "\t" + p.EntityId + "\t" + (p.HasBedrollPos ? p.BedrollPos.ToString() : ""));
            foreach (var lp in p.LPBlocks) lines.Add("L\t" + lp);
            foreach (var a in p.ACL) lines.Add("A\t" + a.CombinedString);
        }
        System.IO.File.WriteAllLines(_path, lines);
    }
    public static PersistentPlayerList Read(string _path)
    {
        var list = new PersistentPlayerList();
        if (!System.IO.File.Exists(_path)) return list;
        PersistentPlayerData cur = null;
        foreach (var line in System.IO.File.ReadAllLines(_path))
        {
            var f = line.Split('\t');
            if (f[0] == "P")
            {
                cur = list.CreatePlayerData(PlatformUserIdentifierAbs.FromCombinedString(f[1]), PlatformUserIdentifierAbs.FromCombinedString(f[2], false), f[3]);
                cur.EntityId = int.Parse(f[4]);
                if (f.Length > 5 && f[5].Length > 0) cur.SetBedroll(Vector3i.Parse(f[5]));
            }
            else if (f[0] == "L" && cur != null) { var pos = Vector3i.Parse(f[1]); cur.LPBlocks.Add(pos); list.lpBlockMap[pos] = cur; }
            else if (f[0] == "A" && cur != null) cur.ACL.Add(PlatformUserIdentifierAbs.FromCombinedString(f[1]));
        }
        return list;
    }
}

public class Party
{
    public const int MaxPartySize = 8;
    private static int nextPartyId = 1;
    public int PartyID = nextPartyId++;
    public readonly List<EntityPlayer> MemberList = new List<EntityPlayer>();
    public EntityPlayer Leader => MemberList.Count > 0 ? MemberList[0] : null;
    public bool IsFull() => MemberList.Count >= MaxPartySize;
    public void AddPlayer(EntityPlayer _p) { if (!MemberList.Contains(_p)) { MemberList.Add(_p); _p.Party = this; } }
    public void RemovePlayer(EntityPlayer _p) { MemberList.Remove(_p); if (_p.Party == this) _p.Party = null; }

    /// <summary>The invited player joins the inviter's party (a new one when the inviter has none).</summary>
    public static void ServerHandleAcceptInvite(EntityPlayer _invitedBy, EntityPlayer _invitedEntity)
    {
        if (_invitedBy == null || _invitedEntity == null) return;
        var party = _invitedBy.Party;
        if (party == null) { party = new Party(); party.AddPlayer(_invitedBy); }
        if (party.IsFull()) return;
        _invitedEntity.Party?.RemovePlayer(_invitedEntity);
        party.AddPlayer(_invitedEntity);
    }
}
