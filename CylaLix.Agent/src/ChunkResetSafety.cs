/*
 * Plans and performs native chunk resets, with one plan object filled step by step and returned to
 * the caller. Preview turns the request into areas through Areas, derives chunk and region totals,
 * the console commands and the confirmation phrase, then inspects claims and players on the main
 * thread. ExecuteAsync holds the world reset gate and rebuilds that plan through Preview. It
 * refuses on any mismatch or conflict, and otherwise saves the world, backs up region files, runs
 * and verifies each area's command, and saves again. The gate is released in finally whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Plans and runs the game's native chunk reset. The preview lists the land claims, reset
    /// guard zones and players the reset would touch; execute repeats those checks on the live
    /// world, backs up the region files, runs the native reset inside the world reset gate shared
    /// with POI refresh, and verifies the game's own receipt line for every area.
    /// </summary>
    internal static class ChunkResetSafety
    {
        /// <summary>The native console command: chunkreset &lt;x1&gt; &lt;z1&gt; &lt;x2&gt; &lt;z2&gt; in block coordinates.</summary>
        private const string NativeCommandName = "chunkreset";

        internal static ChunkResetPlanResponse Preview(ChunkResetRequest request)
        {
            // A null request is treated as an empty one, so scope falls back to "area" and mode to
            // maintenance.
            request = request ?? new ChunkResetRequest();
            var plan = new ChunkResetPlanResponse { Scope = request.Scope ?? "area", Mode = request.Mode ?? ChunkResetMode.Maintenance };
            try
            {
                string invalid = ChunkResetMode.Validate(request);
                if (invalid != null) { plan.Error = invalid; return plan; }
                var areas = Areas(request, plan);
                if (areas.Count == 0) { plan.Error = plan.Error ?? "Nothing to reset: choose an area or at least one enabled saved zone."; return plan; }
                // The summed chunk count is capped at int.MaxValue before the cast, so a very
                // large entire-map plan cannot wrap negative.
                plan.ChunkCount = (int)Math.Min(int.MaxValue, areas.Sum(a => a.ChunkCount));
                // Overlapping saved zones can name the same region, so regions are deduplicated by
                // (Rx, Rz) and sorted; two zones both inside region 0,0 yield one entry.
                plan.Regions = areas.SelectMany(RegionsOf).GroupBy(r => (r.Rx, r.Rz)).Select(g => g.First()).OrderBy(r => r.Rx).ThenBy(r => r.Rz).ToArray();
                // This joined string is for display and logging; execution runs each area's
                // command separately.
                plan.NativeCommand = string.Join("; ", areas.Select(Command));
                plan.ConfirmationPhrase = Phrase(request, plan);
                // InspectWorld reads live game state, so it runs on the main thread; any error it
                // sets makes Ok false below.
                MainThread.Run(() => InspectWorld(request, plan, areas));
                // A null result from the guard check is read as no guard conflicts.
                plan.ResetGuardConflicts = ClaimEnforcer.ResetGuardConflicts(request, plan) ?? Array.Empty<ChunkResetGuardConflict>();
                plan.Ok = plan.Error == null;
            }
            catch (Exception e) { plan.Ok = false; plan.Error = "Unable to plan this chunk reset: " + e.Message; }
            return plan;
        }

        internal static async Task<ChunkResetPlanResponse> ExecuteAsync(ChunkResetRequest request)
        {
            request = request ?? new ChunkResetRequest();
            // The gate is tried, not waited on: while a reset or POI refresh holds it, this
            // returns at once with an error and Mode defaulting to "".
            if (!await WorldResetGate.TryEnterAsync().ConfigureAwait(false))
                return new ChunkResetPlanResponse { Scope = request.Scope ?? "area", Mode = request.Mode ?? "", Error = "Another chunk reset or POI refresh is already running." };
            try
            {
                // The budget is checked before the backup and before each area; expiry throws into
                // the catch below, and areas already reset by then stay reset.
                var budget = new ChunkResetBudget(ChunkResetTiming.OperationBudget(request.Scope));
                // The plan is built again from the live world; nothing from the client's preview
                // is trusted.
                var plan = Preview(request);
                if (!plan.Ok) return plan;
                // The phrase is rebuilt from the live plan, and the comparison trims the input but
                // is case-sensitive, so a preview of different corners no longer matches; for
                // corners 0,0 and 99,99 it must read RESET CHUNKS 0,0 TO 99,99.
                if (!string.Equals((request.Confirmation ?? "").Trim(), plan.ConfirmationPhrase, StringComparison.Ordinal))
                    return Refuse(plan, "The confirmation does not match this reset. Preview it again and type the phrase shown.");
                // Only active claims block; inactive ones are listed in the plan but do not stop
                // the reset.
                if (plan.ClaimConflicts.Any(c => c.Active))
                    return Refuse(plan, "The reset area overlaps an active land claim. Remove the claim or choose another area.");
                if (plan.ResetGuardConflicts.Length > 0)
                    return Refuse(plan, "The reset area overlaps a reset-guard zone and cannot be reset.");
                bool online = ChunkResetMode.IsOnline(request);
                // Online resets refuse while anyone is in the area; maintenance resets kick
                // everyone instead.
                if (online && plan.PlayersInArea.Length > 0)
                    return Refuse(plan, "A player is in or next to the reset area. Ask them to leave, then preview again.");

                // Areas is run against a throwaway plan, so recomputing bounds cannot overwrite
                // values already on the returned plan.
                var areas = Areas(request, new ChunkResetPlanResponse { Scope = plan.Scope });
                // Maintenance resets run with nobody on the server, so no live player can write a
                // stale chunk back.
                if (!online) plan.PlayersKicked = KickEveryone();
                // Saving first writes the current world to disk before the region files are
                // copied.
                MainThread.Run(() => SdtdConsole.Instance.ExecuteSync("saveworld", null));
                budget.ThrowIfExpired();
                Backup(plan);
                foreach (var area in areas)
                {
                    budget.ThrowIfExpired();
                    List<string> output = null;
                    MainThread.Run(() => output = SdtdConsole.Instance.ExecuteSync(Command(area), null));
                    // Null console output is checked as an empty list, and each area's receipt is
                    // checked against that area's own corners.
                    NativeChunkResetReceipt.Verify(output ?? new List<string>(), area.X1, area.Z1, area.X2, area.Z2);
                    plan.VerifiedChunkCount += (int)Math.Min(int.MaxValue, area.ChunkCount);
                }
                MainThread.Run(() => SdtdConsole.Instance.ExecuteSync("saveworld", null));
                plan.Ok = true;
                plan.Message = "Reset " + plan.VerifiedChunkCount + " chunk(s); backup of " + plan.BackupFileCount + " region file(s) at " + plan.BackupPath + ".";
                Log.Out("[CylaLix] Chunk reset done: " + plan.NativeCommand + " (" + plan.VerifiedChunkCount + " chunks, " + plan.PlayersKicked + " kicked)");
                return plan;
            }
            catch (Exception e)
            {
                Log.Warning("[CylaLix] Chunk reset failed: " + e);
                // On failure a fresh response is returned, so the partial plan's counts and backup
                // path are not reported.
                return new ChunkResetPlanResponse { Scope = request.Scope ?? "area", Mode = request.Mode ?? "", Error = e.Message };
            }
            finally { WorldResetGate.Release(); }
        }

        private static ChunkResetPlanResponse Refuse(ChunkResetPlanResponse plan, string error)
        { plan.Ok = false; plan.Error = error; return plan; }

        /// <summary>
        /// area: the request's corners. saved_regions: each enabled saved zone. entire_map: the
        /// span of the region files the save holds. The plan's bounds are the union.
        /// </summary>
        private static List<ChunkResetGeometry.Plan> Areas(ChunkResetRequest request, ChunkResetPlanResponse plan)
        {
            var areas = new List<ChunkResetGeometry.Plan>();
            // Scope is trimmed and lowercased here before matching.
            string scope = (request.Scope ?? "area").Trim().ToLowerInvariant();
            if (scope == "area")
                areas.Add(ChunkResetGeometry.Create(request.X1, request.Z1, request.X2, request.Z2));
            else if (scope == "saved_regions")
            {
                // Null and disabled zones are skipped; if none remain, Preview reports that there
                // is nothing to reset.
                foreach (var area in request.Areas ?? Array.Empty<ResetRegionDefinition>())
                    if (area != null && area.Enabled) areas.Add(ChunkResetGeometry.Create(area.X1, area.Z1, area.X2, area.Z2));
            }
            else if (scope == "entire_map")
            {
                plan.EntireMap = true;
                var regions = SavedRegionFiles().ToList();
                if (regions.Count == 0) { plan.Error = "The save holds no region files to reset."; return areas; }
                // Region indices times 512 give block coordinates, plus 511 for a region's last
                // block; regions -1 and 0 on x give X1 = -512 and X2 = 1023.
                areas.Add(ChunkResetGeometry.Create(regions.Min(r => r.Rx) * 512, regions.Min(r => r.Rz) * 512,
                    regions.Max(r => r.Rx) * 512 + 511, regions.Max(r => r.Rz) * 512 + 511));
            }
            else { plan.Error = "Unknown chunk reset scope. Choose area, saved_regions or entire_map."; return areas; }
            if (areas.Count > 0)
            {
                // The plan's bounds are the bounding box of all areas, so they can include ground
                // between saved zones that no command touches.
                plan.X1 = areas.Min(a => a.X1); plan.Z1 = areas.Min(a => a.Z1);
                plan.X2 = areas.Max(a => a.X2); plan.Z2 = areas.Max(a => a.Z2);
                plan.ChunkMinX = areas.Min(a => a.ChunkMinX); plan.ChunkMinZ = areas.Min(a => a.ChunkMinZ);
                plan.ChunkMaxX = areas.Max(a => a.ChunkMaxX); plan.ChunkMaxZ = areas.Max(a => a.ChunkMaxZ);
            }
            return areas;
        }

        private static IEnumerable<RegionRef> RegionsOf(ChunkResetGeometry.Plan area)
        {
            // Both ranges are inclusive, so an area inside one region yields exactly one
            // reference.
            for (int rx = area.RegionMinX; rx <= area.RegionMaxX; rx++)
                for (int rz = area.RegionMinZ; rz <= area.RegionMaxZ; rz++)
                    yield return new RegionRef { Rx = rx, Rz = rz };
        }

        private static string Command(ChunkResetGeometry.Plan area)
        {
            // Invariant formatting keeps negative coordinates and digits unchanged on any server
            // locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", NativeCommandName, area.X1, area.Z1, area.X2, area.Z2);
        }

        private static string Phrase(ChunkResetRequest request, ChunkResetPlanResponse plan)
        {
            // For saved regions the count covers enabled entries only; three enabled zones give
            // RESET 3 SAVED ZONES.
            if (plan.EntireMap) return "RESET ENTIRE MAP";
            if (string.Equals(request.Scope, "saved_regions", StringComparison.OrdinalIgnoreCase))
                return "RESET " + (request.Areas ?? Array.Empty<ResetRegionDefinition>()).Count(a => a != null && a.Enabled) + " SAVED ZONES";
            return string.Format(CultureInfo.InvariantCulture, "RESET CHUNKS {0},{1} TO {2},{3}", plan.X1, plan.Z1, plan.X2, plan.Z2);
        }

        /// <summary>Land claims (with the claim size around each block) and players in the areas.</summary>
        private static void InspectWorld(ChunkResetRequest request, ChunkResetPlanResponse plan, List<ChunkResetGeometry.Plan> areas)
        {
            var world = GameManager.Instance?.World;
            if (world == null) { plan.Error = "The world is not ready."; return; }
            // If the game stat cannot be read, 41 blocks is used as the claim size.
            int size = 41;
            try { size = GameStats.GetInt(EnumGameStats.LandClaimSize); } catch { }
            // An odd size drops its centre block before halving and an even size just halves, so
            // 41 and 40 both give 20; the result is at least 1.
            int radius = Math.Max(1, (size % 2 == 1 ? size - 1 : size) / 2);
            var claims = new List<ChunkResetClaimConflict>();
            var players = GameManager.Instance.persistentPlayers?.Players;
            if (players != null)
            {
                foreach (var entry in players)
                {
                    var data = entry.Value;
                    if (data == null) continue;
                    List<Vector3i> blocks;
                    try { blocks = data.GetLandProtectionBlocks(); } catch { continue; }
                    if (blocks == null) continue;
                    foreach (var block in blocks)
                    {
                        // The claim being retired by this maintenance reset is not a conflict.
                        if (request.RetirementClaimX == block.x && request.RetirementClaimY == block.y && request.RetirementClaimZ == block.z) continue;
                        // Each claim is tested as a square of radius blocks on every side of its
                        // block.
                        if (!areas.Any(a => a.Intersects(block.x - radius, block.z - radius, block.x + radius, block.z + radius))) continue;
                        bool active = true;
                        // If validity cannot be read, the claim stays active and so blocks the
                        // reset.
                        try { active = world.IsLandProtectionValidForPlayer(data); } catch { }
                        claims.Add(new ChunkResetClaimConflict
                        {
                            Active = active, X = block.x, Z = block.z, PlayerName = data.PlayerName ?? "",
                            PlatformId = data.PrimaryId?.CombinedString ?? ""
                        });
                    }
                }
            }
            plan.ClaimConflicts = claims.ToArray();

            bool online = ChunkResetMode.IsOnline(request);
            var inArea = new List<MapEntity>();
            foreach (var player in world.Players.dict.Values.ToList())
            {
                if (player == null) continue;
                var p = player.position;
                // Online mode uses its own area test, with the entire map covering every player;
                // maintenance adds 1 to the upper edges so a fractional position inside the last
                // block counts.
                bool inside = online
                    ? (plan.EntireMap || ChunkResetMode.PlayerInOnlineArea(request, p.x, p.z))
                    : areas.Any(a => p.x >= a.X1 && p.x <= a.X2 + 1 && p.z >= a.Z1 && p.z <= a.Z2 + 1);
                if (!inside) continue;
                string platformId = null;
                try { platformId = ConnectionManager.Instance?.Clients?.ForEntityId(player.entityId)?.PlatformId?.CombinedString; } catch { }
                inArea.Add(new MapEntity { EntityId = player.entityId, Name = player.EntityName ?? "", PlatformId = platformId, X = p.x, Y = p.y, Z = p.z });
            }
            plan.PlayersInArea = inArea.ToArray();
        }

        private static int KickEveryone()
        {
            int kicked = 0;
            MainThread.Run(() =>
            {
                // The client list is copied first because kicking changes it during the loop.
                foreach (var client in ConnectionManager.Instance.Clients.List.ToList())
                {
                    if (client == null) continue;
                    SdtdConsole.Instance.ExecuteSync("kick " + client.entityId + " \"Server maintenance: chunk reset in progress\"", null);
                    kicked++;
                }
            });
            return kicked;
        }

        private static IEnumerable<RegionRef> SavedRegionFiles()
        {
            string dir = RegionDir();
            if (dir == null || !Directory.Exists(dir)) yield break;
            // Names look like r.-1.2.7rg, which splits into four parts giving rx -1 and rz 2;
            // names that do not parse are skipped.
            foreach (string file in Directory.GetFiles(dir, "r.*.7rg"))
            {
                var parts = Path.GetFileName(file).Split('.');
                if (parts.Length == 4 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rx) &&
                    int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rz))
                    yield return new RegionRef { Rx = rx, Rz = rz };
            }
        }

        private static string RegionDir()
        {
            string save = null;
            try { save = GameIO.GetSaveGameDir(); } catch { }
            // With no known save folder this is null, so no region files are listed and the backup
            // copies nothing.
            return string.IsNullOrEmpty(save) ? null : Path.Combine(save, "Region");
        }

        /// <summary>
        /// Copies the region files the reset touches into the agent's data folder before anything
        /// changes. A region with no file yet has nothing to back up.
        /// </summary>
        private static void Backup(ChunkResetPlanResponse plan)
        {
            string source = RegionDir();
            // The folder name is a UTC timestamp plus eight hex characters of a new GUID, so two
            // backups started in the same second get separate folders.
            string target = Path.Combine(CylaLixPaths.DataDir(AgentMod.ResolveModFolder()), "chunk-reset-backups",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(target);
            int count = 0; long bytes = 0;
            if (source != null)
            {
                foreach (var region in plan.Regions)
                {
                    string name = string.Format(CultureInfo.InvariantCulture, "r.{0}.{1}.7rg", region.Rx, region.Rz);
                    string file = Path.Combine(source, name);
                    if (!File.Exists(file)) continue;
                    // Copying never overwrites; the target folder is new, and each region name
                    // appears only once after deduplication.
                    File.Copy(file, Path.Combine(target, name), false);
                    // The byte total is taken from the source file's size.
                    count++; bytes += new FileInfo(file).Length;
                }
            }
            plan.BackupPath = target; plan.BackupFileCount = count; plan.BackupBytes = bytes;
        }
    }
}
