using System;

namespace ProjectEeloo
{
    /// <summary>
    /// Where the bombing run is, from the player's point of view and the
    /// guidance's.
    /// </summary>
    public enum EelooRunPhase
    {
        /// <summary>No bombing run is being flown.</summary>
        Idle,
        /// <summary>Diving to run height.</summary>
        Dive,
        /// <summary>Flying just above the ground at run height.</summary>
        Follow,
        /// <summary>
        /// The bombing run was abandoned; the player has the controls
        /// again.
        /// </summary>
        Aborted,
        /// <summary>
        /// The warheads are gone and control has been handed back.
        /// </summary>
        Done,
    }

    /// <summary>
    /// The state behind ModuleEelooAutopilot's bombing run, with
    /// none of the body code in it.
    ///
    /// It holds the phase, the abort rules, the hand back to the player,
    /// and the target flight path for a height error. It never touches the
    /// aircraft; it only says what the controls should be.
    /// </summary>
    public sealed class EelooRunController
    {
        /// <summary>
        /// The vertical acceleration the level-off profile assumes, m/s2.
        /// </summary>
        const double LevelOffAccel = 9.81;

        /// <summary>The response lag the level-off profile allows for, seconds.</summary>
        const double ResponseLagSeconds = 1.5;

        /// <summary>
        /// For small errors the commanded vertical speed is the height
        /// error over this many seconds.
        /// </summary>
        const double SmallErrorSeconds = 2;

        /// <summary>The largest bank a run asks for, in degrees.</summary>
        const double MaxBankDeg = 60.0;

        /// <summary>The run height the dive flies to, in metres above the ground.</summary>
        readonly double runHeight;

        /// <summary>Steepest dive the target flight path commands, in degrees below level.</summary>
        public const double MaxDiveDeg = EelooConstants.MaxDiveDeg;

        /// <summary>The message the body should show the player (the narration).</summary>
        public string Message { get; private set; } = string.Empty;

        /// <summary>A controller for a run that flies to runHeight metres above the ground (at least 100 m).</summary>
        public EelooRunController(double runHeight)
        {
            // A requested height under 100 m is raised to 100 m, so a run never flies lower than
            // that. A request of 40 gives 100.
            this.runHeight = Math.Max(runHeight, EelooConstants.RunHeightMinM);
        }

        /// <summary>Where the bombing run is, from the player's point of view.</summary>
        public EelooRunPhase Phase { get; private set; } = EelooRunPhase.Idle;

        /// <summary>The target flight path the run last commanded (for the display).</summary>
        public double TargetFlightPathDeg { get; private set; }

        /// <summary>True while the run holds the nose: a dive or a follow is being flown.</summary>
        public bool Active => Phase == EelooRunPhase.Dive || Phase == EelooRunPhase.Follow;

        /// <summary>
        /// Starts the bombing run, if it can be flown.
        /// </summary>
        /// <param name="altitudeAsl">Where the aircraft is now, metres above sea level.</param>
        /// <param name="atmosphereTop">Where the air ends, metres above sea level.</param>
        /// <param name="warheadsLeft">What is still in the bay.</param>
        /// <returns>True if the dive started; false after saying why it cannot.</returns>
        public bool TryEngage(double altitudeAsl, double atmosphereTop,
            int warheadsLeft)
        {
            // Engaging again while diving or following changes nothing and keeps the current
            // message. Aborted and Done do not block, so a finished run can be engaged again.
            if (Active)
            {
                return true;
            }
            // The checks run in this order, so with no warheads the player is told that first,
            // even above the air.
            if (warheadsLeft <= 0)
            {
                return Refuse("No warheads left.");
            }
            if (altitudeAsl >= atmosphereTop)
            {
                // The dive commands a flight path and the wings are the
                // only thing holding the aircraft up; above atmosphereTop
                // there is no air for them.
                return Refuse("Bombing run needs air: descend into the "
                    + "atmosphere first.");
            }
            // Exactly 20000 m is still allowed. The message reads "Descend below 20 km".
            if (altitudeAsl > EelooConstants.RunMaxEngageAltM)
            {
                return Refuse("Descend below " + (EelooConstants.RunMaxEngageAltM / 1000.0).ToString("0")
                    + " km to start the bombing run.");
            }
            Phase = EelooRunPhase.Dive;
            Message = "Bombing run: diving to run height.";
            return true;
        }

