using System.Collections.Generic;
using UnityEngine;
namespace ProjectEeloo
{
    /// <summary>
    /// An exhaust trail left around a body by a vessel.
    ///
    /// The trail is one <see cref="LineRenderer"/> in the body's local frame,
    /// drawn through the recorded points plus the vessel's live position, with
    /// a width and colour that follow the age of each point. While it has
    /// points it also doses the crew of loaded vessels near it.
    /// </summary>
    public sealed class EelooExhaustTrail : MonoBehaviour
    {
        /// <summary>
        /// Trail points at or beyond this distance add no dose. The same figure pads the bounding
        /// sphere that lets far parts be skipped.
        /// </summary>
        const float DoseRangeM = 3000f;
        /// <summary>
        /// Dosing runs once at least this much time has piled up. The whole elapsed time is then
        /// passed as the step, so none is lost.
        /// </summary>
        const double DoseIntervalSeconds = 0.1;
        public const double GapSeconds = 3.0;
        const float LookIntervalSeconds = 0.5f;
        const int LookKeys = 8;
        const float BillowLengthM = 220f;

        static readonly string[] ShaderNames = {
            "Legacy Shaders/Particles/Alpha Blended",
            "KSP/Particles/Alpha Blended",
            "Sprites/Default",
        };

        static Texture2D hazeTexture;

        CelestialBody body;
        Vessel source;
        LineRenderer line;
        Material material;
        bool hasLive;
        Vector3 liveLocal;
        float lookTimer;
        Keyframe[] widthKeys;
        GradientColorKey[] colourKeys;
        GradientAlphaKey[] alphaKeys;
        double doseTimer;
        readonly EelooTrailModel model = new EelooTrailModel ();
        readonly List<Part> crewedParts = new List<Part> ();
        /// <summary>
        /// One slot more than the model arrays, for the live end drawn after the recorded points.
        /// </summary>
        readonly Vector3[] linePoints = new Vector3[EelooTrailModel.MaxPoints + 1];
        readonly Vector3[] worldPoints = new Vector3[EelooTrailModel.MaxPoints];
        readonly double[] strengths = new double[EelooTrailModel.MaxPoints];
        bool ownerAlive = true;
        /// <summary>
        /// -1 matches no real point count, so any method that sets it forces a full redraw in
        /// LateUpdate.
        /// </summary>
        int drawnCount = -1;
        readonly Gradient gradient = new Gradient ();
        double lastRecord = double.NegativeInfinity;

        public CelestialBody Body { get { return body; } }
        public double LastRecord { get { return lastRecord; } }

        public static EelooExhaustTrail Create(CelestialBody body, Vessel source)
        {
            GameObject go = new GameObject ("Eeloo exhaust trail");
            // Parented without keeping world position, so the local points stay fixed to the body
            // as it moves and turns.
            go.transform.SetParent (body.transform, false);

            EelooExhaustTrail trail = go.AddComponent<EelooExhaustTrail> ();
            trail.body   = body;
            trail.source = source;

            // Local space: the points are kept in the body's frame.
            trail.line = go.AddComponent<LineRenderer> ();
            trail.line.useWorldSpace    = false;
            trail.line.widthMultiplier  = 1f;
            trail.line.numCapVertices   = 4;
            trail.line.numCornerVertices = 2;
            trail.line.textureMode      = LineTextureMode.Tile;
            trail.line.alignment        = LineAlignment.View;
            trail.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.line.receiveShadows    = false;

            Shader shader = null;
            foreach (string name in ShaderNames) {
                shader = Shader.Find (name);
                if (shader != null && shader.isSupported)
                    break;
            }
            if (shader != null) {
                trail.material = new Material (shader) { mainTexture = HazeTexture () };
                // In Tile mode this gives one repeat of the haze per 220 m of trail.
                trail.material.mainTextureScale = new Vector2 (1f / BillowLengthM, 1f);
                trail.line.material = trail.material;
            } else {
                // With no usable shader the line is never drawn, but the trail still keeps points
                // and doses crew.
                trail.line.enabled = false;
            }

            // A scene change destroys the trail. OnDestroy removes this handler again.
            GameEvents.onGameSceneLoadRequested.Add (trail.OnSceneLoad);
            return trail;
        }

        void OnSceneLoad (GameScenes scene)
        {
            Destroy (gameObject);
        }

