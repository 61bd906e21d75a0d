// Jobs 13-16: radiation doses, the reactor breach, the exhaust trail, the Geiger counter.
using System.Linq;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// The tests spawn crews at set distances and bearings from the missile and run time forward.
    /// They check screen messages, vessel and kerbal lines, sounds, and the scenario's saved KERBAL
    /// and BREACH nodes.
    /// </summary>
    public class RadiationJobTests
    {
        // The missile on the pad with its reactor warming (staged, throttle up).
        static string[] Pad(params string[] then) =>
            HostRun.Craft.Concat(new[] { "launch", "setting blastsDestroy off", "set throttle=1" }).Concat(then).ToArray();

        /// <summary>
        /// Counts the Geiger click lines in the output of one command.
        /// </summary>
        static int Clicks(string[] lines) => lines.Count(l => l.StartsWith("sound Eeloo Geiger click"));

        /// <summary>
        /// Writes the scenario into a fresh SCENARIO node so the saved entries can be checked.
        /// EelooRadiationScenario.Instance must already exist.
        /// </summary>
        static ConfigNode Saved()
        {
            ConfigNode node = new ConfigNode("SCENARIO");
            EelooRadiationScenario.Instance.Save(node);
            return node;
        }

        [Fact]
        public void ThePoweredReactorDosesOtherCrewsKillsAtALethalDoseAndTheDosesSurviveALoad()
        {
            using (var run = new HostRun())
            {
                // Jeb and Bill are 40 m away, Val is on EVA at 35 m, Bob is 130 m away, and Tim's
                // vessel is unloaded at 20 m. Six seconds are run in IVA on Near.
                string[] lines = run.Do(Pad("spawn Near crew=Jeb,Bill landed distance=40", "spawn Walker crew=Val eva landed distance=35 bearing=90",
                    "spawn Mid crew=Bob landed distance=130 bearing=180", "spawn Gone crew=Tim unloaded distance=20",
                    "stage", "switch Near", "camera iva", "run 6", "show vessel", "show vessels"));
                foreach (string kerbal in new[] { "Jeb", "Bill", "Val" })
                {
                    // Each nearby kerbal gets exactly one message for every dose stage.
                    Assert.Single(lines, l => l.StartsWith("[screen] " + kerbal + " has absorbed"));
                    Assert.Single(lines, l => l.StartsWith("[screen] " + kerbal + " has radiation sickness"));
                    Assert.Single(lines, l => l.StartsWith("[screen] " + kerbal + " received a lethal radiation dose"));
                }
                Assert.Contains(lines, l => l.StartsWith("[log] Explosion of kerbalEVA"));
                // A lethal dose sends the camera back from IVA to Flight.
                Assert.Contains(lines, l => l.EndsWith(", camera Flight"));
                Assert.Contains(lines, l => l.StartsWith("Near (active):") && l.EndsWith("crew "));
                // Jeb is Missing with a return time, and Tim, who is unloaded, is untouched.
                Assert.Contains("kerbal Jeb: Missing, back at UT 7206", lines);
                Assert.Contains("kerbal Tim: Assigned", lines);
                Assert.DoesNotContain("Walker", string.Join("\n", lines.Where(l => l.Contains(" away,"))));

                lines = run.Do("save", "scene spacecenter", "load", "run 4");
                // After the reload, Bob still reports sickness but no new "absorbed" line, so his
                // dose was carried over by the save.
                Assert.Contains(lines, l => l.StartsWith("[screen] Bob has radiation sickness"));
                Assert.DoesNotContain(lines, l => l.Contains("Bob has absorbed"));
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]") || l.StartsWith("error"));
            }
        }

        [Fact]
        public void AReactorDyingPoweredBreachesOnceAndTheSiteDosesThroughALoadForTenMinutes()
        {
            using (var run = new HostRun())
            {
                string[] lines = run.Do(Pad("spawn Near crew=Bob landed distance=200 bearing=180", "spawn Mid crew=Sam landed distance=700 bearing=90",
                    "stage", "run 3", "kill missile", "run 30", "save"));
                // Killing the running reactor breaches exactly once, with an explosion of power
                // 0.6, and saves one BREACH entry.
                Assert.Single(lines, l => l == "[screen] Eeloo reactor breached: radiation hazard at the crash site.");
                Assert.Contains(lines, l => l.StartsWith("[log] Explosion of projectPlutoSLAM") && l.EndsWith("power 0.6"));
                Assert.Contains(lines, l => l.StartsWith("[screen] Bob has radiation sickness"));
                Assert.Single(Saved().GetNodes("BREACH"));

                // Bob near it dies, Sam farther off is still sick when the hazard ends, and stays so.
                lines = run.Do("scene spacecenter", "load", "run 600");
                Assert.Contains(lines, l => l.StartsWith("[screen] Bob received a lethal radiation dose"));
                Assert.Contains(lines, l => l.StartsWith("[screen] Sam has radiation sickness"));
                // After 600 s the BREACH entry is gone. The next 1000 s bring no screen message,
                // so Sam's sickness stays as it was.
                Assert.Empty(Saved().GetNodes("BREACH"));
                Assert.DoesNotContain(run.Do("run 1000"), l => l.StartsWith("[screen]"));

                // A core in its first second of warm-up, at 30 MW, breaches as well.
                lines = run.Do(Pad("stage", "run 1", "kill missile", "run 1"));
                Assert.Single(lines, l => l == "[screen] Eeloo reactor breached: radiation hazard at the crash site.");
            }
        }

        [Fact]
        public void TheRamjetLeavesATrailThatIsDrawnDosesAfterAScramRestartsAfterAGapAndGoesWithTheScene()
        {
            using (var run = new HostRun())
            {
                string[] lines = run.Do(HostRun.Craft.Concat(new[] { "launch flying 2000 250", "setting blastsDestroy off", "set throttle=1",
                    "stage", "run 10", "show objects" }).ToArray());
                // After 10 s the trail has 11 points, reaches 5.0 m, and ends fully transparent.
                string line = Assert.Single(lines, l => l.StartsWith("line Eeloo exhaust trail: 11 points"));
                Assert.Contains("to 5.0 m", line);
                Assert.EndsWith("to RGBA(0.860, 0.820, 0.720, 0.000)", line);

                lines = run.Do("action missile SCRAM reactor", "spawn Behind crew=Ann altitude=2010 distance=1500 bearing=270", "run 10");
                // Ann is spawned 1500 m behind after the SCRAM and still absorbs a dose from the
                // trail.
                Assert.Contains(lines, l => l.StartsWith("[screen] Ann has absorbed"));

                lines = run.Do("action missile Restart reactor", "run 5", "show objects");
                // A restart after a gap starts a second trail line. Leaving the scene removes all
                // lines.
                Assert.Equal(2, lines.Count(l => l.StartsWith("line Eeloo exhaust trail")));
                Assert.DoesNotContain(run.Do("scene spacecenter", "show objects"), l => l.StartsWith("line"));
            }
        }

        [Fact]
        public void TheGeigerCounterClicksWithTheActiveVesselsDoseButNotWhilePausedOrWithoutDose()
        {
            using (var run = new HostRun())
            {
                // The missile's own vessel takes no dose; the cabin near it does.
                Assert.Equal(0, Clicks(run.Do(Pad("spawn Near crew=Bob landed distance=300 bearing=180", "stage", "run 2", "show sounds"))));
                // Two seconds on the Near vessel must give 40 to 160 clicks.
                Assert.InRange(Clicks(run.Do("switch Near", "run 2", "show sounds")), 40, 160);
                Assert.Contains("no sounds", run.Do("pause on", "run 2", "show sounds"));
                run.Do("pause off", "action missile SCRAM reactor", "run 4", "show sounds");
                // After a SCRAM and 4 s, the clicks stop completely.
                Assert.Equal(0, Clicks(run.Do("run 2", "show sounds")));
            }
        }

        // Mistakes and branches the jobs rest on.
        [Fact]
        public void UnreadableSavedEntriesAreDroppedAnUnpoweredDeathDoesNotBreachAndNoRespawnWhenTheGameForbidsIt()
        {
            using (var run = new HostRun())
            {
                run.Do(Pad("setting MissingCrewsRespawn off", "spawn Near crew=Jeb landed distance=40"));
                // Bill's dose is "lots", one KERBAL has no name, and the BREACH latitude is
                // "north". Load must drop all three, so only Bob survives the save.
                ConfigNode node = ConfigNode.Parse(@"KERBAL
{
    name = Bob
    dose = 0.5
}
KERBAL
{
    name = Bill
    dose = lots
}
KERBAL
{
    dose = 1
}
BREACH
{
    body = 1
    lat = north
    lon = 0
    alt = 0
    expires = 900
}");
                EelooRadiationScenario.Instance.Load(node);
                Assert.Equal(0.5, EelooRadiationScenario.Instance.DoseOf("Bob"));
                Assert.Equal("Bob", Assert.Single(Saved().GetNodes("KERBAL")).GetValue("name"));
                Assert.Empty(Saved().GetNodes("BREACH"));

                // Pad sets throttle but does not stage, so the reactor is unpowered. Its death
                // neither breaches nor doses Jeb.
                string[] lines = run.Do("kill missile", "run 5", "show vessels");
                Assert.DoesNotContain(lines, l => l.Contains("breached"));
                Assert.DoesNotContain(lines, l => l.Contains("Jeb has"));

                lines = run.Do("scene editor", "add missile", "launch", "set throttle=1", "setting MissingCrewsRespawn off",
                    "spawn Near crew=Jeb landed distance=40", "stage", "run 6", "show vessels");
                // With MissingCrewsRespawn off, the lethal dose leaves Jeb Dead instead of
                // Missing.
                Assert.Contains(lines, l => l.StartsWith("[screen] Jeb received a lethal radiation dose"));
                Assert.Contains("kerbal Jeb: Dead", lines);
            }
        }
    }
}
