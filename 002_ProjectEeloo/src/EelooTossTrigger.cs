/*
 * Called each tick with the latest predicted impact. It remembers the previous along-track offset
 * to spot its sign change, and latches after firing until Reset.
 */
namespace ProjectEeloo
{
    // Releases once: when the target passes the predicted impact along the
    // track and lies within 400 m of it sideways.
    public sealed class EelooTossTrigger
    {
        bool hasPrevious, fired;
        double previousAlong;

        public static bool CanBeHit(bool landedOrSplashed, double heightAboveGroundM)
        {
            return landedOrSplashed || heightAboveGroundM < 400.0;
        }

        public bool ShouldRelease(EelooVec predictedImpact, EelooVec target, EelooVec trackDir, EelooVec up)
        {
            if (fired) return false;
            // The height difference is removed, so only the horizontal offset counts.
            EelooVec to = target - predictedImpact; to -= up * EelooVec.Dot(to, up);
            double along = EelooVec.Dot(to, trackDir);
            double lateral = (to - trackDir * along).Length;
            // Fires when the target goes from ahead to at or behind the impact point; the first
            // call cannot fire, as there is no previous value.
            bool cross = hasPrevious && previousAlong > 0 && along <= 0;
            hasPrevious = true; previousAlong = along;
            if (cross && lateral < EelooConstants.TossMaxCrossTrackM) { fired = true; return true; }
            return false;
        }

        public void Reset()
        {
            hasPrevious = false;
            fired = false;
        }
    }
}
