using System;
using System.Collections.Generic;

namespace ProjectEeloo
{
    /// <summary>
    /// The shock and engine sounds as data: the sonic boom, the blast's
    /// boom, the ramjet roar and the Geiger tick. None of
    /// it touches Unity, so the arithmetic is testable.
    /// </summary>
    public static class EelooSoundModel
    {
        /// <summary>
        /// Where the boom stops being heard at all, metres.
        /// </summary>
        public const double MaxHearRangeM = 60000.0;

        /// <summary>
        /// The boom falls to half loudness this far away: 3 km.
        /// </summary>
        public const double HalfLoudnessM = 3000.0;

        /// <summary>The speed of sound to use before any is measured, in m/s.</summary>
        public const double FallbackSpeedOfSound = 340.0;

        /// <summary>The boom's lowpass cutoff at range zero, in hertz.</summary>
        public const double OpenCutoffHz = 22000.0;

        /// <summary>The boom's lowpass cutoff far away, in hertz.</summary>
        public const double FarCutoffHz = 350.0;

        /// <summary>Lowpass falloff length constant, metres.</summary>
        public const double CutoffFalloffM = 6000.0;

        /// <summary>The boom's lowpass cutoff from inside a cabin, in hertz.</summary>
        public const double CabinCutoffHz = 2500.0;

        /// <summary>
        /// The Geiger tick's threshold, 0.1 rem/h in sieverts per second.
        /// </summary>
        public const double GeigerThresholdSvPerS = 1.0e-6;

        /// <summary>
        /// The Geiger tick's slope, clicks per second per decade above
        /// threshold.
        /// </summary>
        public const double GeigerClicksPerDecade = 10.0;

        /// <summary>The Geiger tick's click-rate cap, per second.</summary>
        public const double GeigerMaxClicks = 80.0;

        /// <summary>
        /// The ramjet roar's full level at this thrust per unit of thrust
        /// multiplier, kilonewtons.
        /// </summary>
        public const double RamjetFullSoundKN = 300.0;

        /// <summary>
        /// The sonic boom's second crack follows the first this much later, seconds.
        /// </summary>
        public const double SecondCrackSeconds = 0.14;

        /// <summary>A synthesised boom's full length, seconds.</summary>
        public const double SonicBoomSeconds = 0.6;

        /// <summary>The sonic boom's range cap, metres.</summary>
        public const double SonicRangeM = 6000.0;

        /// <summary>The sonic boom falls to half loudness at this range, metres.</summary>
        public const double SonicHalfLoudnessM = 600.0;

        /// <summary>
        /// The synthesised sonic boom's value at elapsed time t and noise
        /// sample: two cracks, the second a little softer.
        /// </summary>
        public static double SonicBoomSample(double t, double noise)
        {
            double first = Crack(t, noise);
            double second = Crack(t - SecondCrackSeconds, noise);
            double s = first + 0.85 * second;
            // The two cracks overlap and can sum past 1, hence the hold to ±1. Both cracks take
            // the same noise sample.
            return Math.Max(-1.0, Math.Min(1.0, s));
        }

        /// <summary>
        /// The sonic boom's loudness at a given range, 0..1, tapering to
        /// nothing at the range cap.
        /// </summary>
        public static double SonicLoudness(double distanceM)
        {
            // At 600 m the curve gives 0.5. The last 1200 m before 6000 m taper linearly, so 5400
            // m gives about 0.067 × 0.5 ≈ 0.033.
            if (distanceM >= SonicRangeM)
            {
                return 0.0;
            }
            double l = 1.0 / (1.0 + Math.Pow(Math.Max(0.0, distanceM) / SonicHalfLoudnessM, 1.2));
            return l * Math.Min(1.0, (SonicRangeM - distanceM) / (SonicRangeM * 0.2));
        }

        /// <summary>
        /// Boom loudness at a given range, 0..1.
        /// </summary>
        public static double BoomLoudness(double distanceM)
        {
            if (distanceM >= MaxHearRangeM)
            {
                return 0.0;
            }
            // At 3000 m this is 0.5. The taper only bites in the last 12 km, from 48 km out to 60
            // km.
            double l = 1.0 / (1.0 + Math.Pow(Math.Max(0.0, distanceM) / HalfLoudnessM, 1.3));
            double taper = Math.Min(1.0, (MaxHearRangeM - distanceM) / 12000.0);
            return l * taper;
        }

