// Stand-in for the game server: mod loading (IModApi, Mod, ModManager) and the ModEvents the host raises.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Path;
    public string Name;
    public string DisplayName;
    public string Version;
    public string Description;
    public string Author;
    public string FolderName => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path.TrimEnd('/', '\\'));
}

public static class ModManager
{
    private static readonly List<Mod> Loaded = new List<Mod>();

    /// <summary>Called by the host when it loads a mod.</summary>
    public static void AddLoadedMod(Mod mod) { lock (Loaded) if (!Loaded.Contains(mod)) Loaded.Add(mod); }
    public static List<Mod> GetLoadedMods() { lock (Loaded) return new List<Mod>(Loaded); }
    /// <summary>
    /// The _onlyLoaded flag is ignored, so every lookup sees only mods the host passed to
    /// AddLoadedMod. It returns the first exact Name match, or null.
    /// </summary>
    public static Mod GetMod(string name, bool _onlyLoaded = false) { lock (Loaded) return Loaded.Find(m => m.Name == name); }
}

public static class ModEvents
{
    public enum EModEventResult { Continue, StopHandlers, StopHandlersAndVanilla }

    public delegate void ModEventHandlerDelegate<T>(ref T _data);
    public delegate EModEventResult ModEventInterruptibleHandlerDelegate<T>(ref T _data);

    /// <summary>An event whose handlers return nothing; all of them run.</summary>
    public class ModEvent<T>
    {
        private readonly List<ModEventHandlerDelegate<T>> handlers = new List<ModEventHandlerDelegate<T>>();
        public void RegisterHandler(ModEventHandlerDelegate<T> _handlerFunc) { lock (handlers) handlers.Add(_handlerFunc); }
        public void UnregisterHandler(ModEventHandlerDelegate<T> _handlerFunc) { lock (handlers) handlers.Remove(_handlerFunc); }
        public void Invoke(ref T _data)
        {
            ModEventHandlerDelegate<T>[] list;
            lock (handlers) list = handlers.ToArray();
            foreach (var h in list)
            {
                try { h(ref _data); }
                catch (Exception e) { Log.Error("[MODS] Error in event handler " + h.Method.DeclaringType + "." + h.Method.Name + ": " + e.Message); Log.Exception(e); }
            }
        }
    }

    /// <summary>An event whose handlers may stop the rest (and the game's own handling).</summary>
    public class ModEventInterruptible<T>
    {
        private readonly List<ModEventInterruptibleHandlerDelegate<T>> handlers = new List<ModEventInterruptibleHandlerDelegate<T>>();
        public void RegisterHandler(ModEventInterruptibleHandlerDelegate<T> _handlerFunc) { lock (handlers) handlers.Add(_handlerFunc); }
        public void UnregisterHandler(ModEventInterruptibleHandlerDelegate<T> _handlerFunc) { lock (handlers) handlers.Remove(_handlerFunc); }
        /// <summary>Returns Continue, or the result of the handler that stopped the chain.</summary>
        public EModEventResult Invoke(ref T _data)
        {
            ModEventInterruptibleHandlerDelegate<T>[] list;
            lock (handlers) list = handlers.ToArray();
            foreach (var h in list)
            {
                EModEventResult r;
                try { r = h(ref _data); }
                catch (Exception e) { Log.Error("[MODS] Error in event handler " + h.Method.DeclaringType + "." + h.Method.Name + ": " + e.Message); Log.Exception(e); continue; }
                // The first handler that returns something other than Continue ends the chain, and
                // its result is returned. A handler that throws is logged and counts as Continue.
                if (r != EModEventResult.Continue) return r;
            }
            return EModEventResult.Continue;
        }
    }

    public struct SGameStartDoneData { }
    public struct SGameUpdateData { }
    public struct SWorldShuttingDownData { }
    public struct SGameShutdownData { }

    public struct SPlayerLoginData
    {
        public ClientInfo ClientInfo;
        public string CompatibilityVersion;
        public string CustomMessage;
        public SPlayerLoginData(ClientInfo _clientInfo, string _compatibilityVersion) { ClientInfo = _clientInfo; CompatibilityVersion = _compatibilityVersion; CustomMessage = null; }
    }

    public struct SPlayerJoinedGameData
    {
        public ClientInfo ClientInfo;
        public SPlayerJoinedGameData(ClientInfo _clientInfo) { ClientInfo = _clientInfo; }
    }

    public struct SPlayerSpawnedInWorldData
    {
        public ClientInfo ClientInfo;
        public bool IsLocalPlayer;
        public int EntityId;
        public RespawnType RespawnType;
        public Vector3i Position;
        public SPlayerSpawnedInWorldData(ClientInfo _clientInfo, bool _isLocalPlayer, int _entityId, RespawnType _respawnType, Vector3i _position)
        { ClientInfo = _clientInfo; IsLocalPlayer = _isLocalPlayer; EntityId = _entityId; RespawnType = _respawnType; Position = _position; }
    }

