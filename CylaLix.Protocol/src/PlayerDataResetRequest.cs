/*
 * Plain property bags with no JsonProperty attributes: a player-data reset request and response
 * tracked by an operation id, and a readiness report on world state, placement hooks, protection
 * hook counts and which owner holds each command. Their string and array properties start
 * non-null.
 */
namespace CylaLix.Protocol
{
    public sealed class PlayerDataResetRequest
    {
        public string Action { get; set; } = "status";
        public string OperationId { get; set; } = "";
    }

    public sealed class PlayerDataResetResponse
    {
        public bool Maintenance { get; set; }
        public string OperationId { get; set; } = "";
        public string State { get; set; } = "";
        public string Error { get; set; } = "";
        /// <summary>
        /// Nullable, so an unset reset time stays null rather than becoming DateTime.MinValue.
        /// </summary>
        public System.DateTime? ResetAtUtc { get; set; }
    }

    public sealed class NativeReadinessResponse
    {
        public bool Ok { get; set; }
        public string LoadedModuleId { get; set; } = "";
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public System.DateTime ObservedAtUtc { get; set; }
        public bool WorldReady { get; set; }
        public bool PlacementPrefixInstalled { get; set; }
        public bool PlacementPostfixInstalled { get; set; }
        public bool PlacementCircuitDisabled { get; set; }
        public int PlacementFailureStreak { get; set; }
        public bool FullProtectionReady { get; set; }
        /// <summary>
        /// The report carries expected and observed hook counts side by side; nothing in this class
        /// keeps them consistent with FullProtectionReady.
        /// </summary>
        public int ExpectedProtectionHooks { get; set; }
        public int ObservedProtectionHooks { get; set; }
        public bool PrismaDeferred { get; set; }
        public bool PrismaConfigured { get; set; }
        public bool CommandRegistryAvailable { get; set; }
        /// <summary>
        /// Starts as an empty array so a new report never holds a null list.
        /// </summary>
        public NativeCommandOwner[] CommandOwners { get; set; } =
            System.Array.Empty<NativeCommandOwner>();
    }

    public sealed class NativeCommandOwner
    {
        public string Command { get; set; } = "";
        /// <summary>
        /// Defaults to "missing", so an entry whose owner is never set reads as missing rather than
        /// empty.
        /// </summary>
        public string Owner { get; set; } = "missing";
    }
}
