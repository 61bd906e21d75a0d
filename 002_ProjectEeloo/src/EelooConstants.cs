/*
 * Holds the tuning numbers for the reactor, intake, dose, trail, warheads and low-level run as
 * compile-time constants with no state. Because they are const, any assembly that reads them
 * embeds the values when it is compiled, so a change needs that reader rebuilt.
 */
namespace ProjectEeloo
{
    public static class EelooConstants
    {
        // Reactor.
        public const double ReactorMaxMW = 600;
        /// <summary>
        /// Sits between RestartTempC and ScramTempC, keeping the order 800 &lt; 1277 &lt; 1500.
        /// </summary>
        public const double CoreTempFullC = 1277;
        public const double AmbientC = 20;
        public const double ScramTempC = 1500;
        public const double RestartTempC = 800;
        public const double WarmupSeconds = 20;
        public const double PowerDropPerSecond = 5;
        public const double StructureLeakFraction = 0.002;
        public const double HotCoreKWPerK = 50;
        public const double TempTimeConstant = 10;

        // Intake and engine.
        public const double IntakeAreaM2 = 1.4;
        public const double ThrustMultiplier = 1.5;
        public const double UnstartMach = 4.5;
        /// <summary>
        /// Lies 0.5 below UnstartMach (4.5), leaving a band between the two thresholds.
        /// </summary>
        public const double RestartMach = 4;
        public const double RestartSeconds = 2;
        public const double UnstartCapture = 0.2;

        // Radioactivity.
        public const double DoseK = 13600;
        public const double DoseWarn1 = 0.1;
        public const double DoseWarn2 = 1;
        public const double DoseLethal = 6;
        public const double BreachPowerThreshold = 0.1;

        // Trail and breach.
        public const double TrailFraction = 0.005;
        public const double TrailIntervalSeconds = 1;
        public const double TrailDecaySeconds = 60;
        /// <summary>
        /// Five times TrailDecaySeconds: 300 / 60 = 5.
        /// </summary>
        public const double TrailLifeSeconds = 300;
        public const double BreachStrength = 0.1;
        public const double BreachSeconds = 600;

        // Warheads.
        public const int WarheadCount = 16;
        /// <summary>
        /// Sixteen warheads at 0.5 t each make 8 t in all.
        /// </summary>
        public const double WarheadMassT = 0.5;
        public const double AutoReleaseSeconds = 60;
        public const double TossUpMs = 30;
        public const double TossBackMs = 10;
        public const double WarheadArmSeconds = 2;
        public const double WarheadSafetySeconds = 120;
        public const double TossMaxCrossTrackM = 400;
        public const double FireballRadiusM = 280;
        public const double CloudTopM = 3000;
        /// <summary>
        /// The default of 1500 lies inside the 500 to 5000 range set by the next two constants.
        /// </summary>
        public const double DamageRadiusM = 1500;
        public const double DamageRadiusMinM = 500;
        public const double DamageRadiusMaxM = 5000;

        // Low-level run.
        public const double RunHeightM = 150;
        /// <summary>
        /// Leaves 50 m of margin below the 150 m RunHeightM.
        /// </summary>
        public const double RunHeightMinM = 100;
        public const double RunMach = 3;
        public const double LookaheadStepM = 250;
        /// <summary>
        /// An exact multiple of the step: 5000 / 250 = 20 steps.
        /// </summary>
        public const double LookaheadRangeM = 5000;
        public const double LookaheadClimbDeg = 8;
        public const double MaxG = 6;
        public const double MaxClimbDeg = 30;
        public const double MaxDiveDeg = 10;
        public const double RunMaxEngageAltM = 20000;
        public const double RunCaptureBandM = 30;
    }
}
