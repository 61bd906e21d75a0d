using System;

namespace ProjectEeloo
{
    // Pure numeric helpers for radiation exposure.
    public static class EelooRadiation
    {
        // Dose rate at a distance, scaled from a 600 MW reference; distances
        // under one metre count as one metre.
        public static double DoseRate(double powerMW, double distanceM)
        {
            // Inverse square from 13600 at 1 m and 600 MW. For example, 600 MW at 10 m gives 136,
            // and 300 MW at 0.5 m gives 6800.
            return EelooConstants.DoseK * (powerMW / EelooConstants.ReactorMaxMW)
                / Math.Max(distanceM * distanceM, 1.0);
        }

        // Exposure one frame can be charged for: none of it after `expiresUT`.
        public static double ExposureSeconds(double now, double dt, double expiresUT)
        {
            // For example, now 100, dt 0.5 and expiry 99.8 give 0.3 s. An expiry before the frame
            // began gives 0.
            return Math.Max(0, Math.Min(now, expiresUT) - (now - dt));
        }

        // Positive values pass through, zero becomes -1, and negative values
        // return null for "leave the caller's value alone".
        public static double? RespawnPeriod(double partRespawnTime)
        {
            // NaN fails both tests and also returns null.
            return partRespawnTime > 0 ? partRespawnTime : partRespawnTime == 0 ? (double?) -1.0 : null;
        }

        // Thresholds at 0.1, 1 and 6 Sv; a threshold counts once, crossed upward.
        public enum Threshold { None, Warn1, Warn2, Lethal }

        public static Threshold Crossed(double before, double after)
        {
            // Thresholds are checked highest first, so a jump from 0 to 7 Sv reports only Lethal.
            if (before < EelooConstants.DoseLethal && after >= EelooConstants.DoseLethal) return Threshold.Lethal;
            if (before < EelooConstants.DoseWarn2 && after >= EelooConstants.DoseWarn2) return Threshold.Warn2;
            if (before < EelooConstants.DoseWarn1 && after >= EelooConstants.DoseWarn1) return Threshold.Warn1;
            return Threshold.None;
        }
    }
}
