using System;

namespace ProjectEeloo
{
    /// <summary>
    /// The shock bell as data: eight thin shells stacked one just behind
    /// the next along the cone, each with its own wobble, lit by how the
    /// viewer sees it, with its UVs scrolling along its depth so the
    /// vapour's texture moves along its length.
    /// </summary>
    public sealed class EelooVapourField
    {
        /// <summary>
        /// How far each shell's rim swells back, as a fraction of the
        /// outer radius.
        /// </summary>
        const double BellDepth = 0.75;

        /// <summary>
        /// How fast the texture scrolls along the shells, per second.
        /// </summary>
        public const double FlowPerSecond = 0.6;

        /// <summary>How many times the texture repeats around each shell.</summary>
        public const int TilesAround = 3;

        /// <summary>How many times the texture repeats along each shell.</summary>
        public const double TilesAlong = 1.5;

        readonly int segments;
        readonly int rows;
        readonly double[] cos1;
        readonly double[] sin1;
        readonly double[] sin2;
        readonly double[] cos2;
        readonly double[] sin3;
        readonly double[] cos3;
        readonly double[] angles;
        readonly double[] rims;
        readonly double[][] sinFine = new double[3][];
        readonly double[][] cosFine = new double[3][];
        /// <summary>Mesh vertex x, by shell, then row, then segment.</summary>
        public readonly float[] X;
        /// <summary>Mesh vertex y, by shell, then row, then segment.</summary>
        public readonly float[] Y;
        /// <summary>Mesh vertex z, by shell, then row, then segment.</summary>
        public readonly float[] Z;
        /// <summary>UV u, by shell, then row, then segment.</summary>
        public readonly float[] U;
        /// <summary>UV v, by shell, then row, then segment.</summary>
        public readonly float[] V;
        /// <summary>Colour alpha, by shell, then row, then segment.</summary>
        public readonly byte[] Alpha;
        /// <summary>Mirrored around-the-shell parameter by segment, 1..0..1.</summary>
        readonly double[] mirror;

        /// <summary>
        /// A field of segments around and rows along, in each of 8
        /// stacked shells.
        /// </summary>
        public EelooVapourField(int segments, int rows)
        {
            this.segments = segments;
            this.rows = rows;
            // Layout: index = (shell × rows + row) × segments + segment, over 8 shells.
            int n = 8 * rows * segments;
            X = new float[n];
            Y = new float[n];
            Z = new float[n];
            Alpha = new byte[n];
            U = new float[n];
            V = new float[n];
            mirror = new double[segments];
            for (int i = 0; i < segments; i++)
            {
                // With 8 segments, segment 0 gives 1, segment 4 gives 0 and segment 7 gives 0.75.
                // So the last and first segments carry close u values rather than a jump back to
                // 0.
                mirror[i] = Math.Abs(2.0 * i / segments - 1.0);
            }
            angles = Table(a => a);
            rims = new double[segments];
            cos1 = Table(Math.Cos);
            sin1 = Table(Math.Sin);
            sin2 = Table(a => Math.Sin(2 * a));
            cos2 = Table(a => Math.Cos(2 * a));
            sin3 = Table(a => Math.Sin(3 * a));
            cos3 = Table(a => Math.Cos(3 * a));
            for (int t = 0; t < 3; t++)
            {
                // times is declared inside the loop and Table calls the lambda at once, so the
                // three tables get 4, 5 and 6.
                int times = 4 + t;
                sinFine[t] = Table(a => Math.Sin(times * a));
                cosFine[t] = Table(a => Math.Cos(times * a));
            }
        }

        /// <summary>One row per segment, at the angle it stands.</summary>
        double[] Table(Func<double, double> of)
        {
            double[] a = new double[segments];
            for (int i = 0; i < segments; i++)
            {
                // Entry i is for the angle i × 2π / segments.
                a[i] = of(i * 2 * Math.PI / segments);
            }
            return a;
        }

