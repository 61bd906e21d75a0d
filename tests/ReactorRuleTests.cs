/*
 * These tests drive the reactor, ramjet, inlet, readout, glow, radiation and trail code directly,
 * without the host, and check worked numbers and edge cases. The reactor model is stepped by
 * Update with a time step, a power target and a cooling share, so loops of Update stand for
 * seconds of flight. Loads go through the same State;power;temperature string that Save writes.
 * Every test builds its own state. One test swaps the current culture and puts it back in a
 * finally block.
 */
using System;
using System.Globalization;
using Xunit;
using static ProjectEeloo.EelooReactorState;
using static ProjectEeloo.EelooRadiation;
using static ProjectEeloo.EelooRamjet;
using Change = ProjectEeloo.EelooInlet.Change;

namespace ProjectEeloo.Tests
{
    // Rules of the reactor, ramjet, inlet, readouts and radiation (jobs 2-4, 13-16).
    public class ReactorRuleTests
    {
        /// <summary>
        /// Twenty one-second steps at full power and full cooling carry a fresh model through its
        /// warm-up to Running, the starting point for several tests.
        /// </summary>
        static EelooReactorModel WarmedUp()
        {
            var m = new EelooReactorModel();
            m.Start();
            for (int i = 0; i < 20; i++) m.Update(1, 1, 1);
            return m;
        }

        /// <summary>
        /// Power rises linearly over the 20 s warm-up. After 19 steps the fraction is 19/20 = 0.95
        /// and the state is still Warming. The twentieth step reaches Running at 600 MW, and two
        /// hundred more seconds settle the core at 1277 °C.
        /// </summary>
        [Fact]
        public void Reactor_WarmsUpOver20Seconds_ThenRunsAtFullHeat()
        {
            var m = new EelooReactorModel();
            m.Start();
            for (int i = 0; i < 19; i++) m.Update(1, 1, 1);
            Assert.Equal(Warming, m.State);
            Assert.Equal(0.95, m.PowerFraction, 9);
            m.Update(1, 1, 1);
            Assert.Equal(Running, m.State);
            Assert.Equal(600, m.PowerMW, 6);
            for (int i = 0; i < 200; i++) m.Update(1, 1, 1);
            Assert.Equal(1277, m.CoreTempC, 1);
            // Power falls at 5 per second: 1 to 0.5 in 0.1 s.
            m.Update(0.1, 0.5, 1);
            Assert.Equal(0.5, m.PowerFraction, 9);
        }

        [Fact]
        public void Reactor_ScramsOnOverheat_RestartsOnlyBelow800AfterCoolingOnRails()
        {
            var m = WarmedUp();
            double t = 0;
            // Half cooling lets a running core heat past its limit. The loop stops at 60 s so that
            // a missed scram fails the test instead of hanging. The scram lands between 1500 and
            // 1520 °C with power cut to zero, and Restart is refused while the core is hot.
            while (m.State == Running && t < 60) { m.Update(0.1, 1, 0.5); t += 0.1; }
            Assert.Equal(Scrammed, m.State);
            Assert.InRange(m.CoreTempC, 1500, 1520);
            Assert.Equal(0, m.PowerFraction);
            m.Restart();
            Assert.Equal(Scrammed, m.State);
            while (m.CoreTempC >= 800) m.CoolOnRails(0.5);
            m.Restart();
            Assert.Equal(Warming, m.State);
            // Powered, the core does not move on rails; a bad dt changes nothing.
            double before = m.CoreTempC;
            m.CoolOnRails(5);
            // Both a NaN step and a negative step leave the core unchanged.
            m.Update(double.NaN, 1, 1);
            m.Update(-1, 1, 1);
            Assert.Equal(before, m.CoreTempC);
            // Only Running scrams on heat.
            m = EelooReactorModel.Load("Warming;0;1600");
            m.Update(0.1, 1, 1);
            Assert.Equal(Warming, m.State);
        }

        /// <summary>
        /// Each button acts from one state only. Restart at exactly 800 °C stays Scrammed, so the
        /// restart limit is strictly below 800.
        /// </summary>
        [Theory]
        [InlineData("Scrammed;0;800", "Restart", Scrammed)]
        [InlineData("Running;1;500", "Restart", Running)]
        [InlineData("Scrammed;0;100", "Start", Scrammed)]
        [InlineData("Cold;0;20", "Scram", Cold)]
        public void Reactor_ButtonsActOnlyFromTheirStates(string saved, string action, EelooReactorState expected)
        {
            var m = EelooReactorModel.Load(saved);
            typeof(EelooReactorModel).GetMethod(action).Invoke(m, null);
            Assert.Equal(expected, m.State);
        }

