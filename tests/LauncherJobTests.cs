// Jobs 19, 20 and 26: the launcher in the editor and in flight, the quick right-click.
using System.Linq;
using Xunit;

namespace ProjectEeloo.Tests
{
    public class LauncherJobTests
    {
        /// <summary>
        /// Returns the first line that starts with the prefix, leading spaces included; First
        /// throws when no line matches, so a missing line fails the test as well.
        /// </summary>
        static string Line(string[] lines, string start) => lines.First(l => l.StartsWith(start));

        [Fact]
        public void EditorTiltTurnsTheCraftFitsTheTowerAndLiftsItOffTheFloor()
        {
            // The using block makes Dispose put Console.Out back even when an assertion throws, so
            // a failed test leaves the next one's output uncaptured by this writer.
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // The tower reaches 1 m below the lowest part; while the mouse is held the craft is not lifted.
                string[] held = run.Do("hold on", "add missile under missile", "run 0.3", "show pose");
                // This Assert.Contains overload checks for a substring of the one matched line,
                // not the whole line.
                Assert.Contains("height -11.60 m", Line(held, "  Foot"));
                // Letting go of the mouse moves the foot from -11.60 m to 0.40 m.
                Assert.Contains("height 0.40 m", Line(run.Do("hold off", "run 0.3", "show pose"), "  Foot"));

                // A part dropped that is not on the launcher leaves the craft upright; the launcher dropped tilts it.
                Assert.Contains("axis elevation 90.0°", Line(run.Do("drop missile#2", "run 0.3", "show pose"), "projectPlutoSLAM#1"));
                string[] dropped = run.Do("drop launcher", "run 0.3", "show pose");
                // The drop must be announced as a ship change before the pose is read.
                Assert.Contains(dropped, l => l.StartsWith("[host] ship changed"));
                Assert.Contains("axis elevation 45.0°", Line(dropped, "projectPlutoSLAM#1"));
                // Changing the field while still in the editor re-tilts the craft at once, without
                // another drop.
                Assert.Contains("axis elevation 70.0°", Line(run.Do("field launcher launchElevation 70", "run 0.3", "show pose"), "projectPlutoSLAM#1"));
                // All holds every line since the host started, so an exception printed by any
                // earlier step also fails this check.
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]"));
            }
        }

        [Fact]
        public void LaunchHoldsReAimsReleasesOnceGuidesAndBlowsUpHandingOverTheCamera()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // The elevation is set after launch, while the craft still sits on the pad, so the
                // pad tilts to 60 degrees and stays pinned.
                string[] pad = run.Do("launch", "field launcher launchElevation 60", "run 0.3", "show pose");
                Assert.Contains("axis elevation 60.0°, ground contact, pinned to the world", Line(pad, "projectPlutoLaunchPad#1"));
                Assert.Contains("height 0.40 m", Line(pad, "  Foot"));

                string[] staged = run.Do("stage", "run 0.3", "show pose", "show sounds", "show vessels");
                // With a 60 degree elevation the push line reads 30.0°; the test further down, at
                // 45 degrees, reads 45.0°.
                Assert.Contains("pushed 4.90 m/s² at 30.0°", Line(staged, "projectPlutoSLAM#1"));
                Assert.Contains("stage icon greyed", Line(staged, "projectPlutoLaunchPad#1"));
                Assert.Contains(staged, l => l.StartsWith("sound sound_decoupler_fire"));
                Assert.Contains(staged, l => l.StartsWith("Project Eeloo Launcher:"));

                // Released once: the action plays nothing, the rail lets go after 3 s, the elevation is fixed.
                string[] later = run.Do("run 3", "action launcher Release missile", "show sounds", "show pose",
                    "field launcher launchElevation 30");
                // With a collection argument, Assert.Contains needs a whole line equal to "no
                // sounds", not a substring.
                Assert.Contains("no sounds", later);
                Assert.DoesNotContain("pushed", Line(later, "projectPlutoSLAM#1"));
                Assert.Contains(later, l => l.Contains("'Launch elevation' has no control"));

                // The stand and tower come back from the save; the missile is found again by its ID.
                Assert.Contains("height 11.71 m, scale 1 x 11.31 x 1", Line(run.Do("save", "load", "show pose"), "  Tower"));
                // At 120 m the pad explodes within 1.2 s, and the remaining craft becomes active
                // again.
                string[] clear = run.Do("set altitude=120", "switch Project Eeloo Launcher", "run 1.2", "show vessels");
                Assert.Contains(clear, l => l.StartsWith("[log] Explosion of projectPlutoLaunchPad"));
                Assert.Contains(clear, l => l.StartsWith("Untitled Space Craft (active)"));
            }
        }

        [Fact]
        public void LauncherAsRootReleasesItsMissileChildAndStaysActive()
        {
            using (var run = new HostRun())
            {
                // The tilt event runs in the editor, before launch, because here the launcher is
                // the root and holds the missile as its child.
                string[] lines = run.Do("scene editor", "add launcher", "add missile under launcher",
                    "event launcher Tilt craft to launch elevation", "launch", "run 0.3", "stage", "run 0.1", "show vessels", "show pose");
                // After staging, the active vessel is the launcher alone, so it reports 1 part.
                Assert.Contains(lines, l => l.StartsWith("Untitled Space Craft (active)") && l.Contains("1 parts"));
                Assert.Contains("pushed 6.94 m/s² at 45.0°", Line(lines, "projectPlutoSLAM#1"));
            }
        }

        [Fact]
        public void QuickRightClickOpensTheEelooPartWindowOnce()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // Too short, too long, dragged, or another part: left to the game.
                string[] left = run.Do("launch", "spawn Base crew=Jeb", "rightclick missile 0.1", "rightclick launcher 0.8",
                    "rightclick launcher 0.4 10", "rightclick crewCabin 0.4", "show windows");
                Assert.Contains("no part windows open", left);

                string[] open = run.Do("rightclick missile 0.4", "rightclick launcher 0.3", "rightclick missile 0.4", "show windows");
                // Assert.Equal compares the lines in order and counts them, so a second window for
                // the missile fails the test.
                Assert.Equal(new[] { "window projectPlutoSLAM#1", "window projectPlutoLaunchPad#1" }, open.Where(l => l.StartsWith("window")));
            }
        }
    }
}
