// Stand-in of the game server program: the host that makes the stand-in world in a data folder, loads the agent
// as the game loads a mod, runs the main loop on its main thread, runs console lines and acts as a few players.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using UnityEngine;

namespace CylaLix.ServerStandIn
{
    /// <summary>
    /// The game server's part, callable from the program's stdin loop and from tests. Call every member on the
    /// thread that called <see cref="Boot"/>: that thread is the server's main thread. The game loads a mod once
    /// per process, so one host boots per process.
    /// </summary>
    public sealed class ServerHost
    {
        /// <summary>The mod folder's name under Mods/.</summary>
        public const string ModName = "CylaLix";
        /// <summary>The agent build files the mod folder gets.</summary>
        public static readonly string[] AgentFiles = { "CylaLix.dll", "CylaLix.Protocol.dll", "ModInfo.xml", "0Harmony.dll", "Newtonsoft.Json.dll" };
        /// <summary>Time between two ticks of the main loop.</summary>
        public const int TickMilliseconds = 50;

        private static ServerHost booted;
        /// <summary>The host booted in this process, or null.</summary>
        public static ServerHost Current => booted;

        public string DataFolder { get; private set; }
        public string UserDataFolder { get; private set; }
        public string SaveFolder { get; private set; }
        public string ModFolder { get; private set; }
        /// <summary>The loaded mods' IModApi instances, in load order.</summary>
        public readonly List<IModApi> Mods = new List<IModApi>();
        /// <summary>The server has shut down (quit line, Shutdown, or the console's shutdown command).</summary>
        public bool IsShutDown => GameManager.Instance?.IsQuitting == true || SdtdConsole.Instance?.ShutdownRequested == true;

        private readonly Stopwatch clock = new Stopwatch();
        private readonly Dictionary<ClientInfo, int> seenPackages = new Dictionary<ClientInfo, int>();

        /// <summary>
        /// Starts the server in <paramref name="dataFolder"/>: folders, the game prefs from the server config file
        /// (when given), the mod folder with the agent build from <paramref name="agentBuildDir"/> (default: the
        /// <c>Agent</c> folder beside this program, else this program's own folder), the mods' InitMod, the world
        /// with its saves and POI list (<c>Data/Worlds/&lt;world&gt;/prefabs.xml</c>, prefab files in <c>Data/Prefabs</c>),
        /// the console's commands, then GameStartDone.
        /// </summary>
        public void Boot(string dataFolder, string agentBuildDir = null, string serverConfigFile = null)
        {
            if (booted != null) throw new InvalidOperationException("A server already booted in this process.");
            booted = this;
            ThreadManager.MainThreadId = Thread.CurrentThread.ManagedThreadId;

            if (!string.IsNullOrEmpty(serverConfigFile)) LoadServerConfig(serverConfigFile);

            DataFolder = Path.GetFullPath(dataFolder);
            UserDataFolder = Path.Combine(DataFolder, "UserData");
            GameIO.UserDataDir = UserDataFolder;
            GameIO.SaveGameRoot = Path.Combine(UserDataFolder, "Saves");
            SaveFolder = GameIO.GetSaveGameDir();
            Directory.CreateDirectory(SaveFolder);
            Directory.CreateDirectory(GameIO.GetPlayerDataDir());
            // The game's own prefab and world folders; the world's folder holds its POI list.
            PathAbstractions.GameDataPrefabsDir = Path.Combine(DataFolder, "Data", "Prefabs");
            PathAbstractions.GameDataWorldsDir = Path.Combine(DataFolder, "Data", "Worlds");
            Directory.CreateDirectory(Path.Combine(PathAbstractions.GameDataWorldsDir, GamePrefs.GetString(EnumGamePrefs.GameWorld)));

            ModFolder = Path.Combine(DataFolder, "Mods", ModName);
            Directory.CreateDirectory(ModFolder);
            string source = AgentBuildDir(agentBuildDir);
            foreach (var f in AgentFiles)
            {
                string from = Path.Combine(source, f), to = Path.Combine(ModFolder, f);
                if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.Ordinal)) File.Copy(from, to, true);
            }
            Log.Out("Data folder: " + DataFolder + ", agent build: " + source);

