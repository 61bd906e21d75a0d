// Job 1: both plug-ins load, both parts come from their configs, the editor shows GetInfo, add-ons and the scenario start.
using System.Linq;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// One host run loads both plug-ins, builds the craft, and launches it.
    /// </summary>
    public class LoadJobTests
    {
        [Fact]
        public void BothPartsLoadWithTheirModulesAndTheEditorShowsTheirInfo()
        {
            using (var run = new HostRun())
            {
                // The log line must name both assemblies, in this order.
                Assert.Contains(run.All, l => l.Contains("ProjectEeloo, ProjectEelooClouds"));
                // The craft commands and both show commands go through one run, so the part info
                // and the settings are all among these lines.
                string[] info = run.Do(HostRun.Craft.Concat(new[] { "show info", "show settings" }).ToArray());
                Assert.Contains(info, l => l.Contains("Unshielded nuclear reactor"));
                Assert.Contains(info, l => l.Contains("thermonuclear warheads"));
                Assert.Contains(info, l => l.Contains("Project Eeloo"));
                foreach (string module in new[] { "ModuleEelooReactor", "ModuleEelooBoosters", "ModuleEelooWarheads",
                    "ModuleEelooAutopilot", "ModuleEelooSonicShock", "ModuleEelooLaunchPad" })
                    Assert.Contains(info, l => l.Contains(module));
                string[] flight = run.Do("launch");
                // A single line from the launch must name all three add-ons together.
                Assert.Contains(flight, l => l.Contains("EelooAudio") && l.Contains("EelooClickHelper") && l.Contains("EelooRadiationScenario"));
                // Any exception or error line anywhere in the run fails the test.
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]") || l.StartsWith("error"));
            }
        }
    }
}