    public struct SPlayerDisconnectedData
    {
        public ClientInfo ClientInfo;
        public bool GameShuttingDown;
        public SPlayerDisconnectedData(ClientInfo _clientInfo, bool _gameShuttingDown) { ClientInfo = _clientInfo; GameShuttingDown = _gameShuttingDown; }
    }

    public struct SEntityKilledData
    {
        public Entity KilledEntitiy;
        public Entity KillingEntity;
        public SEntityKilledData(Entity _killedEntity, Entity _killingEntity) { KilledEntitiy = _killedEntity; KillingEntity = _killingEntity; }
    }

    public struct SGameMessageData
    {
        public ClientInfo ClientInfo;
        public EnumGameMessages MessageType;
        public string MainName;
        public string SecondaryName;
        public SGameMessageData(ClientInfo _clientInfo, EnumGameMessages _messageType, string _mainName, string _secondaryName)
        { ClientInfo = _clientInfo; MessageType = _messageType; MainName = _mainName; SecondaryName = _secondaryName; }
    }

    public struct SChatMessageData
    {
        public ClientInfo ClientInfo;
        public EChatType ChatType;
        public int SenderEntityId;
        public string Message;
        public string MainName;
        public List<int> RecipientEntityIds;
        public SChatMessageData(ClientInfo _clientInfo, EChatType _chatType, int _senderEntityId, string _message, string _mainName, List<int> _recipientEntityIds)
        { ClientInfo = _clientInfo; ChatType = _chatType; SenderEntityId = _senderEntityId; Message = _message; MainName = _mainName; RecipientEntityIds = _recipientEntityIds; }
    }

    public static readonly ModEvent<SGameStartDoneData> GameStartDone = new ModEvent<SGameStartDoneData>();
    public static readonly ModEvent<SGameUpdateData> GameUpdate = new ModEvent<SGameUpdateData>();
    public static readonly ModEvent<SWorldShuttingDownData> WorldShuttingDown = new ModEvent<SWorldShuttingDownData>();
    public static readonly ModEvent<SGameShutdownData> GameShutdown = new ModEvent<SGameShutdownData>();
    public static readonly ModEventInterruptible<SPlayerLoginData> PlayerLogin = new ModEventInterruptible<SPlayerLoginData>();
    public static readonly ModEvent<SPlayerJoinedGameData> PlayerJoinedGame = new ModEvent<SPlayerJoinedGameData>();
    public static readonly ModEvent<SPlayerSpawnedInWorldData> PlayerSpawnedInWorld = new ModEvent<SPlayerSpawnedInWorldData>();
    public static readonly ModEvent<SPlayerDisconnectedData> PlayerDisconnected = new ModEvent<SPlayerDisconnectedData>();
    public static readonly ModEvent<SEntityKilledData> EntityKilled = new ModEvent<SEntityKilledData>();
    public static readonly ModEventInterruptible<SGameMessageData> GameMessage = new ModEventInterruptible<SGameMessageData>();
    public static readonly ModEventInterruptible<SChatMessageData> ChatMessage = new ModEventInterruptible<SChatMessageData>();
}

public enum EnumGameMessages { EntityWasKilled, JoinedGame, LeftGame }

public static class ThreadManager
{
    public delegate void MainThreadTaskFunctionDelegate(object _parameter);

    private struct Task { public string Name; public MainThreadTaskFunctionDelegate Func; public object Parameter; }
    private static readonly Queue<Task> Queue = new Queue<Task>();
    private static readonly MonoBehaviour Runner = new MonoBehaviour();

    /// <summary>Thread id of the host's main loop; set by the host.</summary>
    public static int MainThreadId = -1;
    public static bool IsMainThread() => System.Threading.Thread.CurrentThread.ManagedThreadId == MainThreadId;

    public static void AddSingleTaskMainThread(string _name, MainThreadTaskFunctionDelegate _func, object _parameter = null)
    {
        lock (Queue) Queue.Enqueue(new Task { Name = _name, Func = _func, Parameter = _parameter });
    }

    public static Coroutine StartCoroutine(System.Collections.IEnumerator _e) => Runner.StartCoroutine(_e);
    public static void StopCoroutine(Coroutine _coroutine) => Runner.StopCoroutine(_coroutine);

    /// <summary>Drained by the host on its main thread once per tick: queued tasks, then one coroutine step.</summary>
    public static int RunMainThreadTasks()
    {
        int n = 0;
        while (true)
        {
            Task t;
            lock (Queue) { if (Queue.Count == 0) break; t = Queue.Dequeue(); }
            try { t.Func(t.Parameter); } catch (Exception e) { Log.Error("Main thread task '" + t.Name + "' failed: " + e.Message); Log.Exception(e); }
            n++;
        }
        MonoBehaviour.Step();
        // Unity's Time.frameCount is read-only and advanced by the engine. Here each
        // RunMainThreadTasks call adds one, so it counts host ticks.
        Time.frameCount++;
        return n;
    }

    public static int PendingTaskCount { get { lock (Queue) return Queue.Count; } }
}
