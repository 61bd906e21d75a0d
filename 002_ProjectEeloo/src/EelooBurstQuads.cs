/*
 * Collects textured quads into one fixed-capacity dynamic mesh and draws them with a single
 * renderer. Each frame a caller resets with Begin, adds quads through Billboard, Flat or Streak,
 * then calls End; the mesh is only uploaded in End. The index buffer is fixed when the object is
 * built, so each frame rewrites only positions, uvs and colours. All three quad kinds sample
 * regions of the alpha atlas that CreateAtlas paints. Release destroys the mesh.
 */
using UnityEngine;

namespace ProjectEeloo
{
    // Camera-facing and flat quads for the vacuum burst. The geometry is rebuilt as one
    // mesh per frame and drawn with the material handed in.
    internal sealed class EelooBurstQuads
    {
        /// <summary>
        /// Each Rect is (x, y, width, height) in uv space with v rising upward, so GlowRegion
        /// covers u 0 to 0.5 and v 0.5 to 1.
        /// </summary>
        internal static readonly Rect GlowRegion = new Rect(0f, 0.5f, 0.5f, 0.5f);
        internal static readonly Rect RingRegion = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
        internal static readonly Rect StreakRegion = new Rect(0f, 0f, 1f, 0.5f);
        /// <summary>
        /// Radius at which the atlas ring peaks, where 1 is half a 128-pixel cell. CreateAtlas uses
        /// it to place the ring.
        /// </summary>
        internal const float RingPeak = 0.9f;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int capacity;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        /// <summary>
        /// Number of quads written since Begin, which is also the slot the next quad fills.
        /// </summary>
        private int count;

