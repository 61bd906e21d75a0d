// Stand-in for Unity's AudioSource, AudioClip and AudioLowPassFilter (UnityEngine): nothing is heard; every play is remembered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed partial class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public sealed partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public sealed partial class AudioSource : Behaviour
    {
        // One sound started on a source, with the levels it started at.
        public sealed class Played
        {
            public string sourceName;
            public AudioClip clip;
            public bool oneShot;
            public float volume;
            public float pitch;
            public float panStereo;
            public float spatialBlend;
            // The cutoff of an enabled low-pass filter on the source's object, or null.
            public float? cutoff;
            public float time;
        }

        // Every sound played, oldest first; the host reads and may clear it.
        public static readonly List<Played> played = new List<Played>();

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public float panStereo;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        // Seconds into the playing clip.
        public float time;

        bool playing;
        bool paused;
        // The record of the clip started with Play: Unity mixes it at the levels set in the frame it starts.
        Played started;

        public bool isPlaying => playing && !paused;

        public void Play()
        {
            time = 0f;
            paused = false;
            playing = clip != null;
            if (playing) started = Remember(clip, volume, false);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            time = 0f;
        }

        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Remember(clip, volume * volumeScale, true);
        }

        Played Remember(AudioClip what, float level, bool oneShot)
        {
            AudioLowPassFilter filter = GetComponent<AudioLowPassFilter>();
            played.Add(new Played
            {
                sourceName = name,
                clip = what,
                oneShot = oneShot,
                volume = level,
                pitch = pitch,
                panStereo = panStereo,
                spatialBlend = spatialBlend,
                cutoff = filter != null && filter.enabled ? filter.cutoffFrequency : (float?)null,
                time = Time.time
            });
            return played[played.Count - 1];
        }

        // Moves every unpaused clip on by dt of real time at its pitch; a clip that is not looped ends after its length.
        internal static void Advance(float dt)
        {
            foreach (GameObject go in StandInLoop.objects.ToArray())
                foreach (Component c in go.m_Components)
                {
                    if (!(c is AudioSource s) || !s.isPlaying) continue;
                    if (s.time == 0f && s.started != null)
                    {
                        AudioLowPassFilter filter = s.GetComponent<AudioLowPassFilter>();
                        s.started.volume = s.volume;
                        s.started.panStereo = s.panStereo;
                        s.started.cutoff = filter != null && filter.enabled ? filter.cutoffFrequency : (float?)null;
                    }
                    s.time += dt * Math.Abs(s.pitch);
                    float length = s.clip.length;
                    if (length <= 0f) continue;
                    if (s.loop) s.time %= length;
                    else if (s.time >= length) s.Stop();
                }
        }
    }
}
