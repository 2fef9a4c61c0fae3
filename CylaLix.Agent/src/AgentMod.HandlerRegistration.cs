/*
 * Binds command names on a CommandRouter to their handlers, and holds a few helpers and game-event
 * hooks that the same class uses. Most sync commands are inline lambdas: each turns a null payload
 * into a default request object, pushes the values into static settings, and returns the same {
 * applied = true } reply. The other commands go to methods on three handler objects, which are
 * created once per RegisterHandlers call and shared by every command bound to them, or to methods
 * of this class. The game-update hook consumes publish and clear flags with Interlocked.Exchange
 * and limits XUI live cvar publishing to one run every 15 seconds unless a publish is forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private static void RegisterHandlers(CommandRouter router)
        {
            // These three instances live for as long as the router keeps their delegates, so any
            // state one of them holds is shared by every command bound to it below.
            var c = new RequestHandlers(); var h = new Handlers(); var ch = new CommandHandlers();
            // A null payload becomes an empty PlayerDataResetRequest rather than an error. This is
            // the one inline handler that awaits its work and returns that work's result instead
            // of the plain applied reply.
            router.Register("player_data_reset", async r => JToken.FromObject(await PlayerDataReset.HandleAsync(r?.ToObject<PlayerDataResetRequest>() ?? new PlayerDataResetRequest())));
            NativeReadiness.Register(router);
            // A null payload still calls SetSpawn, passing the coordinates of a default
            // SyncFirstSpawnRequest.
            router.Register("sync_first_spawn", r => { var q = r?.ToObject<SyncFirstSpawnRequest>() ?? new SyncFirstSpawnRequest(); SpawnPatch.SetSpawn(q.X, q.Y, q.Z); return Applied(); });
            // One payload feeds two separate stores: the adventure area bounds and teleport delay
            // go to AdventureConfig, and the cooldown, rolling 24-hour limit and staff bypass
            // settings go to TeleportPolicy.
            router.Register("sync_adventure", r => { var q = r?.ToObject<SyncAdventureRequest>() ?? new SyncAdventureRequest(); AdventureConfig.Set(q.XMin, q.XMax, q.ZMin, q.ZMax, q.Y, q.TpDelaySeconds); TeleportPolicy.Configure(q.TeleportCooldownSeconds, q.TeleportRolling24HourLimit, q.TeleportStaffBypass, q.TeleportStaffPermissionLevel); return Applied(); });
            // When Entries is null, the ?. passes null to ApplySync rather than an empty sequence.
            // Each entry becomes a tuple of platform id, coordinates and remove flag, and
            // IsFullSnapshot is passed along with them.
            router.Register("sync_pending_teleports", r => { var q = r?.ToObject<SyncPendingTeleportsRequest>() ?? new SyncPendingTeleportsRequest(); SpawnPatch.ApplySync(q.Entries?.Select(e => (e.PlatformId, e.X, e.Y, e.Z, e.Remove)), q.IsFullSnapshot); return Applied(); });
            // A single policy payload sets, in order, the disabled, known, ack-suppressed and
            // alias command lists, and then the reset regions.
            router.Register("sync_command_policy", r => { var q = r?.ToObject<SyncCommandPolicyRequest>() ?? new SyncCommandPolicyRequest(); CommandPolicy.Set(q.Disabled); CommandPolicy.SetKnown(q.Known); CommandPolicy.SetAckSuppressed(q.AckSuppressed); CommandPolicy.SetAliases(q.Aliases); ResetRegionPolicy.Set(q.ResetRegions); return Applied(); });
            // The locale and messages are read straight from the raw JSON with no request type. A
            // missing key, or a null payload, passes null for that argument.
            router.Register("sync_messages", r => { AgentMessages.Set((string)r?["locale"], r?["messages"]?.ToObject<Dictionary<string, string>>()); return Applied(); });
            router.Register("sync_claims", r => { ClaimEnforcer.SetClaims((r?.ToObject<SyncClaimsRequest>() ?? new SyncClaimsRequest()).Claims); return Applied(); });
            router.Register("sync_vehicle_reaper", r => { VehicleSyncReaper.SetEnabled((r?.ToObject<SyncVehicleReaperRequest>() ?? new SyncVehicleReaperRequest()).Enabled); return Applied(); });
            router.Register("sync_ghost_reaper", c.SyncGhostReaper);
            router.Register("sync_vehicle_cleanup", c.SyncVehicleCleanup);
            router.Register("sync_anticheat", c.SyncAntiCheat);
            router.Register("sync_bloodmoon_spawner", c.SyncBloodMoonSpawner);
            router.Register("sync_chat_mod", c.SyncChatMod);
            router.Register("sync_event_messages", c.SyncEventMessages);
            router.Register("sync_world_protection", c.SyncWorldProtection);
            router.Register("sync_reserved_slots", c.SyncReservedSlots);
            router.Register("sync_loctrack", c.SyncLocTrack);
            router.Register("sync_safety_policy", c.SyncSafetyPolicy);
            router.Register("sync_player_protection", c.SyncPlayerProtection);
            router.Register("sync_banned_items", c.SyncBannedItems);
            router.Register("sync_market_policy", c.SyncMarketPolicy);
            router.Register("sync_network_bans", c.SyncNetworkBans);
            router.Register("sync_prisma_compat", c.SyncPrismaCompat);
            router.Register("map_uncover_status", c.MapUncoverStatus);
            router.Register("map_uncover_full", c.MapUncoverFull);
            // The receipt directory is read lazily through a delegate, and any exception while
            // reading it becomes an empty string, so the handler never throws just because the data
            // folder is unavailable.
            BeamMeUpHandler.Register(router, () => { try { return c.GetBeamMeUpReceiptsDir(); } catch { return ""; } });
            router.Register("admin_xml_write", c.AdminXmlWrite);
            router.Register("exec_console", c.ExecConsole);
            router.Register("chat_say", c.ChatSay);
            router.Register("chat_to_player", c.ChatToPlayer);
            router.Register("show_url_prompt", c.ShowUrlPrompt);
            router.Register("player_list", c.PlayerList);
            router.Register("player_cvar_catalog", c.PlayerCVarCatalog);
            router.Register("xui_studio_snapshot", c.XuiStudioSnapshot);
            router.Register("sync_xui_wallets", c.SyncXuiWallets);
            // From here on, handlers are methods of this class itself rather than of the handler
            // objects.
            router.Register("console_commands", HandleConsoleCommands);
            router.Register("whitelist_list", HandleWhitelistList);
            router.Register("blacklist_list", HandleBlacklist);
            router.Register("game_admins", HandleGameAdmins);
            router.Register("resolve_caller_eos", HandleResolveCallerEos);
            router.Register("give_item", HandleGiveItem);
            router.Register("player_service", HandlePlayerService);
            router.Register("remove_item", HandleRemoveItem);
            router.Register("item_catalog", HandleItemCatalog);
            router.Register("item_icon", HandleItemIcon);
            // map / claims
            router.Register("map_base", HandleMapBase);
            router.Register("map_info", HandleMapInfo);
            router.Register("map_terrain", HandleMapTerrain);
            router.Register("map_tile", HandleMapTile);
            router.Register("map_entities", HandleMapEntities);
            router.Register("player_owned_entities", HandlePlayerOwnedEntities);
            router.Register("player_owned_entity_remove", h.HandleRemoveOwnedEntity);
            router.Register("map_pois", h.HandleMapPois);
            router.Register("poi_voxel_preview", h.HandleMapPoiVoxels);
            router.Register("map_claims", h.HandleMapClaims);
            router.Register("map_claim_delete", h.HandleRemoveLandClaim);
            router.Register("teleport", h.HandleTeleport);
            router.Register("player_inventory", h.HandlePlayerInventory);
            router.Register("player_buffs", h.HandlePlayerBuffs);
            router.Register("player_buff_remove", h.HandleRemovePlayerBuff);
            router.Register("player_admin_reset", h.HandleResetPlayerAdmin);
            router.Register("wipe_inventory_live", h.HandleWipeInventoryLive);
            router.Register("read_crate", h.HandleReadCrate);
            router.Register("supply_relay_scan", h.HandleSupplyRelayScan);
            // The directory falls back to an empty string on failure; the authority is the Relay
            // authority bound on the router, and reading it throws while none is bound, so no
            // receipt is ever written under an unknown authority.
            SupplyRelayHandler.Register(router, () => { try { return h.GetSupplyRelayReceiptsDir(); } catch { return ""; } }, new SupplyRelayAuthorityState { router = router }.ReadAuthority);
            router.Register("take_crate", h.HandleTakeCrate);
            router.Register("player_stats", h.HandlePlayerStats);
            router.Register("players_kills", h.HandlePlayersKills);
            router.Register("friend_teleport", h.HandleFriendTeleport);
            router.Register("is_party_of", h.HandleIsPartyOf);
            router.Register("agent_info", h.HandleAgentInfo);
            router.Register("set_auto_update", ch.SetAutoUpdate);
            router.Register("homes_export", ch.HomesExport);
            router.Register("homes_import", ch.HomesImport);
            router.Register("jail_export", ch.JailExport);
            router.Register("jail_import", ch.JailImport);
            router.Register("chatstate_export", ch.ChatStateExport);
            router.Register("chatstate_import", ch.ChatStateImport);
            router.Register("entity_catalog", ch.EntityCatalog);
            router.Register("spawn_horde", ch.SpawnHorde);
            router.Register("fight_arena_entities_clear", ch.FightArenaEntitiesClear);
            router.Register("icons_bulk", ch.IconsBulk);
            router.Register("map_tiles_bulk", ch.MapTilesBulk);
            router.Register("sync_economy_roles", ch.SyncEconomyRoles);
            router.Register("sync_donor_tiers", ch.SyncDonorTiers);
            router.Register("files_roots", ch.FilesRoots);
            router.Register("files_list", ch.FilesList);
            router.Register("files_read", ch.FilesRead);
            router.Register("files_save", ch.FilesSave);
            router.Register("files_mkdir", ch.FilesMkdir);
            router.Register("files_delete", ch.FilesDelete);
            router.Register("files_rename", ch.FilesRename);
            router.Register("files_copy", ch.FilesCopy);
            router.Register("files_extract", h.FilesExtract);
            router.Register("files_upload", h.FilesUpload);
            router.Register("files_download", h.FilesDownload);
            router.Register("chunk_reset_preview", h.ChunkResetPreview);
            router.Register("chunk_reset_execute", h.ChunkResetExecute);
            router.Register("config_file_path", h.ConfigFilePath);
            router.Register("ai_knowledge_snapshot", h.AiKnowledge);
            router.Register("sync_panel", h.SyncPanel);
            router.Register("sync_player_cluster_presence", h.SyncPlayerClusterPresence);
            router.Register("economy_role_heal", h.EconomyHeal);
            router.Register("economy_role_repair", h.EconomyRepair);
            router.Register("economy_role_buff", h.EconomyBuff);
            router.Register("region_scan", h.RegionScan);
            router.Register("region_fix", h.RegionFix);
            router.Register("region_snapshot", h.RegionSnapshot);
            router.Register("region_restore", h.RegionRestore);
            router.Register("region_delete_snapshot", h.RegionDeleteSnapshot);
            router.Register("set_home", h.SetHome);
            router.Register("delete_home", h.DeleteHome);
            router.Register("vehicle_list", h.VehicleList);
            // These two calls register more commands from within this class, between the
            // handler-object bindings above and below.
            RegisterWorldToolHandlers(router);
            RegisterPlayerToolHandlers(router);
            // GoHome is defined below and answers immediately, without waiting for the teleport to
            // finish.
            router.Register("go_home", GoHome);
            router.Register("party_quick_join", c.PartyQuickJoin);
            router.Register("resolve_player_quest_poi", c.ResolvePlayerQuestPoi);
            router.Register("player_social_snapshot", c.PlayerSocialSnapshot);
        }

        /// <summary>The { applied = true } acknowledgement of the sync commands above.</summary>
        private static Task<JToken> Applied() => Task.FromResult(JToken.FromObject(new { applied = true }));

        /// <summary>
        /// Sends an online player to one of their homes with the same delay as chat /tp. Home names
        /// are lowercased as /settp stores them; an unknown home or an offline player is refused.
        /// </summary>
        private static Task<JToken> GoHome(JToken payload)
        {
            // A missing platformId becomes "", and the home name is trimmed and lowercased before
            // the lookup, so "  Base " looks up "base".
            string pid = (string)payload?["platformId"] ?? "", name = ((string)payload?["name"] ?? "").Trim().ToLower();
            var home = HomePoints.Get(pid, name);
            ClientInfo client = null;
            // The online lookup is handed to MainThread.Run and is skipped when there is no home,
            // which leaves client null so that no teleport is scheduled.
            if (home != null) MainThread.Run(() => client = PlayerResolve.Online(pid));
            // A delay of zero or less falls back to 5 seconds. For example, 3 gives 3000 ms below,
            // and 0 gives 5000 ms.
            int delaySec = AdventureConfig.TpDelaySeconds > 0 ? AdventureConfig.TpDelaySeconds : 5;
            // The returned task is not awaited, so the reply goes out while the delayed teleport
            // is still pending.
            if (client != null) DelayedPlayerTeleport.HomeAsync(client, home.X, home.Y, home.Z, delaySec * 1000);
            // When both checks fail, the missing-home error takes precedence. ok is true only when
            // an online client was found, and error is then null.
            return Task.FromResult(JToken.FromObject(new { ok = client != null, error = home == null ? "no home with that name" : client == null ? "player not online" : null }));
        }

        /// <summary>
        /// Returns an upper-case hex colour, or "" for anything else. For example, " [#ff8800] " is
        /// trimmed to "[#ff8800]", loses '[' to give "#ff8800]", loses ']' to give "#ff8800", loses
        /// '#' to give "ff8800", and comes back as "FF8800". A null value gives "".
        /// </summary>
        internal static string NormalizeChatColor(string value)
        {
            // The order of the trims matters: '[' is removed before '#', so "#[abc123]" is not
            // cleaned, because its '[' is only reached after the bracket trim has already run.
            string clean = (value ?? "").Trim().TrimStart('[').TrimEnd(']').TrimStart('#');
            // Only 6-digit RGB or 8-digit RGBA hex is accepted, so "abc" (length 3) and "gg8800"
            // (not hex) both return "".
            if ((clean.Length != 6 && clean.Length != 8) || !clean.All(Uri.IsHexDigit)) return "";
            return clean.ToUpperInvariant();
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // The rewards and the ownership gate tick on every update, before any of the XUI
            // throttling below can return early.
            NativeBloodmoonRewards.Tick(_client);
            PlayerOwnershipGate.Tick();
            // Exchange reads the flag and resets it to 0 in one step, so a request raised from
            // another thread is consumed exactly once.
            bool force = Interlocked.Exchange(ref _xuiLivePublishRequested, 0) != 0;
            // After a clear, the next publish time is reset to MinValue, so the next enabled
            // update publishes at once instead of waiting out the 15 seconds.
            if (Interlocked.Exchange(ref _xuiLiveClearRequested, 0) != 0) { ClearXuiLiveCvars(); _xuiLiveNextPublishUtc = DateTime.MinValue; }
            // When publishing is disabled, any pending publish request has already been consumed
            // above and is dropped, although a clear request is still carried out.
            if (!_xuiLiveCvarsEnabled) return;
            DateTime now = DateTime.UtcNow;
            // A forced request skips the throttle. Without one, an update before the scheduled
            // time does nothing.
            if (!force && now < _xuiLiveNextPublishUtc) return;
            // The next publish time is set before publishing, so a publish at 12:00:00 schedules
            // the next one for 12:00:15, and updates in between are skipped unless forced.
            _xuiLiveNextPublishUtc = now.AddSeconds(15.0);
            PublishXuiLiveCvars(force);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            NativeBloodmoonRewards.Reset(_client);
            WorldStatsHelper.SetWorldReady(false);
            // At world shutdown the forced publish is called directly, not through the request
            // flag, so it runs within this event rather than on a later update.
            PublishXuiLiveCvars(true);
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            NativeBloodmoonRewards.Reset(_client);
            WorldStatsHelper.SetWorldReady(false);
            // The per-entity caches are emptied first. After that, only the publish request flag
            // is set, and OnGameUpdate consumes it on a later update.
            _xuiLiveLastByEntity.Clear(); _xuiLiveDepartingEntities.Clear(); RequestXuiLiveCvarPublish();
        }
    }
}
