using System;

namespace ProjectEeloo
{
    // Scales the Sundial eruption cloud to a given cloud top.
    public static class EelooCloudScale
    {
        // The cloud top every Sundial value below is taken at; the factor is 1 there.
        public const double SundialTopM = 11000.0;

        public const double GridCellM = 460.0;

        // Stem radius: 650 m at grow 0, 900 m at grow 1, linear.
        public const double StemRadiusStartM = 650.0;
        public const double StemRadiusEndM = 900.0;

        public const double BrushToVisible = 1.1;

        public const double HighestGroundM = 600.0;

        public const double MinFullHeightShare = 0.8;
        public const double CapOverStem = 2.0;

        public const double MaxAirburst = 0.25;

        public const double CapLowTopM = 982.0;
        public const double CapHighTopM = 3136.0;

        public const double StemShortTopM = 764.0;
        public const double StemTallTopM = 2864.0;

        // The cap is never drawn wider than this times its top.
        public const double CapRadiusRatio = 1.25;

        // Grown cloud shape, in metres, from its start/end tops and the growth number.
        public static void Cap(double grow,
                               double earlyTopM, double earlyRadiusM,
                               double cloudTopM, double endRadiusM,
                               out double topM, out double radiusM, out double depthM)
        {
            // Starting from the smaller of the two tops means the top only grows with `grow`.
            double start = Math.Min(earlyTopM, cloudTopM);
            topM = start + (cloudTopM - start) * Clamp01(grow);
            // The radius is capped at 1.25 times the current top.
            radiusM = Math.Min(earlyRadiusM + (endRadiusM - earlyRadiusM) * Clamp01(grow),
                               topM * CapRadiusRatio);
            // Depth is the smaller of 55% of the radius and half the top.
            depthM = Math.Min(radiusM * 0.55, topM * 0.5);
        }

        public static double FitGrowth(double capStartM, double capEndM)
        {
            // For example, start 1000 m and end 2000 m give resting 200 and slack 600, so growth
            // 0.33.
            double resting = 1300.0 - BrushToVisible * capStartM;
            double slack = BrushToVisible * (capEndM - capStartM) - 500.0;
            return slack > 0.0 ? Clamp01(resting / slack) : 1.0;
        }

        // The age at which growth reads as `grow`:
        // t = 0.5 - sin(asin(1 - 2*grow)/3).
        public static double AgeAtGrowth(double grow, double growStart, double growSeconds)
        {
            // This inverts the smoothstep 3t^2 - 2t^3. Grow 0 maps to growStart, grow 0.5 to the
            // midpoint, and grow 1 to growStart + growSeconds.
            double signal = 1.0 - 2.0 * Clamp01(grow);
            return growStart + growSeconds * (0.5 - Math.Sin(Math.Asin(signal) / 3.0));
        }

        // 0 short, 1 tall.
        public static double TypeFor(double topM, double shortTopM, double tallTopM)
        {
            // For example, top 1814 m between 764 m and 2864 m gives 0.5.
            return Clamp01((topM - shortTopM) / (tallTopM - shortTopM));
        }

        public static double Factor(double cloudTopM)
        {
            // For example, a 5.5 km top halves every Sundial value.
            return cloudTopM / SundialTopM;
        }

        public static double Scaled(double sundialValue, double cloudTopM)
        {
            return sundialValue * Factor(cloudTopM);
        }

        public static double StemRadius(double grow)
        {
            // For example, grow 0.5 gives 775 m.
            return StemRadiusStartM + (StemRadiusEndM - StemRadiusStartM) * Clamp01(grow);
        }

        // Floored at 2 * StemRadius(grow) so the brush never draws narrower
        // than its stem.
        public static double CapBrushRadius(double startM, double endM, double grow)
        {
            // For example, start 600 m, end 1000 m and grow 0.5 give 880 m, which the stem floor
            // of 1550 m overrides.
            return Math.Max((startM + (endM - startM) * Clamp01(grow)) * BrushToVisible,
                            2.0 * StemRadius(grow));
        }

        // Should the cloud be real at this altitude?
        public static bool Fits(double cloudTopM, double groundAltitudeM, double airburst)
        {
            // All three must hold: a top of at least 2400 m, ground no higher than 600 m, and
            // airburst below 0.25.
            return cloudTopM >= 2400
                && groundAltitudeM <= HighestGroundM
                && airburst < MaxAirburst;
        }

        static double Clamp01(double x) { return Math.Max(0.0, Math.Min(1.0, x)); }
    }
}
