/*
 * A Unity mesh shell is drawn each frame from a vapour field, and the tunable constants and state
 * enums sit beside it. A shell is made through Create, which builds one shared material the first
 * time. The constructor then sets up a fixed ring-and-band triangle layout. Each Draw call turns
 * the viewer position into the shell's local space and asks the field for positions and alphas. It
 * copies them into the vertex and colour buffers and pushes them to the mesh. LightAt compares a
 * world point's outward direction from a body with the direction to the star.
 */
using System;
using UnityEngine;

namespace ProjectEeloo
{
    internal sealed class EelooVapourShell
    {
        /// <summary>
        /// Number of vertices around each ring; the last one wraps back to the first.
        /// </summary>
        private const int Segments = 56;
        private const int Rows = 11;
        private static Material material;
        private readonly GameObject node;
        private readonly Mesh mesh;
        /// <summary>
        /// 56 * 11 * 2 * 4 = 4928 vertices, laid out as eight sides of Rows rings with Segments
        /// vertices each, matching the indexing in Triangles.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[Segments * Rows * 2 * 4];
        private readonly Color32[] colors = new Color32[Segments * Rows * 2 * 4];

        /// <summary>
        /// Draw reads X, Y, Z and Alpha from this field at every vertex index, so the field must
        /// supply at least vertices.Length entries.
        /// </summary>
        private readonly EelooVapourField field = new EelooVapourField(Segments, Rows);

        private EelooVapourShell(string name)
        {
            node = new GameObject(name);
            // Vertices are assigned before triangles because Unity rejects triangle indices beyond
            // the current vertex count.
            mesh = new Mesh { name = name, vertices = vertices, colors32 = colors };
            mesh.MarkDynamic();
            mesh.triangles = Triangles();
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        public Transform Transform { get { return node.transform; } }

        internal static EelooVapourShell Create(string name)
        {
            // The material is static and shared by every shell, so it is created at most once.
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ??
                    Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                // With neither shader present no shell is made, so callers must handle a null
                // result.
                if (shader == null) return null;
                material = new Material(shader) { mainTexture = Texture2D.whiteTexture };
            }
            return new EelooVapourShell(name);
        }

        private static int[] Triangles()
        {
            // 56 segments * 10 bands * 6 indices * 8 sides = 26880 indices.
            int[] result = new int[Segments * (Rows - 1) * 6 * 8];
            int index = 0;
            for (int side = 0; side < 8; side++)
            {
                for (int band = 0; band < Rows - 1; band++)
                {
                    // Index of the first vertex of this ring; for example, side 1, band 0 gives
                    // (11 + 0) * 56 = 616.
                    int start = (side * Rows + band) * Segments;
                    for (int segment = 0; segment < Segments; segment++)
                    {
                        int first = start + segment;
                        // The modulo closes the ring, so segment 55 pairs with segment 0.
                        int second = start + (segment + 1) % Segments;
                        // Two triangles form one quad between this ring and the next ring of the
                        // same side, which starts Segments vertices later.
                        result[index++] = first; result[index++] = second; result[index++] = first + Segments;
                        result[index++] = second; result[index++] = second + Segments; result[index++] = first + Segments;
                    }
                }
            }
            return result;
        }

        internal void Draw(double innerRadius, double outerRadius, double halfAngleDeg,
            double depth, double brightness, double time, Vector3 viewerWorld)
        {
            node.SetActive(true);
            // The field works in the shell's local coordinates, so the viewer is moved out of
            // world space first.
            Vector3 viewer = node.transform.InverseTransformPoint(viewerWorld);
            field.Fill(innerRadius, outerRadius, halfAngleDeg, depth, time, new EelooVec(viewer.x, viewer.y, viewer.z));
            // A brightness of 1 gives a slightly warm white (255, 250, 245), and 0.5 gives (127,
            // 125, 122).
            byte blue = (byte)(245 * brightness), green = (byte)(250 * brightness), red = (byte)(255 * brightness);
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3((float)field.X[i], (float)field.Y[i], (float)field.Z[i]);
                colors[i] = new Color32(red, green, blue, field.Alpha[i]);
            }
            // Bounds are recalculated so culling follows the moved vertices.
            mesh.vertices = vertices; mesh.colors32 = colors; mesh.RecalculateBounds();
        }

        internal void Hide() { if (node != null) node.SetActive(false); }
        /// <summary>
        /// The mesh is created in code rather than owned by the GameObject, so it is destroyed
        /// separately; the shared material is kept.
        /// </summary>
        internal void Release() { if (node != null) UnityEngine.Object.Destroy(node); UnityEngine.Object.Destroy(mesh); }

        /// <summary>
        /// Null when no Sun instance exists.
        /// </summary>
        internal static CelestialBody Star { get { return Sun.Instance != null ? Sun.Instance.sun : null; } }