        /// <summary>
        /// Writes all eight shells' meshes and alphas for the current
        /// shock bell.
        /// </summary>
        /// <param name="innerRadius">The body's radius.</param>
        /// <param name="outerRadius">The bell's rim radius.</param>
        /// <param name="halfAngleDeg">The cone's half angle, in degrees.</param>
        /// <param name="depth">The vapour's optical depth.</param>
        /// <param name="time">Wall time, for the shells' own wiggle.</param>
        /// <param name="viewer">Latest camera position, in the field's space.</param>
        public void Fill(double innerRadius, double outerRadius, double halfAngleDeg,
            double depth, double time, EelooVec viewer)
        {
            for (int shell = 0; shell < 8; shell++)
            {
                // the shell's place in the stack, out from its middle
                double halves = shell - 3.5;
                // the shell's cone angle
                double coneAngle = (halfAngleDeg - 3.2 * halves) * Math.PI / 180.0;
                // halves runs from -3.5 to 3.5, so shell 0's angle is 11.2 degrees wider than
                // halfAngleDeg and shell 7's is 11.2 narrower. cone is the cotangent, and the sine
                // floor keeps a zero angle from dividing by zero.
                double cone = Math.Cos(coneAngle) / Math.Max(Math.Sin(coneAngle), 1e-6);
                // At 90 degrees or wider there is no swell. Otherwise shell 0 swells by 1.21 of
                // BellDepth and shell 7 by 0.79.
                double swelling = halfAngleDeg < 90.0
                    ? outerRadius * BellDepth * (1.0 - 0.06 * halves)
                    : 0.0;
                // each shell takes one of three fine wave tables, so no two
                // neighbouring shells look alike
                double[] shellSin = sinFine[shell % 3];
                double[] shellCos = cosFine[shell % 3];
                // the texture scroll, kept in 0..1
                double roll = shell * 0.43 - time * FlowPerSecond;
                // Floor keeps roll in [0, 1) for negative values too. Neighbouring shells are 0.43
                // apart in scroll.
                roll -= Math.Floor(roll);
                // the rim's wobble around the shell
                for (int i = 0; i < segments; i++)
                {
                    // Together the two waves move the rim by at most 8 percent.
                    double wave = 1.0 + 0.05 * Math.Sin(5.0 * angles[i] + 6.0 * time + 2.1 * shell)
                        + 0.03 * Math.Sin(11.0 * angles[i] - 8.0 * time + 4.3 * shell);
                    // The rims step inward through the stack: shell 0 sits at 1.0875 of
                    // outerRadius and shell 7 at 0.9125.
                    rims[i] = outerRadius * (1.0 - 0.025 * halves) * wave;
                }
                for (int row = 0; row < rows; row++)
                {
                    // rows must be at least 2; with 1 this divides zero by zero. Rows go from 0 at
                    // the body to 1 at the rim. intact rises to 1 by 0.2, holds to 0.4 and falls
                    // to 0 at the rim; at 0.1 and at 0.7 it is 0.5.
                    double dshell = (double)row / (rows - 1);
                    // the vapour fades in near the body and back out
                    // further along
                    double intact = Smooth(dshell / 0.2) * (1.0 - Smooth((dshell - 0.4) / 0.6));
                    // the shell's own wobble, per ring
                    double twist = 13.0 * dshell - 7.0 * time + 1.7 * shell;
                    double forces = -5.0 * dshell + 3.0 * time + 2.9 * shell;
                    double down = 19.0 * dshell - 11.0 * time + shell;
                    double sinTwist = Math.Sin(twist);
                    double cosTwist = Math.Cos(twist);
                    double sinForces = Math.Sin(forces);
                    double cosForces = Math.Cos(forces);
                    double sinDown = Math.Sin(down);
                    double cosDown = Math.Cos(down);
                    int rowStart = (shell * rows + row) * segments;
                    double downwind = shell * 0.31;
                    double v = dshell * TilesAlong + roll;
                    for (int i = 0; i < segments; i++)
                    {
                        U[rowStart + i] = (float)(mirror[i] * TilesAround + downwind);
                        V[rowStart + i] = (float)v;
                        double edge = rims[i];
                        double perRing = innerRadius
                            + (edge - innerRadius) * dshell;
                        double x = cos1[i] * perRing;
                        // Y is the cone's axis. The surface falls back by cone per metre of
                        // radius, and each shell sits 1.2 percent of outerRadius further along
                        // than the one before. The swell adds a drop that grows with the square of
                        // the row.
                        double y = -(perRing - innerRadius) * cone
                            + halves * outerRadius * 0.012
                            - swelling * dshell * dshell;
                        double z = sin1[i] * perRing;
                        int index = rowStart + i;
                        X[index] = (float)x;
                        Y[index] = (float)y;
                        Z[index] = (float)z;
                        double alpha;
                        if (intact <= 0.0)
                        {
                            alpha = 0.0;
                        }
                        else
                        {
                            // the shell's streaks: waves around and along
                            // the shell, so no two meridians read alike
                            double mark = 0.8 + 0.38 * (sin2[i] * cosTwist + cos2[i] * sinTwist)
                                * (sin3[i] * cosForces + cos3[i] * sinForces)
                                + 0.18 * (shellSin[i] * cosDown + shellCos[i] * sinDown);
                            // The products above are angle-sum forms: sin(2a + twist) × sin(3a +
                            // forces) + sin(ka + down). The tables stand in for per-vertex sines.
                            // slope is the surface's drop per metre of radius: cone plus the
                            // swell's derivative, 2 × swelling × dshell / (edge - innerRadius).
                            double slope = cone + 2.0 * swelling * dshell / Math.Max(edge - innerRadius, 1e-6);
                            double towardX = viewer.X - x;
                            double towardY = viewer.Y - y;
                            double towardZ = viewer.Z - z;
                            // The viewer's Y is compared with y because Y holds the axis.
                            // (cos·slope, 1, sin·slope) is the surface normal, so facing is the
                            // cosine between it and the line to the viewer.
                            double facing = (cos1[i] * slope * towardX
                                + towardY + sin1[i] * slope * towardZ)
                                / (Math.Sqrt(1.0 + slope * slope)
                                   * Math.Max(Math.Sqrt(towardX * towardX + towardY * towardY + towardZ * towardZ), 1e-6));
                            // Each shell takes an eighth of the depth, scaled by intact and by the
                            // streaks.
                            double through = depth / 8.0 * intact * Math.Max(0.0, mark);
                            alpha = EelooShockLook.ShellAlpha(through, facing);
                        }
                        // alpha lies in 0..1, so this rounds to 0..255.
                        Alpha[index] = (byte)(255.0 * alpha + 0.5);
                    }
                }
            }
        }

        static double Smooth(double x)
        {
            double u = x > 0.0 ? Math.Min(1.0, x) : 0.0;
            return u * u * (3 - 2 * u);
        }
    }
}
