using System;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// The saved reset regions from the command policy sync. Land claims and bedrolls may not be
    /// placed inside an enabled region, since the region is reset on a schedule.
    /// </summary>
    internal static class ResetRegionPolicy
    {
        private static volatile ResetRegionDefinition[] _regions = Array.Empty<ResetRegionDefinition>();

        /// <summary>
        /// Replaces the whole list. Null entries and disabled regions are dropped; a null list
        /// clears it.
        /// </summary>
        internal static void Set(ResetRegionDefinition[] regions)
        {
            _regions = (regions ?? Array.Empty<ResetRegionDefinition>()).Where(r => r != null && r.Enabled).ToArray();
            Log.Out("[CylaLix] Reset regions: " + _regions.Length + " enabled");
        }

        internal static ResetRegionDefinition[] Regions { get { return _regions; } }

        /// <summary>
        /// Bounds are inclusive and the corners may come in either order. The first region that
        /// contains (x, z) names the refusal.
        /// </summary>
        internal static bool BlocksClaimOrBed(int x, int z, out string regionName)
        {
            regionName = "";
            foreach (var region in _regions)
            {
                if (region == null || !region.Enabled) continue;
                if (x < Math.Min(region.X1, region.X2) || x > Math.Max(region.X1, region.X2)) continue;
                if (z < Math.Min(region.Z1, region.Z2) || z > Math.Max(region.Z1, region.Z2)) continue;
                regionName = !string.IsNullOrWhiteSpace(region.Name) ? region.Name : (!string.IsNullOrWhiteSpace(region.Id) ? region.Id : "reset region");
                return true;
            }
            return false;
        }
    }
}