        internal static double LightAt(CelestialBody body, Vector3 world)
        {
            CelestialBody star = Star;
            // Full light is returned when there is no star, or when the body being lit is the star
            // itself.
            if (star == null || star == body) return 1.0;
            Vector3d towardStar = (star.position - (Vector3d)world).normalized;
            // Unit direction from the body centre to the point. Its dot product with the direction
            // to the star is 1 when the point faces the star and -1 on the far side.
            Vector3d outward = ((Vector3d)world - body.position).normalized;
            return EelooShockLook.Daylight(Vector3d.Dot(outward, towardStar));
        }
    }

    /// <summary>Tunable values. Centralised so balancing is a one-file job.</summary>
    public static class EelooConstants
    {
        public const double ReactorMaxMW = 600.0;
        public const double CoreTempFullC = 1277.0;
        public const double AmbientC = 20.0;
        /// <summary>
        /// ScramTempC (1500) lies above CoreTempFullC (1277), and RestartTempC (800) lies below
        /// both.
        /// </summary>
        public const double ScramTempC = 1500.0;
        public const double RestartTempC = 800.0;
        public const double WarmupSeconds = 20.0;
        public const double PowerDropPerSecond = 5.0;

        /// <summary>Fraction of forward pressure that still leaks to the engine
        /// with the reactor dead (structural transmission).</summary>
        public const double StructureLeakFraction = 0.002;
        public const double HotCoreKWPerK = 50.0;
        public const double TempTimeConstant = 10.0;

        public const double IntakeAreaM2 = 1.4;
        public const double ThrustMultiplier = 1.5;
        public const double UnstartMach = 4.5;
        /// <summary>
        /// RestartMach (4.0) sits below UnstartMach (4.5), leaving a 0.5 gap between the two
        /// thresholds.
        /// </summary>
        public const double RestartMach = 4.0;
        public const double RestartSeconds = 2.0;
        public const double UnstartCapture = 0.2;

        /// <summary>Dose rate at 1 m from the core with effective power 1, mSv/s.</summary>
        public const double DoseK = 13600.0;
        public const double DoseWarn1 = 0.1;
        public const double DoseWarn2 = 1.0;
        public const double DoseLethal = 6.0;

        /// <summary>Effective-power threshold above which flight is a breach.</summary>
        public const double BreachPowerThreshold = 0.1;
        public const double TrailFraction = 0.005;
        public const double TrailIntervalSeconds = 1.0;
        public const double TrailDecaySeconds = 60.0;
        public const double TrailLifeSeconds = 300.0;
        public const double BreachStrength = 0.1;
        public const double BreachSeconds = 600.0;

        public const int WarheadCount = 16;
        public const double WarheadMassT = 0.5;
        public const double AutoReleaseSeconds = 60.0;
        public const double TossUpMs = 30.0;
        public const double TossBackMs = 10.0;
        public const double WarheadArmSeconds = 2.0;
        public const double WarheadSafetySeconds = 120.0;
        public const double TossMaxCrossTrackM = 400.0;
        public const double FireballRadiusM = 280.0;
        public const double CloudTopM = 3000.0;
        public const double DamageRadiusM = 1500.0;
        /// <summary>
        /// DamageRadiusM (1500) lies inside the range from DamageRadiusMinM (500) to
        /// DamageRadiusMaxM (5000).
        /// </summary>
        public const double DamageRadiusMinM = 500.0;
        public const double DamageRadiusMaxM = 5000.0;
        public const double RunHeightM = 150.0;
        /// <summary>
        /// RunHeightM (150) lies above this floor of 100.
        /// </summary>
        public const double RunHeightMinM = 100.0;
        public const double RunMach = 3.0;
        public const double LookaheadStepM = 250.0;
        public const double LookaheadRangeM = 5000.0;
        public const double LookaheadClimbDeg = 8.0;
        public const double MaxG = 6.0;
        public const double MaxClimbDeg = 30.0;
        public const double MaxDiveDeg = 10.0;
        public const double RunMaxEngageAltM = 20000.0;
        public const double RunCaptureBandM = 30.0;
    }

    /// <summary>
    /// Reactor lifecycle states, from Cold through Warming and Running to Scrammed or Breached.
    /// </summary>
    public enum EelooReactorState
    {
        Cold,
        Warming,
        Running,
        Scrammed,
        Breached
    }

    /// <summary>
    /// Phases of a run, ending in either Done or Aborted.
    /// </summary>
    public enum EelooRunPhase
    {
        Idle,
        Dive,
        Follow,
        Done,
        Aborted
    }

    public enum EelooTakeoffPhase
    {
        Idle,
        ClearRail,
        Climb,
        Cruise,
        Ended
    }

    /// <summary>
    /// Whether a target check found the same target, a different one, or none.
    /// </summary>
    public enum EelooTargetChange
    {
        Same,
        Changed,
        Lost
    }
}