        /// <summary>Abandons the bombing run.</summary>
        public void Abort(string reason)
        {
            if (!Active)
            {
                return;
            }
            Phase = EelooRunPhase.Aborted;
            Message = reason;
        }

        /// <summary>
        /// One frame of the run, called before the flight computer with
        /// where the aircraft is and whether the player moved the controls.
        /// </summary>
        public void Update(double dt, double agl, double desiredAsl,
            double altitudeAsl, double speedMs, bool manualInput,
            bool reactorRunning, bool inAtmosphere, int warheadsLeft)
        {
            if (!Active)
            {
                return;
            }
            // The abort checks are ordered: manual input wins over the reactor, and the reactor
            // wins over leaving the air. This decides which message is shown.
            if (manualInput)
            {
                Abort("Bombing run aborted: manual control.");
                return;
            }
            if (!reactorRunning)
            {
                Abort("Bombing run aborted: reactor not running.");
                return;
            }
            if (!inAtmosphere)
            {
                Abort("Bombing run aborted: left the atmosphere.");
                return;
            }
            // Running out of warheads ends the run as Done, not Aborted. It is only checked after
            // every abort reason.
            if (warheadsLeft <= 0)
            {
                Phase = EelooRunPhase.Done;
                Message = "Bombing run complete: control returned.";
                return;
            }
            // The dive ends on either criterion: close to run height above
            // the ground, or close to the desired altitude.
            if (Phase == EelooRunPhase.Dive
                && (Math.Abs(agl - runHeight) < EelooConstants.RunCaptureBandM
                    || Math.Abs(altitudeAsl - desiredAsl) < EelooConstants.RunCaptureBandM))
            {
                // The switch comes before the flight path is worked out, so this frame still gets
                // a target.
                Phase = EelooRunPhase.Follow;
                Message = "Bombing run: following terrain.";
            }
            // The target flight path; the nose simply follows it.
            TargetFlightPathDeg = FlightPathFor(desiredAsl - altitudeAsl, speedMs);
        }

        /// <summary>
        /// The target flight path for a height error, in degrees:
        /// the vertical speed is the lesser of a level-off profile
        /// that allows for the response lag and the error over
        /// SmallErrorSeconds, turned into an angle at the given speed and
        /// held between MaxDiveDeg down and 30 degrees up.
        /// </summary>
        /// <param name="heightErrorM">desiredAsl - altitudeAsl, in metres.</param>
        /// <param name="speedMs">True airspeed, in m/s.</param>
        public static double FlightPathFor(double heightErrorM, double speedMs)
        {
            // A NaN error commands level flight, and a NaN speed is treated as 1 m/s.
            if (double.IsNaN(heightErrorM))
            {
                return 0.0;
            }
            if (double.IsNaN(speedMs))
            {
                speedMs = 1.0;
            }
            double e = Math.Abs(heightErrorM);
            // Worked numbers: lag = 9.81 × 1.5 = 14.715 m/s. For a 100 m climb error the profile
            // gives -14.715 + sqrt(14.715² + 2 × 9.81 × 100) ≈ 31.96 m/s. That is less than 100 /
            // 2 = 50, so 31.96 m/s is used. At 300 m/s it is asin(0.1065) ≈ 6.1 degrees up.
            double lag = LevelOffAccel * ResponseLagSeconds;
            double profile = -lag + Math.Sqrt(lag * lag + 2.0 * LevelOffAccel * e);
            // For small errors the error over two seconds is the smaller one. At 10 m the profile
            // gives 5.6 m/s and 10 / 2 gives 5 m/s.
            double verticalSpeed = Math.Sign(heightErrorM)
                * Math.Min(profile, e / SmallErrorSeconds);
            // The speed is floored at 1 m/s and the ratio held to ±1, so Asin always gets a valid
            // argument, even at a standstill.
            double s = Math.Max(-1.0, Math.Min(1.0, verticalSpeed / Math.Max(speedMs, 1.0)));
            double angleDeg = Math.Asin(s) * 180.0 / Math.PI;
            // Down is capped harder than up. A 1000 m descent wants about 126 m/s, which is 24.8
            // degrees at 300 m/s, but the result is held at -10.
            return Math.Max(-MaxDiveDeg, Math.Min(EelooConstants.MaxClimbDeg, angleDeg));
        }

