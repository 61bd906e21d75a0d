namespace ProjectEeloo
{
    /// <summary>
    /// The pure half of the vapour field's view cull: whether a bounding
    /// sphere stands wholly behind any of the camera's planes.
    /// </summary>
    public static class EelooViewCull
    {
        /// <summary>How much the bounds' radius is widened for the test.</summary>
        const double Margin = 1.2;

        /// <summary>
        /// A bounding sphere against the camera's planes: seen unless it
        /// lies wholly behind one.
        /// </summary>
        /// <param name="signedDistances">
        /// The signed distance of the bounds' centre from each plane.
        /// </param>
        /// <param name="planes">How many of them there are.</param>
        /// <param name="radius">The bounds' radius, in the same units.</param>
        public static bool Sees(double[] signedDistances, int planes, double radius)
        {
            for (int i = 0; i < planes && i < signedDistances.Length; i++)
            {
                // A sphere is culled only when its centre is more than 1.2 radii behind a plane.
                // With radius 10, -12.5 is culled and -11 is kept. A positive distance means in
                // front. Only the shorter of planes and the array is read, and with neither the
                // sphere is seen.
                if (signedDistances[i] < -radius * Margin)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