        /// <summary>
        /// The lowpass cutoff for a given range and listener position.
        /// </summary>
        public static double BoomCutoffHz(double distanceM, bool inCabin)
        {
            // At 6 km the cutoff is 22000 × e^-1 ≈ 8.1 kHz. The 350 Hz floor takes over from about
            // 24.8 km.
            double cutoff = Math.Max(FarCutoffHz,
                OpenCutoffHz * Math.Exp(-Math.Max(0.0, distanceM) / CutoffFalloffM));
            return inCabin ? Math.Min(cutoff, CabinCutoffHz) : cutoff;
        }

        /// <summary>
        /// True once the blast has had time to reach listeners at distance
        /// distanceM, given how long ago the burst was and the speed of
        /// sound, metres per second.
        /// </summary>
        public static bool BoomArrived(double distanceM, double secondsSinceBurst, double speedOfSound)
        {
            // At 340 m/s a listener 3400 m away hears the blast after 10 s. A negative time counts
            // as zero, so then only range 0 has arrived.
            return distanceM <= Math.Max(0.0, secondsSinceBurst) * SpeedOfSound(speedOfSound);
        }

        /// <summary>
        /// True once the sound is older than rangeM / speed of sound.
        /// </summary>
        public static bool BoomExpired(double secondsSinceBurst, double speedOfSound,
            double rangeM = MaxHearRangeM)
        {
            // With the defaults the sound lasts 60000 / 340 ≈ 176 s.
            return secondsSinceBurst * SpeedOfSound(speedOfSound) > rangeM;
        }

        /// <summary>
        /// The speed of sound to use: a measured reading above 1 m/s,
        /// otherwise FallbackSpeedOfSound.
        /// </summary>
        public static double SpeedOfSound(double measured)
        {
            // A NaN reading also falls back, since NaN > 1 is false.
            return measured > 1.0 ? measured : FallbackSpeedOfSound;
        }

        /// <summary>
        /// Geiger clicks per second at a given exposure rate, capped at
        /// GeigerMaxClicks; zero at or below the threshold.
        /// </summary>
        public static double GeigerClicksPerSecond(double doseRateSvPerS)
        {
            // The negated test also returns 0 for NaN.
            if (!(doseRateSvPerS > GeigerThresholdSvPerS))
            {
                return 0.0;
            }
            // Ten clicks per decade: 1e-5 Sv/s gives 10 and 1e-4 gives 20. The cap of 80 is
            // reached at 1e2 Sv/s.
            return Math.Min(GeigerMaxClicks,
                GeigerClicksPerDecade * Math.Log10(doseRateSvPerS / GeigerThresholdSvPerS));
        }

        /// <summary>
        /// The ramjet roar's target level, 0..1, from the thrust in
        /// newtons.
        /// </summary>
        public static double RamjetLevel(double thrustN, double thrustMultiplier)
        {
            // The multiplier is floored at 0.01, so full never reaches zero. With a multiplier of
            // 1, 150 kN gives 0.5. Zero, negative or NaN thrust gives 0.
            double full = RamjetFullSoundKN * 1000.0 * Math.Max(thrustMultiplier, 0.01);
            double r = thrustN / full;
            return r > 0.0 ? Math.Min(1.0, r) : 0.0;
        }

        /// <summary>
        /// One crack: a sharp onset into a fast-decaying 55 Hz tone mixed
        /// with noise, plus a slower noise tail.
        /// </summary>
        static double Crack(double t, double noise)
        {
            // A crack is silent before its own start, which is what delays the second crack by
            // SecondCrackSeconds.
            if (t < 0.0)
            {
                return 0.0;
            }
            // The tone has a 1 ms linear rise into an 18 ms decay. The noise tick rises over 10 ms
            // and decays over 90 ms.
            double tone = Math.Min(1.0, t / 0.001) * Math.Exp(-t / 0.018)
                * (0.75 * Math.Cos(2.0 * Math.PI * 55.0 * t) + 0.25 * noise);
            double tick = 0.25 * Math.Min(1.0, t / 0.01) * Math.Exp(-t / 0.09) * noise;
            return tone + tick;
        }

        /// <summary>
        /// The index of the oldest sounding voice to cut when maxVoices
        /// or more are sounding, or -1 when none needs to be.
        /// </summary>
        public static int VoiceToCut(IList<bool> sounding, int maxVoices)
        {
            int active = 0;
            int firstActive = -1;
            for (int i = 0; i < sounding.Count; i++)
            {
                if (!sounding[i])
                {
                    continue;
                }
                if (firstActive < 0)
                {
                    firstActive = i;
                }
                active++;
            }
            // The lowest-index sounding voice is returned. For example, maxVoices 4 with [off, on,
            // on, on, on] gives 1. With nothing sounding the answer is always -1.
            return active >= maxVoices ? firstActive : -1;
        }
    }
}
