/*
 * Computes ramjet mass flow, heating and thrust in two stages. Intake fills a Result with ram
 * stagnation temperature, mass flow, specific heat and the heat the air can absorb before reaching
 * CoreTempK. Heat then adds reactor power, capped at that amount, and derives exit temperature and
 * thrust. Compute chains the two. Heat resets its own outputs on every call, so it can be
 * reapplied to one intake Result with a different power.
 */
using System;

namespace ProjectEeloo
{
    // Pure ramjet-nozzle thermodynamics. The reactor heats incoming air at
    // constant pressure before expanding it ideally to ambient.
    public static class EelooRamjet
    {
        public const double Gamma = 1.4;
        public const double GasConstant = 287.05;
        public const double CoreTempK = 1550.15;
        public const double Efficiency = 0.85;
        public const double MaxRatingKN = 5000.0;

        public static double EngineRatingKN(double thrustN, double throttle)
        {
            // Throttle under 0.005 rates zero. Otherwise thrust is scaled up to full throttle,
            // with the divisor floored at 0.05. Example: 100 kN at throttle 0.5 rates 200 kN; at
            // 0.01 it is divided by 0.05, giving 2000 kN.
            return thrustN <= 0 || throttle < 0.005
                ? 0
                : Math.Min(MaxRatingKN, thrustN / 1000.0 / Math.Max(throttle, 0.05));
        }

        public static Result Compute(double reactorPowerW, double densityKgM3,
                                     double speedMs, double ambientTempK,
                                     double intakeAreaM2 = EelooConstants.IntakeAreaM2,
                                     double gamma = Gamma, double gasConstant = GasConstant)
        {
            Result result = Intake(densityKgM3, speedMs, ambientTempK,
                                   intakeAreaM2, gamma, gasConstant);
            Heat(ref result, reactorPowerW);
            return result;
        }

        public static Result Intake(double densityKgM3, double speedMs, double ambientTempK,
                                    double intakeAreaM2 = EelooConstants.IntakeAreaM2,
                                    double gamma = Gamma, double gasConstant = GasConstant)
        {
            // A NaN ambient is reported as 293.15 K in the outputs, but the guard below still
            // returns early, because NaN > 0 is false.
            double ambient = double.IsNaN(ambientTempK) ? 293.15 : ambientTempK;
            Result result = new Result
            {
                StagnationTempK = ambient,
                ExitTempK = ambient
            };
            // Written as !(x > 0) so NaN inputs also take the early return, leaving mass flow,
            // absorbable heat and thrust at zero.
            if (!(densityKgM3 > 0) || !(speedMs > 0) || !(ambientTempK > 0)) return result;

            // Mach squared is v^2 / (gamma R T). Stagnation temperature is T (1 + (gamma - 1) / 2
            // * M^2).
            double machSquared = speedMs * speedMs / (gamma * gasConstant * ambientTempK);
            result.StagnationTempK = ambientTempK * (1 + 0.5 * (gamma - 1) * machSquared);
            result.MassFlowKgS = densityKgM3 * speedMs * intakeAreaM2;
            result.ExitTempK = result.StagnationTempK;
            result.SpeedMs = speedMs;
            // cp = gamma R / (gamma - 1), about 1004.7 J/(kg K) with the defaults.
            result.SpecificHeat = gamma * gasConstant / (gamma - 1);
            result.AbsorbableW = result.MassFlowKgS * result.SpecificHeat
                                 * Math.Max(0, CoreTempK - result.StagnationTempK);
            // CoolingFraction reaches 1 once the air can absorb 6.0e8 W.
            result.CoolingFraction = Math.Min(1, result.AbsorbableW / 6.0e8);
            return result;
        }

        public static void Heat(ref Result r, double reactorPowerW)
        {
            // Because heat is capped at AbsorbableW, the exit temperature never exceeds CoreTempK
            // while the stagnation temperature is below it.
            r.HeatAddedW = Math.Min(Math.Max(0, reactorPowerW), r.AbsorbableW);
            r.ThrustN = 0;
            r.ExitTempK = r.StagnationTempK;
            // With no mass flow, AbsorbableW is zero, so this return also keeps the division below
            // from seeing zero flow.
            if (r.HeatAddedW <= 0) return;

            r.ExitTempK = r.StagnationTempK + r.HeatAddedW / (r.MassFlowKgS * r.SpecificHeat);
            // Exit speed grows with the square root of the temperature ratio; doubling the
            // temperature multiplies speed by about 1.414.
            double exitSpeed = r.SpeedMs * Math.Sqrt(r.ExitTempK / r.StagnationTempK);
            r.ThrustN = Efficiency * r.MassFlowKgS * (exitSpeed - r.SpeedMs);
        }

        public struct Result
        {
            public double MassFlowKgS;
            public double StagnationTempK;
            public double ExitTempK;
            public double HeatAddedW;
            public double ThrustN;
            public double CoolingFraction;
            public double AbsorbableW;
            public double SpeedMs;
            public double SpecificHeat;
        }
    }
}
