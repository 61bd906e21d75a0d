/*
 * Draws a cloud of up to capacity billows as one dynamic mesh. Callers fill slots with SetBillow,
 * then call Draw with the live count, the viewer position, a sun direction and the camera. Draw
 * culls the cloud as a single sphere, orders the billows from far to near, writes each one's
 * rippled sphere vertices and shaded colours into preallocated arrays, and uploads them. Every
 * billow reuses one template sphere from BuildShape, whose uvs and face indices are copied into
 * each slot once at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    // The explosion's cloud, built as one mesh for all billows. Each billow is a rippled
    // ball appended to a single shared mesh with its shading baked into the vertex
    // colours, so every billow draws in one call.
    internal sealed class EelooCloudMesh
    {
        /// <summary>
        /// With 12 points per ring and 7 bands, the template has 6 rings plus two poles: 74
        /// vertices and 12 · (2 + 2 · 5) = 144 triangles per billow.
        /// </summary>
        private const int Sides = 12;
        private const int Bands = 7;
        /// <summary>
        /// In ShadeBillow, each channel moves from its shadow value toward its lit value as lift
        /// goes from 0 to 1 (red 0.4 + 0.6 = 1, green 0.42 + 0.53 = 0.95). The ember colour is
        /// added on top in proportion to the glow.
        /// </summary>
        private const float ShadowR = 0.4f, ShadowG = 0.42f, ShadowB = 0.55f;
        private const float LitR = 1f, LitG = 0.95f, LitB = 0.84f;
        private const float EmberR = 1f, EmberG = 0.45f, EmberB = 0.14f;
        /// <summary>
        /// These large fixed bounds are assigned in place of computed ones, so moving billows never
        /// trigger a bounds recalculation. SeenBy performs the visibility test instead.
        /// </summary>
        private static readonly Bounds FixedBounds = new Bounds(
            Vector3.zero, new Vector3(300000f, 300000f, 300000f));

        private struct Billow
        {
            public Vector3 Center;
            public float Diameter;
            public Color Color;
            public float Rotation;
            public float Glow;
            public float Underlight;
        }

        private readonly List<Vector3> shape = new List<Vector3>();
        private readonly List<float> shapeRipples = new List<float>();
        private readonly List<Vector2> shapeUv = new List<Vector2>();
        private readonly List<int> faces = new List<int>();
        /// <summary>
        /// Array copies of the template lists, read in the per-vertex loop.
        /// </summary>
        private Vector3[] shapeDirections;
        private float[] shapeRippleValues;
        private readonly Billow[] billows;
        /// <summary>
        /// Sort scratch: depths holds negated squared distances, and order holds the billow indices
        /// sorted alongside them.
        /// </summary>
        private readonly float[] depths;
        private readonly int[] order;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int[] triangles;
        /// <summary>
        /// drawnBillows and sortedCount start at -1, so the first Draw sorts and uploads the full
        /// mesh. frameCounter paces the periodic re-sort.
        /// </summary>
        private int vertexCount, drawnBillows = -1, sortedCount = -1, frameCounter;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;

        internal EelooCloudMesh(Transform parent, Material material, int capacity)
        {
            GameObject holder = new GameObject("Eeloo animated cloud");
            holder.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Eeloo cloud billows" };
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            BuildShape();
            shapeDirections = shape.ToArray();
            shapeRippleValues = shapeRipples.ToArray();
            billows = new Billow[capacity];
            depths = new float[capacity];
            order = new int[capacity];
            vertices = new Vector3[capacity * shape.Count];
            uvs = new Vector2[capacity * shape.Count];
            colors = new Color32[capacity * shape.Count];
            triangles = new int[capacity * faces.Count];
            // Each slot gets the template faces offset by its first vertex, plus the template uvs.
            // Neither changes later, so Draw rewrites only positions and colours.
            for (int index = 0; index < capacity; index++)
            {
                int first = index * shape.Count;
                for (int i = 0; i < faces.Count; i++)
                    triangles[index * faces.Count + i] = first + faces[i];
                for (int i = 0; i < shape.Count; i++)
                    uvs[first + i] = shapeUv[i];
            }
        }

        /// <summary>
        /// Overwrites one slot; index must be below capacity. Draw reads only the slots below the
        /// count it is given.
        /// </summary>
        internal void SetBillow(int index, Vector3 position, float diameter, Color color, float rotation,
            float glow = 0f, float underlight = 0f)
        {
            billows[index] = new Billow { Center = position, Diameter = diameter, Color = color,
                Rotation = rotation, Glow = glow, Underlight = underlight };
        }

        internal void Draw(int count, Vector3 viewer, Vector3 sun, Camera camera)
        {
            renderer.enabled = count > 0;
            if (count == 0)
                return;
            // One visibility test for the whole mesh, not one per billow.
            if (!SeenBy(camera, count))
            {
                renderer.enabled = false;
                return;
            }
            // The back-to-front order is rebuilt when the billow count changes and on
            // every third frame.
            if (count != sortedCount || (++frameCounter) % 3 == 0)
            {
                for (int index = 0; index < count; index++)
                {
                    order[index] = index;
                    // Negating the squared distance makes the ascending sort put the farthest
                    // billow first, so nearer billows come later in the index buffer.
                    depths[index] = -(billows[index].Center - viewer).sqrMagnitude;
                }
                // Sorts order together with depths, over the live range only.
                Array.Sort(depths, order, 0, count);
                sortedCount = count;
            }
            // Slot k receives the k-th farthest billow, so the fixed triangle indices follow the
            // draw order.
            int slot = 0;
            for (int index = 0; index < count; index++)
                AppendBillow(slot++, billows[order[index]], viewer, sun);
            if (count != drawnBillows)
            {
                // Uvs, triangles and bounds are only set when the billow count changes.
                mesh.Clear();
                drawnBillows = count;
                // vertexCount is kept for later frames that have the same count.
                vertexCount = count * shape.Count;
                mesh.SetVertices(vertices, 0, vertexCount);
                mesh.SetUVs(0, uvs, 0, vertexCount);
                mesh.SetColors(colors, 0, vertexCount);
                // Bounds calculation is skipped here because FixedBounds is assigned next.
                mesh.SetTriangles(triangles, 0, count * faces.Count, 0, false);
                mesh.bounds = FixedBounds;
                return;
            }
            // With an unchanged count, the index buffer and uvs from the last rebuild stay valid.
            mesh.SetVertices(vertices, 0, vertexCount);
            mesh.SetColors(colors, 0, vertexCount);
        }

        // The mesh has fixed bounds, so culling is done here against a sphere around the
        // live billows.
        private bool SeenBy(Camera camera, int count)
        {
            // Seeding from billow 0 requires count to be at least 1, which Draw guarantees.
            Vector3 low = billows[0].Center, high = billows[0].Center;
            float diameter = 0f;
            for (int index = 0; index < count; index++)
            {
                low = Vector3.Min(low, billows[index].Center);
                high = Vector3.Max(high, billows[index].Center);
                diameter = Mathf.Max(diameter, billows[index].Diameter);
            }
            // Radius is half the diagonal of the centres' box plus 0.65 of the largest diameter,
            // which covers the farthest ripple (1.25 × half the diameter = 0.625 diameter). For
            // example, a 10-unit diagonal with a largest diameter of 4 gives 5 + 2.6 = 7.6.
            float radius = (high - low).magnitude * 0.5f + diameter * 0.65f;
            // Billow centres are local to the renderer's object, so the midpoint is moved to world
            // space before the test.
            return EelooViewTest.Sees(camera, renderer.transform.TransformPoint((low + high) * 0.5f), radius);
        }

        private void AppendBillow(int slot, Billow billow, Vector3 viewer, Vector3 sun)
        {
            // Pitch is tied to yaw at 0.29 times the rotation, so one angle turns the ripple
            // pattern about two axes.
            Quaternion orientation = Quaternion.Euler(billow.Rotation * 0.29f, billow.Rotation, 0f);
            ShadeBillow(slot * shape.Count, billow,
                orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward,
                viewer, sun, shapeDirections, shapeRippleValues, vertices, colors);
        }

        // Brightness follows a wrapped sun term raised by the ripple; alpha fades toward
        // the silhouette as the surface turns away from the viewer.
        private static void ShadeBillow(int first, Billow billow, Vector3 axisX, Vector3 axisY, Vector3 axisZ,
            Vector3 viewer, Vector3 sun, Vector3[] shapes, float[] ripples,
            Vector3[] outVertices, Color32[] outColors)
        {
            float radius = billow.Diameter * 0.5f;
            // Unit direction from the billow centre to the viewer, used for the silhouette fade.
            Vector3 view = (viewer - billow.Center).normalized;
            float ax = axisX.x, ay = axisX.y, az = axisX.z;
            float bx = axisY.x, by = axisY.y, bz = axisY.z;
            float cx = axisZ.x, cy = axisZ.y, cz = axisZ.z;
            float centerX = billow.Center.x, centerY = billow.Center.y, centerZ = billow.Center.z;
            float viewX = view.x, viewY = view.y, viewZ = view.z;
            float sunX = sun.x, sunY = sun.y, sunZ = sun.z;
            float colorR = billow.Color.r, colorG = billow.Color.g, colorB = billow.Color.b;
            float colorA = billow.Color.a;
            float glow = billow.Glow, underlight = billow.Underlight;
            for (int index = 0; index < shapes.Length; index++)
            {
                float shapeX = shapes[index].x, shapeY = shapes[index].y, shapeZ = shapes[index].z;
                // Rotates the template direction by the billow's axes. The result w stays unit
                // length because the axes come from a rotation.
                float wx = ax * shapeX + bx * shapeY + cx * shapeZ;
                float wy = ay * shapeX + by * shapeY + cy * shapeZ;
                float wz = az * shapeX + bz * shapeY + cz * shapeZ;
                float ripple = ripples[index];
                // Each vertex sits at centre + w · radius · ripple, with ripple ranging from 0.75
                // to 1.25.
                float displacement = radius * ripple;
                int vertex = first + index;
                outVertices[vertex].x = centerX + wx * displacement;
                outVertices[vertex].y = centerY + wy * displacement;
                outVertices[vertex].z = centerZ + wz * displacement;
                // Cosine between the surface direction and the view, clamped so that points facing
                // away get 0.
                float facingView = wx * viewX + wy * viewY + wz * viewZ;
                Clamp01(ref facingView);
                // Wrapped lighting maps n·sun from -1..1 to 0..1, which assumes a unit sun vector.
                float dot = (wx * sunX + wy * sunY + wz * sunZ) * 0.5f + 0.5f;
                Clamp01(ref dot);
                // lift is dot^1.5 plus 1.6 · (ripple − 1), so bumps brighten and hollows darken.
                // For example, dot 0.64 gives 0.512, and ripple 1.1 adds 0.16 for 0.672.
                float lift = dot * (float)Math.Sqrt(dot) + (ripple - 1f) * 1.6f;
                Clamp01(ref lift);
                if (underlight > 0f)
                {
                    // Light from below, strongest where the surface faces down.
                    float below = 0.35f - wy;
                    Clamp01(ref below);
                    float under = underlight * below;
                    if (under > lift)
                        lift = under;
                }
                // The glow adds a warm tint that fades where the surface is already lit.
                float ember = glow * (1f - 0.65f * lift);
                // For a white billow with no glow at lift 0.5, the colour is red 0.7, green 0.685
                // and blue 0.695.
                outColors[vertex].r = ToByte(colorR * (ShadowR + 0.6f * lift) + EmberR * ember);
                outColors[vertex].g = ToByte(colorG * (ShadowG + 0.53f * lift) + EmberG * ember);
                outColors[vertex].b = ToByte(colorB * (ShadowB + (LitB - ShadowB) * lift)
                    + EmberB * ember);
                // Smoothstep of facingView: 0 at the silhouette, 0.5 at 0.5, and 1 facing the
                // viewer.
                float horizon = facingView * facingView * (3f - 2f * facingView);
                outColors[vertex].a = ToByte(colorA * horizon);
            }
        }

        private static void Clamp01(ref float value)
        {
            value = value < 0f ? 0f : value > 1f ? 1f : value;
        }

        /// <summary>
        /// Clamps, then rounds to the nearest byte, so 0.5 becomes 128.
        /// </summary>
        private static byte ToByte(float value)
        {
            if (value <= 0f)
                return 0;
            return value >= 1f ? (byte)255 : (byte)(value * 255f + 0.5f);
        }

        private void BuildShape()
        {
            // Builds a unit sphere: the top pole, then Bands − 1 rings of Sides points at polar
            // angle π · band / Bands, then the bottom pole. u follows the azimuth, and v runs from
            // 1 at the top to 0 at the bottom.
            shape.Add(Vector3.up);
            shapeUv.Add(new Vector2(0.5f, 1f));
            for (int band = 1; band < Bands; band++)
            {
                float amount = (float)band / Bands;
                float polar = Mathf.PI * amount;
                float y = Mathf.Cos(polar), ring = Mathf.Sin(polar);
                for (int side = 0; side < Sides; side++)
                {
                    float u = (float)side / Sides;
                    float azimuth = Mathf.PI * 2f * u;
                    shape.Add(new Vector3(ring * Mathf.Cos(azimuth), y, ring * Mathf.Sin(azimuth)));
                    shapeUv.Add(new Vector2(u, 1f - amount));
                }
            }
            int bottom = shape.Count;
            shape.Add(Vector3.down);
            shapeUv.Add(new Vector2(0.5f, 0f));
            // Each template vertex gets a fixed ripple from two sine terms, ranging from 0.75 to
            // 1.25. Billows differ only by their rotation.
            foreach (Vector3 point in shape)
                shapeRipples.Add(1f + 0.15f * Mathf.Sin(8f * point.x + 4f * point.y)
                    + 0.10f * Mathf.Cos(8f * point.z - 5f * point.y));
            // A fan around the top pole, two triangles per quad between neighbouring rings, and a
            // fan around the bottom pole. Ring band starts at index 1 + band · Sides.
            for (int side = 0; side < Sides; side++)
            {
                // Wraps the last side back to the start of its ring.
                int next = (side + 1) % Sides;
                AddFace(0, 1 + next, 1 + side);
                for (int band = 0; band < Bands - 2; band++)
                {
                    int from = 1 + band * Sides;
                    int to = from + Sides;
                    AddFace(from + side, from + next, to + side);
                    AddFace(from + next, to + next, to + side);
                }
                int last = 1 + (Bands - 2) * Sides;
                AddFace(bottom, last + side, last + next);
            }
        }

        private void AddFace(int a, int b, int c)
        {
            faces.Add(a); faces.Add(b); faces.Add(c);
        }

        internal void Release()
        {
            // The holder object and the material are not destroyed here.
            UnityEngine.Object.Destroy(mesh);
        }
    }
}
