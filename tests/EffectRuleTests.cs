/*
 * Pins the rules behind the blast, crash, shock, sound, cloud and mod-link effects to hand-worked
 * numbers, calling their static helpers by bare name through using static. Most asserts are single
 * calls, compared to 9 decimal places where floating point enters. EelooMachCrossing and
 * EelooPlumeLink keep state between calls, so in their tests the order of Update and Push calls is
 * part of what is checked.
 */
using System;
using System.Collections.Generic;
using Xunit;
using static ProjectEeloo.EelooBlastRule;
using static ProjectEeloo.EelooCrash;
using static ProjectEeloo.EelooShockLook;
using static ProjectEeloo.EelooSoundModel;
using static ProjectEeloo.EelooBdaLink;
using static ProjectEeloo.EelooCloudScale;
using Outcome = ProjectEeloo.EelooPlumeLink.Outcome;

namespace ProjectEeloo.Tests
{
    // Rules of the blast, shock, sound, cloud and mod links (jobs 9-11, 21-25, 27).
    public class EffectRuleTests
    {
        [Fact]
        public void Blast_RadiusSmokeAndReach_CrashDetonatesOnlyWhenFree()
        {
            Assert.Equal(500, Radius(100));
            Assert.Equal(5000, Radius(9000));
            Assert.Equal(1, SmokeShare(-3));
            Assert.Equal(2.5 / 3, SmokeShare(2), 9);
            Assert.Equal(0.25, SmokeShare(20));
            // The reach limit is inclusive: 1500 reaches 1500, but 1500.1 does not.
            Assert.True(Reaches(true, 1500, 1500));
            Assert.False(Reaches(true, 1500.1, 1500));
            Assert.True(DestroysUnloaded(true, false, true, false, 100, 1500));
            Assert.False(DestroysUnloaded(true, false, true, true, 100, 1500));
            // Detonation needs all four flags false, and any one of them set blocks it.
            Assert.True(Detonates(false, false, false, false));
            Assert.False(Detonates(true, false, false, false));
            Assert.False(Detonates(false, true, false, false));
            Assert.False(Detonates(false, false, true, false));
            Assert.False(Detonates(false, false, false, true));
        }

        [Fact]
        public void MachCrossing_ReportsOnceUpward_InDenseAirOnly()
        {
            var m = new EelooMachCrossing();
            // With the third argument 0.5 even the rise from 0.8 to 1.1 goes unreported; at 0.1
            // the rise from 0.97 to exactly 1.0 is reported, and only once.
            Assert.False(m.Update(0.8, 1.2, 0.5));
            Assert.False(m.Update(1.1, 1.2, 0.5));
            Assert.False(m.Update(0.9, 1.2, 0.1));
            Assert.False(m.Update(0.97, 1.2, 0.1));
            Assert.True(m.Update(1.0, 1.2, 0.1));
            Assert.False(m.Update(1.01, 1.2, 0.1));
            m.Update(0.9, 1.2, 0.1);
            // After the drop to 0.9, the next rise comes in thin air (second argument 0.01) and is
            // not reported; the reading after that is already above 1, so it is not reported
            // either.
            Assert.False(m.Update(1.05, 0.01, 0.1));
            Assert.False(m.Update(1.05, 1.2, 0.1));
            m.Reset();
            Assert.False(m.Update(0.9, 1.2, 0.5));
            Assert.False(m.Update(1.05, 1.2, 0.5));
        }

        [Fact]
        public void ShockLook_WorkedNumbers()
        {
            // (0.955, 1.225) and (1.0, 0.425) both give 0.5, while raising the first argument to
            // 1.12 or lowering the second to 0.04 gives 0.
            Assert.Equal(0.5, VapourStrength(0.955, 1.225), 9);
            Assert.Equal(0.5, VapourStrength(1.0, 0.425), 9);
            Assert.Equal(0, VapourStrength(1.12, 1.225));
            Assert.Equal(0, VapourStrength(1.0, 0.04));
            Assert.Equal(30, ConeHalfAngleDeg(2), 9);
            Assert.Equal(78.6, ConeHalfAngleDeg(0.5), 1);
            Assert.Equal(34.125, RingRadiusM(0.6), 9);
        }

        [Fact]
        public void Sound_LoudnessDelayGeigerAndVoices()
        {
            Assert.Equal(0.5, SonicLoudness(600), 9);
            // 5400 is nine times 600, the distance that gives 0.5, so the expected value is
            // written with that 9 raised to 1.2.
            Assert.Equal(0.5 / (1 + Math.Pow(9, 1.2)), SonicLoudness(5400), 9);
            Assert.Equal(0.5, BoomLoudness(3000), 9);
            Assert.Equal(0, BoomLoudness(60000));
            Assert.Equal(22000 / Math.E, BoomCutoffHz(6000, false), 6);
            Assert.Equal(2500, BoomCutoffHz(6000, true));
            // 3400 at 340 takes exactly 10, and the boundary counts as arrived; a NaN third
            // argument also counts as arrived.
            Assert.True(BoomArrived(3400, 10, 340));
            Assert.False(BoomArrived(3400, 9.9, 340));
            Assert.True(BoomArrived(3400, 10, double.NaN));
            Assert.False(BoomExpired(176, 340));
            Assert.True(BoomExpired(177, 340));
            Assert.Equal(10, GeigerClicksPerSecond(1e-5), 9);
            Assert.Equal(0, GeigerClicksPerSecond(1e-6));
            Assert.Equal(80, GeigerClicksPerSecond(1e3));
            Assert.Equal(0.5, RamjetLevel(150000, 1), 9);
            // With four true entries the limit 4 is reached and the first true one, index 1, is
            // chosen; with two true entries nothing is chosen (-1).
            Assert.Equal(1, VoiceToCut(new[] { false, true, true, true, true }, 4));
            Assert.Equal(-1, VoiceToCut(new[] { false, true, true, false }, 4));
        }

