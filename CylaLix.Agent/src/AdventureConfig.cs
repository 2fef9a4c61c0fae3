/*
 * Keeps a shared X/Z rectangle, a height and a teleport delay in volatile static fields. Set
 * rewrites these field by field, so a reader partway through an update can see old and new values
 * mixed.
 */
using System;
using HarmonyLib;

namespace CylaLix.Agent
{
    public static class AdventureConfig
    {
        public static void Set(int xMin, int xMax, int zMin, int zMax, int y, int tpDelaySeconds = 5)
        {
            // Swapping makes Set(10, -5, ...) store XMin = -5 and XMax = 10.
            if (xMax < xMin) { int t = xMax; xMax = xMin; xMin = t; }
            if (zMax < zMin) { int t = zMax; zMax = zMin; zMin = t; }
            XMin = xMin;
            XMax = xMax;
            ZMin = zMin;
            ZMax = zMax;
            Y = Math.Max(1, Math.Min(254, y));
            int delay = tpDelaySeconds > 0 ? tpDelaySeconds : 5;
            TpDelaySeconds = delay;
        }

        public static volatile int XMin = -7000;
        public static volatile int XMax = 7001;
        public static volatile int ZMin = -7000;
        public static volatile int ZMax = 7001;
        public static volatile int Y = 50;
        public static volatile int TpDelaySeconds = 5;
    }
}
