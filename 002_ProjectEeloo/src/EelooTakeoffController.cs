using System;

namespace ProjectEeloo
{
    /// <summary>
    /// Where the take-off autopilot is.
    /// </summary>
    public enum EelooTakeoffPhase
    {
        /// <summary>Nothing is flown.</summary>
        Idle,
        /// <summary>
        /// The nose stays level until the rail has been cleared and the
        /// machine has speed.
        /// </summary>
        ClearRail,
        /// <summary>Climbing towards the cruise height.</summary>
        Climb,
        /// <summary>Flying the commanded cruise height above the ground.</summary>
        Cruise,
        /// <summary>Flying was given up; the pilot has the controls.</summary>
        Ended,
    }

    /// <summary>
    /// The state behind ModuleEelooAutopilot's take-off autopilot,
    /// with none of the body code in it.
    ///
    /// It holds the phase, the rail-clearing timer, the slow-aircraft
    /// climb limit, and the rules for handing the controls back.
    /// EelooRunController is the same cut for the bombing run.
    /// </summary>
    public sealed class EelooTakeoffController
    {
        /// <summary>
        /// How long on the rail before the nose is let go, seconds.
        /// </summary>
        public const double ClearRailSeconds = 1.5;

        /// <summary>
        /// The speed the aircraft must also have before the rail-clearing
        /// phase ends, m/s: the phase ends when both the timer and this
        /// speed have passed.
        /// </summary>
        public const double ClearRailSpeedMs = 80.0;

        /// <summary>
        /// Below this airspeed, once the boosters are gone, the climb is
        /// held to SlowClimbDeg.
        /// </summary>
        public const double SlowSpeedMs = 400.0;

        /// <summary>The steepest climb a slow aircraft is given, in degrees.</summary>
        public const double SlowClimbDeg = 2.0;

        /// <summary>
        /// The climb turns into the cruise once the height error is this
        /// small, metres.
        /// </summary>
        public const double CruiseCaptureM = 50.0;

        /// <summary>The lowest cruise height the autopilot holds, in metres above the ground.</summary>
        public const double MinCruiseHeightM = 300.0;

        /// <summary>The highest cruise height the autopilot holds, in metres above the ground.</summary>
        public const double MaxCruiseHeightM = 5000.0;

        /// <summary>The cruise height, metres above the ground.</summary>
        readonly double cruiseHeight;

        /// <summary>How long the autopilot has held the rail.</summary>
        double railTime;

        /// <summary>The message the body should show the player (the narration).</summary>
        public string Message { get; private set; } = string.Empty;

        /// <summary>An autopilot that cruises at cruiseHeight, clamped to the 300..5000 m band.</summary>
        public EelooTakeoffController(double cruiseHeight)
        {
            // A request of 100 becomes 300, and 8000 becomes 5000.
            this.cruiseHeight = Math.Max(MinCruiseHeightM,
                Math.Min(MaxCruiseHeightM, cruiseHeight));
        }

        /// <summary>Where the take-off autopilot is.</summary>
        public EelooTakeoffPhase Phase { get; private set; } = EelooTakeoffPhase.Idle;

        /// <summary>The target flight path the autopilot last commanded.</summary>
        public double TargetFlightPathDeg { get; private set; }

        /// <summary>
        /// True while the autopilot's guidance owns the controls at all,
        /// from the rail-clearing phase through the cruise.
        /// </summary>
        public bool Flying =>
            Phase == EelooTakeoffPhase.ClearRail
            || Phase == EelooTakeoffPhase.Climb
            || Phase == EelooTakeoffPhase.Cruise;

        /// <summary>
        /// True once the attitude loop is being driven by the target —
        /// that is, past the rail-clearing hold and not yet handed back.
        /// </summary>
        public bool Steering =>
            Phase == EelooTakeoffPhase.Climb || Phase == EelooTakeoffPhase.Cruise;

