/*
 * Holds the command-name strings of the wire protocol as public const fields of one static class,
 * so callers refer to an identifier instead of retyping a literal. Every value is lowercase
 * snake_case, and no two fields share a value, so each string names exactly one command. Because
 * they are const, the C# compiler copies each literal into every assembly that uses it, so a
 * changed value reaches other assemblies only after they are recompiled. As compile-time constants
 * they can also serve as switch case labels, which static readonly fields could not. The class has
 * no state or behavior, and the order of its fields and section comments means nothing to the
 * compiler.
 */
namespace CylaLix.Protocol
{
    /// <summary>Wire-protocol command name strings. Constants so a typo is a compile error.</summary>
    public static class Rpc
    {
        // readiness / misc
        public const string NativeReadiness = "native_readiness";
        // moderation
        public const string AuditJournal = "audit_journal";
        public const string BloodmoonJournal = "bloodmoon_journal";
        /// <summary>
        /// This value differs from player_admin_reset further down; the two are separate commands,
        /// and neither string is a prefix of the other.
        /// </summary>
        public const string PlayerDataReset = "player_data_reset";

        // ---------- (4a) core execute + roster ----------
        public const string ExecConsole = "exec_console";
        /// <summary>
        /// C# string comparison with == is ordinal and case-sensitive, so an incoming name must
        /// match these lowercase values exactly; "Chat_Say" would not equal ChatSay.
        /// </summary>
        public const string ChatSay = "chat_say";
        public const string ChatToPlayer = "chat_to_player";
        public const string ShowUrlPrompt = "show_url_prompt";
        public const string PlayerList = "player_list";
        public const string PlayerCVarCatalog = "player_cvar_catalog";

        // ---------- (4b) XUI Studio ----------
        public const string XuiStudioSnapshot = "xui_studio_snapshot";
        /// <summary>
        /// Values starting with sync_ are spread through the class (here, then from
        /// SyncEconomyRoles onward), so search for that prefix to find them all, not for one
        /// section.
        /// </summary>
        public const string SyncXuiWallets = "sync_xui_wallets";

        // ---------- (4c) ListEditor / display ----------
        public const string WhitelistList = "whitelist_list";
        public const string GameAdmins = "game_admins";
        /// <summary>
        /// The identifier leaves off the _list suffix that the value carries, unlike WhitelistList
        /// just above, so the two list commands are named differently on the C# side only.
        /// </summary>
        public const string Blacklist = "blacklist_list";
        /// <summary>
        /// The value starts with the plural players_, while the per-player commands below use
        /// player_; a prefix match on player_ does not catch it, because the seventh character is
        /// s, not an underscore.
        /// </summary>
        public const string PlayersKills = "players_kills";

        // ---------- (4d) friends / homes / jail + SM exports ----------
        public const string FriendTeleport = "friend_teleport";
        public const string IsPartyOf = "is_party_of";
        /// <summary>
        /// The exports and imports come in pairs (homes, jail, chatstate) whose values differ only
        /// in the final _export or _import word.
        /// </summary>
        public const string HomesExport = "homes_export";
        public const string HomesImport = "homes_import";
        public const string JailExport = "jail_export";
        public const string JailImport = "jail_import";
        /// <summary>
        /// The value joins chat and state with no underscore, though the identifier has two
        /// capitalised words, so splitting the identifier at its capitals gives chat_state_export,
        /// which does not match.
        /// </summary>
        public const string ChatStateExport = "chatstate_export";
        public const string ChatStateImport = "chatstate_import";

        // ---------- (4e) update / policies ----------
        public const string AgentInfo = "agent_info";
        public const string SetAutoUpdate = "set_auto_update";

