/*
 * Holds world-protection settings as static volatile fields that other code reads directly. Set
 * replaces them all from one request on the main thread, clamping the numeric values, and
 * StatusLine renders a short summary of them.
 */
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class WorldProtectionConfig
    {
        /// <summary>
        /// Each field is volatile on its own, so a reader on another thread can see some fields
        /// updated and others not while Set's action runs.
        /// </summary>
        public static volatile bool ClaimAutoLockDoors;
        public static volatile bool ClaimAutoLockWorkstations;
        public static volatile bool ClaimAutoLockVehicles;
        public static volatile int PreventFallingBlocks;
        public static volatile bool QuestPoiProtection;
        public static volatile bool AllPoiProtection;
        public static volatile int PoiProtectionRadius;
        public static volatile string PoiLcbMessage = "[F7FE2E]This is a POI - you can't place a land claim here. LCB returned.[-]";
        public static volatile string PoiBedMessage = "[F7FE2E]This is a POI - you can't place a bedroll here. Bedroll returned.[-]";
        public static volatile bool DisableSleeperRespawn;
        public static volatile bool DisableSleepers;
        public static volatile bool DisableSleepersBloodmoonOnly;

        public static bool AnyPoiProtection { get { return QuestPoiProtection || AllPoiProtection; } }
        public static bool AnySleeperControl { get { return DisableSleepers || DisableSleeperRespawn; } }

        /// <summary>
        /// A null request resets everything to the defaults of a new SyncWorldProtectionRequest.
        /// Negative PreventFallingBlocks becomes 0, the radius is clamped to 0..500, and a null or
        /// empty message becomes "", replacing the initial texts.
        /// </summary>
        public static void Set(SyncWorldProtectionRequest r)
        {
            if (r == null) r = new SyncWorldProtectionRequest();
            MainThread.Run(() => {
                ClaimAutoLockDoors = r.ClaimAutoLockDoors;
                ClaimAutoLockWorkstations = r.ClaimAutoLockWorkstations;
                ClaimAutoLockVehicles = r.ClaimAutoLockVehicles;
                int pfb = r.PreventFallingBlocks < 0 ? 0 : r.PreventFallingBlocks;
                PreventFallingBlocks = pfb;
                QuestPoiProtection = r.QuestPoiProtection;
                AllPoiProtection = r.AllPoiProtection;
                PoiProtectionRadius = System.Math.Max(0, System.Math.Min(500, r.PoiProtectionRadius));
                string lcb = string.IsNullOrEmpty(r.PoiLcbMessage) ? "" : r.PoiLcbMessage;
                PoiLcbMessage = lcb;
                string bed = string.IsNullOrEmpty(r.PoiBedMessage) ? "" : r.PoiBedMessage;
                PoiBedMessage = bed;
                DisableSleeperRespawn = r.DisableSleeperRespawn;
                DisableSleepers = r.DisableSleepers;
                DisableSleepersBloodmoonOnly = r.DisableSleepersBloodmoonOnly;
                Log.Out("[CylaLix] WorldProtection cfg: pfb=" + PreventFallingBlocks
                    + " questPoi=" + QuestPoiProtection + " allPoi=" + AllPoiProtection + " poiRadius=" + PoiProtectionRadius
                    + " noRespawn=" + DisableSleeperRespawn + " noSleepers=" + DisableSleepers
                    + " noSleepersBmOnly=" + DisableSleepersBloodmoonOnly);
            });
        }

        public static string StatusLine()
        {
            // Precedence: "all" beats "quest" for POIs, and DisableSleepers beats
            // DisableSleeperRespawn. The bloodmoon-only flag shows only when sleepers are
            // disabled.
            string pfb = PreventFallingBlocks <= 0 ? "off" : ("> " + PreventFallingBlocks);
            string poi = AllPoiProtection ? "all" : (QuestPoiProtection ? "quest" : "off");
            string sleep = DisableSleepers ? (DisableSleepersBloodmoonOnly ? "off(bloodmoon)" : "off(all)") : (DisableSleeperRespawn ? "no-respawn" : "vanilla");
            return "falling-blocks=" + pfb + ", poi-protection=" + poi + " radius=" + PoiProtectionRadius + ", sleepers=" + sleep;
        }
    }
}