        [Fact]
        public void BdaLink_AttachesOnce_TeamFallsBack()
        {
            Assert.True(ShouldAttach(true, true, false, false, false));
            Assert.False(ShouldAttach(true, false, false, false, false));
            Assert.False(ShouldAttach(true, true, false, true, false));
            // Remember and Team trim spaces; with the first team missing and the second blank,
            // neither is used and B comes back.
            Assert.Equal("C", Remember("A", " C "));
            Assert.Equal("D", Team(" D ", "E"));
            Assert.Equal("B", Team(null, " "));
        }

        /// <summary>
        /// Plain classes handed to EelooPlumeLink.Reader as object: the reader calls FindController
        /// and returns the Controller's Get array, and an object without these methods gives no
        /// reader.
        /// </summary>
        public class Controller { public float[] Get() { return new[] { 0.75f }; } }
        public class FindModule { public Controller FindController(string n) { return n == "power" ? new Controller() : null; } }

        [Fact]
        public void PlumeLink_SendsChanges_GivesUpAfter500EmptyReads_FailsOnThrow()
        {
            float[] current = { 0.5f };
            var sent = new List<float>();
            // The reader lambda captures current, so each reassignment below changes what the next
            // Push reads; the sender records every value sent, and NaN arrives as 0.
            var link = new EelooPlumeLink("power", n => current, (n, v) => sent.Add(v));
            Assert.Equal(Outcome.Unchanged, link.Push(0.5f));
            Assert.Equal(Outcome.Sent, link.Push(0.7f));
            Assert.Equal(Outcome.Sent, link.Push(float.NaN));
            Assert.Equal(new[] { 0.7f, 0f }, sent);
            current = null;
            // 498 null reads in a row are not yet enough to give up.
            for (int i = 1; i < 499; i++) Assert.Equal(Outcome.NotReady, link.Push(1));
            current = new[] { 1f };
            // After one read with a value, a full run of GiveUpCalls empty reads is needed: the
            // last one gives up, and every later Push is Off.
            link.Push(1);
            current = new float[0];
            for (int i = 1; i < EelooPlumeLink.GiveUpCalls; i++) Assert.Equal(Outcome.NotReady, link.Push(1));
            Assert.Equal(Outcome.GaveUp, link.Push(1));
            Assert.Equal(Outcome.Off, link.Push(1));
            var boom = new InvalidOperationException();
            // A reader that throws fails at once, keeps the exception in Error and switches the
            // link off.
            var failing = new EelooPlumeLink("power", n => throw boom, (n, v) => { });
            Assert.Equal(Outcome.Failed, failing.Push(1));
            Assert.Same(boom, failing.Error);
            Assert.True(failing.IsOff);

            var find = EelooPlumeLink.Reader(new FindModule());
            Assert.Equal(new[] { 0.75f }, find("power"));
            Assert.Null(find("other"));
            Assert.Null(EelooPlumeLink.Reader(new object()));
        }

        [Fact]
        public void CloudScale_WorkedNumbers()
        {
            Assert.Equal(1.0 / 3, FitGrowth(1000, 2000), 9);
            Assert.Equal(1, FitGrowth(1000, 1100));
            // Growth follows 3t²-2t³ with t = (age-7)/40: growth 0.5 means t = 0.5, so the age is
            // 7+20 = 27, and the next two lines check the same inverse at 0.25.
            Assert.Equal(27, AgeAtGrowth(0.5, 7, 40), 9);
            double t = (AgeAtGrowth(0.25, 7, 40) - 7) / 40;
            Assert.Equal(0.25, 3 * t * t - 2 * t * t * t, 9);
            // 1814 lies halfway between 764 and 2864, since (1814-764)/2100 = 0.5.
            Assert.Equal(0.5, TypeFor(1814, 764, 2864), 9);
            Assert.Equal(1550, CapBrushRadius(600, 1000, 0.5));
            Assert.True(Fits(2400, 600, 0.24));
            Assert.False(Fits(3000, 601, 0));
            Assert.False(Fits(3000, 0, 0.25));
            double top, radius, depth;
            // With these inputs the cap top is 1750, its radius 1.25 times that and its depth half
            // of it.
            Cap(0.5, 500, 400, 3000, 5000, out top, out radius, out depth);
            Assert.Equal(new[] { 1750, 2187.5, 875 }, new[] { top, radius, depth });
        }
    }
}