        // ---------- (5-8) CS-only content surface ----------
        public const string EntityCatalog = "entity_catalog";
        public const string BuffCatalog = "buff_catalog";
        /// <summary>
        /// Verb-first values such as spawn_horde, and later spawn_prefab, list_homes and set_home,
        /// sit beside noun-first ones like prefab_list, so related commands do not always share a
        /// prefix.
        /// </summary>
        public const string SpawnHorde = "spawn_horde";
        public const string FightArenaEntitiesClear = "fight_arena_entities_clear";
        public const string LuaEntitySpawn = "lua_entity_spawn";
        public const string LuaEntityGet = "lua_entity_get";
        public const string LuaEntityKill = "lua_entity_kill";
        public const string ConsoleCommands = "console_commands";
        public const string GiveItem = "give_item";
        public const string PlayerService = "player_service";
        public const string RemoveItem = "remove_item";
        public const string WipeInventoryLive = "wipe_inventory_live";
        public const string ReadCrate = "read_crate";
        public const string TakeCrate = "take_crate";
        public const string ItemCatalog = "item_catalog";
        public const string ItemIcon = "item_icon";
        public const string PlayerSkills = "player_skills";
        public const string PlayerBuffs = "player_buffs";
        public const string PlayerBuffRemove = "player_buff_remove";
        public const string PlayerAdminReset = "player_admin_reset";
        public const string PlayerSnapshotImport = "player_snapshot_import";
        public const string PlayerSnapshotList = "player_snapshot_list";
        public const string PlayerSnapshotRestore = "player_snapshot_restore";
        /// <summary>
        /// This is a separate command from PlayerSnapshotRestore whose value adds _status to that
        /// one, so a match on the prefix player_snapshot_restore takes both; only exact equality
        /// tells them apart.
        /// </summary>
        public const string PlayerSnapshotRestoreStatus = "player_snapshot_restore_status";
        public const string RecipeLookup = "recipe_lookup";
        public const string PlayerParty = "player_party";
        public const string PartyQuickJoin = "party_quick_join";
        public const string ResolvePlayerQuestPoi = "resolve_player_quest_poi";
        public const string PlayerSocialSnapshot = "player_social_snapshot";
        public const string PlayerInventory = "player_inventory";
        public const string PlayerStats = "player_stats";
        public const string InspectLookTarget = "inspect_look_target";
        public const string PlayerOwnedEntities = "player_owned_entities";
        public const string PlayerOwnedEntityRemove = "player_owned_entity_remove";
        public const string ListHomes = "list_homes";
        public const string GarageSnapshot = "garage_snapshot";
        public const string GarageAction = "garage_action";
        public const string GaragePolicy = "garage_policy";
        public const string SupplyRelayScan = "supply_relay_scan";
        public const string SupplyRelayTake = "supply_relay_take";
        public const string SupplyRelayReceipt = "supply_relay_receipt";
        public const string TtpScan = "ttp_scan";
        public const string TtpInspect = "ttp_inspect";
        public const string TtpEdit = "ttp_edit";
        /// <summary>
        /// quest_remove sits among the ttp_ values but has no ttp_ prefix, so a lookup by prefix
        /// would not group it with them.
        /// </summary>
        public const string QuestRemove = "quest_remove";
        public const string TtpResetPreview = "ttp_reset_preview";
        public const string TtpResetExecute = "ttp_reset_execute";
        public const string TtpResetRestore = "ttp_reset_restore";
        public const string SyncEconomyRoles = "sync_economy_roles";
        public const string SyncDonorTiers = "sync_donor_tiers";
        public const string SyncMessages = "sync_messages";
        public const string EconomyRoleHeal = "economy_role_heal";
        public const string EconomyRoleRepair = "economy_role_repair";
        public const string EconomyRoleBuff = "economy_role_buff";
        public const string RegionScan = "region_scan";
        public const string RegionFix = "region_fix";
        public const string RegionSnapshot = "region_snapshot";
        public const string RegionRestore = "region_restore";
        public const string RegionDeleteSnapshot = "region_delete_snapshot";
        /// <summary>
        /// Here snapshots is plural, while region_snapshot and region_delete_snapshot use the
        /// singular, so the three do not share the suffix snapshot_ or snapshots.
        /// </summary>
        public const string RegionListSnapshots = "region_list_snapshots";
        public const string ChunkResetPreview = "chunk_reset_preview";
        public const string ChunkResetExecute = "chunk_reset_execute";
        public const string VehicleList = "vehicle_list";
        public const string SpawnPrefab = "spawn_prefab";
        public const string PrefabList = "prefab_list";
        public const string PrefabPreview = "prefab_preview";
        public const string PrefabPlace = "prefab_place";
        public const string PrefabUndo = "prefab_undo";
        public const string PrefabHistory = "prefab_history";
        public const string PrefabExport = "prefab_export";
        public const string BaseSaveCapture = "base_save_capture";
        public const string BaseSaveRestore = "base_save_restore";
        public const string BaseSaveUndo = "base_save_undo";
        public const string WorkshopPreview = "workshop_preview";
        public const string WorkshopApply = "workshop_apply";
        public const string WorkshopUndo = "workshop_undo";
        public const string WorkshopChunkLoad = "workshop_chunk_load";
        /// <summary>
        /// As with the snapshot restore status, workshop_chunk_load is a prefix of this value, so
        /// only an exact comparison keeps the load command and its status query apart.
        /// </summary>
        public const string WorkshopChunkLoadStatus = "workshop_chunk_load_status";
        public const string ModInstall = "mod_install";
        public const string DepCheck = "dep_check";
        public const string DepInstallPrisma = "dep_install_prisma";
        public const string DepInstallAllocs = "dep_install_allocs";
        public const string DepDisablePrisma = "dep_disable_prisma";
        /// <summary>
        /// icons_bulk and map_tiles_bulk use plural nouns with _bulk, while their single forms
        /// (item_icon, map_tile) are singular and word the names differently.
        /// </summary>
        public const string IconsBulk = "icons_bulk";
        public const string MapTilesBulk = "map_tiles_bulk";
        public const string MapBase = "map_base";
        public const string MapInfo = "map_info";
        public const string MapTerrain = "map_terrain";
        public const string MapTile = "map_tile";
        public const string MapEntities = "map_entities";
        public const string MapPois = "map_pois";
        public const string PoiVoxelPreview = "poi_voxel_preview";
        public const string PoiResetPreview = "poi_reset_preview";
        public const string PoiResetExecute = "poi_reset_execute";
        public const string MapClaims = "map_claims";
        public const string MapClaimDelete = "map_claim_delete";
        /// <summary>
        /// The single-home commands use singular home and put the verb first, while list_homes and
        /// the homes_ export/import pair use homes.
        /// </summary>
        public const string SetHome = "set_home";
        public const string GoHome = "go_home";
        public const string DeleteHome = "delete_home";
        public const string Teleport = "teleport";
        public const string HostInfo = "host_info";
        public const string WorldStats = "world_stats";
        public const string FilesRoots = "files_roots";
        public const string FilesList = "files_list";
        public const string FilesRead = "files_read";
        public const string FilesSave = "files_save";
        public const string FilesMkdir = "files_mkdir";
        public const string FilesDelete = "files_delete";
        public const string FilesRename = "files_rename";
        public const string FilesCopy = "files_copy";
        public const string FilesExtract = "files_extract";
        public const string FilesUpload = "files_upload";
        public const string FilesDownload = "files_download";
        /// <summary>
        /// config_file_path uses singular file and no files_ prefix, so it falls outside the eleven
        /// files_ commands just above, despite its position.
        /// </summary>
        public const string ConfigFilePath = "config_file_path";
        public const string AiKnowledgeSnapshot = "ai_knowledge_snapshot";
        public const string SyncPanel = "sync_panel";
        public const string ResolveCallerEos = "resolve_caller_eos";
        public const string AdminXmlWrite = "admin_xml_write";
        public const string SyncFirstSpawn = "sync_first_spawn";
        /// <summary>
        /// BeamMeUpReceipt is declared before BeamMeUp, and field order has no effect. Since
        /// beam_me_up is a prefix of beam_me_up_receipt, code that matched by prefix instead of
        /// equality would take the receipt for the base command.
        /// </summary>
        public const string BeamMeUpReceipt = "beam_me_up_receipt";
        public const string BeamMeUp = "beam_me_up";
        public const string SyncAdventure = "sync_adventure";
        public const string SyncCommandPolicy = "sync_command_policy";
        public const string SyncMarketPolicy = "sync_market_policy";
        public const string SyncClaims = "sync_claims";
        public const string SyncVehicleReaper = "sync_vehicle_reaper";
        public const string SyncVehicleCleanup = "sync_vehicle_cleanup";
        public const string SyncGhostReaper = "sync_ghost_reaper";
        /// <summary>
        /// The value writes anticheat as one word though the identifier capitalises Cheat;
        /// sync_anti_cheat would not match.
        /// </summary>
        public const string SyncAntiCheat = "sync_anticheat";
        /// <summary>
        /// The identifier capitalises Moon, but the value uses bloodmoon as one word, the same as
        /// BloodmoonJournal, whose identifier does not capitalise it; both identifier spellings
        /// lead to the same token.
        /// </summary>
        public const string SyncBloodMoonSpawner = "sync_bloodmoon_spawner";
        public const string MapUncoverFull = "map_uncover_full";
        /// <summary>
        /// map_uncover_status and map_uncover_full share only the map_uncover_ prefix and neither
        /// contains the other, so matching on either full value picks one command.
        /// </summary>
        public const string MapUncoverStatus = "map_uncover_status";
        public const string SyncChatMod = "sync_chat_mod";
        public const string SyncEventMessages = "sync_event_messages";
        public const string SyncWorldProtection = "sync_world_protection";
        public const string SyncReservedSlots = "sync_reserved_slots";
        /// <summary>
        /// The value writes loctrack as one word though the identifier has LocTrack, so the string
        /// cannot be rebuilt from the identifier.
        /// </summary>
        public const string SyncLocTrack = "sync_loctrack";
        public const string SyncBannedItems = "sync_banned_items";
        public const string SyncNetworkBans = "sync_network_bans";
        public const string SyncPrismaCompat = "sync_prisma_compat";
        public const string WaypointAdmin = "waypoint_admin";
        public const string SyncPendingTeleports = "sync_pending_teleports";
        public const string SyncSafetyPolicy = "sync_safety_policy";
        public const string SyncPlayerProtection = "sync_player_protection";
        /// <summary>
        /// A new command is one more public const string with a lowercase value that no other field
        /// already uses; a repeated value would make two identifiers name the same command, and
        /// duplicate string case labels in one switch are a compile error.
        /// </summary>
        public const string SyncPlayerClusterPresence = "sync_player_cluster_presence";
    }
}
