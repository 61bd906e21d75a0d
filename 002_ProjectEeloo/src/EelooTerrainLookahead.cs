using System;
using System.Collections.Generic;

namespace ProjectEeloo
{
    // The desired altitude is the highest of each sample's terrain plus the
    // run height, less the climb the configured angle allows over the distance
    // to that sample. Samples are in altitude above sea level, nearest first;
    // with no usable sample the run height is returned.
    public static class EelooTerrainLookahead
    {
        public static double DesiredAltitudeAsl(IList<double> terrainAheadAsl,
                                                double runHeight, double stepM, double climbDeg)
        {
            // For example, 5 degrees gives tan 0.0875, which is 8.75 m of allowance per 100 m
            // step.
            double slope = Math.Tan(climbDeg * Math.PI / 180.0);
            double required = double.NegativeInfinity;
            for (int i = 0; i < terrainAheadAsl.Count; i++)
            {
                double terrain = terrainAheadAsl[i];
                if (double.IsNaN(terrain) || double.IsInfinity(terrain)) continue;
                // Skipped samples keep their index, so distances stay right. For example, run
                // height 100 m with 100 m steps at 5 degrees turns 500 m terrain at sample 3 into
                // 600 - 26.2 = 573.8 m.
                required = Math.Max(required, terrain + runHeight - i * stepM * slope);
            }
            // With no usable samples the run height alone is returned, not terrain plus run
            // height.
            return double.IsNegativeInfinity(required) ? runHeight : required;
        }
    }
}