        [Fact]
        public void Reactor_SaveLoadRoundTripsInAnyCulture()
        {
            // Odd fractional values are saved under de-DE, where the decimal separator is a comma,
            // so a culture-bound number format would break the round trip. The old culture is
            // restored in finally so later tests are not affected.
            var m = WarmedUp();
            m.Update(0.37, 0.3, 0.71);
            CultureInfo old = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var back = EelooReactorModel.Load(m.Save());
                Assert.Equal(m.State, back.State);
                Assert.Equal(m.PowerFraction, back.PowerFraction);
                Assert.Equal(m.CoreTempC, back.CoreTempC);
            }
            finally { CultureInfo.CurrentCulture = old; }
            // A saved power above 1 is clamped to 1 on load.
            Assert.Equal(1.0, EelooReactorModel.Load("Running;1.7;100").PowerFraction);
        }

        /// <summary>
        /// A null string, an unknown state name, a non-number or an extra field each give a fresh
        /// Cold model at 0 power and 20 °C instead of an error.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("Hot;0.5;100")]
        [InlineData("Running;x;100")]
        [InlineData("Running;0.5;100;1")]
        public void Reactor_LoadOfBadInputGivesAFreshModel(string saved)
        {
            var m = EelooReactorModel.Load(saved);
            Assert.Equal(Cold, m.State);
            Assert.Equal(0, m.PowerFraction);
            Assert.Equal(20, m.CoreTempC);
        }

        [Fact]
        public void Reactor_DemandAndStructureHeat()
        {
            // While warming the demand is full whatever the other inputs are, and GovernedDemand
            // gives zero for a NaN input.
            Assert.Equal(1.0, EelooReactorModel.Demand(Warming, true, 0.2, 0.1));
            Assert.Equal(0.3, EelooReactorModel.Demand(Running, true, 0.8, 0.3));
            Assert.Equal(0, EelooReactorModel.GovernedDemand(1.5, double.NaN));
            Assert.Equal(2350, EelooReactorModel.StructureHeatKW(600, 1300), 6);
        }

        [Fact]
        public void Ramjet_IntakeAndHeatGiveTheWorkedNumbers()
        {
            // The stagnation temperature follows T + V²/(2·cp): 288 + 680²/(2 × 1004.675) ≈ 288 +
            // 230.1 = 518.1 K.
            var r = Intake(1.0, 680, 288);
            Assert.Equal(518.1, r.StagnationTempK, 0);
            Assert.Equal(952, r.MassFlowKgS, 6);
            Assert.Equal(1004.675, r.SpecificHeat, 3);
            Assert.Equal(1.0, r.CoolingFraction);
            // Stagnation hotter than the core: no heat can go in, so no thrust.
            var hot = Compute(6e8, 0.1, 2000, 250);
            Assert.Equal(0, hot.CoolingFraction);
            Assert.Equal(0, hot.ThrustN);
            // A temperature ratio of 2.25 gives 1.5 times the inlet speed.
            var h = new Result
            { StagnationTempK = 400, MassFlowKgS = 10, SpecificHeat = 1000, SpeedMs = 200, AbsorbableW = 1e9 };
            // 5 MW into 10 kg/s at 1000 J/(kg·K) lifts 400 K by 500 K to 900 K. The square root of
            // 900/400 is 1.5, which turns 200 m/s into 300 m/s. The 100 m/s gain times 10 kg/s
            // times 0.85 gives the thrust. With no heat, the exit stays at the stagnation
            // temperature and the thrust is zero.
            Heat(ref h, 5e6);
            Assert.Equal(900, h.ExitTempK, 6);
            Assert.Equal(0.85 * 10 * 100, h.ThrustN, 6);
            Heat(ref h, 0);
            Assert.Equal(0, h.ThrustN);
            Assert.Equal(400, h.ExitTempK);
        }

        /// <summary>
        /// The rating divides thrust by throttle, so 200 kN at half throttle reads 400 kN. A 1%
        /// throttle reads 4000 rather than 20000, and 0.4% reads 0. 10000 kN at full throttle is
        /// held to 5000.
        /// </summary>
        [Theory]
        [InlineData(200000, 0.5, 400)]
        [InlineData(200000, 0.01, 4000)]
        [InlineData(200000, 0.004, 0)]
        [InlineData(1e7, 1, 5000)]
        [InlineData(0, 1, 0)]
        public void Ramjet_EngineRating(double thrustN, double throttle, double expectedKN)
        {
            Assert.Equal(expectedKN, EngineRatingKN(thrustN, throttle), 6);
        }

