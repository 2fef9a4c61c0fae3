/*
 * Copies a player's connected group of land claims into a zipped bundle, rebuilds such a bundle
 * around a chosen anchor claim, and can undo the most recent rebuild. Capture finds the touching
 * claims around the player and copies each claim's block column into a prefab file. It strips
 * every block that fails IsSaveable, then zips the prefab files with a JSON manifest of sizes and
 * per-claim offsets. Restore checks the bundle, manifest, claim size and required blocks, works
 * out rotated claim positions, and preflights new claims. It checks that every part fits, is
 * loaded and collides with nothing before it changes the world, then places claims first and
 * prefabs second. It records what each touched block was before and after, and Undo uses that
 * record to put the old blocks back. Those undo records live only in a static, lock-guarded
 * dictionary and expire after fifteen minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Stateless apart from the undo dictionary; every public entry point catches its own
    /// exceptions and reports them through the response's Ok flag and Message.
    /// </summary>
    internal static class BaseSavingManager
    {
        /// <summary>
        /// Written into each manifest; Restore rejects any bundle whose schema differs from this
        /// value.
        /// </summary>
        private const int SchemaVersion = 1;
        /// <summary>
        /// 32 MiB cap, checked against the compressed bundle Capture builds and against the decoded
        /// bytes Restore receives.
        /// </summary>
        private const int MaxBundleBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Fifteen minutes, i.e. 900 seconds; used both for record expiry and in the minutes shown
        /// to the player.
        /// </summary>
        private const int UndoLifetimeSeconds = 15 * 60;
        /// <summary>
        /// Guards every read and write of UndoByPlayer, since Restore and Undo may run for
        /// different players at once.
        /// </summary>
        private static readonly object UndoGate = new object();
        /// <summary>
        /// One record per player key from UndoKey, compared case-insensitively, so a new restore
        /// replaces that player's older undo record.
        /// </summary>
        private static readonly Dictionary<string, UndoRecord> UndoByPlayer = new Dictionary<string, UndoRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Square X/Z footprint of one land claim, with inclusive bounds: centre plus or minus the
        /// claim radius.
        /// </summary>
        private sealed class ClaimPart
        {
            public Vector3i Center;
            public int MinX, MaxX, MinZ, MaxZ;
            /// <summary>
            /// Inclusive on both ends, so a claim of size 41 centred at x=100 contains x from 80
            /// through 120.
            /// </summary>
            public bool Contains(int x, int z) { return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ; }
            /// <summary>
            /// The +1 slack treats claims that sit edge to edge as connected. For example, MaxX=120
            /// and another claim's MinX=121 touch, because 121 &lt;= 121. The axes are tested
            /// separately, so claims meeting only at a corner also touch.
            /// </summary>
            public bool Touches(ClaimPart other) { return MinX <= other.MaxX + 1 && MaxX + 1 >= other.MinX && MinZ <= other.MaxZ + 1 && MaxZ + 1 >= other.MinZ; }
        }

        /// <summary>
        /// Stored as manifest.json inside the bundle; holds everything Restore needs apart from the
        /// prefab files themselves.
        /// </summary>
        private sealed class BundleManifest
        {
            [JsonProperty("schema")] public int Schema { get; set; } = SchemaVersion;
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("claimSize")] public int ClaimSize { get; set; }
            [JsonProperty("captureBelow")] public int CaptureBelow { get; set; }
            [JsonProperty("height")] public int Height { get; set; }
            [JsonProperty("width")] public int Width { get; set; }
            [JsonProperty("depth")] public int Depth { get; set; }
            [JsonProperty("savedBlocks")] public int SavedBlocks { get; set; }
            [JsonProperty("excludedBlocks")] public int ExcludedBlocks { get; set; }
            /// <summary>
            /// Player floor (block under the feet at capture) minus the anchor claim's centre Y;
            /// Restore uses it to turn a claim Y into a floor Y and back.
            /// </summary>
            [JsonProperty("anchorFloorOffsetY")] public int AnchorFloorOffsetY { get; set; }
            /// <summary>
            /// Parts come in breadth-first order from the anchor, so the first part is the anchor
            /// itself with all offsets zero.
            /// </summary>
            [JsonProperty("parts")] public List<BundlePart> Parts { get; set; } = new List<BundlePart>();
        }

        private sealed class BundlePart
        {
            /// <summary>
            /// Base name shared by a part's prefab files; Restore passes it through SafeFileBase
            /// before building a path.
            /// </summary>
            [JsonProperty("file")] public string File { get; set; } = "";
            [JsonProperty("offsetX")] public int OffsetX { get; set; }
            [JsonProperty("offsetY")] public int OffsetY { get; set; }
            [JsonProperty("offsetZ")] public int OffsetZ { get; set; }
        }

        /// <summary>
        /// One claim position Restore must occupy, paired with the saved part that goes there.
        /// </summary>
        private sealed class TargetClaim
        {
            public BundlePart Part;
            public Vector3i Position;
            /// <summary>
            /// Set by PreflightAutomaticClaims when the player already owns a claim at Position;
            /// such targets get no new claim block and no undo entry for it.
            /// </summary>
            public bool ReuseExisting;
        }

        /// <summary>
        /// What Undo needs to reverse one restore: prior blocks, expected current blocks, and claim
        /// positions it created.
        /// </summary>
        private sealed class UndoRecord
        {
            public string Name = "";
            public DateTime ExpiresUtc;
            public List<UndoBlock> Blocks = new List<UndoBlock>();
            public List<Vector3i> CreatedClaims = new List<Vector3i>();
            /// <summary>
            /// Set once the created claims are removed from the registry, so a retried Undo does
            /// not re-check claims that are already gone.
            /// </summary>
            public bool ClaimsUnregistered;
        }

        /// <summary>
        /// Before is the world block prior to restore; After is the block read back right after
        /// placement, used to detect later edits.
        /// </summary>
        private sealed class UndoBlock
        {
            public Vector3i Position;
            public BlockValue Before;
            public BlockValue After;
        }

        /// <summary>
        /// Resolves the connected claims, measures their structural height, and copies each claim
        /// into its own sanitized prefab. It then bundles, hashes and reports them. Any failure
        /// returns a failed response, and the finally block always deletes the temporary prefab
        /// files.
        /// </summary>
        public static BaseSaveCaptureResponse Capture(BaseSaveCaptureRequest request)
        {
            var response = new BaseSaveCaptureResponse();
            // Prefab files are written here only for bundling; CleanupPrefabs removes them in the
            // finally block.
            string localDir = Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs");
            // Each prefix is added before its file is saved, so files from a capture that fails
            // midway are still deleted.
            var prefixes = new List<string>();
            try
            {
                EntityPlayer player; List<ClaimPart> component; ClaimPart anchor; int claimSize; string error;
                // The claim limit is clamped to 1..16, whatever the request asks for.
                if (!TryResolveOwnedComponent(request.PlatformId, request.EntityId, Math.Max(1, Math.Min(16, request.MaxClaims)), out player, out component, out anchor, out claimSize, out error))
                    return FailCapture(response, error);
                // Request values are clamped: 0..16 layers below the floor, 8..128 high, and
                // 1,000..1,000,000 blocks.
                int captureBelow = Math.Max(0, Math.Min(16, request.CaptureBelow));
                int maxHeight = Math.Max(8, Math.Min(128, request.MaxHeight));
                int maxBlocks = Math.Max(1000, Math.Min(1000000, request.MaxBlocks));
                // The floor is the block just below the player's feet position.
                int sourceTop = player.GetBlockPosition().y - 1;
                // Example: feet at y=60 give sourceTop 59; with captureBelow 4, captureMinY is 55,
                // and a maxHeight of 64 gives captureMaxY 118 (never above 252).
                int captureMinY = Math.Max(1, sourceTop - captureBelow);
                int captureMaxY = Math.Min(252, captureMinY + maxHeight - 1);
                var world = GameManager.Instance.World;
                // Stays -1 unless some column in the range holds a saveable block; used to trim
                // empty space above the build.
                int highestStructural = -1;
                // Every claim must be fully loaded before the scan; any unloaded claim aborts the
                // whole capture.
                foreach (var c in component)
                    if (!AreaLoaded(c.MinX, captureMinY, c.MinZ, c.MaxX, captureMaxY, c.MaxZ))
                        return FailCapture(response, "Every claimed chunk must be loaded. Stay at the base and try again.");
                    else
                        for (int x = c.MinX; x <= c.MaxX; x++)
                        for (int z = c.MinZ; z <= c.MaxZ; z++)
                        for (int y = captureMinY; y <= captureMaxY; y++)
                            if (IsSaveable(world.GetBlock(new Vector3i(x, y, z)))) highestStructural = Math.Max(highestStructural, y);
                // Reached when the scan found only blocks that IsSaveable rejects.
                if (highestStructural < 0) return FailCapture(response, "No structural blocks were found in this connected claim group.");
                // Example: the highest structural block at y=80 with captureMinY 55 gives saveTop
                // 80 and a manifest height of 26.
                int saveTop = Math.Max(captureMinY, highestStructural);
                Directory.CreateDirectory(localDir);
                // A random session id keeps file names from two concurrent captures apart.
                string sessionId = Guid.NewGuid().ToString("N");
                // Width and depth span the bounding box of all claims. Two size-41 claims side by
                // side, covering x 0..40 and 41..81, give a width of 82.
                var manifest = new BundleManifest
                {
                    Name = SafeName(request.Name), ClaimSize = claimSize, CaptureBelow = captureBelow,
                    Height = saveTop - captureMinY + 1,
                    Width = component.Max(p => p.MaxX) - component.Min(p => p.MinX) + 1,
                    Depth = component.Max(p => p.MaxZ) - component.Min(p => p.MinZ) + 1,
                    AnchorFloorOffsetY = sourceTop - anchor.Center.y
                };
                // World positions, not counts, so blocks in overlapping claim footprints are
                // counted once across parts.
                var saved = new HashSet<Vector3i>();
                var excluded = new HashSet<Vector3i>();
                // Block name to saved count; only increased when a position is newly added to
                // saved.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < component.Count; i++)
                {
                    var claim = component[i];
                    // The part's file base name: fixed text, session id and part index; it only
                    // holds letters, digits and underscores, so SafeFileBase accepts it on
                    // Restore.
                    string prefixName = "rbbase_" + sessionId + "_p" + i;
                    prefixes.Add(prefixName);
                    // Air is not copied, so the saved part only holds real blocks.
                    var prefab = new Prefab { bCopyAirBlocks = false };
                    prefab.location = LocationForNewPrefab(prefixName);
                    // Copies the claim's full footprint from the shared bottom Y up to saveTop, so
                    // every part starts at the same world height.
                    prefab.copyFromWorld(world, new Vector3i(claim.MinX, captureMinY, claim.MinZ), new Vector3i(claim.MaxX, saveTop, claim.MaxZ));
                    // Replaces excluded blocks with air in the prefab and strips entities and
                    // volumes before the prefab is saved.
                    Sanitize(prefab, claim.MinX, captureMinY, claim.MinZ, saved, excluded, counts);
                    // The check is cumulative across parts, so the limit applies to the whole
                    // base, not to each claim.
                    if (saved.Count > maxBlocks) return FailCapture(response, "This base exceeds the " + maxBlocks.ToString("N0") + "-block safety limit.");
                    if (!prefab.Save(prefab.location, true)) return FailCapture(response, "The game could not serialize one of the claim parts.");
                    // Offsets are claim centre minus anchor centre on all three axes; Restore
                    // rotates X/Z and adds them to its own anchor.
                    manifest.Parts.Add(new BundlePart { File = prefixName, OffsetX = claim.Center.x - anchor.Center.x, OffsetY = claim.Center.y - anchor.Center.y, OffsetZ = claim.Center.z - anchor.Center.z });
                }
                manifest.SavedBlocks = saved.Count; manifest.ExcludedBlocks = excluded.Count;
                // Zips the manifest together with each part's .tts, .xml and .nim files from
                // localDir.
                byte[] bundle = BuildBundle(localDir, manifest);
                // The limit is on the compressed size, e.g. a 40 MiB bundle is rejected with "40.0
                // MiB; the limit is 32 MiB".
                if (bundle.Length > MaxBundleBytes) return FailCapture(response, "The compressed base is " + (bundle.Length / 1048576.0).ToString("F1") + " MiB; the limit is " + (MaxBundleBytes / 1048576) + " MiB.");
                // The hash is lowercase hex of the exact bundle bytes sent back as Base64.
                response.Ok = true; response.BundleBase64 = Convert.ToBase64String(bundle); response.Sha256 = Sha256(bundle);
                response.ClaimCount = component.Count; response.ClaimSize = claimSize; response.Width = manifest.Width; response.Depth = manifest.Depth; response.Height = manifest.Height;
                response.SavedBlocks = manifest.SavedBlocks; response.ExcludedBlocks = manifest.ExcludedBlocks;
                response.AnchorX = anchor.Center.x; response.AnchorY = anchor.Center.y; response.AnchorZ = anchor.Center.z; response.AnchorFloorOffsetY = manifest.AnchorFloorOffsetY;
                // Only index 0, the anchor part, is flagged as the anchor.
                response.Claims = manifest.Parts.Select((part, index) => new BaseSaveClaimInfo { OffsetX = part.OffsetX, OffsetY = part.OffsetY, OffsetZ = part.OffsetZ, Anchor = index == 0 }).ToArray();
                // Version lookup failures are ignored and leave GameVersion unset.
                try { response.GameVersion = Constants.cVersionInformation?.LongString ?? ""; } catch { }
                // Sorted by count descending, then by name, so the most used blocks come first.
                response.Blocks = counts.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Select(x => new BaseSaveBlockInfo { Name = x.Key, Count = x.Value }).ToArray();
                response.Message = "Saved " + manifest.SavedBlocks.ToString("N0") + " structural blocks from " + component.Count + " connected claim(s); excluded " + manifest.ExcludedBlocks.ToString("N0") + " functional/unsafe blocks.";
                Log.Out("[CylaLix] base save capture player=" + request.PlatformId + " claims=" + component.Count + " blocks=" + manifest.SavedBlocks + " excluded=" + manifest.ExcludedBlocks + " bytes=" + bundle.Length);
                return response;
            }
            catch (Exception ex) { Log.Warning("[CylaLix] BaseSavingManager.Capture: " + ex); return FailCapture(response, "Base save failed safely: " + ex.Message); }
            finally { CleanupPrefabs(localDir, prefixes); }
        }

        /// <summary>
        /// Checks, then changes. Bundle, manifest, required blocks, claim size, layout, fit, loaded
        /// chunks and collisions are all checked before any block is written. Then claims are
        /// placed, prefabs are placed, and an undo record is stored.
        /// </summary>
        public static BaseSaveRestoreResponse Restore(BaseSaveRestoreRequest request)
        {
            var response = new BaseSaveRestoreResponse();
            // Empty until the temp directory exists, so the finally block only deletes a directory
            // this call created.
            string temp = ""; 
            try
            {
                // Invalid Base64 throws FormatException, which the catch below reports as corrupt
                // data.
                byte[] bundle = Convert.FromBase64String(request.BundleBase64 ?? "");
                if (bundle.Length == 0 || bundle.Length > MaxBundleBytes) return FailRestore(response, "Saved base bundle is empty or exceeds the safety limit.");
                // A fresh directory per call keeps concurrent restores from sharing extracted
                // files.
                temp = Path.Combine(GameIO.GetUserGameDataDir(), "CylaLixBaseTemp", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                // Throws InvalidDataException on unsafe names or oversize content; the general
                // catch turns that into a failed response.
                ExtractBundle(bundle, temp);
                string manifestPath = Path.Combine(temp, "manifest.json");
                if (!File.Exists(manifestPath)) return FailRestore(response, "Saved base manifest is missing.");
                var manifest = JsonConvert.DeserializeObject<BundleManifest>(File.ReadAllText(manifestPath));
                // The schema must match exactly and there must be at least one part.
                if (manifest == null || manifest.Schema != SchemaVersion || manifest.Parts.Count == 0) return FailRestore(response, "Saved base format is unsupported.");
                // Claim size must be 3..201, height 1..128 and captureBelow 0..16, matching the
                // ranges Capture produces.
                if (manifest.ClaimSize < 3 || manifest.ClaimSize > 201 || manifest.Height < 1 || manifest.Height > 128 || manifest.CaptureBelow < 0 || manifest.CaptureBelow > 16) return FailRestore(response, "Saved base dimensions are invalid.");
                // The request's claim limit is clamped to 1..16, the same way Capture clamps it.
                if (manifest.Parts.Count > Math.Max(1, Math.Min(16, request.MaxClaims))) return FailRestore(response, "This save contains more claims than the server currently allows.");
                // Blank names are dropped and duplicates are removed case-insensitively; at most
                // 5,000 names are checked.
                var required = (request.RequiredBlocks ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5000);
                // Only the first eight unresolved names are listed in the error.
                var missing = required.Where(x => { BlockValue ignored; return !TryResolveBlock(x, out ignored); }).Take(8).ToArray();
                if (missing.Length > 0) return FailRestore(response, "This server is missing blocks required by the saved base: " + string.Join(", ", missing));
                EntityPlayer player; PersistentPlayerData owner; int claimSize; string error;
                if (!TryResolvePlayerOwner(request.PlatformId, request.EntityId, out player, out owner, out claimSize, out error)) return FailRestore(response, error);
                // Claim size must match exactly, because part offsets and footprints were measured
                // in claims of that size.
                if (claimSize != manifest.ClaimSize) return FailRestore(response, "This save requires " + manifest.ClaimSize + "x" + manifest.ClaimSize + " claims; this server currently uses " + claimSize + "x" + claimSize + ".");
                // Reduced to 0..3 quarter turns by NormalizeRotation.
                int rotation = NormalizeRotation(request.Rotation);
                // Only registry entries with a claim block actually standing at the position
                // count.
                var existingClaims = LandBlocks(owner).Where(p => IsPhysicalClaim(GameManager.Instance.World, p)).ToList();
                var playerPos = player.GetBlockPosition();
                // Half the claim width; for size 41 the radius is 20.
                int radius = (claimSize - 1) / 2;
                // The first physical claim whose footprint contains the player; with none,
                // FirstOrDefault yields the zero vector.
                var selected = existingClaims.FirstOrDefault(p => playerPos.x >= p.x - radius && playerPos.x <= p.x + radius && playerPos.z >= p.z - radius && playerPos.z <= p.z + radius);
                // The Contains test tells a real claim apart from the zero vector returned when
                // nothing matched.
                bool selectedActive = existingClaims.Contains(selected) && IsPhysicalClaim(GameManager.Instance.World, selected);
                Vector3i anchorLand = selected;
                bool createdAnchor = false;
                int destinationAnchorY;
                // Not inside an owned claim: a new anchor claim is placed at the player's X/Z, at
                // a Y derived from the ground below.
                if (!selectedActive)
                {
                    int terrainFloor;
                    if (!TryGetTerrainSurfaceFloor(GameManager.Instance.World, playerPos.x, playerPos.z, out terrainFloor, out error))
                        return FailRestore(response, error);
                    // Example: terrain floor 60 with AnchorFloorOffsetY 3 puts the new anchor
                    // claim at y=57, keeping the saved claim-to-floor gap.
                    int anchorLandY = terrainFloor - manifest.AnchorFloorOffsetY;
                    if (anchorLandY < 1 || anchorLandY > 252) return FailRestore(response, "The saved anchor depth would place its land claim outside the world.");
                    anchorLand = new Vector3i(playerPos.x, anchorLandY, playerPos.z);
                    // The floor sits on the terrain, shifted by the height offset clamped to
                    // -32..32.
                    destinationAnchorY = terrainFloor + Math.Max(-32, Math.Min(32, request.HeightOffset));
                    createdAnchor = true;
                }
                else
                {
                    // Inside an existing claim, the floor is read back from that claim: claim y=57
                    // with offset 3 and height offset 0 gives a floor of 60.
                    destinationAnchorY = anchorLand.y + manifest.AnchorFloorOffsetY + Math.Max(-32, Math.Min(32, request.HeightOffset));
                }
                var targets = new List<TargetClaim>();
                foreach (var part in manifest.Parts)
                {
                    // Only X/Z offsets are rotated; Y offsets are kept as saved.
                    int rx, rz; Rotate(part.OffsetX, part.OffsetZ, rotation, out rx, out rz);
                    // Target claim centre is the anchor plus the rotated offset, e.g. offset
                    // (41,0) at rotation 1 becomes (0,41).
                    targets.Add(new TargetClaim { Part = part, Position = new Vector3i(anchorLand.x + rx, anchorLand.y + part.OffsetY, anchorLand.z + rz) });
                }
                // Marks reused claims, checks space and limits, and fails without changing the
                // world if any new claim cannot go in.
                if (!PreflightAutomaticClaims(owner, targets, claimSize, out error)) return FailRestore(response, error);
                // Mirrors Capture's captureMinY = floor minus captureBelow, e.g. floor 60 and
                // captureBelow 4 give bottomY 56. All parts share it, as they shared one bottom at
                // capture.
                int bottomY = Math.Max(1, destinationAnchorY - manifest.CaptureBelow);
                // Example: bottomY 56 with height 26 tops out at 81, which is accepted.
                if (bottomY + manifest.Height - 1 > 252) return FailRestore(response, "The selected height would place part of the base above the world limit.");
                var loaded = new List<Tuple<Prefab, Vector3i>>();
                foreach (var target in targets)
                {
                    // Throws on any character other than a letter, digit, underscore or hyphen, so
                    // the path cannot leave the temp directory.
                    string prefixName = SafeFileBase(target.Part.File);
                    string ttsPath = Path.Combine(temp, prefixName + ".tts");
                    if (!File.Exists(ttsPath)) return FailRestore(response, "A saved claim part is missing.");
                    var prefab = LoadPrefab(ttsPath);
                    if (prefab == null) return FailRestore(response, "The game could not load a saved claim part.");
                    // Turned with the same rotation value used for the claim offsets, so the
                    // contents follow the turned layout.
                    if (rotation != 0) prefab.RotateY(true, rotation);
                    // After rotation, each part must still fit inside one claim and within the
                    // saved height.
                    if (prefab.size.x > claimSize || prefab.size.z > claimSize || prefab.size.y > manifest.Height) return FailRestore(response, "A saved claim part does not fit its claim.");
                    // The part's minimum corner is the target claim's corner at bottomY.
                    Vector3i start = new Vector3i(target.Position.x - radius, bottomY, target.Position.z - radius);
                    if (!AreaLoaded(start.x, start.y, start.z, start.x + prefab.size.x - 1, start.y + prefab.size.y - 1, start.z + prefab.size.z - 1))
                        return FailRestore(response, "Every destination chunk must be loaded. Stay inside the claims and try again.");
                    // Returns an empty string when clear; otherwise a message naming the first
                    // blocking position.
                    string collision = FindCollision(prefab, start);
                    if (!string.IsNullOrEmpty(collision)) return FailRestore(response, collision);
                    // Parts are only collected here; nothing is written until every part has
                    // passed all the checks above.
                    loaded.Add(Tuple.Create(prefab, start));
                }
                // undoPositions removes duplicates where parts overlap, so each position keeps the
                // world block read before any change.
                var before = new List<UndoBlock>(); var undoPositions = new HashSet<Vector3i>();
                foreach (var item in loaded)
                {
                    Prefab prefab = item.Item1; Vector3i start = item.Item2;
                    for (int x = 0; x < prefab.size.x; x++) for (int y = 0; y < prefab.size.y; y++) for (int z = 0; z < prefab.size.z; z++)
                    {
                        // Only cells the prefab fills are recorded; cells the prefab leaves as air
                        // are not tracked.
                        if (prefab.GetBlock(x, y, z).isair) continue;
                        Vector3i p = new Vector3i(start.x + x, start.y + y, start.z + z);
                        if (undoPositions.Add(p)) before.Add(new UndoBlock { Position = p, Before = GameManager.Instance.World.GetBlock(p) });
                    }
                }
                // New claim positions are recorded too, so Undo can put back whatever stood there
                // before the claim block.
                foreach (var target in targets.Where(x => !x.ReuseExisting))
                    if (undoPositions.Add(target.Position)) before.Add(new UndoBlock { Position = target.Position, Before = GameManager.Instance.World.GetBlock(target.Position) });
                // Claims go in before prefabs; null means placement failed and was already rolled
                // back inside.
                var createdClaims = PlaceAutomaticClaims(owner, player.entityId, targets, out error);
                if (createdClaims == null) return FailRestore(response, error);
                // Counts fully placed parts to choose between rolling back claims and keeping an
                // undo record.
                int placed = 0;
                try
                {
                    foreach (var item in loaded)
                    {
                        var result = PrefabManager.PlacePreparedPrefab("base:" + manifest.Name, item.Item1, item.Item2);
                        // A result string starting with "Error" counts as a failure and is raised
                        // as an exception.
                        if (result.StartsWith("Error", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(result);
                        placed++;
                    }
                }
                catch
                {
                    // With no part placed, only the new claims need reverting. Otherwise the
                    // partial result becomes an undo record so the player can still revert it. The
                    // exception is rethrown either way, and the response reports failure.
                    if (placed == 0) RollbackAutomaticClaims(createdClaims);
                    else
                    {
                        // After is read back from the world so Undo can later tell whether
                        // anything has changed since.
                        foreach (var record in before) record.After = GameManager.Instance.World.GetBlock(record.Position);
                        StoreUndo(request.PlatformId, manifest.Name, before, createdClaims);
                    }
                    throw;
                }
                foreach (var record in before) record.After = GameManager.Instance.World.GetBlock(record.Position);
                // Stored under the player's key, replacing any earlier record for the same player.
                StoreUndo(request.PlatformId, manifest.Name, before, createdClaims);
                // Forces a world save so the placed base and claims are written out.
                SdtdConsole.Instance.ExecuteSync("saveworld", null);
                response.Ok = true; response.ClaimCount = manifest.Parts.Count; response.PlacedParts = placed; response.UndoSeconds = UndoLifetimeSeconds;
                response.Message = "Spawned '" + manifest.Name + "' with " + targets.Count + " owned land claim(s) and " + placed + " structural section(s), rotation " + (rotation * 90) + "°, height offset " + request.HeightOffset + (createdAnchor ? ", snapped to terrain" : ", using the existing anchor claim") + ". Undo is available for " + (UndoLifetimeSeconds / 60) + " minutes if no restored block is changed.";
                Log.Out("[CylaLix] base restore player=" + request.PlatformId + " name=" + manifest.Name + " claims=" + targets.Count + " createdClaims=" + createdClaims.Count + " parts=" + placed + " rotation=" + rotation + " y=" + bottomY + " groundSnap=" + createdAnchor);
                return response;
            }
            catch (FormatException) { return FailRestore(response, "Saved base data is corrupt."); }
            catch (Exception ex) { Log.Warning("[CylaLix] BaseSavingManager.Restore: " + ex); return FailRestore(response, "Base spawn failed safely: " + ex.Message); }
            finally { try { if (!string.IsNullOrEmpty(temp) && Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
        }

        /// <summary>
        /// Refuses unless every recorded block still matches its After value. It then unregisters
        /// created claims and writes back the Before blocks in verified batches. The record is kept
        /// after a partial failure, so the call can be retried.
        /// </summary>
        public static BaseSaveUndoResponse Undo(BaseSaveUndoRequest request)
        {
            var response = new BaseSaveUndoResponse();
            try
            {
                EntityPlayer player; PersistentPlayerData owner; int claimSize; string error;
                if (!TryResolvePlayerOwner(request.PlatformId, request.EntityId, out player, out owner, out claimSize, out error)) return FailUndo(response, error);
                // Same key StoreUndo used, so platform ids that differ only in the part before the
                // first underscore share a record.
                string key = UndoKey(request.PlatformId);
                UndoRecord record;
                // Expired records are pruned before the lookup, so an expired restore reads as
                // missing.
                lock (UndoGate) { PruneUndoLocked(); UndoByPlayer.TryGetValue(key, out record); }
                if (record == null) return FailUndo(response, "There is no recent base restore to undo on this server. Undo expires after 15 minutes and is cleared by a server restart.");
                var game = GameManager.Instance;
                var world = game != null ? game.World : null;
                var players = game != null ? (game.GetPersistentPlayerList() ?? game.persistentPlayers) : null;
                if (game == null || world == null || players == null) return FailUndo(response, "The world claim registry is not ready.");
                // Any recorded block that differs from its After value means someone changed the
                // base, and the undo stops before touching anything.
                UndoBlock interfered = record.Blocks.FirstOrDefault(x => !world.GetBlock(x.Position).Equals(x.After));
                if (interfered != null) return FailUndo(response, "Undo stopped safely because the restored base changed at " + interfered.Position.x + "," + interfered.Position.y + "," + interfered.Position.z + ". Remove it manually or ask an admin to inspect.");
                // Skipped on a retry once the claims have already been unregistered.
                if (!record.ClaimsUnregistered)
                {
                    foreach (var center in record.CreatedClaims)
                    {
                        var currentOwner = players.GetLandProtectionBlockOwner(center);
                        // Every created claim must still be standing and still owned by this
                        // player before any claim is removed.
                        if (!IsPhysicalClaim(world, center) || currentOwner == null || !SameOwner(currentOwner, owner))
                            return FailUndo(response, "Undo stopped safely because a recreated land claim changed at " + center.x + "," + center.y + "," + center.z + ".");
                    }
                    // Only the registry entries are removed here; the claim blocks themselves are
                    // reverted by the block batches below.
                    foreach (var center in record.CreatedClaims) players.RemoveLandProtectionBlock(center);
                    // Set before the block writes, so a later retry does not fail the claim check
                    // for claims already gone.
                    record.ClaimsUnregistered = true;
                    V3Compat.SavePersistentPlayerData();
                }
                int restored = 0;
                // Works in batches of at most 2,048 blocks; a batch leaves the record only after
                // the world confirms it.
                while (record.Blocks.Count > 0)
                {
                    var batch = record.Blocks.Take(2048).ToList();
                    var changes = new List<BlockChangeInfo>(batch.Count);
                    foreach (var block in batch)
                    {
                        // Each recorded position is set back to the block it held before the
                        // restore.
                        var change = V3Compat.MakeBlockChange(0, block.Position, block.Before, true, false);
                        if (change == null) return FailUndo(response, "The server could not construct the undo block changes.");
                        changes.Add(change);
                    }
                    game.SetBlocksRPC(changes, owner.PrimaryId);
                    // Any position that did not take its Before value stops the undo, leaving that
                    // batch and later ones in the record for a retry.
                    var rejected = batch.FirstOrDefault(x => !world.GetBlock(x.Position).Equals(x.Before));
                    if (rejected != null) return FailUndo(response, "The world rejected part of the undo near " + rejected.Position.x + "," + rejected.Position.y + "," + rejected.Position.z + ". Ask an admin to inspect before retrying.");
                    record.Blocks.RemoveRange(0, batch.Count);
                    restored += batch.Count;
                }
                // FirstOrDefault yields the zero vector when no created claim block is still
                // standing.
                var lingeringClaim = record.CreatedClaims.FirstOrDefault(x => IsPhysicalClaim(world, x));
                if (!lingeringClaim.Equals(default(Vector3i))) return FailUndo(response, "A recreated land claim could not be removed at " + lingeringClaim.x + "," + lingeringClaim.y + "," + lingeringClaim.z + ".");
                // Removed only after full success; earlier failures keep the record for another
                // try until it expires.
                lock (UndoGate) UndoByPlayer.Remove(key);
                SdtdConsole.Instance.ExecuteSync("saveworld", null);
                response.Ok = true; response.RestoredBlocks = restored; response.RemovedClaims = record.CreatedClaims.Count;
                response.Message = "Undid '" + record.Name + "': restored " + restored.ToString("N0") + " destination block(s) and removed " + record.CreatedClaims.Count + " CylaLix-created land claim(s).";
                Log.Out("[CylaLix] base undo player=" + request.PlatformId + " name=" + record.Name + " blocks=" + restored + " claims=" + record.CreatedClaims.Count);
                return response;
            }
            catch (Exception ex) { Log.Warning("[CylaLix] BaseSavingManager.Undo: " + ex); return FailUndo(response, "Base undo failed safely: " + ex.Message); }
        }

        /// <summary>
        /// Keeps only positions the restore actually changed, copies the claim list, and replaces
        /// the player's previous record.
        /// </summary>
        private static void StoreUndo(string platformId, string name, List<UndoBlock> blocks, List<Vector3i> createdClaims)
        {
            var record = new UndoRecord { Name = name, ExpiresUtc = DateTime.UtcNow.AddSeconds(UndoLifetimeSeconds), Blocks = blocks.Where(x => !x.Before.Equals(x.After)).ToList(), CreatedClaims = createdClaims.ToList() };
            lock (UndoGate) { PruneUndoLocked(); UndoByPlayer[UndoKey(platformId)] = record; }
        }
        /// <summary>
        /// Must be called while holding UndoGate; expired keys are collected into an array first so
        /// the dictionary is not changed while it is being enumerated.
        /// </summary>
        private static void PruneUndoLocked()
        {
            foreach (var dead in UndoByPlayer.Where(x => x.Value.ExpiresUtc <= DateTime.UtcNow).Select(x => x.Key).ToArray()) UndoByPlayer.Remove(dead);
        }
        /// <summary>
        /// Drops everything up to and including the first underscore, e.g. "ABC_123" and "XYZ_123"
        /// both map to "123"; ids without an underscore are used whole after trimming.
        /// </summary>
        private static string UndoKey(string platformId)
        {
            string id = (platformId ?? "").Trim();
            int separator = id.IndexOf('_');
            return separator >= 0 ? id.Substring(separator + 1) : id;
        }

        /// <summary>
        /// Finds the player's claims, picks the one they stand in as anchor, and flood-fills
        /// touching claims outward. The anchor comes first in the returned list.
        /// </summary>
        private static bool TryResolveOwnedComponent(string platformId, int entityId, int maxClaims, out EntityPlayer player, out List<ClaimPart> component, out ClaimPart anchor, out int claimSize, out string error)
        {
            player = null; component = new List<ClaimPart>(); anchor = null; claimSize = 41; error = "";
            PersistentPlayerData owner; if (!TryResolvePlayerOwner(platformId, entityId, out player, out owner, out claimSize, out error)) return false;
            var game = GameManager.Instance; var world = game.World; var players = game.GetPersistentPlayerList() ?? game.persistentPlayers; int radius = (claimSize - 1) / 2;
            // An exception from the validity check counts as inactive claims.
            bool active = false; try { active = world.IsLandProtectionValidForPlayer(owner); } catch { }
            if (!active) { error = "Your land claims are expired or inactive."; return false; }
            var all = new List<ClaimPart>();
            // Each physical claim becomes a footprint of the current claim size around its centre.
            foreach (Vector3i center in LandBlocks(owner).Where(p => IsPhysicalClaim(world, p)))
                all.Add(new ClaimPart { Center = center, MinX = center.x - radius, MaxX = center.x + radius, MinZ = center.z - radius, MaxZ = center.z + radius });
            var pos = player.GetBlockPosition();
            // If the player stands where footprints overlap, the claim with the smallest Manhattan
            // distance to its centre wins.
            anchor = all.Where(c => c.Contains(pos.x, pos.z)).OrderBy(c => Math.Abs(c.Center.x - pos.x) + Math.Abs(c.Center.z - pos.z)).FirstOrDefault();
            if (anchor == null) { error = "Stand inside one of your own active land claims."; return false; }
            // Breadth-first search: each dequeued claim is compared with every claim, so the work
            // grows with the square of the claim count.
            var queue = new Queue<ClaimPart>(); var seen = new HashSet<ClaimPart>();
            queue.Enqueue(anchor); seen.Add(anchor);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue(); component.Add(current);
                foreach (var other in all) if (!seen.Contains(other) && current.Touches(other)) { seen.Add(other); queue.Enqueue(other); }
            }
            // The whole component is built before the limit check, so the message reports its real
            // size.
            if (component.Count > maxClaims) { error = "This connected base uses " + component.Count + " claims; the server limit is " + maxClaims + "."; return false; }
            return true;
        }
        /// <summary>
        /// Finds the online player and their persistent record by platform identity, and reads the
        /// server claim size.
        /// </summary>
        private static bool TryResolvePlayerOwner(string platformId, int entityId, out EntityPlayer player, out PersistentPlayerData owner, out int claimSize, out string error)
        {
            // Claim size starts at 41 and is replaced once the preference is read below.
            owner = null; claimSize = 41; error = ""; string identity = !string.IsNullOrWhiteSpace(platformId) ? platformId : entityId.ToString();
            if (PlayerResolve.Online(identity, out player) == null || player == null) { error = "You must be online in the world to use base saving."; return false; }
            var game = GameManager.Instance; var world = game != null ? game.World : null; var list = game != null ? (game.GetPersistentPlayerList() ?? game.persistentPlayers) : null;
            if (world == null || list == null) { error = "The world claim registry is not ready."; return false; }
            // Values under 3 are raised to 3.
            claimSize = Math.Max(3, GamePrefs.GetInt(EnumGamePrefs.LandClaimSize));
            // Scans every persistent record and stops at the first whose identity matches under
            // SameIdentity.
            foreach (DictionaryEntry entry in AsDictionary(list.Players))
            {
                var candidate = entry.Value as PersistentPlayerData; if (candidate != null && SameIdentity(ReadIdentity(candidate), platformId)) { owner = candidate; break; }
            }
            if (owner == null) { error = "No persistent player record was found for your identity."; return false; }
            return true;
        }
        /// <summary>
        /// Anything that is not an IDictionary becomes an empty table, so loops over it run zero
        /// times.
        /// </summary>
        private static IDictionary AsDictionary(object value) { return value as IDictionary ?? new Hashtable(); }
        /// <summary>
        /// Reads the claim list by member name; a missing member yields nothing, and items that are
        /// not Vector3i are skipped.
        /// </summary>
        private static IEnumerable<Vector3i> LandBlocks(object ppd)
        {
            var raw = V3Compat.GetMember(ppd, "LPBlocks") as IEnumerable; if (raw == null) yield break;
            foreach (object item in raw) if (item is Vector3i) yield return (Vector3i)item;
        }

        /// <summary>
        /// Returns the Y of the natural ground block at x,z, the floor Capture takes under the
        /// player's feet. It tries the engine height map first, then scans down from the surface
        /// for a terrain-shaped block.
        /// </summary>
        private static bool TryGetTerrainSurfaceFloor(World world, int x, int z, out int floorY, out string error)
        {
            floorY = 0; error = "";
            // The whole column from 1 to 252 must be loaded, because the fallback scan may walk
            // that far down.
            if (!AreaLoaded(x, 1, z, x, 252, z))
            {
                error = "The anchor terrain is not loaded. Stand at the destination and try again.";
                return false;
            }
            // Prefer the engine's terrain height map. It avoids probing sparse
            // player buildings before locating the real natural ground.
            int height = 0;
            try
            {
                // Looked up by reflection; a missing method leaves height at 0 and falls through
                // to the block scan.
                var method = world.GetType().GetMethod(
                    "GetTerrainHeight",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(int), typeof(int) }, null);
                var converted = method?.Invoke(world, new object[] { x, z }) as IConvertible;
                if (converted != null) height = converted.ToInt32(CultureInfo.InvariantCulture);
            }
            catch { height = 0; }
            // Fallback: starts at GetHeight, clamped to 1..252 (252 if that call throws), and
            // walks down to the first terrain-shaped block.
            if (height < 1)
            {
                int surface = 252;
                try { surface = Math.Max(1, Math.Min(252, world.GetHeight(x, z))); } catch { }
                height = 0;
                for (int y = surface; y >= 1; y--)
                {
                    if (IsTerrain(world.GetBlock(new Vector3i(x, y, z)))) { height = y; break; }
                }
            }
            // A height of 252 is rejected too, leaving no room above the floor.
            if (height < 1 || height >= 252)
            {
                error = "CylaLix could not find safe terrain beneath the anchor. Move to normal ground and try again.";
                return false;
            }
            floorY = height;
            return true;
        }
        /// <summary>
        /// Any exception while reading the shape counts as not terrain.
        /// </summary>
        private static bool IsTerrain(BlockValue value)
        {
            try { return value.Block != null && value.Block.shape != null && value.Block.shape.IsTerrain(); }
            catch { return false; }
        }

        /// <summary>
        /// Checks every target claim without changing the world: positions, ownership, blocking
        /// blocks, the claim-count limit, and spacing from existing claims. It sets ReuseExisting
        /// on targets the player already owns.
        /// </summary>
        private static bool PreflightAutomaticClaims(PersistentPlayerData owner, List<TargetClaim> targets, int claimSize, out string error)
        {
            error = "";
            var game = GameManager.Instance;
            var world = game != null ? game.World : null;
            var players = game != null ? (game.GetPersistentPlayerList() ?? game.persistentPlayers) : null;
            if (world == null || players == null) { error = "The world claim registry is not ready."; return false; }
            // Two parts rotated onto the same centre would need the same claim twice.
            if (targets.Select(x => x.Position).Distinct().Count() != targets.Count)
            { error = "The saved claim layout contains duplicate positions."; return false; }

            int maxClaims;
            // If the stat cannot be read, the limit falls back to the number of targets (at least
            // 1).
            try { maxClaims = Math.Max(1, GameStats.GetInt(EnumGameStats.LandClaimCount)); }
            catch { maxClaims = Math.Max(1, targets.Count); }
            // Counts every registry entry for the player, including ones with no physical block.
            int ownedBeforeRestore = LandBlocks(owner).Count();
            int claimsToCreate = 0;

            foreach (var target in targets)
            {
                // Claim centres must lie within Y 1..252.
                if (target.Position.y < 1 || target.Position.y > 252)
                { error = "A required land claim would be outside the world at " + target.Position + "."; return false; }
                var existingOwner = players.GetLandProtectionBlockOwner(target.Position);
                if (existingOwner != null)
                {
                    // A claim already owned by this player is reused and is not counted toward new
                    // claims.
                    if (!SameOwner(existingOwner, owner))
                    { error = "Another player owns the required land claim position at " + target.Position.x + "," + target.Position.y + "," + target.Position.z + "."; return false; }
                    target.ReuseExisting = true;
                    continue;
                }
                BlockValue existing = world.GetBlock(target.Position);
                // Air, terrain and terrain decoration may be replaced by a claim block; anything
                // else blocks the position.
                if (!existing.isair)
                {
                    var block = existing.Block;
                    bool terrain = false; try { terrain = block != null && block.shape != null && block.shape.IsTerrain(); } catch { }
                    if (block != null && !terrain && !block.IsTerrainDecoration)
                    { error = "A land claim cannot be created at " + target.Position.x + "," + target.Position.y + "," + target.Position.z + " because " + block.GetBlockName() + " is there."; return false; }
                }
                claimsToCreate++;
            }
            // Example: owning 3 claims, needing 2 new ones, with a limit of 4 fails because 3 + 2
            // > 4.
            if (ownedBeforeRestore + claimsToCreate > maxClaims)
            { error = "Restoring this base needs " + claimsToCreate + " new land claim(s), but you already own " + ownedBeforeRestore + " of the server limit " + maxClaims + ". Remove old claims and try again."; return false; }

            int protectionSize = 0;
            // Extra spacing required from other players' claims; unreadable values count as 0.
            try { protectionSize = Math.Max(0, GamePrefs.GetInt(EnumGamePrefs.LandClaimDeadZone)); } catch { protectionSize = 0; }
            foreach (DictionaryEntry entry in AsDictionary(players.Players))
            {
                var other = entry.Value as PersistentPlayerData;
                if (other == null) continue;
                bool sameOwner = SameOwner(other, owner);
                foreach (Vector3i existing in LandBlocks(other))
                {
                    if (!IsPhysicalClaim(world, existing)) continue;
                    // Claims this player already has at a target position are the reused ones and
                    // are not conflicts.
                    if (sameOwner && targets.Any(x => x.Position.Equals(existing))) continue;
                    foreach (var target in targets)
                    {
                        // With size 41, own claims need centres at least 41 apart on X or Z, which
                        // is edge to edge. Another player's claims need 41 plus the dead zone. A
                        // conflict needs both axes within the zone.
                        int blockZone = (claimSize - 1) + (sameOwner ? 0 : protectionSize);
                        if (Math.Abs(target.Position.x - existing.x) <= blockZone && Math.Abs(target.Position.z - existing.z) <= blockZone)
                        { error = sameOwner ? "One of your existing claims conflicts with the restored layout near " + target.Position.x + "," + target.Position.z + "." : "Another player's land claim is too close to the restored layout near " + target.Position.x + "," + target.Position.z + "."; return false; }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes claim blocks for all non-reused targets in one batch, then confirms each one
        /// stands and belongs to the owner. If the registry did not pick up the owner, it registers
        /// it by reflection. Returns the created positions, or null with an error after rolling
        /// back.
        /// </summary>
        private static List<Vector3i> PlaceAutomaticClaims(PersistentPlayerData owner, int entityId, List<TargetClaim> targets, out string error)
        {
            error = "";
            var game = GameManager.Instance;
            var world = game != null ? game.World : null;
            var players = game != null ? (game.GetPersistentPlayerList() ?? game.persistentPlayers) : null;
            if (world == null || players == null) { error = "The world claim registry is not ready."; return null; }
            BlockValue claimBlock;
            // Tries the first claim block name and falls back to the second if the first cannot be
            // resolved.
            if (!TryResolveBlock("keystoneBlock", out claimBlock) && !TryResolveBlock("landClaimBlock", out claimBlock))
            { error = "The server could not resolve the land claim block type."; return null; }
            var created = new List<Vector3i>();
            var changes = new List<BlockChangeInfo>();
            foreach (var target in targets.Where(x => !x.ReuseExisting))
            {
                var change = V3Compat.MakeBlockChange(0, target.Position, claimBlock, true, false);
                if (change == null) { error = "The server could not construct a land claim block change."; return null; }
                try
                {
                    // Sets the entity that made the change when that field exists; any failure
                    // here is ignored.
                    var entityField = change.GetType().GetField("changedByEntityId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (entityField != null) entityField.SetValue(change, entityId);
                }
                catch { }
                changes.Add(change); created.Add(target.Position);
            }
            try
            {
                // One RPC call for all new claims.
                if (changes.Count > 0) game.SetBlocksRPC(changes, owner.PrimaryId);
                foreach (Vector3i position in created)
                {
                    // A missing claim block after the write means the world refused the change.
                    if (!IsPhysicalClaim(world, position))
                        throw new InvalidOperationException("Land claim placement was rejected at " + position.x + "," + position.y + "," + position.z + ".");
                    var currentOwner = players.GetLandProtectionBlockOwner(position);
                    // No owner registered: set the tile entity's owner and add the registry entry
                    // through reflection, then read the owner back.
                    if (currentOwner == null)
                    {
                        var tileEntity = world.GetTileEntity(position);
                        tileEntity?.GetType().GetMethod("SetOwner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(PlatformUserIdentifierAbs) }, null)?.Invoke(tileEntity, new object[] { owner.PrimaryId });
                        typeof(PersistentPlayerList).GetMethod("PlaceLandProtectionBlock", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Vector3i), typeof(PlatformUserIdentifierAbs) }, null)?.Invoke(players, new object[] { position, owner.PrimaryId });
                        currentOwner = players.GetLandProtectionBlockOwner(position);
                    }
                    if (currentOwner == null || !SameOwner(currentOwner, owner))
                        throw new InvalidOperationException("Land claim ownership could not be registered at " + position.x + "," + position.y + "," + position.z + ".");
                }
                // Claims are saved only after every created claim has been confirmed.
                V3Compat.SavePersistentPlayerData();
                return created;
            }
            catch (Exception ex)
            {
                // Removes every claim placed in this call, both registry entries and blocks,
                // before reporting failure.
                RollbackAutomaticClaims(created);
                // Reflection Invoke wraps exceptions, so the inner message is used when there is
                // one.
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return null;
            }
        }

        /// <summary>
        /// For each position, removes the registry entry and writes air there, then saves player
        /// data. Per-position registry errors are ignored, and any other error is only logged.
        /// </summary>
        private static void RollbackAutomaticClaims(IEnumerable<Vector3i> positions)
        {
            try
            {
                var game = GameManager.Instance;
                var players = game != null ? (game.GetPersistentPlayerList() ?? game.persistentPlayers) : null;
                if (game == null || players == null) return;
                var changes = new List<BlockChangeInfo>();
                foreach (Vector3i position in positions)
                {
                    try { players.RemoveLandProtectionBlock(position); }
                    catch { }
                    var change = V3Compat.MakeBlockChange(0, position, BlockValue.Air, true, false);
                    if (change != null) changes.Add(change);
                }
                if (changes.Count > 0) game.SetBlocksRPC(changes, null);
                V3Compat.SavePersistentPlayerData();
            }
            catch (Exception ex) { Log.Warning("[CylaLix] automatic claim rollback: " + ex.Message); }
        }

        /// <summary>
        /// Same object, or equal PrimaryId values; if reading PrimaryId throws, the readable
        /// identity strings are compared instead.
        /// </summary>
        private static bool SameOwner(PersistentPlayerData left, PersistentPlayerData right)
        {
            if (ReferenceEquals(left, right)) return true;
            try { return left.PrimaryId != null && right.PrimaryId != null && left.PrimaryId.Equals(right.PrimaryId); }
            catch { return SameIdentity(ReadIdentity(left), ReadIdentity(right)); }
        }

        /// <summary>
        /// Tries each public static GetBlockValue overload whose first parameter is a string. It
        /// fills the other parameters with their defaults, false for bools, or a new instance
        /// otherwise. Any exception ends the search with false.
        /// </summary>
        private static bool TryResolveBlock(string name, out BlockValue value)
        {
            value = BlockValue.Air;
            try
            {
                foreach (MethodInfo method in typeof(Block).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(m => m.Name == "GetBlockValue" && m.ReturnType == typeof(BlockValue)))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(string)) continue;
                    var args = new object[parameters.Length];
                    args[0] = name;
                    for (int i = 1; i < parameters.Length; i++)
                        args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                            : parameters[i].ParameterType == typeof(bool) ? (object)false
                            : Activator.CreateInstance(parameters[i].ParameterType);
                    object raw = method.Invoke(null, args);
                    // An unknown name comes back as air, which is not the block asked for.
                    if (raw is BlockValue && ((BlockValue)raw).Block != null && (!((BlockValue)raw).isair || string.Equals(name, "air", StringComparison.OrdinalIgnoreCase)))
                    {
                        value = (BlockValue)raw;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Prefers NativeId over PrimaryId, and the readable form over the combined string; empty
        /// on failure.
        /// </summary>
        private static string ReadIdentity(object ppd)
        {
            try
            {
                var id = V3Compat.GetMember(ppd, "NativeId") as PlatformUserIdentifierAbs ?? V3Compat.GetMember(ppd, "PrimaryId") as PlatformUserIdentifierAbs;
                return id != null ? (id.ReadablePlatformUserIdentifier ?? id.CombinedString ?? "") : "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Blank on either side never matches. Otherwise it compares whole strings, then the parts
        /// after the first underscore, so "ABC_42" and "XYZ_42" match.
        /// </summary>
        private static bool SameIdentity(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            int a = left.IndexOf('_'), b = right.IndexOf('_');
            string right1 = a >= 0 ? left.Substring(a + 1) : left, right2 = b >= 0 ? right.Substring(b + 1) : right;
            return string.Equals(right1, right2, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A position counts as a claim when the block there has a name containing either claim
        /// word, ignoring case.
        /// </summary>
        private static bool IsPhysicalClaim(World world, Vector3i center)
        {
            try { string name = (world.GetBlock(center).Block != null ? world.GetBlock(center).Block.GetBlockName() : "").ToLowerInvariant(); return name.Contains("keystone") || name.Contains("landclaim"); }
            catch { return false; }
        }
        /// <summary>
        /// Samples the near Y layer every 16 blocks in X and Z, plus the far corner at y2. For x
        /// from 0 to 40 it checks x=0, 16 and 32, then (40, y2, z2).
        /// </summary>
        private static bool AreaLoaded(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            var world = GameManager.Instance.World;
            for (int x = x1; x <= x2; x += 16) for (int z = z1; z <= z2; z += 16) if (!world.IsChunkAreaLoaded(x, y1, z)) return false;
            return world.IsChunkAreaLoaded(x2, y2, z2);
        }
        /// <summary>
        /// Keeps solid, non-terrain blocks without tile entities whose type name and block name
        /// match none of the excluded word lists.
        /// </summary>
        private static bool IsSaveable(BlockValue value)
        {
            if (value.isair || value.isWater) return false;
            var block = value.Block; if (block == null || block.HasTileEntity || block.IsTerrainDecoration) return false;
            try { if (block.shape != null && block.shape.IsTerrain()) return false; } catch { }
            string typeName = block.GetType().Name.ToLowerInvariant(); string name = (block.GetBlockName() ?? "").ToLowerInvariant();
            // Substring tests on the lowercase class name; for example "power" matches any class
            // name containing it.
            if (new[] { "plant", "crop", "workstation", "forge", "campfire", "powered", "power", "generator", "battery", "solar", "trap", "turret", "mine", "vending", "collector", "sleeper", "sleepingbag", "liquid" }.Any(typeName.Contains)) return false;
            string[] excludedFamilies = {
                "keystone", "landclaim", "bedroll", "sleepingbag", "workbench", "forge", "campfire", "cementmixer",
                "generator", "batterybank", "solarbank", "turret", "bladeTrap", "darttrap", "electricfence",
                "pressureplate", "tripwire", "crop", "planted", "loot", "securestorage", "writable"
            };
            // Each entry is lowercased before the test, so mixed-case entries still match the
            // lowercase block name.
            if (excludedFamilies.Any(x => name.IndexOf(x.ToLowerInvariant(), StringComparison.Ordinal) >= 0)) return false;
            return true;
        }
        /// <summary>
        /// Walks every prefab cell and counts each saveable block once per world position. Every
        /// other non-air block is turned to air and its world position recorded as excluded. It
        /// then empties tile entities, entities, trigger data and the named volume lists.
        /// </summary>
        private static void Sanitize(Prefab prefab, int worldX, int worldY, int worldZ, HashSet<Vector3i> saved, HashSet<Vector3i> excluded, Dictionary<string, int> blockCounts)
        {
            prefab.bCopyAirBlocks = false;
            for (int x = 0; x < prefab.size.x; x++) for (int y = 0; y < prefab.size.y; y++) for (int z = 0; z < prefab.size.z; z++)
            {
                BlockValue value = prefab.GetBlock(x, y, z); if (value.isair) continue;
                Vector3i world = new Vector3i(worldX + x, worldY + y, worldZ + z);
                if (IsSaveable(value)) { if (saved.Add(world)) { var block = value.Block; string name = block != null ? block.GetBlockName() : "unknown"; int existing; blockCounts[name] = blockCounts.TryGetValue(name, out existing) ? existing + 1 : 1; } }
                else { excluded.Add(world); prefab.SetBlock(x, y, z, BlockValue.Air); }
            }
            try { prefab.tileEntities.Clear(); } catch { }
            try { prefab.entities.Clear(); } catch { }
            try { prefab.triggerData.Clear(); } catch { }
            foreach (var name in new[] { "SleeperVolumes", "SleeperVolumeList", "TeleportVolumeList", "InfoVolumeList", "WallVolumeList", "TriggerVolumeList", "MarkerVolumeList" }) ClearMember(prefab, name);
        }
        /// <summary>
        /// Finds a field or property by name and calls its parameterless Clear if it has one; any
        /// failure is ignored.
        /// </summary>
        private static void ClearMember(object target, string name)
        {
            try
            {
                var type = target.GetType();
                object value = (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as FieldInfo)?.GetValue(target)
                    ?? (type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as PropertyInfo)?.GetValue(target, null);
                object clearable = value;
                clearable?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(clearable, null);
            }
            catch { }
        }
        /// <summary>
        /// Uses the game's own location helper when reflection finds it; otherwise builds a
        /// GameData location for a .tts file under LocalPrefabs.
        /// </summary>
        private static PathAbstractions.AbstractedLocation LocationForNewPrefab(string name)
        {
            try
            {
                var method = typeof(Prefab).GetMethod("LocationForNewPrefab", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null);
                object value = method?.Invoke(null, new object[] { name, null });
                if (value is PathAbstractions.AbstractedLocation) return (PathAbstractions.AbstractedLocation)value;
            }
            catch { }
            string dir = Path.Combine(GameIO.GetUserGameDataDir(), "LocalPrefabs");
            return new PathAbstractions.AbstractedLocation(PathAbstractions.EAbstractedLocationType.GameData, name, Path.Combine(dir, name + ".tts"), null, true, null);
        }
        /// <summary>
        /// leaveOpen keeps the memory stream readable after the archive is disposed, and ToArray
        /// runs after disposal so the finished archive is returned.
        /// </summary>
        private static byte[] BuildBundle(string localDir, BundleManifest manifest)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open()))
                        writer.Write(JsonConvert.SerializeObject(manifest));
                    foreach (var part in manifest.Parts)
                        foreach (string file in Directory.GetFiles(localDir, part.File + ".*"))
                        {
                            string ext = Path.GetExtension(file).ToLowerInvariant();
                            if (ext != ".tts" && ext != ".xml" && ext != ".nim") continue;
                            zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                        }
                }
                return output.ToArray();
            }
        }

        private static void ExtractBundle(byte[] bundle, string destination)
        {
            using (var input = new MemoryStream(bundle, false))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                // The limits are 80 entries, 64 MiB per entry and 128 MiB in total, checked
                // against each entry's stated length and the bytes actually written.
                if (zip.Entries.Count > 80) throw new InvalidDataException("Saved base has too many files");
                long total = 0, written = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    total += entry.Length;
                    if (entry.Length > 64L * 1024 * 1024 || total > 128L * 1024 * 1024) throw new InvalidDataException("Saved base expands beyond the safety limit");
                    // Entry names must be bare file names; any entry with a directory component is
                    // rejected.
                    string name = Path.GetFileName(entry.FullName);
                    if (string.IsNullOrEmpty(name) || !string.Equals(name, entry.FullName, StringComparison.Ordinal)) throw new InvalidDataException("Unsafe bundle entry");
                    string target = Path.Combine(destination, name);
                    // Each copy is capped at 64 MiB or the rest of the 128 MiB total, whichever is
                    // smaller: after 100 MiB written, the cap is 28 MiB.
                    using (var source = entry.Open()) using (var output = File.Create(target)) written += CopyCapped(source, output, Math.Min(64L * 1024 * 1024, 128L * 1024 * 1024 - written));
                }
            }
        }

        /// <summary>
        /// Counts bytes before writing, so the chunk that crosses the limit is never written and an
        /// exception is thrown instead.
        /// </summary>
        private static long CopyCapped(Stream source, Stream output, long limit)
        {
            var buffer = new byte[81920]; long copied = 0; int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                copied += read;
                if (copied > limit) throw new InvalidDataException("Saved base expands beyond the safety limit");
                output.Write(buffer, 0, read);
            }
            return copied;
        }

        /// <summary>
        /// Loads a prefab from its directory and base name; returns null when Load reports failure.
        /// </summary>
        private static Prefab LoadPrefab(string ttsPath)
        {
            string dir = Path.GetDirectoryName(ttsPath) ?? "";
            string name = Path.GetFileNameWithoutExtension(ttsPath);
            var location = new PathAbstractions.AbstractedLocation(PathAbstractions.EAbstractedLocationType.GameData, name, dir, null, name, ".tts", true, null);
            var prefab = new Prefab();
            return prefab.Load(location, true, true, false, false) ? prefab : null;
        }

        /// <summary>
        /// Returns the first problem found where a non-air prefab cell meets a non-air world block:
        /// a claim block, or anything that is not terrain or terrain decoration. Returns an empty
        /// string when clear.
        /// </summary>
        private static string FindCollision(Prefab prefab, Vector3i offset)
        {
            var world = GameManager.Instance.World;
            for (int x = 0; x < prefab.size.x; x++) for (int y = 0; y < prefab.size.y; y++) for (int z = 0; z < prefab.size.z; z++)
            {
                if (prefab.GetBlock(x, y, z).isair) continue;
                Vector3i at = new Vector3i(offset.x + x, offset.y + y, offset.z + z);
                BlockValue existing = world.GetBlock(at); if (existing.isair) continue;
                Block block = existing.Block; if (block == null) continue;
                string name = (block.GetBlockName() ?? "").ToLowerInvariant();
                if (name.Contains("keystone") || name.Contains("landclaim")) return "A destination land claim at " + at.x + "," + at.y + "," + at.z + " conflicts with a saved structural block. Adjust height and try again.";
                bool terrain = false; try { terrain = block.shape != null && block.shape.IsTerrain(); } catch { }
                if (!terrain && !block.IsTerrainDecoration) return "Destination is not clear near " + at.x + "," + at.y + "," + at.z + " (" + block.GetBlockName() + ").";
            }
            return "";
        }

        /// <summary>
        /// Accepts quarter turns or degrees: 90 gives 1, 270 gives 3, -90 gives 3, 180 gives 2. A
        /// value like 5 that is not a multiple of 90 is just taken mod 4 and gives 1.
        /// </summary>
        private static int NormalizeRotation(int value)
        {
            if (Math.Abs(value) > 3 && value % 90 == 0) value /= 90;
            value %= 4;
            return value < 0 ? value + 4 : value;
        }
        /// <summary>
        /// Turns X/Z by quarter turns; at rotation 1, (1,0) becomes (0,1), and (0,1) becomes
        /// (-1,0).
        /// </summary>
        private static void Rotate(int x, int z, int rotation, out int rx, out int rz)
        {
            switch (rotation) { case 1: rx = -z; rz = x; break; case 2: rx = -x; rz = -z; break; case 3: rx = z; rz = -x; break; default: rx = x; rz = z; break; }
        }
        private static string SafeName(string name)
        {
            // Truncates to 32 characters before filtering, so the result can be shorter and may be
            // empty.
            name = (name ?? "").Trim(); if (name.Length > 32) name = name.Substring(0, 32);
            return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        }
        private static string SafeFileBase(string name)
        {
            // Throws instead of cleaning, so a bad part name aborts Restore.
            if (string.IsNullOrWhiteSpace(name) || name.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')) throw new InvalidDataException("Invalid part name");
            return name;
        }
        private static string Sha256(byte[] bytes)
        {
            // 64 lowercase hex characters with no separators.
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Deletes every file for each prefix; errors on one prefix do not stop the rest.
        /// </summary>
        private static void CleanupPrefabs(string dir, IEnumerable<string> prefixes)
        {
            foreach (string prefix in prefixes) try { foreach (string file in Directory.GetFiles(dir, prefix + ".*")) File.Delete(file); } catch { }
        }
        /// <summary>
        /// The three Fail helpers set only Ok and Message and leave any other fields as they are.
        /// </summary>
        private static BaseSaveCaptureResponse FailCapture(BaseSaveCaptureResponse response, string message) { response.Ok = false; response.Message = message; return response; }
        private static BaseSaveRestoreResponse FailRestore(BaseSaveRestoreResponse response, string message) { response.Ok = false; response.Message = message; return response; }
        private static BaseSaveUndoResponse FailUndo(BaseSaveUndoResponse response, string message) { response.Ok = false; response.Message = message; return response; }
    }
}
