namespace ProjectEeloo
{
    // The trail pad's removal decision.
    public static class EelooPadRule
    {
        public const double MinSeconds = 1.0;
        public const double GoneSeconds = 3.0;

        // clearDistanceM at or below zero turns the rule off. Without the
        // missile, the pad goes after GoneSeconds; with it, after MinSeconds
        // and once the missile is at least clearDistanceM away.
        public static bool SelfDestructs(double secondsSinceRelease, bool missileFound,
                                         double missileDistanceM, double clearDistanceM)
        {
            if (clearDistanceM <= 0) return false;
            if (!missileFound) return secondsSinceRelease >= GoneSeconds;
            // Both limits are inclusive.
            return secondsSinceRelease >= MinSeconds
                && missileDistanceM >= clearDistanceM;
        }
    }
}