        /// <summary>The height the cruise is held at, in metres (clamped 300..5000).</summary>
        public double CruiseHeight => cruiseHeight;

        /// <summary>
        /// Starts the take-off autopilot, if it is idle.
        /// </summary>
        public void Start()
        {
            // Only an idle autopilot starts. Once Ended, Start does nothing.
            if (Phase != EelooTakeoffPhase.Idle)
            {
                return;
            }
            Phase = EelooTakeoffPhase.ClearRail;
            // The rail timer restarts with each start.
            railTime = 0.0;
            Message = "Take-off autopilot: climbing to "
                + cruiseHeight.ToString("0") + " m. Move the controls to take over.";
        }

        /// <summary>
        /// Gives up flying and hands the controls back, for the given
        /// reason.
        /// </summary>
        public void End(string reason)
        {
            if (!Flying)
            {
                return;
            }
            Phase = EelooTakeoffPhase.Ended;
            Message = reason;
        }

        /// <summary>
        /// One frame of the autopilot's own state — the
        /// decisions, not the body writes. Called before the flight
        /// computer, with where the aircraft is and whether the player
        /// moved the controls.
        /// </summary>
        public void Update(double dt, double altitudeAsl, double desiredAsl, double speedMs,
            bool manualInput, bool boostersGone, bool reactorRunning,
            bool inAtmosphere)
        {
            if (!Flying)
            {
                return;
            }
            // The first movement of the controls passes them to the player.
            if (manualInput)
            {
                // This is checked first, so the player's input wins over every other reason.
                End("Take-off autopilot off: manual control.");
                return;
            }
            if (!inAtmosphere)
            {
                // Past the air there is nothing for the wings.
                End("Take-off autopilot off: left the atmosphere.");
                return;
            }
            // Boosters gone and the reactor off leaves nothing to fly on;
            // the autopilot hands the controls back.
            if (boostersGone && !reactorRunning)
            {
                // While the boosters still burn, a stopped reactor does not end the flight.
                End("Take-off autopilot off: reactor not running.");
                return;
            }
            // Rail clearing first: the nose is held until both the time
            // and the speed have passed.
            if (Phase == EelooTakeoffPhase.ClearRail)
            {
                // dt adds up only while the nose is held on the rail. TargetFlightPathDeg is not
                // written during the hold.
                railTime += dt;
                if (railTime < ClearRailSeconds || speedMs < ClearRailSpeedMs)
                {
                    return;
                }
                // There is no return here, so on the frame the hold ends the target is already
                // worked out.
                Phase = EelooTakeoffPhase.Climb;
            }
            // The height error: desiredAsl minus altitudeAsl.
            double heightError = desiredAsl - altitudeAsl;
            // The target flight path for the height error. Below the
            // slow-aircraft speed it is capped so the machine climbs
            // nearly level until it has the speed to climb.
            double target = EelooRunController.FlightPathFor(heightError, speedMs);
            if (boostersGone && speedMs < SlowSpeedMs)
            {
                // Only the climb is capped; a descent target passes unchanged. With the boosters
                // gone at 300 m/s, a 6 degree climb target becomes 2.
                target = Math.Min(target, SlowClimbDeg);
            }
            TargetFlightPathDeg = target;
            // Cruise: once close to the commanded height, the climb is
            // done; the autopilot keeps holding the height until the
            // player takes over.
            if (Phase == EelooTakeoffPhase.Climb && boostersGone
                && Math.Abs(heightError) < CruiseCaptureM)
            {
                // Capture also waits for the boosters to be gone; until then the phase stays Climb
                // even at the height. An error within 50 m on either side counts. Cruise never
                // ends by itself, only through End.
                Phase = EelooTakeoffPhase.Cruise;
                Message = "Take-off complete: cruising " + cruiseHeight.ToString("0")
                    + " m above the ground. Move the controls to take over.";
            }
        }
    }
}
