using System;

namespace ProjectEeloo
{
    // How far a burst reaches and how much smoke it puffs when others are
    // already smoking.
    public static class EelooBlastRule
    {
        const double FullSmokeBursts = 2.5;

        // The floor: a fresh puff never drops below a quarter.
        const double LeastSmokeShare = 0.25;

        // Clamped to 500 m .. 5 km.
        public static double Radius(double settingM)
        {
            return Math.Max(EelooConstants.DamageRadiusMinM, Math.Min(EelooConstants.DamageRadiusMaxM, settingM));
        }

        public static double SmokeShare(int alreadySmoking)
        {
            // This is 2.5 / (n + 1) clamped to 0.25..1. So 0 or 1 smoking gives 1, 2 gives 0.83, 4
            // gives 0.5, and 9 or more gives 0.25. Negative counts are treated as zero.
            return Math.Max(LeastSmokeShare,
                            Math.Min(1.0, FullSmokeBursts / (Math.Max(0, alreadySmoking) + 1)));
        }

        public static bool Reaches(bool destructionOn, double distanceM, double radiusM)
        {
            // Inclusive: a distance equal to the radius is reached.
            return destructionOn && distanceM <= radiusM;
        }

        public static bool EndangersMissile(bool destructionOn, bool insideBlast)
        {
            return destructionOn && insideBlast;
        }

        public static bool DestroysUnloaded(bool destructionOn, bool loaded,
                                            bool sameBody, bool alreadyDead,
                                            double distanceM, double radiusM)
        {
            // Only unloaded vessels on the same body that are not already dead are destroyed here.
            return !loaded && sameBody && !alreadyDead && Reaches(destructionOn, distanceM, radiusM);
        }
    }
}
