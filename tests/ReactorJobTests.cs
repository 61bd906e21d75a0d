// Jobs 2-6: the reactor and its ramjet, the inlet, SCRAM and Restart, the boosters and the stock menu, played through the host.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectEeloo;
using UnityEngine;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// Each test opens a HostRun in a using block, so it is disposed even when an assertion fails.
    /// Commands inside one Do call run in order, and state carries from one Do call to the next
    /// within the same run.
    /// </summary>
    public class ReactorJobTests
    {
        // The missile alone, flying level at 2000 m and Mach 2.4, full throttle, the take-off autopilot off.
        static readonly string[] Flying = { "scene editor", "add missile", "field missile takeoffAutopilot false",
            "launch flying 2000 800", "set throttle=1" };

        // The first number the pattern's group catches in the lines.
        static double Number(string[] lines, string pattern) =>
            double.Parse(lines.Select(l => Regex.Match(l, pattern)).First(m => m.Success).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// This is read through the active vessel on every use rather than stored, so after a load
        /// it gives whatever root part the vessel has at that moment.
        /// </summary>
        static Part Missile => FlightGlobals.ActiveVessel.rootPart;

        /// <summary>
        /// The reactor stays Cold from launch until the stage. One second after staging it is
        /// warming, and the thirty seconds that follow carry it through its warm-up to full power.
        /// </summary>
        [Fact]
        public void StagingStartsTheReactorAndTheAirGivesRamjetThrustChargeHeatAndGlow()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // Launched without flight arguments, the missile starts landed, so the first
                // listing sees the reactor before any staging.
                run.Do("field missile takeoffAutopilot false", "launch");
                Assert.Contains(run.Do("show parts"), l => l.Contains("Reactor: Cold"));
                // Half a second after staging, the craft is put into level flight at 2000 m and
                // 800 m/s at full throttle, so the inlet has air when the core comes up.
                run.Do("stage", "run 0.5", "set landed=false altitude=2000 speed=800 heading=90 pitch=0 throttle=1");
                Assert.Contains(run.Do("run 1", "show parts"), l => l.Contains("Reactor: Warming"));
                run.Do("run 30");
                // Charge is set to a known 100 just before two seconds of flight, so the 110 read
                // below means those two seconds added 10 units.
                Missile.Resources["ElectricCharge"].amount = 100;
                string[] lines = run.Do("run 2", "show parts");
                Assert.Contains(lines, l => l.Contains("Reactor: Running, 600 MW"));
                double thrustKN = Number(lines, @"Ramjet: (\d+) kN");
                Assert.InRange(thrustKN, 300, 600);
                // The shown thrust is checked against the engine module itself. Its maxThrust must
                // sit within 5 kN of the readout. Its fuel flow must equal thrust over 3000 times
                // g, the usual thrust-over-impulse-times-g relation.
                ModuleEnginesFX ramjet = Missile.FindModulesImplementing<ModuleEnginesFX>().Single(e => e.engineID == "Ramjet");
                Assert.InRange(ramjet.maxThrust, thrustKN - 5, thrustKN + 5);
                Assert.Equal(ramjet.maxThrust / (3000f * ramjet.g), ramjet.maxFuelFlow, 6);
                Assert.Equal(110d, Number(lines, @"ElectricCharge ([\d.]+)/"), 0);
                // Part temperature and the NozzleGlow value come from the same listing, and both
                // must have risen once the core runs.
                Assert.True(Number(lines, @"temperature ([\d.]+) K") > 290d);
                Assert.True(Number(lines, @"NozzleGlow glow ([\d.]+)") > 0.3);
            }
        }

        /// <summary>
        /// Twenty-five seconds after staging the core is running. A jump to 1600 m/s must unstart
        /// the inlet within half a second, giving the screen message and the debris sound and
        /// cutting power below 5 MW.
        /// </summary>
        [Fact]
        public void TheInletUnstartsAboveMach45AndRestartsBelowMach4AfterAQuickSave()
        {
            using (var run = new HostRun())
            {
                run.Do(Flying);
                run.Do("stage", "run 25");
                string[] lines = run.Do("set speed=1600", "run 0.5", "show parts", "show sounds");
                Assert.Contains(lines, l => l.StartsWith("[screen] Inlet unstart above Mach 4.5"));
                Assert.Contains(lines, l => l.Contains("Ramjet: INLET UNSTARTED"));
                Assert.Contains(lines, l => l.StartsWith("sound sound_explosion_debris1"));
                Assert.True(Number(lines, @"Reactor: Running, (\d+) MW") < 5d);
                // The save and load happen while the inlet is unstarted, and the speed then drops
                // to 1200 m/s. After 1.5 s the inlet is still unstarted, and one more second
                // brings the restart. So the unstarted state survives the load, and the restart
                // waits out its delay below Mach 4.
                lines = run.Do("save", "load", "set speed=1200", "run 1.5", "show parts");
                Assert.Contains(lines, l => l.Contains("Ramjet: INLET UNSTARTED"));
                lines = run.Do("run 1", "show parts");
                Assert.Contains(lines, l => l == "[screen] Inlet restarted.");
                Assert.Contains(lines, l => Regex.IsMatch(l, @"Ramjet: \d+ kN"));
            }
        }

        /// <summary>
        /// The SCRAM and Restart buttons swap with the state: only SCRAM shows while the core is
        /// warming or running, and only Restart shows once it is scrammed.
        /// </summary>
        [Fact]
        public void ScramAndRestartFitTheStateARestartWhileHotIsRefusedAndTheModelSurvivesALoad()
        {
            using (var run = new HostRun())
            {
                run.Do(Flying);
                // A warming core, boosters still burning, can be scrammed.
                string[] lines = run.Do("stage", "run 1", "show parts");
                Assert.Contains(lines, l => l.Contains("[SCRAM reactor]"));
                Assert.DoesNotContain(lines, l => l.Contains("[Restart reactor]"));
                lines = run.Do("run 30", "event missile SCRAM reactor", "run 0.1", "show parts", "show sounds");
                Assert.Contains(lines, l => l.Contains("Reactor: Scrammed, 0 MW"));
                Assert.Contains(lines, l => l.StartsWith("sound Eeloo SCRAM alarm"));
                Assert.Contains(lines, l => l.Contains("[Restart reactor]"));
                Assert.DoesNotContain(lines, l => l.Contains("[SCRAM reactor]"));
                // Straight after the SCRAM the core is still hot, so Restart is refused with a
                // message.
                Assert.Contains(run.Do("event missile Restart reactor"), l => l.StartsWith("[screen] Core too hot to restart"));
                // On rails the scrammed core only cools, and the model comes back from a quick-save.
                lines = run.Do("set packed=true", "run 20", "save", "load", "run 0.1", "show parts");
                // After 20 s packed, the core read back from the quick-save must be under 800 °C,
                // the limit below which the model accepts a restart.
                Assert.True(Number(lines, @"Reactor: Scrammed, 0 MW, (\d+) °C") < 800d);
                // This Restart goes through the action group while the vessel is still packed.
                // Unpacking then shows the core warming, with SCRAM offered again.
                lines = run.Do("action missile Restart reactor", "set packed=false", "run 0.1", "show parts");
                Assert.Contains(lines, l => l.Contains("Reactor: Warming"));
                Assert.Contains(lines, l => l.Contains("[SCRAM reactor]"));
            }
        }

        /// <summary>
        /// The saved string follows the model's State;power;temperature form and is fed straight to
        /// OnLoad. The core is therefore Running at 1490 °C at once, with no warm-up.
        /// </summary>
        [Fact]
        public void ACoreTooHotForItsAirScramsByItselfWithItsMessageAndAlarm()
        {
            using (var run = new HostRun())
            {
                run.Do(Flying);
                // A running core at 1490 °C, as a save may hold it, loses its air.
                var saved = new ConfigNode("MODULE");
                saved.AddValue("reactorSave", "Running;1;1490");
                Missile.FindModuleImplementing<ModuleEelooReactor>().OnLoad(saved);
                // Speed 0 removes the cooling air. Within half a second the reactor must scram on
                // its own, with its own message and alarm, and offer Restart.
                string[] lines = run.Do("set speed=0", "run 0.5", "show parts", "show sounds");
                Assert.Contains(lines, l => l.StartsWith("[screen] Reactor SCRAM: core overheated"));
                Assert.Contains(lines, l => l.StartsWith("sound Eeloo SCRAM alarm"));
                Assert.Contains(lines, l => l.Contains("[Restart reactor]"));
            }
        }

        /// <summary>
        /// Launched at 3000 m and 300 m/s, the boosted missile weighs 12 t, with the Boosted drag
        /// cube fully on and Clean off.
        /// </summary>
        [Fact]
        public void BurntOutBoostersJettisonAsFallingDebrisAndAReloadOnlyRestoresTheirState()
        {
            using (var run = new HostRun())
            {
                run.Do("scene editor", "add missile", "field missile takeoffAutopilot false", "launch flying 3000 300", "set throttle=1");
                Assert.Contains(run.Do("show parts"), l => l.Contains("mass 12 t") && l.Contains("drag cube Boosted 1, drag cube Clean 0"));
                // Nine seconds after staging, the boosters have burnt their 300 SolidFuel. Three
                // tonnes are gone, the drag cube has switched to Clean, and the booster controls
                // and lines have vanished. Three falling clones now exist.
                string[] lines = run.Do("stage", "run 9", "show parts", "show pose", "show objects", "show sounds");
                Assert.Contains(lines, l => l.Contains("mass 9 t, temperature") && l.Contains("SolidFuel 0/300") && l.Contains("drag cube Boosted 0, drag cube Clean 1"));
                Assert.DoesNotContain(lines, l => l.Contains("[Jettison boosters]") || l.Contains("[Activate Engine]") || Regex.IsMatch(l, @"^  Booster\d:"));
                Assert.Equal(3, lines.Count(l => Regex.IsMatch(l, @"^Booster\d\(Clone\) .*EelooFallingObject")));
                Assert.Contains(lines, l => l.StartsWith("sound sound_decoupler_fire"));
                Assert.Contains(lines, l => l.Contains("Reactor: Warming"));
                // The wrecks drift apart, and are gone once they land or outlive their minute.
                Transform[] wrecks = Object.FindObjectsOfType<EelooFallingObject>().Select(f => f.transform).ToArray();
                float apart = Vector3.Distance(wrecks[0].position, wrecks[1].position);
                run.Do("run 2");
                Assert.True(Vector3.Distance(wrecks[0].position, wrecks[1].position) > apart + 15f);
                Assert.DoesNotContain(run.Do("run 60", "show objects"), l => l.Contains("(Clone)"));
                // After a save and load the missile keeps its boosterless mass and drag, and
                // neither a clone nor a booster control comes back.
                lines = run.Do("save", "load", "run 0.1", "show parts", "show pose", "show objects");
                Assert.Contains(lines, l => l.Contains("mass 9 t") && l.Contains("drag cube Boosted 0, drag cube Clean 1"));
                Assert.DoesNotContain(lines, l => l.Contains("[Jettison boosters]") || l.Contains("(Clone)") || Regex.IsMatch(l, @"^  Booster\d:"));
            }
        }

        /// <summary>
        /// The jettison button works before any staging. It starts the reactor and ignites the
        /// ramjet.
        /// </summary>
        [Fact]
        public void TheJettisonButtonAndActionWorkOnceAndStartTheReactor()
        {
            using (var run = new HostRun())
            {
                run.Do("scene editor", "add missile", "field missile takeoffAutopilot false", "launch flying 3000 300", "set throttle=1");
                string[] lines = run.Do("event missile Jettison boosters", "run 0.1", "show parts", "show sounds");
                Assert.Contains(lines, l => l.Contains("mass 9 t") && l.Contains("drag cube Clean 1"));
                Assert.Contains(lines, l => l.Contains("Reactor: Warming"));
                Assert.Contains(lines, l => l.StartsWith("sound sound_decoupler_fire"));
                Assert.True(Missile.FindModulesImplementing<ModuleEnginesFX>().Single(e => e.engineID == "Ramjet").EngineIgnited);
                // A second press finds the button hidden.
                Assert.Contains(run.Do("event missile Jettison boosters"), l => l.Contains("is not shown"));
                // The action group still accepts the command, but nothing new happens. The three
                // clones counted are the ones from the first jettison, still inside their minute,
                // and no sound plays.
                lines = run.Do("action missile Jettison boosters", "run 0.1", "show objects", "show sounds");
                Assert.Equal(3, lines.Count(l => l.Contains("(Clone)")));
                Assert.Contains(lines, l => l == "no sounds");
            }
        }

        /// <summary>
        /// Both the editor and flight listings are checked, since the menu is built in each scene.
        /// </summary>
        [Fact]
        public void TheStockMenuGroupsOtherModulesAndHidesTheRamjetLimiter()
        {
            using (var run = new HostRun())
            {
                string[] editor = run.Do("scene editor", "add missile", "show parts");
                string[] flight = run.Do("launch flying 2000 800", "show parts");
                foreach (string[] lines in new[] { editor, flight })
                    Assert.Single(lines, l => l.Contains("Thrust limiter: 100%   {Stock part settings}"));
                Assert.Equal(2, flight.Count(l => l.Contains("[Activate Engine]   {Stock part settings}")));
                // No line mentioning Thrust appears outside that group, in either scene.
                Assert.DoesNotContain(flight.Concat(editor), l => l.Contains("Thrust") && !l.Contains("{Stock part settings}"));
            }
        }
    }
}