        /// <summary>
        /// The warhead was released on target: hand the controls back.
        /// </summary>
        public void NotifyReleasedOnTarget()
        {
            if (!Active)
            {
                return;
            }
            Phase = EelooRunPhase.Done;
            Message = "Warhead released on target: control returned.";
        }

        /// <summary>
        /// The bank a run wants: up to 60 degrees, two degrees of bank per
        /// degree of heading error, opposite in sign to the error.
        /// </summary>
        /// <param name="headingErrorDeg">
        /// Target heading minus heading, in degrees.
        /// </param>
        public static double WantedBankDeg(double headingErrorDeg)
        {
            // An error of 20 degrees gives -40. An error of 45 degrees would give -90 and is held
            // at -60.
            return -Math.Max(-MaxBankDeg, Math.Min(MaxBankDeg, headingErrorDeg * 2.0));
        }

        /// <summary>
        /// True once the bank can be read against the gravity axis: the
        /// squared value is at least that of sin(10 degrees).
        /// </summary>
        /// <param name="levelTopSqr">
        /// The squared dot product of the gravity axis and the reference
        /// axis.
        /// </param>
        public static bool BankReadable(double levelTopSqr)
        {
            // The bound is sin(10°)² ≈ 0.0302.
            return levelTopSqr >= Math.Pow(Math.Sin(10.0 * Math.PI / 180.0), 2.0);
        }

        /// <summary>
        /// How much of a pitch command still acts as pitch at a bank: the
        /// cosine of the wrapped bank, never below zero, so the nose stops
        /// answering as the aircraft goes over.
        /// </summary>
        public static double PitchScaleForBank(double bankDeg)
        {
            // C#'s % keeps the sign of the left side, hence the +360 and the second %. 270 wraps
            // to -90, and 200 wraps to -160. Beyond ±90 the cosine is negative and the scale stays
            // 0. A bank of 45 degrees gives 0.707.
            double wrapped = ((bankDeg + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            return Math.Max(0.0, Math.Cos(wrapped * Math.PI / 180.0));
        }

        /// <summary>
        /// Measured bank minus wanted bank, wrapped to [-180, 180) degrees.
        /// </summary>
        public static double RollError(double wantedBankDeg, double bankDeg)
        {
            // This uses the same wrap as the bank. Wanted -40 and bank 170 give 390 % 360 - 180 =
            // -150, the short way round.
            return ((bankDeg - wantedBankDeg + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        /// <summary>
        /// The heading error toward a run target, in degrees
        /// -180..180, when there is one; null with no target.
        /// </summary>
        /// <param name="hasTarget">True if there is a target at all.</param>
        /// <param name="headingErrorDeg">Target heading minus heading, degrees -180..180.</param>
        public static double? HeadingToTarget(bool hasTarget, double headingErrorDeg)
        {
            return hasTarget ? headingErrorDeg : (double?)null;
        }

        /// <summary>Set when the bombing run could not start; the reason is in Message.</summary>
        bool Refuse(string reason)
        {
            Message = reason;
            return false;
        }
    }
}