        /// <summary>
        /// Store one exhaust point by world position. The model keeps its
        /// own copy in the body's local frame.
        /// </summary>
        public void Record (Vector3 worldPosition, double powerMW, double now)
        {
            // A point is stored only when the model says one is due. The live end is updated on
            // every call.
            bool stored = model.AddIfDue (EelooFallingObject.ToLocalPoint (body, worldPosition), powerMW, now);
            liveLocal = body.transform.InverseTransformPoint (worldPosition);
            // A new stored point, or the first live end, changes the drawn point count. Otherwise
            // only the live end moves in LateUpdate.
            if (stored || !hasLive)
                drawnCount = -1;
            hasLive   = true;
            lastRecord = now;
        }

        /// <summary>The vessel no longer feeds this trail.</summary>
        public void Release ()
        {
            // With no owner, the trail destroys itself once pruning has emptied it.
            ownerAlive = false;
            hasLive    = false;
            drawnCount = -1;
        }

        void OnDestroy ()
        {
            GameEvents.onGameSceneLoadRequested.Remove (OnSceneLoad);
            if (material != null)
                Destroy (material);
        }

        void FixedUpdate ()
        {
            if (!HighLogic.LoadedSceneIsFlight || body == null) {
                Destroy (gameObject);
                return;
            }

            double now = Planetarium.GetUniversalTime ();
            int before = model.Count;
            model.Prune (now);
            // Pruning changed the point count, so the line must be rebuilt.
            if (model.Count != before)
                drawnCount = -1;

            if (model.Count == 0) {
                if (!ownerAlive)
                    Destroy (gameObject);
                return;
            }

            // Under time warp the fixed step is longer, so the accumulated time, not the interval,
            // sets the dose.
            doseTimer += TimeWarp.fixedDeltaTime;
            if (doseTimer >= DoseIntervalSeconds) {
                Irradiate (now, doseTimer);
                doseTimer = 0.0;
            }
        }

        /// <summary>
        /// Dose every crewed part of the loaded vessels around this body, other
        /// than the source, from each trail point within the dose range.
        /// </summary>
        void Irradiate (double now, double dt)
        {
            EelooRadiationScenario scenario = EelooRadiationScenario.Instance;
            if (scenario == null)
                return;

            crewedParts.Clear ();
            foreach (Vessel v in FlightGlobals.VesselsLoaded) {
                // The source vessel never doses its own crew, and vessels around other bodies are
                // ignored.
                if (v == null || v == source || v.mainBody != body)
                    continue;
                foreach (Part p in v.parts) {
                    if (p.protoModuleCrew != null && p.protoModuleCrew.Count > 0)
                        crewedParts.Add (p);
                }
            }
            if (crewedParts.Count == 0)
                return;

            // The trail's world points and rates do not depend on the crew, so
            // do them once. A part farther from the trail's bounds than the
            // dose range cannot be reached by any point and is skipped.
            int count = model.Count;
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            for (int i = 0; i < count; i++) {
                worldPoints [i] = EelooFallingObject.ToWorldPoint (body, model [i].Position);
                strengths [i]   = model.StrengthMW (i, now);
                min = Vector3.Min (min, worldPoints [i]);
                max = Vector3.Max (max, worldPoints [i]);
            }
            // Sphere around the points' axis-aligned box: centre at the box middle, radius half
            // its diagonal plus the dose range. Example: a 4000 m diagonal gives 2000 + 3000 =
            // 5000 m, compared squared as 25,000,000.
            Vector3 centre     = (min + max) * 0.5f;
            // Holds the radius here; it is squared on the next line.
            float   boundSq    = ((max - min).magnitude * 0.5f + DoseRangeM);
            boundSq *= boundSq;

            foreach (Part part in crewedParts) {
                if (part == null || part.vessel == null)
                    continue;
                Vector3 partPosition = part.transform.position;
                if ((partPosition - centre).sqrMagnitude > boundSq)
                    continue;

                double step = 0.0;
                for (int i = 0; i < count; i++) {
                    float range = (worldPoints [i] - partPosition).magnitude;
                    if (range >= DoseRangeM)
                        continue;
                    step += EelooRadiation.DoseRate (strengths [i], range) * dt;
                }
                // A part out of range of every point gets no dose call at all.
                if (step <= 0.0)
                    continue;

                scenario.DosePart (part.vessel, part, step);
            }
            // Deaths wait until every part is dosed, so no crew list changes while it is being
            // walked. This also reports the step's largest active-vessel dose to the audio.
            scenario.ApplyDeaths ();
        }