        [Fact]
        public void Inlet_UnstartsAbove45_RestartsAfter2sBelow4()
        {
            var inlet = new EelooInlet();
            // Exactly Mach 4.5 keeps the inlet started, while 4.51 unstarts it and cuts capture to
            // 0.2. Three half-second frames at Mach 3.9 make only 1.5 s, short of the 2 s needed
            // to restart.
            Assert.Equal(Change.None, inlet.Update(0.1, 4.5));
            Assert.Equal(Change.Unstarted, inlet.Update(0.1, 4.51));
            Assert.Equal(0.2, inlet.CaptureFactor);
            for (int i = 0; i < 3; i++) Assert.Equal(Change.None, inlet.Update(0.5, 3.9));
            // A frame at Mach 4 starts the count again.
            Assert.Equal(Change.None, inlet.Update(0.5, 4.0));
            for (int i = 0; i < 3; i++) Assert.Equal(Change.None, inlet.Update(0.5, 3.9));
            Assert.Equal(Change.Restarted, inlet.Update(0.5, 3.9));
            // After Restore(false), a started inlet reports no change even at Mach 3.
            inlet.Restore(false);
            Assert.Equal(Change.None, inlet.Update(1.9, 3));
        }

        [Fact]
        public void Readouts_AndGlow_FollowTheState()
        {
            Assert.Equal("Cold", EelooReadout.Reactor("Cold", false, 0, 25));
            // Readouts round thrust to whole kN and show cooling as a percentage, so 250.2 becomes
            // 250 and 0.42 becomes 42%. The glow is black at 450 and (1, 0.65, 0.15) at 1400.
            Assert.Equal("250 kN, exhaust 900 °C, cooling air 42%", EelooReadout.Ramjet(true, 250.2, 900, 0.42, true));
            double r, g, b;
            EelooGlow.ColorForTemp(450, out r, out g, out b);
            Assert.Equal(0, r + g + b);
            EelooGlow.ColorForTemp(1400, out r, out g, out b);
            Assert.Equal(new[] { 1, 0.65, 0.15 }, new[] { r, g, b });
        }

        [Fact]
        public void Radiation_DoseRateExposureRespawnAndThresholds()
        {
            Assert.Equal(136, DoseRate(600, 10), 9);
            Assert.Equal(6800, DoseRate(300, 0.5), 9);
            Assert.Equal(0.3, ExposureSeconds(100, 0.5, 99.8), 9);
            Assert.Equal(0, ExposureSeconds(100, 0.5, 90));
            // RespawnPeriod passes a positive period through unchanged, turns 0 into -1, and gives
            // null for a negative value.
            Assert.Equal(5.0, RespawnPeriod(5));
            Assert.Equal(-1.0, RespawnPeriod(0));
            Assert.Null(RespawnPeriod(-1));
            // A threshold counts once, crossed upward, highest first.
            Assert.Equal(Threshold.Lethal, Crossed(0, 7));
            Assert.Equal(Threshold.Warn2, Crossed(0.5, 1));
            Assert.Equal(Threshold.Warn1, Crossed(0.05, 0.2));
            // Going from 1 to 5.9 crosses no new threshold.
            Assert.Equal(Threshold.None, Crossed(1, 5.9));
        }

        [Fact]
        public void Trail_RecordsOncePerSecondWhilePowered_PrunesAndDecays()
        {
            var trail = new EelooTrailModel();
            var p = new EelooVec(0, 0, 0);
            // With zero power nothing is recorded. At 100 MW a point is taken at once, and the
            // next one only after a full second has passed.
            Assert.False(trail.AddIfDue(p, 0, 0));
            Assert.True(trail.AddIfDue(p, 100, 0));
            Assert.False(trail.AddIfDue(p, 100, 0.5));
            Assert.True(trail.AddIfDue(p, 100, 1.0));
            Assert.Equal(100 * 0.005 * Math.Exp(-1), trail.StrengthMW(0, 60), 9);
            // Points at seconds 2 to 499 push the count up to MaxPoints, with the oldest dropped
            // so that the point at 100 comes first. Pruning at 499.5 then removes everything older
            // than 300 s, leaving 300 points from 200 on.
            for (int i = 2; i < 500; i++) trail.AddIfDue(p, 100, i);
            Assert.Equal(EelooTrailModel.MaxPoints, trail.Count);
            Assert.Equal(100, trail[0].Time);
            trail.Prune(499 + 0.5);
            Assert.Equal(300, trail.Count);
            Assert.Equal(200, trail[0].Time);
        }
    }
}
