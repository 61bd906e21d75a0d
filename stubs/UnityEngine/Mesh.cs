// Stand-in for Unity's Mesh and MeshFilter (UnityEngine): meshes keep their vertex data; primitives are real geometry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color32[] m_Colors = new Color32[0];
        int[] m_Triangles = new int[0];
        public Bounds bounds;

        public Mesh() { }

        internal override Object Duplicate()
        {
            var copy = (Mesh)ShallowCopy();
            copy.m_Vertices = (Vector3[])m_Vertices.Clone();
            copy.m_Uv = (Vector2[])m_Uv.Clone();
            copy.m_Colors = (Color32[])m_Colors.Clone();
            copy.m_Triangles = (int[])m_Triangles.Clone();
            return copy;
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Vector2[] uv
        {
            set { if (Fits(value.Length, "uv")) m_Uv = (Vector2[])value.Clone(); }
        }

        public Color32[] colors32
        {
            set { if (Fits(value.Length, "colors32")) m_Colors = (Color32[])value.Clone(); }
        }

        public int[] triangles
        {
            set { SetTriangles(value, 0, value.Length, 0, true, 0); }
        }

        // Per-vertex data must match the vertex count, as Unity checks.
        bool Fits(int length, string what)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Colors = new Color32[0];
            m_Triangles = new int[0];
            bounds = default(Bounds);
        }

        // Only a hint for how Unity uploads the mesh; nothing is uploaded here.
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        static T[] Slice<T>(T[] source, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > source.Length)
                throw new ArgumentOutOfRangeException(nameof(start), "Start index and length must lie inside the array.");
            var part = new T[length];
            Array.Copy(source, start, part, 0, length);
            return part;
        }

        public void SetVertices(Vector3[] inVertices, int start, int length)
        {
            m_Vertices = Slice(inVertices, start, length);
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray(), 0, inVertices.Count);

        public void SetUVs(int channel, Vector2[] uvs, int start, int length)
        {
            // A channel other than 0 is dropped without any message in this stub, unlike Unity,
            // which keeps up to eight UV channels.
            if (channel == 0 && Fits(length, "uv")) m_Uv = Slice(uvs, start, length);
        }

        public void SetColors(Color32[] inColors, int start, int length)
        {
            if (Fits(length, "colors")) m_Colors = Slice(inColors, start, length);
        }

        /// <summary>
        /// The submesh argument is ignored in this stub, so every call replaces the single triangle
        /// list, unlike Unity, which keeps a separate list for each submesh.
        /// </summary>
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            int[] part = Slice(triangles, trianglesStart, trianglesLength);
            for (int i = 0; i < part.Length; i++)
            {
                part[i] += baseVertex;
                if (part[i] < 0 || part[i] >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                                   + part.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            m_Triangles = part;
            if (calculateBounds) RecalculateBounds();
        }

        // A unit sphere (radius 0.5) or capsule (radius 0.5, height 2 along y) as rings of vertices.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            const int Rings = 16, Segments = 24;
            float stretch = type == PrimitiveType.Capsule ? 0.5f : 0f;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int r = 0; r <= Rings; r++)
            {
                float polar = Mathf.PI * r / Rings;
                float y = 0.5f * Mathf.Cos(polar), ring = 0.5f * Mathf.Sin(polar);
                y += y > 0f ? stretch : y < 0f ? -stretch : 0f;
                for (int s = 0; s <= Segments; s++)
                {
                    float azimuth = 2f * Mathf.PI * s / Segments;
                    vertices.Add(new Vector3(ring * Mathf.Cos(azimuth), y, ring * Mathf.Sin(azimuth)));
                    uvs.Add(new Vector2((float)s / Segments, 1f - (float)r / Rings));
                }
            }
            var triangles = new List<int>();
            for (int r = 0; r < Rings; r++)
                for (int s = 0; s < Segments; s++)
                {
                    int a = r * (Segments + 1) + s, b = a + Segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            mesh.SetVertices(vertices);
            mesh.uv = uvs.ToArray();
            mesh.triangles = triangles.ToArray();
            return mesh;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;

        public Mesh sharedMesh
        {
            set { m_Mesh = value; m_Owned = false; }
        }

        // The first read gives this filter its own copy of the shared mesh, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (!m_Owned && m_Mesh != null)
                {
                    // The copy gets the "(Clone)" suffix from Instantiate in this stub, unlike
                    // Unity, which names a mesh instance with an " Instance" suffix.
                    m_Mesh = Instantiate(m_Mesh);
                    m_Owned = true;
                }
                return m_Mesh;
            }
        }
    }
}
