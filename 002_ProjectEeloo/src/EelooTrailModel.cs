using System;
using System.Collections.Generic;

namespace ProjectEeloo
{
    /// <summary>
    /// The exhaust trail as data, none of it touching Unity: its own point
    /// list and the queries the behaviour needs.
    /// </summary>
    public sealed class EelooTrailModel
    {
        /// <summary>Enforced on insert, so the behaviour never hard-codes it.</summary>
        public const int MaxPoints = 400;

        /// <summary>
        /// Where a point lay and how strong its reactor was, and when.
        /// </summary>
        public struct Point
        {
            /// <summary>The sample position.</summary>
            public EelooVec Position;
            /// <summary>Sample power, MW.</summary>
            public double PowerMW;
            /// <summary>Wall time stamp, seconds.</summary>
            public double Time;
        }

        readonly List<Point> points = new List<Point>();
        /// <summary>
        /// Negative infinity makes the first powered point always due.
        /// </summary>
        double lastAdded = double.NegativeInfinity;

        /// <summary>How many points are held.</summary>
        public int Count
        {
            get
            {
                return points.Count;
            }
        }

        /// <summary>Indexed access; oldest first.</summary>
        public Point this[int i]
        {
            get
            {
                return points[i];
            }
        }

        /// <summary>
        /// Adds a point if about a second has passed since the last one
        /// and the reactor is producing power, then keeps the list inside
        /// MaxPoints.
        /// </summary>
        /// <param name="position">Where the reactor was.</param>
        /// <param name="powerMW">The reactor's power, MW.</param>
        /// <param name="now">Wall time now, seconds.</param>
        public bool AddIfDue(EelooVec position, double powerMW, double now)
        {
            // The tolerance lets a gap that float rounding leaves a hair under one second still
            // count. Unpowered calls do not move lastAdded.
            if (powerMW <= 0.0 || now - lastAdded < 0.999999999)
            {
                return false;
            }
            lastAdded = now;
            points.Add(new Point { Position = position, PowerMW = powerMW, Time = now });
            // At one point a second, 400 points span about 400 s, more than the 300 s that Prune
            // keeps. So this bound matters when Prune is not called.
            while (points.Count > MaxPoints)
            {
                points.RemoveAt(0);
            }
            return true;
        }

        /// <summary>
        /// Drops every point older than 300 seconds.
        /// </summary>
        public void Prune(double now)
        {
            int i = 0;
            // Pruning stops at the first point within 300 s, which relies on times rising from
            // oldest to newest.
            while (i < points.Count && now - points[i].Time > 300.0)
            {
                i++;
            }
            if (i > 0)
            {
                points.RemoveRange(0, i);
            }
        }

        /// <summary>
        /// A point's strength at wall time now: its own power times 0.005,
        /// times a 60-second e-fold of its age.
        /// </summary>
        public double StrengthMW(int i, double now)
        {
            Point p = points[i];
            double age = Math.Max(0.0, now - p.Time);
            // A 100 MW point that is 60 s old gives 100 × 0.005 × e^-1 ≈ 0.18 MW.
            return p.PowerMW * 0.005 * Math.Exp(-age / 60.0);
        }
    }
}
