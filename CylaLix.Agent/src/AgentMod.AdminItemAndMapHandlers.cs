/*
 * RPC handlers that serve admin lists, player identity, item give/remove, player service actions,
 * the item catalog and icons, map data and player-owned entities. Each handler turns its JToken
 * payload into a request object, using a default request when the payload is null. It does the
 * game work inside a MainThread.Run closure that writes into captured locals or a response object,
 * then serializes a response with JToken.FromObject. The response is built right after
 * MainThread.Run returns, so the handlers rely on that call finishing the work first.
 * HandleRemoveItem and HandleMapTerrain are truly asynchronous: the first polls for client
 * confirmation, the second builds terrain on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// Builds the console command list by reflection. It returns an empty response when there
        /// is no console instance or no command collection can be found. Any exception is logged as
        /// a warning, and the response is returned as far as it was filled, which leaves Commands
        /// at its default when the failure comes before the final sort.
        /// </summary>
        private static Task<JToken> HandleConsoleCommands(JToken payload)
        {
            var resp = new ConsoleCommandsResponse();
            try
            {
                SdtdConsole console = SingletonMonoBehaviour<SdtdConsole>.Instance;
                if (console == null)
                    return Task.FromResult(JToken.FromObject(resp));
                // Tries the non-public m_Commands field first and falls back to a public
                // parameterless GetCommands method, so the list is still found when only one of
                // the two exists.
                FieldInfo field = console.GetType().GetField("m_Commands",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                System.Collections.IEnumerable commands = null;
                if (field != null)
                    commands = field.GetValue(console) as System.Collections.IEnumerable;
                if (commands == null)
                {
                    MethodInfo getCommands = console.GetType().GetMethod("GetCommands",
                        BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (getCommands != null)
                        commands = getCommands.Invoke(console, null) as System.Collections.IEnumerable;
                }
                if (commands == null)
                    return Task.FromResult(JToken.FromObject(resp));

                // Removes duplicates by primary name, ignoring case, and the first command seen
                // wins. For example, if "Help" comes before "help", the second one is dropped with
                // all of its aliases.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var entries = new List<ConsoleCommandEntry>();
                foreach (object command in commands)
                {
                    if (command == null) continue;
                    Type type = command.GetType();
                    // A command's own GetCommands supplies its names: the first non-empty name
                    // becomes the primary name and the rest become aliases. For example, ["say",
                    // null, "s"] gives the name "say" and the aliases ["s"], because null entries
                    // turn into "" and are filtered out.
                    var names = type.GetMethod("GetCommands", Type.EmptyTypes)?.Invoke(command, null)
                        as System.Collections.IEnumerable;
                    string[] aliases = names?.Cast<object>()
                        .Select(o => o?.ToString() ?? "")
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToArray() ?? Array.Empty<string>();
                    // A command that exposes no usable name cannot be listed or deduplicated, so
                    // it is skipped.
                    if (aliases.Length == 0) continue;
                    string name = aliases[0];
                    if (!seen.Add(name)) continue;
                    // A missing description becomes "", while a missing or non-string help text
                    // stays null, so the response can tell "no help" apart from empty text.
                    string description = type.GetMethod("GetDescription", Type.EmptyTypes)?.Invoke(command, null) as string ?? "";
                    string help = type.GetMethod("GetHelp", Type.EmptyTypes)?.Invoke(command, null) as string;
                    int permissionLevel = 0;
                    // This has its own try so that a throwing property getter costs only this
                    // command its permission level. In that case, and for a non-int value, the
                    // level stays 0.
                    try
                    {
                        object level = type.GetProperty("DefaultPermissionLevel")?.GetValue(command);
                        if (level is int value)
                            permissionLevel = value;
                    }
                    catch { }
                    entries.Add(new ConsoleCommandEntry
                    {
                        Name = name,
                        Aliases = aliases.Skip(1).ToArray(),
                        Description = description?.Trim() ?? "",
                        Help = help?.Trim(),
                        PermissionLevel = permissionLevel
                    });
                }
                // Sorts by name, ignoring case, so the order does not depend on how the console
                // stores its commands.
                resp.Commands = entries.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception ex)
            {
                Log.Warning("[CylaLix] ConsoleCommands RPC: " + ex.Message);
            }
            return Task.FromResult(JToken.FromObject(resp));
        }

        /// <summary>
        /// Reads the whitelist and resolves the file location in a separate call. Source is the
        /// resolved source, plus ":" and the path when a path is known.
        /// </summary>
        private static Task<JToken> HandleWhitelistList(JToken payload)
        {
            List<ServerAdminXml.Whitelisted> entries = ServerAdminXml.ReadWhitelist(s => Log.Out("[CylaLix] " + s));
            ServerAdminXml.Resolved file = ServerAdminXml.ResolvePath(null);
            return Task.FromResult(JToken.FromObject(new WhitelistListResponse
            {
                Source = file.Source + (file.Path != null ? ":" + file.Path : ""),
                Entries = entries.Select(e => new WhitelistedEntry
                {
                    SteamId = e.SteamId,
                    Name = e.Name,
                    Platform = e.Platform
                }).ToArray()
            }));
        }

        private static Task<JToken> HandleBlacklist(JToken payload)
        {
            // Uses the read that returns a status so the response can tell a failed read apart
            // from an empty blacklist. Source comes from the File of that same read, not from a
            // separate resolve.
            ServerAdminXml.BlacklistRead read = ServerAdminXml.ReadBlacklistWithStatus(s => Log.Out("[CylaLix] " + s));
            ServerAdminXml.Resolved file = read.File;
            return Task.FromResult(JToken.FromObject(new BlacklistResponse
            {
                ReadSucceeded = read.ReadSucceeded,
                Source = file.Source + (file.Path != null ? ":" + file.Path : ""),
                Entries = read.Entries.Select(e => new BlacklistedEntry
                {
                    PlatformId = e.PlatformId,
                    Name = e.Name,
                    Platform = e.Platform,
                    Reason = e.Reason,
                    UnbanDate = e.UnbanDate
                }).ToArray()
            }));
        }

        /// <summary>
        /// Reads the admin list the same way as the whitelist: entries from one call, location from
        /// a separate ResolvePath(null).
        /// </summary>
        private static Task<JToken> HandleGameAdmins(JToken payload)
        {
            List<ServerAdminXml.AdminUser> admins = ServerAdminXml.ReadAdmins(s => Log.Out("[CylaLix] " + s));
            ServerAdminXml.Resolved file = ServerAdminXml.ResolvePath(null);
            return Task.FromResult(JToken.FromObject(new GameAdminsResponse
            {
                Source = file.Source + (file.Path != null ? ":" + file.Path : ""),
                Entries = admins.Select(e => new GameAdminEntry
                {
                    SteamId = e.SteamId,
                    PermissionLevel = e.PermissionLevel,
                    Name = e.Name
                }).ToArray()
            }));
        }

        /// <summary>
        /// Maps an online player's entity id to a prefixed platform identifier. Ok stays false when
        /// no client matches, when the identifier is empty, or when anything throws, because the
        /// catch swallows the exception.
        /// </summary>
        private static Task<JToken> HandleResolveCallerEos(JToken payload)
        {
            var req = payload?.ToObject<ResolveCallerEosRequest>() ?? new ResolveCallerEosRequest();
            var resp = new ResolveCallerEosResponse { Ok = false };
            MainThread.Run(() =>
            {
                try
                {
                    ClientInfo client = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(req.EntityId);
                    if (client == null)
                        return;
                    // Prefers the cross-platform identifier and falls back to the platform
                    // identifier, then to "".
                    string eos = client.CrossplatformId?.ReadablePlatformUserIdentifier
                        ?? client.PlatformId?.ReadablePlatformUserIdentifier ?? "";
                    if (string.IsNullOrEmpty(eos))
                        return;
                    // An identifier with no underscore gets a prefix. The prefix is "EOS" when a
                    // cross-platform id exists; otherwise it is the platform id's identifier
                    // string, or "EOS" if that is null. For example, a platform identifier string
                    // P with the readable id abc gives "P_abc".
                    if (!eos.Contains("_"))
                    {
                        string prefix = client.CrossplatformId == null
                            ? client.PlatformId?.PlatformIdentifierString ?? "EOS"
                            : "EOS";
                        eos = prefix + "_" + eos;
                    }
                    resp.Eos = eos;
                    resp.Ok = true;
                }
                catch { }
            });
            return Task.FromResult(JToken.FromObject(resp));
        }

        /// <summary>
        /// Gives an item to an online player. The locals below are captured by the main-thread
        /// closure and copied into the response afterwards.
        /// </summary>
        private static Task<JToken> HandleGiveItem(JToken payload)
        {
            var req = payload?.ToObject<GiveItemRequest>() ?? new GiveItemRequest();
            bool ok = true;
            string err = null;
            bool playerNotified = false;
            string deliveryPath = null;
            int acceptedQuantity = 0;
            int emittedStacks = 0;
            int maxStackSize = 0;
            bool deliveryUncertain = false;
            MainThread.Run(() =>
            {
                try
                {
                    // Matches on the readable platform id or the internal id. There is no null
                    // check on Instance, Clients or List, so a missing manager throws; the outer
                    // catch then reports the exception message with ok false.
                    ClientInfo client = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.List.FirstOrDefault(c =>
                        c?.PlatformId?.ReadablePlatformUserIdentifier == req.PlatformId ||
                        c?.InternalId?.ReadablePlatformUserIdentifier == req.PlatformId);
                    if (client == null)
                    {
                        ok = false;
                        err = "player not online";
                        return;
                    }
                    // Checks the item class before any delivery, so an unknown name fails without
                    // touching the player.
                    if (ItemClass.GetItemClass(req.ItemName, true) == null)
                    {
                        ok = false;
                        err = "unknown item class: " + req.ItemName;
                        return;
                    }
                    // Marked uncertain before GiveDetailed runs. If GiveDetailed throws, the outer
                    // catch leaves this flag true, so the caller knows items may already have been
                    // handed out.
                    deliveryUncertain = true;
                    ItemDeliveryResult result = ItemGiver.GiveDetailed(client, req.ItemName, req.Quantity,
                        req.Quality, req.Magnitude, req.StackBlob, false);
                    acceptedQuantity = result.AcceptedQuantity;
                    emittedStacks = result.EmittedStacks;
                    maxStackSize = result.MaxStackSize;
                    // Once a result exists, the flag follows the real outcome instead.
                    deliveryUncertain = result.Outcome == ItemDeliveryOutcome.Uncertain;
                    // This is set whenever any quantity was accepted, even when the outcome is not
                    // Accepted, so a partial delivery still reports where the items went.
                    if (acceptedQuantity > 0)
                        deliveryPath = "inventory-or-ground";
                    // Any outcome other than Accepted fails the request with the delivery's own
                    // error and skips the notification.
                    if (result.Outcome != ItemDeliveryOutcome.Accepted)
                    {
                        ok = false;
                        err = result.Error;
                        return;
                    }
                    // The whisper has its own try so that a chat failure never turns a successful
                    // give into an error. playerNotified becomes true only after the whisper
                    // returns. The localized item name is preferred, and NotificationQuantity,
                    // when set, replaces the quantity shown to the player.
                    if (req.NotifyPlayer)
                    {
                        try
                        {
                            string itemName = req.ItemName;
                            string localized = ItemClass.GetItemClass(req.ItemName, true)?.GetLocalizedItemName();
                            if (!string.IsNullOrWhiteSpace(localized))
                                itemName = localized;
                            string sender = GiveItemNotification.ResolveSender(req);
                            ChatNative.Whisper(client, sender, AgentMessages.T("agent.admin_give_received",
                                V(new (string, object)[]
                                {
                                    ("quantity", req.NotificationQuantity ?? req.Quantity),
                                    ("item", itemName)
                                })));
                            playerNotified = true;
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
            });
            return Task.FromResult(JToken.FromObject(new GiveItemResponse
            {
                Ok = ok,
                Error = err,
                DeliveryPath = deliveryPath,
                PlayerNotified = playerNotified,
                AcceptedQuantity = acceptedQuantity,
                EmittedStacks = emittedStacks,
                MaxStackSize = maxStackSize,
                DeliveryUncertain = deliveryUncertain
            }));
        }

        /// <summary>
        /// Runs one named maintenance action against a player's character or saved data. Ok stays
        /// false unless an action finishes, and exceptions become the Error text.
        /// </summary>
        private static Task<JToken> HandlePlayerService(JToken payload)
        {
            var req = payload?.ToObject<PlayerServiceRequest>() ?? new PlayerServiceRequest();
            var resp = new PlayerServiceResponse { Ok = false };
            MainThread.Run(() =>
            {
                try
                {
                    // Trims and lower-cases the action, so " Remove_Death" matches "remove_death";
                    // a null action falls through to unsupported.
                    string action = (req.Action ?? "").Trim().ToLowerInvariant();
                    EntityPlayer player;
                    ClientInfo client = PlayerResolve.Online(req.PlatformId, out player);
                    // Removes a death online by decrementing the live Died counter and syncing it
                    // to the client. Otherwise it edits the offline player data file. Both paths
                    // refuse when the count is already 0, so it never goes negative.
                    if (action == "remove_death")
                    {
                        if (client != null && player != null)
                        {
                            if (player.Died <= 0)
                            {
                                resp.Error = "death_count_already_zero";
                                return;
                            }
                            player.Died -= 1;
                            ResetUtil.Sync(client, player);
                            resp.Ok = true;
                            resp.Message = "One death was removed.";
                            return;
                        }
                        // This offline path is also taken when a client was found but no player
                        // entity was resolved.
                        string saveDirectory, playerId, error;
                        if (!ResetUtil.ResolveOfflineFile(req.PlatformId, out saveDirectory, out playerId, out error))
                        {
                            resp.Error = error;
                            return;
                        }
                        PlayerDataFile data;
                        if (!ResetUtil.LoadOffline(saveDirectory, playerId, out data, out error))
                        {
                            resp.Error = error;
                            return;
                        }
                        if (data.deaths <= 0)
                        {
                            resp.Error = "death_count_already_zero";
                            return;
                        }
                        data.deaths--;
                        data.Save(saveDirectory, playerId);
                        resp.Ok = true;
                        resp.Message = "One death was removed.";
                        return;
                    }
                    // Works only online, because it acts on the live Progression and then syncs
                    // it. After the reset, skill points and the experience deficit are forced to
                    // 0.
                    if (action == "reset_skills")
                    {
                        if (client == null || player == null)
                        {
                            resp.Error = "player_must_be_online";
                            return;
                        }
                        player.Progression?.ResetProgression(true, false, false);
                        if (player.Progression != null)
                        {
                            player.Progression.SkillPoints = 0;
                            player.Progression.ExpDeficit = 0;
                        }
                        ResetUtil.Sync(client, player);
                        resp.Ok = true;
                        resp.Message = "Skills and level were reset.";
                        return;
                    }
                    // Refuses while the player is connected. A backup must succeed before anything
                    // is deleted, and an empty backup result aborts with profile_backup_failed.
                    if (action == "reset_profile")
                    {
                        if (client != null)
                        {
                            resp.Error = "player_must_be_offline";
                            return;
                        }
                        string saveDirectory, playerId, error;
                        if (!ResetUtil.ResolveOfflineFile(req.PlatformId, out saveDirectory, out playerId, out error))
                        {
                            resp.Error = error;
                            return;
                        }
                        if (string.IsNullOrEmpty(ResetUtil.BackupTtp(saveDirectory, playerId)))
                        {
                            resp.Error = "profile_backup_failed";
                            return;
                        }
                        string profilePath = Path.Combine(saveDirectory, playerId + ".ttp");
                        if (!File.Exists(profilePath))
                        {
                            resp.Error = "profile_not_found";
                            return;
                        }
                        // Deletes the profile and any ".bak" copy next to it, then checks again
                        // that the profile is gone before reporting success.
                        File.Delete(profilePath);
                        string backupPath = profilePath + ".bak";
                        if (File.Exists(backupPath))
                            File.Delete(backupPath);
                        if (File.Exists(profilePath))
                        {
                            resp.Error = "profile_delete_failed";
                            return;
                        }
                        resp.Ok = true;
                        resp.Message = "Profile reset. A backup was saved.";
                        return;
                    }
                    // Reached only when none of the three action names matched.
                    resp.Error = "unsupported_service_action";
                }
                catch (Exception ex)
                {
                    resp.Error = ex.Message;
                }
            });
            return Task.FromResult(JToken.FromObject(resp));
        }

        /// <summary>
        /// Removes items from a player. Then, when the main-thread step asks for it, waits until
        /// the client confirms the removal. The state object carries the request and results
        /// between the main-thread step and the polling loop.
        /// </summary>
        private static async Task<JToken> HandleRemoveItem(JToken payload)
        {
            var state = new RemoveItemState
            {
                req = payload?.ToObject<RemoveItemRequest>() ?? new RemoveItemRequest(),
                ok = false,
                err = null,
                available = 0,
                removed = 0,
                verifyClientRemoval = false,
                verifySection = "",
                baselineBeltRevision = 0L,
                baselineBagRevision = 0L,
                baselineEquipmentRevision = 0L
            };
            // RemoveOnMainThread fills ok, available and err, and decides through
            // verifyClientRemoval whether confirmation is needed.
            MainThread.Run(state.RemoveOnMainThread);
            if (state.verifyClientRemoval && state.ok)
            {
                bool verified = false;
                // Polls up to 80 times with 250 ms between tries: 80 × 250 ms = 20 s, which
                // matches the timeout message below.
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    // A new check object is made for each attempt and seeded with remaining =
                    // available and newerAuthoritativeSync = false, so the main-thread check has
                    // to actively report both a zero count and a newer sync.
                    var check = new RemoveItemCheck { State = state };
                    await Task.Delay(250);
                    check.remaining = state.available;
                    check.newerAuthoritativeSync = false;
                    MainThread.Run(check.CheckOnMainThread);
                    // An error set during a check ends the polling at once and keeps that error.
                    if (state.err != null)
                        break;
                    // Success needs both a remaining count of 0 and a newer authoritative sync;
                    // only then is the whole available count reported as removed.
                    if (check.remaining == 0 && check.newerAuthoritativeSync)
                    {
                        verified = true;
                        state.removed = state.available;
                        break;
                    }
                }
                // Without confirmation the request fails with a removed count of 0. The timeout
                // message is used only when no earlier error was recorded.
                if (!verified)
                {
                    state.ok = false;
                    state.removed = 0;
                    if (state.err == null)
                        state.err = "client did not confirm item removal within 20 seconds";
                }
            }
            return JToken.FromObject(new RemoveItemResponse
            {
                Ok = state.ok,
                RemovedCount = state.removed,
                AvailableCount = state.available,
                Error = state.err
            });
        }

        /// <summary>
        /// Builds the item catalog on the main thread. A null result becomes an empty array, and
        /// GeneratedAtUnixMs is the time the response is built, in Unix milliseconds.
        /// </summary>
        private static Task<JToken> HandleItemCatalog(JToken payload)
        {
            var req = payload?.ToObject<ItemCatalogRequest>() ?? new ItemCatalogRequest();
            List<ItemEntry> items = null;
            MainThread.Run(() =>
            {
                items = ItemBrowser.Catalog(req.IncludeHidden);
            });
            return Task.FromResult(JToken.FromObject(new ItemCatalogResponse
            {
                Items = items?.ToArray() ?? Array.Empty<ItemEntry>(),
                GeneratedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }));
        }

        /// <summary>
        /// Reads icon bytes on the main thread. A throw is swallowed and treated as not found, so
        /// the response then has Found false and an empty PngBase64.
        /// </summary>
        private static Task<JToken> HandleItemIcon(JToken payload)
        {
            var req = payload?.ToObject<ItemIconRequest>() ?? new ItemIconRequest();
            byte[] bytes = null;
            MainThread.Run(() =>
            {
                try
                {
                    bytes = ItemBrowser.ReadIconBytes(req.IconName);
                }
                catch { }
            });
            return Task.FromResult(JToken.FromObject(new ItemIconResponse
            {
                Found = bytes != null,
                PngBase64 = bytes != null ? Convert.ToBase64String(bytes) : ""
            }));
        }

        /// <summary>
        /// Generates the base map image. The default Found = false response is replaced only when
        /// an image was produced, so a failed generation returns no bounds.
        /// </summary>
        private static Task<JToken> HandleMapBase(JToken payload)
        {
            var resp = new MapBaseResponse { Found = false };
            MainThread.Run(() =>
            {
                var (png, widthPx, heightPx, tileSize, worldMinX, worldMinZ, worldMaxX, worldMaxZ) = MapHelper.GenerateBase();
                if (png != null)
                {
                    resp = new MapBaseResponse
                    {
                        Found = true,
                        PngBase64 = Convert.ToBase64String(png),
                        WidthPx = widthPx,
                        HeightPx = heightPx,
                        TileSize = tileSize,
                        WorldMinX = worldMinX,
                        WorldMinZ = worldMinZ,
                        WorldMaxX = worldMaxX,
                        WorldMaxZ = worldMaxZ
                    };
                }
            });
            return Task.FromResult(JToken.FromObject(resp));
        }

        /// <summary>
        /// Replaces the empty response with whatever MapHelper.GetInfo returns on the main thread.
        /// </summary>
        private static Task<JToken> HandleMapInfo(JToken payload)
        {
            var resp = new MapInfoResponse();
            MainThread.Run(() =>
            {
                resp = MapHelper.GetInfo();
            });
            return Task.FromResult(JToken.FromObject(resp));
        }

        private static async Task<JToken> HandleMapTerrain(JToken payload)
        {
            var req = payload?.ToObject<MapTerrainRequest>() ?? new MapTerrainRequest();
            // Terrain is built on the thread pool with Task.Run, not through MainThread.Run.
            // ConfigureAwait(false) lets the serialization continue on any thread.
            MapTerrainResponse terrain = await Task.Run(() => TerrainMapHelper.Build(req.MaxSamples)).ConfigureAwait(false);
            return JToken.FromObject(terrain);
        }

        /// <summary>
        /// Returns one map tile, but only for the map generation the caller expects. A blank
        /// GenerationId accepts any generation; otherwise the generations are compared ignoring
        /// case.
        /// </summary>
        private static Task<JToken> HandleMapTile(JToken payload)
        {
            var req = payload?.ToObject<MapTileRequest>() ?? new MapTileRequest();
            byte[] bytes = null;
            string generation = "";
            MainThread.Run(() =>
            {
                var snapshot = MapHelper.CurrentMapSnapshot();
                generation = snapshot.Item2;
                if (string.IsNullOrWhiteSpace(req.GenerationId) ||
                    string.Equals(req.GenerationId, generation, StringComparison.OrdinalIgnoreCase))
                {
                    // Reads the tile and takes a second snapshot. If the first snapshot value,
                    // which ReadTile uses, or the generation changed during the read, the bytes
                    // are dropped. The new generation is returned with Found false so the caller
                    // can request again for that generation.
                    bytes = MapHelper.ReadTile(snapshot.Item1, req.Z, req.X, req.Y);
                    var after = MapHelper.CurrentMapSnapshot();
                    if (!string.Equals(snapshot.Item1, after.Item1, StringComparison.Ordinal) ||
                        !string.Equals(snapshot.Item2, after.Item2, StringComparison.Ordinal))
                    {
                        bytes = null;
                        generation = after.Item2;
                    }
                }
            });
            return Task.FromResult(JToken.FromObject(new MapTileResponse
            {
                Found = bytes != null,
                PngBase64 = bytes != null ? Convert.ToBase64String(bytes) : "",
                GenerationId = generation
            }));
        }

        private static Task<JToken> HandleMapEntities(JToken payload)
        {
            var resp = new MapEntitiesResponse();
            MainThread.Run(() =>
            {
                // Replaces the response with MapHelper.Snapshot called with 500.
                resp = MapHelper.Snapshot(500);
            });
            return Task.FromResult(JToken.FromObject(resp));
        }

        /// <summary>
        /// Lists the entities a player owns, with positions. When ResetUtil.Resolve fails, only
        /// Error is set and Online stays false.
        /// </summary>
        private static Task<JToken> HandlePlayerOwnedEntities(JToken payload)
        {
            var req = payload?.ToObject<PlayerOwnedEntitiesRequest>() ?? new PlayerOwnedEntitiesRequest();
            var resp = new PlayerOwnedEntitiesResponse();
            MainThread.Run(() =>
            {
                ClientInfo client;
                EntityPlayer player;
                string error;
                if (!ResetUtil.Resolve(req.PlatformId, out client, out player, out error))
                {
                    resp.Error = error;
                    return;
                }
                resp.Online = true;
                var entries = new List<PlayerOwnedEntityEntry>();
                // Iterates over a copy made by ToList, and a null owned list counts as empty.
                foreach (OwnedEntityData owned in (player.ownedEntities ?? new List<OwnedEntityData>()).ToList())
                {
                    if (owned == null) continue;
                    int entityId = V3Compat.GetOwnedEntityId(owned);
                    int classId = V3Compat.GetOwnedEntityClassId(owned);
                    string className = "";
                    try
                    {
                        // A failing class-name lookup leaves "", so one bad record does not stop
                        // the listing.
                        className = EntityClass.GetEntityClassName(classId) ?? "";
                    }
                    catch { }
                    Entity entity = GameManager.Instance?.World?.GetEntity(entityId);
                    string displayName = "";
                    string typeName = "";
                    if (entity != null)
                    {
                        try
                        {
                            displayName = (entity as EntityAlive)?.EntityName ?? "";
                        }
                        catch { }
                        try
                        {
                            typeName = entity.GetType().Name ?? "";
                        }
                        catch { }
                    }
                    // The kind is classified from the class name, display name and type name
                    // joined with spaces. Records that get an empty kind are left out.
                    string kind = ClassifyOwnedEntity(className + " " + displayName + " " + typeName);
                    if (kind.Length == 0) continue;
                    double x = 0d;
                    double y = 0d;
                    double z = 0d;
                    bool fromRecord = false;
                    // Uses the live position when the entity is loaded. Otherwise it reads
                    // LastKnownPosition from the owned record by member lookup, and missing
                    // coordinates become 0.
                    if (entity != null)
                    {
                        UnityEngine.Vector3 position = entity.GetPosition();
                        x = position.x;
                        y = position.y;
                        z = position.z;
                    }
                    else
                    {
                        try
                        {
                            object lastKnown = V3Compat.GetMember(owned, "LastKnownPosition");
                            x = Convert.ToDouble(V3Compat.GetMember(lastKnown, "x") ?? 0);
                            y = Convert.ToDouble(V3Compat.GetMember(lastKnown, "y") ?? 0);
                            z = Convert.ToDouble(V3Compat.GetMember(lastKnown, "z") ?? 0);
                            // fromRecord is true only when a LastKnownPosition object exists. A
                            // throw partway through can leave some coordinates set while the
                            // source still reads "none".
                            fromRecord = lastKnown != null;
                        }
                        catch { }
                    }
                    // The name falls back from the display name to the class name to the type
                    // name, whichever comes first non-empty.
                    entries.Add(new PlayerOwnedEntityEntry
                    {
                        EntityId = entityId,
                        ClassId = classId,
                        Name = displayName.Length > 0 ? displayName : className.Length > 0 ? className : typeName,
                        DisplayName = displayName,
                        ClassName = className,
                        PositionSource = entity != null ? "live_entity" : fromRecord ? "owned_record" : "none",
                        Kind = kind,
                        Loaded = entity != null,
                        X = x,
                        Y = y,
                        Z = z
                    });
                }
                // Sorts by kind, then name, then entity id, so the order stays stable between
                // calls.
                resp.Entities = entries
                    .OrderBy(e => e.Kind)
                    .ThenBy(e => e.Name)
                    .ThenBy(e => e.EntityId)
                    .ToArray();
            });
            return Task.FromResult(JToken.FromObject(resp));
        }
    }
}