            // The game objects that exist before the world loads.
            ConnectionManager.Instance = new ConnectionManager();
            SdtdConsole.Instance = new SdtdConsole();
            GameManager.Instance = new GameManager(null);

            LoadMods(Path.Combine(DataFolder, "Mods"));

            // The world and its saves.
            var gm = GameManager.Instance;
            gm.World = new World(GamePrefs.GetString(EnumGamePrefs.GameWorld));
            gm.persistentPlayers = PersistentPlayerList.Read(Path.Combine(SaveFolder, "players.txt"));
            WorldStore.Load(gm.World, Path.Combine(SaveFolder, "blocks.txt"));
            gm.GetDynamicPrefabDecorator().Load(PathAbstractions.WorldsSearchPaths.GetLocation(GamePrefs.GetString(EnumGamePrefs.GameWorld)).FullPath);
            VehicleManager.Instance.Load(Path.Combine(SaveFolder, "vehicles.txt"));
            VehicleManager.Instance.LogVehicles(true);
            SdtdConsole.Instance.ScanAssemblies();
            gm.gameStateManagerStarted = true;
            Log.Out("World " + GamePrefs.GetString(EnumGamePrefs.GameWorld) + " / " + GamePrefs.GetString(EnumGamePrefs.GameName) + " loaded, saves in " + SaveFolder);

