/*
 * Turns JSON request payloads into calls on the agent's subsystems and builds a JSON reply for
 * each. Each handler converts its payload to a typed request, substituting a default request
 * object when the payload is absent. It then hands the request to a configuration or runtime
 * subsystem and wraps a small result object in an already-completed Task. Work that must touch
 * game state (console, chat, prompts, map uncovering, safety policy) is passed to MainThread.Run.
 * Those handlers read back flags that the queued delegate sets. Wallet sync shares a locked
 * dictionary with the rest of AgentMod, and map uncovering reports progress through callbacks that
 * update a shared state snapshot.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class RequestHandlers
        {
            internal Task<JToken> SyncGhostReaper(JToken payload)
            {
                // A missing payload yields a default request, so the reaper is configured from
                // that request's default Enabled and GraceSeconds instead of failing; the reply
                // echoes the values that were applied.
                SyncGhostReaperRequest req = payload?.ToObject<SyncGhostReaperRequest>() ?? new SyncGhostReaperRequest();
                GhostPlayerReaper.SetEnabled(req.Enabled, req.GraceSeconds);
                return Task.FromResult(JToken.FromObject(new { ok = true, enabled = req.Enabled, graceSeconds = req.GraceSeconds }));
            }
            internal Task<JToken> SyncVehicleCleanup(JToken payload)
            {
                SyncVehicleCleanupRequest req = payload?.ToObject<SyncVehicleCleanupRequest>() ?? new SyncVehicleCleanupRequest();
                // One request feeds two subsystems: the vehicle and drone restart flags, and the
                // auto-sorter settings, which read their fields from the same object.
                VehicleCleanup.Set(req.VehiclesRemoveOnRestart, req.DronesRemoveOnRestart);
                AutoSorter.AutoSorterSettings.Apply(req);
                // autoSorterEnabled is read back from the current settings after Apply, so the
                // reply shows the state that actually took effect rather than the raw request.
                return Task.FromResult(JToken.FromObject(new { ok = true, vehiclesRemoveOnRestart = req.VehiclesRemoveOnRestart, dronesRemoveOnRestart = req.DronesRemoveOnRestart, autoSorterEnabled = AutoSorter.AutoSorterSettings.Current.Enabled, externalSorterPresent = LegacySorterMigration.ExternalRuntimePresent }));
            }
            internal Task<JToken> SyncAntiCheat(JToken payload)
            {
                AntiCheatGuard.SetConfig(payload?.ToObject<SyncAntiCheatRequest>() ?? new SyncAntiCheatRequest());
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncBloodMoonSpawner(JToken payload)
            {
                BloodMoonSpawnerConfig.Set(payload?.ToObject<SyncBloodMoonSpawnerRequest>() ?? new SyncBloodMoonSpawnerRequest());
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncChatMod(JToken payload)
            {
                // Only the request's ConfigJson string is passed on; parsing it and handling blank
                // input are left to ChatModConfig.ApplyJson.
                ChatModConfig.ApplyJson((payload?.ToObject<SyncChatModRequest>() ?? new SyncChatModRequest()).ConfigJson);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncEventMessages(JToken payload)
            {
                SyncEventMessagesRequest req = payload?.ToObject<SyncEventMessagesRequest>() ?? new SyncEventMessagesRequest();
                // Blank or whitespace ConfigJson is swapped for "{}" so deserialization gives a
                // default config; the trailing ?? covers JSON that deserializes to null, such as
                // the literal null.
                EventMessages.Config cfg = JsonConvert.DeserializeObject<EventMessages.Config>(string.IsNullOrWhiteSpace(req.ConfigJson) ? "{}" : req.ConfigJson) ?? new EventMessages.Config();
                EventMessages.Apply(cfg);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncWorldProtection(JToken payload)
            {
                WorldProtectionConfig.Set(payload?.ToObject<SyncWorldProtectionRequest>() ?? new SyncWorldProtectionRequest());
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncReservedSlots(JToken payload)
            {
                ReservedSlots.ApplyJson((payload?.ToObject<SyncReservedSlotsRequest>() ?? new SyncReservedSlotsRequest()).ConfigJson);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncLocTrack(JToken payload)
            {
                SyncLocTrackRequest req = payload?.ToObject<SyncLocTrackRequest>() ?? new SyncLocTrackRequest();
                // Every LocTrack setting is passed positionally, so the order here must match the
                // parameter order of LocTrackConfig.Set.
                LocTrackConfig.Set(req.Enabled, req.RecordingIntervalSeconds, req.MaximumDataAgeHours, req.NearDistance, req.ChatCommand, req.ChatCommandEnabled, req.ResponseColor, req.PermLevel);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncSafetyPolicy(JToken payload)
            {
                SyncSafetyPolicyRequest request = payload?.ToObject<SyncSafetyPolicyRequest>() ?? new SyncSafetyPolicyRequest();
                // The policy is applied on the main thread, and the reply reports ok without
                // waiting for or checking that delegate's outcome.
                MainThread.Run(() => SafetyMonitor.Apply(request));
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncPlayerProtection(JToken payload)
            {
                SyncPlayerProtectionRequest req = payload?.ToObject<SyncPlayerProtectionRequest>() ?? new SyncPlayerProtectionRequest();
                PlayerProtectionGuard.Apply(req);
                // The reply counts the leases that were sent, reporting 0 when the request carries
                // no Leases array.
                return Task.FromResult(JToken.FromObject(new { ok = true, leases = req.Leases?.Length ?? 0 }));
            }
            internal Task<JToken> SyncBannedItems(JToken payload)
            {
                SyncBannedItemsRequest req = payload?.ToObject<SyncBannedItemsRequest>() ?? new SyncBannedItemsRequest();
                BannedItems.Config cfg = JsonConvert.DeserializeObject<BannedItems.Config>(string.IsNullOrWhiteSpace(req.ConfigJson) ? "{}" : req.ConfigJson) ?? new BannedItems.Config();
                BannedItems.Apply(cfg);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncMarketPolicy(JToken payload)
            {
                // The reply is whatever ApplyMarketPolicy returns, serialized directly, with no ok
                // wrapper added here.
                return Task.FromResult(JToken.FromObject(PanelGenerator.ApplyMarketPolicy(payload?.ToObject<SyncMarketPolicyRequest>() ?? new SyncMarketPolicyRequest())));
            }
            internal Task<JToken> SyncNetworkBans(JToken payload)
            {
                SyncNetworkBansRequest req = payload?.ToObject<SyncNetworkBansRequest>() ?? new SyncNetworkBansRequest();
                NetworkBans.Apply(req);
                return Task.FromResult(JToken.FromObject(new { ok = true }));
            }
            internal Task<JToken> SyncPrismaCompat(JToken payload)
            {
                SyncPrismaCompatRequest req = payload?.ToObject<SyncPrismaCompatRequest>() ?? new SyncPrismaCompatRequest();
                PrismaCompat.Set(req.Enabled, req.CommandPrefix);
                return Task.FromResult(JToken.FromObject(new { ok = true, applied = true }));
            }
            /// <summary>
            /// Returns the current shared progress snapshot, which OnMapUncoverProgress and
            /// OnMapUncoverFinished keep updated; the payload is ignored.
            /// </summary>
            internal Task<JToken> MapUncoverStatus(JToken _) => Task.FromResult(JToken.FromObject(MapUncoverFullState.Snapshot()));
            internal Task<JToken> MapUncoverFull(JToken payload)
            {
                // state.Run fills state.resp when it executes; the preset not-ok "idle" reply is
                // what gets returned if it never changes that value.
                MapUncoverFullStartState state = new MapUncoverFullStartState();
                state.resp = new MapUncoverFullResponse { Ok = false, Status = "idle" };
                try
                {
                    MainThread.Run(state.Run);
                }
                catch (Exception ex)
                {
                    // An exception thrown while queuing or running the start step is reported in
                    // the reply's Error instead of propagating to the caller.
                    state.resp.Error = ex.Message;
                }
                return Task.FromResult(JToken.FromObject(state.resp));
            }
            internal void OnMapUncoverProgress(object chunk, int done, int total, float elapsed)
            {
                // Each finished chunk is drawn through the renderer when one exists; otherwise
                // only its map colors are computed.
                if (V3Compat.Map.RendererHasInstance())
                {
                    V3Compat.Map.RenderSingleChunk(chunk);
                }
                else
                {
                    V3Compat.Map.GetMapColors(chunk);
                }
                // Shared progress is updated on every chunk, while logging is throttled below.
                MapUncoverFullState.Progress(done, total, elapsed);
                // Logs every 5000th chunk and the last one; done = 0 also passes the modulo test.
                if (done % 5000 == 0 || done == total)
                {
                    // Guards against total = 0; for done = 5000 and total = 12000, 100f*5000/12000
                    // = 41.67, truncated to 41%.
                    int pct = ((total > 0) ? ((int)(100f * done / total)) : 0);
                    Log.Out(string.Format("[CylaLix] map_uncover_full: {0}/{1} ({2}%) elapsed={3:F1}s", done, total, pct, elapsed));
                }
            }
            internal void OnMapUncoverFinished(int chunks, float duration)
            {
                MapUncoverFullState.Finish(chunks, duration);
                Log.Out(string.Format("[CylaLix] map_uncover_full done: {0} chunks in {1:F1}s", chunks, duration));
            }
            /// <summary>
            /// Uses the cached mod folder when it is set and resolves it otherwise, then appends
            /// the fixed receipts subfolder under the data directory.
            /// </summary>
            internal string GetBeamMeUpReceiptsDir() => Path.Combine(CylaLixPaths.DataDir(AgentMod._modFolder ?? AgentMod.ResolveModFolder()), "beam-me-up-receipts", "v1");
            internal Task<JToken> AdminXmlWrite(JToken payload)
            {
                // Adds, updates or removes one user entry in serveradmin.xml, matching on platform
                // and userid; every early exit returns a not-ok reply carrying an Error text.
                AdminXmlWriteRequest req = payload?.ToObject<AdminXmlWriteRequest>() ?? new AdminXmlWriteRequest();
                var resp = new AdminXmlWriteResponse { Ok = false, Action = "noop" };
                try
                {
                    string root = GameIO.GetUserGameDataDir();
                    if (string.IsNullOrEmpty(root)) { resp.Error = "UserGameDataDir not resolved"; return Task.FromResult(JToken.FromObject(resp)); }
                    // The file is looked up under the user game data directory's Saves folder, and
                    // its path is echoed in the reply even when it is missing.
                    string p = Path.Combine(root, "Saves", "serveradmin.xml");
                    resp.Path = p;
                    if (!File.Exists(p)) { resp.Error = "serveradmin.xml not found at " + p; return Task.FromResult(JToken.FromObject(resp)); }

                    var doc = System.Xml.Linq.XDocument.Load(p);
                    var usersEl = doc.Root?.Element("users");
                    if (usersEl == null) { resp.Error = "<users> element missing in serveradmin.xml"; return Task.FromResult(JToken.FromObject(resp)); }

                    // Platform and userid are compared case-insensitively, and a missing attribute
                    // counts as an empty string, so an entry lacking either attribute never
                    // matches a non-empty request value.
                    var existing = usersEl.Elements("user").FirstOrDefault(u =>
                        string.Equals((string)u.Attribute("platform") ?? "", req.Platform, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals((string)u.Attribute("userid") ?? "", req.Userid, StringComparison.OrdinalIgnoreCase));

                    if (req.Remove)
                    {
                        // Removing an entry that does not exist counts as success and returns
                        // before the save, so the file is left untouched.
                        if (existing == null) { resp.Ok = true; resp.Action = "noop"; return Task.FromResult(JToken.FromObject(resp)); }
                        existing.Remove();
                        resp.Action = "removed";
                    }
                    else if (existing == null)
                    {
                        // When DisplayName is null the name attribute is passed as null, which
                        // LINQ to XML skips, so the new element has no name attribute.
                        usersEl.Add(new System.Xml.Linq.XElement("user",
                            new System.Xml.Linq.XAttribute("platform", req.Platform),
                            new System.Xml.Linq.XAttribute("userid", req.Userid),
                            new System.Xml.Linq.XAttribute("permission_level", req.PermissionLevel.ToString()),
                            req.DisplayName != null ? new System.Xml.Linq.XAttribute("name", req.DisplayName) : null));
                        resp.Action = "added";
                    }
                    else
                    {
                        // An update always overwrites permission_level but changes name only when
                        // a DisplayName was supplied, keeping the existing name otherwise.
                        existing.SetAttributeValue("permission_level", req.PermissionLevel.ToString());
                        if (req.DisplayName != null) existing.SetAttributeValue("name", req.DisplayName);
                        resp.Action = "updated";
                    }
                    // The document is written back only after a remove, add or update; failures
                    // from load or save land in the catch and become the reply's Error.
                    doc.Save(p);
                    resp.Ok = true;
                    Log.Out($"[CylaLix] AdminXmlWrite: {resp.Action} {req.Platform}:{req.Userid} (level {req.PermissionLevel})");
                }
                catch (Exception e) { resp.Error = e.Message; Log.Warning("[CylaLix] AdminXmlWrite: " + e.Message); }
                return Task.FromResult(JToken.FromObject(resp));
            }
            internal Task<JToken> ExecConsole(JToken payload)
            {
            // ---- exec_console ----
                ExecConsoleRequest req = payload?.ToObject<ExecConsoleRequest>() ?? new ExecConsoleRequest();
                // The reply reads ok and output after MainThread.Run, so it holds the command's
                // result only if the delegate has run by then; otherwise it returns these initial
                // values.
                string output = "";
                bool   ok     = true;
                MainThread.Run(delegate {
                    try {
                        System.Collections.Generic.List<string> contents = SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(req.Command, null);
                        // Console lines are joined with newlines, and an empty result becomes "(no
                        // output)" so callers can tell a silent command from an unset reply.
                        output = contents != null ? string.Join("\n", contents) : "";
                        if (string.IsNullOrEmpty(output)) output = "(no output)";
                    } catch (Exception e) { ok = false; output = e.Message; }
                });
                // On failure the exception message is placed in both Output and Error.
                return Task.FromResult(JToken.FromObject(new ExecConsoleResponse { Ok = ok, Output = output, Error = ok ? null : output }));
            }

            internal Task<JToken> ChatSay(JToken payload)
            {
            // ---- chat_say ----
                ChatSayRequest req = payload?.ToObject<ChatSayRequest>() ?? new ChatSayRequest();
                // ok starts true and turns false only when the delegate throws.
                bool ok = true;
                string err = null;
                MainThread.Run(delegate {
                    try {
                        // A blank sender name falls back to "Server"; for example, sender "" and
                        // message "hi" with an empty normalized color produce "Server: hi".
                        string senderName = string.IsNullOrWhiteSpace(req.SenderName) ? "Server" : req.SenderName.Trim();
                        string shownColor = NormalizeChatColor(req.Color);
                        // Color tags are added only when normalization yields a non-empty color,
                        // so an invalid or absent color sends the message untagged.
                        string openTag = shownColor.Length == 0 ? "" : "[" + shownColor + "]";
                        string closeTag = shownColor.Length == 0 ? "" : "[-]";
                        string body = senderName + ": " + openTag + req.Message + closeTag;
                        // Global chat, senderId -1 = system.
                        GameManager.Instance.ChatMessageServer(null, EChatType.Global, -1, body, null, EMessageSender.None, GeneratedTextManager.BbCodeSupportMode.Supported);
                    } catch (Exception e) { ok = false; err = e.Message; }
                });
                return Task.FromResult(JToken.FromObject(new ChatSayResponse { Ok = ok }));
            }

            internal Task<JToken> ChatToPlayer(JToken payload)
            {
            // ---- chat_to_player ----
                ChatToPlayerRequest req = payload?.ToObject<ChatToPlayerRequest>() ?? new ChatToPlayerRequest();
                // Unlike ChatSay, ok starts false and becomes true only after the whisper call
                // returns.
                bool ok = false;
                string err = null;
                MainThread.Run(delegate {
                    try {
                        ClientInfo ci = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.ForEntityId(req.EntityId);
                        // An entity id with no connected client returns from the delegate early,
                        // leaving ok false with an explanatory error.
                        if (ci == null) { err = "no client for entityId"; return; }
                        // A null message is sent as an empty string, and a missing sender name
                        // defaults to "Server".
                        string message = req.Message ?? "";
                        string from = string.IsNullOrEmpty(req.SenderName) ? "Server" : req.SenderName;
                        ChatNative.Whisper(ci, from, message);
                        ok = true;
                    } catch (Exception e) { err = e.Message; }
                });
                return Task.FromResult(JToken.FromObject(new ChatToPlayerResponse { Ok = ok, Error = err }));
            }

            // ---- show_url_prompt ----
            internal Task<JToken> ShowUrlPrompt(JToken payload)
            {
                ShowUrlPromptState state = new ShowUrlPromptState();
                state.req = payload?.ToObject<ShowUrlPromptRequest>() ?? new ShowUrlPromptRequest();
                // Window groups accepted as given; any other name except the customlinkN form is
                // replaced by the default group.
                HashSet<string> knownGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "voteprompt", "webshopprompt", "websiteprompt", "discordprompt", "garageprompt", "servertransferprompt", "urlpromptwindow"
                };
                // A blank WindowGroup defaults to "voteprompt".
                state.grp = string.IsNullOrWhiteSpace(state.req.WindowGroup) ? "voteprompt" : state.req.WindowGroup;
                // Matches names such as "CustomLink3" in any letter case and captures the digits,
                // here "3", as the link window id.
                Match customLink = Regex.Match(state.grp, "^customlink(\\d+)$", RegexOptions.IgnoreCase);
                if (customLink.Success)
                {
                    // A custom link window is shown only if its id is among
                    // PanelGenerator.BootLinkWindowIds; otherwise the request is refused with an
                    // error.
                    if (!PanelGenerator.BootLinkWindowIds.Contains(customLink.Groups[1].Value))
                    {
                        return Task.FromResult(JToken.FromObject(new ShowUrlPromptResponse { Ok = false, Error = "link popup not active yet — restart the server to enable it" }));
                    }
                }
                else if (!knownGroups.Contains(state.grp))
                {
                    state.grp = "voteprompt";
                }
                Log.Out(string.Format("[CylaLix] ShowUrlPrompt RPC received: entityId={0} group={1} url={2}", state.req.EntityId, state.grp, state.req.Url));
                state.ok = false;
                state.err = null;
                // The entity and group are copied into the state object so the delayed close
                // targets the same player and window that Send used.
                state.entityIdForClose = state.req.EntityId;
                state.groupForClose = state.grp;
                MainThread.Run(state.Send);
                // A prompt opened in the player's own browser is not closed later; only in-game
                // prompts get a background CloseLaterAsync.
                if (!state.req.OsBrowser)
                {
                    Task.Run(() => state.CloseLaterAsync());
                }
                // ok and err come from the state fields, which hold the Send result only if it has
                // run before this line.
                return Task.FromResult(JToken.FromObject(new ShowUrlPromptResponse { Ok = state.ok, Error = state.err }));
            }

            // ---- Player list ----
            internal Task<JToken> PlayerList(JToken payload)
            {
                PlayerListRequest req = payload?.ToObject<PlayerListRequest>() ?? new PlayerListRequest();
                // Requested custom variable names are normalized before the snapshot, which
                // receives them along with fixed arguments and the exact-presence flag.
                string[] customVarNames = NormalizePublicCVarNames(req.CustomVarNames);
                PlayerEntry[] players = SnapshotPlayers("hidden", true, customVarNames, req.ExactCustomVarPresence);
                return Task.FromResult(JToken.FromObject(new PlayerListResponse { Players = players }));
            }

            internal Task<JToken> PlayerCVarCatalog(JToken _) => Task.FromResult(JToken.FromObject(SnapshotPlayerCVarCatalog()));

            // ---- XUi Studio snapshot ----
            internal Task<JToken> XuiStudioSnapshot(JToken payload)
            {
                XuiStudioSnapshotRequest req = payload?.ToObject<XuiStudioSnapshotRequest>() ?? new XuiStudioSnapshotRequest();
                // Both privacy modes are normalized before the try block, so the failure reply can
                // still echo the effective settings.
                string locationPrivacy = NormalizeStudioLocationPrivacy(req.LocationPrivacy);
                string namePrivacy = NormalizeStudioNamePrivacy(req.NamePrivacy);
                try
                {
                    // Player data and the inventory layout are captured in one attempt; if either
                    // throws, the reply has the snapshot_failed status, no players and the
                    // exception message.
                    XuiStudioPlayerDto[] players = SnapshotStudioPlayers(locationPrivacy, namePrivacy, req.AnonymousNamePrefix, req.IncludePing);
                    return Task.FromResult(JToken.FromObject(new XuiStudioSnapshotResponse
                    {
                        Ok = true,
                        Status = "ok",
                        CapturedAtUtc = DateTime.UtcNow,
                        LocationPrivacy = locationPrivacy,
                        NamePrivacy = namePrivacy,
                        Players = players,
                        InventoryLayout = XuiStudioGenerator.SnapshotInventoryLayout(AgentMod._modFolder, V3Compat.IsV3(), null)
                    }));
                }
                catch (Exception e)
                {
                    return Task.FromResult(JToken.FromObject(new XuiStudioSnapshotResponse
                    {
                        Status = "snapshot_failed",
                        CapturedAtUtc = DateTime.UtcNow,
                        LocationPrivacy = locationPrivacy,
                        NamePrivacy = namePrivacy,
                        Error = e.Message
                    }));
                }
            }

            // ---- XUi Studio wallet sync ----
            internal Task<JToken> SyncXuiWallets(JToken payload)
            {
                SyncXuiWalletsRequest req = payload?.ToObject<SyncXuiWalletsRequest>() ?? new SyncXuiWalletsRequest();
                int applied = 0;
                lock (AgentMod._xuiWalletLock)
                {
                    // The map is cleared and refilled under _xuiWalletLock, so code that takes the
                    // same lock sees either the complete previous set or the complete new one.
                    AgentMod._xuiWalletByEntity.Clear();
                    // At most 256 entries are read; null entries and negative entity ids are
                    // skipped and not counted in PlayersApplied.
                    foreach (XuiWalletBalanceDto wallet in (req.Players ?? Array.Empty<XuiWalletBalanceDto>()).Take(256))
                    {
                        if (wallet != null && wallet.EntityId >= 0)
                        {
                            // Negative balances are clamped to zero, so Coins -5 is stored as 0; a
                            // repeated entity id overwrites the earlier entry.
                            AgentMod._xuiWalletByEntity[wallet.EntityId] = new float[] { Math.Max(0, wallet.Coins), Math.Max(0, wallet.Gold) };
                            applied++;
                        }
                    }
                }
                // Publishing and cvar definition refresh run after the lock is released, with the
                // definitions step started as a background task that the reply does not wait for.
                RequestXuiLiveCvarPublish();
                Task.Run(() => PlayerCVarDefinitions());
                return Task.FromResult(JToken.FromObject(new SyncXuiWalletsResponse { Ok = true, PlayersApplied = applied }));
            }
        }
    }
}
