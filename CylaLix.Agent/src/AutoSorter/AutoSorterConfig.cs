using System;
using Newtonsoft.Json;

namespace AutoSorter
{
    /// <summary>
    /// Settings of the built-in auto sorter, stored as AutoSorter.json in the mod folder. The
    /// defaults match the panel's sync_vehicle_cleanup defaults, with the sorter off.
    /// </summary>
    internal sealed class AutoSorterConfig
    {
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("horizontalRange")] public int HorizontalRange { get; set; } = 20;
        /// <summary>A negative vertical range means the whole column; Normalize keeps it as -1.</summary>
        [JsonProperty("verticalRange")] public int VerticalRange { get; set; } = 20;
        [JsonProperty("preventCrossClaimTransfers")] public bool PreventCrossClaimTransfers { get; set; } = true;
        [JsonProperty("requireOwnerOrMutualAlly")] public bool RequireOwnerOrMutualAlly { get; set; } = true;
        [JsonProperty("strictLockMatching")] public bool StrictLockMatching { get; set; } = true;
        [JsonProperty("containersPerFrame")] public int ContainersPerFrame { get; set; } = 24;
        [JsonProperty("notifyPlayer")] public bool NotifyPlayer { get; set; } = true;
        [JsonProperty("debugLogging")] public bool DebugLogging { get; set; }

        internal const int MaxHorizontalRange = 64;
        internal const int MaxVerticalRange = 253;
        internal const int MaxContainersPerFrame = 256;

        /// <summary>
        /// Clamps the horizontal range to 0..64 blocks, the vertical range to 0..253 (or -1 for
        /// no limit) and the containers handled per frame to 1..256.
        /// </summary>
        internal void Normalize()
        {
            HorizontalRange = Math.Max(0, Math.Min(MaxHorizontalRange, HorizontalRange));
            VerticalRange = VerticalRange < 0 ? -1 : Math.Min(MaxVerticalRange, VerticalRange);
            ContainersPerFrame = Math.Max(1, Math.Min(MaxContainersPerFrame, ContainersPerFrame));
        }
    }
}
