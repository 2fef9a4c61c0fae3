/*
 * Handles the game's mod events for player login, spawn, disconnect, kills, deaths, game messages,
 * chat and game start, and keeps a per-player set of live custom variables for the UI. Login runs
 * a fixed chain of admission gates, and any gate can refuse the player with a message. Only a
 * login that passes every gate is marked admitted and triggers a variable publish. Spawn and
 * disconnect keep the shared departing-entity set and last-published cache in step with
 * PublishXuiLiveCvars, which skips departing players and resends only changed values unless
 * forced. Kill and death handlers work out who was involved and raise events on the shared client
 * when it is set, and both chat paths pass trimmed text to DispatchLocalChatImpl.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CylaLix.Protocol;
using UnityEngine;
using Newtonsoft.Json;
using System.Net.Http;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// Builds one row of values per connected player and writes each value as a buff custom
        /// variable, both locally and over the network. With force set, every value is resent.
        /// Otherwise a value is sent when there is no usable cached row, or when it differs from
        /// the cached row by 0.001 or more.
        /// </summary>
        private static void PublishXuiLiveCvars(bool force)
        {
            // When disabled, nothing is written, and the cache and departing set are left as they
            // are.
            if (!_xuiLiveCvarsEnabled) return;
            World world = GameManager.Instance?.World;
            // worldReady gates every per-player stat. If the world is not marked ready, rows are
            // still published, but the ready flag, player count, time and stats are all zero.
            bool worldReady = WorldStatsHelper.WorldReady && world != null;
            var players = new List<KeyValuePair<ClientInfo, EntityPlayer>>();
            try
            {
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                if (list != null && world != null)
                {
                    // ToArray takes a copy of the client list before the loop runs. A failure on
                    // one client is swallowed, so the remaining clients are still collected.
                    foreach (ClientInfo client in list.Where(c => c != null).ToArray())
                    {
                        try
                        {
                            // Skips clients with no entity yet (a negative id) and players flagged
                            // as leaving by OnPlayerDisconnected, so a departing player is neither
                            // counted nor given fresh values.
                            if (client.entityId < 0 || _xuiLiveDepartingEntities.Contains(client.entityId)) continue;
                            EntityPlayer player = world.GetEntity(client.entityId) as EntityPlayer;
                            if (player != null) players.Add(new KeyValuePair<ClientInfo, EntityPlayer>(client, player));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            int playerCount = worldReady ? players.Count : 0;
            int maxPlayers = 0;
            try
            {
                // The preference value wins, and the server config string is read only when the
                // preference is zero or negative. A failed parse leaves maxPlayers at 0, any
                // exception resets it to 0, and negatives are clamped, so the published maximum is
                // never below zero.
                maxPlayers = WorldStatsHelper.PrefInt("ServerMaxPlayerCount");
                if (maxPlayers <= 0)
                {
                    string raw;
                    if (WorldStatsHelper.ServerConfig().TryGetValue("ServerMaxPlayerCount", out raw)) int.TryParse(raw, out maxPlayers);
                }
            }
            catch { maxPlayers = 0; }
            if (maxPlayers < 0) maxPlayers = 0;

            int day = 0, hour = 0, minute = 0;
            if (worldReady)
            {
                try
                {
                    // Hours are clamped to 0..23 and minutes to 0..59. If the conversion throws,
                    // the row is downgraded to not-ready with zero count and time, the same as
                    // when the world is not ready.
                    var elems = GameUtils.WorldTimeToElements(world.worldTime);
                    day = Math.Max(0, elems.Days);
                    hour = Math.Max(0, Math.Min(23, elems.Hours));
                    minute = Math.Max(0, Math.Min(59, elems.Minutes));
                }
                catch { worldReady = false; playerCount = 0; day = hour = minute = 0; }
            }

            // Collects every entity that gets a row in this pass, so cache entries for anyone else
            // can be dropped afterwards.
            var liveIds = new HashSet<int>();
            foreach (var pair in players)
            {
                ClientInfo client = pair.Key;
                EntityPlayer player = pair.Value;
                liveIds.Add(player.entityId);
                // Each stat is read in its own try, so one failing getter leaves only that value
                // at 0. priority is 1 when the admin permission level is 0 or lower, and 0
                // otherwise.
                float level = 0f, stage = 0f, zeds = 0f, deaths = 0f, priority = 0f, locationCode = 0f;
                if (worldReady)
                {
                    try { level = Math.Max(0, player.Progression?.Level ?? 0); } catch { }
                    try { stage = Math.Max(0, player.gameStage); } catch { }
                    try { zeds = Math.Max(0, player.KilledZombies); } catch { }
                    try { deaths = Math.Max(0, player.Died); } catch { }
                    try { priority = GameManager.Instance.adminTools.Users.GetUserPermissionLevel(client) <= 0 ? 1f : 0f; } catch { }
                    try { locationCode = XuiLocationCode(player, world, _xuiLiveLocationPrivacy); } catch { }
                }
                float wallet = 0f;
                float vehicle = 0f;
                float roleCode = 0f;
                // Wallet and vehicle come from a cache guarded by _xuiWalletLock. A missing entry,
                // or one with fewer than two values, leaves both at 0.
                lock (_xuiWalletLock)
                {
                    float[] cached;
                    if (_xuiWalletByEntity.TryGetValue(player.entityId, out cached) && cached.Length >= 2)
                    {
                        wallet = cached[0];
                        vehicle = cached[1];
                    }
                }
                try
                {
                    // The role lookup uses the platform id, falls back to the internal id, and
                    // uses an empty string if neither is present.
                    string roleId = client.PlatformId?.ReadablePlatformUserIdentifier ?? client.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    roleCode = EconomyRoleStore.GetRoleCodeFor(roleId);
                }
                catch { }
                // The order of these values must match XuiLiveCvarNames index by index, because
                // values[i] is written under XuiLiveCvarNames[i] and compared with last[i].
                float[] values = new float[] { worldReady ? 1f : 0f, playerCount, maxPlayers, day, hour, minute, locationCode, level, stage, zeds, deaths, priority, wallet, vehicle, roleCode };
                float[] last;
                // A cached row is trusted only when its length matches the new row; otherwise
                // every value is resent.
                bool hasLast = _xuiLiveLastByEntity.TryGetValue(player.entityId, out last) && last != null && last.Length == values.Length;
                bool allSet = true;
                for (int i = 0; i < XuiLiveCvarNames.Length; i++)
                {
                    // Example: a cached wallet of 120.0 and a new value of 120.0004 differ by less
                    // than 0.001, so that variable is skipped. A new value of 120.5 would be sent.
                    if (!force && hasLast && Math.Abs(last[i] - values[i]) < 0.001f) continue;
                    try
                    {
                        SetCustomVarCompat(player.Buffs, XuiLiveCvarNames[i], values[i], false);
                        SetCustomVarNetworkCompat(player.Buffs, XuiLiveCvarNames[i], values[i]);
                    }
                    catch (Exception ex)
                    {
                        allSet = false;
                        Log.Warning($"[CylaLix] XUI CVar {XuiLiveCvarNames[i]} entity={player.entityId}: {ex.Message}");
                    }
                }
                // The row is cached only if every write succeeded. After a partial failure, the
                // next unforced pass compares against the older cached row, or resends everything
                // if there is none, so failed values get retried.
                if (allSet) _xuiLiveLastByEntity[player.entityId] = values;
            }
            // Drops cached rows for entities that got no row in this pass, so an entity id that
            // comes back later is published in full.
            foreach (int stale in _xuiLiveLastByEntity.Keys.Where(id => !liveIds.Contains(id)).ToArray()) _xuiLiveLastByEntity.Remove(stale);
            // A departing id stays in the set until the connection manager no longer has a client
            // for it, or until the lookup throws. Until then the player stays out of publishing.
            _xuiLiveDepartingEntities.RemoveWhere(id =>
            {
                try { return SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(id) == null; }
                catch { return true; }
            });
        }

        /// <summary>
        /// Zeroes every live variable on each connected player. The finally block then empties the
        /// last-published cache, the departing set and the wallet cache. This reset happens even
        /// when the world or client list is missing or zeroing throws, so the next publish starts
        /// from scratch.
        /// </summary>
        private static void ClearXuiLiveCvars()
        {
            try
            {
                World world = GameManager.Instance?.World;
                var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                if (world == null || list == null) return;
                foreach (ClientInfo client in list.Where(c => c != null).ToArray())
                {
                    EntityPlayer player = world.GetEntity(client.entityId) as EntityPlayer;
                    if (player == null) continue;
                    foreach (string name in XuiLiveCvarNames)
                    {
                        try
                        {
                            // Each variable is zeroed in its own try, so one failing name doesn't
                            // stop the rest.
                            SetCustomVarCompat(player.Buffs, name, 0f, false);
                            SetCustomVarNetworkCompat(player.Buffs, name, 0f);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            finally
            {
                _xuiLiveLastByEntity.Clear();
                _xuiLiveDepartingEntities.Clear();
                lock (_xuiWalletLock) _xuiWalletByEntity.Clear();
            }
        }

        /// <summary>
        /// hidden gives 0. biome gives 1 to 5 from substrings of the lowercased biome name. Any
        /// other privacy value, or a biome name that matches nothing, falls through to the position
        /// check below.
        /// </summary>
        private static float XuiLocationCode(EntityPlayer player, World world, string privacy)
        {
            if (privacy == "hidden") return 0f;
            if (privacy == "biome")
            {
                string biome = "";
                try
                {
                    Vector3 p = player.position;
                    biome = (world.GetBiome((int)p.x, (int)p.z)?.m_sBiomeName ?? "").Trim().ToLowerInvariant();
                }
                catch { biome = ""; }
                // Order matters when a name contains several keywords: wasteland is tested first,
                // so a name containing both wasteland and burnt gives 5.
                if (biome.Contains("wasteland")) return 5f;
                if (biome.Contains("burnt") || biome.Contains("burned")) return 2f;
                if (biome.Contains("desert")) return 3f;
                if (biome.Contains("snow") || biome.Contains("winter")) return 4f;
                if (biome.Contains("forest") || biome.Contains("pine")) return 1f;
            }

            // Within 256 of the origin on both x and z gives 10. Otherwise the sign of z, then x,
            // picks 11 to 14. Example: position (300, 0, -40) is outside the centre box, z is
            // negative and x is non-negative, so the result is 13.
            Vector3 pos = player.position;
            if (Math.Abs(pos.x) < 256f && Math.Abs(pos.z) < 256f) return 10f;
            if (pos.z >= 0f) return pos.x >= 0f ? 11f /*NE*/ : 12f /*NW*/;
            return pos.x >= 0f ? 13f /*SE*/ : 14f /*SW*/;
        }

        // ---------- Player lifecycle ----------

        private static ModEvents.EModEventResult OnPlayerLogin(ref ModEvents.SPlayerLoginData data)
        {
            // Gates run in a fixed order, and a data reset in progress is checked first. The first
            // refusal sets the message shown to the player and stops both the other handlers and
            // the game's own login handling.
            if (PlayerDataReset.Active)
            {
                data.CustomMessage = "CylaLix player data reset is in progress. Please reconnect when maintenance is complete.";
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }

            if (PlayerSnapshotManager.LoginBlocked(data.ClientInfo))
            {
                data.CustomMessage = "Your player save is being restored by an administrator. Please reconnect in a moment.";
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }

            string clusterRejection = PlayerClusterAdmission.RejectReason(data.ClientInfo);
            if (clusterRejection != null)
            {
                data.CustomMessage = clusterRejection;
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }

            string ownershipRejection = PlayerOwnershipGate.LoginRejectReason(data.ClientInfo);
            if (ownershipRejection != null)
            {
                data.CustomMessage = ownershipRejection;
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }

            string itemRejection = PlayerClusterItemTranslator.LoginTranslateRejectReason(data.ClientInfo);
            if (itemRejection != null)
            {
                data.CustomMessage = itemRejection;
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }

            // Ban and reserved-slot checks share one try. If either throws, the error is only
            // logged and login carries on to the admission step instead of being refused.
            try
            {
                string banRejection = NetworkBans.EvaluateLogin(data.ClientInfo);
                if (banRejection != null) { data.CustomMessage = banRejection; return ModEvents.EModEventResult.StopHandlersAndVanilla; }
                string reservedRejection = ReservedSlots.EvaluateLogin(data.ClientInfo);
                if (reservedRejection != null) { data.CustomMessage = reservedRejection; return ModEvents.EModEventResult.StopHandlersAndVanilla; }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ReservedSlots login gate: " + ex.Message); }
            // Admission starts only after every gate has passed, and it can still fail with the
            // restore message. OnPlayerDisconnected calls CompleteLoginAdmission for the client.
            if (!PlayerSnapshotManager.TryBeginLoginAdmission(data.ClientInfo))
            {
                data.CustomMessage = "Your player save is being restored by an administrator. Please reconnect in a moment.";
                return ModEvents.EModEventResult.StopHandlersAndVanilla;
            }
            // An admitted login also requests a variable publish, so the other players' counts can
            // update.
            PlayerClusterItemTranslator.MarkSessionAdmitted(data.ClientInfo);
            RequestXuiLiveCvarPublish();
            return ModEvents.EModEventResult.Continue;
        }

        private static void OnPlayerJoinedGame(ref ModEvents.SPlayerJoinedGameData data)
            => PlayerOwnershipGate.OnJoinedGame(data.ClientInfo);

        private static void OnPlayerSpawned(ref ModEvents.SPlayerSpawnedInWorldData data)
        {
            ClientInfo client = data.ClientInfo;
            if (client == null) return;
            // A refused spawn ends here. The player is not removed from the departing set and is
            // given no variables.
            if (PlayerSnapshotManager.RejectSpawnIfBlocked(client)) return;
            // Must run before the forced publish below, or PublishXuiLiveCvars would still skip
            // this player as departing.
            _xuiLiveDepartingEntities.Remove(client.entityId);
            try
            {
                SafetyMonitor.PlayerJoined(client);
            }
            catch { }

            // Only a respawn after death clears the recorded death, and only for a valid entity
            // id.
            if (data.RespawnType == RespawnType.Died)
            {
                try { if (client.entityId >= 0) DeathNotifyPatch.ClearDeath(client.entityId); }
                catch { }
            }


            // Forced, so every variable is written even when a cached row already matches.
            try { PublishXuiLiveCvars(true); }
            catch (Exception ex) { Log.Warning("[CylaLix] XUI live spawn publish: " + ex.Message); }

            // Respawns after death and teleports stop here. The joined event, last-seen update and
            // welcome hooks run only for other spawn types.
            if (data.RespawnType == RespawnType.Died || data.RespawnType == RespawnType.Teleport)
                return;

            try
            {
                // ZombieKills and PlayerKills each look the entity up again and are null if it is
                // not an EntityPlayer.
                if (_client != null)
                    _client.RaiseEvent("player_joined", new PlayerJoinedEvent
                    {
                        EntityId = client.entityId,
                        Name = client.playerName ?? "",
                        PlatformId = client.PlatformId?.ReadablePlatformUserIdentifier ?? "",
                        SteamId = ResolveSteam64(client),
                        Ip = client.ip,
                        RespawnType = data.RespawnType.ToString(),
                        EosId = client.CrossplatformId?.ReadablePlatformUserIdentifier ?? "",
                        ZombieKills = (GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer)?.KilledZombies,
                        PlayerKills = (GameManager.Instance?.World?.GetEntity(client.entityId) as EntityPlayer)?.KilledPlayers
                    });
            }
            catch (Exception ex) { Log.Warning("[CylaLix] OnPlayerSpawned: " + ex.Message); }
            try { LastSeen.MarkOnline(client.PlatformId?.ReadablePlatformUserIdentifier, client.playerName); }
            catch (Exception ex) { Log.Warning("[CylaLix] LastSeen.MarkOnline: " + ex.Message); }
            // When the name check returns true, the remaining spawn hooks are skipped.
            try { if (ChatModConfig.CheckNameOnSpawn(client)) return; }
            catch (Exception ex) { Log.Warning("[CylaLix] ChatModConfig.CheckNameOnSpawn: " + ex.Message); }

            try { BannedItems.OnPlayerSpawned(client); }
            catch (Exception ex) { Log.Warning("[CylaLix] BannedItems.OnPlayerSpawned: " + ex.Message); }
            try { Jail.OnPlayerSpawned(client); }
            catch (Exception ex) { Log.Warning("[CylaLix] Jail.OnPlayerSpawned: " + ex.Message); }
            try { EventMessages.OnPlayerJoined(client); }
            catch (Exception ex) { Log.Warning("[CylaLix] EventMessages.OnPlayerJoined: " + ex.Message); }
            try { ReservedSlots.WelcomePlayer(client); }
            catch (Exception ex) { Log.Warning("[CylaLix] ReservedSlots.WelcomePlayer: " + ex.Message); }
        }

        private static void OnPlayerDisconnected(ref ModEvents.SPlayerDisconnectedData data)
        {
            ClientInfo client = data.ClientInfo;
            if (client == null) return;
            // These steps, and SafetyMonitor.PlayerLeft, run before any duplicate check, so they
            // happen on every disconnect callback, including suppressed duplicates.
            PlayerOwnershipGate.OnDisconnected(client);
            PlayerSnapshotManager.CompleteLoginAdmission(client);
            PlayerClusterItemTranslator.StampMarkerForLogout(client, PlayerResolve.SaveFileToken(client));
            try { SafetyMonitor.PlayerLeft(client); }
            catch { }
            // Flags the entity as departing and drops its cached row, so the requested publish
            // leaves this player out and lowers the count for everyone else.
            _xuiLiveDepartingEntities.Add(client.entityId);
            _xuiLiveLastByEntity.Remove(client.entityId);
            RequestXuiLiveCvarPublish();
            try { ReservedSlots.OnPlayerDisconnected(client); }
            catch (Exception ex) { Log.Warning("[CylaLix] ReservedSlots.OnPlayerDisconnected: " + ex.Message); }
            try { LastSeen.MarkOffline(client.PlatformId?.ReadablePlatformUserIdentifier, client.playerName); }
            catch (Exception ex) { Log.Warning("[CylaLix] LastSeen.MarkOffline: " + ex.Message); }

            try
            {
                string platformId = client.PlatformId?.ReadablePlatformUserIdentifier ?? "";
                string name = client.playerName ?? "";
                // A disconnect caused by the reaper's ghost cleanup returns here. That skips the
                // snapshot, the leave event and the leave message.
                if (GhostPlayerReaper.WasReaperKick(platformId, client.ClientNumber, name))
                {
                    Log.Out("[CylaLix] OnPlayerDisconnected: suppressed duplicate leave for '" + name + "' (reaper ghost cleanup).");
                    return;
                }
                // The duplicate key is the platform id when present, else the name when the client
                // number is negative, else the client number. Example: no platform id and client
                // number 7 gives "cn:7".
                string key;
                if (!string.IsNullOrEmpty(platformId)) key = platformId;
                else if (client.ClientNumber < 0) key = "name:" + name;
                else key = "cn:" + client.ClientNumber.ToString();
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (_recentLeftLock)
                {
                    long lastLeft;
                    // A second leave for the same key within LeftDedupWindowMs is dropped. The
                    // timestamp is written only when a leave goes ahead, so the window runs from
                    // the last accepted leave.
                    if (_recentLeftMs.TryGetValue(key, out lastLeft) && now - lastLeft < LeftDedupWindowMs)
                    {
                        Log.Out($"[CylaLix] OnPlayerDisconnected: suppressed duplicate leave for '{name}' (within {LeftDedupWindowMs}ms).");
                        return;
                    }
                    _recentLeftMs[key] = now;
                    // Once more than 256 keys are held, entries older than the window are purged.
                    // Entries still inside the window are kept, so the map can stay above 256
                    // while many leaves are recent.
                    if (_recentLeftMs.Count > 256)
                    {
                        foreach (string stale in _recentLeftMs.Where(kv => now - kv.Value > LeftDedupWindowMs).Select(kv => kv.Key).ToList())
                            _recentLeftMs.Remove(stale);
                    }
                }
                // The logout snapshot is queued before the leave event is raised, and a failure
                // there doesn't stop the event.
                try { PlayerSnapshotManager.QueueLogoutSnapshot(client, data.GameShuttingDown); }
                catch (Exception ex) { Log.Warning("[CylaLix] PlayerSnapshotManager: " + ex.Message); }
                _client?.RaiseEvent("player_left", new PlayerLeftEvent
                {
                    EntityId = client.entityId,
                    Name = name,
                    PlatformId = platformId
                });
                try { EventMessages.OnPlayerLeft(client, data.GameShuttingDown); }
                catch (Exception ex) { Log.Warning("[CylaLix] EventMessages.OnPlayerLeft: " + ex.Message); }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] OnPlayerDisconnected: " + ex.Message); }
        }

        private static void OnEntityKilled(ref ModEvents.SEntityKilledData data)
        {
            try
            {
                Entity killed = data.KilledEntitiy;
                Entity killer = data.KillingEntity;
                if (killed == null) return;
                // Player deaths are handled by OnPlayerDeathFromPatch. Here only non-player
                // victims killed by a connected player are reported.
                if (killed is EntityPlayer) return;
                EntityPlayer killerPlayer = killer as EntityPlayer;
                if ((object)killerPlayer == null) return;
                ClientInfo client = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(killerPlayer.entityId);
                if (client == null) return;
                // The kill is recorded before the biome lookup, and a failed lookup leaves the
                // biome empty instead of aborting the event.
                NativeBloodmoonRewards.RecordKill(_client, client.PlatformId?.ReadablePlatformUserIdentifier ?? "", client.playerName ?? "");
                string biome = "";
                try
                {
                    Vector3 pos = killerPlayer.GetPosition();
                    biome = GameManager.Instance.World.GetBiome((int)pos.x, (int)pos.z)?.m_sBiomeName ?? "";
                }
                catch { }
                _client?.RaiseEvent("entity_killed", new EntityKilledEvent
                {
                    TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    KilledEntityId = killed.entityId,
                    KillerPlatformId = client.PlatformId?.ReadablePlatformUserIdentifier ?? "",
                    KillerName = client.playerName ?? "",
                    KillerBiomeName = biome,
                    KilledClass = killed.EntityClass?.entityClassName ?? "Unknown",
                    IsZombieKill = true,
                    IsPvp = false
                });
            }
            catch (Exception ex) { Log.Warning("[CylaLix] OnEntityKilled: " + ex.Message); }
        }

        public static void OnPlayerDeathFromPatch(EntityPlayer deadPlayer, DamageSource fatalSource)
        {
            try
            {
                if (deadPlayer == null) return;
                ClientInfo victim = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(deadPlayer.entityId);
                if (victim == null) return;
                // The killer comes from the dead entity first. If there is none, it comes from the
                // damage source's entity id, ignoring a negative id or the victim's own id.
                Entity killer = V3Compat.KillerFromEntity(deadPlayer) as Entity;
                if (killer == null)
                {
                    int sourceId = -1;
                    try { sourceId = fatalSource != null ? fatalSource.getEntityId() : -1; }
                    catch { sourceId = -1; }
                    if (sourceId >= 0 && sourceId != deadPlayer.entityId)
                    {
                        try { killer = GameManager.Instance?.World?.GetEntity(sourceId); }
                        catch { killer = null; }
                    }
                }

                string killerName = null;
                string killerPid = null;
                string weapon = null;
                bool pvp = false;
                // killedClass holds the killer's class name, and is empty when no killer was
                // found.
                string killedClass = killer?.EntityClass?.entityClassName ?? "";
                // pvp is set only when the killer is a player with a connected client. A player
                // killer without a client gets no name, id or weapon.
                EntityPlayer killerPlayer = killer as EntityPlayer;
                if ((object)killerPlayer != null)
                {
                    ClientInfo killerClient = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(killerPlayer.entityId);
                    if (killerClient != null)
                    {
                        pvp = true;
                        killerName = killerClient.playerName ?? "";
                        killerPid = killerClient.PlatformId?.ReadablePlatformUserIdentifier ?? "";
                        weapon = V3Compat.HoldingItemName(killerPlayer);
                    }
                }

                int x = 0, y = 0, z = 0;
                // Coordinates are truncated toward zero and stay 0 when the death map is disabled.
                if (_deathMapEnabled)
                {
                    try
                    {
                        Vector3 pos = deadPlayer.GetPosition();
                        x = (int)pos.x;
                        y = (int)pos.y;
                        z = (int)pos.z;
                    }
                    catch { }
                }

                string cause = "";
                // A cause is resolved only for non-PvP deaths with no killer class. The damage
                // source's type wins, and the death damage type is the fallback.
                if (!pvp && string.IsNullOrEmpty(killedClass))
                {
                    string sourceType = "";
                    try { sourceType = fatalSource != null ? V3Compat.DamageTypeOfSource(fatalSource) : ""; }
                    catch { sourceType = ""; }
                    string deathType = V3Compat.DeathDamageType(deadPlayer);
                    cause = !string.IsNullOrEmpty(sourceType) ? sourceType : deathType;
                }

                string victimName = victim.playerName ?? "";
                string victimPid = victim.PlatformId?.ReadablePlatformUserIdentifier ?? "";
                try
                {
                    // The bracketed-tag death log lines are written only when the compatibility
                    // mode is off and the matching setting is on.
                    if (!PrismaCompat.Enabled && EventMessages.Snapshot().PrismaDeathLogs)
                        EmitPrismaDeathLog(pvp, killer, deadPlayer, victimName, victimPid, killerName, killerPid, weapon);
                }
                catch (Exception ex) { Log.Warning("[CylaLix] PrismaDeathLog: " + ex.Message); }

                string phrase;
                // The phrase is empty for PvP. With no killer class it is looked up by cause,
                // falling back to the generic phrase when that returns null. Otherwise it is
                // looked up by the killer's class.
                if (pvp) phrase = "";
                else if (string.IsNullOrEmpty(killedClass)) phrase = DeathFlavor.ForDamageType(cause) ?? DeathFlavor.Generic();
                else phrase = DeathFlavor.ForEntity(killedClass);

                Log.Out($"[CylaLix] DIAG death resolved: victim='{victimName}' pvp={pvp} killedClass='{killedClass}' cause='{cause}' phrase='{phrase}'");
                _client?.RaiseEvent("entity_killed", new EntityKilledEvent
                {
                    TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    KilledPlatformId = victimPid,
                    KilledName = victimName,
                    KillerPlatformId = killerPid,
                    KillerName = killerName,
                    KilledClass = killedClass,
                    IsZombieKill = false,
                    IsPvp = pvp,
                    X = x,
                    Y = y,
                    Z = z,
                    DeathCause = cause,
                    Weapon = weapon,
                    DeathPhrase = phrase
                });
                try { EventMessages.OnPlayerDeath(victimName, killerName, killer, deadPlayer, weapon); }
                catch (Exception ex) { Log.Warning("[CylaLix] EventMessages.OnPlayerDeath: " + ex.Message); }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] OnPlayerDeathFromPatch: " + ex.Message); }
        }

        /// <summary>
        /// Writes one of three log formats: killed by a player, killed by a named entity, or plain
        /// death. A position that can't be read becomes the zero vector. Nothing is written without
        /// a victim name, or for PvP without a killer name.
        /// </summary>
        private static void EmitPrismaDeathLog(bool pvp, Entity killer, EntityPlayer deadPlayer, string victimName, string victimPid, string killerName, string killerPid, string weapon)
        {
            if (string.IsNullOrEmpty(victimName)) return;
            Vector3i victimPos;
            try { victimPos = deadPlayer.GetBlockPosition(); }
            catch { victimPos = Vector3i.zero; }

            if (pvp)
            {
                if (string.IsNullOrEmpty(killerName)) return;
                Vector3i killerPos;
                try { killerPos = (killer as EntityAlive)?.GetBlockPosition() ?? Vector3i.zero; }
                catch { killerPos = Vector3i.zero; }
                // An empty weapon name is logged as "unknown".
                string weaponName = string.IsNullOrEmpty(weapon) ? "unknown" : weapon;
                Log.Out($"[PrismaCore]playerKilledByPlayer: {killerName} (offenderSteamId={killerPid}) @ {killerPos.x} {killerPos.y} {killerPos.z} killed {victimName} (victimSteamId={victimPid}) @ {victimPos.x} {victimPos.y} {victimPos.z} with {weaponName}");
                return;
            }

            EntityAlive killerAlive = killer as EntityAlive;
            // A non-player killer needs a non-empty entity name. Otherwise the plain death line is
            // written.
            if ((object)killerAlive != null && !string.IsNullOrEmpty(killerAlive.EntityName))
            {
                Vector3i killerPos;
                try { killerPos = killerAlive.GetBlockPosition(); }
                catch { killerPos = Vector3i.zero; }
                Log.Out($"[PrismaCore]playerKilledByEntity: {killerAlive.EntityName} ({killerPos.x},{killerPos.y},{killerPos.z}) killed {victimName} ({victimPid}) @ {victimPos.x} {victimPos.y} {victimPos.z}");
                return;
            }

            Log.Out($"[PrismaCore]playerDied: {victimName} ({victimPid}) died @ {victimPos.x} {victimPos.y} {victimPos.z}");
        }

        /// <summary>
        /// With the compatibility mode on, every game message passes. Otherwise EventMessages
        /// decides from the message type name and whether a secondary name is present, and a
        /// refusal suppresses the message. Any exception lets the message through.
        /// </summary>
        private static ModEvents.EModEventResult OnGameMessage(ref ModEvents.SGameMessageData data)
        {
            try
            {
                if (PrismaCompat.Enabled) return ModEvents.EModEventResult.Continue;
                string kind = data.MessageType.ToString();
                bool hasSecondary = !string.IsNullOrEmpty(data.SecondaryName);
                return EventMessages.AllowGameMessage(kind, hasSecondary) ? ModEvents.EModEventResult.Continue : ModEvents.EModEventResult.StopHandlersAndVanilla;
            }
            catch { return ModEvents.EModEventResult.Continue; }
        }

        public static void DispatchLocalChatFromPatch(ClientInfo client, string message)
        {
            // A null client or an empty message is ignored. Otherwise the trimmed text is
            // dispatched, and any failure is logged instead of being thrown back to the caller.
            if (client == null || string.IsNullOrEmpty(message)) return;
            try { DispatchLocalChatImpl(client, message.Trim()); }
            catch (Exception ex) { Log.Warning("[CylaLix] DispatchLocalChatFromPatch: " + ex.Message); }
        }

        /// <summary>
        /// Marks the world ready before queuing maintenance and a publish, so PublishXuiLiveCvars
        /// sees the ready state. The later steps each have their own try, but a throw in these
        /// first steps skips everything after it.
        /// </summary>
        private static void OnGameStartDone(ref ModEvents.SGameStartDoneData data)
        {
            try
            {
                WorldStatsHelper.SetWorldReady(GameManager.Instance?.World != null);
                if (GameManager.Instance?.World != null) PlayerSnapshotManager.QueueStartupMaintenance();
                PlayerClusterItemTranslator.OnStartupMaintenance();
                RequestXuiLiveCvarPublish();
                try { RenteTia.Garage.GarageService.Initialize(); }
                catch (Exception ex) { Log.Warning("[CylaLix] Vehicle Vault init: " + ex.Message); }
                try { WorldStaticDataHook.ReplaceXmls(); }
                catch (Exception ex) { Log.Warning("[CylaLix] WorldStaticDataHook.ReplaceXmls outer: " + ex.Message); }
                try { GhostPlayerReaper.RunSelfTestIfEnabled(_modFolder ?? ""); }
                catch (Exception ex) { Log.Warning("[CylaLix] GhostPlayerReaper self-test: " + ex.Message); }
                _client?.RaiseEvent("game_start_done", new GameStartDoneEvent
                {
                    TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                Log.Out("[CylaLix] GameStartDone fired — Service will post the rich online embed.");

                try { JoinableBanner.Arm(); }
                catch (Exception ex) { Log.Warning("[CylaLix] JoinableBanner: " + ex.Message); }
                try { VehicleCleanup.RunOnRestart(); }
                catch (Exception ex) { Log.Warning("[CylaLix] VehicleCleanup: " + ex.Message); }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] OnGameStartDone: " + ex.Message); }
        }

        private static ModEvents.EModEventResult OnChatMessage(ref ModEvents.SChatMessageData data)
        {
            // While a compatibility re-dispatch is active, the message passes through with no
            // local dispatch. Every path returns Continue, so chat is never blocked here.
            if (ChatPatch.CompatRedispatchActive) return ModEvents.EModEventResult.Continue;
            ClientInfo client = data.ClientInfo;
            if (client == null || string.IsNullOrEmpty(data.Message)) return ModEvents.EModEventResult.Continue;
            string msg = data.Message.Trim();
            DispatchLocalChatImpl(client, msg);
            return ModEvents.EModEventResult.Continue;
        }

        /// <summary>
        /// Renders the text for key with optional variables and whispers it to the client that owns
        /// entityId. An unknown entity or any error sends nothing.
        /// </summary>
        private static void LocalPm(int entityId, string key, System.Collections.Generic.IDictionary<string, object> vars = null)
        {
            try {
                string body = AgentMessages.T(key, vars);
                ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.ForEntityId(entityId);
                if (ci != null) ChatNative.Whisper(ci, "CylaLix", body);
            } catch {}
        }
        /// <summary>
        /// Builds a name-to-value dictionary of the shape LocalPm accepts. A repeated name keeps
        /// its last value.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,object> V(params (string, object)[] pairs) {
            var d = new System.Collections.Generic.Dictionary<string,object>();
            foreach (var p in pairs) d[p.Item1] = p.Item2;
            return d;
        }
    }
}