        void LateUpdate ()
        {
            if (line == null || !line.enabled)
                return;

            int count = model.Count;
            // The live end is appended only behind at least one recorded point, so a lone live
            // position draws nothing.
            int points = count + (hasLive && count > 0 ? 1 : 0);
            bool redraw = points != drawnCount;
            if (redraw) {
                for (int i = 0; i < count; i++) {
                    EelooVec p = model [i].Position;
                    linePoints [i] = new Vector3 ((float)p.X, (float)p.Y, (float)p.Z);
                }
                if (points > count)
                    linePoints [count] = liveLocal;
                line.positionCount = points;
                line.SetPositions (linePoints);
                drawnCount = points;
            } else if (hasLive && count > 0) {
                line.SetPosition (count, liveLocal);      // the moving end, nothing else
            }

            if (count == 0)
                return;
            lookTimer -= Time.deltaTime;
            if (!redraw && lookTimer > 0.0f)
                return;
            // Ages change slowly, so the look is refreshed only every half second or when the
            // points change.
            lookTimer = LookIntervalSeconds;
            RefreshLook (Planetarium.GetUniversalTime (), count, points);
        }

        /// <summary>
        /// The width profile and colour gradient along the trail, sampled at
        /// up to eight keys from the age of the points they fall on; the live
        /// end counts as age zero.
        /// </summary>
        void RefreshLook (double now, int count, int total)
        {
            // A Unity Gradient takes at most eight keys, and a curve needs two. The arrays are
            // reused while the count holds.
            int keys = Mathf.Clamp (total, 2, LookKeys);
            if (widthKeys == null || widthKeys.Length != keys) {
                widthKeys  = new Keyframe[keys];
                colourKeys = new GradientColorKey[keys];
                alphaKeys  = new GradientAlphaKey[keys];
            }
            Keyframe[]         widths  = widthKeys;
            GradientColorKey[] colours = colourKeys;
            GradientAlphaKey[] alphas  = alphaKeys;

            for (int k = 0; k < keys; k++) {
                // Keys spread evenly over the points. Example: 21 points and 8 keys put key 3 on
                // point round(3 × 20 / 7) = 9, at time 9 / 20 = 0.45.
                int point = Mathf.RoundToInt ((float)k * (total - 1) / (keys - 1));
                // With a single point the two keys land at times 0 and 1.
                float time = total > 1 ? (float)point / (total - 1) : k;
                // Index count is the live end, which has age zero.
                double age = point < count ? now - model [point].Time : 0.0;

                widths [k] = new Keyframe (time, (float)EelooTrailLook.WidthM (age));

                double r, g, b;
                EelooTrailLook.Colour (age, out r, out g, out b);
                colours [k] = new GradientColorKey (new Color ((float)r, (float)g, (float)b), time);
                alphas [k]  = new GradientAlphaKey ((float)EelooTrailLook.Alpha (age), time);
            }

            line.widthCurve    = new AnimationCurve (widths);
            gradient.SetKeys   (colours, alphas);
            line.colorGradient = gradient;
        }

        /// <summary>
        /// A slice of the plume: a Gaussian across it, whose width and strength
        /// vary with soft sines along it. 128 long by 32 across, repeating
        /// along the trail; mipmapped.
        /// </summary>
        static Texture2D HazeTexture ()
        {
            if (hazeTexture != null)
                return hazeTexture;
            Texture2D texture = new Texture2D (128, 32, TextureFormat.RGBA32, true);
            texture.name      = "Eeloo exhaust haze";
            texture.wrapModeU = TextureWrapMode.Repeat;
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Cached in a static before filling, so every trail shares one texture.
            hazeTexture = texture;

            Color32[] pixels = new Color32[128 * 32];
            for (int v = 0; v < 32; v++) {
                float u = ((v + 0.5f) / 32f) * 2.0f - 1.0f;        // −1..1 across
                for (int t = 0; t < 128; t++) {
                    // One full turn across the 128 columns. The sines use whole multiples of the
                    // angle, so the texture wraps without a seam under Repeat.
                    float angle = (t / 128f) * Mathf.PI * 2.0f;
                    // Ranges from 0.44 to 1.0.
                    float radial = 0.72f
                                 + 0.16f * Mathf.Sin (angle * 2.0f + 1.3f)
                                 + 0.12f * Mathf.Sin (angle * 5.0f + u * 2.1f);
                    // Ranges from 0.18 to 0.38, so the plume narrows and widens along its length.
                    float sigma = 0.28f + 0.10f * Mathf.Sin (angle * 3.0f + 0.7f);
                    float wisp  = Mathf.Exp (-(u * u) / (2.0f * sigma * sigma));
                    // White with alpha only. The colour comes from the line's gradient.
                    pixels [v * 128 + t] = new Color (1f, 1f, 1f,
                                                      Mathf.Clamp01 (wisp * radial));
                }
            }
            hazeTexture.SetPixels32 (pixels);
            // Builds the mipmaps and drops the CPU-side pixel copy. The texture cannot be written
            // again after this.
            hazeTexture.Apply (true, true);
            return hazeTexture;
        }
    }
}
