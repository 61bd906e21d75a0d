using System;

namespace ProjectEeloo
{
    /// <summary>
    /// What the exhaust trail looks like; none of it touches Unity.
    /// </summary>
    public static class EelooTrailLook
    {
        /// <summary>
        /// The trail's width where it starts, metres.
        /// </summary>
        public const double NozzleWidthM = 5.0;

        /// <summary>
        /// The width the trail grows out to, metres.
        /// </summary>
        public const double SpreadWidthM = 70.0;

        /// <summary>
        /// The trail's width at an age: it grows with the square root of
        /// its age out to 300 seconds, from NozzleWidthM to SpreadWidthM.
        /// </summary>
        public static double WidthM(double ageSeconds)
        {
            // At 75 s, t = 0.25 and its root is 0.5, so the width is 5 + 65 × 0.5 = 37.5 m. From
            // 300 s on it stays 70 m.
            double t = Math.Max(0.0, Math.Min(1.0, ageSeconds / 300.0));
            return NozzleWidthM + (SpreadWidthM - NozzleWidthM) * Math.Sqrt(t);
        }

        /// <summary>
        /// The trail's greatest opacity.
        /// </summary>
        public const double PeakAlpha = 0.32;

        /// <summary>
        /// How long the trail takes to fade in after it is laid down, seconds.
        /// </summary>
        public const double FadeInSeconds = 0.6;

        /// <summary>
        /// The e-folding time of the trail's visible fade, seconds.
        /// </summary>
        public const double VisualDecaySeconds = 100.0;

        /// <summary>
        /// The trail's opacity at an age: a fade-in, an exponential fade,
        /// and a linear taper to nothing at 300 seconds.
        /// </summary>
        public static double Alpha(double ageSeconds)
        {
            double t = Math.Max(0.0, ageSeconds);
            // The opacity peaks near 0.6 s at about 0.318. At 100 s it is 0.32 × e^-1 × 2/3 ≈
            // 0.078, and from 300 s on it is 0.
            double fadeIn = Math.Min(1.0, t / FadeInSeconds);
            double ageFade = Math.Max(0.0, 1.0 - t / 300.0);
            return PeakAlpha * fadeIn * Math.Exp(-t / VisualDecaySeconds) * ageFade;
        }

        /// <summary>
        /// The trail's colour at an age, from 0.86 0.82 0.72 when laid to
        /// 0.62 0.68 0.76 at 60 seconds and after.
        /// </summary>
        /// <param name="ageSeconds">Time since the trail was laid.</param>
        /// <param name="r">Red component, 0..1.</param>
        /// <param name="g">Green component, 0..1.</param>
        /// <param name="b">Blue component, 0..1.</param>
        public static void Colour(double ageSeconds, out double r, out double g, out double b)
        {
            const double shiftSeconds = 60.0;
            const double startR = 0.86, startG = 0.82, startB = 0.72;
            // the colour at 60 seconds
            const double endR = 0.62, endG = 0.68, endB = 0.76;
            // Halfway, at 30 s, the colour is 0.74 0.75 0.74. Negative ages give the starting
            // colour.
            double t = Math.Max(0.0, Math.Min(1.0, ageSeconds / shiftSeconds));
            r = startR + (endR - startR) * t;
            g = startG + (endG - startG) * t;
            b = startB + (endB - startB) * t;
        }
    }
}
