namespace ProjectEeloo
{
    /// <summary>
    /// Watches the Mach number for an upward crossing of Mach 1 in air
    /// dense enough to show it; none of it touches Unity. It rearms once
    /// the speed has dropped below RearmMach again.
    /// </summary>
    public sealed class EelooMachCrossing
    {
        /// <summary>The Mach number below which a new crossing can be reported.</summary>
        public const double RearmMach = 0.95;

        /// <summary>How long after a reset nothing is reported, seconds.</summary>
        public const double SettleSeconds = 1.0;

        bool armed;
        double watched;

        /// <summary>Forgets everything seen so far.</summary>
        public void Reset()
        {
            // The reset disarms, so an aircraft already past Mach 1 reports nothing until it has
            // slowed below 0.95.
            armed = false;
            watched = 0.0;
        }

        /// <summary>
        /// One frame; true on the frame the aircraft crosses Mach 1 from
        /// below in air at least EelooShockLook.MinDensity dense.
        /// </summary>
        public bool Update(double mach, double airDensity, double dt)
        {
            watched += dt;
            if (watched < SettleSeconds)
            {
                return false;
            }
            if (mach < RearmMach)
            {
                armed = true;
            }
            // Between 0.95 and 1 the armed state is kept, so hovering near Mach 1 gives one report
            // rather than one per wobble. The negated test also treats a NaN Mach as no crossing.
            if (!armed || !(mach >= 1.0))
            {
                return false;
            }
            // The arming is used up even in thin air, so a crossing too high to show is not
            // reported later on the way down.
            armed = false;
            return airDensity >= EelooShockLook.MinDensity;
        }
    }
}
