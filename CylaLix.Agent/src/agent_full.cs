using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        // Wipes the requested inventory section of a player. Offline players are
        // edited in their saved file (backed up first and restored on failure);
        // online players get the matching client clear-section game events.
        private sealed partial class WipeInventoryLiveState
        {
            internal void Run()
            {
                try
                {
                    // A null return means no live session, so the save file is edited; a session
                    // whose player entity is still null falls through to the not-ready error
                    // below.
                    if (PlayerResolve.Online(req.PlatformId, out var player) == null)
                    {
                        var saved = InventoryReader.Read(req.PlatformId, req.SavePlatformId);
                        // Only a saved-file read of an offline player is edited; a player who
                        // connected between the two checks is refused here instead of having the
                        // file written under a running session.
                        if (!saved.Found || saved.PlayerOnline || saved.Source != "saved_ttp")
                        {
                            resp.Error = "offline inventory unavailable";
                            return;
                        }
                        before = CountItems(saved);
                        var savePlatformId = string.IsNullOrWhiteSpace(req.SavePlatformId) ? req.PlatformId : req.SavePlatformId;
                        if (!ResetUtil.ResolveOfflineFile(savePlatformId, out var saveDir, out var fileName, out var resolveError))
                        {
                            resp.Error = resolveError;
                            return;
                        }
                        // The backup must exist on disk before any edit, since it is the only way
                        // back if the save or the check fails.
                        var backupPath = ResetUtil.BackupTtp(saveDir, fileName);
                        if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath))
                        {
                            resp.Error = "inventory backup failed";
                            return;
                        }
                        // From here on the file is edited only in memory; nothing is written until
                        // SavePlayerData.
                        if (!ResetUtil.LoadOffline(saveDir, fileName, out var playerData, out var loadError) || playerData == null)
                        {
                            resp.Error = "inventory load failed: " + loadError;
                            return;
                        }
                        if (section == "belt" || section == "all")
                            ConsoleCmdWipeInventory.WipeStacks(V3Compat.PdfStacks(playerData, "belt"));
                        if (section == "bag" || section == "all")
                            ConsoleCmdWipeInventory.WipeStacks(V3Compat.PdfStacks(playerData, "bag"));
                        if (section == "equipment" || section == "all")
                            ConsoleCmdWipeInventory.WipeEquipment(V3Compat.PdfEquipment(playerData));
                        // The wipe counts as done only if a fresh read finds the player still
                        // offline with zero items left; any other result throws into the restore
                        // path.
                        try
                        {
                            V3Compat.SavePlayerData(playerData, saveDir, fileName);
                            var after = InventoryReader.Read(req.PlatformId, req.SavePlatformId);
                            // If the re-read finds nothing, the count from before is reported,
                            // because nothing can be shown to have been removed.
                            resp.RemainingCount = after.Found ? CountItems(after) : before;
                            if (!after.Found || after.PlayerOnline || resp.RemainingCount != 0)
                                throw new InvalidDataException("offline inventory wipe did not verify");
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // The backup overwrites the save file named fileName plus ".ttp",
                                // undoing a save that was partial or could not be checked.
                                File.Copy(backupPath, Path.Combine(saveDir, fileName + ".ttp"), true);
                            }
                            catch (Exception restoreEx)
                            {
                                resp.Error = "offline wipe failed and backup restore failed: " + restoreEx.Message;
                                return;
                            }
                            resp.Error = "offline wipe failed; original restored: " + ex.Message;
                            return;
                        }
                        resp.Ok = true;
                        resp.RemovedCount = before;
                        // This flag records that the offline path finished, as opposed to a live
                        // wipe that still waits for client sync.
                        offlineCompleted = true;
                        return;
                    }

                    // The player has a session but no entity yet, so there is neither a save file
                    // to edit nor a live inventory to clear.
                    if (player == null)
                    {
                        resp.PlayerOnline = true;
                        resp.Error = "player is connected but the live inventory is not ready";
                        return;
                    }
                    if (!WorldStaticDataHook.Enabled)
                    {
                        resp.Error = "live inventory removal unavailable: " + (WorldStaticDataHook.FailureReason ?? "game-event hook not initialized");
                        return;
                    }
                    resp.PlayerOnline = true;
                    var live = InventoryReader.Read(req.PlatformId, null);
                    if (!live.Found || !live.PlayerOnline || live.Source != "live_entity")
                    {
                        resp.Error = "live inventory unavailable";
                        return;
                    }
                    before = CountItems(live);
                    // The sync revisions from before the clear are kept so the check can require a
                    // newer client sync for each wiped section.
                    baselineBeltRevision = live.BeltSyncRevision;
                    baselineBagRevision = live.BagSyncRevision;
                    baselineEquipmentRevision = live.EquipmentSyncRevision;

                    var wipeBelt = section == "belt" || section == "all";
                    var wipeBag = section == "bag" || section == "all";
                    var wipeEquipment = section == "equipment" || section == "all";
                    // A section that is already empty gets no clear action, so no later sync is
                    // required from it.
                    requireBeltSync = wipeBelt && live.Belt.Length != 0;
                    requireBagSync = wipeBag && live.Bag.Length != 0;
                    requireEquipmentSync = wipeEquipment && live.Equipment.Length != 0;
                    if (wipeBelt)
                        AddClearAction("belt", live.Belt);
                    if (wipeBag)
                        AddClearAction("bag", live.Bag);
                    if (wipeEquipment)
                        AddClearAction("equipment", live.Equipment);

                    // Every action name is checked before any is run, so a missing action stops
                    // the wipe before any section has been cleared.
                    var missing = actionNames.FirstOrDefault(a => !GameEventManager.GameEventSequences.ContainsKey(a));
                    if (missing != null)
                    {
                        resp.Error = "client removal action unavailable: " + missing;
                        return;
                    }
                    // The clear actions run only on the client; the result is checked afterwards
                    // by WipeInventoryVerifyState.
                    foreach (var actionName in actionNames)
                        GameEventManager.Current.HandleAction(actionName, null, player, false, "", "", false, true, "", null);
                }
                catch (Exception ex)
                {
                    resp.Error = ex.GetType().Name + ": " + ex.Message;
                }
            }

            internal void AddClearAction(string key, InventorySlot[] slots)
            {
                // A null or empty section adds no action, which matches the requireSync flags set
                // above.
                if ((slots ?? Array.Empty<InventorySlot>()).Length != 0)
                    actionNames.Add(WorldStaticDataHook.ClearSectionActionName(key));
            }
        }

        // Re-reads the live inventory after the clear actions to confirm the
        // client has synced each wiped section.
        private sealed class WipeInventoryVerifyState
        {
            public int remaining;
            public bool newerAuthoritativeSync;
            public WipeInventoryLiveState wipe;

            internal void Verify()
            {
                var inventory = InventoryReader.Read(wipe.req.PlatformId, null);
                // A read that no longer comes from a live entity means the player left, and the
                // wipe cannot then be confirmed.
                if (!inventory.Found || !inventory.PlayerOnline || inventory.Source != "live_entity")
                {
                    wipe.resp.PlayerOnline = false;
                    wipe.resp.Error = "player disconnected before live wipe was verified";
                    return;
                }
                remaining = wipe.CountItems(inventory);
                // Each section that needed a sync must show a revision above its baseline; reading
                // the same revision again means the client has not yet confirmed the clear.
                newerAuthoritativeSync =
                    (!wipe.requireBeltSync || inventory.BeltSyncRevision > wipe.baselineBeltRevision) &&
                    (!wipe.requireBagSync || inventory.BagSyncRevision > wipe.baselineBagRevision) &&
                    (!wipe.requireEquipmentSync || inventory.EquipmentSyncRevision > wipe.baselineEquipmentRevision);
            }
        }

        private sealed class ShowUrlPromptState
        {
            public ShowUrlPromptRequest req;
            public string err;
            public bool ok;
            public string grp;
            public int entityIdForClose;
            public string groupForClose;

            internal void Send()
            {
                try
                {
                    var client = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.ForEntityId(req.EntityId);
                    if (client == null)
                    {
                        err = "no client for entityId";
                        Log.Warning($"[CylaLix] ShowUrlPrompt: no client for entityId={req.EntityId}");
                        return;
                    }
                    // The URL is sent as Base64 UTF-8 so spaces and quotes cannot split the
                    // console command string.
                    if (req.OsBrowser && !string.IsNullOrWhiteSpace(req.Url))
                    {
                        var encodedUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(req.Url));
                        Log.Out($"[CylaLix] ShowUrlPrompt(os-browser): createwebuser → {client.playerName} (eid={req.EntityId}) url={req.Url}");
                        client.SendPackage(NetPackageManager.GetPackage<NetPackageConsoleCmdClient>().Setup("createwebuser " + encodedUrl, true));
                        ok = true;
                        return;
                    }
                    // Without an OS-browser URL, the XUI group grp is opened in the game instead.
                    Log.Out($"[CylaLix] ShowUrlPrompt: sending 'xui open {grp}' to {client.playerName} (eid={req.EntityId})");
                    client.SendPackage(NetPackageManager.GetPackage<NetPackageConsoleCmdClient>().Setup("xui open " + grp, true));
                    ok = true;
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    Log.Warning("[CylaLix] ShowUrlPrompt threw: " + ex.Message);
                }
            }

            /// <summary>
            /// The XUI window is closed after 10 seconds. The send runs on the main thread and is
            /// skipped if the client has left in the meantime.
            /// </summary>
            internal async Task CloseLaterAsync()
            {
                await Task.Delay(TimeSpan.FromSeconds(10d));
                try
                {
                    MainThread.Run(() =>
                    {
                        var client = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.ForEntityId(entityIdForClose);
                        if (client == null)
                            return;
                        client.SendPackage(NetPackageManager.GetPackage<NetPackageConsoleCmdClient>().Setup("xui close " + groupForClose, true));
                    });
                }
                catch
                {
                }
            }
        }

        private sealed class LeftDedupState
        {
            public long now;

            internal bool IsExpired(KeyValuePair<string, long> kv)
            {
                // An entry is expired once it is older than LeftDedupWindowMs, counted from the
                // same clock as now.
                return now - kv.Value > LeftDedupWindowMs;
            }
        }

        private sealed class ClientScope
        {
            public ClientInfo client;
        }

        private sealed class HomeNameMatch
        {
            public string name;

            internal bool Matches(HomePoints.Home home)
            {
                return home.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class HealState
        {
            public EconomyRoleDto role;
            public ClientScope scope;

            internal void Apply()
            {
                try
                {
                    var entity = GameManager.Instance.World.GetEntity(scope.client.entityId) as EntityAlive;
                    if (entity == null)
                        return;
                    var maxHealth = entity.GetMaxHealth();
                    var health = entity.Health;
                    // A HealAmount of zero or less heals to full; otherwise the heal is capped by
                    // the missing health. For example, max 100, health 70 and HealAmount 50 heal
                    // by 30.
                    var amount = role.HealAmount <= 0 ? maxHealth - health : Math.Min(role.HealAmount, maxHealth - health);
                    if (amount > 0)
                    {
                        try
                        {
                            entity.AddHealth(amount);
                        }
                        catch
                        {
                            // If AddHealth throws, Health is set directly to the same target
                            // value.
                            try
                            {
                                entity.Health = health + amount;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] /heal: " + ex.Message);
                }
            }
        }

        private sealed class RepairState
        {
            public bool fixedItem;
            public EconomyRoleDto role;
            public ClientScope scope;

            internal void Apply()
            {
                try
                {
                    var held = (GameManager.Instance.World.GetEntity(scope.client.entityId) as EntityPlayer)?.inventory?.holdingItemItemValue;
                    if (held == null || held.IsEmpty())
                        return;
                    var maxUse = held.ItemClass?.MaxUseTimes;
                    float maxUseTimes = maxUse != null ? maxUse.Value : 0f;
                    // An item with no MaxUseTimes cannot wear, so there is nothing to repair.
                    if (maxUseTimes <= 0f)
                        return;
                    var useTimes = V3Compat.ItemUseTimes(held);
                    // An item with no wear counts as repaired without being changed.
                    if (useTimes <= 0f)
                    {
                        fixedItem = true;
                        return;
                    }
                    // RepairPercent is a share of the full durability. For example, MaxUseTimes
                    // 400 at 25% removes 100 wear, never more than the wear it has, and wear is
                    // floored at zero.
                    var repairAmount = role.RepairPercent <= 0 ? useTimes : Math.Min(useTimes, (float)(maxUseTimes * role.RepairPercent / 100d));
                    V3Compat.SetItemUseTimes(held, Math.Max(0f, useTimes - repairAmount));
                    fixedItem = true;
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] /repair: " + ex.Message);
                }
            }
        }

#if CYLALIX_LOADED_MOD_ROOTS_B // second copy of SnapshotLoadedModCVarRoots (AgentMod.ChatAndCVarCatalog.cs), which is built instead
        // Adds the Config folder of every loaded mod as a CVar definition source.
        private sealed class LoadedModRootsState
        {
            public List<PlayerCVarDefinitionCatalog.SourceRoot> roots;

            internal void Collect()
            {
                try
                {
                    // ModManager is found by reflection, so a game build without it or without
                    // GetLoadedMods adds no roots instead of failing.
                    var modManager = typeof(GameManager).Assembly.GetType("ModManager");
                    var getLoadedMods = modManager?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(x => x.Name == "GetLoadedMods" && x.GetParameters().Length == 0);
                    var loadedMods = getLoadedMods?.Invoke(null, null) as IEnumerable;
                    if (loadedMods == null)
                        return;
                    foreach (var loadedMod in loadedMods)
                    {
                        LoadedModScope modScope;
                        modScope.mod = loadedMod;
                        if (modScope.mod == null)
                            continue;
                        LoadedModTypeScope typeScope;
                        typeScope.type = modScope.mod.GetType();
                        var modPath = ReadLoadedModString("Path", ref modScope, ref typeScope);
                        // A mod is skipped when it has no readable path or no Config folder on
                        // disk.
                        if (modPath.Length == 0 || !Directory.Exists(modPath))
                            continue;
                        var configRoot = Path.Combine(modPath, "Config");
                        if (!Directory.Exists(configRoot))
                            continue;
                        // The label falls back from DisplayName to Name, and then to the mod's
                        // folder name.
                        var displayName = ReadLoadedModString("DisplayName", ref modScope, ref typeScope);
                        if (displayName.Length == 0)
                            displayName = ReadLoadedModString("Name", ref modScope, ref typeScope);
                        if (displayName.Length == 0)
                            displayName = Path.GetFileName(modPath);
                        roots.Add(new PlayerCVarDefinitionCatalog.SourceRoot { ConfigRoot = configRoot, Source = "mod:" + displayName });
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] loaded mod CVar roots: " + ex.Message);
                }
            }
        }
#endif

        private struct SamplesScope
        {
            public StringBuilder samples;
        }

        private struct LoadedModScope
        {
            public object mod;
        }

        private struct LoadedModTypeScope
        {
            public Type type;
        }
    }

    internal static class MapUncoverFullState
    {
        private static bool _running;

        public static int ChunksDone { get; private set; }

        public static int ChunksTotal { get; private set; }

        public static float Elapsed { get; private set; }

        public static string LastError { get; private set; }

        public static bool IsRunning()
        {
            lock (_lock)
            {
                // Both flags must agree: Error and Finish clear _running, and Begin is the only
                // place that sets it again.
                return _running && Status == "running";
            }
        }

        public static void Begin()
        {
            lock (_lock)
            {
                _running = true;
                ChunksDone = 0;
                ChunksTotal = 0;
                Elapsed = 0f;
                Status = "running";
                LastError = null;
            }
        }

        public static void Progress(int done, int total, float elapsed)
        {
            lock (_lock)
            {
                ChunksDone = done;
                ChunksTotal = total;
                Elapsed = elapsed;
            }
        }

        public static void Finish(int chunks, float duration)
        {
            lock (_lock)
            {
                ChunksDone = chunks;
                // ChunksTotal is kept as the last reported value; only the done count and the
                // duration are replaced.
                Elapsed = duration;
                Status = "done";
                _running = false;
            }
        }

        public static void Error(string msg)
        {
            lock (_lock)
            {
                Status = "error";
                LastError = msg;
                _running = false;
            }
        }

        public static MapUncoverFullResponse Snapshot()
        {
            lock (_lock)
            {
                return new MapUncoverFullResponse
                {
                    Ok = Status != "error",
                    Status = Status,
                    ChunksDone = ChunksDone,
                    ChunksTotal = ChunksTotal,
                    ElapsedSeconds = Elapsed,
                    CanCancel = false,
                    Error = LastError
                };
            }
        }

        private static readonly object _lock = new object();

        public static string Status { get; private set; } = "idle";
    }

    public static class AiKnowledgeParser
    {
        public static AiServerProperty[] ParseServerConfig(Stream stream)
        {
            using (var reader = SecureReader(stream, 2097152L))
            {
                return XDocument.Load(reader, LoadOptions.None).Descendants("property")
                    .Select(element => new
                    {
                        Name = ((string)element.Attribute("name") ?? "").Trim(),
                        Value = ((string)element.Attribute("value") ?? "").Trim()
                    })
                    .Where(item => AllowedServerProperties.Contains(item.Name))
                    .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(item => new AiServerProperty
                    {
                        Name = item.Name,
                        Value = Clamp(item.Value, item.Name == "ServerDescription" || item.Name == "ServerLoginConfirmationText" ? 2048 : 512)
                    })
                    .ToArray();
            }
        }

        public static AiInstalledMod ParseModInfo(Stream stream, string folder)
        {
            using (var reader = SecureReader(stream, 65536L))
            {
                var root = XDocument.Load(reader, LoadOptions.None).Root;
                return new AiInstalledMod
                {
                    Folder = Clamp(folder, 200),
                    Name = Read(root, "Name", folder, 300),
                    Version = Read(root, "Version", "", 100),
                    Description = Read(root, "Description", "", 1024),
                    Author = Read(root, "Author", "", 300)
                };
            }
        }

        private static XmlReader SecureReader(Stream stream, long maxCharacters)
        {
            // DTDs and resolvers are off, entity expansion is capped at zero characters and the
            // document size is bounded, so a hostile or very large XML file fails to load rather
            // than expanding.
            return XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0L,
                MaxCharactersInDocument = maxCharacters,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
        }

        private static string Read(XElement root, string name, string fallback, int max)
        {
            var element = root?.Element(name);
            // A value attribute wins over the element text, and the fallback is used only when the
            // element is missing.
            return Clamp((string)element?.Attribute("value") ?? element?.Value ?? fallback, max);
        }

        private static string Clamp(string value, int max)
        {
            // NUL bytes are removed and line breaks become spaces, so every value stays on one
            // line; cutting happens after trimming.
            var cleaned = (value ?? "").Replace("\0", "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (cleaned.Length > max)
                return cleaned.Substring(0, max);
            return cleaned;
        }

        private static readonly HashSet<string> AllowedServerProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ServerName", "ServerDescription", "ServerWebsiteURL", "ServerMaxPlayerCount", "ServerPort",
            "ServerVisibility", "ServerLoginConfirmationText", "ServerAllowCrossplay", "Region", "Language",
            "GameWorld", "GameName", "GameMode", "SandboxCode", "GameDifficulty", "XPMultiplier",
            "DayNightLength", "LootAbundance", "LootRespawnDays", "DropOnDeath", "BloodMoonFrequency",
            "EACEnabled", "MaxSpawnedZombies", "MaxSpawnedAnimals", "PlayerKillingMode",
            "PersistentPlayerProfiles", "LandClaimCount", "LandClaimSize", "LandClaimDeadZone",
            "LandClaimOfflineDelay", "LandClaimOfflineDurabilityModifier", "LandClaimOnlineDurabilityModifier",
            "LandClaimDecayMode", "LandClaimExpiryTime", "BedrollDeadZoneSize", "BedrollExpiryTime",
            "MaxUncoveredMapChunksPerPlayer", "PlayerSafeZoneLevel", "PlayerSafeZoneHours",
            "AllowSpawnNearFriend", "PartySharedKillRange", "MaxChunkAge"
        };
    }

    public static class AiKnowledgeReader
    {
        private const int MaxMods = 128;
        private const long MaxModInfoBytes = 65536L;
        private const long MaxAggregateBytes = 524288L;

        public static AiKnowledgeSnapshotResponse Read()
        {
            var snapshot = new AiKnowledgeSnapshotResponse();
            try
            {
                var config = ConfigFileArg.Resolve();
                snapshot.ConfigPath = config.Path ?? "";
                snapshot.ConfigSource = config.Source;
                if (!string.IsNullOrEmpty(config.Path) && File.Exists(config.Path))
                {
                    using (var stream = File.Open(config.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        snapshot.Properties = AiKnowledgeParser.ParseServerConfig(stream);
                    }
                }
                snapshot.Properties = MergeLiveGameplay(snapshot.Properties);

                var modsRoot = FileBrowser.GetRoots().Roots
                    .FirstOrDefault(x => string.Equals(x.Name, "Mods", StringComparison.OrdinalIgnoreCase))?.Path;
                if (!string.IsNullOrEmpty(modsRoot) && Directory.Exists(modsRoot))
                {
                    var mods = new List<AiInstalledMod>();
                    long totalBytes = 0L;
                    foreach (var modDir in Directory.GetDirectories(modsRoot).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        // Reading stops at 128 mods or 512 KiB in total, and the snapshot is then
                        // marked as truncated; files that are empty or over 64 KiB are skipped
                        // without counting toward the total.
                        if (mods.Count >= MaxMods)
                        {
                            snapshot.ModsTruncated = true;
                            break;
                        }
                        var modInfoPath = Path.Combine(modDir, "ModInfo.xml");
                        if (!File.Exists(modInfoPath))
                            continue;
                        var info = new FileInfo(modInfoPath);
                        // Folders are read in name order, so the truncation point is the same on
                        // every read.
                        if (info.Length <= 0L || info.Length > MaxModInfoBytes)
                            continue;
                        if (totalBytes + info.Length > MaxAggregateBytes)
                        {
                            snapshot.ModsTruncated = true;
                            break;
                        }
                        // Bytes are counted before parsing, so a ModInfo file that fails to parse
                        // still uses up part of the total.
                        totalBytes += info.Length;
                        try
                        {
                            using (var stream = File.Open(modInfoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                mods.Add(AiKnowledgeParser.ParseModInfo(stream, Path.GetFileName(modDir)));
                            }
                        }
                        catch
                        {
                        }
                    }
                    snapshot.Mods = mods.ToArray();
                }

                // Data from either source alone is enough for Ok.
                snapshot.Ok = snapshot.Properties.Length != 0 || snapshot.Mods.Length != 0;
                if (!snapshot.Ok)
                    snapshot.Error = "knowledge_unavailable";
            }
            catch
            {
                snapshot.Ok = false;
                snapshot.Error = "knowledge_read_failed";
            }
            return snapshot;
        }

        // Live sandbox values override the file values of the same name.
        private static AiServerProperty[] MergeLiveGameplay(AiServerProperty[] properties)
        {
            var live = new List<AiServerProperty>();

            void AddLive(string name, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    live.Add(new AiServerProperty { Name = name, Value = value });
            }

            try
            {
                MainThread.Run(() =>
                {
                    foreach (var option in SandboxHelper.ReadAllGameplayOptions())
                    {
                        live.Add(new AiServerProperty
                        {
                            Name = option.Name,
                            Value = option.Value,
                            Label = option.Label,
                            DisplayValue = option.DisplayValue,
                            Description = option.Description,
                            Category = option.Category,
                            Source = "runtime_sandbox"
                        });
                    }
                    if (WorldStatsHelper.TryStatInt("GameDifficulty", out var difficulty))
                        AddLive("GameDifficulty", difficulty.ToString(CultureInfo.InvariantCulture));
                    // A sandbox XPMultiplier takes priority. A float value is stored as a whole
                    // percentage, for example 1.5 as 150, and the preference is used only when no
                    // float is found.
                    if (!live.Any(x => x.Name.Equals("XPMultiplier", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (SandboxHelper.TryGetFloat("XPMultiplier", out var xpMultiplier))
                        {
                            AddLive("XPMultiplier", Math.Round((double)(xpMultiplier * 100f)).ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        var xpPref = WorldStatsHelper.PrefInt("XPMultiplier");
                        if (xpPref > 0)
                            AddLive("XPMultiplier", xpPref.ToString(CultureInfo.InvariantCulture));
                    }
                }, 5000);
            }
            catch
            {
            }

            // The live values come after the file values, so Last in each case-insensitive name
            // group lets a live value replace a file value of the same name.
            return properties.Concat(live)
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Last())
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