        /// <summary>
        /// Preallocates four vertices and six indices per quad, up to capacity. Quads added past
        /// capacity are dropped.
        /// </summary>
        internal EelooBurstQuads(Transform parent, Material material, int capacity)
        {
            this.capacity = capacity;
            vertices = new Vector3[capacity * 4];
            uvs = new Vector2[capacity * 4];
            colors = new Color32[capacity * 4];
            int[] triangles = new int[capacity * 6];
            for (int index = 0; index < capacity; index++)
            {
                int vertex = index * 4;
                int triangle = index * 6;
                // The two triangles (0,2,1) and (0,3,2) share the diagonal from corner 0 to corner
                // 2 and are wound the same way round. Every quad method must therefore pass its
                // corners in order around the quad.
                triangles[triangle] = vertex;
                triangles[triangle + 1] = vertex + 2;
                triangles[triangle + 2] = vertex + 1;
                triangles[triangle + 3] = vertex;
                triangles[triangle + 4] = vertex + 3;
                triangles[triangle + 5] = vertex + 2;
            }
            // Parenting without keeping the world position leaves the holder at the parent's
            // origin, so quad coordinates are in the parent's local space.
            GameObject quadObject = new GameObject("Eeloo vacuum burst");
            quadObject.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Eeloo vacuum burst quads" };
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            // Triangles are set after the vertex arrays so that every index already points at an
            // existing vertex. They are never set again.
            mesh.triangles = triangles;
            quadObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = quadObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 1;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Only rewinds the counter. Earlier vertex data stays in the arrays until it is
        /// overwritten or cleared in End.
        /// </summary>
        internal void Begin()
        {
            count = 0;
        }

        /// <summary>
        /// The corners are center ± right·radius ± up·radius, so radius is a half-size; with unit
        /// axes, radius 2 gives a 4-by-4 square. The corners run bottom-left, bottom-right,
        /// top-right, top-left, so region's (xMin, yMin) lands bottom-left.
        /// </summary>
        internal void Billboard(Vector3 center, float radius, Rect region, Color color, Vector3 right, Vector3 up)
        {
            Quad(center - right * radius - up * radius, center + right * radius - up * radius,
                center + right * radius + up * radius, center - right * radius + up * radius, region, color);
        }

        /// <summary>
        /// Builds the same square, lying in the local XZ plane, with +X in the role of right and +Z
        /// in the role of up.
        /// </summary>
        internal void Flat(Vector3 center, float radius, Rect region, Color color)
        {
            Quad(center + new Vector3(-radius, 0f, -radius), center + new Vector3(radius, 0f, -radius),
                center + new Vector3(radius, 0f, radius), center + new Vector3(-radius, 0f, radius), region, color);
        }

        // A camera-facing streak, feathered lengthwise and across, brightest at the head.
        internal void Streak(Vector3 tail, Vector3 head, float halfWidth, Vector3 eye, Color color)
        {
            // Streaks shorter than 0.01 (squared length 0.0001) are skipped.
            Vector3 axis = head - tail;
            if (axis.sqrMagnitude < 0.0001f)
                return;
            // Side is perpendicular both to the streak and to the line from its midpoint to the
            // eye, which widens the ribbon across the view. When the eye lies on the streak's
            // line, the cross product vanishes and nothing is drawn.
            Vector3 side = Vector3.Cross(axis, eye - (head + tail) * 0.5f);
            if (side.sqrMagnitude < 1e-8f)
                return;
            // The ribbon's full width is twice halfWidth.
            side = side.normalized * halfWidth;
            Rect r = StreakRegion;
            int vertex = count * 4;
            if (count >= capacity)
                return;
            vertices[vertex] = tail - side;
            vertices[vertex + 1] = head - side;
            vertices[vertex + 2] = head + side;
            vertices[vertex + 3] = tail + side;
            // The tail takes u = xMin and the head takes u = xMax, so the atlas streak, which
            // brightens toward the right, puts its bright end at head.
            uvs[vertex] = new Vector2(r.xMin, r.yMin);
            uvs[vertex + 1] = new Vector2(r.xMax, r.yMin);
            uvs[vertex + 2] = new Vector2(r.xMax, r.yMax);
            uvs[vertex + 3] = new Vector2(r.xMin, r.yMax);
            // The implicit conversion clamps each channel to 0..1 and scales it to a byte.
            Color32 paint = color;
            colors[vertex] = paint;
            colors[vertex + 1] = paint;
            colors[vertex + 2] = paint;
            colors[vertex + 3] = paint;
            count++;
        }

        /// <summary>
        /// Shared writer for Billboard and Flat: corners a to d take r's uv corners in order, and
        /// all four corners get one colour.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Rect r, Color color)
        {
            if (count >= capacity)
                return;
            int vertex = count * 4;
            vertices[vertex] = a;
            vertices[vertex + 1] = b;
            vertices[vertex + 2] = c;
            vertices[vertex + 3] = d;
            uvs[vertex] = new Vector2(r.xMin, r.yMin);
            uvs[vertex + 1] = new Vector2(r.xMax, r.yMin);
            uvs[vertex + 2] = new Vector2(r.xMax, r.yMax);
            uvs[vertex + 3] = new Vector2(r.xMin, r.yMax);
            Color32 paint = color;
            colors[vertex] = paint;
            colors[vertex + 1] = paint;
            colors[vertex + 2] = paint;
            colors[vertex + 3] = paint;
            count++;
        }

        internal void End()
        {
            // Slots from count up to capacity are collapsed to the origin with transparent colour,
            // so quads left over from a busier frame become zero-area. Their uvs are left
            // unchanged.
            for (int vertex = count * 4; vertex < vertices.Length; vertex++)
            {
                vertices[vertex] = Vector3.zero;
                colors[vertex] = new Color32(0, 0, 0, 0);
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            // Because zeroed slots sit at the origin, the bounds include the local origin whenever
            // count is below capacity.
            mesh.RecalculateBounds();
            // With no quads, the renderer is switched off instead of drawing degenerate triangles.
            renderer.enabled = count > 0;
        }

        internal void Release()
        {
            // The holder object and the material are not destroyed here.
            Object.Destroy(mesh);
        }

        // 256x256 RGBA, value in alpha: flare glow top left, the expanding sparkle ring
        // top right, the streak across the bottom half.
        internal static Texture2D CreateAtlas()
        {
            // Apply(false, true) uploads the pixels without mipmaps, then drops the CPU-side copy,
            // so the texture can't be read or edited afterwards.
            Texture2D atlas = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                float value;
                // Row 0 is the bottom of the texture, so rows 128 to 255 form the top half, which
                // columns split into two 128-pixel cells.
                if (y >= 128)
                {
                    int column = x % 128;
                    // dx and dy run from about -1 to 1 across a cell, measured at pixel centres,
                    // so radius is 0 at the cell centre and 1 at the middle of each edge.
                    float dx = (column + 0.5f - 64f) / 64f;
                    float dy = (y - 128 + 0.5f - 64f) / 64f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    if (x < 128)
                    {
                        // The glow is s²(0.45 + 0.55s). At radius 0.5, s is 0.5, which gives 0.25
                        // · 0.725 ≈ 0.18; the glow is 0 from radius 1 outward, including the cell
                        // corners.
                        float s = Mathf.Clamp01(1f - radius);
                        value = s * s * (0.45f + 0.55f * s);
                    }
                    else
                    {
                        float angle = Mathf.Atan2(dy, dx);
                        // Sampling Perlin noise on a circle of radius 2.6 around (4, 4) makes the
                        // wobble depend only on angle, joining smoothly where the angle wraps. It
                        // scales the ring by roughly 0.8 to 1.2.
                        float wobble = 0.8f + 0.4f * Mathf.PerlinNoise(4f + 2.6f * Mathf.Cos(angle),
                            4f + 2.6f * Mathf.Sin(angle));
                        // The falloff peaks at RingPeak, with a wider inner side (0.05) than outer
                        // side (0.022). At radius 0.85, inner is -1, so the envelope is e⁻¹ ≈
                        // 0.37.
                        float inner = (radius - RingPeak) / 0.05f;
                        float outer = (radius - RingPeak) / 0.022f;
                        float envelope = Mathf.Exp(-(radius < RingPeak ? inner * inner : outer * outer));
                        // The skirt adds a faint fill inside the ring that grows with radius
                        // cubed, about 0.073 just inside the peak.
                        float skirt = radius < RingPeak ? 0.1f * radius * radius * radius : 0f;
                        // The last factor falls from 1 at radius 0.955 to 0 at 0.985, so the ring
                        // reaches zero before the cell edge.
                        value = Mathf.Clamp01((envelope * wobble + skirt) * Mathf.Clamp01((0.985f - radius) / 0.03f));
                    }
                }
                else
                {
                    // In the bottom half, along runs 0 to 1 across the full width (tail to head),
                    // and across runs 0 to 1 over its 128 rows.
                    float along = (x + 0.5f) / 256f;
                    float across = (y + 0.5f) / 128f;
                    float cross = (across - 0.5f) / 0.13f;
                    // A Gaussian band of width 0.13 about the centre line, scaled by along^1.7 so
                    // that it grows toward the head. A separate bright spot, core, sits at along =
                    // 1, across = 0.5.
                    float crossProfile = Mathf.Exp(-cross * cross);
                    float body = Mathf.Pow(along, 1.7f);
                    float head = (1f - along) / 0.06f;
                    float headAcross = (across - 0.5f) / 0.30f;
                    float core = Mathf.Exp(-head * head - headAcross * headAcross);
                    // The strip fades in over the first 3% of its length and out between 0.955 and
                    // 0.985. The last factor zeroes the top and bottom 2.5% of rows.
                    float tailFade = Mathf.Clamp01(along / 0.03f) * Mathf.Clamp01((0.985f - along) / 0.03f);
                    value = Mathf.Clamp01(crossProfile * body + core) * tailFade
                        * Mathf.Clamp01((1f - Mathf.Abs(2f * across - 1f)) / 0.05f);
                }
                // Every pixel is white, and only alpha carries the value, rounded to the nearest
                // byte.
                pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(value) * 255f + 0.5f));
            }
            atlas.SetPixels32(pixels);
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.Apply(false, true);
            return atlas;
        }
    }
}
