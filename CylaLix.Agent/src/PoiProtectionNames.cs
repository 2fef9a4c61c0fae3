using System;

namespace CylaLix.Agent
{
    /// <summary>
    /// Block names of the placements that POI, claim and reset-region protection guard, and the
    /// item handed back when such a placement is refused.
    /// </summary>
    internal static class PoiProtectionNames
    {
        /// <summary>
        /// The names are compared without regard to case. Land claims go by "landClaimBlock" or
        /// "keystoneBlock" (and their variants), bedrolls by "bedroll" or "sleepingBag" in the
        /// name, and the Bazaar box is exactly "cntRgMarketCrate".
        /// </summary>
        internal static ProtectedPlacementKind Classify(string blockName)
        {
            string name = (blockName ?? "").Trim();
            if (name.Length == 0) return ProtectedPlacementKind.None;
            if (string.Equals(name, "cntRgMarketCrate", StringComparison.OrdinalIgnoreCase)) return ProtectedPlacementKind.Bazaar;
            string lower = name.ToLowerInvariant();
            if (lower.Contains("landclaim") || lower.Contains("keystone")) return ProtectedPlacementKind.LandClaim;
            if (lower.Contains("bedroll") || lower.Contains("sleepingbag")) return ProtectedPlacementKind.Bedroll;
            return ProtectedPlacementKind.None;
        }

        /// <summary>
        /// A placed block is the item it came from, so the block name is the item to return. A
        /// land claim variant returns the plain "landClaimBlock" when the variant has no item of
        /// its own.
        /// </summary>
        internal static string ReturnItemName(string blockName)
        {
            string name = (blockName ?? "").Trim();
            if (name.Length == 0) return "";
            try
            {
                if (ItemClass.GetItemClass(name, true) != null) return name;
            }
            catch { }
            if (Classify(name) == ProtectedPlacementKind.LandClaim) return "landClaimBlock";
            return name;
        }
    }
}
