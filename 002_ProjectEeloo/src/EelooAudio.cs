/*
 * Handles all of the mod's flight-scene sound through one MonoBehaviour whose static entry points
 * reach the live Instance and do nothing when there is none. Part cues play at once from a source
 * kept per part. Blasts and far sonic booms are queued with their body-space position and
 * universal time, and each frame UpdateBooms checks whether the sound front has reached the
 * listener, starts that boom's own sources, re-aims volume, pan and filtering, and drops it when
 * done. Dose reports fill a bucket that FixedUpdate turns into a smoothed rate and Update turns
 * into random clicks. Game pause events pause every source and stop the per-frame work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    // The mod's sound: cues played from parts, a Geiger counter that follows
    // the dose, and blast and sonic booms that reach the listener late, at the
    // speed of sound.

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class EelooAudio : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a newer
        /// instance is never cleared by an older one being destroyed.
        /// </summary>
        public static EelooAudio Instance { get; private set; }

        // --- Booms.
        // An explosion reaches the listener seconds late, by the speed of
        // sound where it is heard from. Each boom is timed from its own flash
        // and gets its own sound objects once it arrives, so booms that
        // overlap mix instead of cutting each other off.

        private sealed class Boom
        {
            public CelestialBody Body;
            /// <summary>
            /// Converted back with ToWorldPoint every frame, so the distance to the listener is
            /// measured in the current world frame rather than the one at the flash.
            /// </summary>
            public EelooVec Position;            // body space, from ToLocalPoint
            /// <summary>
            /// Elapsed time is measured in Planetarium universal time, so time warp advances a
            /// queued boom as well.
            /// </summary>
            public double BurstUT;
            public AudioSource Source;
            public AudioSource Rumble;
            public AudioLowPassFilter Filter;
            public AudioLowPassFilter RumbleFilter;
            /// <summary>
            /// False while the boom waits for its sound front; true from StartBoom on, and it stays
            /// true after DestroyBoom nulls the sources.
            /// </summary>
            public bool Playing;
            public bool Sonic;   // a Mach jump's crack, not a blast
        }

        /// <summary>
        /// Kept in queue order and walked backwards in UpdateBooms so RemoveAt does not shift
        /// entries still to be visited; MakeRoom passes indices into this list to VoiceToCut.
        /// </summary>
        private readonly List<Boom> booms = new List<Boom>();

        // The clips, loaded once and kept.
        public enum Cue
        {
            BoosterJettison,
            WarheadRelease,
            LauncherRelease,
            InletUnstart,
            ScramAlarm
        }

        private const int SampleRate = 44100;
        /// <summary>
        /// The most booms allowed to sound at once, handed to VoiceToCut before each new one
        /// starts.
        /// </summary>
        private const int MaxBooms = 6;

        /// <summary>
        /// Static, so clips survive when this add-on is recreated; LoadClips fills only those still
        /// null.
        /// </summary>
        private static AudioClip decoupler;
        private static AudioClip debris;
        private static AudioClip blastLarge;
        private static AudioClip blastLow;
        private static AudioClip alarm;
        private static AudioClip click;
        private static AudioClip sonic;

        // A sonic boom nearer than this is played at once; a farther one
        // travels like a blast.
        private const float SonicNearM = 600f;
        private AudioSource sonicNear;

        // --- Geiger counter.

        private const float GeigerSmoothingSeconds = 0.3f;

        private AudioSource geiger;
        /// <summary>
        /// Filled by ReportActiveDose and emptied on each FixedUpdate, so it holds only the dose
        /// since the last physics step.
        /// </summary>
        private double geigerBucketSv;   // dose delivered since the last physics step
        private float geigerRate;        // Sv/s, smoothed

        /// <summary>
        /// Set by pause events; while true, Update does nothing and new part cues and near sonic
        /// booms are dropped, not deferred.
        /// </summary>
        private bool paused;

        // --- Unit audio.
        // Each cue comes from its own point, attached to the part: "one booster
        // leaves" is one bang coming from that decoupler. One source per part,
        // kept, so repeated cues from the same part do not accumulate.

        private readonly List<AudioSource> partSources = new List<AudioSource>();
        /// <summary>
        /// Looked up by part so each part gets one source; partSources also holds every source made
        /// so SetPaused can reach them.
        /// </summary>
        private readonly Dictionary<Part, AudioSource> partSourceByPart = new Dictionary<Part, AudioSource>();
        /// <summary>
        /// Reused scratch list for MakeRoom, to avoid allocating each time a boom starts.
        /// </summary>
        private readonly List<bool> sounding = new List<bool>();

        private void Awake()
        {
            Instance = this;
            LoadClips();
            // Both are non-spatial sources on this object: the Geiger clicks and near sonic booms
            // are heard the same wherever the camera looks.
            geiger = MakeSourceOn(gameObject, false);
            sonicNear = MakeSourceOn(gameObject, false);
            GameEvents.onGamePause.Add(OnPause);
            GameEvents.onGameUnpause.Add(OnUnpause);
        }

        private void OnDestroy()
        {
            GameEvents.onGamePause.Remove(OnPause);
            GameEvents.onGameUnpause.Remove(OnUnpause);
            // Destroys each boom's own sound objects, which are children of this object.
            foreach (Boom b in booms) DestroyBoom(b);
            booms.Clear();
            if (Instance == this) Instance = null;
        }

        // --- The clips.
        // Stock sounds, by their URLs in GameDatabase. A clip that cannot be
        // found logs and plays silence: its sound is lost but the gameplay is
        // not.

        private static void LoadClips()
        {
            if (decoupler == null) decoupler = Stock("Squad/Sounds/sound_decoupler_fire");
            if (debris == null) debris = Stock("Squad/Sounds/sound_explosion_debris1");
            if (blastLarge == null) blastLarge = Stock("Squad/Sounds/sound_explosion_large");
            // Falls back to the large blast clip when the low one is missing, so the rumble still
            // has a clip.
            if (blastLow == null) blastLow = Stock("Squad/Sounds/sound_explosion_low") ?? blastLarge;
            if (alarm == null) alarm = MakeAlarm();
            if (click == null) click = MakeClick();
            if (sonic == null) sonic = MakeSonicBoom();
        }

        // A sonic boom, shaped from smoothed noise.
        private static AudioClip MakeSonicBoom()
        {
            const int n = 26460;   // 0.6 s
            float[] data = new float[n];
            // A fixed seed makes the generated clip the same every time it is built.
            System.Random rng = new System.Random(11);
            double smooth = 0;
            for (int i = 0; i < n; i++)
            {
                // A one-pole low-pass: each step moves smooth 12% toward fresh noise in the range
                // -3 to 3, then the result is clamped to -1..1 before shaping.
                smooth += ((rng.NextDouble() * 2.0 - 1.0) * 3.0 - smooth) * 0.12;
                data[i] = (float)EelooSoundModel.SonicBoomSample(i / (double)SampleRate,
                                                                 Math.Max(-1.0, Math.Min(1.0, smooth)));
            }
            AudioClip clip = AudioClip.Create("Eeloo sonic boom", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip Stock(string url)
        {
            // GameDatabase may not exist yet; then the clip is null and the warning below is
            // logged.
            AudioClip clip = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetAudioClip(url) : null;
            if (clip == null)
                Debug.LogWarning(string.Format("[ProjectPluto] Sound '{0}' not found; it will be silent.", url));
            return clip;
        }

        // SCRAM's warning: 960 Hz and 720 Hz in turn, each with two odd
        // harmonics.
        private static AudioClip MakeAlarm()
        {
            const int seg = 12347;       // one period
            // Six segments alternate the two tones, 960 Hz on even indices and 720 Hz on odd ones.
            float[] data = new float[seg * 6];
            for (int p = 0; p < 6; p++)
            {
                double f = (p % 2 == 0) ? 960 : 720;
                for (int n = 0; n < 9701; n++)   // 220 ms of each period
                {
                    double t = n / (double)SampleRate;
                    // Linear 10 ms fade-in and 20 ms fade-out capped at 1; at t = 5 ms the
                    // envelope is 0.5, and at t = 210 ms it is (0.22 - 0.21) / 0.02 = 0.5.
                    double env = Math.Min(1.0, Math.Min(t / 0.010, (0.22f - t) / 0.020));
                    double ph = 2 * Math.PI * f * t;
                    double h = Math.Sin(ph) + Math.Sin(3 * ph) / 3 + Math.Sin(5 * ph) / 5;
                    // Only the first 9701 samples of each segment are written; the rest stay zero,
                    // which gives the gap between beeps.
                    data[p * seg + n] = (float)(0.45 * env * h);
                }
            }
            AudioClip clip = AudioClip.Create("Eeloo SCRAM alarm", data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // One Geiger click: a 6 ms burst of noise with a fast decay.
        private static AudioClip MakeClick()
        {
            const int n = 264;           // 6 ms
            float[] data = new float[n];
            System.Random rng = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                double env = Math.Exp(-i / 39.69);  // e-fold in 0.9 ms
                data[i] = (float)((rng.NextDouble() * 2.0 - 1.0) * env * 0.9);
            }
            AudioClip clip = AudioClip.Create("Eeloo Geiger click", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // --- Units and boosters.

        public static void Play(Part part, Cue cue)
        {
            // Outside flight or with no instance the cue is dropped without error.
            if (Instance == null || part == null || !HighLogic.LoadedSceneIsFlight) return;
            switch (cue)
            {
                case Cue.BoosterJettison:
                    Instance.PlayOnPart(part, decoupler, 1.0f, 0.85f);
                    break;
                case Cue.WarheadRelease:
                    Instance.PlayOnPart(part, decoupler, 0.55f, 1.35f);
                    break;
                case Cue.LauncherRelease:
                    Instance.PlayOnPart(part, decoupler, 0.8f, 0.7f);
                    break;
                case Cue.InletUnstart:
                    Instance.PlayOnPart(part, debris, 1.0f, 0.6f);
                    // Two overlapping one-shots on the same part's source; pitch is set per call,
                    // so the second call's pitch applies to the source from then on.
                    Instance.PlayOnPart(part, blastLow, 0.5f, 1.6f);
                    break;
                case Cue.ScramAlarm:
                    Instance.PlayOnPart(part, alarm, 0.7f, 1.0f);
                    break;
            }
        }

        private void PlayOnPart(Part part, AudioClip clip, float volume, float pitch)
        {
            // A missing clip (not found in GameDatabase) simply makes the cue silent.
            if (clip == null || paused) return;
            AudioSource src;
            // The src == null test also catches a source Unity has destroyed while the dictionary
            // still held it.
            if (!partSourceByPart.TryGetValue(part, out src) || src == null)
            {
                // Stale entries are cleared only when a new source is needed, so the dictionary
                // grows only with live parts.
                PruneParts();
                GameObject go = new GameObject("Eeloo sound");
                // Parented without keeping world position, so the source sits at the part's origin
                // and follows the part.
                go.transform.SetParent(part.transform, false);
                src = MakeSourceOn(go, true);
                partSourceByPart[part] = src;
                partSources.Add(src);
            }
            // Pitch belongs to the source, so it also changes any earlier one-shot from this part
            // that is still playing.
            src.pitch = pitch;
            src.PlayOneShot(clip, volume * GameSettings.SHIP_VOLUME);
        }

        private static AudioSource MakeSourceOn(GameObject node, bool spatial)
        {
            AudioSource s = node.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = false;
            s.dopplerLevel = 0f;
            // A 2D source ignores the rolloff settings below; they shape only the spatial part
            // sources.
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 25f;
            s.maxDistance = 4000f;
            return s;
        }

        // --- Blast booms: a flash, then a sound that arrives late.

        // A device's blast: silent in vacuum, otherwise queued to arrive by the
        // speed of sound where it is heard from.
        public static void Blast(Vector3 worldPosition, CelestialBody body)
        {
            if (Instance == null || body == null || blastLarge == null) return;
            double altitude = body.GetAltitude(worldPosition);
            // Tested at the blast's own altitude; UpdateBooms tests the listener's altitude again
            // when the sound arrives.
            if (EelooDetonationEffect.IsVacuum(body, altitude)) return;  // silent: nothing to carry the sound
            Instance.Queue(worldPosition, body, false);
        }

        public static void SonicBoom(Vector3 worldPosition, CelestialBody body)
        {
            // A sonic boom during pause is dropped entirely rather than queued.
            if (Instance == null || body == null || sonic == null || Instance.paused) return;
            bool inCabin = InCabin();
            Vector3 heard = ListenerPosition(FlightGlobals.ActiveVessel, inCabin);
            double distance = (worldPosition - heard).magnitude;
            // At 600 m or more the crack is queued to travel like a blast; nearer, it plays at
            // once. For example, at 1000 m it waits for its sound front.
            if (distance >= SonicNearM)
            {
                Instance.Queue(worldPosition, body, true);
                return;
            }
            float gain = (float)EelooSoundModel.SonicLoudness(distance);
            Instance.sonicNear.PlayOneShot(sonic, gain * GameSettings.SHIP_VOLUME);
            // The camera shake is skipped when the view is inside the cabin.
            if (!inCabin)
                EelooShockShake.Play(0.6f * gain, 0.6f, 1.2f);
        }

        private void Queue(Vector3 worldPosition, CelestialBody body, bool isSonic)
        {
            // Queued with no cap; MaxBooms limits only booms that are sounding, and waiting ones
            // are dropped by UpdateBooms once expired.
            booms.Add(new Boom
            {
                Body = body,
                Position = EelooFallingObject.ToLocalPoint(body, worldPosition),
                BurstUT = Planetarium.GetUniversalTime(),
                Sonic = isSonic
            });
        }

        private void UpdateBooms()
        {
            if (booms.Count == 0) return;
            double now = Planetarium.GetUniversalTime();
            bool inCabin = InCabin();
            Vessel active = FlightGlobals.ActiveVessel;
            Vector3 listener = ListenerPosition(active, inCabin);
            Transform view = ViewTransform();
            // Booms on any other body than this one are discarded before they can play.
            CelestialBody here = active != null ? active.mainBody : FlightGlobals.currentMainBody;

            for (int i = booms.Count - 1; i >= 0; i--)
            {
                Boom b = booms[i];
                double elapsed = now - b.BurstUT;
                // Uses the active vessel's local speed of sound, and 0 when the boom is on another
                // body; BoomExpired and BoomArrived decide what that speed means.
                double c = active != null && active.mainBody == b.Body ? active.speedOfSound : 0.0;
                Vector3 worldPoint = EelooFallingObject.ToWorldPoint(b.Body, b.Position);
                double distance = (worldPoint - listener).magnitude;

                if (!b.Playing)
                {
                    // Far enough ago that it cannot be heard any more, or a
                    // different planet: drop it.
                    double hearRangeM = b.Sonic ? EelooSoundModel.SonicRangeM : EelooSoundModel.MaxHearRangeM;
                    if (EelooSoundModel.BoomExpired(elapsed, c, hearRangeM) || here != b.Body)
                    {
                        booms.RemoveAt(i);
                        continue;
                    }
                    if (!EelooSoundModel.BoomArrived(distance, elapsed, c)) continue;
                    // The vacuum check is at the listener's altitude, so a listener above the
                    // atmosphere never hears it; too quiet a boom is dropped too.
                    if (EelooDetonationEffect.IsVacuum(b.Body, b.Body.GetAltitude(listener))
                        || Loudness(b, distance) <= 0.001)
                    {
                        booms.RemoveAt(i);
                        continue;
                    }
                    // Falls through to Steer in the same frame, so the new sources get their
                    // volume and filter before being heard.
                    StartBoom(b, distance, inCabin);
                }
                else if (b.Source == null
                    || (!paused && !b.Source.isPlaying
                        && (b.Rumble == null || !b.Rumble.isPlaying)))
                {
                    // Finished when both sources have stopped; the paused test keeps a paused
                    // source, which reports not playing, from being taken as finished. A Source of
                    // null also lands here, as after MakeRoom cut it.
                    DestroyBoom(b);
                    booms.RemoveAt(i);
                    continue;
                }
                // Steered every frame while playing, so volume, pan and muffling follow the
                // listener as it moves.
                Steer(b, worldPoint, listener, view, distance, inCabin);
            }
        }

        // --- Playback.
        // One bank per boom: the blast and, for a blast, a lower rumble,
        // started together.

        // Before a boom starts, one already sounding may be stopped to keep
        // their number within MaxBooms.
        private void MakeRoom()
        {
            sounding.Clear();
            foreach (Boom b in booms)
                sounding.Add(b.Playing && b.Source != null);
            int victim = EelooSoundModel.VoiceToCut(sounding, MaxBooms);
            // The cut boom keeps Playing true with a null Source, so the next UpdateBooms removes
            // it through the finished branch.
            if (victim >= 0) DestroyBoom(booms[victim]);
        }

        // One boom's own sound objects, made as it arrives.
        private void StartBoom(Boom b, double distance, bool inCabin)
        {
            // Run before the new sources exist, so this boom is not yet counted as sounding.
            MakeRoom();
            GameObject go = new GameObject("Eeloo blast sound");
            // Non-spatial on this object; direction comes from panStereo in Steer instead of 3D
            // placement.
            go.transform.SetParent(transform, false);
            b.Source = MakeSourceOn(go, false);
            b.Filter = go.AddComponent<AudioLowPassFilter>();
            b.Source.clip = b.Sonic ? sonic : blastLarge;
            // Blasts play the large clip slowed to 0.55 pitch; the sonic crack plays at its own
            // pitch.
            b.Source.pitch = b.Sonic ? 1f : 0.55f;
            if (!b.Sonic)
            {
                GameObject rg = new GameObject("Eeloo blast rumble");
                rg.transform.SetParent(go.transform, false);
                b.Rumble = MakeSourceOn(rg, false);
                b.RumbleFilter = rg.AddComponent<AudioLowPassFilter>();
                b.Rumble.clip = blastLow;
                b.Rumble.pitch = 0.4f;
            }
            b.Playing = true;
            b.Source.Play();
            // The rumble starts with the blast so the two stay aligned.
            if (b.Rumble != null && b.Rumble.clip != null) b.Rumble.Play();
            double g = Loudness(b, distance);
            // Camera shake only outside the cabin and within 20 km, scaled by the boom's loudness
            // at that distance.
            if (!inCabin && distance < 20000.0)
                EelooShockShake.Play((float)(0.6 * g),
                                     b.Sonic ? 0.6f : 0.9f,
                                     b.Sonic ? 1.2f : 1.4f);
        }

        private static double Loudness(Boom b, double distance)
        {
            return b.Sonic ? EelooSoundModel.SonicLoudness(distance)
                           : EelooSoundModel.BoomLoudness(distance);
        }

        private static void Steer(Boom b, Vector3 world, Vector3 listener,
                                  Transform view, double distance, bool inCabin)
        {
            float gain = (float)Loudness(b, distance) * GameSettings.SHIP_VOLUME;
            float pan = 0f;
            if (view != null && distance > 1.0)
                pan = 0.7f * Vector3.Dot((world - listener) / (float)distance, view.right);
            b.Source.volume = gain;
            b.Source.panStereo = pan;
            // The rumble follows the blast at 90% of its gain and the same pan.
            if (b.Rumble != null) { b.Rumble.volume = gain * 0.9f; b.Rumble.panStereo = pan; }
            float cutoff = (float)EelooSoundModel.BoomCutoffHz(distance, inCabin);
            if (b.Filter != null) b.Filter.cutoffFrequency = cutoff;
            if (b.RumbleFilter != null) b.RumbleFilter.cutoffFrequency = cutoff;
        }

        private void DestroyBoom(Boom b)
        {
            // Destroying the source's GameObject also removes the rumble child and both filters,
            // so only the fields need clearing.
            if (b.Source != null) UnityEngine.Object.Destroy(b.Source.gameObject);
            b.Source = null;
            b.Rumble = null;
            b.Filter = null;
            b.RumbleFilter = null;
        }

        private static bool InCabin()
        {
            CameraManager cm = CameraManager.Instance;
            return cm != null && (cm.currentCameraMode == CameraManager.CameraMode.IVA
                               || cm.currentCameraMode == CameraManager.CameraMode.Internal);
        }

        private static Vector3 ListenerPosition(Vessel active, bool inCabin)
        {
            // In the cabin the listener is the vessel; otherwise the camera, falling back to the
            // vessel and then the world origin.
            if (inCabin && active != null) return active.transform.position;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam != null) return cam.transform.position;
            return active != null ? active.transform.position : Vector3.zero;
        }

        private static Transform ViewTransform()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            return cam != null ? cam.transform : null;
        }

        public static void ReportActiveDose(double sv)
        {
            // Zero and negative doses are ignored.
            if (Instance != null && sv > 0) Instance.geigerBucketSv += sv;
        }

        private void FixedUpdate()
        {
            // Dose per second over this physics step, smoothed so the clicks
            // rise and fall like a real instrument.
            float dt = TimeWarp.fixedDeltaTime;
            if (dt <= 0) return;
            // Dose since the last step divided by the step length gives Sv/s; the bucket is then
            // emptied for the next step.
            float instant = (float)(geigerBucketSv / dt);
            geigerBucketSv = 0;
            // Exponential smoothing independent of step size: with dt = 0.02 s, k is about 0.065,
            // and a steady dose closes about 63% of the gap in 0.3 s.
            float k = 1f - Mathf.Exp(-dt / GeigerSmoothingSeconds);
            geigerRate += (instant - geigerRate) * k;
        }

        private void UpdateGeiger()
        {
            if (click == null || paused || Time.deltaTime <= 0) return;
            double rate = EelooSoundModel.GeigerClicksPerSecond(geigerRate);
            if (rate <= 0) return;
            double wanted = rate * Time.deltaTime;
            // Fractional clicks are rounded at random: wanted = 2.3 gives 2 clicks plus a third
            // 30% of the time, so the average matches the rate.
            int n = (int)wanted + (UnityEngine.Random.value < wanted - (int)wanted ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                // Each click gets its own random pitch so rapid clicks do not sound identical.
                geiger.pitch = UnityEngine.Random.Range(0.85f, 1.2f);
                geiger.PlayOneShot(click, 0.5f * GameSettings.SHIP_VOLUME);
            }
        }

        private void Update()
        {
            // While paused, booms neither start nor get removed, and no clicks play.
            if (paused) return;
            UpdateBooms();
            UpdateGeiger();
        }

        // --- Pausing.

        private void OnPause() { SetPaused(true); }
        private void OnUnpause() { SetPaused(false); }

        /// <summary>
        /// Pauses or resumes every source the add-on owns so a paused game is silent and sound
        /// picks up where it left off.
        /// </summary>
        private void SetPaused(bool pause)
        {
            paused = pause;
            for (int i = partSources.Count - 1; i >= 0; i--)
            {
                // Part sources destroyed with their parts are dropped from the list here.
                if (partSources[i] == null) { partSources.RemoveAt(i); continue; }
                Pause(partSources[i], pause);
            }
            foreach (Boom b in booms)
            {
                Pause(b.Source, pause);
                Pause(b.Rumble, pause);
            }
            Pause(geiger, pause);
            Pause(sonicNear, pause);
        }

        private static void Pause(AudioSource s, bool pause)
        {
            if (s == null) return;
            if (pause) s.Pause(); else s.UnPause();
        }

        // Sources whose part has gone are forgotten rather than kept forever.
        private readonly List<Part> deadParts = new List<Part>();
        /// <summary>
        /// Called only from PlayOnPart when a part needs a new source.
        /// </summary>
        private void PruneParts()
        {
            deadParts.Clear();
            foreach (KeyValuePair<Part, AudioSource> kv in partSourceByPart)
                if (kv.Key == null || kv.Value == null) deadParts.Add(kv.Key);
            foreach (Part p in deadParts) partSourceByPart.Remove(p);
        }
    }
}
