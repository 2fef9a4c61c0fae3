/*
 * JSON wire contracts for an agent, plus chunk-reset helpers. Two journals use one pattern: a
 * batch carries records and a status snapshot, and the reply request acknowledges records by id
 * and fingerprint. Capability strings name optional features, and Current is the set listed as
 * present. Chunk-reset code snaps block rectangles to 16-block chunks and 32-chunk regions. It
 * also checks whether a request's mode fits its scope, tests player positions against online areas
 * and sets time budgets by scope.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    /// <summary>
    /// One journalled event and its fingerprint; the initializers give a new instance non-null
    /// values, and Newtonsoft leaves them in place when a key is absent from the JSON.
    /// </summary>
    public sealed class AuditJournalRecord
    {
        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; } = "";

        [JsonProperty("event")]
        public Envelope Event { get; set; } = new Envelope();
    }

    /// <summary>
    /// Counters reported beside a batch; the running totals are long while the pending and stored
    /// counts are int.
    /// </summary>
    public sealed class AuditJournalStatus
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("pending")]
        public int Pending { get; set; }

        [JsonProperty("stored")]
        public int Stored { get; set; }

        [JsonProperty("bytes")]
        public long Bytes { get; set; }

        [JsonProperty("admissionDrops")]
        public long AdmissionDrops { get; set; }

        [JsonProperty("expired")]
        public long Expired { get; set; }

        [JsonProperty("storageErrors")]
        public long StorageErrors { get; set; }
    }

    /// <summary>
    /// A page of journal records with the status observed alongside them; Records defaults to an
    /// empty array rather than null.
    /// </summary>
    public sealed class AuditJournalBatch
    {
        [JsonProperty("records")]
        public AuditJournalRecord[] Records { get; set; } = Array.Empty<AuditJournalRecord>();

        [JsonProperty("status")]
        public AuditJournalStatus Status { get; set; } = new AuditJournalStatus();
    }

    /// <summary>
    /// Identifies an entry to acknowledge by both an id and a fingerprint.
    /// </summary>
    public sealed class AuditJournalAcknowledgment
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; } = "";
    }

    /// <summary>
    /// Request body carrying acknowledgments; an empty array is the default when none are sent.
    /// </summary>
    public sealed class AuditJournalRequest
    {
        [JsonProperty("acknowledge")]
        public AuditJournalAcknowledgment[] Acknowledge { get; set; }
            = Array.Empty<AuditJournalAcknowledgment>();
    }

    /// <summary>
    /// Snapshot of a blood-moon night's survivors and kill ranking, with separate flags for whether
    /// each part is complete.
    /// </summary>
    public sealed class BloodmoonRewardCheckpoint
    {
        [JsonProperty("nightDay")]
        public int NightDay { get; set; }

        [JsonProperty("worldEpoch")]
        public string WorldEpoch { get; set; } = "";

        [JsonProperty("gameMinute")]
        public long GameMinute { get; set; }

        [JsonProperty("capturedAtUnixMs")]
        public long CapturedAtUnixMs { get; set; }

        [JsonProperty("phase")]
        public string Phase { get; set; } = "";

        [JsonProperty("bootId")]
        public string BootId { get; set; } = "";

        [JsonProperty("survivalComplete")]
        public bool SurvivalComplete { get; set; }

        [JsonProperty("rankingComplete")]
        public bool RankingComplete { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; } = "";

        /// <summary>
        /// Survivors and Ranking default to empty arrays, so a checkpoint with neither part
        /// complete still serialises both keys as lists.
        /// </summary>
        [JsonProperty("survivors")]
        public BloodmoonSurvivor[] Survivors { get; set; }
            = Array.Empty<BloodmoonSurvivor>();

        [JsonProperty("ranking")]
        public BloodmoonKillRank[] Ranking { get; set; }
            = Array.Empty<BloodmoonKillRank>();
    }

    public sealed class BloodmoonSurvivor
    {
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";

        [JsonProperty("name")]
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// One player's kill tally; LastKillSequence is a long alongside the int Kills count.
    /// </summary>
    public sealed class BloodmoonKillRank
    {
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("kills")]
        public int Kills { get; set; }

        [JsonProperty("lastKillSequence")]
        public long LastKillSequence { get; set; }
    }

    /// <summary>
    /// Same shape as the audit journal request, but with its own acknowledgment type.
    /// </summary>
    public sealed class BloodmoonJournalRequest
    {
        [JsonProperty("acknowledge")]
        public BloodmoonCheckpointAck[] Acknowledge { get; set; }
            = Array.Empty<BloodmoonCheckpointAck>();
    }

    public sealed class BloodmoonCheckpointAck
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; } = "";
    }

    /// <summary>
    /// Wraps a checkpoint with the id and fingerprint that a BloodmoonCheckpointAck echoes back.
    /// </summary>
    public sealed class BloodmoonJournalRecord
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; } = "";

        [JsonProperty("checkpoint")]
        public BloodmoonRewardCheckpoint Checkpoint
            { get; set; } = new BloodmoonRewardCheckpoint();
    }

    public sealed class BloodmoonJournalBatch
    {
        [JsonProperty("status")]
        public BloodmoonJournalStatus Status { get; set; }
            = new BloodmoonJournalStatus();

        [JsonProperty("records")]
        public BloodmoonJournalRecord[] Records { get; set; }
            = Array.Empty<BloodmoonJournalRecord>();
    }

    /// <summary>
    /// Carries the same counters as the audit status except Bytes and Expired, plus a nested
    /// observation.
    /// </summary>
    public sealed class BloodmoonJournalStatus
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("pending")]
        public int Pending { get; set; }

        [JsonProperty("stored")]
        public int Stored { get; set; }

        [JsonProperty("admissionDrops")]
        public long AdmissionDrops { get; set; }

        [JsonProperty("storageErrors")]
        public long StorageErrors { get; set; }

        [JsonProperty("observation")]
        public BloodmoonObservationStatus Observation { get; set; }
            = new BloodmoonObservationStatus();
    }

    /// <summary>
    /// Last observed world state; State starts as "waiting_for_world" before anything is seen.
    /// </summary>
    public sealed class BloodmoonObservationStatus
    {
        [JsonProperty("state")]
        public string State { get; set; } = "waiting_for_world";

        /// <summary>
        /// Unlike the checkpoint's WorldEpoch, this has no initializer and stays null until
        /// assigned.
        /// </summary>
        [JsonProperty("worldEpoch")]
        public string WorldEpoch { get; set; }

        [JsonProperty("gameMinute")]
        public long GameMinute { get; set; }

        [JsonProperty("nightDay")]
        public int NightDay { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("observedAtUnixMs")]
        public long ObservedAtUnixMs { get; set; }
    }
    /// <summary>
    /// Capability strings are the agent's only optional-feature contract.  Product code
    /// must key readiness and UI decisions on these values, not on the plugin version.
    /// </summary>
    public static class AgentCapabilities
    {
        public const string NativeReadinessV1 = "native-readiness.v1";
        public const string SupplyRelayReceiptsV1 = "supply-relay-receipts.v1";
        public const string NativeWorldEpochV1 = "native-world-epoch.v1";
        public const string BloodmoonCheckpointV1 = "bloodmoon-checkpoint.v1";
        public const string EventContinuityV1 = "event-continuity.v1";
        public const string AuditJournalV1 = "audit-journal.v1";
        public const string PlayerDataResetV1 = "player-data-reset.v1";
        public const string SafeFileOperationsV1 = "safe-file-operations.v1";
        public const string BeamOperationReceiptsV1 = "beam-operation-receipts.v1";
        public const string ManifestV1 = "capability-manifest.v1";
        public const string SafetyPolicyV1 = "safety-policy.v1";
        public const string SafetyActivityV1 = "safety-activity.v1";
        public const string InventoryBuffEvidenceV1 = "inventory-buff-evidence.v1";
        public const string PlayerProtectionV1 = "player-protection.v1";
        public const string PlayerResetV1 = "player-reset.v1";
        public const string QuestRemoveV1 = "quest-remove.v1";
        public const string PlayerAdminStateV1 = "player-admin-state.v1";
        public const string PlayerSnapshotImportV1 = "player-snapshot-import.v1";
        public const string PlayerSnapshotsV1 = "player-snapshots.v1";
        public const string PlayerSnapshotReceiptsV1 = "player-snapshot-receipts.v1";
        public const string FightArenaResetV1 = "fight-arena-reset.v1";
        public const string FightArenaResetV2 = "fight-arena-reset.v2";
        public const string InventoryLiveWipeV1 = "inventory-live-wipe.v1";
        public const string InventoryLiveSyncV1 = "inventory-live-sync.v1";
        public const string ContainerAuditV1 = "container-audit.v1";
        public const string ItemProvenanceV1 = "item-provenance.v1";
        public const string PublicPlayerCvarsV1 = "public-player-cvars.v1";
        public const string PublicPlayerCvarsV2 = "public-player-cvars.v2";
        public const string PublicPlayerCvarCatalogV1 = "public-player-cvar-catalog.v1";
        public const string PublicPlayerCvarCatalogV2 = "public-player-cvar-catalog.v2";
        public const string QuestSessionsV1 = "quest-sessions.v1";
        public const string ClaimAccessV1 = "claim-access.v1";
        public const string ClaimAccessModeV1 = "claim-access-mode.v1";
        public const string AdvancedClaimsV1 = "advanced-claims.v1";
        public const string ClaimWorldProtectionV1 = "claim-world-protection.v1";
        public const string WorkshopGroundSnapV1 = "workshop-ground-snap.v1";
        public const string WorkshopChunkLoadV1 = "workshop-chunk-load.v1";
        public const string CombatEvidenceV1 = "combat-evidence.v1";
        public const string RaidEnforcementV1 = "raid-enforcement.v1";
        public const string XuiStudioV1 = "xui-studio.v1";
        public const string XuiWalletV1 = "xui-wallet.v1";
        public const string AiKnowledgeV1 = "ai-knowledge.v1";
        public const string MapTerrainV1 = "map-terrain.v1";
        public const string PrefabPreviewV1 = "prefab-preview.v1";
        public const string PrefabPlacementV2 = "prefab-placement.v2";
        public const string PoiVoxelPreviewV1 = "poi-voxel-preview.v1";
        public const string PoiVoxelPreviewV2 = "poi-voxel-preview.v2";
        public const string PoiVoxelPreviewV3 = "poi-voxel-preview.v3";
        public const string PoiResetV1 = "poi-reset.v1";
        public const string NativeChunkResetV1 = "native-chunk-reset.v1";
        public const string LiveChunkResetV1 = "live-chunk-reset.v1";
        public const string ClaimRetirementV1 = "claim-retirement.v1";
        public const string PlayerClusterAdmissionV1 = "player-cluster-admission.v1";
        public const string PartyQuickJoinV1 = "party-quick-join.v1";
        public const string TeleportPolicyV1 = "teleport-policy.v1";

        /// <summary>
        /// Constants declared above appear here only when listed; eleven do not, including
        /// NativeReadinessV1, AuditJournalV1, BloodmoonCheckpointV1, FightArenaResetV1 and
        /// ClaimWorldProtectionV1. Both versions of the public cvar strings are listed, but only V2
        /// of the fight-arena reset.
        /// </summary>
        public static readonly string[] Current =
        {
            EventContinuityV1, SafeFileOperationsV1, PlayerDataResetV1,
            BeamOperationReceiptsV1, ManifestV1, SafetyPolicyV1, SafetyActivityV1,
            InventoryBuffEvidenceV1, PlayerProtectionV1, PlayerResetV1,
            QuestRemoveV1, PlayerAdminStateV1, PlayerSnapshotsV1,
            PlayerSnapshotReceiptsV1,
            PlayerSnapshotImportV1, FightArenaResetV2, InventoryLiveWipeV1,
            InventoryLiveSyncV1,
            PublicPlayerCvarsV1, PublicPlayerCvarsV2,
            PublicPlayerCvarCatalogV1, PublicPlayerCvarCatalogV2,
            ClaimAccessV1, ClaimAccessModeV1, AdvancedClaimsV1,
            QuestSessionsV1, WorkshopGroundSnapV1, WorkshopChunkLoadV1,
            XuiStudioV1, XuiWalletV1,
            AiKnowledgeV1, MapTerrainV1, PrefabPreviewV1, PrefabPlacementV2,
            PoiVoxelPreviewV1, PoiVoxelPreviewV2, PoiVoxelPreviewV3, PoiResetV1,
            NativeChunkResetV1, LiveChunkResetV1, ClaimRetirementV1,
            PlayerClusterAdmissionV1, PartyQuickJoinV1, TeleportPolicyV1
        };
    }

    /// <summary>
    /// Converts block coordinates into whole 16-block chunks and 32-chunk regions, using floor
    /// division so negative coordinates round toward negative infinity.
    /// </summary>
    public static class ChunkResetGeometry
    {
        /// <summary>
        /// Result of Create: a block rectangle widened to chunk edges, the inclusive chunk range,
        /// its chunk count and the inclusive region range.
        /// </summary>
        public sealed class Plan
        {
            public int X1 { get; set; }
            public int Z1 { get; set; }
            public int X2 { get; set; }
            public int Z2 { get; set; }
            public int ChunkMinX { get; set; }
            public int ChunkMinZ { get; set; }
            public int ChunkMaxX { get; set; }
            public int ChunkMaxZ { get; set; }
            public long ChunkCount { get; set; }
            public int RegionMinX { get; set; }
            public int RegionMinZ { get; set; }
            public int RegionMaxX { get; set; }
            public int RegionMaxZ { get; set; }

            /// <summary>
            /// Inclusive overlap test against another rectangle whose corners may come in any
            /// order; it assumes X1&lt;=X2 and Z1&lt;=Z2, which Create guarantees.
            /// </summary>
            public bool Intersects(int x1, int z1, int x2, int z2)
            {
                return X1 <= Math.Max(x1, x2) && X2 >= Math.Min(x1, x2) &&
                       Z1 <= Math.Max(z1, z2) && Z2 >= Math.Min(z1, z2);
            }
        }

        /// <summary>
        /// Sorts the corners so input order does not matter, then snaps outward to whole chunks.
        /// Example: (-5,10) to (20,40) gives chunks X -1..1 and Z 0..2, block bounds X -16..31 and
        /// Z 0..47, ChunkCount 9, regions X -1..0 and Z 0..0.
        /// </summary>
        public static Plan Create(int inputX1, int inputZ1, int inputX2, int inputZ2)
        {
            int originalX1 = Math.Min(inputX1, inputX2);
            int originalZ1 = Math.Min(inputZ1, inputZ2);
            int originalX2 = Math.Max(inputX1, inputX2);
            int originalZ2 = Math.Max(inputZ1, inputZ2);
            // Floor division is needed here: plain C# division would map block -5 to chunk 0
            // instead of -1 and miss the chunk that holds it.
            int chunkMinX = FloorDiv(originalX1, 16);
            int chunkMinZ = FloorDiv(originalZ1, 16);
            int chunkMaxX = FloorDiv(originalX2, 16);
            int chunkMaxZ = FloorDiv(originalZ2, 16);
            return new Plan
            {
                X1 = chunkMinX * 16,
                Z1 = chunkMinZ * 16,
                X2 = checked(chunkMaxX * 16 + 15),
                Z2 = checked(chunkMaxZ * 16 + 15),
                ChunkMinX = chunkMinX,
                ChunkMinZ = chunkMinZ,
                ChunkMaxX = chunkMaxX,
                ChunkMaxZ = chunkMaxZ,
                ChunkCount = (long)(chunkMaxX - chunkMinX + 1) *
                              (chunkMaxZ - chunkMinZ + 1),
                RegionMinX = FloorDiv(chunkMinX, 32),
                RegionMinZ = FloorDiv(chunkMinZ, 32),
                RegionMaxX = FloorDiv(chunkMaxX, 32),
                RegionMaxZ = FloorDiv(chunkMaxZ, 32)
            };
        }

        /// <summary>
        /// C# integer division truncates toward zero, so the quotient is lowered by one when there
        /// is a remainder and it differs in sign from the divisor. Example: -5/16 gives 0 with
        /// remainder -5, which is adjusted to -1; -16/16 has no remainder and stays -1. A zero
        /// divisor throws DivideByZeroException.
        /// </summary>
        public static int FloorDiv(int value, int divisor)
        {
            int quotient = value / divisor;
            int remainder = value % divisor;
            if (((remainder != 0) && ((remainder < 0) != (divisor < 0))))
                quotient--;
            return quotient;
        }
    }

    /// <summary>
    /// Decides whether a chunk reset request may run online or needs maintenance, and which player
    /// positions an online reset affects.
    /// </summary>
    public static class ChunkResetMode
    {
        public const string Maintenance = "maintenance";
        public const string Online = "online";

        /// <summary>
        /// Margin of one chunk's width added around an online reset area when testing player
        /// positions.
        /// </summary>
        public const int OnlinePlayerHaloBlocks = 16;

        /// <summary>
        /// Mode is compared ordinally and case-sensitively, so "Online" or a null Mode is not
        /// online, while Scope checks below ignore case.
        /// </summary>
        public static bool IsOnline(ChunkResetRequest request)
        {
            return String.Equals(request.Mode, Online, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null when the request is acceptable and an error message otherwise. Maintenance
        /// accepts any scope and retirement fields, and only online requests get the extra checks.
        /// </summary>
        public static string Validate(ChunkResetRequest request)
        {
            if (!String.Equals(request.Mode, Maintenance, StringComparison.Ordinal) &&
                !IsOnline(request))
            {
                return "Unknown chunk reset mode. Choose maintenance or online.";
            }
            if (!IsOnline(request))
                return null;
            // Whole-map supersession is deliberately outside this mode: that remains maintenance.
            if (!String.Equals(request.Scope, "area", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(request.Scope, "saved_regions", StringComparison.OrdinalIgnoreCase))
            {
                return "Online resets support a bounded area or selected saved zones. " +
                    "Whole-map resets require maintenance.";
            }
            // Setting any retirement coordinate, or a claim id that is not blank, forces
            // maintenance; a whitespace-only id counts as absent.
            if (request.RetirementClaimX != null || request.RetirementClaimY != null ||
                request.RetirementClaimZ != null ||
                !String.IsNullOrWhiteSpace(request.RetirementProtectionClaimId))
            {
                return "Base retirement requires maintenance mode.";
            }
            return null;
        }

        /// <summary>
        /// False whenever the request is not online. For saved_regions each area is snapped to
        /// chunks, null entries are skipped, and a null Areas list counts as empty. Every other
        /// scope uses the request's own corners.
        /// </summary>
        public static bool PlayerInOnlineArea(ChunkResetRequest request, double x, double z)
        {
            if (!IsOnline(request))
                return false;
            if (String.Equals(request.Scope, "saved_regions", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var area in request.Areas ?? Array.Empty<ResetRegionDefinition>())
                {
                    if (area != null && ContainsWithHalo(
                            ChunkResetGeometry.Create(area.X1, area.Z1, area.X2, area.Z2), x, z))
                        return true;
                }
                return false;
            }
            // Example: corners (0,0) to (10,10) snap to blocks 0..15, and the halo widens this to
            // -16..31 on both axes.
            var geometry = ChunkResetGeometry.Create(request.X1, request.Z1,
                request.X2, request.Z2);
            return ContainsWithHalo(geometry, x, z);
        }

        /// <summary>
        /// Inclusive comparison of raw double positions against integer block bounds; with bounds
        /// -16..31, x=31.0 is inside and x=31.5 is outside.
        /// </summary>
        private static bool ContainsWithHalo(ChunkResetGeometry.Plan geometry, double x, double z)
        {
            return x >= geometry.X1 - OnlinePlayerHaloBlocks &&
                   x <= geometry.X2 + OnlinePlayerHaloBlocks &&
                   z >= geometry.Z1 - OnlinePlayerHaloBlocks &&
                   z <= geometry.Z2 + OnlinePlayerHaloBlocks;
        }
    }

    /// <summary>
    /// Time limits for chunk resets, keyed by scope names compared case-insensitively.
    /// </summary>
    public static class ChunkResetTiming
    {
        /// <summary>
        /// "entire_map" gets 25 minutes and "saved_regions" 20; any other value, including null and
        /// "area", gets 5.
        /// </summary>
        public static TimeSpan OperationBudget(string scope)
        {
            return TimeSpan.FromMinutes(String.Equals(
                scope, "entire_map", StringComparison.OrdinalIgnoreCase) ? 25 :
                String.Equals(scope, "saved_regions", StringComparison.OrdinalIgnoreCase) ? 20 : 5);
        }

        /// <summary>
        /// Adds one minute to the operation budget, giving 26, 21 or 6 minutes.
        /// </summary>
        public static TimeSpan ResponseTimeout(string scope)
        {
            return OperationBudget(scope) + TimeSpan.FromMinutes(1);
        }
    }
}
