// Jobs 7-12 and 27: warheads, auto-release, the blast, crash detonation, the detonation display, the camera, the settings.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ProjectEeloo.Tests
{
    public class WarheadJobTests
    {
        /// <summary>
        /// Starts from the editor with the projectPlutoSLAM craft, launches it in flight at the
        /// given altitude and speed, lets one second pass, then appends any further commands.
        /// </summary>
        static string[] Flying(string altitudeAndSpeed, params string[] then) =>
            new[] { "scene editor", "add projectPlutoSLAM", "launch flying " + altitudeAndSpeed, "run 1" }.Concat(then).ToArray();

        /// <summary>
        /// Only release messages are counted, so a refused release adds nothing.
        /// </summary>
        static int Released(string[] lines) => lines.Count(l => l.StartsWith("[screen] Warhead released"));

        /// <summary>
        /// Live detonation objects are counted, so a burst drops out of the count once its object
        /// removes itself.
        /// </summary>
        static int Bursts(HostRun run) => run.Do("show objects").Count(l => l.StartsWith("Project Eeloo detonation"));

        // Plays the commands with a listener on EelooBlastEvents.Detonated; returns the bursts it heard.
        static List<EelooBlastInfo> Heard(HostRun run, params string[] commands)
        {
            var heard = new List<EelooBlastInfo>();
            System.Action<EelooBlastInfo> listen = heard.Add;
            // Detonated is reached through its type, so it is a static event. The listener is
            // removed in finally so that a failing command cannot leave it attached and collecting
            // bursts in later tests.
            EelooBlastEvents.Detonated += listen;
            try { run.Do(commands); }
            finally { EelooBlastEvents.Detonated -= listen; }
            return heard;
        }

        /// <summary>
        /// At 3000 m and 250 m/s, one event and one action release two warheads. The count goes
        /// from 16 through 15 to 14, and the missile's mass drops to 11 t. Neither warhead has
        /// burst yet. Both are heard within 30 s, each within 1 m of the ground altitude below it.
        /// </summary>
        [Fact]
        public void AReleasedWarheadFallsAndDetonatesOnTheGroundAndTheCountAndMassDrop()
        {
            using (var run = new HostRun())
            {
                string[] lines = run.Do(Flying("3000 250", "event missile Release warhead", "action missile Release warhead", "show parts"));
                Assert.Contains("[screen] Warhead released (14 left).", lines);
                Assert.Contains(lines, l => l.StartsWith("  mass 11 t"));
                Assert.DoesNotContain(lines, l => l.StartsWith("[screen] Warning"));
                Assert.Equal(0, Bursts(run));
                List<EelooBlastInfo> heard = Heard(run, "run 30");
                Assert.Equal(2, heard.Count);
                Assert.All(heard, b => Assert.InRange(b.Altitude - b.GroundAltitude, -1.0, 1.0));
                // run.All holds every line of the run, so an exception logged anywhere fails the
                // test.
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]"));
            }
        }

        [Fact]
        public void AReleaseInsideItsOwnBlastWarnsAndWithNoneLeftReleaseDoesNothingAndItsControlsHide()
        {
            using (var run = new HostRun())
            {
                // Released on the ground right after launch, the warhead still goes, but with a
                // warning.
                string[] lines = run.Do("scene editor", "add projectPlutoSLAM", "launch", "event missile Release warhead");
                Assert.Contains(lines, l => l.StartsWith("[screen] Warning: too slow or low"));
                Assert.Contains("[screen] Warhead released (15 left).", lines);

                // Sixteen releases empty the missile in a fresh flight. After that, another
                // action, the auto-release toggle and the button all release nothing. Only the
                // count remains in the Warheads group.
                run.Do(Flying("3000 250", Enumerable.Repeat("action missile Release warhead", 16).ToArray()));
                lines = run.Do("action missile Release warhead", "action missile Toggle auto-release", "run 2", "event missile Release warhead", "show parts");
                Assert.Equal(0, Released(lines));
                Assert.Contains(lines, l => l.StartsWith("error: 'Release warhead' is not shown"));
                Assert.Contains("    Warheads left: 0   {Warheads}", lines);
                Assert.DoesNotContain(lines, l => l.StartsWith("    Auto-release") || l.StartsWith("    Release interval"));
            }
        }

        [Fact]
        public void AutoReleaseStartsAtOnceRepeatsEachIntervalAndAShorterIntervalPullsTheNextReleaseForward()
        {
            using (var run = new HostRun())
            {
                // Switching auto-release on releases one warhead at once. After the interval is
                // changed to 10 s, nothing comes in the next 9.5 s and one release comes within
                // the following second, so the next release is timed from the change. Another
                // follows 10 s later, and switching off stops them.
                Assert.Equal(1, Released(run.Do(Flying("3000 250", "field missile autoRelease true", "run 5", "field missile autoReleaseSeconds 10"))));
                Assert.Equal(0, Released(run.Do("run 9.5")));
                Assert.Equal(1, Released(run.Do("run 1")));
                Assert.Equal(1, Released(run.Do("run 10")));
                Assert.Equal(0, Released(run.Do("action missile Toggle auto-release", "run 30")));
            }
            using (var run = new HostRun())
            {
                // Switched on while packed and saved before any schedule, it still starts at once after the load.
                Assert.Equal(1, Released(run.Do(Flying("3000 250", "set packed=true", "field missile autoRelease true", "save", "load", "set packed=false", "run 1"))));
            }
        }

        [Fact]
        public void AutoReleaseHoldsWithOneMessageWhileTheMissileWouldBeCaughtAndRetriesEachSecond()
        {
            using (var run = new HostRun())
            {
                // At 300 m and 60 m/s a release would be caught in its own blast. Auto-release
                // holds for 5 s with a single message rather than one per retry. Once raised to
                // 3000 m and 250 m/s, it releases within 1.1 s, inside one retry.
                string[] lines = run.Do(Flying("300 60", "action missile Toggle auto-release", "run 5"));
                Assert.Single(lines, l => l.StartsWith("[screen] Auto-release holding"));
                Assert.Equal(0, Released(lines));
                Assert.Equal(1, Released(run.Do("set altitude=3000 speed=250", "run 1.1")));
            }
        }

        [Fact]
        public void TheBlastDestroysWhatIsInsideTheRadiusNamesTheUnloadedAndLeavesTheRest()
        {
            using (var run = new HostRun())
            {
                // Vessels are spawned around the launch site at set distances and bearings, some
                // packed and some unloaded. Within the radius, the loaded Near is blown up through
                // the normal part explosion, logged once. The packed and unloaded crews come back
                // Missing with a return time, and the unloaded Unl is named on screen. Far and
                // UnlFar, at 2500 m and 3000 m, remain.
                string[] lines = run.Do(HostRun.Craft.Concat(new[] { "launch", "spawn Near crew=Jeb distance=800",
                    "spawn Packy crew=Val distance=1200 bearing=90 packed", "spawn Far crew=Bob distance=2500 bearing=180",
                    "spawn Unl crew=Bill distance=1000 bearing=270 unloaded", "spawn UnlFar crew=Tim distance=3000 bearing=270 unloaded",
                    "event missile Release warhead", "run 10", "show vessels" }).ToArray());
                Assert.Contains("[screen] Blast destroyed: Unl", lines);
                Assert.Single(lines, l => l.StartsWith("[log] Explosion of crewCabin"));
                // Only Far and UnlFar still report their distance, in that order.
                Assert.Equal(new[] { "Far", "UnlFar" }, lines.Where(l => l.Contains(" away,")).Select(l => l.Split(':')[0]));
                Assert.Contains(lines, l => l.StartsWith("kerbal Bill: Missing, back at UT"));
                Assert.Contains(lines, l => l.StartsWith("kerbal Val: Missing, back at UT"));
                Assert.Contains("kerbal Bob: Assigned", lines);
                Assert.Equal(1, Bursts(run));
            }
        }

        [Fact]
        public void ARunningReactorCaughtInTheBlastBreachesAndTheMissileDoesNotGoOffAgain()
        {
            using (var run = new HostRun())
            {
                // After three seconds of staged flight, the missile is brought down to 300 m and
                // 60 m/s and releases into its own blast. The breach message shows exactly once
                // and only one burst follows, so the missile destroyed by its own warhead does not
                // go off a second time.
                string[] lines = run.Do("scene editor", "add projectPlutoSLAM", "launch flying 1000 300", "stage", "run 3",
                    "set altitude=300 speed=60", "event missile Release warhead", "run 15");
                Assert.Contains(lines, l => l.StartsWith("[screen] Warning: too slow or low"));
                Assert.Single(lines, l => l == "[screen] Eeloo reactor breached: radiation hazard at the crash site.");
                Assert.Equal(1, Bursts(run));
            }
        }

        [Fact]
        public void TheMissileDyingInFlightGoesOffOnceButNotPackedOrWithTheNoCrashDamageCheat()
        {
            using (var run = new HostRun())
            {
                // Killing the missile in flight sets it off. The Chase vessel, 600 m away at the
                // same altitude, explodes and its crew dies.
                string[] lines = run.Do(Flying("3000 250", "spawn Chase crew=Jeb altitude=3000 distance=600", "kill missile", "run 0.5", "show vessels"));
                Assert.Contains(lines, l => l.StartsWith("[log] Explosion of crewCabin"));
                Assert.Contains("kerbal Jeb: Dead", lines);
                Assert.Equal(1, Bursts(run));

                // A packed missile, or one killed under the NoCrashDamage cheat, gives no burst.
                // The cheat is a static setting, so finally switches it back off for later tests.
                run.Do(Flying("3000 250", "set packed=true", "kill missile", "run 0.5"));
                Assert.Equal(0, Bursts(run));
                try
                {
                    run.Do(Flying("3000 250", "setting NoCrashDamage on", "kill missile", "run 0.5"));
                    Assert.Equal(0, Bursts(run));
                }
                finally { CheatOptions.NoCrashDamage = false; }
            }
        }

        [Fact]
        public void ARepeatedDeathEventDetonatesOnce()
        {
            using (var run = new HostRun())
            {
                run.Do(Flying("3000 250"));
                Part missile = FlightGlobals.ActiveVessel.rootPart;
                // The death event is fired twice for the same part, and only one burst may follow.
                GameEvents.onPartWillDie.Fire(missile);
                GameEvents.onPartWillDie.Fire(missile);
                run.Do("run 0.1");
                Assert.Equal(1, Bursts(run));
            }
        }

        [Fact]
        public void AnAirBurstShowsItsCloudFlashesAndAnnouncesAVacuumBurstJoltsAndEachRemovesItself()
        {
            using (var run = new HostRun())
            {
                // The 3000 m burst reports a cloud top of 3000 and a cap radius ending at 3750. It
                // draws a screen flash, seen as a GUI draw at depth -1000 with alpha above 0.01.
                EelooBlastInfo burst = Heard(run, Flying("3000 250", "kill missile", "run 0.1")).Single();
                Assert.Equal(3000f, burst.CloudTop);
                Assert.Equal(3750f, burst.CapRadiusEnd);
                Assert.InRange(burst.Altitude, 2990.0, 3010.0);
                Assert.Contains(GUI.Drawn, d => d.depth == -1000 && d.color.a > 0.01f);
                Assert.Contains("Project Eeloo detonation [EelooDetonationEffect, Light] +6 children", run.Do("show objects"));
                // Two seconds in, the shock front is still warm: it cools over 14 s.
                run.Do("run 2");
                // The private shockFront field and its colors array are read by reflection. A red
                // channel of 230 or more in the first color shows the front has not cooled two
                // seconds in.
                object front = typeof(EelooDetonationEffect).GetField("shockFront", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(StandInLoop.LiveObjects().First(g => g.name == "Project Eeloo detonation").GetComponent<EelooDetonationEffect>());
                Color32[] colors = (Color32[])front.GetType().GetField("colors", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(front);
                Assert.InRange(colors[0].r, 230, 255);
                // After 100 s the effect has removed itself.
                run.Do("run 100");
                Assert.Equal(0, Bursts(run));

                // At 80 km and 2000 m/s the burst raises no Detonated event. Its effect has one
                // child plus a separate camera tremor object, and the detonation object is gone
                // within 42 s.
                Assert.Empty(Heard(run, Flying("80000 2000", "kill missile", "run 0.1")));
                string[] objects = run.Do("show objects");
                Assert.Contains("Project Eeloo detonation [EelooDetonationEffect, Light] +1 children", objects);
                Assert.Contains("Eeloo camera tremor [EelooShockShake]", objects);
                run.Do("run 42");
                Assert.Equal(0, Bursts(run));
            }
        }

        [Fact]
        public void TheParticleCountsDropWithAFarCameraAndWithSmokeAlreadyInTheAir()
        {
            using (var run = new HostRun())
            {
                // Destruction is switched off so that the missile survives bursts set off at its
                // own position.
                run.Do(Flying("3000 250", "setting blastsDestroy false"));
                CelestialBody body = FlightGlobals.ActiveVessel.mainBody;
                Vector3 at = FlightGlobals.ActiveVessel.transform.position;
                // Reads the private CapPuffs field of the last effect found.
                int Cap() => (int)typeof(EelooDetonationEffect).GetField("CapPuffs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .GetValue(Object.FindObjectsOfType<EelooDetonationEffect>().Last());
                EelooBlast.Detonate(at, body, 1f);
                // The first burst gets 70 cap puffs. With two earlier bursts still present, the
                // third gets 58. One placed 30 km further out from the body's centre along the
                // local up direction gets 25.
                Assert.Equal(70, Cap());
                EelooBlast.Detonate(at, body, 1f);
                EelooBlast.Detonate(at, body, 1f);
                Assert.Equal(58, Cap());
                EelooBlast.Detonate(at + (at - (Vector3)body.position).normalized * 30000f, body, 1f);
                Assert.Equal(25, Cap());
            }
        }

        [Fact]
        public void WhenABlastTakesTheWatchedVesselTheCameraKeepsItsDistanceAndTheLimitsComeBack()
        {
            using (var run = new HostRun())
            {
                // The camera is 1000 m from the missile when it is killed. The destroy limit is
                // raised to 1000 m so the view keeps that distance, and a second later the limits
                // are back at 400 m and 50 m.
                string[] lines = run.Do(Flying("3000 250", "camera distance 1000", "kill missile", "run 0.5", "camera flight"));
                Assert.Contains("[host] camera Flight, 1000 m from its target", lines);
                Assert.Equal(1000f, FlightCamera.fetch.maxDistOnDestroy);
                run.Do("run 1");
                Assert.Equal(400f, FlightCamera.fetch.maxDistOnDestroy);
                Assert.Equal(50f, FlightCamera.fetch.minDistOnDestroy);
            }
        }

        [Fact]
        public void TheSettingsTurnDestructionOffAndSetTheRadiusOfTheBlastAndOfTheReleaseCheck()
        {
            using (var run = new HostRun())
            {
                // With blastsDestroy off, a ground release gives no warning, destroys nothing and
                // logs no explosion, yet it still makes one burst.
                string[] lines = run.Do("scene editor", "add projectPlutoSLAM", "launch", "setting blastsDestroy false",
                    "spawn Near crew=Jeb distance=800", "spawn Unl crew=Bill distance=1000 unloaded", "event missile Release warhead", "run 10", "show vessels");
                Assert.DoesNotContain(lines, l => l.StartsWith("[screen] Warning") || l.StartsWith("[screen] Blast destroyed") || l.StartsWith("[log] Explosion"));
                Assert.Equal(3, lines.Count(l => l.Contains(" away,")));
                Assert.Equal(1, Bursts(run));

                // A 3500 m damage radius reaches the unloaded UnlFar at 3000 m.
                lines = run.Do("scene editor", "add projectPlutoSLAM", "launch", "setting blastsDestroy true", "setting damageRadiusM 3500",
                    "spawn UnlFar crew=Tim distance=3000 unloaded", "spawn Beyond crew=Val distance=4500 unloaded", "event missile Release warhead", "run 10");
                Assert.Contains("[screen] Blast destroyed: UnlFar", lines);

                // The release check uses the same radius. At 1500 m altitude a 1500 m radius
                // raises no warning, while a 3000 m radius does.
                lines = run.Do(Flying("1500 250", "setting damageRadiusM 1500", "event missile Release warhead"));
                Assert.DoesNotContain(lines, l => l.StartsWith("[screen] Warning"));
                lines = run.Do("setting damageRadiusM 3000", "event missile Release warhead");
                Assert.Contains(lines, l => l.StartsWith("[screen] Warning: too slow or low"));
            }
        }
    }
}
