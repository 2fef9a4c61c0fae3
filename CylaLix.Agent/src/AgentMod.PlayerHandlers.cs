using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class Handlers
        {
            internal Task<JToken> HandleRemoveOwnedEntity(JToken payload)
            {
                var req = payload?.ToObject<PlayerOwnedEntityRemoveRequest>() ?? new PlayerOwnedEntityRemoveRequest();
                var resp = new PlayerOwnedEntityRemoveResponse();
                MainThread.Run(() =>
                {
                    // Ids of zero or less are rejected before the player is resolved, since they
                    // cannot name an owned entity.
                    if (req.EntityId <= 0)
                    {
                        resp.Error = "entityId required";
                        return;
                    }

                    ClientInfo ci;
                    EntityPlayer player;
                    string resolveError;
                    if (!ResetUtil.Resolve(req.PlatformId, out ci, out player, out resolveError))
                    {
                        resp.Error = resolveError + " — the player must be online";
                        return;
                    }

                    // A null ownedEntities list is read as empty, so the lookup below reports "no
                    // longer owned" instead of throwing.
                    var owned = (((EntityAlive)player).ownedEntities ?? new List<OwnedEntityData>())
                        .FirstOrDefault(x => x != null && V3Compat.GetOwnedEntityId(x) == req.EntityId);
                    if (owned == null)
                    {
                        resp.Error = "that entity is no longer owned by this player";
                        return;
                    }

                    var classId = V3Compat.GetOwnedEntityClassId(owned);
                    var className = "";
                    try
                    {
                        className = EntityClass.GetEntityClassName(classId) ?? "";
                    }
                    catch
                    {
                    }

                    var loaded = GameManager.Instance?.World?.GetEntity(req.EntityId);
                    var entityName = "";
                    var typeName = "";
                    if (loaded != null)
                    {
                        try
                        {
                            entityName = (loaded as EntityAlive)?.EntityName ?? "";
                        }
                        catch
                        {
                        }

                        try
                        {
                            typeName = loaded.GetType().Name ?? "";
                        }
                        catch
                        {
                        }

                        // A class id of zero or less skips this check, so only a positive recorded
                        // class can reject a loaded entity whose id has been reused.
                        if (classId > 0 && loaded.entityClass != classId)
                        {
                            resp.Error = "loaded entity no longer matches the owned record";
                            return;
                        }

                        var belongsId = -1;
                        try
                        {
                            belongsId = loaded.belongsPlayerId;
                        }
                        catch
                        {
                        }

                        // A negative belongsPlayerId, or one that could not be read, is treated as
                        // unowned and allowed through; only a different non-negative owner
                        // rejects.
                        if (belongsId >= 0 && belongsId != ((Entity)player).entityId)
                        {
                            resp.Error = "loaded entity belongs to a different player";
                            return;
                        }
                    }

                    // All three names are joined so classification can match on whichever one is
                    // available; an empty result means none of them looked like a vehicle or
                    // drone.
                    var kind = AgentMod.ClassifyOwnedEntity(className + " " + entityName + " " + typeName);
                    if (kind.Length == 0)
                    {
                        resp.Error = "owned entity is not a vehicle or drone";
                        return;
                    }

                    // The display name prefers the entity name, then the class name, then the
                    // runtime type name, taking the first non-empty one.
                    resp.Name = entityName.Length > 0 ? entityName : (className.Length > 0 ? className : typeName);
                    resp.Kind = kind;

                    // The live entity is removed before the owned record, so a failed or
                    // unconfirmed live removal leaves the record intact and the request can be
                    // retried.
                    try
                    {
                        if (loaded != null)
                        {
                            ((WorldBase)GameManager.Instance.World).RemoveEntity(req.EntityId, EnumRemoveEntityReason.Unloaded);
                            // RemoveEntity is not trusted on its own; the world is read again and
                            // any entity still present under the id counts as failure.
                            if (((WorldBase)GameManager.Instance.World).GetEntity(req.EntityId) != null)
                            {
                                resp.Error = "live entity removal was not confirmed";
                                return;
                            }

                            resp.LiveEntityRemoved = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        resp.Error = "live entity removal failed; owned record was preserved: " + ex.Message;
                        return;
                    }

                    try
                    {
                        ((EntityAlive)player).RemoveOwnedEntity(owned);
                        resp.RecordRemoved = true;
                    }
                    catch (Exception ex)
                    {
                        resp.Error = "live entity removed but owned-record removal failed: " + ex.Message;
                        return;
                    }

                    resp.Ok = true;
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleMapPois(JToken payload)
            {
                var resp = new MapPoisResponse();
                MainThread.Run(() =>
                {
                    resp = MapHelper.SnapshotPois(5000);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal async Task<JToken> HandleMapPoiVoxels(JToken payload)
            {
                var req = payload?.ToObject<PoiVoxelPreviewRequest>() ?? new PoiVoxelPreviewRequest();
                var client = AgentMod._client;
                var session = client?.SessionId;
                // The cancellation check captures the client and session at request time; the
                // snapshot stops once the global client is replaced, disconnects or starts a new
                // session.
                var previews = await MapHelper.SnapshotPoiVoxelsAsync(
                    req,
                    () => ReferenceEquals(client, AgentMod._client) && (client?.Connected ?? false) && string.Equals(session, client.SessionId, StringComparison.Ordinal)).ConfigureAwait(false);
                return JToken.FromObject(previews);
            }

            internal Task<JToken> HandleMapClaims(JToken payload)
            {
                var resp = new MapClaimsResponse();
                MainThread.Run(() =>
                {
                    resp = MapHelper.SnapshotClaims(false);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleRemoveLandClaim(JToken payload)
            {
                var req = payload?.ToObject<RemoveLandClaimRequest>() ?? new RemoveLandClaimRequest();
                var result = new RemoveLandClaimResponse();
                MainThread.Run(() =>
                {
                    result = LandClaimRemoval.Remove(req);
                });
                return Task.FromResult(JToken.FromObject(result));
            }

            internal Task<JToken> HandleTeleport(JToken payload)
            {
                var req = payload?.ToObject<TeleportRequest>() ?? new TeleportRequest();
                bool ok = true;
                string err = null;
                MainThread.Run(() =>
                {
                    try
                    {
                        // teleportplayer requires the entity to be a LOADED EntityPlayer. A direct
                        // SetPosition can move the player's known non-player entity; if the object
                        // is not loaded we must fail rather than silently reporting success on the
                        // wrong entity.
                        var target = new Vector3(req.X, req.Y, req.Z);
                        // A positive EntityId that points at a non-player entity is moved
                        // directly, while a player id falls through to the console command used
                        // for clients.
                        if (req.EntityId is int entityId && entityId > 0)
                        {
                            var entity = GameManager.Instance.World.GetEntity(entityId);
                            if (entity is null)
                            {
                                ok = false;
                                err = $"entity {entityId} is no longer loaded";
                                return;
                            }
                            if (entity is EntityPlayer)
                            {
                                // Fall through to the connected-client player resolution below.
                            }
                            else
                            {
                                entity.SetPosition(target, true);
                                var p = entity.position;
                                var dx = p.x - target.x;
                                var dy = p.y - target.y;
                                var dz = p.z - target.z;
                                // A distance greater than 3 units from the target, compared as
                                // squared distance against 9, counts as a failed move; for
                                // example, landing 2 units along each axis gives 4 + 4 + 4 = 12,
                                // which is more than 9.
                                if (dx * dx + dy * dy + dz * dz > 9f)
                                {
                                    ok = false;
                                    err = $"entity {entityId} did not reach the requested position";
                                }
                                return;
                            }
                        }
                        var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        // A client matches on entity id when one was given, or on either readable
                        // identifier equal to PlatformId; the first match in list order is used.
                        var ci = cm.Clients.List.FirstOrDefault(c =>
                            (req.EntityId is int ownedEntityId && ownedEntityId > 0 && c != null && c.entityId == ownedEntityId)
                            || c?.PlatformId?.ReadablePlatformUserIdentifier == req.PlatformId
                            || c?.InternalId?.ReadablePlatformUserIdentifier == req.PlatformId);
                        if (ci == null)
                        {
                            ok = false;
                            err = "player not online";
                            return;
                        }
                        // The policy is only consumed once an online client is found, so a missing
                        // player never uses up a teleport allowance.
                        if (req.ApplyPlayerPolicy)
                        {
                            var playerId = ci.PlatformId?.ReadablePlatformUserIdentifier ?? req.PlatformId;
                            if (!TeleportPolicy.TryConsume(ci, playerId, out var waitSeconds, out var failureKind))
                            {
                                ok = false;
                                // A failureKind of 0 means the limit was reached; any other value
                                // is reported as a cooldown.
                                err = failureKind == 0
                                    ? $"Teleport limit reached. Try again in {waitSeconds} seconds."
                                    : $"Teleport cooldown active. Try again in {waitSeconds} seconds.";
                                ChatNative.Whisper(ci, "CylaLix", AgentMessages.T(
                                    failureKind == 0 ? "agent.teleport_limit" : "agent.teleport_cooldown",
                                    V(("wait", (object)waitSeconds))));
                                return;
                            }
                        }
                        // The console returns a LIST of output lines, not a single string.
                        var lines = SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                            $"teleportplayer {ci.entityId} {req.X} {req.Y} {req.Z}", null);
                        // Only lines containing "not found", "error" or "usage" are treated as
                        // failure; any other output, or none at all, counts as success.
                        var combined = lines?.FirstOrDefault(line =>
                            line.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("usage", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!string.IsNullOrWhiteSpace(combined))
                        {
                            ok = false;
                            err = combined;
                        }
                    }
                    catch (Exception ex) { ok = false; err = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(new TeleportResponse { Ok = ok, Error = err }));
            }

            internal Task<JToken> HandlePlayerInventory(JToken payload)
            {
                var req = payload?.ToObject<PlayerInventoryRequest>() ?? new PlayerInventoryRequest();
                // If the read throws, the response stays as the initial Found = false object and
                // the failure is only logged.
                var resp = new PlayerInventoryResponse { Found = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        resp = InventoryReader.Read(req.PlatformId, req.SavePlatformId);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] inventory: " + ex.Message);
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandlePlayerBuffs(JToken payload)
            {
                var req = payload?.ToObject<PlayerBuffsRequest>() ?? new PlayerBuffsRequest();
                var resp = new PlayerBuffsResponse();
                MainThread.Run(() =>
                {
                    resp = PlayerAdminState.ReadBuffs(req.PlatformId);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleRemovePlayerBuff(JToken payload)
            {
                var req = payload?.ToObject<PlayerBuffRemoveRequest>() ?? new PlayerBuffRemoveRequest();
                var resp = new PlayerBuffRemoveResponse();
                MainThread.Run(() =>
                {
                    resp = PlayerAdminState.RemoveBuffs(req.PlatformId, req.BuffName);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleResetPlayerAdmin(JToken payload)
            {
                var req = payload?.ToObject<PlayerAdminResetRequest>() ?? new PlayerAdminResetRequest();
                var resp = new PlayerAdminResetResponse();
                MainThread.Run(() =>
                {
                    resp = PlayerAdminState.Reset(req);
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

#if WIPE_INVENTORY_LIVE_CLIENT_COMMANDS // left out of the build: body B (WipeInventoryLiveState) is built, see README
            internal async Task<JToken> HandleWipeInventoryLive(JToken payload)
            {
                var req = payload?.ToObject<WipeInventoryLiveRequest>() ?? new WipeInventoryLiveRequest();
                var resp = new WipeInventoryLiveResponse();
                // A missing section defaults to "all"; matching is case-insensitive and ignores
                // surrounding whitespace.
                var section = (req.Section ?? "all").Trim().ToLowerInvariant();
                if (section != "belt" && section != "bag" && section != "equipment" && section != "all")
                {
                    resp.Error = "section must be belt, bag, equipment, or all";
                    return JToken.FromObject(resp);
                }
                var before = 0;
                var baselineBeltRevision = 0L;
                var baselineBagRevision = 0L;
                var baselineEquipmentRevision = 0L;
                var requireBeltSync = false;
                var requireBagSync = false;
                var requireEquipmentSync = false;
                var actionNames = new List<string>();
                var offlineCompleted = false;
                MainThread.Run(() =>
                {
                    try
                    {
                        if (PlayerAdminState.TryResolve(req.PlatformId, out var targetClient, out var targetPlayer))
                        {
                            var stoppedLiveActions = false;
                            EntityPlayerLocal localPlayer = null;
                            if (targetClient != null)
                            {
                                actionNames = PlayerAdminState.StopLiveActionsAndCollect(targetClient, targetPlayer, out stoppedLiveActions);
                            }
                            else if (targetPlayer != null)
                            {
                                actionNames = PlayerAdminState.StopLiveActionsAndCollect(targetPlayer, out stoppedLiveActions);
                                localPlayer = PlayerAdminState.GetDedicatedHostPlayer(targetPlayer);
                                if (localPlayer != null)
                                {
                                    PlayerAdminState.BlockLocalPlayer(localPlayer);
                                }
                            }
                            // When live actions could not be stopped, the live inventory is left
                            // alone and the request always ends in an error; the stored default
                            // inventory may still be wiped and the player unloaded so the next
                            // respawn loads it.
                            if (!stoppedLiveActions)
                            {
                                resp.Deferred = true;
                                var wipeResult = CrateReader.WipeInventoryDefault(req.PlatformId, section);
                                if (wipeResult.Attempted)
                                {
                                    // targetClient is dereferenced here, so this branch relies on
                                    // wipeResult.Attempted only being true when a client was
                                    // resolved.
                                    targetClient.Position = targetPlayer.position;
                                    targetClient.ClearAndQueueEntityStatsSync();
                                    if (!targetPlayer.IsDead())
                                    {
                                        targetPlayer.MarkToUnload();
                                        ((WorldBase)GameManager.Instance.World).RemoveEntity(
                                            targetPlayer.entityId,
                                            EnumRemoveEntityReason.Unloaded);
                                    }
                                }
                                else if (localPlayer == null)
                                {
                                    PlayerAdminState.RefreshClient(targetClient, targetPlayer);
                                }
                                throw new InvalidOperationException(
                                    wipeResult.Attempted
                                        ? "target player actions did not stop; live inventory was not changed and it is being respawned now"
                                        : "target player actions did not stop; live inventory was not changed");
                            }

                        }
                        var inventory = CrateReader.ResolveLiveInventory(req.PlatformId);
                        before = InventoryWipeCommands.HandleInventoryWipe(inventory, section);
                        // The baseline is taken after the first wipe; the poll loop treats a
                        // revision above it as proof the client has accepted the wiped state.
                        InventoryWipeCommands.CaptureSyncBaseline(inventory, out baselineBeltRevision, out baselineBagRevision, out baselineEquipmentRevision);
                        requireBeltSync = section == "all" || section == "belt";
                        // The bag only has to resync when something was actually removed, so an
                        // empty bag never holds the poll open waiting for a revision that will not
                        // change.
                        requireBagSync = before > 0 && (section == "all" || section == "bag");
                        requireEquipmentSync = section == "all" || section == "equipment";
                        // With no connected client there is nothing to resync, so the offline path
                        // returns right after the main-thread wipe without waiting.
                        offlineCompleted = targetClient == null;
                    }
                    catch (Exception ex)
                    {
                        resp.Error = ex.Message;
                    }
                });
                if (!string.IsNullOrEmpty(resp.Error))
                    return JToken.FromObject(resp);
                // The offline path reports success as soon as the main-thread wipe is done.
                if (offlineCompleted)
                {
                    resp.Ok = true;
                    return JToken.FromObject(resp);
                }
                // A zero count means nothing was removed, so there is no revision change to wait
                // for and the request succeeds at once.
                if (before == 0)
                {
                    // Nothing to remove in the requested slot(s); no client refresh to wait on.
                    resp.Ok = true;
                    return JToken.FromObject(resp);
                }
                // Polls up to 80 times at 250 ms, so the client has 80 × 0.25 s = 20 s to confirm,
                // which matches the timeout message below.
                for (var attempt = 0; attempt < 80; attempt++)
                {
                    await Task.Delay(250);
                    var remaining = before;
                    var newerAuthoritativeSync = false;
                    MainThread.Run(() =>
                    {
                        try
                        {
                            var inventory = CrateReader.ResolveLiveInventory(req.PlatformId);
                            // The wipe is reapplied on every poll, so items the client pushes back
                            // before its sync lands are cleared again rather than counted as
                            // survivors.
                            InventoryWipeCommands.WipeEverything(inventory, section);
                            if (InventoryWipeCommands.SyncBaselineAdvanced(
                                    inventory,
                                    baselineBeltRevision,
                                    baselineBagRevision,
                                    baselineEquipmentRevision,
                                    requireBeltSync,
                                    requireBagSync,
                                    requireEquipmentSync) == true
                                && (actionNames.Count == 0
                                    || InventoryWipeCommands.AllActionNamesCleared(inventory, actionNames)))
                            {
                                // Success needs every required section's revision to have moved
                                // past the captured baseline and every collected action name to be
                                // gone; remaining is recounted here after the wipe, so the loop
                                // ends once this branch fires with nothing left.
                                remaining = InventoryWipeCommands.CountBelt(inventory) + InventoryWipeCommands.CountBag(inventory);
                                newerAuthoritativeSync = true;
                                resp.CountedItemType = false;
                            }
                            else
                            {
                                // Only belt and bag are counted, so equipment contributes nothing
                                // to the remaining count even when the section is "equipment".
                                remaining = InventoryWipeCommands.CountBelt(inventory) + InventoryWipeCommands.CountBag(inventory);
                                resp.CountedItemType = actionNames.Count > 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            resp.Error = ex.Message;
                        }
                    });
                    if (!string.IsNullOrEmpty(resp.Error))
                        return JToken.FromObject(resp);
                    resp.RemainingCount = remaining;
                    if (remaining == 0 && newerAuthoritativeSync)
                    {
                        resp.Ok = true;
                        resp.RemovedCount = before;
                        return JToken.FromObject(resp);
                    }
                }
                resp.Error = "client did not confirm the inventory wipe within 20 seconds";
                return JToken.FromObject(resp);
            }
#endif

            internal Task<JToken> HandleReadCrate(JToken payload)
            {
                var req = payload?.ToObject<ReadCrateRequest>() ?? new ReadCrateRequest();
                var resp = new ReadCrateResponse { Found = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        resp = CrateReader.Read(req);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] read_crate: " + ex.Message);
                        // When Read throws, resp is still the initial object, so the error is
                        // attached to a Found = false response.
                        resp.Error = ex.Message;
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleSupplyRelayScan(JToken payload)
            {
                var req = payload?.ToObject<SupplyRelayScanRequest>() ?? new SupplyRelayScanRequest();
                var resp = new SupplyRelayScanResponse();
                MainThread.Run(() =>
                {
                    try
                    {
                        resp = SupplyRelayReader.Scan(req);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] supply_relay_scan: " + ex.Message);
                        resp.Error = ex.Message;
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal string GetSupplyRelayReceiptsDir()
            {
                // When the mod folder is not cached it is resolved on each call; receipts sit
                // under a "v1" subfolder so a later layout can use its own folder.
                return Path.Combine(CylaLixPaths.DataDir(AgentMod._modFolder ?? AgentMod.ResolveModFolder()),
                    "supply-relay-receipts", "v1");
            }

            internal async Task<JToken> HandleTakeCrate(JToken payload)
            {
                var req = payload?.ToObject<TakeCrateRequest>() ?? new TakeCrateRequest();
                var resp = new TakeCrateResponse { Found = false };
                try
                {
                    resp = await CrateReader.TakeWithForceLoad(req);
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] take_crate: " + ex.Message);
                    resp.Error = ex.Message;
                }
                return JToken.FromObject(resp);
            }

            internal Task<JToken> HandlePlayerStats(JToken payload)
            {
                var req = payload?.ToObject<PlayerStatsRequest>() ?? new PlayerStatsRequest();
                var resp = new PlayerStatsResponse { Found = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        var ci = PlayerResolve.Online(req.PlatformId, out var player);
                        if (ci == null || player is null)
                            return;
                        resp.Found = true;
                        resp.Name = player.EntityName ?? "";
                        try { resp.Level = player.Progression?.Level ?? 0; } catch { }
                        try { resp.GameStage = player.gameStage; } catch { }
                        try { resp.ZombieKills = player.KilledZombies; } catch { }
                        try { resp.PlayerKills = player.KilledPlayers; } catch { }
                        try { resp.Deaths = player.Died; } catch { }
                        // totalTimePlayed is divided by 60 and truncated, so 150 gives 2 minutes.
                        try { resp.PlaytimeMinutes = (int)(player.totalTimePlayed / 60f); } catch { }
                        try { resp.CurrentHealth = player.Health; resp.MaxHealth = player.GetMaxHealth(); } catch { }
                        try { resp.CurrentStamina = (int)player.Stamina; resp.MaxStamina = player.GetMaxStamina(); } catch { }
                        try { PlayerAppearanceReader.CopyTo(player.playerProfile, resp); } catch { }
                        try
                        {
                            var buffs = new List<PlayerBuffStatus>();
                            var active = player.Buffs?.ActiveBuffs;
                            if (active != null)
                            {
                                // At most 64 active buffs are reported, which keeps the response
                                // size bounded.
                                foreach (var value in active.Take(64))
                                {
                                    if (value == null)
                                        continue;
                                    var name = value.BuffName ?? "";
                                    var label = name;
                                    var description = "";
                                    try
                                    {
                                        var cls = value.BuffClass;
                                        if (cls != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(cls.LocalizedName))
                                                label = cls.LocalizedName;
                                            // Description is read through GetMember, so a buff
                                            // class without that member yields an empty string.
                                            description = V3Compat.GetMember(cls, "Description") as string ?? "";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    var remaining = 0f;
                                    try
                                    {
                                        // Negative durations are clamped to zero before being sent
                                        // as remaining seconds.
                                        remaining = Math.Max(0f, value.DurationInSeconds);
                                    }
                                    catch
                                    {
                                    }
                                    buffs.Add(new PlayerBuffStatus
                                    {
                                        Name = name,
                                        Label = label,
                                        Description = description,
                                        RemainingSeconds = remaining
                                    });
                                }
                            }
                            resp.ActiveBuffs = buffs.ToArray();
                        }
                        catch
                        {
                        }
                        try
                        {
                            var pos = player.GetPosition();
                            // Casting to int truncates toward zero, so -3.7 becomes -3 rather than
                            // -4.
                            resp.PosX = (int)pos.x;
                            resp.PosY = (int)pos.y;
                            resp.PosZ = (int)pos.z;
                            // The biome lookup uses the already-truncated x and z.
                            try { resp.BiomeName = GameManager.Instance.World.GetBiome(resp.PosX, resp.PosZ)?.m_sBiomeName ?? ""; } catch { }
                            try
                            {
                                resp.LandClaimRelation = MarketCratePolicy.GetClaimRelation(
                                    new Vector3i(resp.PosX, resp.PosY, resp.PosZ),
                                    ci.PlatformId,
                                    ci.InternalId);
                                // InOwnLandClaim is true only when the claim relation is exactly
                                // "self".
                                resp.InOwnLandClaim = resp.LandClaimRelation == "self";
                            }
                            catch { }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] player_stats: " + ex.Message);
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandlePlayersKills(JToken payload)
            {
                // The timestamp is taken before the main-thread scan, so it marks when the request
                // began.
                var resp = new PlayersKillsResponse { TakenAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                var entries = new List<PlayerKillsEntry>();
                MainThread.Run(() =>
                {
                    try
                    {
                        var list = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                        if (list == null)
                            return;
                        var world = GameManager.Instance?.World;
                        foreach (var ci in list)
                        {
                            if (ci == null)
                                continue;
                            try
                            {
                                EntityPlayer player = null;
                                // Clients with no loaded player entity are skipped, so the entries
                                // list only online, spawned players.
                                if (world != null && world.Players.dict.TryGetValue(ci.entityId, out var p))
                                    player = p;
                                if (player is null)
                                    continue;
                                string pid;
                                // The platform id is preferred and the internal id is the
                                // fallback; a client with neither is left out.
                                if (ci.PlatformId?.ReadablePlatformUserIdentifier != null)
                                {
                                    pid = ci.PlatformId.ReadablePlatformUserIdentifier;
                                }
                                else
                                {
                                    var raw = ci.InternalId?.ReadablePlatformUserIdentifier ?? "";
                                    pid = raw;
                                }
                                if (string.IsNullOrEmpty(pid))
                                    continue;
                                entries.Add(new PlayerKillsEntry
                                {
                                    PlatformId = pid,
                                    Name = player.EntityName ?? "",
                                    ZombieKills = player.KilledZombies,
                                    PlayerKills = player.KilledPlayers
                                });
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] players_kills: " + ex.Message);
                    }
                });
                resp.Entries = entries.ToArray();
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleFriendTeleport(JToken payload)
            {
                var req = payload?.ToObject<FriendTeleportRequest>() ?? new FriendTeleportRequest();
                var resp = new FriendTeleportResponse { Ok = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null)
                        {
                            resp.Error = "world not ready";
                            return;
                        }

                        if (!world.Players.dict.TryGetValue(req.FromEntityId, out var fromPlayer) || fromPlayer == null)
                        {
                            resp.Error = "caller offline";
                            return;
                        }
                        if (!world.Players.dict.TryGetValue(req.ToEntityId, out var toPlayer) || toPlayer == null)
                        {
                            resp.Error = "target offline";
                            return;
                        }

                        // A radius of zero or less skips the zombie check; enemies within the
                        // radius of the caller, compared by squared distance, block the teleport.
                        if (req.ZombieCheckRadius > 0)
                        {
                            try
                            {
                                var fromPos = fromPlayer.GetPosition();
                                var ents = world.Entities?.list;
                                if (ents != null)
                                {
                                    var r2 = req.ZombieCheckRadius * req.ZombieCheckRadius;
                                    foreach (var e in ents)
                                    {
                                        if (e is EntityEnemy enemy && enemy.IsAlive())
                                        {
                                            if ((enemy.position - fromPos).sqrMagnitude <= r2)
                                            {
                                                resp.Error = "zombies nearby";
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // The console output is not inspected, so Ok only means the command was
                        // issued without throwing.
                        SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(
                            $"teleportplayer {req.FromEntityId} {req.ToEntityId}", null);
                        resp.Ok = true;
                    }
                    catch (Exception ex)
                    {
                        resp.Error = ex.Message;
                        Log.Warning("[CylaLix] friend_teleport: " + ex.Message);
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleIsPartyOf(JToken payload)
            {
                var req = payload?.ToObject<IsPartyOfRequest>() ?? new IsPartyOfRequest();
                var resp = new IsPartyOfResponse { IsParty = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null)
                            return;
                        if (!world.Players.dict.TryGetValue(req.AEntityId, out var playerA) || playerA == null)
                            return;
                        if (!world.Players.dict.TryGetValue(req.BEntityId, out var playerB) || playerB == null)
                            return;
                        try
                        {
                            // Both players must be loaded; a missing player or an exception leaves
                            // IsParty false.
                            resp.IsParty = playerA.IsFriendsWith(playerB);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] is_party_of: " + ex.Message);
                    }
                });
                return Task.FromResult(JToken.FromObject(resp));
            }

            internal Task<JToken> HandleAgentInfo(JToken payload)
            {
                string staged = ReadModInfoVersionSafe(AgentMod._modFolder);
                bool autoUpdate = false;
                // A config that fails to load reports AutoUpdate as false.
                try { autoUpdate = AgentConfig.Load(AgentMod._modFolder).AutoUpdate; } catch { }
                return Task.FromResult(JToken.FromObject(new AgentInfoResponse
                {
                    Running = AgentMod._runningVersion,
                    Staged = string.IsNullOrEmpty(staged) ? AgentMod._runningVersion : staged,
                    AutoUpdate = autoUpdate
                }));
            }
        }
    }
}
