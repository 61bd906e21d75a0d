// Job 25: the volumetric mushroom cloud painted into the cloud mod's two layers; the bursts, layers and settings that keep the usual cloud.
using System.Linq;
using System.Text.RegularExpressions;
using Atmosphere;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// Each test crashes the missile low over Kerbin and reads the cloud layers straight from
    /// CloudsManager, so the checks see the painted coverage and the material colour, not just log
    /// lines.
    /// </summary>
    public class CloudJobTests
    {
        // The missile flying 30 m over Kerbin: a crash there fits the mushroom.
        static string[] Fly(string altitude = "30") => HostRun.Craft.Concat(new[] { "launch flying " + altitude + " 200", "run 3" }).ToArray();

        /// <summary>
        /// Single throws unless exactly one layer has this name, so a renamed or doubled layer
        /// fails the lookup.
        /// </summary>
        static CloudsRaymarchedVolume Layer(string name) => CloudsManager.GetObjectList().Single(l => l.Name == name).LayerRaymarchedVolume;

        static bool Shown => CloudsManager.GetObjectList().Any(l => l.LayerRaymarchedVolume.volumeMeshrenderer.enabled);

        /// <summary>
        /// The tests read 1 as untinted: the usual cloud and the faded end leave it at 1, while a
        /// growing mushroom holds it between 0.6 and 0.95.
        /// </summary>
        static float Red => Layer("Pluto-mushroom").RaymarchedCloudMaterial.GetColor("cloudColor").r;

        /// <summary>
        /// Brightest red byte (0 to 255) in the layer's coverage map; above 200 counts as painted,
        /// below 30 as faded.
        /// </summary>
        static int Paint(string name) => Layer(name).CoverageMap.StandInPixels.Max(p => p.r);

        [Fact]
        public void ACrashOverKerbinGrowsTintsAndFadesTheMushroomInBothLayers()
        {
            // The Clouds host run loads the cloud mod, while a run without it logs [modlist] none.
            using (var run = new HostRun("Clouds"))
            {
                Assert.Contains("[modlist] PlutoTrueVolumetricsLegacy", run.All);
                run.Do(Fly());
                Assert.False(Shown);
                string[] growing = run.Do("kill missile", "run 40");
                Assert.Contains(growing, l => l.Contains("Growing a volumetric mushroom cloud; it takes over at 22 s."));
                string[] checks = growing.Where(l => l.Contains("Placement check")).ToArray();
                Assert.Equal(2, checks.Length);
                // Each of the two placement checks must centre its paint within 1000 m.
                Assert.All(checks, l => Assert.True(int.Parse(Regex.Match(l, @"paint centred (\d+) m").Groups[1].Value) < 1000, l));
                Assert.True(Shown);
                Assert.True(Paint("Pluto-mushroom") > 200 && Paint("Pluto-mushroom-stem") > 200);
                Assert.InRange(Red, 0.6f, 0.95f);

                // 150 s later the cloud must be gone: hidden, tint back to 1 and paint below 30 in
                // both layers.
                run.Do("run 150");
                Assert.False(Shown);
                Assert.Equal(1f, Red);
                Assert.True(Paint("Pluto-mushroom") < 30 && Paint("Pluto-mushroom-stem") < 30);
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]") || l.Contains("Could not"));
            }
        }

        // Each case keeps the usual cloud: a burst too high, a layer missing, the mushroom or its tint switched off.
        [Theory]
        [InlineData("300", null, null, "Using the usual cloud for this burst: it needs Kerbin (this is Kerbin), ground up to 600 m (here 0 m), a burst near the ground (airburst 0.38")]
        [InlineData("30", "CLOUD_LAYERS", "stem", "The mushroom cloud layers are not loaded; using the usual cloud.")]
        [InlineData("30", "PLUTO_CLOUDS", "volumetricMushroom", null)]
        [InlineData("30", "PLUTO_CLOUDS", "mushroomTint", "Growing a volumetric mushroom cloud")]
        public void BurstsLayersAndSettingsThatKeepTheUsualCloudOrColour(string altitude, string node, string off, string logged)
        {
            using (var run = new HostRun("Clouds"))
            {
                // Switches one PLUTO_CLOUDS setting to false; the CLOUD_LAYERS case instead
                // renames the second LAYER, and the mod must then report the mushroom layers as
                // not loaded.
                if (node == "PLUTO_CLOUDS") GameDatabase.Instance.GetConfigNodes(node)[0].SetValue(off, "false");
                if (node == "CLOUD_LAYERS") GameDatabase.Instance.GetConfigNodes(node)[0].GetNodes("LAYER")[1].SetValue("name", "Pluto-mushroom-" + off + "-renamed");
                // The first case bursts at 300 instead of 30, which is too high for the mushroom.
                run.Do(Fly(altitude));
                string[] lines = run.Do("kill missile", "run 20");
                if (logged != null) Assert.Contains(lines, l => l.Contains(logged));
                // The mushroom still grows only when the tint is off, and even then Red stays 1,
                // as in every case.
                Assert.Equal(off == "mushroomTint", lines.Any(l => l.Contains("Growing")));
                Assert.Equal(1f, Red);
            }
        }

        [Fact]
        public void WithoutTheCloudModTheAddOnSaysWhyOnceGivesNoTagAndRemovesItself()
        {
            // Without Clouds the add-on must log its reason exactly once and leave no
            // EelooVolumetricMushroom object behind.
            using (var run = new HostRun())
            {
                run.Do(Fly());
                Assert.Contains("[modlist] none", run.All);
                Assert.Single(run.All, l => l.Contains("No volumetric clouds with a usable cloud painter found"));
                Assert.DoesNotContain(run.Do("show objects"), l => l.StartsWith("EelooVolumetricMushroom"));
            }
        }
    }
}
