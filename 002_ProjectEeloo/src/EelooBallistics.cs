/*
 * Integrates an unpowered body under gravity and quadratic drag, and supplies the vector math it
 * needs. Step is the one integration step shared by Fall and PredictImpact. Fall advances a real
 * body through one interval in equal sub-steps, re-sampling gravity by position. PredictImpact
 * runs the same step ahead with fixed gravity until the height function reaches zero, then
 * interpolates the crossing. TossVelocity builds the release velocity from the missile's, and
 * MissileInsideBlast tests whether the missile, coasting straight on, ends within a radius of the
 * impact point.
 */
using System;

namespace ProjectEeloo
{
    // A position or velocity in metres / metres-per-second.
    public struct EelooVec
    {
        public double X, Y, Z;
        public EelooVec(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public static EelooVec operator +(EelooVec a, EelooVec b) { return new EelooVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static EelooVec operator -(EelooVec a, EelooVec b) { return new EelooVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static EelooVec operator *(EelooVec a, double s) { return new EelooVec(a.X * s, a.Y * s, a.Z * s); }
        public static double Dot(EelooVec a, EelooVec b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static EelooVec Cross(EelooVec a, EelooVec b)
        {
            return new EelooVec(a.Y * b.Z - a.Z * b.Y,
                                a.Z * b.X - a.X * b.Z,
                                a.X * b.Y - a.Y * b.X);
        }

        // Angle turned from a to b about `axis`, in degrees, signed by `axis`.
        public static double SignedAngle(EelooVec a, EelooVec b, EelooVec axis)
        {
            // The 1e-12 floor avoids dividing by zero when either vector has zero length; the dot
            // product is then 0, so cos is 0 and the angle comes out as 90 degrees.
            double cos = Dot(a, b) / Math.Max(a.Length * b.Length, 1e-12);
            // Clamping to -1..1 keeps Acos from returning NaN when rounding pushes the ratio just
            // past 1.
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 180.0 / Math.PI;
            return Dot(axis, Cross(a, b)) < 0 ? -angle : angle;
        }
    }

    // Ballistics for the warhead's toss part.
    public static class EelooBallistics
    {
        // Longest fall taken in one step.
        public const double MaxFallStepSeconds = 0.5;
        const int MaxFallSteps = 400;

        public static void Step(ref EelooVec pos, ref EelooVec vel, EelooVec gravity,
                                double dragPerM, double dt)
        {
            // Drag has size dragPerM * |v|^2 and points against v. The acceleration is taken once
            // from the start-of-step velocity and used for both updates.
            EelooVec accel = gravity - vel * (dragPerM * vel.Length);
            pos = pos + vel * dt + accel * (0.5 * dt * dt);
            vel = vel + accel * dt;
        }

        // The drop is split into steps of at most MaxFallStepSeconds, with
        // gravity re-evaluated at each position.
        //
        // Stops at the first step that reaches the ground, landing there with
        // zero velocity.
        public static double Fall(ref EelooVec pos, ref EelooVec vel, Func<EelooVec, EelooVec> gravity,
                                  double dragPerM, double dt,
                                  Func<EelooVec, double> heightAboveGround)
        {
            // Example: dt = 1.2 s gives ceil(2.4) = 3 steps of 0.4 s. A zero or negative dt still
            // runs one step. The 400-step cap means any dt over 200 s gets steps longer than
            // MaxFallStepSeconds.
            int steps = (int)Math.Max(1, Math.Min(MaxFallSteps, Math.Ceiling(dt / MaxFallStepSeconds)));
            double step = dt / steps;
            // Starting at infinity lets the loop condition pass on the first pass; since steps is
            // at least 1, height is always overwritten by a real sample.
            double height = double.PositiveInfinity;
            for (int i = 0; i < steps && height > 0; i++)
            { Step(ref pos, ref vel, gravity(pos), dragPerM, step); height = heightAboveGround(pos); }
            // Only velocity is zeroed; position stays where the last sub-step put it, which may be
            // below the ground.
            if (height <= 0) vel = new EelooVec(0, 0, 0);
            return height;
        }

        public static EelooVec TossVelocity(EelooVec missileVelocity, EelooVec up)
        {
            EelooVec toss = missileVelocity + up * EelooConstants.TossUpMs;
            double speed = missileVelocity.Length;
            // Below 1 m/s the backward part is skipped, because dividing by a near-zero speed
            // would give an unstable direction.
            if (speed > 1.0)
                toss -= missileVelocity * (EelooConstants.TossBackMs / speed);
            return toss;
        }

        public static bool MissileInsideBlast(EelooVec releasePos, EelooVec missileVelocity,
                                              EelooVec impact, double fallTime, double radius)
        {
            // The missile is assumed to keep its release velocity for the whole fall, with no
            // gravity or drag.
            EelooVec drifted = releasePos + missileVelocity * fallTime;
            return (drifted - impact).Length < radius;
        }

        // Where an unpowered body falling from `pos` at `vel` meets the ground.
        // Integrated, not solved, because gravity and drag bend the path.
        public static EelooVec PredictImpact(EelooVec pos, EelooVec vel, EelooVec gravity,
                                             double dragPerM, Func<EelooVec, double> heightAboveGround,
                                             double dt = 0.05, double maxT = 120)
        {
            return PredictImpact(pos, vel, gravity, dragPerM, heightAboveGround, out _, dt, maxT);
        }

        // Also reports the fall time.
        public static EelooVec PredictImpact(EelooVec pos, EelooVec vel, EelooVec gravity,
                                             double dragPerM, Func<EelooVec, double> heightAboveGround,
                                             out double fallTime, double dt = 0.05, double maxT = 120)
        {
            // If no crossing happens before maxT, fallTime stays maxT and the last integrated
            // position is returned.
            fallTime = maxT;
            double previousHeight = heightAboveGround(pos);
            for (double t = 0; t < maxT; t += dt)
            {
                EelooVec previous = pos;
                Step(ref pos, ref vel, gravity, dragPerM, dt);
                double height = heightAboveGround(pos);
                if (height <= 0)
                {
                    // Linear interpolation of the zero crossing. For example, previousHeight 30
                    // and height -10 give 30 / 40 = 0.75 of the step. If height did not drop, the
                    // full step is used.
                    double fraction = previousHeight > height
                        ? previousHeight / (previousHeight - height) : 1.0;
                    // Clamping covers a start below ground. For example, previousHeight -2 and
                    // height -5 give -2 / 3, which is clamped to 0.
                    fraction = Math.Max(0.0, Math.Min(1.0, fraction));
                    fallTime = t + fraction * dt;
                    return previous + (pos - previous) * fraction;
                }
                previousHeight = height;
            }
            return pos;
        }
    }
}
