using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// Registers every remote request handler. Failures in Harmony patching or chat handler
        /// registration are logged and do not stop loading, so the remaining handlers are still
        /// registered.
        /// </summary>
        private static void RegisterPlayerToolHandlers(CommandRouter router)
        {
#if CYLALIX_OTHER_BOOT // boot steps and handlers of another version; this build boots in AgentMod.cs InitMod
            try { HarmonySetup.InstallDefensivePatches(_modInstance); }
            catch (Exception ex) { Log.Warning("[CylaLix] Harmony defensive init failed: " + ex.Message); }
            try { _modInstance.RegisterHandler(ChatInbox.Handlers()); }
            catch (Exception ex) { Log.Warning("[CylaLix] Chat handler registration failed: " + ex.Message); }

            // The loaded state is reset and rewritten before the config is loaded, so it is
            // written even when loading the config later fails.
            StateReporter.Reset();
            StateReporter.WriteLoadedState(_modInstance);
            Log.Out("[CylaLix] Loaded state written");

            LoadConfig(_modInstance);

            _modInstance.RegisterHandler("discord_link", async payload =>
            {
                // A null payload or one that deserializes to null becomes an empty request, so the
                // link handler always receives an object.
                var outer = payload != null
                    ? payload.ToObject<DiscordLinkRequest>() ?? new DiscordLinkRequest()
                    : new DiscordLinkRequest();
                var resp = await DiscordLink.HandleAsync(outer);
                return JToken.FromObject(resp);
            });

            _modInstance.RegisterHandler("ban_player", async payload =>
            {
                var req = payload?.ToObject<BanPlayerRequest>() ?? new BanPlayerRequest();
                var resp = await BanPlayer.ExecuteAsync(req).ConfigureAwait(false);
                return JToken.FromObject(resp);
            });
            _modInstance.RegisterHandler("unban_player", async payload =>
            {
                var req = payload?.ToObject<UnbanPlayerRequest>() ?? new UnbanPlayerRequest();
                var resp = await BanPlayer.ExecuteUnbanAsync(req).ConfigureAwait(false);
                return JToken.FromObject(resp);
            });
#endif
            router.Register("ttp_scan", _ =>
            {
                TtpScanResponse resp;
                try { resp = TtpScanner.ScanAll(); }
                catch (Exception ex) { Log.Warning("[CylaLix] ttp_scan: " + ex.Message); resp = new TtpScanResponse(); }
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("ttp_inspect", payload =>
            {
                var req = payload?.ToObject<TtpInspectRequest>() ?? new TtpInspectRequest();
                TtpInspectResponse resp;
                try { resp = TtpInspector.Inspect(req.PlatformId, req.Locale); }
                catch (Exception ex) { Log.Warning("[CylaLix] ttp_inspect: " + ex.Message); resp = new TtpInspectResponse { Error = ex.Message }; }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("ttp_edit", payload =>
            {
                var req = payload?.ToObject<TtpEditRequest>() ?? new TtpEditRequest();
                var resp = new TtpEditResponse();
                // Editing an offline profile needs the exact phrase, compared case-sensitively;
                // any other value returns an error without calling the editor.
                if (!string.Equals(req.Confirmation, "EDIT OFFLINE TTP", StringComparison.Ordinal))
                {
                    resp.Error = "confirmation phrase missing";
                    return Task.FromResult(JToken.FromObject(resp));
                }
                try
                {
                    var r = TtpProfileEditor.Edit(req.PlatformId, req.Field, req.Values ?? Array.Empty<string>());
                    // The editor result is copied field by field into the wire response, so a new
                    // result field reaches the caller only if it is also copied here.
                    resp.Ok = r.Ok; resp.Error = r.Error; resp.Stem = r.Stem; resp.Field = r.Field; resp.Value = r.Value;
                    // Only the file name of the backup is returned, never its full path; an empty
                    // or null backup path becomes an empty string.
                    resp.BackupFileName = string.IsNullOrEmpty(r.Backup) ? "" : Path.GetFileName(r.Backup);
                    resp.FileVersion = r.FileVersion;
                }
                catch (Exception ex) { resp.Error = ex.Message; Log.Warning("[CylaLix] ttp_edit: " + ex.Message); }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("quest_remove", payload =>
            {
                var req = payload?.ToObject<QuestRemoveRequest>() ?? new QuestRemoveRequest();
                QuestRemoveResponse resp;
                try { resp = QuestRemovalManager.Remove(req); }
                catch (Exception ex)
                {
                    // On an exception the response still echoes the requested quest id, code and
                    // phase, so the caller can match the failure to its request.
                    resp = new QuestRemoveResponse { Error = ex.Message, QuestId = req.QuestId, QuestCode = req.QuestCode, Phase = req.Phase };
                    Log.Warning("[CylaLix] quest_remove: " + ex.Message);
                }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("ttp_reset_preview", payload =>
            {
                var req = payload?.ToObject<TtpResetPreviewRequest>() ?? new TtpResetPreviewRequest();
                try { return Task.FromResult(JToken.FromObject(TtpResetManager.Preview(req.PlatformId, req.Kind))); }
                catch (Exception ex) { return Task.FromResult(JToken.FromObject(new TtpResetPreviewResponse { Error = ex.Message, Reason = "preview_failed" })); }
            });
            router.Register("ttp_reset_execute", payload =>
            {
                var req = payload?.ToObject<TtpResetExecuteRequest>() ?? new TtpResetExecuteRequest();
                // Reset and restore each need their own exact phrase; a phrase valid for edit does
                // not authorize a reset.
                if (!string.Equals(req.Confirmation, "RESET OFFLINE TTP", StringComparison.Ordinal))
                    return Task.FromResult(JToken.FromObject(new TtpResetExecuteResponse { Error = "confirmation phrase missing" }));
                // The expected fingerprint is passed through to Execute, so the reset can be
                // checked against the state the preview showed.
                try { return Task.FromResult(JToken.FromObject(TtpResetManager.Execute(req.PlatformId, req.Kind, req.ExpectedFingerprint))); }
                catch (Exception ex) { return Task.FromResult(JToken.FromObject(new TtpResetExecuteResponse { Error = ex.Message })); }
            });
            router.Register("ttp_reset_restore", payload =>
            {
                var req = payload?.ToObject<TtpResetRestoreRequest>() ?? new TtpResetRestoreRequest();
                if (!string.Equals(req.Confirmation, "RESTORE OFFLINE TTP", StringComparison.Ordinal))
                    return Task.FromResult(JToken.FromObject(new TtpResetRestoreResponse { Error = "confirmation phrase missing" }));
                try { return Task.FromResult(JToken.FromObject(TtpResetManager.Restore(req.PlatformId, req.BackupFileName))); }
                catch (Exception ex) { return Task.FromResult(JToken.FromObject(new TtpResetRestoreResponse { Error = ex.Message })); }
            });

            router.Register("player_snapshot_import", async payload =>
            {
                var req = payload?.ToObject<PlayerSnapshotImportRequest>() ?? new PlayerSnapshotImportRequest();
                try { return JToken.FromObject(await PlayerSnapshotManager.ImportMonitorAsync(req).ConfigureAwait(false)); }
                catch (Exception ex) { Log.Warning("[CylaLix] player_snapshot_import: " + ex.Message); return JToken.FromObject(new PlayerSnapshotImportResponse { Error = "snapshot_import_failed" }); }
            });
            router.Register("player_snapshot_list", payload =>
            {
                var req = payload?.ToObject<PlayerSnapshotListRequest>() ?? new PlayerSnapshotListRequest();
                try { return Task.FromResult(JToken.FromObject(PlayerSnapshotManager.List(req.PlatformId))); }
                catch (Exception ex) { Log.Warning("[CylaLix] player_snapshot_list: " + ex.Message); return Task.FromResult(JToken.FromObject(new PlayerSnapshotListResponse { Error = "snapshot_list_failed" })); }
            });
            router.Register("player_snapshot_restore", async payload =>
            {
                var req = payload?.ToObject<PlayerSnapshotRestoreRequest>() ?? new PlayerSnapshotRestoreRequest();
                try { return JToken.FromObject(await PlayerSnapshotManager.RestoreAsync(req).ConfigureAwait(false)); }
                catch (Exception ex) { Log.Warning("[CylaLix] player_snapshot_restore: " + ex.Message); return JToken.FromObject(PlayerSnapshotReceiptCoordinator.Unknown(req, "snapshot_restore_handler_failed")); }
            });
            router.Register("player_snapshot_restore_status", payload =>
            {
                var req = payload?.ToObject<PlayerSnapshotRestoreStatusRequest>() ?? new PlayerSnapshotRestoreStatusRequest();
                try { return Task.FromResult(JToken.FromObject(PlayerSnapshotManager.RestoreStatus(req))); }
                catch (Exception ex) { Log.Warning("[CylaLix] player_snapshot_restore_status: " + ex.Message); return Task.FromResult(JToken.FromObject(new PlayerSnapshotRestoreStatusResponse { OperationId = req.OperationId, Error = "snapshot_receipt_store_unavailable" })); }
            });
            router.Register("host_info", _ =>
            {
                HostInfoResponse resp;
                try { resp = HostInfoHelper.Read(); }
                catch (Exception ex)
                {
                    resp = new HostInfoResponse();
                    Log.Warning("[CylaLix] host_info: " + ex.Message);
                }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("world_stats", _ =>
            {
                var resp = new WorldStatsResponse();
                // Game state is read on the main thread. The response is captured in a closure and
                // serialized after Run, which relies on Run completing the work before it returns.
                MainThread.Run(() =>
                {
                    // If the snapshot throws, the empty response created above is returned instead
                    // of an error.
                    try { resp = WorldStatsHelper.Snapshot(); }
                    catch (Exception ex) { Log.Warning("[CylaLix] world_stats: " + ex.Message); }
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("list_homes", payload =>
            {
                var req = payload?.ToObject<ListHomesRequest>() ?? new ListHomesRequest();
                var resp = new ListHomesResponse();
                try
                {
                    var list = HomePoints.List(req.PlatformId);
                    // The set time is written in round-trip "o" format, keeping full precision and
                    // the time zone marker.
                    resp.Homes = list.Select(h => new HomeEntry
                    {
                        Name = h.Name, X = h.X, Y = h.Y, Z = h.Z,
                        SetAtUtc = h.SetAtUtc.ToString("o"),
                    }).ToArray();
                }
                catch (Exception ex) { Log.Warning("[CylaLix] list_homes: " + ex.Message); }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("garage_snapshot", payload =>
            {
                var req = payload?.ToObject<GarageSnapshotRequest>() ?? new GarageSnapshotRequest();
                var resp = new GarageSnapshotResponse();
                MainThread.Run(() =>
                {
                    // Garage calls have no try/catch here, so an exception thrown inside them is
                    // handled by whatever MainThread.Run does with it.
                    resp = GarageBridge.Snapshot(req.PlatformId, req.OwnerId, req.Capacity);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("garage_action", payload =>
            {
                var req = payload?.ToObject<GarageActionRequest>() ?? new GarageActionRequest();
                var resp = new GarageSnapshotResponse();
                MainThread.Run(() =>
                {
                    resp = GarageBridge.Act(req.PlatformId, req.Action, req.Slot, req.VehicleEntityId, req.Capacity);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("garage_policy", payload =>
            {
                var req = payload?.ToObject<GaragePolicyRequest>() ?? new GaragePolicyRequest();
                var resp = new GaragePolicyResponse();
                MainThread.Run(() =>
                {
                    resp = GarageBridge.Policy(req.Update, req.AllowCargo, req.MaxCargoStacks,
                        req.BaseSlots, req.Tier1Slots, req.Tier2Slots, req.Tier3Slots, req.Tier4Slots);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("player_skills", payload =>
            {
                var req = payload?.ToObject<PlayerSkillsRequest>() ?? new PlayerSkillsRequest();
                // Found stays false when the player is not online or has no progression; those
                // paths return early from the lambda.
                var resp = new PlayerSkillsResponse { Found = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        var ci = PlayerResolve.Online(req.PlatformId, out var ep);
                        if (ci == null) return;
                        var prog = ep?.Progression;
                        if (prog == null) return;
                        var defs = Progression.ProgressionClasses;
                        var perks = new List<PlayerPerk>();
                        if (defs != null)
                        {
                            foreach (var kv in defs)
                            {
                                var pc = kv.Value;
                                if (pc == null || string.IsNullOrEmpty(pc.Name)) continue;
                                int lvl = 0;
                                // Each per-perk lookup is wrapped separately, so one failing
                                // member falls back to a default (0 or the raw name) without
                                // dropping the perk or the whole response.
                                try { lvl = prog.GetProgressionValue(pc.Name)?.Level ?? 0; } catch { }
                                int cap = 0; try { cap = pc.MaxLevel; } catch { }
                                // V3 local name through game localization.
                                string localName = pc.Name;
                                try
                                {
                                    var nk = pc.NameKey;
                                    if (!string.IsNullOrEmpty(nk))
                                    {
                                        var loc = V3Compat.LocalizationProgressionName(pc.Name, nk, pc.IsBook, req.Locale);
                                        // A localization result equal to its key counts as a
                                        // missing translation, and the raw progression name is
                                        // kept.
                                        if (!string.IsNullOrEmpty(loc) && loc != nk) localName = loc;
                                    }
                                    else localName = V3Compat.LocalizationProgressionName(pc.Name, null, pc.IsBook, req.Locale);
                                } catch { }
                                string parent = "";
                                try { parent = pc.ParentName ?? ""; } catch { }
                                string category = pc.IsAttribute ? "Attribute" : (string.IsNullOrEmpty(parent) ? "Other" : parent);
                                // Kind. skill*/crafting*/perk* are matched by name prefix.
                                var name = pc.Name;
                                string kind;
                                // The order of these checks sets priority. Attributes win over
                                // books, and a book is detected by its flag or an attBooks parent
                                // before any name-prefix rule. For example, a book named "perkX"
                                // is classed as book, not perk.
                                if (pc.IsAttribute) kind = "attribute";
                                else if (pc.IsBook || parent.Equals("attBooks", StringComparison.OrdinalIgnoreCase)) kind = "book";
                                else if (name.StartsWith("skill", StringComparison.OrdinalIgnoreCase)) kind = "skill";
                                else if (name.StartsWith("crafting", StringComparison.OrdinalIgnoreCase)) kind = "crafting";
                                else if (name.StartsWith("perk", StringComparison.OrdinalIgnoreCase)) kind = "perk";
                                else kind = "other";
                                // Icon.
                                string icon = ""; try { icon = V3Compat.GetMember(pc, "Icon") as string ?? ""; } catch { }
                                // Book item name.
                                string bookItem = kind == "book" ? name : "";
                                // Localized description: an explicit DescKey/DescriptionKey when exposed,
                                // otherwise the progression name + "Desc".
                                string desc = "";
                                try
                                {
                                    // The description key tries DescKey, then DescriptionKey, then
                                    // the name plus "Desc". For example, "perkMiner" becomes
                                    // "perkMinerDesc". It is used only when localization returns
                                    // something other than the key.
                                    var dk = V3Compat.GetMember(pc, "DescKey") as string
                                          ?? V3Compat.GetMember(pc, "DescriptionKey") as string
                                          ?? (string.IsNullOrEmpty(name) ? null : name + "Desc");
                                    if (!string.IsNullOrEmpty(dk))
                                    {
                                        var ds = V3Compat.LocalizationGet(dk, req.Locale);
                                        if (ds != dk) desc = ds;
                                    }
                                }
                                catch { }
                                perks.Add(new PlayerPerk { Name = pc.Name, LocalName = localName, Level = lvl, MaxLevel = cap, Category = category,
                                                           Kind = kind, Parent = parent, IconName = icon, BookItem = bookItem, Desc = desc });
                            }
                        }
                        resp = new PlayerSkillsResponse
                        {
                            Found = true, Level = prog.Level, XpToNext = prog.ExpToNextLevel, SkillPoints = prog.SkillPoints,
                            Perks = perks.ToArray(),
                        };
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] player_skills: " + ex.Message); }
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("inspect_look_target", payload =>
            {
                var req = payload?.ToObject<InspectLookTargetRequest>() ?? new InspectLookTargetRequest();
                var resp = new InspectLookTargetResponse();
                MainThread.Run(() =>
                {
                    try { resp = LookTargetReader.Inspect(req); }
                    catch (Exception ex) { Log.Warning("[CylaLix] inspect_look_target: " + ex.Message); resp.Error = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("recipe_lookup", payload =>
            {
                var req = payload?.ToObject<RecipeLookupRequest>() ?? new RecipeLookupRequest();
                var resp = new RecipeLookupResponse { CapturedAtUtc = DateTime.UtcNow };
                MainThread.Run(() => { resp = RecipeLookupReader.Read(req); });
                return Task.FromResult(JToken.FromObject(resp));
            });
            router.Register("player_party", payload =>
            {
                var req = payload?.ToObject<PlayerPartyRequest>() ?? new PlayerPartyRequest();
                var resp = new PlayerPartyResponse { Found = false };
                MainThread.Run(() =>
                {
                    try
                    {
                        var ci = PlayerResolve.Online(req.PlatformId, out var ep);
                        // Found, Online and IdentityFound all start from whether the player entity
                        // is online. IdentityFound can later become true from the persistent
                        // record alone.
                        resp.Found = ci != null && ep != null;
                        resp.Online = resp.Found;
                        resp.IdentityFound = resp.Found;
                        var members = new List<PartyMember>();
                        var party = ep?.Party;
                        // Blood moon state and the party limit are filled in even when the player
                        // is offline; a null party is passed to CurrentLimit as is.
                        resp.IsBloodMoonNow = BloodMoonEvents.IsActiveNow();
                        resp.MemberLimit = PartyCapacity.CurrentLimit(party);
                        try { resp.IsFull = party?.IsFull() ?? false; }
                        catch { resp.IsFull = false; }
                        // InParty is set only for a party with at least one member.
                        if (party?.MemberList != null && party.MemberList.Count > 0)
                        {
                            resp.InParty = true;
                            EntityPlayer leader = null;
                            try { leader = party.Leader; } catch { }
                            foreach (var m in party.MemberList)
                            {
                                if (m == null) continue;
                                string name = "";
                                try { name = m.PlayerDisplayName ?? m.EntityName ?? ""; } catch { }
                                string pid = "";
                                try
                                {
                                    var info = ConnectionManager.Instance?.Clients?.ForEntityId(m.entityId);
                                    // The platform id is preferred and the internal id is the
                                    // fallback; a member with neither gets an empty id.
                                    pid = info?.PlatformId?.CombinedString
                                          ?? info?.InternalId?.CombinedString
                                          ?? "";
                                }
                                catch { }
                                members.Add(new PartyMember
                                {
                                    Name = name, PlatformId = pid,
                                    IsLeader = leader != null && ReferenceEquals(leader, m),
                                });
                            }
                        }
                        resp.Members = members.ToArray();

                        var pp = GameManager.Instance?.persistentPlayers;
                        PersistentPlayerData pd = null;
                        PlatformUserIdentifierAbs primaryId = null;
                        if (pp != null && ep != null)
                        {
                            try { pd = pp.GetPlayerDataFromEntityID(ep.entityId); } catch { }
                        }
                        // Without an online entity, resolve the persistent record from platform identifiers.
                        if (pd == null && pp != null)
                        {
                            // Offline lookup tries the raw id plus one prefixed form. An all-digit
                            // id also tries "Steam_" + id. An id with no underscore and at least
                            // 16 characters also tries "EOS_" + id. For example, "7656..." is
                            // tried as-is and then as "Steam_7656...". Distinct avoids looking up
                            // the same key twice, ignoring case.
                            var keys = new List<string> { req.PlatformId };
                            if (!string.IsNullOrWhiteSpace(req.PlatformId) && req.PlatformId.All(char.IsDigit)) keys.Add("Steam_" + req.PlatformId);
                            else if (!string.IsNullOrWhiteSpace(req.PlatformId) && !req.PlatformId.Contains("_") && req.PlatformId.Length >= 16) keys.Add("EOS_" + req.PlatformId);
                            foreach (var raw in keys.Distinct(StringComparer.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Parse or lookup failures on one candidate are skipped, so
                                    // the next candidate is still tried.
                                    var pid = PlatformUserIdentifierAbs.FromCombinedString(raw, false);
                                    var found = pid == null ? null : pp.GetPlayerData(pid);
                                    if (found == null) continue;
                                    pd = found; break;
                                }
                                catch { }
                            }
                        }
                        if (pd != null)
                        {
                            resp.IdentityFound = true;
                            try { primaryId = pd.PrimaryId; } catch { }
                        }

                        var allies = new List<SocialMember>();
                        // The allies collection is found by reflection under either casing of the
                        // member name, and EnumerateAllies is bound by signature, so game builds
                        // without it degrade instead of failing.
                        var alliesObj = pp == null ? null : V3Compat.GetMember(pp, "Allies");
                        if (alliesObj == null && pp != null) alliesObj = V3Compat.GetMember(pp, "allies");
                        // With no primary id but an allies object present, AlliesSource is left
                        // unset; the "unavailable" value is reported only when the member is
                        // absent or enumeration throws.
                        if (alliesObj != null && primaryId != null)
                        {
                            try
                            {
                                var enumerate = alliesObj.GetType().GetMethod("EnumerateAllies",
                                    new[] { typeof(PlatformUserIdentifierAbs) });
                                var coll = enumerate?.Invoke(alliesObj, new object[] { primaryId });
                                if (coll is System.Collections.IEnumerable ie)
                                {
                                    foreach (var item in ie)
                                    {
                                        if (!(item is PlatformUserIdentifierAbs pid)) continue;
                                        string pidStr = "";
                                        string name = "";
                                        try { pidStr = pid.CombinedString ?? ""; } catch { }
                                        try
                                        {
                                            var alliedPd = pp.GetPlayerData(pid);
                                            name = alliedPd?.PlayerName?.DisplayName ?? "";
                                        }
                                        catch { }
                                        bool online = false;
                                        // An ally's online flag comes from resolving its combined
                                        // id string; an ally with an empty id is always reported
                                        // offline.
                                        try { online = !string.IsNullOrEmpty(pidStr) && PlayerResolve.Online(pidStr) != null; }
                                        catch { }
                                        allies.Add(new SocialMember { PlatformId = pidStr, Name = name, OnlineNow = online });
                                    }
                                }
                                resp.AlliesSource = "current-persisted";
                            }
                            catch
                            {
                                resp.AlliesSource = "unavailable-on-this-game-build";
                            }
                        }
                        else if (alliesObj == null)
                        {
                            resp.AlliesSource = "unavailable-on-this-game-build";
                        }
                        // Deduplicated by platform id, ordered by name.
                        resp.Allies = allies.Where(a => !string.IsNullOrWhiteSpace(a.PlatformId))
                            .GroupBy(a => a.PlatformId, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.First())
                            .OrderBy(a => a.Name).ToArray();
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] player_party: " + ex.Message); }
                });
                return Task.FromResult(JToken.FromObject(resp));
            });
        }
    }
}
