/*
 * Checks the flight rules as plain functions and small state machines, with no host run. The rules
 * cover ballistics, the warhead fuse, the toss release, the bombing-run and takeoff controllers,
 * the PID, terrain lookahead, target tracking, launch geometry, floor lift, rail guide and pad.
 * Static imports let the tests call the rule helpers unqualified. Most stateful checks feed a
 * series of Update calls, so the order and count of calls are part of what is pinned. Inline-data
 * rows list several failing conditions together, so the expected message shows which check wins.
 */
using System;
using Xunit;
using static ProjectEeloo.EelooLaunchGeometry;
using static ProjectEeloo.EelooRailGuide;
using static ProjectEeloo.EelooPadRule;
using static ProjectEeloo.EelooBallistics;
using static ProjectEeloo.EelooRunController;

namespace ProjectEeloo.Tests
{
    // Rules of the warheads, autopilot and launcher (jobs 7, 8, 17-20).
    public class FlightRuleTests
    {
        /// <summary>
        /// Up is +Y and East is +X; tests pass them as world up and travel direction.
        /// </summary>
        static readonly EelooVec Up = new EelooVec(0, 1, 0), East = new EelooVec(1, 0, 0);

        static EelooVec V(double x, double y, double z) { return new EelooVec(x, y, z); }

        /// <summary>
        /// Compares by the length of the difference vector; on failure the message prints the
        /// actual vector.
        /// </summary>
        static void Near(EelooVec expected, EelooVec actual, double tolerance = 1e-9)
        {
            Assert.True((expected - actual).Length <= tolerance, $"({actual.X}, {actual.Y}, {actual.Z})");
        }

        [Fact]
        public void Ballistics_TossVelocity_DragAndBlastReach()
        {
            // Tossing at (200,0,0) with Up gives (190,30,0): 10 taken from forward speed and 30
            // added upward.
            Near(V(190, 30, 0), TossVelocity(V(200, 0, 0), Up));
            EelooVec pos = default, vel = V(100, 0, 0);
            // One 1 s step with coefficient 0.0001 takes 100 down to 99, which matches a loss of
            // 0.0001 × 100² × 1 = 1.
            Step(ref pos, ref vel, default, 0.0001, 1);
            Near(V(99, 0, 0), vel);
            // With the missile 1500 along X from the blast point, MissileInsideBlast must be false
            // for these arguments.
            Assert.False(MissileInsideBlast(default, East * 100, V(1500, 0, 0), 10, 500));
        }

        [Fact]
        public void Ballistics_PredictImpactAndFallStopAtTheGround()
        {
            var g = V(0, -10, 0);
            Func<EelooVec, double> ground = p => p.Y;
            double fallTime;
            // From 500 m with g = 10 downward, the fall takes √(2·500/10) = 10 s and covers 100 ×
            // 10 = 1000 m along X. The ground function is Y, so impact is at Y = 0.
            EelooVec impact = PredictImpact(V(0, 500, 0), East * 100, g, 0, ground, out fallTime);
            Assert.Equal(10, fallTime, 2);
            Near(V(1000, 0, 0), impact, 1);

            int steps = 0;
            EelooVec pos = V(0, 5, 0), vel = default;
            // The closure counts gravity calls: a drop from 5 m lands after two, and landing
            // zeroes the velocity.
            double h = Fall(ref pos, ref vel, p => { steps++; return g; }, 0, 10, ground);
            Assert.Equal(2, steps);
            Near(default, vel);
            pos = V(0, 1000, 0);
            // From 1000 m the ground is not reached in 1.2 s, so velocity is −10 × 1.2 = −12.
            Fall(ref pos, ref vel, p => g, 0, 1.2, ground);
            Near(V(0, -12, 0), vel);
        }

        [Fact]
        public void Fuse_FiresOnGroundOnlyOnceArmed_AndAt120s()
        {
            var fuse = new EelooWarheadFuse();
            // At height 0 the first update does not fire and the second does, so arming takes one
            // update.
            Assert.False(fuse.Update(1, 0));
            Assert.True(fuse.Update(1, 0));
            fuse = new EelooWarheadFuse();
            // 1199 steps of 0.1 s at height 100 stay quiet, and the 1200th, at 120 s, fires.
            for (int i = 0; i < 1199; i++) Assert.False(fuse.Update(0.1, 100));
            Assert.True(fuse.Update(0.1, 100));
        }

