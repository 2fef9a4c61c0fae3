/*
 * Registers the named command handlers that let a remote caller inspect and change the running
 * world: region backup listing, prefab and point-of-interest tools, base-section saves, buff
 * listing, workshop edits, dependency and mod installs, and basic entity control. Each handler
 * receives an optional JSON payload, turns it into a request object (or a default one when the
 * payload is null) and returns a task holding the serialized response. Work on live game objects
 * is wrapped in MainThread.Run, and the response is serialized as soon as that call returns, so
 * the caller gets whatever the delegate wrote by then. Many handlers report failures by filling an
 * Error field instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public sealed partial class AgentMod : IModApi
    {
        /// <summary>
        /// The strings given to Register are the command names callers send, and each lambda
        /// receives the raw payload token, which may be null.
        /// </summary>
        private static void RegisterWorldToolHandlers(CommandRouter router)
        {
            router.Register("region_list_snapshots", (payload) =>
            {
                var response = new RegionListSnapshotsResponse();
                try
                {
                    var dir = GameIO.GetSaveGameDir();
                    // An empty save directory leaves backups null, so the check below returns an
                    // empty list rather than an error.
                    var backups = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "RegionBackups");
                    if (string.IsNullOrEmpty(backups) || !Directory.Exists(backups))
                    {
                        response.Snapshots = Array.Empty<RegionSnapshotEntry>();
                        return Task.FromResult(JToken.FromObject(response));
                    }

                    var list = new System.Collections.Generic.List<RegionSnapshotEntry>();
                    // Each direct subfolder of RegionBackups is a set, and its folder name becomes
                    // SetName on every snapshot found inside it.
                    foreach (var slotDir in Directory.GetDirectories(backups))
                    {
                        var setName = Path.GetFileName(slotDir);
                        foreach (var snap in Directory.GetDirectories(slotDir, "snapshot_*"))
                        {
                            // The per-snapshot try lets one unreadable folder drop out of the list
                            // while the others are still reported.
                            try
                            {
                                long total = 0;
                                int files = 0;
                                string capturedAt = "";
                                string trigger = "";
                                // Only files matching r.*.7rg are counted; if a file's size cannot
                                // be read, it still counts toward FileCount but adds nothing to
                                // TotalBytes.
                                foreach (var f in Directory.GetFiles(snap, "r.*.7rg"))
                                {
                                    files++;
                                    try { total += new FileInfo(f).Length; } catch { }
                                }
                                var manifest = Path.Combine(snap, "manifest.json");
                                if (File.Exists(manifest))
                                {
                                    try
                                    {
                                        // DateParseHandling.None keeps captured_at as the raw
                                        // string from the file; without it Json.NET would parse an
                                        // ISO timestamp into a date and the string cast below
                                        // would reformat it.
                                        var m = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(manifest), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                                        // Missing keys cast to null and become empty strings; a
                                        // malformed manifest is swallowed, leaving both values
                                        // empty so the folder-name fallback can still supply a
                                        // time.
                                        capturedAt = (string)m["captured_at"] ?? "";
                                        trigger = (string)m["trigger"] ?? "";
                                    }
                                    catch { }
                                }
                                if (string.IsNullOrEmpty(capturedAt))
                                {
                                    // Fallback: parse folder name snapshot_YYYYMMDD_HHmmss
                                    var name = Path.GetFileName(snap);
                                    // The minimum length of 24 is the 9 characters of "snapshot_"
                                    // plus the 15 characters of the yyyyMMdd_HHmmss stamp, which
                                    // is exactly the substring taken next.
                                    if (name.StartsWith("snapshot_") && name.Length >= 24)
                                    {
                                        // AssumeUniversal reads the stamp as UTC, and
                                        // ToUniversalTime plus the "o" format gives a round-trip
                                        // ISO string ending in Z; if parsing fails, capturedAt
                                        // stays empty.
                                        if (DateTime.TryParseExact(name.Substring(9, 15), "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                                        {
                                            capturedAt = dt.ToUniversalTime().ToString("o");
                                        }
                                    }
                                }
                                list.Add(new RegionSnapshotEntry
                                {
                                    SetName = setName,
                                    Folder = snap,
                                    FileCount = files,
                                    TotalBytes = total,
                                    CapturedAtUtc = capturedAt,
                                    Trigger = trigger
                                });
                            }
                            catch { /* skip unreadable */ }
                        }
                    }
                    // Reached only when enumerating the backup folders succeeded; the outer catch
                    // leaves Snapshots unset and puts the exception message in Error.
                    response.Snapshots = list.ToArray();
                }
                catch (Exception ex)
                {
                    response.Error = ex.Message;
                }
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("prefab_list", (payload) =>
            {
                var req = payload?.ToObject<PrefabListRequest>() ?? new PrefabListRequest();
                var resp = new PrefabListResponse();
                // The prefab listing runs on the main thread, and any exception it raises becomes
                // the response's Error text.
                MainThread.Run(() =>
                {
                    try { resp.Prefabs = PrefabManager.ListPrefabs(req.Keyword, req.IncludeTest); }
                    catch (Exception ex) { resp.Error = ex.Message; }
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            // Unlike most handlers here, the preview is computed directly on the calling thread,
            // and the manager's result object is returned as it is.
            router.Register("poi_reset_preview", (payload) =>
            {
                var req = payload?.ToObject<PoiResetRequest>() ?? new PoiResetRequest();
                return Task.FromResult(JToken.FromObject(PoiResetManager.Preview(req)));
            });

            // The async lambda awaits the reset; ConfigureAwait(false) lets the serialization
            // afterwards continue on any thread.
            router.Register("poi_reset_execute", async (payload) =>
            {
                var req = payload?.ToObject<PoiResetRequest>() ?? new PoiResetRequest();
                var resp = await PoiResetManager.ExecuteAsync(req).ConfigureAwait(false);
                return JToken.FromObject(resp);
            });

            router.Register("prefab_preview", (payload) =>
            {
                var req = payload?.ToObject<PrefabPreviewRequest>() ?? new PrefabPreviewRequest();
                var resp = new PrefabPreviewResponse();
                // The delegate replaces resp entirely, so the pre-built empty response is
                // serialized only if the delegate never assigns it.
                MainThread.Run(() =>
                {
                    resp = PrefabManager.PreviewPrefab(req.Name, req.FullPath, req.Rotation, req.X, req.Y, req.Z, req.SnapToTerrain, req.VerticalOffset);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("prefab_place", (payload) =>
            {
                var req = payload?.ToObject<PrefabPlaceRequest>() ?? new PrefabPlaceRequest();
                var resp = new PrefabPlaceResponse();
                MainThread.Run(() =>
                {
                    var msg = PrefabManager.PlacePrefab(req.Name, req.FullPath, req.X, req.Y, req.Z, req.Rotation, req.NoSleepers, req.AddToRWG, req.SnapToTerrain, req.VerticalOffset);
                    resp.Message = msg;
                    // Success is inferred from the message text: a message beginning with "Error",
                    // in any letter case, sets Ok to false, and any other text sets it to true.
                    resp.Ok = !msg.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("prefab_undo", (payload) =>
            {
                var req = payload?.ToObject<PrefabUndoRequest>() ?? new PrefabUndoRequest();
                var resp = new PrefabUndoResponse();
                MainThread.Run(() =>
                {
                    // The undo id from the request is passed straight through; success follows the
                    // same "Error" prefix rule as placement.
                    var msg = PrefabManager.UndoPrefab(req.Id);
                    resp.Message = msg;
                    resp.Ok = !msg.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("prefab_history", (payload) =>
            {
                // History is read on the calling thread rather than through MainThread.Run, and
                // the payload is ignored.
                var resp = new PrefabHistoryResponse { History = PrefabManager.GetUndoHistory() };
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("prefab_export", (payload) =>
            {
                var req = payload?.ToObject<PrefabExportRequest>() ?? new PrefabExportRequest();
                var resp = new PrefabExportResponse();
                MainThread.Run(() =>
                {
                    // The exported region is given by two corner points, (X1, Y1, Z1) and (X2, Y2,
                    // Z2); Overwrite is passed through to the manager unchanged.
                    var msg = PrefabManager.ExportPrefab(req.Name, req.X1, req.Y1, req.Z1, req.X2, req.Y2, req.Z2, req.Overwrite);
                    resp.Message = msg;
                    resp.Ok = !msg.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            // ── Base Section Saving handlers ────────────────────────────

            router.Register("base_save_capture", (payload) =>
            {
                // The base-save handlers follow the same pattern as prefab_preview: the manager
                // builds the complete response on the main thread, and the empty default is only a
                // fallback.
                var req = payload?.ToObject<BaseSaveCaptureRequest>() ?? new BaseSaveCaptureRequest();
                var resp = new BaseSaveCaptureResponse();
                MainThread.Run(() =>
                {
                    resp = BaseSavingManager.Capture(req);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("base_save_restore", (payload) =>
            {
                var req = payload?.ToObject<BaseSaveRestoreRequest>() ?? new BaseSaveRestoreRequest();
                var resp = new BaseSaveRestoreResponse();
                MainThread.Run(() =>
                {
                    resp = BaseSavingManager.Restore(req);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("base_save_undo", (payload) =>
            {
                var req = payload?.ToObject<BaseSaveUndoRequest>() ?? new BaseSaveUndoRequest();
                var resp = new BaseSaveUndoResponse();
                MainThread.Run(() =>
                {
                    resp = BaseSavingManager.Undo(req);
                });
                return Task.FromResult(JToken.FromObject(resp));
            });

            // The payload is ignored; the catalog is read from the game's buff table on the main
            // thread.
            router.Register("buff_catalog", (_) =>
            {
                var entries = new System.Collections.Generic.List<BuffCatalogEntry>();
                MainThread.Run(() =>
                {
                    try
                    {
                        // Null buffs are skipped, the name comes from the buff, then from the
                        // dictionary key, then from an empty string, and entries that still have
                        // an empty name are skipped.
                        foreach (var kv in BuffManager.Buffs)
                        {
                            var b = kv.Value;
                            if (b == null)
                                continue;
                            var name = b.Name ?? kv.Key ?? "";
                            if (name.Length == 0)
                                continue;
                            entries.Add(new BuffCatalogEntry
                            {
                                Name = name,
                                Label = string.IsNullOrEmpty(b.LocalizedName) ? name : b.LocalizedName,
                                Description = b.Description ?? "",
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is only logged; entries collected before the exception are
                        // still returned, and the response carries no Error.
                        Log.Warning("[CylaLix] buff_catalog: " + ex.Message);
                    }
                });

                var resp = new BuffCatalogResponse
                {
                    Entries = entries.OrderBy(x => x.Label).ThenBy(x => x.Name).ToArray(),
                };
                return Task.FromResult(JToken.FromObject(resp));
            });

            // PrepareChunks chooses the path: true awaits a variant that loads chunks first, and
            // false runs the plain preview synchronously on the main thread.
            router.Register("workshop_preview", async (payload) => {
                var request = payload?.ToObject<WorkshopRequest>() ?? new WorkshopRequest();
                WorkshopResponse response = null;
                if (request.PrepareChunks)
                {
                    response = await WorkshopManager.PreviewWithChunkLoad(request).ConfigureAwait(false);
                }
                else
                {
                    MainThread.Run(() => { response = WorkshopManager.Preview(request); });
                }
                // If neither path produced a response, a response with an explanatory Error is
                // returned instead of serializing null.
                return JToken.FromObject(response ?? new WorkshopResponse { Error = "preview did not run" });
            });

            router.Register("workshop_apply", async (payload) => {
                var request = payload?.ToObject<WorkshopRequest>() ?? new WorkshopRequest();
                WorkshopResponse response = null;
                if (request.PrepareChunks)
                {
                    // The apply handler uses the same two-path choice as preview, so callers that
                    // need chunks loaded must set PrepareChunks.
                    response = await WorkshopManager.ApplyWithChunkLoad(request).ConfigureAwait(false);
                }
                else
                {
                    MainThread.Run(() => { response = WorkshopManager.Apply(request); });
                }
                return JToken.FromObject(response ?? new WorkshopResponse { Error = "operation did not run" });
            });

            router.Register("workshop_undo", async (payload) => {
                var request = payload?.ToObject<WorkshopUndoRequest>() ?? new WorkshopUndoRequest();
                WorkshopResponse response = null;
                if (request.PrepareChunks)
                {
                    // Undo uses its own request type but follows the same chunk-load or
                    // main-thread split.
                    response = await WorkshopManager.UndoWithChunkLoad(request).ConfigureAwait(false);
                }
                else
                {
                    MainThread.Run(() => { response = WorkshopManager.Undo(request); });
                }
                return JToken.FromObject(response ?? new WorkshopResponse { Error = "undo did not run" });
            });
            // Starting a chunk load and polling its status both run on the calling thread and take
            // the same request type; the status call is how a caller follows a load it started
            // here.
            router.Register("workshop_chunk_load", (payload) => {
                var req = payload?.ToObject<WorkshopChunkLoadRequest>() ?? new WorkshopChunkLoadRequest();
                var response = WorkshopManager.StartChunkLoad(req);
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("workshop_chunk_load_status", (payload) => {
                var req = payload?.ToObject<WorkshopChunkLoadRequest>() ?? new WorkshopChunkLoadRequest();
                var response = WorkshopManager.ChunkLoadStatus(req);
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("dep_check", (_) =>
            {
                var resp = new DepCheckResponse();
                try
                {
                    var paths = ResolveInstallPaths();
                    // The mods folder is passed to the check only when it exists, and null
                    // otherwise.
                    var localMods = System.IO.Directory.Exists(paths.ModsDirectory) ? paths.ModsDirectory : null;
                    var deps = DependencyInstaller.CheckAll(localMods);
                    resp.Deps = deps.ToArray();
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            });

            // Each install handler creates the mods folder first; there is no try/catch here, so
            // an exception from path resolution or folder creation propagates out of the lambda to
            // the router.
            router.Register("dep_install_prisma", (_) =>
            {
                var paths = ResolveInstallPaths();
                System.IO.Directory.CreateDirectory(paths.ModsDirectory);
                var result = DependencyInstaller.InstallPrismaCore(paths.ModsDirectory);
                return Task.FromResult(JToken.FromObject(result));
            });

            router.Register("dep_install_allocs", (_) =>
            {
                var paths = ResolveInstallPaths();
                System.IO.Directory.CreateDirectory(paths.ModsDirectory);
                var result = DependencyInstaller.InstallAllocsFixes(paths.ModsDirectory);
                return Task.FromResult(JToken.FromObject(result));
            });

            router.Register("lua_entity_spawn", (payload) =>
            {
                var req = payload?.ToObject<LuaEntitySpawnRequest>() ?? new LuaEntitySpawnRequest();
                var response = new LuaEntitySpawnResponse();
                // Validation happens before any main-thread work, so rejected requests never touch
                // the world.
                if (string.IsNullOrWhiteSpace(req.EntityClass))
                {
                    response.Error = "entityClass required";
                    return Task.FromResult(JToken.FromObject(response));
                }
                // The class name is rejected if it contains "template" anywhere, in any letter
                // case.
                if (req.EntityClass.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    response.Error = "template entity classes are unsafe and cannot be spawned";
                    return Task.FromResult(JToken.FromObject(response));
                }
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        if (world == null)
                        {
                            response.Error = "world not ready";
                            return;
                        }
                        // The class name is trimmed before lookup, and an id of 0 from FromString
                        // is treated as an unknown class.
                        var cid = EntityClass.FromString(req.EntityClass.Trim());
                        if (cid == 0)
                        {
                            response.Error = "unknown entity class";
                            return;
                        }
                        var e = EntityFactory.CreateEntity(cid, new UnityEngine.Vector3(req.X, req.Y, req.Z));
                        if (e == null)
                        {
                            response.Error = "entity create failed";
                            return;
                        }
                        // Ok and EntityId are set only after the spawn call returns without
                        // throwing.
                        world.SpawnEntityInWorld(e);
                        response.Ok = true;
                        response.EntityId = e.entityId;
                    }
                    catch (Exception ex)
                    {
                        response.Error = ex.Message;
                    }
                });
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("lua_entity_get", (payload) =>
            {
                var req = payload?.ToObject<LuaEntityGetRequest>() ?? new LuaEntityGetRequest();
                // The requested id is echoed back even when nothing is found; a missing world or
                // entity leaves Found false without setting Error.
                var response = new LuaEntityGetResponse { EntityId = req.EntityId };
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        var e = world?.GetEntity(req.EntityId);
                        if (e == null)
                            return;
                        var p = e.GetPosition();
                        response.Found = true;
                        response.EntityClass = e.EntityClass?.entityClassName ?? "";
                        response.X = p.x;
                        response.Y = p.y;
                        response.Z = p.z;
                        response.IsZombie = e is EntityZombie;
                        response.IsPlayer = e is EntityPlayer;
                        // Alive state and health are filled in only for living entities; for other
                        // entity types they keep their default values.
                        if (e is EntityAlive alive)
                        {
                            response.IsAlive = alive.IsAlive();
                            response.Health = (float)alive.Health;
                        }
                    }
                    catch (Exception ex)
                    {
                        response.Error = ex.Message;
                    }
                });
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("lua_entity_kill", (payload) =>
            {
                var req = payload?.ToObject<LuaEntityKillRequest>() ?? new LuaEntityKillRequest();
                var response = new LuaEntityKillResponse();
                MainThread.Run(() =>
                {
                    try
                    {
                        var world = GameManager.Instance?.World;
                        var e = world?.GetEntity(req.EntityId);
                        // A missing world and a missing entity both produce the same "entity not
                        // found" error.
                        if (world == null || e == null)
                        {
                            response.Error = "entity not found";
                            return;
                        }
                        if (e is EntityPlayer)
                        {
                            response.Error = "player entities cannot be removed by Lua";
                            return;
                        }
                        // The entity is removed with the Unloaded reason, which takes it out of
                        // the world rather than killing it.
                        world.RemoveEntity(req.EntityId, EnumRemoveEntityReason.Unloaded);
                        response.Ok = true;
                    }
                    catch (Exception ex)
                    {
                        response.Error = ex.Message;
                    }
                });
                return Task.FromResult(JToken.FromObject(response));
            });

            router.Register("dep_disable_prisma", (_) =>
            {
                var paths = ResolveInstallPaths();
                // Unlike the install handlers, disabling does not create the mods folder first.
                var result = DependencyInstaller.DisablePrismaCore(paths.ModsDirectory);
                return Task.FromResult(JToken.FromObject(result));
            });

            // Installs a mod archive in this order: validate the request, download it to a
            // temporary zip, move any existing mod folder to a timestamped backup, extract into a
            // fresh folder, then delete the zip.
            router.Register("mod_install", (payload) =>
            {
                var req = payload?.ToObject<ModInstallRequest>() ?? new ModInstallRequest();
                var resp = new ModInstallResponse();
                try
                {
                    if (string.IsNullOrEmpty(req.ModName) || string.IsNullOrEmpty(req.Url))
                    {
                        resp.Error = "modName + url required";
                        return Task.FromResult(JToken.FromObject(resp));
                    }
                    if (!req.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        resp.Error = "URL must be https://";
                        return Task.FromResult(JToken.FromObject(resp));
                    }
                    // sanitize modName → folder name (alphanumeric only)
                    var folderName = new string((req.ModName ?? "").Where(char.IsLetterOrDigit).ToArray());
                    // For example, "My-Mod 2" becomes "MyMod2", while a name made only of
                    // punctuation or spaces becomes empty and is rejected.
                    if (string.IsNullOrEmpty(folderName))
                    {
                        resp.Error = "modName must be alphanumeric";
                        return Task.FromResult(JToken.FromObject(resp));
                    }
                    var paths = ResolveInstallPaths();
                    var mods = paths.ModsDirectory;
                    Directory.CreateDirectory(mods);
                    var modPath = Path.Combine(mods, folderName);
                    // The GUID in "N" format (32 hex digits, no hyphens) gives each download its
                    // own temporary file, so two installs of the same mod do not write to the same
                    // path.
                    var tempZip = Path.Combine(Path.GetTempPath(), $"refuge-mod-{folderName}-{Guid.NewGuid():N}.zip");

                    // Download
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        http.Timeout = TimeSpan.FromSeconds(60);
                        // Blocks until the whole body is in memory or the 60-second timeout ends
                        // it; a failed download surfaces as an exception whose message goes into
                        // Error.
                        var bytes = http.GetByteArrayAsync(req.Url).Result;
                        // The size check allows a difference of up to 100,000 bytes: with
                        // 5,000,000 expected, 5,080,000 passes and 5,150,000 fails. An
                        // ExpectedSizeBytes of 0 or less skips the check.
                        if (req.ExpectedSizeBytes > 0 && Math.Abs(bytes.Length - req.ExpectedSizeBytes) > 100_000)
                        {
                            resp.Error = $"Download size mismatch (got {bytes.Length}, expected {req.ExpectedSizeBytes})";
                            return Task.FromResult(JToken.FromObject(resp));
                        }
                        // sanity cap: 200 MB
                        if (bytes.Length > 200L * 1024 * 1024)
                        {
                            // The cap is 200 × 1024 × 1024 = 209,715,200 bytes, computed in long
                            // arithmetic and checked after the download has finished.
                            resp.Error = "Download exceeds 200 MB cap";
                            return Task.FromResult(JToken.FromObject(resp));
                        }
                        File.WriteAllBytes(tempZip, bytes);
                    }

                    // If mod folder exists, back it up first
                    if (Directory.Exists(modPath))
                    {
                        // The old folder is moved to a UTC-timestamped folder under the server
                        // root, so new files are never mixed with the previous install's files.
                        var bkDir = Path.Combine(paths.ServerRoot, "CylaLixDisabledMods",
                            DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-mod-update");
                        Directory.CreateDirectory(bkDir);
                        var backup = Path.Combine(bkDir, folderName);
                        Directory.Move(modPath, backup);
                    }
                    // Extraction always starts from an empty mod folder, whether or not an older
                    // version was moved away.
                    Directory.CreateDirectory(modPath);

                    int extracted = 0;
                    using (var z = System.IO.Compression.ZipFile.OpenRead(tempZip))
                    {
                        foreach (var entry in z.Entries)
                        {
                            // Each entry path is resolved to a full path, and entries that do not
                            // land inside the mod folder are skipped; for example, an entry named
                            // "../x.dll" resolves outside the folder and is dropped.
                            var target = Path.GetFullPath(Path.Combine(modPath, entry.FullName));
                            // The trailing separator matters: without it, a sibling such as
                            // Mods/FooBar would pass a plain prefix test against Mods/Foo.
                            if (!target.StartsWith(Path.GetFullPath(modPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                                continue;
                            // An entry with an empty Name is a directory entry, so only the folder
                            // is created.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(target);
                                continue;
                            }
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Overwrite handles repeated paths inside the archive (the last one
                            // wins); the count includes files only, not directories.
                            entry.ExtractToFile(target, overwrite: true);
                            extracted++;
                        }
                    }
                    // Failing to delete the temporary zip does not fail the install.
                    try { File.Delete(tempZip); } catch { }

                    resp.Ok = true;
                    resp.ModPath = modPath;
                    resp.FilesExtracted = extracted;
                }
                catch (Exception ex) { resp.Error = ex.Message; }
                return Task.FromResult(JToken.FromObject(resp));
            });

            router.Register("spawn_prefab", (payload) =>
            {
                var req = payload?.ToObject<SpawnPrefabRequest>() ?? new SpawnPrefabRequest();
                var resp = new SpawnPrefabResponse();
                MainThread.Run(() =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(req.Prefab))
                        {
                            resp.Error = "prefab name required";
                            return;
                        }
                        // Whitespace, control characters, ';' and '"' are rejected so the prefab
                        // name stays a single token in the console command built below.
                        if (req.Prefab.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch) || ch == ';' || ch == '"'))
                        {
                            resp.Error = "invalid prefab name";
                            return;
                        }
                        // Native 7D2D prefab placement via vanilla console command.
                        SdtdConsole.Instance.ExecuteSync(
                            $"prefab place {req.Prefab} {req.X} {req.Y} {req.Z} {req.Rotation}",
                            null);
                        // Ok means only that the console command ran without throwing; its output
                        // is not captured, because null is passed for the sender.
                        resp.Ok = true;
                    }
                    catch (Exception ex)
                    {
                        resp.Error = ex.Message;
                    }
                });
                // The response is serialized as soon as MainThread.Run returns, so Ok and Error
                // reflect what the delegate had written by that point.
                return Task.FromResult(JToken.FromObject(resp));
            });
        }
    }
}
