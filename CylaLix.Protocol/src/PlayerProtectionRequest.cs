/*
 * Newtonsoft.Json shape for syncing new-player protection: a mode, a staff override level and a
 * list of leases, each tied to a platform id with an expiry.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol
{
    public sealed class PlayerProtectionLeaseWire
    {
        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = "";

        /// <summary>
        /// Milliseconds since the Unix epoch; 0 when the field is omitted.
        /// </summary>
        [JsonProperty("expiresUnixMs")]
        public long ExpiresUnixMs { get; set; }
    }

    public sealed class SyncPlayerProtectionRequest
    {
        [JsonProperty("newPlayerMode")]
        public string NewPlayerMode { get; set; } = "off";

        [JsonProperty("staffOverridePermissionLevel")]
        public int StaffOverridePermissionLevel { get; set; } = 100;

        [JsonProperty("leases")]
        public PlayerProtectionLeaseWire[] Leases { get; set; } =
            Array.Empty<PlayerProtectionLeaseWire>();
    }
}
