using System;

namespace ProjectEeloo
{
    // The rail guide: supplies the force opposing gravity across the launch
    // axis while the missile is still on the rail.
    public static class EelooRailGuide
    {
        public const double HalfLengthM = 7.0;
        public const double MissileTailM = 13.7;
        public const double MaxSeconds = 3.0;
        public const double BackSlipM = 0.5;

        public static double ClearTravelM(double cradleAheadM)
        {
            // For example, a cradle 0 m ahead gives 20.7 m. Negative sums are floored at 0.
            return Math.Max(0, cradleAheadM + HalfLengthM + MissileTailM);
        }

        public static bool Holds(double seconds, double travelM, double clearTravelM)
        {
            // The guide lets go after 3 s, after slipping back 0.5 m, or after clearing the rail.
            return seconds < MaxSeconds && travelM > -BackSlipM && travelM < clearTravelM;
        }

        public static EelooVec Support(EelooVec gravity, EelooVec axis)
        {
            // With a unit axis this cancels gravity across the axis and leaves the along-axis part
            // to act.
            return axis * EelooVec.Dot(gravity, axis) - gravity;
        }
    }
}