        [Fact]
        public void TossTrigger_ReleasesOnceWhenTheTargetPassesTheImpact()
        {
            var toss = new EelooTossTrigger();
            var target = V(1000, 5000, 0);
            // Impacts at 1010, 950, then 1010 against a target at x = 1000. Only the third call
            // releases, once the impact has passed the target. A later 1020 gets no second
            // release, and the target's 5000 height does not stop release.
            Assert.False(toss.ShouldRelease(V(1010, 0, 0), target, East, Up));
            Assert.False(toss.ShouldRelease(V(950, 0, 0), target, East, Up));
            Assert.True(toss.ShouldRelease(V(1010, 0, 0), target, East, Up));
            Assert.False(toss.ShouldRelease(V(1020, 0, 0), target, East, Up));
            toss.Reset();
            // After Reset, a target 400 to the side is not released on when the impact passes it.
            // CanBeHit shows 400 is already out and 399 is in.
            var wide = V(1000, 0, 400);
            Assert.False(toss.ShouldRelease(V(990, 0, 0), wide, East, Up));
            Assert.False(toss.ShouldRelease(V(1010, 0, 0), wide, East, Up));
            Assert.True(EelooTossTrigger.CanBeHit(false, 399));
            Assert.False(EelooTossTrigger.CanBeHit(false, 400));
        }

        [Theory]
        [InlineData(80000, 0, false, "No warheads left.")]
        [InlineData(20000, 5, true, "Bombing run: diving")]
        public void Run_EngageRefusesInOrder(double altitude, int warheads, bool ok, string message)
        {
            // At 80000 with no warheads the refusal is "No warheads left.", and the phase stays
            // Idle.
            var run = new EelooRunController(150);
            Assert.Equal(ok, run.TryEngage(altitude, 70000, warheads));
            Assert.StartsWith(message, run.Message);
            Assert.Equal(ok ? EelooRunPhase.Dive : EelooRunPhase.Idle, run.Phase);
        }

        [Theory]
        [InlineData(true, false, false, 5, EelooRunPhase.Aborted, "manual control.")]
        [InlineData(false, false, false, 5, EelooRunPhase.Aborted, "reactor not running.")]
        [InlineData(false, true, false, 0, EelooRunPhase.Aborted, "left the atmosphere.")]
        [InlineData(false, true, true, 0, EelooRunPhase.Done, "complete: control returned.")]
        public void Run_UpdateAbortsInOrder(bool manual, bool reactor, bool air, int warheads, EelooRunPhase phase, string message)
        {
            var run = new EelooRunController(150);
            run.TryEngage(10000, 70000, 5);
            // Rows put abort checks in order: manual control first, then reactor, then atmosphere.
            // When every check passes with no warheads, the run ends as Done.
            run.Update(0.1, 9000, 1000, 10000, 300, manual, reactor, air, warheads);
            Assert.Equal(phase, run.Phase);
            Assert.EndsWith(message, run.Message);
        }

        [Fact]
        public void Run_DiveTurnsToFollowNearRunHeight_ReleaseHandsBack()
        {
            var run = new EelooRunController(40);
            run.TryEngage(3000, 70000, 5);
            // At 135 the run keeps diving at −10°. At 125 it turns to Follow. Engaging again while
            // following succeeds and keeps following.
            run.Update(0.1, 135, 1000, 3000, 300, false, true, true, 5);
            Assert.Equal(EelooRunPhase.Dive, run.Phase);
            Assert.Equal(-10, run.TargetFlightPathDeg, 9);
            run.Update(0.1, 125, 2000, 2900, 300, false, true, true, 5);
            Assert.Equal(EelooRunPhase.Follow, run.Phase);
            Assert.True(run.TryEngage(3000, 70000, 5));
            Assert.Equal("Bombing run: following terrain.", run.Message);
            run.NotifyReleasedOnTarget();
            Assert.Equal(EelooRunPhase.Done, run.Phase);
            Assert.StartsWith("Warhead released on target", run.Message);
        }

        [Fact]
        public void Run_FlightPathAndBankWorkedNumbers()
        {
            // A −1000 input clamps to −10 and NaN gives 0.
            Assert.Equal(6.115, FlightPathFor(100, 300), 2);
            Assert.Equal(-10, FlightPathFor(-1000, 300));
            Assert.Equal(0, FlightPathFor(double.NaN, 300));
            // 20 gives −40, but 45 gives −60, not −90.
            Assert.Equal(-40, WantedBankDeg(20));
            Assert.Equal(-60, WantedBankDeg(45));
            // The pitch scale for 45 is √0.5, which is cos 45°; 200 gives 0.
            Assert.Equal(Math.Sqrt(0.5), PitchScaleForBank(45), 9);
            Assert.Equal(0, PitchScaleForBank(200));
            // The 210° gap between −40 and 170 is wrapped to −150.
            Assert.Equal(-150, RollError(-40, 170), 9);
            // 0.03 itself is not readable; anything above it is.
            Assert.False(BankReadable(0.03));
            Assert.True(BankReadable(0.031));
        }