            var start = new ModEvents.SGameStartDoneData();
            ModEvents.GameStartDone.Invoke(ref start);
            Log.Out("GameServer.Init successful");
            clock.Start();
        }

        /// <summary>The folder holding the agent build files.</summary>
        internal static string AgentBuildDir(string given)
        {
            if (!string.IsNullOrEmpty(given)) return Path.GetFullPath(given);
            string beside = Path.Combine(AppContext.BaseDirectory, "Agent");
            if (File.Exists(Path.Combine(beside, AgentFiles[0]))) return beside;
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, AgentFiles[0]))) return AppContext.BaseDirectory;
            throw new FileNotFoundException("No agent build found (give its folder with --agent <dir>).", Path.Combine(beside, AgentFiles[0]));
        }

        /// <summary>Reads the &lt;property name value&gt; lines of a server config file into the game prefs.</summary>
        private static void LoadServerConfig(string path)
        {
            foreach (var e in XDocument.Load(path).Descendants("property"))
            {
                if (!Enum.TryParse((string)e.Attribute("name"), out EnumGamePrefs pref)) continue;
                string value = (string)e.Attribute("value") ?? "";
                object old = GamePrefs.GetObject(pref);
                if (old is int) { if (int.TryParse(value, out int i)) GamePrefs.Set(pref, i); }
                else if (old is bool) { if (bool.TryParse(value, out bool b)) GamePrefs.Set(pref, b); }
                else GamePrefs.Set(pref, value);
            }
            Log.Out("Server config loaded: " + path);
        }

        /// <summary>
        /// Loads each mod folder with a ModInfo.xml: every dll in it, then each IModApi implementation's
        /// InitMod(mod) on this (the main) thread.
        /// </summary>
        private void LoadMods(string modsFolder)
        {
            foreach (var dir in Directory.GetDirectories(modsFolder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string info = Path.Combine(dir, "ModInfo.xml");
                if (!File.Exists(info)) continue;
                var doc = XDocument.Load(info);
                string Value(string name) => (string)doc.Descendants(name).FirstOrDefault()?.Attribute("value");
                var mod = new Mod { Path = dir, Name = Value("Name"), DisplayName = Value("DisplayName"), Version = Value("Version"), Description = Value("Description"), Author = Value("Author") };
                Log.Out("[MODS] Loading mod " + mod.Name + " " + mod.Version + " from " + dir);
                var assemblies = new List<Assembly>();
                foreach (var dll in Directory.GetFiles(dir, "*.dll").OrderBy(d => d, StringComparer.Ordinal))
                    assemblies.Add(Assembly.LoadFrom(dll));
                ModManager.AddLoadedMod(mod);
                foreach (var asm in assemblies)
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types.Where(t => typeof(IModApi).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    {
                        var api = (IModApi)Activator.CreateInstance(t);
                        // The main thread has no synchronization context, as on a plain server main loop:
                        // work sent to it goes through the main-thread task queue that Tick drains.
                        var context = SynchronizationContext.Current;
                        SynchronizationContext.SetSynchronizationContext(null);
                        try { api.InitMod(mod); }
                        catch (Exception e) { Log.Error("[MODS] Failed initializing mod " + mod.Name + ": " + e.Message); Log.Exception(e); }
                        finally { SynchronizationContext.SetSynchronizationContext(context); }
                        Mods.Add(api);
                        Log.Out("[MODS] Initialized code in mod '" + mod.Name + "' from " + t.FullName);
                    }
                }
            }
        }

        // ---- main loop ----

        /// <summary>One frame of the main loop: GameUpdate, then the main-thread tasks.</summary>
        public void Tick()
        {
            if (IsShutDown) return;
            float dt = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            GameManager.Instance.Tick(Math.Max(dt, 0.001f));
        }

        /// <summary>Ticks the main loop (one frame each <see cref="TickMilliseconds"/>) until the condition holds or
        /// the time is up; returns whether it held.</summary>
        public bool RunUntil(Func<bool> done, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                Tick();
                if (done()) return true;
                if (watch.Elapsed >= timeout || IsShutDown) return false;
                Thread.Sleep(TickMilliseconds);
            }
        }

        /// <summary>Server shutdown: WorldShuttingDown, saves, players disconnected, GameShutdown.</summary>
        public void Shutdown()
        {
            GameManager.Instance.OnApplicationQuit();
        }

        // ---- console ----

        /// <summary>Runs a line through the server console; returns what the command printed.</summary>
        public List<string> Console(string line) => SdtdConsole.Instance.ExecuteSync(line, null);

        // ---- stand-in players ----

        /// <summary>The online client of that player name, or null.</summary>
        public ClientInfo Client(string name)
            => ConnectionManager.Instance.Clients.List.FirstOrDefault(c => string.Equals(c.playerName, name, StringComparison.OrdinalIgnoreCase));

        public EntityPlayer Player(string name)
        {
            var ci = Client(name);
            return ci == null ? null : GameManager.Instance.World.GetEntity(ci.entityId) as EntityPlayer;
        }

        /// <summary>The player's client connects: login (the handlers may refuse), joined, spawned. Returns the
        /// client, or null with the refusal reason. The same name always has the same user ids.</summary>
        public ClientInfo Join(string name, out string rejectReason)
        {
            uint h = 2166136261;
            foreach (char c in name.ToLowerInvariant()) { h ^= c; h *= 16777619; }
            var platformId = new PlatformUserIdentifierAbs("Steam", "76561198" + (h % 1000000000u).ToString("D9"));
            var crossId = new PlatformUserIdentifierAbs("EOS", "0002" + h.ToString("x8") + (h * 2654435761u).ToString("x8") + (h ^ 0x5bd1e995u).ToString("x8") + "0000");
            var world = GameManager.Instance.World;
            var spawn = new Vector3(0f, world.GetHeight(0, 0) + 1, 0f);
            return GameManager.Instance.PlayerLogin(name, platformId, crossId, spawn, out rejectReason);
        }

        public ClientInfo Join(string name) => Join(name, out _);

        /// <summary>The player types a chat line: its client sends it to the server's chat path.</summary>
        public void Chat(string name, string text)
        {
            var ci = Need(name);
            var package = NetPackageManager.GetPackage<NetPackageChat>().Setup(EChatType.Global, ci.entityId, text, null, EMessageSender.Player, GeneratedTextManager.BbCodeSupportMode.Supported);
            package.Sender = ci;
            package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
        }

        public void Move(string name, float x, float y, float z) => GameManager.Instance.MovePlayer(Need(name), new Vector3(x, y, z));

        /// <summary>The player takes a fatal hit through the game's damage path; returns whether it died.</summary>
        public bool Die(string name)
        {
            var p = Player(name) ?? throw new ArgumentException("No player entity for " + name);
            p.DamageEntity(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.None), Math.Max(1, p.Health), false);
            return p.IsDead();
        }

        /// <summary>A dead player's client asks to respawn where it is.</summary>
        public void Respawn(string name)
        {
            var p = Player(name) ?? throw new ArgumentException("No player entity for " + name);
            GameManager.Instance.RespawnPlayer(Need(name), p.position, RespawnType.Died);
        }

        /// <summary>The player kills a new entity of that class beside it with one melee hit; returns the entity.</summary>
        public Entity Kill(string name, string entityClass)
        {
            var p = Player(name) ?? throw new ArgumentException("No player entity for " + name);
            var e = EntityFactory.CreateEntity(EntityClass.FromString(entityClass), p.position + new Vector3(1f, 0f, 0f)) as EntityAlive
                ?? throw new ArgumentException("No living entity class " + entityClass);
            GameManager.Instance.World.SpawnEntityInWorld(e);
            e.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Melee, p.entityId), Math.Max(1, e.Health), false);
            return e;
        }

        /// <summary>Sets the world clock to that day, hour and minute, as an admin's settime does.</summary>
        public void SetTime(int day, int hour, int minute)
            => GameManager.Instance.World.worldTime = GameUtils.DaysToWorldTime(day) + (ulong)(hour * 1000 + minute * 1000 / 60);

        /// <summary>The player's client disconnects.</summary>
        public void Leave(string name) => ConnectionManager.Instance.DisconnectClient(Need(name), false, true);

        /// <summary>The player's client places a block through the server's block change path (the claim and placement
        /// hooks may refuse it); a placed block with a tile entity gets its storage, owned by the placer, as a placed
        /// crate does. Returns whether the block is there.</summary>
        public bool Place(string name, Vector3i pos, string block)
        {
            var ci = Need(name);
            var bv = Block.GetBlockValue(block);
            if (bv.isair) throw new ArgumentException("No block named " + block);
            var package = NetPackageManager.GetPackage<NetPackageSetBlock>().Setup(new List<BlockChangeInfo> { new BlockChangeInfo(pos, bv) { changedByEntityId = ci.entityId } }, ci.InternalId);
            package.Sender = ci;
            var world = GameManager.Instance.World;
            package.ProcessPackage(world, GameManager.Instance);
            if (world.GetBlock(pos).type != bv.type) return false;
            if (bv.Block.HasTileEntity && world.GetTileEntity(pos) == null) world.AddTileEntity(pos, TileEntityComposite.CreateStorage(pos, bv, ci.InternalId));
            return true;
        }

        /// <summary>The player hits the block at the position; returns the damage dealt.</summary>
        public int DamageBlock(string name, Vector3i pos, int points)
        {
            int by = NeedPlayer(name).entityId;
            var world = GameManager.Instance.World;
            var bv = world.GetBlock(pos);
            if (bv.isair) throw new ArgumentException("No block at " + pos);
            return bv.Block.DamageBlock(world, 0, pos, bv, points, by);
        }

        /// <summary>The player hits a player (by name) or a living entity (by id) through the game's damage path;
        /// returns the damage dealt.</summary>
        public int Hit(string name, string target, int points)
        {
            int by = NeedPlayer(name).entityId;
            var victim = ((Entity)Player(target) ?? (int.TryParse(target, out int id) ? GameManager.Instance.World.GetEntity(id) : null)) as EntityAlive
                ?? throw new ArgumentException("No player or living entity " + target);
            return victim.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Melee, by), points, false);
        }

        /// <summary>An explosion at the position, set off by the player or (name null) by no one, damages the blocks in its radius.</summary>
        public void Explode(Vector3i pos, float radius, int damage, string name = null)
        {
            int by = name == null ? -1 : NeedPlayer(name).entityId;
            new Explosion(GameManager.Instance.World, new Vector3(pos.x, pos.y, pos.z), radius, damage).AttackBlocks(by, null);
        }

        /// <summary>The player places a storage chest at the position holding the stacks; returns whether it was placed.</summary>
        public bool PlaceCrate(string name, Vector3i pos, IList<(string item, int count)> stacks)
        {
            if (!Place(name, pos, "chest")) return false;
            var storage = Storage(pos).GetFeature<TEFeatureStorage>();
            for (int i = 0; i < stacks.Count; i++) storage.UpdateSlot(i, new ItemStack(Item(stacks[i].item), stacks[i].count));
            return true;
        }

        /// <summary>The player opens the storage at the position (the server's lock request); returns whether it opened.</summary>
        public bool Open(string name, Vector3i pos) => Storage(pos).TryLockServer(NeedPlayer(name).entityId, null);

        /// <summary>The player closes the storage at the position.</summary>
        public void Close(string name, Vector3i pos) => Storage(pos).UnlockServer(NeedPlayer(name).entityId);

        /// <summary>The player's client, with the storage open, sends it back with the slot holding the stack (count 0 empties it).</summary>
        public void Store(string name, Vector3i pos, int slot, string item, int count)
        {
            var ci = Need(name);
            var te = Storage(pos);
            var slots = ItemStack.Clone(te.GetFeature<TEFeatureStorage>().GetSlots());
            var copy = TileEntityComposite.CreateStorage(pos, te.blockValue, null, slots.Length);
            copy.GetFeature<TEFeatureStorage>().SetSlots(slots);
            copy.GetFeature<TEFeatureStorage>().UpdateSlot(slot, count > 0 ? new ItemStack(Item(item), count) : ItemStack.Empty);
            using var ms = new MemoryStream();
            var bw = new PooledBinaryWriter();
            bw.SetBaseStream(ms);
            copy.write(bw, StreamModeWrite.ToServer);
            bw.Flush();
            var package = NetPackageManager.GetPackage<NetPackageTileEntity>().Setup(te, ms.ToArray());
            package.Sender = ci;
            package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
        }

        /// <summary>The player's client drops the stack at the player's feet; returns the item entity's id.</summary>
        public int Drop(string name, string item, int count)
        {
            var ci = Need(name);
            var world = GameManager.Instance.World;
            var package = NetPackageManager.GetPackage<NetPackageItemDrop>().Setup(new ItemStack(Item(item), count), NeedPlayer(name).position, Vector3.zero, ci.entityId, 60f);
            package.Sender = ci;
            package.ProcessPackage(world, GameManager.Instance);
            return world.Entities.list.OfType<EntityItem>().Last(e => e.belongsPlayerId == ci.entityId).entityId;
        }

        /// <summary>The player's client collects the item entity.</summary>
        public void Pickup(string name, int itemEntityId)
        {
            var ci = Need(name);
            var package = NetPackageManager.GetPackage<NetPackageEntityCollect>().Setup(itemEntityId, ci.entityId);
            package.Sender = ci;
            package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
        }

        /// <summary>The player's client puts the stack (of that quality and wear, when given) into the first free bag
        /// slot, or into belt slot 0 held in hand, and sends its inventory and player data.</summary>
        public void GiveItem(string name, string item, int count, bool hold, int? quality = null, float? wear = null)
        {
            var ci = Need(name);
            var p = NeedPlayer(name);
            var value = Item(item);
            if (quality.HasValue) value.Quality = (ushort)quality.Value;
            if (wear.HasValue) value.UseTimes = wear.Value;
            var package = NetPackageManager.GetPackage<NetPackagePlayerInventory>();
            var slots = ItemStack.Clone(hold ? p.inventory.GetSlots() : p.bag.GetSlots());
            int slot = hold ? 0 : Array.FindIndex(slots, s => s == null || s.IsEmpty());
            if (slot < 0) throw new ArgumentException(name + "'s bag is full");
            slots[slot] = new ItemStack(value, count);
            if (hold) package.toolbelt = slots; else package.bag = slots;
            package.Sender = ci;
            package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            if (hold) p.inventory.SetHoldingItemIdx(0);
            ci.latestPlayerData?.FromPlayer(p);
        }

        /// <summary>The player's client reports its ping.</summary>
        public void Ping(string name, int milliseconds) => Need(name).ping = milliseconds;

        /// <summary>Sets the player's permission level in the game's admin list; a negative level takes the player off it.</summary>
        public void SetPermission(string name, int level)
        {
            var id = Need(name).PlatformId;
            if (level < 0) GameManager.Instance.adminTools.Users.RemoveUser(id);
            else GameManager.Instance.adminTools.Users.AddUser(id, level);
        }

        /// <summary>The game checks the support of the blocks in the box, as after a change there: those left without
        /// support fall. Returns how many fell.</summary>
        public int Fall(Vector3i from, Vector3i to)
        {
            var world = GameManager.Instance.World;
            int before = world.FallingBlocks.Count;
            var calculator = new StabilityCalculator();
            calculator.Init(world);
            for (int x = Math.Min(from.x, to.x); x <= Math.Max(from.x, to.x); x++)
                for (int y = Math.Min(from.y, to.y); y <= Math.Max(from.y, to.y); y++)
                    for (int z = Math.Min(from.z, to.z); z <= Math.Max(from.z, to.z); z++)
                        if (!world.GetBlock(new Vector3i(x, y, z)).isair) calculator.BlockPlacedAt(new Vector3i(x, y, z), false);
            calculator.Cleanup();
            return world.FallingBlocks.Count - before;
        }

        /// <summary>What the server sent the player's client since the last call.</summary>
        public List<NetPackage> Received(string name) => Received(Need(name));

        public List<NetPackage> Received(ClientInfo ci)
        {
            lock (ci.network.Sent)
            {
                seenPackages.TryGetValue(ci, out int seen);
                var fresh = ci.network.Sent.Skip(seen).ToList();
                seenPackages[ci] = ci.network.Sent.Count;
                return fresh;
            }
        }

        private ClientInfo Need(string name) => Client(name) ?? throw new ArgumentException("No player online named " + name);

        private EntityPlayer NeedPlayer(string name) => Player(name) ?? throw new ArgumentException("No player entity for " + name);

        private static TileEntityComposite Storage(Vector3i pos)
            => GameManager.Instance.World.GetTileEntity(pos) as TileEntityComposite ?? throw new ArgumentException("No storage at " + pos);

        private static ItemValue Item(string name)
        {
            var value = ItemClass.GetItem(name);
            return value.IsEmpty() ? throw new ArgumentException("No item named " + name) : value;
        }

        // ---- input lines ----

        /// <summary>
        /// One input line: <c>join|chat|move|die|respawn|leave|kill</c> act as a player, <c>place|damage|hit|crate|open|close|store|drop|pickup|bag|hold|ping|admin</c>
        /// act as a player in the world, <c>explode</c> and <c>fall</c> act on blocks, <c>settime day hour minute</c>
        /// sets the clock, <c>quit</c> shuts down, any
        /// other line runs through the console. Returns the lines to show.
        /// </summary>
        public List<string> HandleLine(string line)
        {
            var output = new List<string>();
            string trimmed = (line ?? "").Trim();
            if (trimmed.Length == 0) return output;
            var parts = trimmed.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToLowerInvariant();
            var args = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int Int(int i) => int.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture);
            float Float(int i) => float.Parse(args[i], System.Globalization.CultureInfo.InvariantCulture);
            Vector3i At(int i) => new Vector3i(Int(i), Int(i + 1), Int(i + 2));
            try
            {
                switch (verb)
                {
                    case "quit":
                        Shutdown();
                        return output;
                    case "join" when parts.Length == 2:
                        var ci = Join(parts[1], out string reason);
                        output.Add(ci != null ? parts[1] + " joined as entity " + ci.entityId + " (" + ci.PlatformId + ", " + ci.CrossplatformId + ")" : parts[1] + " was refused: " + reason);
                        return output;
                    case "chat" when parts.Length == 3:
                        Chat(parts[1], parts[2]);
                        return output;
                    case "move" when parts.Length == 3:
                        var xyz = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (xyz.Length != 3) break;
                        Move(parts[1], float.Parse(xyz[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xyz[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xyz[2], System.Globalization.CultureInfo.InvariantCulture));
                        output.Add(parts[1] + " is at " + Player(parts[1])?.position);
                        return output;
                    case "die" when parts.Length == 2:
                        output.Add(Die(parts[1]) ? parts[1] + " died" : parts[1] + " did not die");
                        return output;
                    case "respawn" when parts.Length == 2:
                        Respawn(parts[1]);
                        return output;
                    case "kill" when parts.Length == 3:
                        output.Add(parts[1] + " killed " + Kill(parts[1], parts[2]));
                        return output;
                    case "settime" when parts.Length == 3:
                        var dhm = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (dhm.Length != 2) break;
                        SetTime(int.Parse(parts[1]), int.Parse(dhm[0]), int.Parse(dhm[1]));
                        output.Add("World time is day " + GameUtils.WorldTimeToDays(GameManager.Instance.World.worldTime) + ", " + GameUtils.WorldTimeToHours(GameManager.Instance.World.worldTime) + ":" + GameUtils.WorldTimeToMinutes(GameManager.Instance.World.worldTime).ToString("D2"));
                        return output;
                    case "leave" when parts.Length == 2:
                        Leave(parts[1]);
                        output.Add(parts[1] + " left");
                        return output;
                    case "place" when args.Length == 6:
                        output.Add(args[1] + (Place(args[1], At(2), args[5]) ? " placed " : " was refused ") + args[5] + " at " + At(2));
                        return output;
                    case "damage" when args.Length == 6:
                        int dealt = DamageBlock(args[1], At(2), Int(5));
                        output.Add(args[1] + " dealt " + dealt + " to the block at " + At(2) + ", now " + (GameManager.Instance.World.GetBlock(At(2)).Block?.GetBlockName() ?? "air"));
                        return output;
                    case "hit" when args.Length == 4:
                        output.Add(args[1] + " dealt " + Hit(args[1], args[2], Int(3)) + " to " + args[2]);
                        return output;
                    case "explode" when args.Length == 6 || args.Length == 7:
                        Explode(At(1), Float(4), Int(5), args.Length == 7 ? args[6] : null);
                        output.Add("Explosion at " + At(1));
                        return output;
                    case "crate" when args.Length >= 5 && args.Length % 2 == 1:
                        var stacks = new List<(string item, int count)>();
                        for (int i = 5; i < args.Length; i += 2) stacks.Add((args[i], Int(i + 1)));
                        output.Add(args[1] + (PlaceCrate(args[1], At(2), stacks) ? " placed a crate at " : " was refused a crate at ") + At(2));
                        return output;
                    case "open" when args.Length == 5:
                        output.Add(args[1] + (Open(args[1], At(2)) ? " opened " : " could not open ") + At(2));
                        return output;
                    case "close" when args.Length == 5:
                        Close(args[1], At(2));
                        output.Add(args[1] + " closed " + At(2));
                        return output;
                    case "store" when args.Length == 8:
                        Store(args[1], At(2), Int(5), args[6], Int(7));
                        return output;
                    case "drop" when args.Length == 4:
                        output.Add(args[1] + " dropped " + args[2] + " x" + args[3] + " as entity " + Drop(args[1], args[2], Int(3)));
                        return output;
                    case "pickup" when args.Length == 3:
                        Pickup(args[1], Int(2));
                        return output;
                    case "bag" when args.Length >= 4 && args.Length <= 6:
                        GiveItem(args[1], args[2], Int(3), false, args.Length > 4 ? Int(4) : (int?)null, args.Length > 5 ? Float(5) : (float?)null);
                        return output;
                    case "hold" when args.Length >= 3 && args.Length <= 5:
                        GiveItem(args[1], args[2], 1, true, args.Length > 3 ? Int(3) : (int?)null, args.Length > 4 ? Float(4) : (float?)null);
                        return output;
                    case "ping" when args.Length == 3:
                        Ping(args[1], Int(2));
                        return output;
                    case "admin" when args.Length == 3:
                        SetPermission(args[1], args[2] == "none" ? -1 : Int(2));
                        return output;
                    case "fall" when args.Length == 4 || args.Length == 7:
                        output.Add(Fall(At(1), args.Length == 7 ? At(4) : At(1)) + " blocks fell");
                        return output;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                output.Add("*** " + e.Message);
                return output;
            }
            output.AddRange(Console(trimmed));
            return output;
        }

        /// <summary>The chat lines, kick notices and toolbelt messages each online player's client got since the
        /// last call, as lines to show.</summary>
        public List<string> ReceivedLines()
        {
            var lines = new List<string>();
            foreach (var ci in ConnectionManager.Instance.Clients.List.ToList())
                foreach (var p in Received(ci))
                {
                    if (p is NetPackageChat chat) lines.Add("[" + ci.playerName + " <- " + chat.chatType + "] " + chat.msg);
                    else if (p is NetPackagePlayerDenied denied) lines.Add("[" + ci.playerName + " <- denied] " + denied.kickData);
                    else if (p is NetPackageShowToolbeltMessage tip) lines.Add("[" + ci.playerName + " <- tooltip] " + tip.text);
                }
            return lines;
        }
    }
}
