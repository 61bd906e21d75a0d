using System;

namespace ProjectEeloo
{
    // Pure geometry for the launcher.
    public static class EelooLaunchGeometry
    {
        public const double MinElevationDeg = 15.0;
        public const double MaxElevationDeg = 90.0;
        public const double DefaultElevationDeg = 45.0;

        public const double GroundClearanceM = 1.0;

        public const double FootThicknessM = 0.4;

        public const double MinTowerM = 0.5;

        public const double CradleRadiusM = 1.34;

        public const double BellySnapDeg = 57.0;

        public const double StandDropM = 0.6;

        // Where the floor is in an editor session.
        public const double EditorFloorY = 0.0;

        public const double MaxLoadedTowerM = 30.0;
        public const double MaxGroundFitShiftM = 15.0;

        public static double EditorTowerLength(double pivotHeight, double craftLowest)
        {
            // For example, pivot 5 m and lowest point 0 m give 5 + 1 - 0.4 = 5.6 m.
            return Math.Max(MinTowerM, pivotHeight - craftLowest + GroundClearanceM - FootThicknessM);
        }

        // Lift needed to bring the packed missile's foot up to the floor, along Y
        // only.
        public static double LiftAboveFloor(double footBottomY)
        {
            double gap = EditorFloorY - footBottomY;
            // The floor is at Y 0. For example, a foot at -0.3 needs a 0.3 m lift, while a foot at
            // -0.005 needs none.
            return gap > FloorSlackM ? gap : 0;
        }

        // Gaps of a centimetre or less are ignored.
        const double FloorSlackM = 0.01;

        public static double LoadedTowerLength(double saved)
        {
            // A saved length is held to 0.5..30 m.
            return Math.Max(MinTowerM, Math.Min(MaxLoadedTowerM, saved));
        }

        // The craft's lowest point; parts on the launcher are skipped.
        public static double LowestPoint(double lowestSoFar, double colliderBottom, bool onLauncher)
        {
            // Folded over every collider, starting from +infinity for a true minimum.
            return onLauncher ? lowestSoFar : Math.Min(lowestSoFar, colliderBottom);
        }

        // `lowestAboveGround` is the signed distance from the column's lowest
        // collider to the floor. NaN means no valid floor reading, so shift nothing.
        public static double GroundFitShiftM(double lowestAboveGround)
        {
            if (double.IsNaN(lowestAboveGround)) return 0;
            // The shift puts the lowest collider 1 m above ground. For example, 4 m up gives -3 m,
            // and -20 m gives 21 m, clamped to 15 m.
            double shift = GroundClearanceM - lowestAboveGround;
            return Math.Max(-MaxGroundFitShiftM, Math.Min(MaxGroundFitShiftM, shift));
        }

        public static double FlightTowerLength(double groundDistance)
        {
            // Ground distance less the foot, never under 0.5 m.
            return Math.Max(MinTowerM, groundDistance - FootThicknessM);
        }

        public static void TargetAxes(double elevationDeg, EelooVec heading, EelooVec up,
                                      out EelooVec nose, out EelooVec belly)
        {
            // Elevation is held to 15..90 degrees.
            double degrees = Math.Max(MinElevationDeg, Math.Min(MaxElevationDeg, elevationDeg));
            double t = degrees * Math.PI / 180.0;
            // With unit, perpendicular heading and up, nose and belly are unit and perpendicular.
            // At 90 degrees the nose is up and the belly is the heading.
            nose = heading * Math.Cos(t) + up * Math.Sin(t);
            belly = heading * Math.Sin(t) - up * Math.Cos(t);
        }

        public static EelooVec Heading(EelooVec nose, EelooVec padSide, EelooVec up)
        {
            EelooVec vertical = up * EelooVec.Dot(nose, up);
            EelooVec horizontal = nose - vertical;
            // A nose within about 0.05 of vertical has no usable heading, so the pad side is used
            // instead.
            if (horizontal.Length < 0.05)
                horizontal = padSide - up * EelooVec.Dot(padSide, up);
            double length = horizontal.Length;
            // This is the fallback when the pad side is vertical too.
            return length < 1e-9 ? new EelooVec(1, 0, 0) : horizontal * (1.0 / length);
        }

        // The offset's direction across the nose axis, snapped to the belly when
        // within BellySnapDeg of it.
        public static EelooVec CradleSide(EelooVec nose, EelooVec belly, EelooVec offset)
        {
            EelooVec lateral = offset - nose * EelooVec.Dot(offset, nose);
            double length = lateral.Length;
            if (length < 1e-6) return belly;
            lateral *= 1.0 / length;
            // cos 57 degrees is about 0.545.
            return EelooVec.Dot(lateral, belly) >= Math.Cos(BellySnapDeg * Math.PI / 180.0)
                ? belly : lateral;
        }

        // Keeps the offset's range along the nose and places it at least
        // CradleRadiusM out to the cradle side.
        public static EelooVec CradleOrigin(EelooVec nose, EelooVec belly, EelooVec offset)
        {
            double along = EelooVec.Dot(offset, nose);
            // For example, an offset 0.5 m off the axis is moved out to 1.34 m; offsets farther
            // out keep their distance.
            double hingeRadius = Math.Max((offset - nose * along).Length, CradleRadiusM);
            return nose * along + CradleSide(nose, belly, offset) * hingeRadius;
        }
    }
}