        [Fact]
        public void Takeoff_ClearsRail_ClimbsSlowlyAfterBoosters_ThenCruises()
        {
            var ap = new EelooTakeoffController(8000);
            ap.Start();
            // ClearRail holds through 1 s at 100 and 0.5 s at 50. One more 0.1 s step at 100 moves
            // it to Climb at 30°.
            ap.Update(1.0, 0, 5000, 100, false, false, false, true);
            ap.Update(0.5, 0, 5000, 50, false, false, false, true);
            Assert.Equal(EelooTakeoffPhase.ClearRail, ap.Phase);
            ap.Update(0.1, 0, 5000, 100, false, false, false, true);
            Assert.Equal(EelooTakeoffPhase.Climb, ap.Phase);
            Assert.Equal(30, ap.TargetFlightPathDeg);
            // With boosters gone and the reactor on, the climb flattens to 2°.
            ap.Update(0.1, 4000, 5000, 300, false, true, true, true);
            Assert.Equal(2, ap.TargetFlightPathDeg);
            // At 4960 of 5000 with boosters present it stays in Climb. At 5040 with boosters gone
            // it cruises with a negative flight path.
            ap.Update(0.1, 4960, 5000, 300, false, false, true, true);
            Assert.Equal(EelooTakeoffPhase.Climb, ap.Phase);
            ap.Update(0.1, 5040, 5000, 300, false, true, true, true);
            Assert.Equal(EelooTakeoffPhase.Cruise, ap.Phase);
            Assert.True(ap.TargetFlightPathDeg < 0);
            // After End, Start does not restart the controller; the phase stays Ended.
            ap.End("off");
            ap.Start();
            Assert.Equal(EelooTakeoffPhase.Ended, ap.Phase);
        }

        [Theory]
        [InlineData(true, false, true, false, "off: manual control.")]
        [InlineData(false, false, true, false, "off: left the atmosphere.")]
        [InlineData(false, true, true, false, "off: reactor not running.")]
        [InlineData(false, true, false, false, null)]
        public void Takeoff_EndsInOrder(bool manual, bool air, bool boostersGone, bool reactor, string message)
        {
            var ap = new EelooTakeoffController(1000);
            ap.Start();
            // Rows put the checks in order: manual control, then leaving the atmosphere, then the
            // reactor once boosters are gone. With boosters still on and the reactor off, nothing
            // ends and ClearRail continues.
            ap.Update(0.1, 0, 1000, 100, manual, boostersGone, reactor, air);
            Assert.Equal(message == null ? EelooTakeoffPhase.ClearRail : EelooTakeoffPhase.Ended, ap.Phase);
            if (message != null) Assert.EndsWith(message, ap.Message);
        }

        [Fact]
        public void Pid_HoldsTheIntegralWhenSaturated_NoFirstKick()
        {
            var pid = new EelooPid(1, 1, 0, -1, 1);
            // Limits are −1..1. The first two calls are saturated at 1. The third call's −0.5
            // shows the integral did not keep growing during the saturated second call.
            Assert.Equal(1, pid.Update(0.5, 1));
            Assert.Equal(1, pid.Update(0.5, 1));
            Assert.Equal(-0.5, pid.Update(-0.5, 1), 9);
            // NaN error gives 0. A zero time step gives the proportional term only, 0.25.
            Assert.Equal(0, pid.Update(double.NaN, 1));
            Assert.Equal(0.25, pid.Update(0.25, 0), 9);
            var d = new EelooPid(0, 0, 1, -100, 100);
            // A derivative-only PID gives 0 on its first call, with no kick. The second gives (7 −
            // 5) / 1 = 2.
            Assert.Equal(0, d.Update(5, 1));
            Assert.Equal(2, d.Update(7, 1), 9);
        }

