using System;

namespace ProjectEeloo
{
    /// <summary>
    /// What the shock vapour looks like; none of it touches Unity.
    /// </summary>
    public static class EelooShockLook
    {
        /// <summary>
        /// Air thinner than this (kg/m3) never fogs.
        /// </summary>
        public const double MinDensity = 0.05;

        /// <summary>
        /// Density at which the fog has filled in full (kg/m3).
        /// </summary>
        public const double FullVapourDensity = 0.8;

        /// <summary>The Mach number at which the vapour cone starts to form.</summary>
        public const double ConeStartMach = 0.92;

        /// <summary>The Mach number at which the vapour cone has formed in full.</summary>
        public const double ConeFullMach = 0.99;

        /// <summary>The Mach number at which the vapour cone starts to fade.</summary>
        public const double ConeFadeMach = 1.04;

        /// <summary>The Mach number at which the vapour cone is gone.</summary>
        public const double ConeEndMach = 1.12;

        /// <summary>How long a shock ring takes to spread out, seconds.</summary>
        public const double RingSeconds = 1.2;

        /// <summary>A shock ring's starting radius, metres.</summary>
        public const double RingStartM = 1.5;

        /// <summary>A shock ring's final radius, metres.</summary>
        public const double RingEndM = 45.0;

        /// <summary>How long a shock wave lasts, seconds.</summary>
        public const double WaveSeconds = 1.5;

        /// <summary>The vapour is drawn out to this distance from the camera, metres.</summary>
        public const double VapourSeenToM = 4000.0;

        /// <summary>How many stacked shells the vapour field has.</summary>
        public const int Layers = 8;

        /// <summary>True if the vapour is drawn at this distance from the camera.</summary>
        public static bool VapourVisibleFrom(double distanceM)
        {
            return distanceM >= 0.0 && distanceM <= VapourSeenToM;
        }

        /// <summary>
        /// Opacity of the fog around the airframe: it
        /// builds up between ConeStartMach and ConeFullMach, fades between
        /// ConeFadeMach and ConeEndMach, and scales with the air's density.
        /// </summary>
        /// <param name="mach">True airspeed over the local sound speed.</param>
        /// <param name="airDensity">kg/m3.</param>
        public static double VapourStrength(double mach, double airDensity)
        {
            // At Mach 0.955 the build-up is halfway (0.5). From 0.99 to 1.04 it is 1, and at 1.12
            // and above it is 0.
            double v = Smooth((mach - ConeStartMach) / (ConeFullMach - ConeStartMach))
                * (1.0 - Smooth((mach - ConeFadeMach) / (ConeEndMach - ConeFadeMach)));
            // At 0.425 kg/m3 this is 0.375 / 0.75 = 0.5. Sea-level air of 1.225 gives full
            // strength.
            double d = Clamp((airDensity - MinDensity) / (FullVapourDensity - MinDensity));
            return v * d;
        }

        /// <summary>
        /// Half of the Mach cone angle, being asin(1/M).
        /// </summary>
        public static double ConeHalfAngleDeg(double mach)
        {
            // The Mach floor keeps 1/M below 1 for Asin. At or under Mach 1.02 the angle is 78.6
            // degrees; at Mach 2 it is 30.
            return Math.Asin(1.0 / Math.Max(mach, 1.02)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// A shell's opacity for a depth of vapour, seen at cosView to its
        /// surface: the more grazing the view, the longer the path through
        /// it.
        /// </summary>
        public static double ShellAlpha(double depth, double cosView)
        {
            // The cosine floor of 0.12 caps the path at about 8.3 times the depth, and Abs makes
            // both sides of a shell alike. Head-on with depth 0.5, the alpha is 1 - e^-0.5 ≈ 0.39.
            return 1.0 - Math.Exp(-Math.Max(0.0, depth) / Math.Max(Math.Abs(cosView), 0.12));
        }

        /// <summary>
        /// How brightly the vapour is lit, 0.15..1, from the cosine of the
        /// sun's height above the horizon.
        /// </summary>
        public static double Daylight(double sunUpCos)
        {
            // A cosine of -0.15 or below gives 0.15, and 0.3 or above gives 1.
            return 0.15 + 0.85 * Smooth((sunUpCos + 0.15) / 0.45);
        }

        /// <summary>
        /// Where a point arcM along a curve of radius radiusM lies: how far
        /// along the tangent and how far it has dropped below it.
        /// </summary>
        public static void OnCurve(double arcM, double radiusM, out double alongM, out double dropM)
        {
            // radiusM must not be zero. These are the first terms of the series for r·sin θ and
            // -r·(1 - cos θ), so they hold for small angles and drift as arcM nears radiusM.
            double angle = arcM / radiusM;
            double angleSq = angle * angle;
            alongM = arcM * (1.0 - angleSq / 6.0 * (1.0 - angleSq / 20.0));
            dropM = -0.5 * arcM * angle * (1.0 - angleSq / 12.0);
        }

        /// <summary>A shock ring's radius at an age, easing out from RingStartM to RingEndM.</summary>
        public static double RingRadiusM(double age)
        {
            // At an age of 0.6 s, left is 0.5 and the radius is 1.5 + 43.5 × 0.75 ≈ 34.1 m.
            // Negative ages stay at 1.5 m.
            double left = 1.0 - Clamp(age / RingSeconds);
            return RingStartM + (RingEndM - RingStartM) * (1.0 - left * left);
        }

        /// <summary>A fade from 1 to 0 over a lifetime, quadratic.</summary>
        public static double Fade(double age, double life)
        {
            double left = 1.0 - Clamp(age / life);
            return left * left;
        }

        static double Clamp(double x)
        {
            // A NaN input gives 0.
            return x > 0.0 ? Math.Min(1.0, x) : 0.0;
        }

        static double Smooth(double x)
        {
            double u = Clamp(x);
            return u * u * (3.0 - 2.0 * u);
        }
    }
}
