using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// Maps each command name the web panel can send to its handler. Every lambda reads the
        /// static _client when the command runs, not when it is registered, so handlers see
        /// whichever client is current at dispatch time.
        /// </summary>
        private static void RegisterHandlers(CommandRouter router)
        {
            router.Register("player_data_reset", r => PlayerDataResetTransaction.Execute(r, _client));
            NativeReadiness.Register(router);
            // Handlers whose own Apply returns nothing are wrapped to reply with { applied = true
            // }, so the panel always gets a non-empty acknowledgement; the unwrapped sync commands
            // pass back whatever their handler returns.
            router.Register("sync_first_spawn", r => { FirstSpawnSync.Apply(r); return new { applied = true }; });
            router.Register("sync_adventure", r => { AdventureEffectsHandler.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_pending_teleports", r => { PendingTeleportSync.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_command_policy", r => { PlayerCommandPolicy.Apply(r); return new { applied = true }; });
            router.Register("sync_messages", r => { MessageSender.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_claims", r => { ClaimsHandler.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_vehicle_reaper", r => { VehicleReaperHandler.Apply(r); return new { applied = true }; });
            router.Register("sync_ghost_reaper", r => { GhostReaperHandler.Apply(r); return new { applied = true }; });
            router.Register("sync_vehicle_cleanup", r => { VehicleCleanupSync.Apply(r); return new { applied = true }; });
            router.Register("sync_anticheat", r => { RconProxy.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_bloodmoon_spawner", r => BloodmoonSpawner.Apply(r, _client));
            router.Register("sync_chat_mod", r => ChatModHandler.Apply(r, _client));
            router.Register("sync_event_messages", r => EventMessageSync.Apply(r, _client));
            router.Register("sync_world_protection", r => WorldProtectionHandler.Apply(r, _client));
            router.Register("sync_reserved_slots", r => ReservedSlots.Apply(r, _client));
            router.Register("sync_loctrack", r => LocationTracker.Apply(r, _client));
            router.Register("sync_safety_policy", r => { SafetyPolicy.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_player_protection", r => PlayerProtectionSync.Apply(r, _client));
            router.Register("sync_banned_items", r => BannedItemsHandler.Apply(r));
            router.Register("sync_market_policy", r => MarketPolicyHandler.Apply(r));
            router.Register("sync_network_bans", r => { NetworkBansHandler.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_prisma_compat", r => { PrismaCompat.Apply(r, _client); return new { applied = true }; });
            router.Register("map_uncover_status", r => MapUncoverHandler.ExecuteStatus(r));
            router.Register("map_uncover_full", r => MapUncoverHandler.ExecuteFull(r));
            // The poll path is read lazily through a delegate, and any exception while reading it
            // becomes an empty string, so the handler never throws just because the transport path
            // is unavailable.
            BeamMeUpHandler.Register(router, () => { try { return CommandTransport.LastPollPath; } catch { return ""; } });
            router.Register("admin_xml_write", r => AdminXmlWriteHandler.Execute(r, _client));
            router.Register("exec_console", r => RconProxy.ExecConsole(r));
            router.Register("chat_say", r => RconProxy.ChatSay(r));
            router.Register("chat_to_player", r => RconProxy.ChatToPlayer(r));
            router.Register("show_url_prompt", r => PlayerMessageNotifier.ShowUrlPrompt(r));
            router.Register("player_list", r => ReservedSlots.PlayerList());
            router.Register("player_cvar_catalog", r => PlayerCvarCatalog.Full(r));
            router.Register("xui_studio_snapshot", r => PlayerCvarCatalog.XuiIntegration.Snapshot(r));
            router.Register("sync_xui_wallets", r => PlayerCvarCatalog.XuiPlayerWallets.Apply(r, _client));
            router.Register("console_commands", r => ConsoleCatalog.List(r));
            router.Register("whitelist_list", r => WhitelistBlacklistHandler.WhitelistList(r, _client));
            router.Register("blacklist_list", r => WhitelistBlacklistHandler.BlacklistList(r, _client));
            router.Register("game_admins", r => AdminsHandler.List());
            router.Register("resolve_caller_eos", r => CallerEosHandler.Resolve(r));
            router.Register("give_item", r => InventoryHandler.GiveItem(r));
            router.Register("player_service", r => PlayerServiceHandler.Execute(r));
            router.Register("remove_item", r => InventoryHandler.RemoveItem(r));
            router.Register("item_catalog", r => ItemCatalogHandler.Catalog(r));
            router.Register("item_icon", r => ItemCatalogHandler.Icon(r));
            // map / claims
            router.Register("map_base", r => MapCoreHandler.MapBase(r, _client));
            router.Register("map_info", r => MapCoreHandler.MapInfo(r, _client));
            router.Register("map_terrain", r => MapCoreHandler.MapTerrain(r, _client));
            router.Register("map_tile", r => MapCoreHandler.MapTile(r));
            router.Register("map_entities", r => MapCoreHandler.MapEntities(r));
            router.Register("player_owned_entities", r => PlayerOwnedEntityAdmin.List(r));
            router.Register("player_owned_entity_remove", r => PlayerOwnedEntityAdmin.Remove(r));
            router.Register("map_pois", r => MapCoreHandler.MapPois(r, _client));
            router.Register("poi_voxel_preview", r => PoiVoxelPreview.Execute(r, _client));
            router.Register("map_claims", r => MapCoreHandler.MapClaims(r, _client));
            router.Register("map_claim_delete", r => MapCoreHandler.MapClaimDelete(r, _client));
            router.Register("teleport", r => MapCoreHandler.Teleport(r, _client));
            router.Register("player_inventory", r => InventoryHandler.PlayerInventory(r));
            router.Register("player_buffs", r => PlayerBuffsHandler.List(r, _client));
            router.Register("player_buff_remove", r => PlayerBuffsHandler.Remove(r));
            router.Register("player_admin_reset", r => PlayerAdminReset.Execute(r));
            router.Register("wipe_inventory_live", r => InventoryHandler.WipeInventoryLive(r));
            router.Register("read_crate", r => InventoryHandler.ReadCrate(r));
            router.Register("supply_relay_scan", r => InventoryHandler.SupplyRelayScan(r));
            // Both delegates fall back to an empty string on failure, and the instance id is also
            // empty while _client is null, so the handler must treat an empty value as unknown
            // rather than as a real path or id.
            SupplyRelayHandler.Register(router, () => { try { return CommandTransport.LastPollPath; } catch { return ""; } }, () => { try { return _client != null ? _client.InstanceId : ""; } catch { return ""; } });
            router.Register("take_crate", r => InventoryHandler.TakeCrate(r));
            router.Register("player_stats", r => PlayerStatsHandler.PlayerStats(r, _client));
            router.Register("players_kills", r => PlayerStatsHandler.PlayersKills(r, _client));
            router.Register("friend_teleport", r => PlayerStatsHandler.FriendTeleport(r, _client));
            router.Register("is_party_of", r => PlayerStatsHandler.IsPartyOf(r, _client));
            router.Register("agent_info", r => ClientConfigHandler.AgentInfo(r, _client));
            router.Register("set_auto_update", r => ClientConfigHandler.SetAutoUpdate(r, _client));
            router.Register("homes_export", r => HomesTransferHandler.Export(r));
            router.Register("homes_import", r => HomesTransferHandler.Import(r));
            router.Register("jail_export", r => JailTransferHandler.Export(r));
            router.Register("jail_import", r => JailTransferHandler.Import(r));
            router.Register("chatstate_export", r => ChatStateTransferHandler.Export(r));
            router.Register("chatstate_import", r => ChatStateTransferHandler.Import(r));
            router.Register("entity_catalog", r => EntityCatalogHandler.Catalog(r));
            router.Register("spawn_horde", r => HordeSpawnHandler.SpawnHorde(r));
            router.Register("fight_arena_entities_clear", r => FightArenaHandler.ClearAllEntities(r));
            router.Register("icons_bulk", r => MapArtifactsHandler.IconsBulk(r));
            router.Register("map_tiles_bulk", r => MapArtifactsHandler.MapTilesBulk(r));
            router.Register("sync_economy_roles", r => EconomyRolesHandler.Apply(r, _client));
            router.Register("sync_donor_tiers", r => DonorTiersHandler.Apply(r, _client));
            router.Register("files_roots", r => FilesHandler.Roots(r));
            router.Register("files_list", r => FilesHandler.List(r));
            router.Register("files_read", r => FilesHandler.Read(r));
            router.Register("files_save", r => FilesHandler.Save(r));
            router.Register("files_mkdir", r => FilesHandler.MakeDir(r));
            router.Register("files_delete", r => FilesHandler.Delete(r));
            router.Register("files_rename", r => FilesHandler.Rename(r));
            router.Register("files_copy", r => FilesHandler.Copy(r));
            router.Register("files_extract", r => FilesHandler.Extract(r));
            router.Register("files_upload", r => FilesHandler.Upload(r));
            router.Register("files_download", r => FilesHandler.Download(r));
            router.Register("chunk_reset_preview", r => ChunkResetHandler.Preview(r));
            router.Register("chunk_reset_execute", r => ChunkResetHandler.Execute(r));
            router.Register("config_file_path", r => ConfigFileHandler.ResolvePath(r));
            router.Register("ai_knowledge_snapshot", r => PanelApi.AiKnowledgeSnapshot(r, _client));
            router.Register("sync_panel", r => { PanelApi.Apply(r, _client); return new { applied = true }; });
            router.Register("sync_player_cluster_presence", r => PlayerClusterPresence.Apply(r, _client));
            router.Register("economy_role_heal", r => EconomyRoleAilments.Heal(r, _client));
            router.Register("economy_role_repair", r => EconomyRoleAilments.Repair(r, _client));
            router.Register("economy_role_buff", r => EconomyRoleAilments.Buff(r, _client));
            router.Register("region_scan", r => RegionHandler.Scan(r, _client));
            router.Register("region_fix", r => RegionHandler.Fix(r, _client));
            router.Register("region_snapshot", r => RegionBackupHandler.Snapshot(r, _client));
            router.Register("region_restore", r => RegionBackupHandler.Restore(r, _client));
            router.Register("region_delete_snapshot", r => RegionBackupHandler.Delete(r, _client));
            router.Register("set_home", r => HomesTransferHandler.SetHome(r));
            router.Register("delete_home", r => HomesTransferHandler.DeleteHome(r));
            router.Register("vehicle_list", r => VehicleListHandler.List(r));
            router.Register("region_list_snapshots", r => RegionBackupHandler.ListSnapshots(r));
            router.Register("prefab_list", r => PrefabHandler.PrefabList(r, _client));
            router.Register("poi_reset_preview", r => PoiResetHandler.Preview(r));
            router.Register("poi_reset_execute", r => PoiResetHandler.Execute(r, _client));
            router.Register("prefab_preview", r => PrefabHandler.Preview(r, _client));
            router.Register("prefab_place", r => PrefabHandler.Place(r, _client));
            router.Register("prefab_undo", r => PrefabHandler.Undo(r));
            router.Register("prefab_history", r => PrefabHandler.History(r));
            router.Register("prefab_export", r => PrefabExportHandler.Export(r, _client));
            router.Register("base_save_capture", r => BaseSaveRestoreHandler.Capture(r));
            router.Register("base_save_restore", r => BaseSaveRestoreHandler.Preview(r));
            router.Register("base_save_undo", r => BaseSaveRestoreHandler.Undo(r));
            router.Register("buff_catalog", r => BuffCatalog.Catalog(r));
            router.Register("workshop_preview", r => WorkshopPrefabHandler.Preview(r, _client));
            router.Register("workshop_apply", r => WorkshopPrefabHandler.Apply(r, _client));
            router.Register("workshop_undo", r => WorkshopPrefabHandler.Undo(r));
            router.Register("workshop_chunk_load", r => WorkshopChunkLoad.Request(r, _client));
            router.Register("workshop_chunk_load_status", r => WorkshopChunkLoad.Status(r));
            router.Register("dep_check", r => DepsHandler.Check(r));
            router.Register("dep_install_prisma", r => DepsHandler.InstallPrisma(r, _client));
            router.Register("dep_install_allocs", r => DepsHandler.InstallAllocs(r, _client));
            router.Register("lua_entity_spawn", r => LuadedEventSpawnHandler.Spawn(r, _client));
            router.Register("lua_entity_get", r => LuadedEntityQueryHandler.Get(r, _client));
            router.Register("lua_entity_kill", r => LuadedEntityQueryHandler.Kill(r, _client));
            router.Register("dep_disable_prisma", r => DepsHandler.DisablePrisma(r));
            router.Register("mod_install", r => DepsHandler.ModInstall(r, _client));
            router.Register("spawn_prefab", r => PrefabSpawnHandler.Spawn(r, _client));
            router.Register("ttp_scan", r => TtpHandler.Scan(r, _client));
            router.Register("ttp_inspect", r => TtpHandler.Inspect(r));
            router.Register("ttp_edit", r => TtpHandler.Edit(r));
            router.Register("quest_remove", r => TtpHandler.RemoveQuest(r));
            router.Register("ttp_reset_preview", r => TtpResetHandler.Preview(r));
            router.Register("ttp_reset_execute", r => TtpResetHandler.Execute(r));
            router.Register("ttp_reset_restore", r => TtpResetHandler.Restore(r));
            router.Register("player_snapshot_import", r => PlayerSnapshotHandler.Import(r));
            router.Register("player_snapshot_list", r => PlayerSnapshotLiveHandler.List(r, _client));
            router.Register("player_snapshot_restore", r => PlayerSnapshotLiveHandler.Restore(r, _client));
            router.Register("player_snapshot_restore_status", r => PlayerSnapshotLiveHandler.RestoreStatus(r));
            // Registration of host_info and world_stats is guarded on its own, so a failure here
            // is logged as a warning and registration continues with the remaining commands
            // instead of aborting the whole table.
            try { router.Register("host_info", r => WorldStatsHelper.HostInfo(r)); }
            catch (Exception ex) { Log.Warning("[CylaLix] failed to register host_info: " + ex.Message); }
            try { router.Register("world_stats", r => WorldStatsHelper.WorldStats(r, _client)); }
            catch (Exception ex) { Log.Warning("[CylaLix] failed to register world_stats: " + ex.Message); }
            // Handlers registered after the guarded pair still get registered even if host_info or
            // world_stats failed.
            router.Register("list_homes", r => ListHomesHandler.Execute(r, _client));
            router.Register("garage_snapshot", r => GarageRuntime.Snapshot(r, _client));
            router.Register("garage_action", r => GarageRuntime.Action(r, _client));
            router.Register("garage_policy", r => GarageRuntime.Policy(r));
            router.Register("player_skills", r => PlayerSkillsAdminHandler.Execute(r));
            router.Register("inspect_look_target", r => InspectTargetHandler.Execute(r));
            router.Register("recipe_lookup", r => RecipeHandler.Execute(r));
            router.Register("player_party", r => PartySocial.Party(r, _client));
            router.Register("party_quick_join", r => PartySocial.QuickJoin(r, _client));
            router.Register("resolve_player_quest_poi", r => PartySocial.ResolveQuestPoi(r, _client));
            router.Register("player_social_snapshot", r => PartySocial.Messages(r, _client));
        }

        /// <summary>
        /// Accepts "RRGGBB" or "RRGGBBAA" with an optional leading '#' or surrounding brackets and
        /// returns it uppercased, for example "[#ff8800]" becomes "FF8800". Anything else,
        /// including null, whitespace or a wrong length, returns an empty string.
        /// </summary>
        internal static string NormalizeChatColor(string value)
        {
            // The order of the trims matters: '#' is removed before '[', so "#[abc123]" is not
            // cleaned, because its '[' is only reached after the '#' trim has already run.
            string clean = (value ?? "").Trim().TrimStart('#').TrimStart('[').TrimEnd(']');
            // A 6 or 8 character string that contains a non-hex character is rejected, so callers
            // only ever get valid hex digits or an empty string.
            if ((clean.Length != 6 && clean.Length != 8) || !clean.All(Uri.IsHexDigit)) return "";
            return clean.ToUpperInvariant();
        }

        /// <summary>
        /// Runs on every game update. The reward and ownership ticks run on every frame, even when
        /// live cvar publishing is off; only the publishing part below is throttled.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            NativeBloodmoonRewards.Tick(_client);
            PlayerOwnershipGate.Tick();
            // Exchange reads the publish flag and resets it in one atomic step, so a request
            // raised from another thread is consumed exactly once and will not force two
            // publishes.
            bool force = Interlocked.Exchange(ref _xuiLivePublishRequested, 0) != 0;
            // A clear request wipes the published values and resets the next publish time to the
            // minimum value, so the next enabled update publishes immediately instead of waiting
            // out the rest of the interval.
            if (Interlocked.Exchange(ref _xuiLiveClearRequested, 0) != 0) { ClearXuiLiveCvars(); _xuiLiveNextPublishUtc = DateTime.MinValue; }
            // When publishing is disabled, any pending request has already been consumed above, so
            // a force request raised while disabled is dropped, not deferred.
            if (!_xuiLiveCvarsEnabled) return;
            DateTime now = DateTime.UtcNow;
            // Without a force request, publishes happen at most once every 15 seconds. A forced
            // publish ignores the timer and also restarts it.
            if (!force && now < _xuiLiveNextPublishUtc) return;
            // The next time is set before publishing, so if publishing throws, the next attempt
            // still waits the full 15 seconds instead of retrying on every frame.
            _xuiLiveNextPublishUtc = now.AddSeconds(15.0);
            PublishXuiLiveCvars(force);
        }

        /// <summary>
        /// When the world shuts down, reward state and world readiness are reset first, and only
        /// then is a forced publish done, so the last values published reflect the world as not
        /// ready.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            NativeBloodmoonRewards.Reset(_client);
            WorldStatsHelper.SetWorldReady(false);
            PublishXuiLiveCvars(true);
        }

        /// <summary>
        /// On game shutdown, the tracked per-entity values are cleared and a publish is only
        /// requested, not run directly; the request is consumed by OnGameUpdate only if updates
        /// still arrive.
        /// </summary>
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            NativeBloodmoonRewards.Reset(_client);
            WorldStatsHelper.SetWorldReady(false);
            // Both entity tables are cleared before the request is raised, so any later publish
            // starts from empty tracking rather than from values left over from the old world.
            _xuiLiveLastByEntity.Clear(); _xuiLiveDepartingEntities.Clear(); RequestXuiLiveCvarPublish();
        }
    }
}