        [Fact]
        public void Lookahead_HighestTerrainLessTheClimbAllowance()
        {
            // A skipped sample keeps its index, so the distance to 500 m terrain stays 300 m.
            Assert.Equal(573.75, EelooTerrainLookahead.DesiredAltitudeAsl(new[] { double.NaN, 0, 0, 500 }, 100, 100, 5), 2);
            // An empty sample array returns 100 for these arguments rather than throwing.
            Assert.Equal(100, EelooTerrainLookahead.DesiredAltitudeAsl(new double[0], 100, 100, 5));
        }

        [Fact]
        public void TargetWatch_ReportsChangeByValue_AndLossOnce()
        {
            var watch = new EelooTargetWatch();
            // Changes are compared by value: a new string equal to "A" is Same. Null after a
            // target is Lost only once, and Reset lets "B" count as Changed.
            Assert.Equal(EelooTargetChange.Same, watch.Update(null));
            Assert.Equal(EelooTargetChange.Changed, watch.Update("A"));
            Assert.Equal(EelooTargetChange.Same, watch.Update(new string('A', 1)));
            Assert.Equal(EelooTargetChange.Lost, watch.Update(null));
            Assert.Equal(EelooTargetChange.Same, watch.Update(null));
            watch.Reset();
            Assert.Equal(EelooTargetChange.Changed, watch.Update("B"));
        }

        [Fact]
        public void LaunchGeometry_WorkedNumbers()
        {
            Assert.Equal(5.6, EditorTowerLength(5, 0), 9);
            // A 0.3 sink lifts 0.3, but 0.005 is ignored and gives 0.
            Assert.Equal(0.3, LiftAboveFloor(-0.3), 9);
            Assert.Equal(0, LiftAboveFloor(-0.005));
            // 4 gives −3 and −20 gives 15: opposite in sign and smaller in size.
            Assert.Equal(-3, GroundFitShiftM(4));
            Assert.Equal(15, GroundFitShiftM(-20));
            EelooVec nose, belly;
            // At 90° the nose points Up and the belly East. At 0° the nose still climbs, with Y
            // equal to sin 15°.
            TargetAxes(90, East, Up, out nose, out belly);
            Near(Up, nose);
            Near(East, belly);
            TargetAxes(0, East, Up, out nose, out belly);
            Assert.Equal(Math.Sin(15 * Math.PI / 180), nose.Y, 9);
            // The heading comes back as a unit vector: (0,0,2) becomes (0,0,1).
            Near(V(0, 0, 1), Heading(Up, V(0, 0, 2), Up));
            // Y = 3 is kept, and the horizontal offset comes out with length 1.34 in both cases.
            Near(V(0, 3, 1.34), CradleOrigin(Up, East, V(0, 3, 0.5)));
            Near(V(1.34, 3, 0), CradleOrigin(Up, East, V(0.3, 3, 0.3)));
        }

        [Fact]
        public void FloorLift_BacksOffWhenTheFootDoesNotMove_UntilClear()
        {
            var lift = new EelooFloorLift();
            // The lift follows the foot from −0.3 to −0.2. When the foot then moves only 0.005,
            // the lift backs off to 0 and stays there until the foot reaches 0. After that, a new
            // −0.3 is lifted again.
            Assert.Equal(0.3, lift.Update(-0.3), 9);
            Assert.Equal(0.2, lift.Update(-0.2), 9);
            Assert.Equal(0, lift.Update(-0.195));
            Assert.Equal(0, lift.Update(-0.1));
            Assert.Equal(0, lift.Update(0));
            Assert.Equal(0.3, lift.Update(-0.3), 9);
        }

        [Fact]
        public void RailGuideAndPad_LetGoAndRemoveByTheirLimits()
        {
            // Holds lets go at 3 and on a negative second argument. Support cancels all of gravity
            // across an East rail and none of it along an Up rail.
            Assert.Equal(20.7, ClearTravelM(0), 9);
            Assert.True(Holds(2.9, 5, 20.7));
            Assert.False(Holds(3, 5, 20.7));
            Assert.False(Holds(1, -0.5, 20.7));
            Near(V(0, 9.81, 0), Support(V(0, -9.81, 0), East));
            Near(default, Support(V(0, -9.81, 0), Up));
            // SelfDestructs uses the same 3 boundary when the flag is false. With the flag true,
            // 50 against 50 triggers and 49 does not.
            Assert.False(SelfDestructs(5, true, 100, 0));
            Assert.False(SelfDestructs(2.9, false, 0, 50));
            Assert.True(SelfDestructs(3, false, 0, 50));
            Assert.True(SelfDestructs(1, true, 50, 50));
            Assert.False(SelfDestructs(5, true, 49, 50));
        }
    }
}
