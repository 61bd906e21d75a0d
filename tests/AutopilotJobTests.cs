// Jobs 17-18: the take-off autopilot and the bombing run, played through the host; the result is the control state it writes.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// Each test feeds text commands to one HostRun and checks the lines Do returns for them; All
    /// holds every line of the run, and two tests end by finding no [exception] or error line in
    /// it.
    /// </summary>
    public class AutopilotJobTests
    {
        // The pitch command of the last "controls:" line.
        static double Pitch(string[] lines) => double.Parse(Regex.Match(lines.Last(l => l.StartsWith("controls:")), @"pitch (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void TakeOffLeavesTheRailClimbsCruisesAndHandsBackOnStickInput()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // SAS goes on first because the climb must show SAS off and the hand-back SAS on
                // again, which is how the asserts below see the autopilot take it and give it
                // back.
                run.Do("launch", "set sas=on");
                // Staging alone engages the take-off autopilot; half a second is enough for its
                // message.
                Assert.Contains(run.Do("stage", "run 0.5"), l => l.Contains("Take-off autopilot: climbing to 1000 m"));
                // Lifts the craft off at altitude 100, speed 150 and pitch 20; after 1.5 s the
                // climb must hold full throttle, SAS off and a pitch command above 0.3.
                string[] climb = run.Do("set landed=false altitude=100 speed=150 heading=90 pitch=20", "run 1.5", "show vessel", "show parts");
                Assert.Contains(climb, l => l.Contains("Autopilot: Take-off: climbing"));
                Assert.Contains(climb, l => l.StartsWith("controls: throttle 1.00") && l.Contains("SAS off"));
                Assert.True(Pitch(climb) > 0.3);
                // At 980, near the 1000 m goal, with speed 700 and level pitch, one second must be
                // enough for the autopilot to call the climb complete.
                Assert.Contains(run.Do("event missile Jettison boosters", "set altitude=980 speed=700 pitch=0", "run 1"),
                    l => l.Contains("Take-off complete: cruising 1000 m"));
                // A tenth of a second of stick input hands control back; once the stick is centred
                // the last controls line must show pitch 0.00 and SAS on.
                string[] manual = run.Do("set stickpitch=0.5", "run 0.1", "set stickpitch=0", "run 1", "show vessel", "show parts");
                Assert.Contains(manual, l => l.Contains("Take-off autopilot off: manual control."));
                Assert.Contains(manual, l => l.StartsWith("controls:") && l.Contains("pitch 0.00") && l.Contains("SAS on"));
                Assert.Contains(manual, l => l.Contains("Autopilot: Manual control"));
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]") || l.StartsWith("error"));
            }
        }

        [Fact]
        public void BombingRunIsRefusedWithoutReactorThenDivesAndTossesOneWarheadAtTheTarget()
        {
            using (var run = new HostRun())
            {
                // The take-off autopilot is switched off so only the bombing run drives the
                // controls, and before staging the reactor is not running, so the first request is
                // refused.
                run.Do("scene editor", "add projectPlutoSLAM", "launch flying 3000 700", "field missile takeoffAutopilot false");
                Assert.Contains(run.Do("event missile Commence bombing run"), l => l.Contains("Bombing run needs the reactor running."));
                // After 20 s the run starts at 160 with heading 90, toward a target 18000 away on
                // bearing 90; both release switches begin on, and starting the run must turn
                // auto-release off.
                run.Do("stage", "run 20", "set altitude=160 heading=90 pitch=0", "field missile releaseOnTarget true", "field missile autoRelease true",
                    "spawn Depot crew=Bob landed distance=18000 bearing=90", "target Depot");
                string[] start = run.Do("event missile Commence bombing run", "run 1", "show vessel", "show parts");
                Assert.Contains(start, l => l.Contains("Bombing run: diving to run height."));
                Assert.Contains(start, l => l.Contains("Auto-release switched off: this run throws one warhead"));
                Assert.Contains(start, l => l.Contains("Autopilot: Following terrain"));
                Assert.Contains(start, l => l.StartsWith("controls: throttle 1.00"));
                // Assert.Single means exactly one warhead leaves in these 15 s, and control comes
                // back at that release.
                string[] toss = run.Do("run 15", "show parts");
                Assert.Single(toss, l => l.Contains("Warhead released (15 left)."));
                Assert.Contains(toss, l => l.Contains("Warhead released on target: control returned."));
                Assert.Contains(run.Do("run 2.5", "show parts"), l => l.Contains("Autopilot: Manual control"));
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]") || l.StartsWith("error"));
            }
        }

        [Fact]
        public void BombingRunRefusalsAndAbortsHandTheControlsBack()
        {
            using (var run = new HostRun())
            {
                run.Do("scene editor", "add projectPlutoSLAM", "launch flying 3000 700", "field missile takeoffAutopilot false", "stage", "run 20");
                string[] set = run.Do("field missile runHeight 170", "field missile runMach 2.5", "show parts");
                Assert.Contains(set, l => l.Contains("Run height: 170 m"));
                Assert.Contains(set, l => l.Contains("Cruise and run speed (Mach): 2.5"));
                // 25000 is above the 20 km ceiling and 75000 has no air; the second uses the
                // action rather than the event, so both routes must refuse.
                Assert.Contains(run.Do("set altitude=25000", "event missile Commence bombing run"), l => l.Contains("Descend below 20 km"));
                Assert.Contains(run.Do("set altitude=75000", "action missile Commence bombing run"), l => l.Contains("Bombing run needs air"));
                // Low, level and with SAS on, the only refusal left is the target, a waypoint on
                // the Sun.
                run.Do("set altitude=160 pitch=0 sas=on", "field missile releaseOnTarget true", "waypoint 0 3 0 Sun");
                Assert.Contains(run.Do("event missile Commence bombing run"), l => l.Contains("the target is not on this planet"));
                // Without a target the run switches the interval release on, and switches it off again when aborted.
                run.Do("waypoint off", "field missile releaseOnTarget false", "event missile Commence bombing run", "run 1");
                Assert.Contains(run.Do("show parts"), l => l.Contains("Auto-release: True"));
                string[] abort = run.Do("event missile Abort bombing run", "run 0.1", "show vessel", "show parts");
                Assert.Contains(abort, l => l.Contains("[screen] Bombing run aborted."));
                Assert.Contains(abort, l => l.StartsWith("controls:") && l.Contains("SAS on"));
                Assert.Contains(abort, l => l.Contains("Auto-release: False"));
                // Once the run is aborted, its Commence button is offered again.
                Assert.Contains(abort, l => l.Contains("[Commence bombing run]"));
                Assert.Contains(run.Do("event missile Commence bombing run", "run 0.5", "set stickroll=0.3", "run 0.1"), l => l.Contains("Bombing run aborted: manual control."));
                // The stick is centred first, so the new run is not aborted for manual input
                // before SCRAM stops the reactor.
                Assert.Contains(run.Do("set stickroll=0", "event missile Commence bombing run", "run 0.5", "event missile SCRAM", "run 0.1"),
                    l => l.Contains("Bombing run aborted: reactor not running."));
            }
        }
    }
}
