namespace ProjectEeloo
{
    // The every-frame rule keeping the missile's column on the floor.
    //
    // The lift backs off for good once the foot has not moved more than a
    // centimetre since the last lift, until the foot is clear of the floor
    // again.
    public sealed class EelooFloorLift
    {
        public EelooFloorLift() {}
        const double MovedM = 0.01;
        bool stuck;
        double liftedFrom = double.NaN;

        // The amount to lift this frame.
        public double Update(double footBottomY)
        {
            double needed = EelooLaunchGeometry.LiftAboveFloor(footBottomY);
            // Once no lift is needed, the stuck state clears.
            if (needed <= 0) { Reset(); return 0; }

            // NaN compares false, so the first frame after a reset always lifts. Once set, stuck
            // stays set until Reset.
            stuck |= footBottomY <= liftedFrom + MovedM;
            if (stuck) return 0;

            liftedFrom = footBottomY;
            return needed;
        }

        public void Reset()
        {
            liftedFrom = double.NaN;
            stuck = false;
        }
    }
}
