// Stand-in for Unity's Color and Color32 structs, Gradient and AnimationCurve (UnityEngine): real colour math and curve evaluation.
using System;

namespace UnityEngine
{
    public partial struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static implicit operator Color32(Color c) => new Color32(
            (byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f),
            (byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public partial struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        /// <summary>
        /// colorKeys and alphaKeys are plain public fields here, so reading them hands out the live
        /// arrays and assigning them skips the copy and sort that SetKeys does. Unity's properties
        /// return copies.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(this.colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(this.alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        // Linear blend between the keys around time, as Unity's Blend mode does.
        public Color Evaluate(float time)
        {
            int i, j;
            float f = Between(time, colorKeys.Length, k => colorKeys[k].time, out i, out j);
            Color c = Color.Lerp(colorKeys[i].color, colorKeys[j].color, f);
            f = Between(time, alphaKeys.Length, k => alphaKeys[k].time, out i, out j);
            c.a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[j].alpha, f);
            return c;
        }

        // The two keys around time and how far time is from the first to the second.
        static float Between(float time, int count, Func<int, float> timeOf, out int i, out int j)
        {
            i = 0;
            while (i + 1 < count && timeOf(i + 1) < time) i++;
            j = Math.Min(i + 1, count - 1);
            float span = timeOf(j) - timeOf(i);
            return span > 0f ? (time - timeOf(i)) / span : 0f;
        }
    }

    public partial struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public partial class AnimationCurve
    {
        /// <summary>
        /// keys is a live public field here, so changing keys[i] or assigning an unsorted array
        /// alters the curve at once, with no re-sort. Unity's keys property returns a copy, and
        /// edits take effect only when assigned back.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time));
        }

        // Cubic Hermite between neighbouring keys with flat tangents (keys made from a time and a value); clamped outside the keys.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            Keyframe last = keys[keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (time > keys[i + 1].time) i++;
            Keyframe k0 = keys[i], k1 = keys[i + 1];
            float dt = k1.time - k0.time;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (-2f * t3 + 3f * t2) * k1.value;
        }
    }
}
