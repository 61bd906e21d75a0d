using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    // The textured cloud-halo impostors around the Eeloo burst, drawn as
    // camera-facing quads.
    internal sealed class EelooFireballGlow
    {
        private struct Flare
        {
            public Vector3 Center;
            public float Diameter;
            public Color Color;
            public float Rotation;
        }

        private static readonly Vector2[] Corners = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };

        private readonly Flare[] flares;
        private readonly float[] depth;
        private readonly int[] order;

        // One camera-facing quad per flare, drawn back to front from one shared mesh.
        // Indices and UVs are built once; each frame only rewrites the vertex and
        // colour buffers, and the mesh's bounds are set rather than recalculated.
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int[] triangles;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private int drawnFlares = -1;

        /// <summary>
        /// capacity bounds both SetFlare's index and Draw's count.
        /// </summary>
        internal EelooFireballGlow(Transform parent, Material material, int capacity)
        {
            GameObject holder = new GameObject("Eeloo textured fireball halo");
            holder.transform.SetParent(parent, false);
            mesh = new Mesh();
            mesh.name = "Eeloo fireball quads";
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 1;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            flares = new Flare[capacity];
            depth = new float[capacity];
            order = new int[capacity];
            vertices = new Vector3[capacity * 4];
            uvs = new Vector2[capacity * 4];
            colors = new Color32[capacity * 4];
            triangles = new int[capacity * 6];
            for (int i = 0; i < capacity; i++)
            {
                int v = i * 4;
                int t = i * 6;
                // Both triangles split the quad on the corner 0–2 diagonal and wind the same way.
                triangles[t] = v;
                triangles[t + 1] = v + 2;
                triangles[t + 2] = v + 1;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v + 2;
                for (int c = 0; c < 4; c++) uvs[v + c] = Corners[c];
            }
        }

        // Sets a flare's look for the next Draw.
        internal void SetFlare(int index, Vector3 center, float diameter, Color color,
            float rotation)
        {
            flares[index].Center = center;
            flares[index].Diameter = diameter;
            flares[index].Color = color;
            flares[index].Rotation = rotation;
        }

        internal void Draw(int count, Vector3 eye, Vector3 right, Vector3 up)
        {
            // With no flares the mesh is left as it is and only hidden.
            renderer.enabled = count > 0;
            if (!renderer.enabled) return;
            // Far first, so nearer flares are drawn over farther ones.
            for (int i = 0; i < count; i++)
            {
                // Negated so the ascending sort puts the farthest flare first. Squared distance
                // orders the same as distance.
                depth[i] = -(flares[i].Center - eye).sqrMagnitude;
                order[i] = i;
            }
            // Sorts only the first count entries, carrying the flare indices along.
            Array.Sort(depth, order, 0, count);
            for (int k = 0; k < count; k++)
            {
                // Buffer slot k holds the k-th farthest flare, not flare k.
                Flare f = flares[order[k]];
                int v = k * 4;
                float a = f.Rotation * Mathf.Deg2Rad;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                // Corners sit at ±0.5 along these axes, so the quad's side equals Diameter: a
                // diameter of 10 puts each edge 5 from the centre.
                Vector3 du = (right * c + up * s) * f.Diameter;
                Vector3 dv = (up * c - right * s) * f.Diameter;
                Color32 color = f.Color;
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector2 uv = Corners[corner];
                    vertices[v + corner] = f.Center + du * (uv.x - 0.5f) + dv * (uv.y - 0.5f);
                    colors[v + corner] = color;
                }
            }
            int vertexCount = count * 4;
            // drawnFlares starts at −1 so the first visible Draw builds the mesh. Clearing first
            // drops the old triangles, so a shorter vertex list never leaves indices past its end.
            if (count != drawnFlares)
            {
                // The mesh is rebuilt only when the active-flare count changes.
                mesh.Clear();
                drawnFlares = count;
                mesh.SetVertices(vertices, 0, vertexCount);
                mesh.SetUVs(0, uvs, 0, vertexCount);
                mesh.SetColors(colors, 0, vertexCount);
                mesh.SetTriangles(triangles, 0, count * 6, 0, false);
                // A fixed, large box keeps the quads from being culled.
                mesh.bounds = new Bounds(Vector3.zero, new Vector3(300000f, 300000f, 300000f));
                return;
            }
            // Vertices and colours are the per-frame content; indices and UVs only change
            // with the active-flare count.
            mesh.SetVertices(vertices, 0, vertexCount);
            mesh.SetColors(colors, 0, vertexCount);
        }

        internal void Release()
        {
            // Only the mesh is owned here; the shared material is left to whoever passed it in.
            UnityEngine.Object.Destroy(mesh);
        }
    }

    // The soft hot haze around the fireball: a shimmering sphere whose pattern is fixed
    // in the burst's own orientation, clear on the side that faces the camera.
    internal sealed class EelooHeatHaze
    {
        private const int Rings = 16;
        private const int Sectors = 24;

        private readonly Vector3[] directions;
        private readonly Vector3[] vertices;
        private readonly Color32[] colors;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;

        internal EelooHeatHaze(Transform parent, Material material)
        {
            // 17 × 25 = 425 vertices. The seam column and the poles are repeated so u runs from 0
            // to 1 without wrapping.
            int count = (Rings + 1) * (Sectors + 1);
            directions = new Vector3[count];
            vertices = new Vector3[count];
            colors = new Color32[count];
            Vector2[] uvs = new Vector2[count];
            int[] triangles = new int[Rings * Sectors * 6];
            int t = 0;
            for (int ring = 0; ring <= Rings; ring++)
            {
                float theta = Mathf.PI * ring / Rings;
                float ct = Mathf.Cos(theta);
                float st = Mathf.Sin(theta);
                for (int sector = 0; sector <= Sectors; sector++)
                {
                    float phi = 2f * Mathf.PI * sector / Sectors;
                    int i = ring * (Sectors + 1) + sector;
                    directions[i] = new Vector3(st * Mathf.Cos(phi), ct, st * Mathf.Sin(phi));
                    uvs[i] = new Vector2((float)sector / Sectors, 1f - (float)ring / Rings);
                    if (ring < Rings && sector < Sectors)
                    {
                        int a = i;
                        // b is the same sector one ring nearer the −y pole.
                        int b = i + Sectors + 1;
                        triangles[t++] = a;
                        triangles[t++] = a + 1;
                        triangles[t++] = b;
                        triangles[t++] = a + 1;
                        triangles[t++] = b + 1;
                        triangles[t++] = b;
                    }
                }
            }

            GameObject holder = new GameObject("Eeloo heat haze");
            holder.transform.SetParent(parent, false);
            mesh = new Mesh();
            mesh.name = "Eeloo heat haze";
            mesh.MarkDynamic();
            // The zeroed arrays only size the mesh; the renderer stays off until Draw fills them.
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            mesh.triangles = triangles;
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 2;
            renderer.enabled = false;
        }

        internal void Draw(Vector3 center, float radius, float alpha, Vector3 eye, float time)
        {
            renderer.enabled = alpha > 0.005f && radius > 1f;
            if (!renderer.enabled) return;
            // If the eye is at the centre this is zero, and every vertex gets full fade.
            Vector3 toCamera = (eye - center).normalized;
            // The tint deepens over the first 8 s and then holds.
            Color hot = Color.Lerp(new Color(1f, 0.8f, 0.52f), new Color(1f, 0.62f, 0.34f),
                Mathf.Clamp01(time / 8f));
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 d = directions[i];
                // The two ripples keep the radius within ±6%.
                float shimmer = 1f
                    + 0.035f * Mathf.Sin(d.x * 9f + d.y * 6f - time * 2.1f)
                    + 0.025f * Mathf.Sin(d.z * 13f - d.y * 8f + time * 2.9f);
                vertices[i] = center + d * (radius * shimmer);
                // Clear where the sphere faces the camera, full at the limb and beyond.
                float fade = 1f - Mathf.Clamp01(Vector3.Dot(d, toCamera));
                // Varies alpha between 0.6 and 1.0.
                float bands = 0.8f + 0.2f * Mathf.Sin(d.x * 17f - d.z * 11f + time * 4.3f);
                Color c = hot;
                // Squaring sharpens the clear patch: a vertex 60° from the camera direction gets
                // fade 0.5 and so 0.25 of alpha before bands.
                c.a = alpha * fade * fade * bands;
                colors[i] = c;
            }
            mesh.vertices = vertices;
            mesh.colors32 = colors;
            // A half-extent of 1.5 radius holds the sphere at its largest shimmer, 1.06 radius.
            mesh.bounds = new Bounds(center, Vector3.one * (radius * 3f));
        }

        internal void Release()
        {
            UnityEngine.Object.Destroy(mesh);
        }
    }

    // The curved local shock front: rows of a ring laid over the curved surface, from a
    // thin, subdued trailing shell up to a bright crest at the leading row. The front
    // opens as a power of burst progress, the crest rises with its square root, and the
    // ring's edges braid slowly.
    internal sealed class EelooShockFront
    {
        private const int Segments = 192;
        private const float Duration = 95f;
        private static readonly float[] Across = new float[]
        { 0f, 0.08f, 0.18f, 0.28f, 0.36f, 0.43f, 0.5f, 0.6f, 0.72f, 0.8f, 0.87f, 0.93f, 1f };
        private static readonly float[] Opacity = new float[]
        { 0f, 0.1f, 0.2f, 0.26f, 0.42f, 0.52f, 0.32f, 0.3f, 0.46f, 0.72f, 0.98f, 0.46f, 0f };
        private static readonly float[] Lift = new float[]
        { 0.08f, 0.12f, 0.17f, 0.22f, 0.4f, 0.52f, 0.3f, 0.3f, 0.52f, 0.82f, 1f, 0.58f, 0.13f };
        private const float SecondaryCrest = 0.43f;

        // How far each row's tone moves from the warm shell toward the frost colour:
        // fully at the leading rows, partly around the secondary crest.
        private static readonly float[] ToneBlend = BuildToneBlend();

        private static float[] BuildToneBlend()
        {
            float[] blend = new float[Across.Length];
            for (int i = 0; i < blend.Length; i++)
            {
                // Rises from 0 at row 0.61 to 1 at row 0.88: row 0.72 gets 0.36, row 0.8 gets
                // 0.79, and row 0.87 about 0.996.
                float breach = Mathf.SmoothStep(0f, 1f, (Across[i] - 0.61f) / 0.27f);
                // This is 1 at the secondary crest row (0.43), 0.3 at rows 0.36 and 0.5, and 0
                // beyond ±0.1.
                float bow = Mathf.Clamp01(1f - Mathf.Abs(Across[i] - SecondaryCrest) / 0.1f);
                blend[i] = Mathf.Max(breach, 0.55f * bow);
            }
            return blend;
        }

        /// <summary>
        /// The same ramp as the breach term, used to swap the ragged opacity for the smooth ring
        /// toward the leading rows.
        /// </summary>
        private static float[] BuildCrestAmount()
        {
            float[] amount = new float[Across.Length];
            for (int i = 0; i < amount.Length; i++)
                amount[i] = Mathf.SmoothStep(0f, 1f, (Across[i] - 0.61f) / 0.27f);
            return amount;
        }

        /// <summary>
        /// Static fields initialise in text order, so Across must stay declared above this and
        /// above ToneBlend, or these builders read null. Across, Opacity and Lift must keep the
        /// same length.
        /// </summary>
        private static readonly float[] CrestAmount = BuildCrestAmount();

        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly double surfaceRadius;
        private readonly float range;
        private readonly Vector2[] directions = new Vector2[Segments];
        private readonly float[] angles = new float[Segments];
        private readonly float[] sin13 = new float[Segments];
        private readonly float[] cos13 = new float[Segments];
        private readonly float[] rowSin = new float[Across.Length];
        private readonly float[] rowCos = new float[Across.Length];
        private readonly Color32[] rowTone = new Color32[Across.Length];
        private readonly Vector3[] vertices = new Vector3[Segments * Across.Length];
        private readonly Color32[] colors = new Color32[Segments * Across.Length];
        private bool observedCamera;
        private bool passedCamera;
        private float previousGap;

        // The front reached at the previous Draw, and the last Draw's inputs.
        private float previousFront;
        private float lastElapsed;
        private float lastProgress;
        private float lastFront;

        internal EelooShockFront(Transform parent, Material material,
            double surfaceRadius, float range)
        {
            // Floored at 1 so the arc angles here and in SeenBy never divide by zero.
            this.surfaceRadius = Math.Max(1d, surfaceRadius);
            this.range = range;
            GameObject holder = new GameObject("Eeloo curved shock front");
            holder.transform.SetParent(parent, false);
            mesh = new Mesh();
            mesh.name = "Eeloo condensation crest and dust wake";
            // Draw sets the bounds every frame; this only gives the mesh its vertex count.
            mesh.vertices = vertices;
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Drawn before the fireball halo and its haze.
            renderer.sortingOrder = -1;
            renderer.enabled = false;

            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[(Across.Length - 1) * Segments * 6];
            int t = 0;
            for (int direction = 0; direction < Segments; direction++)
            {
                float angle = (float)direction / Segments * Mathf.PI * 2f;
                angles[direction] = angle;
                // The angle never changes, so the ragged term's sine and cosine are
                // computed once.
                sin13[direction] = Mathf.Sin(angle * 13f);
                cos13[direction] = Mathf.Cos(angle * 13f);
                directions[direction] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The last column joins the first, so the ring has no duplicated seam vertices.
                int next = (direction + 1) % Segments;
                for (int across = 0; across < Across.Length; across++)
                {
                    // Vertices are stored row by row, so index + Segments is the same direction
                    // one row nearer the leading edge.
                    int index = across * Segments + direction;
                    uvs[index] = new Vector2(Across[across], (float)direction / Segments);
                    if (across == Across.Length - 1) continue;
                    int nextIndex = across * Segments + next;
                    triangles[t++] = index;
                    triangles[t++] = nextIndex;
                    triangles[t++] = index + Segments;
                    triangles[t++] = nextIndex;
                    triangles[t++] = nextIndex + Segments;
                    triangles[t++] = index + Segments;
                }
            }
            mesh.uv = uvs;
            mesh.triangles = triangles;
        }

        internal void Draw(float elapsed, Vector3 eye, bool observeCamera, Camera camera)
        {
            lastElapsed = elapsed;

            float progress = Mathf.Clamp01(elapsed / Duration);
            // Progress 0.5 (47.5 s) gives 0.5^0.62 ≈ 0.65 of the range, so the front slows as it
            // spreads.
            float front = range * Mathf.Pow(progress, 0.62f);
            lastProgress = progress;
            lastFront = front;
            // The crossing check runs only while the front advances.
            if (front > previousFront)
            {
                CheckCameraCrossing(front, eye, observeCamera);
                previousFront = front;
            }

            // Hiding and culling come after the crossing check, so a camera can be shaken by a
            // front it doesn't see.
            renderer.enabled = elapsed > 0f && elapsed < Duration;
            if (!renderer.enabled) return;
            float emerge = Mathf.Sqrt(progress);
            // Capping width at 0.78 of front keeps the trailing row's distance positive. Since
            // crest ≥ front − 0.094 width and span ≤ 1.04 width, the trailing row stays at least
            // 0.115 × front out.
            float width = Mathf.Min(front * 0.78f,
                range * Mathf.Lerp(0.02f, 0.2f, emerge));
            // Fades in over the first half second, and the product stays under 0.82.
            float opacity = Mathf.Clamp01(elapsed * 2f)
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - 0.3f) / 0.7f))) * 0.82f;
            // Grows from 0.07% to 1.8% of the range, following the square root of progress.
            float rise = range * Mathf.Lerp(0.0007f, 0.018f, emerge);
            if (!SeenBy(camera, front, width, rise))
            {
                renderer.enabled = false;
                return;
            }

            // The shell and the frost start warm and cool over the first fourteen seconds.
            float warm = 0.85f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 14f)));
            Color shell = Color.Lerp(new Color(0.69f, 0.59f, 0.46f),
                new Color(0.98f, 0.66f, 0.38f), warm);
            Color frost = Color.Lerp(new Color(0.92f, 0.92f, 0.88f),
                new Color(1f, 0.9f, 0.74f), warm * 0.7f);

            // The ragged coherence term's cross section at this phase is per across
            // row; compute it once per Draw, not once per vertex.
            for (int i = 0; i < Across.Length; i++)
            {
                float coherent = Across[i] * 12f - elapsed * 0.35f;
                rowSin[i] = Mathf.Sin(coherent);
                rowCos[i] = Mathf.Cos(coherent);
                Color tone = Color.Lerp(shell, frost, ToneBlend[i]);
                // Alpha is set per vertex below; only the row's RGB is reused.
                rowTone[i] = new Color32(ToByte(tone.r), ToByte(tone.g), ToByte(tone.b), 255);
            }
            for (int direction = 0; direction < Segments; direction++)
            {
                Vector2 d = directions[direction];
                float angle = angles[direction];
                // Two slow sweeps braid the bow like a heat ripple: coherent enough that the
                // eye rides them, variable enough that no two are the same.
                float slow = Mathf.Sin(angle * 7f + elapsed * 0.24f);
                float varying = Mathf.Sin(angle * 19f - elapsed * 0.31f);
                float crest = front + width * (0.06f * slow + 0.034f * varying);
                float span = width * (0.92f + 0.12f * slow);
                // The crest rows take this smooth opacity instead of the ragged one.
                float ring = 0.83f + 0.17f * slow;
                for (int across = 0; across < Across.Length; across++)
                {
                    float offset = Across[across];
                    // The row's distance along the surface: the trailing row sits span behind the
                    // crest, and the leading row sits on it.
                    EelooShockLook.OnCurve(crest - span * (1f - offset),
                        surfaceRadius, out double radius, out double height);
                    float outward = (float)radius;
                    // The sweeps scale the rise by 0.62 to 1.18.
                    float lift = (float)height + rise * Lift[across]
                        * (0.9f + 0.18f * slow + 0.1f * varying);
                    int index = across * Segments + direction;
                    vertices[index] = new Vector3(d.x * outward, lift, d.y * outward);
                    // Below, sin13·rowCos + cos13·rowSin equals sin(13·angle + 12·Across −
                    // 0.35·elapsed) by the angle-sum rule, so ragged spans 0.32 to 1.0 without a
                    // per-vertex sine.
                    float crestAmount = CrestAmount[across];
                    // One tone per across row, shared by the row's columns.
                    float ragged = 0.66f + 0.25f * (sin13[direction]
                        * rowCos[across] + cos13[direction] * rowSin[across])
                        + 0.09f * varying;
                    float value = opacity * Opacity[across] * Mathf.Lerp(ragged, ring, crestAmount);
                    colors[index] = new Color32(rowTone[across].r, rowTone[across].g,
                        rowTone[across].b, ToByte(value));
                }
            }
            mesh.SetVertices(vertices, 0, vertices.Length);
            mesh.colors32 = colors;
            // A fixed box of 2.6 ranges around the burst holds the lifted far limb.
            mesh.bounds = new Bounds(Vector3.zero,
                new Vector3(range * 2.6f, range * 2.6f, range * 2.6f));
        }

        // The crest point on the side facing the eye, in the effect's frame, from the last Draw:
        // swollen is the width of the band the crest swells over, strength the front's opacity
        // scaled to 1. False while the front is not out.
        internal bool TryGetCrest(Vector3 eye, out Vector3 point, out float swollen, out float strength)
        {
            point = Vector3.zero;
            swollen = 0f;
            strength = Mathf.Clamp01(lastElapsed * 2f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lastProgress - 0.3f) / 0.7f)));
            if (lastElapsed <= 0f || lastElapsed >= Duration || lastFront <= 0f || strength <= 0f)
                return false;
            float emerge = Mathf.Sqrt(lastProgress);
            swollen = Mathf.Min(lastFront * 0.78f, range * Mathf.Lerp(0.02f, 0.2f, emerge));
            // Toward the eye across the surface; straight along x when the eye is overhead.
            float horizontal = Mathf.Sqrt(eye.x * eye.x + eye.z * eye.z);
            float dx = horizontal > 1e-3f ? eye.x / horizontal : 1f;
            float dz = horizontal > 1e-3f ? eye.z / horizontal : 0f;
            EelooShockLook.OnCurve(lastFront, surfaceRadius, out double radius, out double height);
            float rise = range * Mathf.Lerp(0.0007f, 0.018f, emerge);
            point = new Vector3(dx * (float)radius, (float)height + rise, dz * (float)radius);
            return true;
        }

        // Tests a sphere around the front against the camera: its radius covers the
        // front's reach, and its centre is lowered by half of the surface's drop under
        // that reach.
        private bool SeenBy(Camera camera, float front, float width, float rise)
        {
            float reach = front + width * 0.1f;
            // The surface's drop at arc length reach is R(1 − cos(reach/R)), with the angle capped
            // at π so the drop never exceeds 2R. For R = 100000 and reach 10000 the drop is about
            // 500.
            float chordDrop = (float)((1d - Math.Cos(Math.Min(Math.PI, reach / surfaceRadius)))
                * surfaceRadius);
            float top = rise * 1.3f;
            // The sphere spans from 1.3 × rise above the origin down to the drop. With rise 180
            // and drop 500, its centre sits at y = −133 and its radius is √(10000² + 367²) ≈
            // 10007.
            float halfSpan = (top + chordDrop) * 0.5f;
            Vector3 centerOffset = new Vector3(0f,
                top - halfSpan, 0f);
            float radius = Mathf.Sqrt(reach * reach + halfSpan * halfSpan);
            // The test sphere is built in the front's local frame and moved to world space here.
            Vector3 center = renderer.transform.TransformPoint(centerOffset);
            return EelooViewTest.Sees(camera, center, radius);
        }

        // Clamps to [0,1] and rounds to a byte.
        private static byte ToByte(float x)
        {
            // Adding 0.5 rounds to nearest, so 0.5 becomes 128.
            return x <= 0f ? (byte)0 : x >= 1f ? (byte)255 : (byte)(x * 255f + 0.5f);
        }

        // Shakes the camera once, the first time the advancing front passes under it.
        private void CheckCameraCrossing(float front, Vector3 eye, bool observeCamera)
        {
            // passedCamera is never reset, so each front shakes the camera at most once.
            if (passedCamera) return;
            if (!observeCamera)
            {
                observedCamera = false;
                return;
            }
            // The burst sits at the local origin with y up, and altitude counts from the planet
            // centre at (0, −surfaceRadius, 0). Offset is the surface arc from the burst to the
            // point under the camera: with R = 100000, distance 10000 and eye.y 0, atan2 gives
            // 0.09967 rad, so offset ≈ 9967.
            double distance = Math.Sqrt((double)eye.x * eye.x + (double)eye.z * eye.z);
            double altitude = surfaceRadius + eye.y;
            float offset = (float)(surfaceRadius * Math.Atan2(distance, altitude));
            float behind = offset - front;
            // After a stretch with observeCamera off, the old gap is rebuilt from the current
            // position against the last front, not from a stale stored gap.
            float wasBehind = observedCamera ? previousGap : offset - previousFront;
            // The front passes under the camera when the gap ahead of it changes sign from ≥ 0 to
            // ≤ 0 between two calls.
            if (behind <= 0f && wasBehind >= 0f)
            {
                passedCamera = true;
                // Strongest for a camera near the surface, gone at 40% of the range above it.
                float nearSurface = Mathf.SmoothStep(1f, 0f,
                    Mathf.Clamp01(Mathf.Abs((float)(Math.Sqrt(distance * distance
                        + altitude * altitude) - surfaceRadius)) / (range * 0.4f)));
                // Lerp clamps its factor, so a crossing at offset 0 gives 0.92, at half the range
                // 0.65, and at or past the range 0.38. Play ignores a zero product.
                EelooShockShake.Play(nearSurface * Mathf.Lerp(0.92f, 0.38f, offset / range));
            }
            observedCamera = true;
            // Stored as the gap, not the offset, since the gap is what the next call compares.
            previousGap = behind;
        }

        internal void Release()
        {
            UnityEngine.Object.Destroy(mesh);
        }
    }

    // A short camera tremble played when a shock front sweeps past the camera: the
    // flight cameras are turned by a sum of sines before each render and restored after
    // it, fading out over the tremble's duration and scaled by a per-call strength.
    internal sealed class EelooShockShake : MonoBehaviour
    {
        private const float DefaultDuration = 1.05f;
        private const float DefaultPeakAngle = 1.6f;

        private static EelooShockShake active;

        private float start;
        private float strength;
        private float duration = DefaultDuration;
        private float peakAngle = DefaultPeakAngle;
        private readonly Dictionary<Camera, Quaternion> rotations = new Dictionary<Camera,
            Quaternion>();

        // Strength is 0..1; only one tremble plays at a time.
        internal static void Play(float strength, float duration = DefaultDuration,
            float peakAngle = DefaultPeakAngle)
        {
            // A call with no strength, or one made while a tremble plays, does nothing.
            if (strength <= 0f || active != null) return;
            GameObject holder = new GameObject("Eeloo camera tremor");
            active = holder.AddComponent<EelooShockShake>();
            // Unscaled time keeps the tremble's length independent of the game's time scale.
            active.start = Time.unscaledTime;
            active.strength = Mathf.Clamp01(strength);
            // Duration is floored at 0.1 s; peakAngle is used as given, in degrees.
            active.duration = Mathf.Max(0.1f, duration);
            active.peakAngle = peakAngle;
        }

        private void OnEnable()
        {
            // These are static events, so OnDisable must unhook them or the handlers outlive the
            // object.
            Camera.onPreCull += BeforeRender;
            Camera.onPostRender += AfterRender;
        }

        private void Update()
        {
            // Destroying the object runs OnDisable, which restores the cameras and frees the
            // active slot.
            if (Time.unscaledTime - start >= duration) Destroy(gameObject);
        }

        private void BeforeRender(Camera camera)
        {
            CameraManager manager = CameraManager.Instance;
            FlightCamera flightCamera = FlightCamera.fetch;
            if (manager == null || manager.currentCameraMode != CameraManager.CameraMode.Flight
                || flightCamera == null)
                return;
            if (camera != flightCamera.mainCamera && (flightCamera.cameras == null
                || Array.IndexOf(flightCamera.cameras, camera) < 0))
                return;
            // A camera culled again before it renders keeps its first saved rotation and isn't
            // turned twice.
            if (rotations.ContainsKey(camera)) return;

            float age = Time.unscaledTime - start;
            float envelope = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / duration));
            // Ramps in over 45 ms, then the envelope fades it to zero at duration. With peak 1.6°,
            // strength 0.65 and the default 1.05 s, the tilt tops out at about 1.03°.
            float angle = peakAngle * strength * envelope
                * Mathf.Clamp01(age / 0.045f);
            // No entry is saved here, so AfterRender leaves this camera alone.
            if (angle <= 0f) return;
            // Three unrelated rates (34, 47 and 27 rad/s) keep the motion from repeating; yaw and
            // roll are scaled down.
            float pitch = Mathf.Sin(age * 34.0f) * angle;
            float yaw = Mathf.Sin(age * 47.0f) * angle * 0.69f;
            float roll = Mathf.Sin(age * 27.0f) * angle * 0.36f;

            Transform cameraTransform = camera.transform;
            rotations.Add(camera, cameraTransform.localRotation);
            // Multiplying on the right turns the camera about its own axes.
            cameraTransform.localRotation = cameraTransform.localRotation
                * Quaternion.Euler(pitch, yaw, roll);
        }

        private void AfterRender(Camera camera)
        {
            Quaternion rotation;
            if (!rotations.TryGetValue(camera, out rotation)) return;
            // A camera destroyed between the two events is only dropped from the dictionary.
            if (camera != null) camera.transform.localRotation = rotation;
            rotations.Remove(camera);
        }

        private void OnDisable()
        {
            Camera.onPreCull -= BeforeRender;
            Camera.onPostRender -= AfterRender;
            // Restores any camera culled but not yet rendered when the tremble ends.
            foreach (KeyValuePair<Camera, Quaternion> pair in rotations)
                if (pair.Key != null) pair.Key.transform.localRotation = pair.Value;
            rotations.Clear();
            // Only the playing instance clears the slot, so a later Play can start.
            if (active == this) active = null;
        }
    }
}
