// Jobs 21-24: sonic shock, sound, and the links to the weapons mod and the plume mod.
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ProjectEeloo.Tests
{
    /// <summary>
    /// Each test opens a HostRun, sometimes with a mod name such as "Waterfall" or "BDArmory",
    /// builds the craft from HostRun.Craft and drives it with text commands. It then checks the
    /// lines those commands return, run.All or the live Unity objects. Each using block disposes
    /// its run before the next one starts, so state is only shared through GameDatabase edits made
    /// inside a block.
    /// </summary>
    public class EffectsJobTests
    {
        /// <summary>
        /// The asserted lines show the format: the object name, then its components in brackets, or
        /// "(inactive)" after the name when the object is hidden.
        /// </summary>
        static string[] Objects(HostRun run) => run.Do("show objects");

        /// <summary>
        /// Matches the exact object name and takes the first one. First throws when nothing
        /// matches, so a missing object fails the test at this call.
        /// </summary>
        static GameObject Named(string name) => StandInLoop.LiveObjects().First(g => g.name == name);

        // Runs on until blast booms are heard; the sounds of that moment.
        static string[] BoomArrives(HostRun run)
        {
            // At most 600 steps of 0.1 s, which is 60 s of game time. On timeout an empty array
            // comes back, so the callers' Single and Count checks fail instead of the loop running
            // forever.
            for (int i = 0; i < 600; i++)
            {
                // Any line containing "explosion_large" ends the wait, and the whole list of that
                // step is returned. A rumble heard in the same step is therefore in the result
                // too.
                string[] sounds = run.Do("run 0.1", "show sounds");
                if (sounds.Any(l => l.Contains("explosion_large"))) return sounds;
            }
            return new string[0];
        }

        // A number after its name in a sound line.
        static double Level(string line, string name) =>
            double.Parse(line.Split(new[] { name + " " }, System.StringSplitOptions.None)[1].Split(' ', ',')[0], System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// First throws when the active vessel no longer has a part with this config name.
        /// </summary>
        static Part Missile() => FlightGlobals.ActiveVessel.parts.First(p => p.partInfo.name == "projectPlutoSLAM");

        [Fact]
        public void SonicShock_VapourConeHidesInMapAndFar_CrossingSpawnsWaveAndBoomNearAtOnceFarLate()
        {
            using (var run = new HostRun("Waterfall"))
            {
                run.Do(HostRun.Craft);
                // At 325 the vapour cone and tail vapour must both be active. None of the shock
                // objects are checked until the later step to 345.
                run.Do("launch flying 3000 300", "run 2", "set speed=325", "run 0.1");
                Assert.Contains(Objects(run), l => l == "Eeloo vapour cone [MeshFilter, MeshRenderer]");
                Assert.Contains(Objects(run), l => l == "Eeloo tail vapour [MeshFilter, MeshRenderer]");
                // The map camera hides the vapour cone. A flight camera 5000 away hides the tail
                // vapour, so each effect has its own hiding rule.
                run.Do("camera map", "run 0.1");
                Assert.Contains(Objects(run), l => l.StartsWith("Eeloo vapour cone (inactive)"));
                run.Do("camera flight", "camera distance 5000", "run 0.1");
                Assert.Contains(Objects(run), l => l.StartsWith("Eeloo tail vapour (inactive)"));

                // Near: the boom at once, the tremble, the ring and the ripple shown to the flight camera.
                run.Do("camera distance 50", "run 0.1", "set speed=345", "run 0.1");
                // Taken right after one 0.1 s step that moves the speed from 325 to 345, with the
                // camera 50 away.
                string[] near = Objects(run);
                foreach (string name in new[] { "Eeloo shock wave", "Eeloo vapour ring", "Eeloo pressure wave", "Eeloo camera tremor" })
                    Assert.Contains(near, l => l.StartsWith(name + " ["));
                // The pressure wave must also have its renderer switched on, not only exist.
                Assert.True(Named("Eeloo pressure wave").GetComponent<MeshRenderer>().enabled);
                // The near boom plays from the EelooAudio object, not from a separate blast sound
                // object.
                Assert.Contains(run.Do("show sounds"), l => l.StartsWith("sound Eeloo sonic boom from EelooAudio"));

                // Far: queued, heard when the sound has come the distance.
                run.Do("set speed=250", "run 1.5", "camera distance 1000", "run 0.1", "set speed=345", "run 0.1", "set speed=200", "run 2");
                // Two seconds after the far crossing, the last line is still "no sounds". Nothing
                // has been heard yet with the camera 1000 away.
                Assert.Equal("no sounds", run.Do("show sounds").Last());
                run.Do("run 3");
                // Three seconds later the boom arrives from "Eeloo blast sound" and carries a
                // cutoff value, unlike the near boom.
                Assert.Contains(run.Do("show sounds"), l => l.StartsWith("sound Eeloo sonic boom from Eeloo blast sound") && l.Contains("cutoff"));
                // run.All holds every line of the run, so an exception at any point fails the
                // test.
                Assert.DoesNotContain(run.All, l => l.StartsWith("[exception]"));
            }
        }

        [Fact]
        public void Sound_PartCuesAtShipVolume_BlastBoomArrivesLateWithRumbleCutoffAndPan()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // The expected volumes are compared as text with three decimals. With SHIP_VOLUME
                // 0.5, staging's decoupler cue must read exactly "volume 0.400, pitch 0.70".
                run.Do("launch", "setting SHIP_VOLUME 0.5", "stage", "run 0.1");
                Assert.Contains(run.Do("show sounds"), l => l.StartsWith("sound sound_decoupler_fire from Eeloo sound: volume 0.400, pitch 0.70"));
                run.Do("event missile Jettison boosters", "event missile Release warhead", "set speed=1600", "run 0.1", "event missile SCRAM reactor");
                string[] cues = run.Do("show sounds");
                Assert.Contains(cues, l => l.StartsWith("sound sound_decoupler_fire from Eeloo sound: volume 0.500, pitch 0.85"));
                Assert.Contains(cues, l => l.StartsWith("sound sound_decoupler_fire from Eeloo sound: volume 0.275, pitch 1.35"));
                Assert.Contains(cues, l => l.StartsWith("sound sound_explosion_debris1 from Eeloo sound: volume 0.500, pitch 0.60"));
                Assert.Contains(cues, l => l.StartsWith("sound sound_explosion_low from Eeloo sound: volume 0.250, pitch 1.60"));
                Assert.Contains(cues, l => l.StartsWith("sound Eeloo SCRAM alarm from Eeloo sound: volume 0.350, pitch 1.00"));
            }
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                run.Do("launch flying 1500 200", "event missile Release warhead", "show sounds");
                // Polls in 0.5 s steps, at most 120 times (60 s), until a detonation object
                // exists. The condition is tested first, so no step runs if it is already there.
                for (int i = 0; i < 120 && !Objects(run).Any(l => l.StartsWith("Project Eeloo detonation")); i++) run.Do("run 0.5");
                // At the moment of detonation nothing is heard yet; the boom comes later through
                // BoomArrives.
                Assert.Equal("no sounds", run.Do("show sounds").Last());
                string[] boom = BoomArrives(run);
                // Single throws on zero or several matches, so exactly one blast and one rumble
                // line must arrive.
                string blast = boom.Single(l => l.StartsWith("sound sound_explosion_large from Eeloo blast sound"));
                string rumble = boom.Single(l => l.StartsWith("sound sound_explosion_low from Eeloo blast rumble"));
                // The rumble must be 0.9 times the blast volume to two decimals. For example, a
                // blast at 0.500 needs a rumble at 0.45.
                Assert.Equal(0.9 * Level(blast, "volume"), Level(rumble, "volume"), 2);
                // The cutoff must fall in this inclusive range. Both sounds share the same cutoff
                // and the same non-zero pan.
                Assert.InRange(Level(blast, "cutoff"), 351, 21999);
                Assert.Equal(Level(blast, "cutoff"), Level(rumble, "cutoff"));
                Assert.NotEqual(0, Level(blast, "pan"));
                Assert.Equal(Level(blast, "pan"), Level(rumble, "pan"));
            }
        }

        [Fact]
        public void Sound_PauseDropsCues_SixBoomsAtOnce_SilentInVacuum_MissingClipLogsAndStaysSilent()
        {
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                run.Do("launch flying 1500 200");
                // Seven releases in a row, and BoomArrives must catch all seven blast sounds in
                // the same 0.1 s step.
                for (int i = 0; i < 7; i++) run.Do("event missile Release warhead");
                Assert.Equal(7, BoomArrives(run).Count(l => l.Contains("from Eeloo blast sound")));
                Transform audio = Named("EelooAudio").transform;
                // After seven blasts, EelooAudio has exactly six child objects.
                Assert.Equal(6, audio.childCount);
                // While paused, a further release and 0.5 s of running list no sounds and leave no
                // source playing.
                run.Do("pause on", "event missile Release warhead", "run 0.5");
                Assert.Equal("no sounds", run.Do("show sounds").Last());
                Assert.DoesNotContain(audio.GetComponentsInChildren<AudioSource>(), s => s.isPlaying);
                run.Do("pause off");
                // GetComponentsInChildren also counts sources on EelooAudio itself. Twelve must be
                // playing once the pause ends.
                Assert.Equal(12, audio.GetComponentsInChildren<AudioSource>().Count(s => s.isPlaying));
            }
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // At 150000 the detonation object must still appear, but no large explosion may be
                // listed.
                run.Do("launch flying 150000 0", "event missile Release warhead", "run 125");
                Assert.Contains(Objects(run), l => l.StartsWith("Project Eeloo detonation"));
                Assert.DoesNotContain(run.Do("show sounds"), l => l.Contains("explosion_large"));
            }
            using (var run = new HostRun())
            {
                // Both the database entry and EelooAudio's private static "debris" field are set
                // to null before the craft is built.
                GameDatabase.Instance.AddAudioClip("Squad/Sounds/sound_explosion_debris1", null);
                typeof(EelooAudio).GetField("debris", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                run.Do(HostRun.Craft);
                run.Do("launch flying 3000 300", "set speed=1600", "run 0.5");
                // The missing clip is logged once by path. The debris cue stays out of the list
                // while the low explosion still plays, so only that one cue goes silent.
                Assert.Contains(run.All, l => l.Contains("Sound 'Squad/Sounds/sound_explosion_debris1' not found; it will be silent."));
                string[] unstart = run.Do("show sounds");
                Assert.DoesNotContain(unstart, l => l.Contains("debris"));
                Assert.Contains(unstart, l => l.StartsWith("sound sound_explosion_low from Eeloo sound"));
            }
        }

        [Fact]
        public void WeaponsMod_ManagerAddedOnceWhenBoostersBurn_TeamDefaultThenRememberedAndSaved()
        {
            using (var run = new HostRun("BDArmory"))
            {
                run.Do(HostRun.Craft);
                // Three seconds after staging, exactly one "weapon manager added" line may exist
                // in the whole run.
                run.Do("launch", "stage", "run 3");
                Assert.Single(run.All, l => l.Contains("BDArmory weapon manager added"));
                Assert.Contains(run.All, l => l.Contains("The missile is on BDArmory team B."));
                Assert.Contains(run.Do("show parts"), l => l.Trim() == "Team: B");

                // The team changed on the manager is remembered on the next check and saved.
                PartModule manager = Missile().Modules["MissileFire"];
                // The serialised list the manager's config leaves null was filled when it was added.
                Assert.NotNull(manager.GetType().GetField("allies").GetValue(manager));
                // Reflection reaches into the mod's assembly: BDTeam.Get("C") is passed to the
                // manager's SetTeam.
                Assembly bda = manager.GetType().Assembly;
                manager.GetType().GetMethod("SetTeam").Invoke(manager, new[] { bda.GetType("BDArmory.BDTeam").GetMethod("Get").Invoke(null, new object[] { "C" }) });
                // The 1.1 s step comes before save and load, so the team change is picked up by a
                // check before the save.
                run.Do("run 1.1", "save", "load");
                Assert.Contains(run.Do("run 3"), l => l.Contains("The missile is on BDArmory team C."));
            }
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                // Without the mod, the same launch must not log any BDArmory line.
                run.Do("launch", "stage", "run 3");
                Assert.DoesNotContain(run.All, l => l.Contains("BDArmory"));
            }
        }

        [Fact]
        public void PlumeLink_ControllerFollowsTheRamjet_MissingControllerGivesUpOnceWithAWarning()
        {
            using (var run = new HostRun("Waterfall"))
            {
                run.Do(HostRun.Craft);
                run.Do("launch flying 3000 300", "set throttle=1", "event missile Jettison boosters", "run 3");
                Part missile = Missile();
                // After jettison at full throttle for 3 s, the ramjet effect level must be above
                // zero.
                float level = missile.effectLevels["ramjetRunning"];
                Assert.True(level > 0f);
                PartModule plume = missile.Modules["ModuleWaterfallFX"];
                // The plume's "throttle" controller must carry exactly the same float as the
                // ramjet effect level.
                Assert.Equal(level, ((float[])plume.GetType().GetMethod("GetControllerValues").Invoke(plume, new object[] { "throttle" }))[0]);
                Assert.DoesNotContain(run.All, l => l.Contains("Waterfall plume"));
            }
            using (var run = new HostRun())
            {
                run.Do(HostRun.Craft);
                run.Do("launch flying 3000 300", "set throttle=1", "event missile Jettison boosters", "run 3");
                // Without the plume mod, the ramjet effect still runs.
                Assert.True(Missile().effectLevels["ramjetRunning"] > 0f);
            }
            using (var run = new HostRun("Waterfall"))
            {
                // Renames the part config's plume controller to "thrust" before the craft is
                // built, so no "throttle" controller exists.
                GameDatabase.Instance.GetConfigNodes("PART").First(n => n.GetValue("name") == "projectPlutoSLAM").GetNodes("MODULE")
                    .First(m => m.GetValue("name") == "ModuleWaterfallFX").GetNode("CONTROLLER").SetValue("name", "thrust");
                run.Do(HostRun.Craft);
                run.Do("launch flying 3000 300", "run 9.9");
                // No warning is logged by 9.9 s. Five seconds later there must be exactly one
                // warning, so it fires once, somewhere between 9.9 and 14.9 s, and is never
                // repeated.
                Assert.DoesNotContain(run.All, l => l.Contains("Waterfall plume"));
                run.Do("run 5");
                Assert.Single(run.All, l => l.Contains("Waterfall plume 'plutoRamjetFX' controller 'throttle' never appeared"));
            }
        }
    }
}
