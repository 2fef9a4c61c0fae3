/*
 * Answers panel commands. Each handler turns the JSON payload into a typed request, falling back
 * to a fresh request object when the payload is null, then does the work and returns an already
 * completed Task wrapping the response as a JToken. Any game-world access is wrapped in
 * MainThread.Run, and values set inside those delegates are read after Run returns. Export and
 * import handlers exist for homes, jail and chat state; each import first calls
 * PlayerDataReset.ValidateImport. Icons and map tiles are served in pages bounded by an estimated
 * byte budget, and horde spawns go through a receipt store and are checked against a world
 * ownership epoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Wrapper Mod that handles lifecycle + auto-update.
    /// </summary>
    public sealed partial class AgentMod : IModApi
    {
        private sealed partial class CommandHandlers
        {
            /// <summary>
            /// Reloads the config from the mod folder, changes only AutoUpdate and saves it back,
            /// so other stored settings are written out as they were loaded. A failure while
            /// parsing, loading or saving is logged as a warning and returned as Ok false rather
            /// than thrown.
            /// </summary>
            internal Task<JToken> SetAutoUpdate(JToken payload)
            {
                bool ok = false;
                try
                {
                    SetAutoUpdateRequest req = payload?.ToObject<SetAutoUpdateRequest>() ?? new SetAutoUpdateRequest();
                    AgentConfig config = AgentConfig.Load(AgentMod._modFolder);
                    config.AutoUpdate = req.Enabled;
                    config.Save(AgentMod._modFolder);
                    Log.Out("[CylaLix] auto-update " + (req.Enabled ? "ENABLED" : "disabled") + " by panel.");
                    ok = true;
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] set_auto_update: " + ex.Message);
                }
                // The anonymous object serializes to a single Ok property, true only when the save
                // step completed without an exception.
                return Task.FromResult<JToken>(JToken.FromObject(new { Ok = ok }));
            }

            /// <summary>
            /// Returns the homes export string unchanged, plus counts found by parsing that same
            /// string as a map from player key to list of homes. For example, {"a":[h1,h2],"b":[]}
            /// gives PlayerCount 2 and HomeCount 2.
            /// </summary>
            internal Task<JToken> HomesExport(JToken payload)
            {
                string json = HomePoints.ExportJson();
                int c2 = 0;
                int hc2 = 0;
                try
                {
                    // Counting is best effort: if the JSON does not parse into that shape, both
                    // counts stay 0, but the JSON and the history are still returned.
                    Dictionary<string, List<HomePoints.Home>> parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<HomePoints.Home>>>(json);
                    if (parsed != null) {
                        c2 = parsed.Count;
                        // A null home list adds 0 instead of throwing.
                        foreach (List<HomePoints.Home> v in parsed.Values) hc2 += (v?.Count ?? 0);
                    }
                }
                catch { }
                return Task.FromResult<JToken>(JToken.FromObject(new Protocol.HomesExportResponse
                {
                    Json = json,
                    PlayerCount = c2,
                    HomeCount = hc2,
                    History = HomePoints.History()
                }));
            }

            /// <summary>
            /// ValidateImport is given the backup capture time and the owner flag before any data
            /// changes, so an exception it raises ends the command before HomePoints is touched.
            /// </summary>
            internal Task<JToken> HomesImport(JToken payload)
            {
                HomesImportRequest req = payload?.ToObject<HomesImportRequest>() ?? new HomesImportRequest();
                PlayerDataReset.ValidateImport(req.BackupCapturedUtc, req.OwnerRequested);
                // Only "replace", in any letter case, selects replace mode. Any other value,
                // including null, merges into the existing data.
                bool replace = string.Equals(req.Mode, "replace", StringComparison.OrdinalIgnoreCase);
                (int players, int homes) = HomePoints.ImportJson(req.Json ?? "{}", replace);
                Log.Out(string.Format("[CylaLix] homes_import: {0} → {1} player(s), {2} home(s)", replace ? "REPLACE" : "MERGE", players, homes));
                return Task.FromResult<JToken>(JToken.FromObject(new HomesImportResponse { PlayersImported = players, HomesImported = homes }));
            }

            /// <summary>
            /// The count is the number of keys under the export's top-level "players" object. It is
            /// 0 when that key is missing, is not an object, or the JSON fails to parse.
            /// </summary>
            internal Task<JToken> JailExport(JToken payload)
            {
                string json = Jail.ExportJson();
                int count = 0;
                try
                {
                    count = (JObject.Parse(json)["players"] as JObject)?.Count ?? 0;
                }
                catch { }
                return Task.FromResult<JToken>(JToken.FromObject(new StateExportResponse { Json = json, Count = count }));
            }

            /// <summary>
            /// Follows the same steps as HomesImport: validate first, pick replace or merge from
            /// the Mode text, and treat a null Json as "{}". It returns only the number of arrests
            /// imported.
            /// </summary>
            internal Task<JToken> JailImport(JToken payload)
            {
                StateImportRequest req = payload?.ToObject<StateImportRequest>() ?? new StateImportRequest();
                PlayerDataReset.ValidateImport(req.BackupCapturedUtc, req.OwnerRequested);
                bool replace = string.Equals(req.Mode, "replace", StringComparison.OrdinalIgnoreCase);
                int imported = Jail.ImportJson(req.Json ?? "{}", replace);
                Log.Out(string.Format("[CylaLix] jail_import: {0} → {1} arrest(s)", replace ? "REPLACE" : "MERGE", imported));
                return Task.FromResult<JToken>(JToken.FromObject(new StateImportResponse { Imported = imported }));
            }

            /// <summary>
            /// Counts the export the same way as JailExport, from the keys of the "players" object,
            /// with 0 on any parse problem.
            /// </summary>
            internal Task<JToken> ChatStateExport(JToken payload)
            {
                string json = ChatState.ExportJson();
                int count = 0;
                try
                {
                    count = (JObject.Parse(json)["players"] as JObject)?.Count ?? 0;
                }
                catch { }
                return Task.FromResult<JToken>(JToken.FromObject(new StateExportResponse { Json = json, Count = count }));
            }

            /// <summary>
            /// Follows the same validate, mode and "{}" fallback steps as the other imports, and
            /// reports the number of chat-state records imported.
            /// </summary>
            internal Task<JToken> ChatStateImport(JToken payload)
            {
                StateImportRequest req = payload?.ToObject<StateImportRequest>() ?? new StateImportRequest();
                PlayerDataReset.ValidateImport(req.BackupCapturedUtc, req.OwnerRequested);
                bool replace = string.Equals(req.Mode, "replace", StringComparison.OrdinalIgnoreCase);
                int imported = ChatState.ImportJson(req.Json ?? "{}", replace);
                Log.Out(string.Format("[CylaLix] chatstate_import: {0} → {1} record(s)", replace ? "REPLACE" : "MERGE", imported));
                return Task.FromResult<JToken>(JToken.FromObject(new StateImportResponse { Imported = imported }));
            }

            /// <summary>
            /// Builds a list of spawnable entity class names, each with a coarse category, by
            /// reading the game's entity class list on the main thread. The result is sorted by
            /// category and then by name.
            /// </summary>
            internal Task<JToken> EntityCatalog(JToken payload)
            {
                EntityCatalogResponse resp = new EntityCatalogResponse();
                List<EntityCatalogEntry> list = new List<EntityCatalogEntry>();
                MainThread.Run(() =>
                {
                    try
                    {
                        // If an exception escapes this loop, enumeration stops, but the entries
                        // added before it stay in the list and are still returned.
                        foreach (EntityClass cls in EntityClass.list.Dict.Values)
                        {
                            if (cls == null) continue;
                            string name = cls.entityClassName;
                            if (string.IsNullOrEmpty(name)) continue;
                            string lower = name.ToLowerInvariant();
                            // Names containing "template", in any letter case, are left out of the
                            // catalog.
                            if (lower.Contains("template")) continue;
                            try
                            {
                                // userSpawnType is read through reflection by name. A class whose
                                // value prints as "NoSpawn", ignoring case, is skipped. If the
                                // field is missing or reading it throws, the class is kept.
                                FieldInfo spawnField = cls.GetType().GetField("userSpawnType");
                                if (spawnField != null)
                                {
                                    object spawnType = spawnField.GetValue(cls);
                                    if (spawnType != null && string.Equals(spawnType.ToString(), "NoSpawn", StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }
                            }
                            catch { }
                            // Category checks run in order, so the first match wins. "zombieBear"
                            // becomes zombie because of "zomb" even though it also contains
                            // "bear". "animalBoar" and "wolfPack" become animal, "vehicleBike"
                            // becomes vehicle, and anything unmatched stays "other".
                            string category = "other";
                            if (lower.StartsWith("zombie") || lower.Contains("zomb"))
                                category = "zombie";
                            else if (lower.StartsWith("animal") || lower.Contains("bear") || lower.Contains("wolf") || lower.Contains("boar") || lower.Contains("rabbit") || lower.Contains("deer") || lower.Contains("chicken") || lower.Contains("snake") || lower.Contains("vulture") || lower.Contains("coyote"))
                                category = "animal";
                            else if (lower.StartsWith("vehicle"))
                                category = "vehicle";
                            list.Add(new EntityCatalogEntry { Name = name, Category = category });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("[CylaLix] entity_catalog: " + ex.Message);
                    }
                });
                // Categories are sorted by name, so the groups come out as animal, other, vehicle,
                // zombie, and each group is ordered by entity name.
                resp.Entries = list.OrderBy(e => e.Category).ThenBy(e => e.Name).ToArray();
                return Task.FromResult<JToken>(JToken.FromObject(resp));
            }

            /// <summary>
            /// Works out a fingerprint of the current world, then hands the request, the
            /// fingerprint and a spawn delegate to the receipt store's Execute. Any response that
            /// carries entity ids is then checked against the current ownership epoch.
            /// </summary>
            internal Task<JToken> SpawnHorde(JToken payload)
            {
                SpawnHordeRequest req = payload?.ToObject<SpawnHordeRequest>() ?? new SpawnHordeRequest();
                string spawnWorldFingerprint = null;
                MainThread.Run(() =>
                {
                    World world = GameManager.Instance?.World;
                    string guid = null;
                    try
                    {
                        // The world Guid is read through reflection, including non-public
                        // properties. If the property is missing or the read throws, guid stays
                        // null and the fingerprint is built without it.
                        guid = world?.GetType().GetProperty("Guid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(world)?.ToString();
                    }
                    catch { }
                    string saveDir = "";
                    try
                    {
                        saveDir = GameIO.GetSaveGameDir() ?? "";
                    }
                    catch { }
                    // The fingerprint combines the Guid, the save-game directory and three world
                    // preference strings, so a change in any of them gives a different
                    // fingerprint.
                    spawnWorldFingerprint = FightArenaWorldIdentity.FromInputs(guid, saveDir, WorldStatsHelper.PrefString("GameWorld"), WorldStatsHelper.PrefString("GameName"), WorldStatsHelper.PrefString("WorldGenSeed"));
                });

                SpawnHordeResponse resp = AgentMod.FightArenaSpawnReceipts().Execute(req, spawnWorldFingerprint, () =>
                {
                    SpawnHordeResponse result = new SpawnHordeResponse { Ok = false };
                    if (string.IsNullOrEmpty(req.EntityClass))
                    {
                        result.Error = "entityClass required";
                        return result;
                    }
                    // Count is clamped to 1..100 and radius to 0..100. For example, count 0
                    // becomes 1, count 250 becomes 100, and radius -5 becomes 0.
                    int count = Math.Min(100, Math.Max(1, req.Count));
                    int radius = Math.Min(100, Math.Max(0, req.Radius));
                    // EntityClass is a comma-separated list. "zombieA, ,zombieB" trims to two
                    // names, because blank pieces are dropped.
                    string[] classes = req.EntityClass.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    if (classes.Length == 0)
                    {
                        result.Error = "no entity classes parsed";
                        return result;
                    }
                    // Keyed by the chosen name with ordinal comparison, and counts successful
                    // spawns for each name.
                    Dictionary<string, int> breakdown = new Dictionary<string, int>(StringComparer.Ordinal);
                    List<int> entityIds = new List<int>();
                    int spawned = 0;
                    MainThread.Run(() =>
                    {
                        try
                        {
                            World world = GameManager.Instance?.World;
                            if (world == null)
                            {
                                result.Error = "world not ready";
                                return;
                            }
                            // The epoch is captured before any entity is created, and it is the
                            // value later passed back to FightArenaEntitiesClear and checked with
                            // IsCurrent.
                            result.OwnershipEpoch = FightArenaEntityOwnership.Capture(world);
                            Random rng = new Random();
                            // Names are matched ignoring case, so "ZombieA" and "zombiea" share
                            // one entry. A name that resolves to id 0, or throws while resolving,
                            // is dropped without notice.
                            Dictionary<string, int> classIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            foreach (string cls in classes)
                            {
                                try
                                {
                                    int classId = EntityClass.FromString(cls);
                                    if (classId != 0)
                                        classIds[cls] = classId;
                                }
                                catch { }
                            }
                            if (classIds.Count == 0)
                            {
                                result.Error = "no recognized entity classes";
                                return;
                            }
                            // Each iteration is a single attempt and failed attempts are not
                            // retried, so Spawned can end up below the clamped count.
                            for (int i = 0; i < count; i++)
                            {
                                double angle = rng.NextDouble() * 2d * Math.PI;
                                // Taking the square root of the random value spreads points evenly
                                // over the disk's area instead of bunching them at the centre.
                                // With radius 10, a draw of 0.25 gives distance 5.
                                double distance = radius * Math.Sqrt(rng.NextDouble());
                                int x = req.X + (int)Math.Round(Math.Cos(angle) * distance);
                                int z = req.Z + (int)Math.Round(Math.Sin(angle) * distance);
                                int y;
                                try
                                {
                                    // Entities are placed one block above the terrain height. If
                                    // the height lookup throws, or gives a y of 0 or less, that
                                    // attempt is skipped.
                                    y = world.GetTerrainHeight(x, z) + 1;
                                }
                                catch
                                {
                                    continue;
                                }
                                if (y <= 0) continue;
                                // Each spawn picks uniformly among the recognized names, whatever
                                // order they were given in.
                                List<string> names = classIds.Keys.ToList();
                                string pick = names[rng.Next(names.Count)];
                                int pickId = classIds[pick];
                                try
                                {
                                    // The +0.5 offsets put the entity at the centre of block x,z
                                    // rather than on its corner.
                                    UnityEngine.Vector3 pos = new UnityEngine.Vector3(x + 0.5f, y, z + 0.5f);
                                    Entity entity = EntityFactory.CreateEntity(pickId, pos);
                                    if (entity != null)
                                    {
                                        entity.SetSpawnerSource(EnumSpawnerSource.Dynamic);
                                        world.SpawnEntityInWorld(entity);
                                        spawned++;
                                        entityIds.Add(entity.entityId);
                                        // Adds one to this name's count, starting from 1 the first
                                        // time the name is used.
                                        breakdown[pick] = breakdown.TryGetValue(pick, out int prev) ? prev + 1 : 1;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("[CylaLix] spawn_horde entity create failed for " + pick + ": " + ex.Message);
                                }
                            }
                            // A partial horde still counts as success: Ok is true as soon as at
                            // least one entity spawned.
                            result.Ok = spawned > 0;
                            if (spawned == 0)
                                result.Error = "no entities spawned";
                        }
                        catch (Exception ex)
                        {
                            result.Error = ex.Message;
                            Log.Warning("[CylaLix] spawn_horde: " + ex.Message);
                        }
                    });
                    // These are set after MainThread.Run returns, from the lists filled inside it,
                    // so they are present even when the spawn block ended early with an error.
                    result.Spawned = spawned;
                    result.EntityIds = entityIds.ToArray();
                    // Breakdown is only returned when more than one name was given. That count
                    // includes names that were not recognized.
                    result.Breakdown = classes.Length > 1 ? breakdown : null;
                    return result;
                });

                // A response with entity ids whose epoch no longer matches the current world is
                // turned into a failure, so those ids are not reported as a valid spawn.
                if (resp.Ok && resp.EntityIds.Length != 0)
                {
                    bool currentEpoch = false;
                    MainThread.Run(() =>
                    {
                        World world = GameManager.Instance?.World;
                        currentEpoch = world != null && FightArenaEntityOwnership.IsCurrent(resp.OwnershipEpoch, world);
                    });
                    if (!currentEpoch)
                    {
                        resp.Ok = false;
                        resp.Error = "spawn receipt belongs to a previous world; duplicate spawn refused";
                    }
                }
                return Task.FromResult<JToken>(JToken.FromObject(resp));
            }

            /// <summary>
            /// Removes non-player entities by id, but only while the caller's ownership epoch still
            /// matches the current world.
            /// </summary>
            internal Task<JToken> FightArenaEntitiesClear(JToken payload)
            {
                FightArenaEntitiesClearRequest req = payload?.ToObject<FightArenaEntitiesClearRequest>() ?? new FightArenaEntitiesClearRequest();
                FightArenaEntitiesClearResponse resp = new FightArenaEntitiesClearResponse();
                // Ids are filtered to positive values, de-duplicated and capped at 100. For
                // example, [5,5,-1,0,7] becomes [5,7], and Requested is 2.
                int[] ids = (req.EntityIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().Take(100).ToArray();
                resp.Requested = ids.Length;
                MainThread.Run(() =>
                {
                    try
                    {
                        World world = GameManager.Instance?.World;
                        if (world == null)
                        {
                            resp.Error = "world not ready";
                            return;
                        }
                        // When the epoch is stale, nothing is removed. The call still reports Ok,
                        // sets StaleEpoch, and counts every requested id as NotFound.
                        if (!FightArenaEntityOwnership.IsCurrent(req.OwnershipEpoch, world))
                        {
                            resp.Ok = true;
                            resp.StaleEpoch = true;
                            resp.NotFound = ids.Length;
                            return;
                        }
                        foreach (int id in ids)
                        {
                            Entity entity = world.GetEntity(id);
                            if (entity == null)
                                resp.NotFound++;
                            else if (entity is EntityPlayer)
                                resp.RejectedPlayers++;
                            else
                            {
                                world.RemoveEntity(id, EnumRemoveEntityReason.Despawned);
                                resp.Removed++;
                            }
                        }
                        // Ok is false if any requested id belonged to a player, even when other
                        // entities were removed.
                        resp.Ok = resp.RejectedPlayers == 0;
                    }
                    catch (Exception ex)
                    {
                        // If an exception occurs partway through the loop, the counts so far are
                        // kept, Ok keeps its default value, and the message is returned in Error.
                        resp.Error = ex.Message;
                        Log.Warning("[CylaLix] fight_arena_entities_clear: " + ex.Message);
                    }
                });
                return Task.FromResult<JToken>(JToken.FromObject(resp));
            }

            /// <summary>
            /// Returns one page of icon PNGs as base64, starting at Offset and stopping once the
            /// estimated response size would go over MaxBytes. NextOffset tells the caller where
            /// the next page starts.
            /// </summary>
            internal Task<JToken> IconsBulk(JToken payload)
            {
                IconsBulkRequest req = payload?.ToObject<IconsBulkRequest>() ?? new IconsBulkRequest();
                IconsBulkResponse resp = new IconsBulkResponse();
                try
                {
                    // Skip names are compared against file names without their extension, ignoring
                    // case. A skipped icon takes up no budget.
                    HashSet<string> skip = new HashSet<string>(req.SkipNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                    List<string> paths = ItemBrowser.ListAllIconPaths();
                    resp.TotalCount = paths.Count;
                    int offset = req.Offset;
                    // A MaxBytes of zero or less falls back to 1,500,000.
                    int maxBytes = req.MaxBytes <= 0 ? 1500000 : req.MaxBytes;
                    int usedBytes = 0;
                    List<IconItem> items = new List<IconItem>();
                    // An Offset at or past the end of the list returns an empty page, and
                    // NextOffset and HasMore keep their default values.
                    for (int i = offset; i < paths.Count; i++)
                    {
                        string path = paths[i];
                        string name = Path.GetFileNameWithoutExtension(path);
                        if (skip.Contains(name)) continue;
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(path);
                            // The cost estimates the base64 length plus the name and 32 bytes of
                            // overhead. A 300-byte PNG named "gunPistol" costs (1200+2)/3 + 9 + 32
                            // = 441.
                            int cost = (bytes.Length * 4 + 2) / 3 + name.Length + 32;
                            // The first icon of a page is always added even if it alone exceeds
                            // the budget, so every call makes progress past an oversized file.
                            if (usedBytes + cost > maxBytes && items.Count > 0)
                            {
                                // NextOffset points at the icon that did not fit, so the next
                                // request starts with it.
                                resp.NextOffset = i;
                                resp.HasMore = true;
                                break;
                            }
                            items.Add(new IconItem { Name = name, PngBase64 = Convert.ToBase64String(bytes) });
                            usedBytes += cost;
                        }
                        catch { }
                        // When the last index is handled, NextOffset is set to the total count and
                        // HasMore to false, marking the final page.
                        if (i == paths.Count - 1)
                        {
                            resp.NextOffset = paths.Count;
                            resp.HasMore = false;
                        }
                    }
                    resp.Items = items.ToArray();
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] IconsBulk: " + ex.Message);
                }
                return Task.FromResult<JToken>(JToken.FromObject(resp));
            }

            /// <summary>
            /// Pages the rendered map tiles in the same way as IconsBulk. Tiles are found under a
            /// zoom/x/y.png folder layout taken from a map snapshot, and the page is thrown away if
            /// the snapshot changed while the files were being read.
            /// </summary>
            internal Task<JToken> MapTilesBulk(JToken payload)
            {
                MapTilesBulkRequest req = payload?.ToObject<MapTilesBulkRequest>() ?? new MapTilesBulkRequest();
                MapTilesBulkResponse resp = new MapTilesBulkResponse();
                (string Dir, string GenerationId) snapshot = ("", "");
                try
                {
                    // The snapshot's directory and generation id are taken on the main thread, and
                    // the finally block compares them with a second snapshot.
                    MainThread.Run(() => { snapshot = MapHelper.CurrentMapSnapshot(); });
                    string dir = snapshot.Dir;
                    resp.GenerationId = snapshot.GenerationId;
                    // Tiles are served only when the caller gave no generation id or one matching
                    // the current one, ignoring case. On a mismatch, the response carries just the
                    // current GenerationId and no items.
                    if ((string.IsNullOrWhiteSpace(req.GenerationId) || string.Equals(req.GenerationId, resp.GenerationId, StringComparison.OrdinalIgnoreCase))
                        && !string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        HashSet<string> skip = new HashSet<string>(req.SkipKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
                        List<(int Zoom, int X, int Y, string FilePath)> tiles = new List<(int Zoom, int X, int Y, string FilePath)>();
                        foreach (string zoomDir in Directory.GetDirectories(dir))
                        {
                            // Folders and files whose names are not integers are ignored at each
                            // of the three levels.
                            if (!int.TryParse(Path.GetFileName(zoomDir), out int zoom)) continue;
                            foreach (string xDir in Directory.GetDirectories(zoomDir))
                            {
                                if (!int.TryParse(Path.GetFileName(xDir), out int x)) continue;
                                foreach (string file in Directory.GetFiles(xDir, "*.png"))
                                {
                                    if (int.TryParse(Path.GetFileNameWithoutExtension(file), out int y))
                                        tiles.Add((zoom, x, y, file));
                                }
                            }
                        }
                        // Sorting by zoom, then x, then y gives the offsets a stable order across
                        // calls while the set of tiles stays the same.
                        tiles.Sort((a, b) =>
                        {
                            int ct = a.Zoom - b.Zoom;
                            if (ct != 0) return ct;
                            ct = a.X - b.X;
                            if (ct != 0) return ct;
                            return a.Y - b.Y;
                        });
                        resp.TotalCount = tiles.Count;
                        int offset = req.Offset;
                        int maxBytes = req.MaxBytes <= 0 ? 1500000 : req.MaxBytes;
                        int usedBytes = 0;
                        List<TileItem> items = new List<TileItem>();
                        for (int i = offset; i < tiles.Count; i++)
                        {
                            var tile = tiles[i];
                            // Skip keys take the form "zoom/x/y", for example "3/4/7", and are
                            // matched with ordinal comparison.
                            string key = string.Format("{0}/{1}/{2}", tile.Zoom, tile.X, tile.Y);
                            if (skip.Contains(key)) continue;
                            try
                            {
                                byte[] bytes = File.ReadAllBytes(tile.FilePath);
                                // The cost matches the icon estimate without the name term. A
                                // 300-byte tile costs 400 + 32 = 432.
                                int cost = (bytes.Length * 4 + 2) / 3 + 32;
                                if (usedBytes + cost > maxBytes && items.Count > 0)
                                {
                                    resp.NextOffset = i;
                                    resp.HasMore = true;
                                    break;
                                }
                                items.Add(new TileItem { Z = tile.Zoom, X = tile.X, Y = tile.Y, PngBase64 = Convert.ToBase64String(bytes) });
                                usedBytes += cost;
                            }
                            catch { }
                            // Reaching the last tile sets NextOffset to the total and HasMore to
                            // false, the same as the end-of-list step in IconsBulk.
                            if (i == tiles.Count - 1)
                            {
                                resp.NextOffset = tiles.Count;
                                resp.HasMore = false;
                            }
                        }
                        resp.Items = items.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("[CylaLix] MapTilesBulk: " + ex.Message);
                }
                finally
                {
                    // If the map directory or generation changed during the read, the page is
                    // emptied and the new generation id is reported, so a client never gets tiles
                    // from two generations mixed together.
                    try
                    {
                        (string Dir, string GenerationId) afterRead = ("", "");
                        MainThread.Run(() => { afterRead = MapHelper.CurrentMapSnapshot(); });
                        if (!string.Equals(snapshot.Dir, afterRead.Dir, StringComparison.Ordinal) || !string.Equals(snapshot.GenerationId, afterRead.GenerationId, StringComparison.Ordinal))
                        {
                            resp.Items = Array.Empty<TileItem>();
                            resp.TotalCount = 0;
                            resp.NextOffset = 0;
                            resp.HasMore = false;
                            resp.GenerationId = afterRead.GenerationId;
                        }
                    }
                    catch
                    {
                        // If the second snapshot fails, the response is emptied and the generation
                        // id is cleared, so the client cannot match it against any generation.
                        resp.Items = Array.Empty<TileItem>();
                        resp.TotalCount = 0;
                        resp.NextOffset = 0;
                        resp.HasMore = false;
                        resp.GenerationId = "";
                    }
                }
                return Task.FromResult<JToken>(JToken.FromObject(resp));
            }

            /// <summary>
            /// Stores the role list and assignments, then asks for the live cvars to be published
            /// again. The response echoes how many roles and assignments were received.
            /// </summary>
            internal Task<JToken> SyncEconomyRoles(JToken payload)
            {
                SyncEconomyRolesRequest req = payload?.ToObject<SyncEconomyRolesRequest>() ?? new SyncEconomyRolesRequest();
                EconomyRoleStore.Sync(req.Roles, req.Assignments);
                AgentMod.RequestXuiLiveCvarPublish();
                return Task.FromResult<JToken>(JToken.FromObject(new { Ok = true, Roles = req.Roles.Length, Assignments = req.Assignments.Length }));
            }

            /// <summary>
            /// Turns each donor entry into a (platform id, TP slot count) pair. These pairs are
            /// passed to HomePoints along with the default slot count and whether the list is a
            /// full snapshot.
            /// </summary>
            internal Task<JToken> SyncDonorTiers(JToken payload)
            {
                SyncDonorTiersRequest req = payload?.ToObject<SyncDonorTiersRequest>() ?? new SyncDonorTiersRequest();
                List<(string, int)> tiers = new List<(string, int)>(req.Entries.Length);
                foreach (DonorTierEntry entry in req.Entries)
                    tiers.Add((entry.PlatformId, entry.TpSlots));
                HomePoints.ApplyTierSync(tiers, req.DefaultTpSlots, req.IsFullSnapshot);
                return Task.FromResult<JToken>(JToken.FromObject(new { Ok = true, Count = tiers.Count, FullSnapshot = req.IsFullSnapshot }));
            }

            /// <summary>
            /// Returns the file browser's root list. The payload is not used.
            /// </summary>
            internal Task<JToken> FilesRoots(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.GetRoots()));
            }

            /// <summary>
            /// This handler and the ones after it each forward a typed request to the matching
            /// FileBrowser method and serialize whatever it returns, so all path checks and error
            /// reporting are handled by FileBrowser.
            /// </summary>
            internal Task<JToken> FilesList(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.List(payload?.ToObject<FilesListRequest>() ?? new FilesListRequest())));
            }

            internal Task<JToken> FilesRead(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Read(payload?.ToObject<FilesReadRequest>() ?? new FilesReadRequest())));
            }

            internal Task<JToken> FilesSave(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Save(payload?.ToObject<FilesSaveRequest>() ?? new FilesSaveRequest())));
            }

            internal Task<JToken> FilesMkdir(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Mkdir(payload?.ToObject<FilesMkdirRequest>() ?? new FilesMkdirRequest())));
            }

            internal Task<JToken> FilesDelete(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Delete(payload?.ToObject<FilesDeleteRequest>() ?? new FilesDeleteRequest())));
            }

            internal Task<JToken> FilesRename(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Rename(payload?.ToObject<FilesRenameRequest>() ?? new FilesRenameRequest())));
            }

            internal Task<JToken> FilesCopy(JToken payload)
            {
                return Task.FromResult<JToken>(JToken.FromObject(FileBrowser.Copy(payload?.ToObject<FilesCopyRequest>() ?? new FilesCopyRequest())));
            }
        }
    }
}
