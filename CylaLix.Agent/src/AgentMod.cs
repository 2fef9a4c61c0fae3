/*
 * Boots the mod, forwards game-side events to the service client, and applies economy buffs to
 * players. InitMod resolves and stores the mod folder that every later path helper prefers,
 * initializes the config-backed subsystems, starts the service client with RegisterHandlers, hooks
 * game events and applies Harmony patches. The static Raise methods send events through that
 * client and do nothing until it exists. Buff application reads items.xml and buffs.xml lazily to
 * find which buffs run on a duration CVar, then writes that CVar through reflection that works
 * across different SetCustomVar overload shapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// 7D2D mod entry point. Wires the command channel to game operations
    /// through the main-thread dispatcher.
    /// </summary>
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// Assigned once in InitMod from AgentBootstrap.Start. It is null before that, or if
        /// InitMod fails before reaching it, and every Raise method and status property uses
        /// null-conditional access so nothing throws in that window.
        /// </summary>
        static AgentClient _client;

        /// <summary>
        /// Created lazily by FightArenaSpawnReceipts under its lock and then reused for the rest of
        /// the process.
        /// </summary>
        static FightArenaSpawnReceiptLedger _fightArenaSpawnReceipts;

        // Mod folder resolved in InitMod; file reads resolve through it instead of
        // the process working directory.
        static string _modFolder;

        // Player Consumable Buffs: defaults captured from the game's items.xml
        // (smallest positive ModifyCVar "add" value per $CVar). Keyed by the $CVar name.
        static Dictionary<string, float> _consumableBuffDefaults;
        /// <summary>
        /// Maps a buff name from buffs.xml to the $CVar its ModifyCVar subtract effect counts down.
        /// It is built lazily and cached the same way as the defaults.
        /// </summary>
        static Dictionary<string, string> _consumableBuffDurationCVars;
        static PlayerCVarDefinitionCatalog.Result _playerCVarDefinitions;

        /// <summary>
        /// Builds the cache on first call and returns it afterwards. An empty or partial dictionary
        /// is cached too, so a failed load is not retried in this process.
        /// </summary>
        static Dictionary<string, float> ConsumableBuffDefaults()
        {
            if (_consumableBuffDefaults != null) return _consumableBuffDefaults;
            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Goes two levels up from the mod folder, e.g. <root>/Mods/<mod> becomes <root>,
                // and then into Data/Config.
                var fullMod = Path.GetFullPath(Path.Combine(
                    _modFolder ?? ResolveModFolder(), "..", ".."));
                var items = System.Xml.Linq.XDocument.Load(Path.Combine(
                    fullMod, "Data", "Config", "items.xml"));
                foreach (var te in items.Descendants("triggered_effect"))
                {
                    if (!string.Equals((string)te.Attribute("action"), "ModifyCVar", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals((string)te.Attribute("operation"), "add", StringComparison.OrdinalIgnoreCase)) continue;
                    string cv = ((string)te.Attribute("cvar") ?? "").Trim();
                    // Only CVars starting with "$" count. Zero, negative and unparsable values are
                    // skipped, so every stored value is positive.
                    if (!cv.StartsWith("$", StringComparison.Ordinal)) continue;
                    float v;
                    if (!float.TryParse((string)te.Attribute("value"),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                    if (v <= 0f) continue;
                    float prev;
                    // Keeps the smallest value per CVar. For example, effects adding 600 and 300
                    // to the same $CVar leave 300.
                    if (!d.TryGetValue(cv, out prev) || v < prev) d[cv] = v;
                }
            }
            catch (Exception ex)
            {
                // A missing file or bad XML leaves the dictionary with whatever was collected
                // before the exception, and that result is still cached below.
                Log.Warning("[CylaLix] consumable buff defaults: " + ex.Message);
            }
            _consumableBuffDefaults = d;
            return d;
        }

        /// <summary>
        /// For each named buff, takes the first ModifyCVar subtract effect whose $CVar also appears
        /// in the items.xml defaults. Because of that check, nothing maps if items.xml failed to
        /// load. A duplicate buff name is overwritten by the later element.
        /// </summary>
        static Dictionary<string, string> ConsumableBuffDurationCVars()
        {
            if (_consumableBuffDurationCVars != null) return _consumableBuffDurationCVars;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var fullMod = Path.GetFullPath(Path.Combine(_modFolder ?? ResolveModFolder(), "..", ".."));
                var buffs = System.Xml.Linq.XDocument.Load(Path.Combine(
                    fullMod, "Data", "Config", "buffs.xml"));
                foreach (var buffElem in buffs.Descendants("buff"))
                {
                    string name = ((string)buffElem.Attribute("name") ?? "").Trim();
                    if (name.Length == 0) continue;
                    string cvar = buffElem.Descendants("triggered_effect")
                        .Where(e => string.Equals((string)e.Attribute("action"),
                            "ModifyCVar", StringComparison.OrdinalIgnoreCase))
                        .Where(e => string.Equals((string)e.Attribute("operation"),
                            "subtract", StringComparison.OrdinalIgnoreCase))
                        .Select(e => ((string)e.Attribute("cvar") ?? "").Trim())
                        .FirstOrDefault(v => v.StartsWith("$", StringComparison.Ordinal)
                            && ConsumableBuffDefaults().ContainsKey(v));
                    if (!string.IsNullOrEmpty(cvar)) d[name] = cvar;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] consumable buff CVar map: " + ex.Message);
            }
            _consumableBuffDurationCVars = d;
            return d;
        }

        /// <summary>
        /// Returns a $CVar only if it is a key in ConsumableBuffDefaults, so callers can index that
        /// dictionary without a miss. The buffs.xml mapping wins; otherwise the display CVar name
        /// is rewritten.
        /// </summary>
        static string DurationCVarFor(BuffClass buff)
        {
            if (ConsumableBuffDurationCVars().TryGetValue(buff.Name, out string mapped))
                return mapped;
            string display = (buff.DisplayValueCVar ?? "").Trim();
            if (!display.StartsWith(".", StringComparison.Ordinal)) return null;
            if (!display.EndsWith("Display", StringComparison.OrdinalIgnoreCase)) return null;
            // A display CVar ".fooDisplay" becomes "$fooDuration". Both the "." start and the
            // "Display" end are checked above, so the string is at least eight characters and the
            // substring length cannot go negative.
            string mod = "$" + display.Substring(1, display.Length - 1 - "Display".Length) + "Duration";
            return ConsumableBuffDefaults().ContainsKey(mod) ? mod : null;
        }

        // EntityBuffs CVar API varies by game/dependency build.  Prefer a
        // SetCustomVar(name, value, ...) overload; otherwise write through the
        // CVars dictionary indexer.
        static void SetCustomVarCompat(EntityBuffs buffs, string name, float value, bool netSync)
        {
            // Orders candidates by parameter count, most parameters first. BuildCVarArguments
            // drops any overload that does not start with (string, float).
            var methodCandidates = buffs.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "SetCustomVar")
                .OrderByDescending(m => m.GetParameters().Length);
            foreach (var method in methodCandidates)
            {
                var parameters = method.GetParameters();
                object[] firstAttempt = BuildCVarArguments(parameters, name, value, netSync);
                if (firstAttempt == null) continue;
                try
                {
                    // Only an ArgumentException from a mismatched argument moves on to the next
                    // overload. An exception thrown inside the game method arrives wrapped in
                    // TargetInvocationException and propagates to the caller.
                    method.Invoke(buffs, firstAttempt);
                    return;
                }
                catch (ArgumentException)
                {
                    // Overload shape differs (e.g. a sync enum instead of bool) - keep looking.
                }
            }

            // Fallback: write straight into a CVars field through a writable indexer keyed by
            // string. This path has no network variant, so netSync is not used here.
            var dict = buffs.GetType().GetField("CVars",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(buffs);
            var indexer = dict?.GetType().GetProperties(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.Name == "Item"
                    && p.CanWrite
                    && p.GetIndexParameters().Length == 1
                    && p.GetIndexParameters()[0].ParameterType == typeof(string));
            if (dict != null && indexer != null)
            {
                indexer.SetValue(dict, value, new object[] { name });
                return;
            }
            // ApplyEconomyBuff does not catch this, so the exception leaves the buff request
            // unhandled by that method.
            throw new MissingMethodException("No compatible EntityBuffs.SetCustomVar method was found.");
        }

        /// <summary>
        /// Same overload search as SetCustomVarCompat, but netSync is always true and there is no
        /// dictionary fallback: if no overload fits, it throws.
        /// </summary>
        static void SetCustomVarNetworkCompat(EntityBuffs buffs, string name, float value)
        {
            var methodCandidates = buffs.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "SetCustomVarNetwork")
                .OrderByDescending(m => m.GetParameters().Length);
            foreach (var method in methodCandidates)
            {
                var parameters = method.GetParameters();
                object[] arguments = BuildCVarArguments(parameters, name, value, true);
                if (arguments == null) continue;
                try
                {
                    method.Invoke(buffs, arguments);
                    return;
                }
                catch (ArgumentException)
                {
                    // Overload shape differs (e.g. a sync enum instead of bool) - keep looking.
                }
            }
            throw new MissingMethodException("No compatible EntityBuffs.SetCustomVarNetwork method was found.");
        }

        /// <summary>
        /// Returns null unless the first two parameters are string and float. It fills each extra
        /// parameter in this order: a bool whose name contains "net" gets netSync and any other
        /// bool gets false; an enum gets its zero value; otherwise a declared default; otherwise a
        /// default value-type instance; otherwise null. For example, (string, float, bool
        /// isNetSync, SomeEnum mode) with netSync false gives [name, value, false, enum 0]. Bools
        /// are handled before defaults, so a bool's declared default is ignored.
        /// </summary>
        static object[] BuildCVarArguments(ParameterInfo[] parameters, string name, float value, bool netSync)
        {
            if (parameters.Length < 2
                || parameters[0].ParameterType != typeof(string)
                || parameters[1].ParameterType != typeof(float))
                return null;
            object[] arguments = new object[parameters.Length];
            arguments[0] = name;
            arguments[1] = value;
            for (int i = 2; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                if (p.ParameterType == typeof(bool))
                    arguments[i] = (p.Name ?? "").IndexOf("net", StringComparison.OrdinalIgnoreCase) >= 0
                        ? netSync : false;
                else if (p.ParameterType.IsEnum)
                    arguments[i] = Enum.ToObject(p.ParameterType, 0);
                else if (p.HasDefaultValue && p.DefaultValue != DBNull.Value)
                    arguments[i] = p.DefaultValue;
                else if (p.ParameterType.IsValueType)
                    arguments[i] = Activator.CreateInstance(p.ParameterType);
                else
                    arguments[i] = null;
            }
            return arguments;
        }

        /// <summary>Apply an economy buff. Timed foods/sunscreen use ModifyCVar custom
        /// buff-duration variables; other buffs with a requested duration get an isolated
        /// copy of the buff class carrying that exact duration.</summary>
        static bool ApplyEconomyBuff(EntityPlayer player, EconomyBuffRequest req, out string error)
        {
            // Three paths: buffs with a duration CVar, other buffs with a positive requested
            // duration, and plain adds. Each returns false with an error text when the game's
            // status string contains "Failed" or the buff cannot be found afterwards.
            error = null;
            string buffName = (req.BuffName ?? "").Trim();
            if (buffName.Length == 0)
            {
                error = "buff name required";
                return false;
            }
            var buff = BuffManager.GetBuff(buffName);
            if (buff == null)
            {
                error = "unknown buff: " + buffName;
                return false;
            }

            // A non-null result is always a key in the defaults dictionary, so the default lookup
            // below cannot miss.
            string durationCvar = DurationCVarFor(buff);
            if (durationCvar != null)
            {
                // Set the duration cvar to the purchased seconds (or the captured
                // items.xml default), then add the buff.
                var defaults = ConsumableBuffDefaults();
                // A request of 100000 seconds is capped to 86400. A request of zero or less uses
                // the items.xml default rounded up, e.g. 299.5 becomes 300.
                int purchased = req.DurationSeconds > 0 ? Math.Min(req.DurationSeconds, 86400)
                    : (int)Math.Ceiling(defaults[durationCvar]);
                // The CVar is written locally without sync and then through the network variant,
                // both before AddBuff, so the buff starts with the purchased value.
                SetCustomVarCompat(player.Buffs, durationCvar, purchased, false);
                SetCustomVarNetworkCompat(player.Buffs, durationCvar, purchased);
                var status = player.Buffs.AddBuff(buffName, player.entityId, true, false, -1f);
                var installed = player.Buffs.GetBuff(buffName);
                // A CVar at or below zero after the add is also treated as a rejection, even when
                // AddBuff reported no failure.
                if (status.ToString().IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0
                    || installed == null || player.Buffs.GetCustomVar(durationCvar) <= 0f)
                {
                    error = "game rejected or immediately removed buff: " + status.ToString();
                    return false;
                }
                Log.Out($"[CylaLix] economy buff applied: entity={player.entityId} buff={buffName} duration={purchased}s cvar={durationCvar}");
                return true;
            }
            // No duration cvar: add the buff, swap in a cloned buff class with the
            // requested seconds and push it to the clients.
            if (req.DurationSeconds > 0)
            {
                int seconds = Math.Min(req.DurationSeconds, 86400);
                // MemberwiseClone gives a shallow copy, so only the duration differs from the
                // shared class; reference-typed members still point at the original's objects.
                var clone = (BuffClass)typeof(object)
                    .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(buff, null);
                clone.DurationMax = seconds;
                var added = player.Buffs.AddBuff(buffName, player.entityId, false, false, -1f);
                var installed = player.Buffs.GetBuff(buffName);
                // All reflection lookups happen before anything is changed on the installed buff.
                // If any of them is missing, the request fails before the cached class is swapped.
                var cachedField = typeof(BuffValue).GetField("cachedBuff",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var networkAdd = player.Buffs.GetType().GetMethods(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "AddBuffNetwork"
                        && m.GetParameters().Length == 4);
                if (added.ToString().IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0
                    || installed == null || cachedField == null || networkAdd == null)
                {
                    error = "game rejected custom-duration buff: " + added.ToString();
                    return false;
                }
                // Replaces the installed buff value's cached class with the clone, so only this
                // player's instance carries the custom duration and the registered class is left
                // unchanged.
                cachedField.SetValue(installed, clone);
                // The four arguments are the buff name, the duration as a float, a zero position
                // and the player's entity id.
                networkAdd.Invoke(player.Buffs, new object[] { buffName, (float)seconds, Vector3i.zero, player.entityId });
                // Reads the duration back through the installed value and accepts it only within
                // 0.01 seconds of the request.
                if (Math.Abs(installed.BuffClass.DurationMax - seconds) > 0.01f)
                {
                    error = "custom buff duration did not persist";
                    return false;
                }
                Log.Out($"[CylaLix] economy buff applied: entity={player.entityId} buff={buffName} duration={seconds}s isolated=true");
                return true;
            }

            // Reached when there is no duration CVar and no positive duration was requested, so
            // the buff keeps the duration defined on its class.
            var status2 = player.Buffs.AddBuff(buffName, player.entityId, true, false, -1f);
            if (status2.ToString().IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0
                || player.Buffs.GetBuff(buffName) == null)
            {
                error = "game rejected buff: " + status2.ToString();
                return false;
            }
            return true;
        }

        const long LeftDedupWindowMs = 30_000;
        static volatile bool _xuiLiveCvarsEnabled;
        /// <summary>
        /// These are ints rather than bools so Interlocked.Exchange can set them atomically from
        /// any thread; 1 marks a pending request.
        /// </summary>
        static int _xuiLivePublishRequested;
        static int _xuiLiveClearRequested;
        /// <summary>
        /// Live CVars are on only when the studio config exists, is enabled, and at least one of
        /// the inventory hub or players scoreboard is enabled. Every call asks for a publish, and a
        /// change from on to off also asks for a clear. For example, enabled before but now with
        /// both features off leads to both requests.
        /// </summary>
        internal static void ConfigureXuiLiveCvars(SyncPanelRequest req)
        {
            XuiStudioConfigDto studio = req.XuiStudio;
            bool enabled = studio?.Enabled == true
                && (studio.InventoryHubEnabled || studio.PlayersScoreboardEnabled);
            string location = NormalizeStudioLocationPrivacy(req.XuiStudioSnapshot?.LocationPrivacy);
            bool wasEnabled = _xuiLiveCvarsEnabled;
            // The privacy setting is stored before the enabled flag is switched, so a reader that
            // sees the new flag also sees the new setting.
            _xuiLiveLocationPrivacy = location;
            _xuiLiveCvarsEnabled = enabled;
            if (wasEnabled && !enabled) Interlocked.Exchange(ref _xuiLiveClearRequested, 1);
            Interlocked.Exchange(ref _xuiLivePublishRequested, 1);
        }
        static void RequestXuiLiveCvarPublish()
        {
            Interlocked.Exchange(ref _xuiLivePublishRequested, 1);
        }

        /// <summary>
        /// Matches the raw file text with a regex instead of parsing XML, so the value attribute
        /// must directly follow "&lt;Version" and use double quotes. A missing file, no match or
        /// any exception gives "".
        /// </summary>
        static string ReadModInfoVersionSafe(string modFolder)
        {
            try
            {
                string mi = Path.Combine(modFolder ?? "", "ModInfo.xml");
                if (!File.Exists(mi)) return "";
                var m = Regex.Match(File.ReadAllText(mi), @"<Version\s+value=""([^""]+)""");
                return m.Success ? m.Groups[1].Value.Trim() : "";
            }
            catch { return ""; }
        }

        // Lets the claim enforcer raise a claim event through the service client.
        public static void RaiseClaimEventFromEnforcer(string name, ClaimTransitionEvent ev)
        {
            // Each Raise method is a no-op while the client is null, and send failures are logged
            // rather than thrown, so game patches and enforcers calling in are not interrupted.
            try { _client?.RaiseEvent(name, ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseClaimEventFromEnforcer: " + ex.Message); }
        }
        public static void RaiseMarketCrateEvent(MarketCrateRegisterEvent ev)
        {
            try { _client?.RaiseEvent("market_crate_register", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseMarketCrateEvent: " + ex.Message); }
        }
        public static void RaiseAntiCheatEvent(AntiCheatDetectedEvent ev)
        {
            try { _client?.RaiseEvent("anticheat_detected", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseAntiCheatEvent: " + ex.Message); }
        }
        public static void RaiseChatMessageFromPatch(ChatMessageEvent ev)
        {
            // The timestamp is always overwritten with the current UTC time in milliseconds,
            // whatever the caller set.
            ev.TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try { _client?.RaiseEvent("chat_message", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseChatMessageFromPatch: " + ex.Message); }
        }
        public static void RaiseLocationBatch(LocationBatchEvent ev)
        {
            try { _client?.RaiseEvent("location_batch", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseLocationBatch: " + ex.Message); }
        }
        public static void RaiseSafetyIncident(SafetyIncidentEvent ev)
        {
            try { _client?.RaiseEvent("safety_incident", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseSafetyIncident: " + ex.Message); }
        }
        public static void RaiseContainerDelta(ContainerDeltaEvent ev)
        {
            try { _client?.RaiseEvent("container_delta", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseContainerDelta: " + ex.Message); }
        }
        public static void RaiseItemProvenance(ItemProvenanceEvent ev)
        {
            try { _client?.RaiseEvent("item_provenance", ev); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseItemProvenance: " + ex.Message); }
        }
        public static void RaisePendingTeleportConsumed(string platformId)
        {
            // Only the platform id is sent, wrapped in a new event object.
            try { _client?.RaiseEvent("pending_teleport_consumed", new PendingTeleportConsumedEvent { PlatformId = platformId }); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaisePendingTeleportConsumed: " + ex.Message); }
        }
        /// <summary>Waypoint admin action, forwarded to the service.</summary>
        public static void RaiseWaypointAdmin(WaypointAdminRequest req)
        {
            try { _client?.RaiseEvent("waypoint_admin", req); }
            catch (Exception ex) { Log.Warning("[CylaLix] RaiseWaypointAdmin: " + ex.Message); }
        }

        /// <summary>
        /// These read false or null until InitMod has created the client.
        /// </summary>
        public static bool ServiceConnected => _client?.Connected ?? false;
        public static string TenantSlugOrNull => _client?.TenantSlug;
        public static string ServerSlugOrNull => _client?.ServerSlug;
        /// <summary>Running mod version read from ModInfo.xml in the mod folder (e.g. "0.8.38").
        /// Empty if the file is missing or unreadable.</summary>
        public static string RunningVersion => _runningVersion;

        public void InitMod(Mod mod)
        {
            try
            {
                // The folder is normalized through AgentInstallPaths and written back to
                // modFolder, so every later call here sees the same path as _modFolder.
                string modFolder = ModPathOrFallback(mod);
                _modFolder = AgentInstallPaths.FromModDirectory(modFolder).ModDirectory;
                modFolder = _modFolder;
                Action<string> logAgent = msg => Log.Out("[CylaLix] " + msg);
                // Migration preparation runs before localization reconciliation.
                // ReconcileOwnedRows gets the negation of
                // LegacySorterMigration.ExternalRuntimePresent as its second argument.
                LegacySorterMigration.PrepareAtBoot(modFolder, logAgent);
                SorterLocalization.ReconcileOwnedRows(
                    modFolder,
                    !LegacySorterMigration.ExternalRuntimePresent,
                    key => AgentMessages.T(key, null),
                    logAgent);
                logAgent("AgentMod.InitMod — boot path: " + modFolder);
                // Records whichever thread is running InitMod as the main thread for later
                // dispatch.
                MainThread.CaptureCurrent();
                // The world stays marked not ready until a later load opens it.
                WorldStatsHelper.SetWorldReady(false);
                // These initializers are not wrapped one by one. An exception here jumps to the
                // fatal catch and skips the client start, event hooks and patches below.
                PlayerDataReset.Initialize(modFolder);
                HomePoints.Initialize(modFolder);
                TeleportPolicy.Initialize(modFolder);
                PanelGenerator.Initialize(modFolder);
                TtpScanner.Initialize(modFolder);
                BannedItems.Initialize(modFolder);
                EventMessages.Initialize(modFolder);
                ChatState.Initialize(modFolder);
                ChatModConfig.Initialize(modFolder);
                ReservedSlots.Initialize(modFolder);
                Jail.Initialize(modFolder);
                PrefabManager.Initialize(modFolder);
                PrismaCompat.Initialize(modFolder);
                // Auto Sorter settings.
                try { AutoSorter.AutoSorterSettings.Initialize(modFolder); }
                catch (Exception ex) { Log.Warning("[CylaLix] Auto Sorter init: " + ex.Message); }

                // From here on, the Raise methods and status properties reach a live client.
                _client = AgentBootstrap.Start(modFolder, RegisterHandlers, logAgent);
                LogStreamer.Start(_client);
                try { VehicleTracker.Initialize(); }
                catch (Exception ex) { Log.Warning("[CylaLix] VehicleTracker init: " + ex.Message); }
                try { VehicleSyncReaper.Initialize(); }
                catch (Exception ex) { Log.Warning("[CylaLix] VehicleSyncReaper init: " + ex.Message); }
                try { EntityChunkReconciler.Initialize(); }
                catch (Exception ex) { Log.Warning("[CylaLix] EntityChunkReconciler init: " + ex.Message); }
                ModEvents.PlayerSpawnedInWorld.RegisterHandler(OnPlayerSpawned);
                ModEvents.PlayerDisconnected.RegisterHandler(OnPlayerDisconnected);
                ModEvents.PlayerJoinedGame.RegisterHandler(OnPlayerJoinedGame);
                ModEvents.ChatMessage.RegisterHandler(OnChatMessage);
                ModEvents.EntityKilled.RegisterHandler(OnEntityKilled);
                ModEvents.GameMessage.RegisterHandler(OnGameMessage);
                ModEvents.GameStartDone.RegisterHandler(OnGameStartDone);
                ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
                ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
                ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
                ModEvents.PlayerLogin.RegisterHandler(OnPlayerLogin);
                // Each later start has its own try/catch, so one failing subsystem is logged and
                // the rest still start.
                try { ClaimEnforcer.Start(); }
                catch (Exception ex) { Log.Warning("[CylaLix] ClaimEnforcer start: " + ex.Message); }
                // Only when Prisma is absent.
                if (!PrismaCompat.Enabled)
                {
                    try { AntiCheatGuard.Start(); }
                    catch (Exception ex) { Log.Warning("[CylaLix] AntiCheatGuard start: " + ex.Message); }
                }
                // Blood Moon Events.
                try { BloodMoonEvents.Start(); }
                catch (Exception ex) { Log.Warning("[CylaLix] BloodMoonEvents start: " + ex.Message); }
                // Location history.
                try { LocationTracker.Start(); }
                catch (Exception ex) { Log.Warning("[CylaLix] LocationTracker start: " + ex.Message); }
                // Safety monitor.
                try { SafetyMonitor.Start(); }
                catch (Exception ex) { Log.Warning("[CylaLix] SafetyMonitor start: " + ex.Message); }
                // Fell-through rescue: only when Prisma is absent.
                if (!PrismaCompat.Enabled)
                {
                    try { FellThroughRescue.Start(); }
                    catch (Exception ex) { Log.Warning("[CylaLix] FellThroughRescue start: " + ex.Message); }
                }

                // _runningVersion stays unset until this point, after most subsystems have
                // started.
                _runningVersion = ReadModInfoVersionSafe(modFolder);
                // Ghost-player reaper.
                try { GhostPlayerReaper.Start(); }
                catch (Exception ex) { Log.Warning("[CylaLix] GhostPlayerReaper start: " + ex.Message); }

                try
                {
                    var harmony = new Harmony("com.dorvodex.cylalix.agent");
                    // Types are patched one at a time, so a failing patch class is logged and
                    // skipped without stopping the others.
                    foreach (var patchType in AccessTools.GetTypesFromAssembly(typeof(AgentMod).Assembly)) { try { harmony.CreateClassProcessor(patchType).Patch(); } catch (Exception pex) { Log.Warning("[CylaLix] Harmony patch " + patchType.FullName + " skipped: " + pex.Message); } }
                    QuestLogErrorGuardInstall.Install();
                    logAgent("Harmony patches applied (ChatPatch, SpawnPatch, QuestLogNoisePatch, PoiProtectionPatch, + auto-discovered).");
                    QuestLogNoisePatch.RunSelfTestIfEnabled(modFolder);
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] Harmony PatchAll failed: " + ex.Message);
                }
                // These installs run whether or not the Harmony block succeeded, but they are
                // still inside the outer try.
                ClaimWorldProtection.Install();
                ContainerAuditPatch.Install();
                ItemProvenancePatch.Install();
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including its stack trace, not just the message.
                Log.Error("[CylaLix] AgentMod.InitMod fatal: " + ex);
            }
        }

        /// <summary>
        /// Prefers the path the game provides. An empty path or any exception falls back to
        /// ResolveModFolder.
        /// </summary>
        static string ModPathOrFallback(Mod mod)
        {
            try
            {
                string p = mod?.Path;
                if (!string.IsNullOrEmpty(p)) return p;
            }
            catch { /* ignore */ }
            // Fallback: resolve from the assembly location.
            return ResolveModFolder();
        }

        internal static string ResolveModFolder()
        {
            // InitMod's resolved folder is canonical for this process; readers that run
            // after InitMod resolve through here.
            if (!string.IsNullOrWhiteSpace(_modFolder)) return _modFolder;
            // Tries the assembly's directory, then the directory from its CodeBase URI, then the
            // app domain base directory, and takes the first that is non-empty. "." is the last
            // resort.
            foreach (var hint in new[] {
                SafeGetDir(typeof(AgentMod).Assembly.Location),
                SafeGetDir(SafeCodeBaseLocalPath()),
                AppDomain.CurrentDomain.BaseDirectory })
                if (!string.IsNullOrEmpty(hint)) return hint;
            return ".";
        }

        static string SafeGetDir(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try { return Path.GetDirectoryName(path); }
            catch { return null; }
        }

        static string SafeCodeBaseLocalPath()
        {
            try
            {
                string cb = typeof(AgentMod).Assembly.CodeBase;
                if (string.IsNullOrEmpty(cb)) return null;
                // CodeBase is a file URI; LocalPath turns it back into a file-system path.
                var u = new Uri(cb);
                return u.LocalPath;
            }
            catch { return null; }
        }

        /// <summary>7D2D install root, derived from the mod folder.</summary>
        internal static string ResolveServerRoot()
        {
            return ResolveInstallPaths().ServerRoot;
        }

        internal static AgentInstallPaths ResolveInstallPaths()
        {
            // Builds a new paths object on each call from the current folder; nothing is cached.
            return AgentInstallPaths.FromModDirectory(_modFolder ?? ResolveModFolder());
        }

        static FightArenaSpawnReceiptLedger FightArenaSpawnReceipts()
        {
            lock (FightArenaSpawnReceiptsGate)
            {
                // Creation happens under the gate, so concurrent first calls still share a single
                // ledger instance.
                if (_fightArenaSpawnReceipts != null) return _fightArenaSpawnReceipts;
                string modFolder = _modFolder ?? ResolveModFolder();
                return _fightArenaSpawnReceipts = new FightArenaSpawnReceiptLedger(
                    Path.Combine(CylaLixPaths.DataDir(modFolder), "fight-arena-spawn-receipts", "v1"), null, 512);
            }
        }

        static string ClassifyOwnedEntity(string value)
        {
            // Null is treated as empty, which returns "". "drone" is checked first, so
            // "droneVehicle" gives "drone". Otherwise any vehicle token as a substring gives
            // "vehicle", e.g. "myMinibike" matches "minibike".
            value = value ?? "";
            if (value.IndexOf("drone", StringComparison.OrdinalIgnoreCase) >= 0) return "drone";
            var vehicleTokens = new[] { "vehicle", "driveable", "flyable", "bicycle", "minibike",
                "motorcycle", "4x4", "gyro", "truck" };
            return vehicleTokens.Any(token => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                ? "vehicle" : "";
        }
    }
}
