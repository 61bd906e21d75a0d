namespace ProjectEeloo
{
    // The inlet state machine. Above Mach 4.5 the inlet unstarts, and a
    // restart needs Mach < 4 held for 2 s.
    public sealed class EelooInlet
    {
        public bool Started { get; private set; } = true;
        double slowFor;

        /// <summary>
        /// An unstarted inlet captures a fifth of the air.
        /// </summary>
        public double CaptureFactor { get { return Started ? 1.0 : EelooConstants.UnstartCapture; } }

        // Restore the persisted state.
        public void Restore(bool started)
        {
            Started = started;
            slowFor = 0;
        }

        public Change Update(double dt, double mach)
        {
            if (Started)
            {
                // Exactly Mach 4.5 keeps the inlet started.
                if (mach <= EelooConstants.UnstartMach) return Change.None;
                Started = false;
                slowFor = 0;
                return Change.Unstarted;
            }

            // Any frame at Mach 4 or above restarts the 2 s count from zero.
            slowFor = mach < EelooConstants.RestartMach ? slowFor + dt : 0.0;
            // The 1e-9 lets frame times that sum to exactly 2 s count as enough.
            if (slowFor < EelooConstants.RestartSeconds - 1e-9) return Change.None;
            Started = true;
            return Change.Restarted;
        }

        public enum Change { None, Unstarted, Restarted }
    }
}
