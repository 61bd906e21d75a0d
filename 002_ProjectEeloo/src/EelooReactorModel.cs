/*
 * Simulates the reactor's power level, core temperature and lifecycle state, and saves and
 * restores them as one string. Start, Scram, Restart and Breach change state directly. Update is
 * called each tick to ramp power toward the demand, move the core temperature toward a level set
 * by power and airflow, and scram a running core that overheats. Demand and GovernedDemand compute
 * the demand Update expects, and StructureHeatKW turns power and core temperature into heat for
 * the surrounding structure.
 */
using System;
using System.Globalization;

namespace ProjectEeloo
{
    // Pure fission-reactor model. It keeps ramp, scram, breach and
    // coast-down state in this object.
    public sealed class EelooReactorModel
    {
        public double CoreTempC { get; private set; } = EelooConstants.AmbientC;
        public EelooReactorModel() {}

        public EelooReactorState State { get; private set; }
        public double PowerFraction { get; private set; }
        public double PowerMW { get { return PowerFraction * EelooConstants.ReactorMaxMW; } }
        public bool IsPowered { get { return State == EelooReactorState.Warming
                                           || State == EelooReactorState.Running; } }

        public void Start()
        {
            // Start only acts from Cold.
            if (State == EelooReactorState.Cold) State = EelooReactorState.Warming;
        }

        public void Scram()
        {
            // Scram is ignored unless the core is Warming or Running.
            if (!IsPowered) return;
            State = EelooReactorState.Scrammed;
            PowerFraction = 0;
        }

        // Only a scrammed core below 800 C restarts.
        public void Restart()
        {
            if (State == EelooReactorState.Scrammed && CoreTempC < EelooConstants.RestartTempC)
                State = EelooReactorState.Warming;
        }

        public void Breach()
        {
            // Breach applies from any state. Unlike Scram, it is not undone by Restart, which acts
            // only on Scrammed.
            State = EelooReactorState.Breached;
            PowerFraction = 0;
        }

        // Update is the ordinary powered path; CoolOnRails only lets an
        // unpowered core cool.
        public void Update(double dt, double demand, double airflowFraction)
        {
            if (double.IsNaN(dt) || double.IsInfinity(dt)) return;
            if (dt <= 0) return;

            // A NaN demand holds the current power, and a NaN airflow counts as full airflow.
            if (double.IsNaN(demand)) demand = PowerFraction;
            if (double.IsNaN(airflowFraction)) airflowFraction = 1;

            if (IsPowered)
            {
                // Power rises at 1 / WarmupSeconds per second but falls at PowerDropPerSecond.
                double target = clamp01(demand);
                if (PowerFraction < target)
                    PowerFraction = Math.Min(target, PowerFraction + dt / EelooConstants.WarmupSeconds);
                else
                    PowerFraction = Math.Max(target, PowerFraction - dt * EelooConstants.PowerDropPerSecond);

                // Warming ends on the first tick power reaches its target, whatever that is; a
                // demand of zero switches to Running at once.
                if (State == EelooReactorState.Warming && PowerFraction >= target)
                    State = EelooReactorState.Running;
            }

            // Only a Running core uses airflow, floored at 0.05 so the division below is at most
            // 20 times. Example: power 1 with airflow 0.5 aims at ambient + 2514.
            double airflow = State == EelooReactorState.Running
                ? Math.Max(clamp01(airflowFraction), 0.05) : 1.0;
            double targetTemp = EelooConstants.AmbientC + 1257.0 * PowerFraction / airflow;
            // First-order lag: each tick closes 1 - exp(-dt / TempTimeConstant) of the gap, so for
            // a constant target the result does not depend on how time is split into ticks.
            CoreTempC += (targetTemp - CoreTempC) * (1 - Math.Exp(-dt / EelooConstants.TempTimeConstant));
            if (double.IsNaN(CoreTempC) || double.IsInfinity(CoreTempC)) CoreTempC = EelooConstants.AmbientC;

            // Only a Running core is checked for overheat; a Warming core is not.
            if (State == EelooReactorState.Running && CoreTempC > EelooConstants.ScramTempC) Scram();
        }

        public void CoolOnRails(double dt)
        {
            // Demand 0 and airflow 0 are harmless here, since an unpowered core neither ramps
            // power nor reads airflow. The temperature relaxes toward ambient when PowerFraction
            // is zero, as Scram and Breach leave it.
            if (!IsPowered) Update(dt, 0, 0);
        }

        // While warming with the boosters attached, full power is demanded;
        // otherwise the governed demand.
        public static double Demand(EelooReactorState state, bool boostersAttached,
                                    double throttle, double airflowFraction)
        {
            return state == EelooReactorState.Warming && boostersAttached
                ? 1.0 : GovernedDemand(throttle, airflowFraction);
        }

        public static double GovernedDemand(double throttle, double airflowFraction)
        {
            // Demand is the lower of throttle and airflow, each clamped to 0..1; throttle 0.9 with
            // airflow 0.4 asks for 0.4.
            return Math.Min(clamp01(throttle), clamp01(airflowFraction));
        }

        public static double StructureHeatKW(double powerMW, double coreTempC)
        {
            // A leak share of the power, plus an extra term only for core temperature above
            // CoreTempFullC.
            return Math.Max(0, powerMW) * 1000.0 * EelooConstants.StructureLeakFraction
                 + Math.Max(0, coreTempC - EelooConstants.CoreTempFullC) * EelooConstants.HotCoreKWPerK;
        }

        // State;power;core-temp, numbers in invariant round-trip form.
        public string Save()
        {
            // Round-trip formatting with the invariant culture lets Load parse the exact doubles
            // back whatever the locale.
            return string.Join(";", new string[]
            {
                State.ToString(),
                PowerFraction.ToString("R", CultureInfo.InvariantCulture),
                CoreTempC.ToString("R", CultureInfo.InvariantCulture)
            });
        }

        public static EelooReactorModel Load(string saved)
        {
            EelooReactorModel model = new EelooReactorModel();
            string[] parts = (saved ?? string.Empty).Split(';');
            EelooReactorState savedState;
            double savedPower, savedTemp;
            // Null, a wrong field count, an unknown state name or a bad number each yield a fresh
            // model with default values, never a partial load.
            if (parts.Length == 3 &&
                Enum.TryParse(parts[0], out savedState) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out savedPower) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out savedTemp))
            {
                model.State = savedState;
                // Power is clamped to 0..1 and a non-finite temperature falls back to ambient; the
                // state is used as parsed.
                model.PowerFraction = clamp01(savedPower);
                model.CoreTempC = double.IsNaN(savedTemp) || double.IsInfinity(savedTemp) ? EelooConstants.AmbientC : savedTemp;
            }
            return model;
        }

        /// <summary>
        /// NaN fails v &gt; 0 and so maps to 0.
        /// </summary>
        static double clamp01(double v) { return v > 0 ? (v < 1 ? v : 1) : 0; }
    }
}
