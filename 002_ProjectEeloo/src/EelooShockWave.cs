/*
 * Spawns a short-lived shock effect tied to a celestial body: a vapour ring mesh drawn for its
 * first FadeSeconds and, when Waterfall's distortion shader can be found by reflection, a
 * refracting sphere whose scale grows with age. Spawn stores the point through
 * EelooFallingObject.ToLocalPoint and the direction in the body's frame. Each LateUpdate turns
 * both back into world space, and the component destroys itself after the longer of its two
 * lifetimes or on leaving flight. EelooVapourShell owns one dynamic mesh whose shape and alpha
 * come from EelooVapourField on every Draw, with materials and a noise texture cached in statics.
 * EelooViewTest feeds camera-frustum distances to EelooViewCull.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ProjectEeloo
{
    // A short-lived shock: a fading vapour ring at the spawn point and,
    // when Waterfall's distortion shader is available, an expanding
    // light-bending sphere that grows at the speed of sound.
    public sealed class EelooShockWave : MonoBehaviour
    {
        /// <summary>
        /// Full-strength ring depth; LateUpdate multiplies it by EelooShockLook.Fade each frame.
        /// </summary>
        private const double RingDepth = 0.5;
        /// <summary>
        /// The ring is drawn only while age is below this, and the object lives until age reaches
        /// the larger of this and WaveSeconds.
        /// </summary>
        private const double FadeSeconds = 1.2;
        private const double WaveSeconds = EelooShockLook.WaveSeconds;
        /// <summary>
        /// Inner radius as a share of the outer one: an outer 100 m gives an inner 55 m.
        /// </summary>
        private const double RingInnerFraction = 0.55;
        private const string DistortionShader = "Waterfall/Distortion (Dynamic)";
        private const string DistortionNoise = "Waterfall/FX/fx-noise-1";

        private static Shader distortion;
        /// <summary>
        /// Set before the search runs, so a failed or null lookup is never retried and every later
        /// shock reuses the cached result.
        /// </summary>
        private static bool lookedForDistortion;
        private CelestialBody body;
        private EelooVec position;
        private Vector3 localDirection;
        /// <summary>
        /// Output of EelooSoundModel.SpeedOfSound; the sphere's radius grows by this much per
        /// second of age.
        /// </summary>
        private double speedOfSound;
        private float refraction;
        /// <summary>
        /// Seconds since spawn, summed from Time.deltaTime; every size, fade and the lifetime check
        /// use it.
        /// </summary>
        private double age;
        /// <summary>
        /// Null when no see-through shader exists; LateUpdate then skips the ring.
        /// </summary>
        private EelooVapourShell ring;
        /// <summary>
        /// Null unless refraction is positive and the distortion shader was found.
        /// </summary>
        private Transform wave;
        private Material waveMaterial;
        private MeshRenderer waveRenderer;

        /// <summary>
        /// Each call makes its own GameObject, which the component later destroys itself. The
        /// direction is stored in the body's frame and turned back with TransformDirection each
        /// frame, so it follows the body's rotation.
        /// </summary>
        internal static void Spawn(
            CelestialBody body,
            Vector3 worldPosition,
            Vector3 direction,
            double speedOfSound,
            float refractionStrength,
            bool texturedVapour)
        {
            var shock = new GameObject("Eeloo shock wave")
                .AddComponent<EelooShockWave>();
            shock.body = body;
            shock.position = EelooFallingObject.ToLocalPoint(body, worldPosition);
            shock.localDirection = body.transform.InverseTransformDirection(direction);
            shock.speedOfSound = EelooSoundModel.SpeedOfSound(speedOfSound);
            shock.refraction = refractionStrength;
            shock.ring = EelooVapourShell.Create(
                "Eeloo vapour ring", texturedVapour);
            shock.CreateWave();
        }

        /// <summary>
        /// Leaves wave null, and shows only the ring, when refraction is not above zero or the
        /// shader lookup fails.
        /// </summary>
        private void CreateWave()
        {
            var shader = refraction > 0f ? FindDistortion() : null;

            if (shader == null)
            {
                return;
            }

            var node = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            node.name = "Eeloo pressure wave";
            var collider = node.GetComponent<Collider>();
            // Disabled first because Destroy only takes effect after the current frame, so the
            // collider cannot touch anything in between.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);

            waveMaterial = new Material(shader);
            // Optional: without the noise texture the material keeps its default _DistortionTex.
            var noise = GameDatabase.Instance.GetTexture(DistortionNoise, false);

            if (noise != null)
            {
                waveMaterial.SetTexture("_DistortionTex", noise);
            }

            // These Waterfall properties start at zero; the sphere's size and strength are driven
            // from LateUpdate through localScale and _Strength.
            foreach (var property in new[]
            {
                "_ExpandOffset", "_ExpandLinear", "_ExpandSquare",
                "_ExpandBounded", "_Falloff", "_FadeIn", "_FadeOut",
                "_Highlight", "_FresnelInvert",
            })
            {
                waveMaterial.SetFloat(property, 0f);
            }

            waveMaterial.SetFloat("_Fresnel", 1f);
            waveMaterial.SetFloat("_Blur", 0.5f);
            waveMaterial.SetFloat("_Swirl", 0.5f);
            waveMaterial.SetFloat("_TileX", 4f);
            waveMaterial.SetFloat("_TileY", 2f);
            waveMaterial.SetFloat("_SpeedX", 3f);
            waveMaterial.SetFloat("_SpeedY", 2f);
            var renderer = node.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = waveMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            wave = node.transform;
            // Zero scale and a disabled renderer keep the sphere invisible until the first
            // LateUpdate and pre-cull check.
            wave.localScale = Vector3.zero;
            waveRenderer = renderer;
            waveRenderer.enabled = false;
            // Camera.onPreCull is a static event, so OnDestroy must unsubscribe or the handler
            // would keep this component referenced.
            Camera.onPreCull += ShowRippleToFlightCameraOnly;
        }

        /// <summary>
        /// Runs before each camera culls: the sphere is enabled only for the flight camera's main
        /// camera and disabled for every other camera, and for all cameras when there is no flight
        /// camera.
        /// </summary>
        private void ShowRippleToFlightCameraOnly(Camera camera)
        {
            if (waveRenderer != null)
            {
                waveRenderer.enabled = FlightCamera.fetch != null &&
                                       camera == FlightCamera.fetch.mainCamera;
            }
        }

        /// <summary>
        /// Searches the loaded assemblies for a public static
        /// Waterfall.ShaderLoader.GetShader(string) and calls it with the distortion shader's name.
        /// The first assembly that has the method decides the result, and a return value that is
        /// not a Shader leaves it null.
        /// </summary>
        private static Shader FindDistortion()
        {
            if (lookedForDistortion)
            {
                return distortion;
            }

            lookedForDistortion = true;

            try
            {
                foreach (var loaded in AssemblyLoader.loadedAssemblies)
                {
                    var type = loaded.assembly.GetType("Waterfall.ShaderLoader");
                    var getter = type == null ? null : type.GetMethod("GetShader",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(string) }, null);

                    if (getter == null)
                    {
                        continue;
                    }

                    distortion = getter.Invoke(null, new object[] { DistortionShader })
                        as Shader;
                    break;
                }
            }
            catch (Exception error)
            {
                // Reflection or the call can throw; the error is logged and the cached result
                // stays null.
                Debug.LogWarning(string.Format(
                    "[ProjectPluto] Could not get Waterfall's distortion shader: {0}",
                    error.Message));
            }

            if (distortion == null)
            {
                // Logged once, since every later call returns from the latch.
                Debug.Log("[ProjectPluto] No distortion shader (Waterfall): shock waves have no light-bending ripple.");
            }

            return distortion;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;

            // Ends when the body is gone, outside flight, or at the longer lifetime; destroying
            // the GameObject runs OnDestroy, which frees the ring, sphere and material.
            if (body == null || !HighLogic.LoadedSceneIsFlight ||
                age >= Math.Max(FadeSeconds, WaveSeconds))
            {
                Destroy(gameObject);
                return;
            }

            var world = EelooFallingObject.ToWorldPoint(body, position);
            var camera = FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : null;

            // Without a flight camera the ring is neither drawn nor hidden that frame.
            if (ring != null && camera != null)
            {
                if (age < FadeSeconds)
                {
                    ring.Transform.position = world;
                    // Turns the mesh's local +Y onto the stored direction, using the body's
                    // current rotation.
                    ring.Transform.rotation = Quaternion.FromToRotation(
                        Vector3.up,
                        body.transform.TransformDirection(localDirection));
                    var radius = EelooShockLook.RingRadiusM(age);
                    // Outer radius comes from RingRadiusM(age), with the inner one 0.55 of it, a
                    // 90° half-angle, depth 0.5 faded over FadeSeconds, and brightness set by the
                    // star's angle at the point.
                    ring.Draw(
                        radius * RingInnerFraction,
                        radius,
                        90d,
                        RingDepth * EelooShockLook.Fade(
                            age, FadeSeconds),
                        EelooVapourShell.LightAt(body, world),
                        age,
                        camera.transform.position);
                }
                else
                {
                    // Past FadeSeconds the ring is only hidden; OnDestroy releases it.
                    ring.Hide();
                }
            }

            if (wave == null)
            {
                return;
            }

            wave.position = world;
            // Unity's sphere primitive is 1 unit across, so a scale of 2·c·t gives radius c·t:
            // with c = 340 and age 0.5 s the scale is 340 and the radius 170.
            wave.localScale = Vector3.one * (float)(2d * speedOfSound * age);
            waveMaterial.SetFloat("_Strength",
                refraction * (float)EelooShockLook.Fade(age, WaveSeconds));
        }

        /// <summary>
        /// Frees what this shock created; the materials and texture cached on EelooVapourShell are
        /// shared and stay.
        /// </summary>
        private void OnDestroy()
        {
            if (ring != null)
            {
                ring.Release();
            }

            // Removing the handler is harmless even when CreateWave never added it.
            Camera.onPreCull -= ShowRippleToFlightCameraOnly;

            if (wave != null)
            {
                Destroy(wave.gameObject);
            }

            if (waveMaterial != null)
            {
                // A material made with new Material is not freed along with its GameObject, so it
                // is destroyed here.
                Destroy(waveMaterial);
            }
        }
    }

    // A see-through mesh of stacked layers along local +Y. Drawing a frame
    // refills the vertices, colours and, for the textured variant, the UVs.
    internal sealed class EelooVapourShell
    {
        /// <summary>
        /// Vertex index = (layer·Rows + row)·Segments + segment: each layer has 56·11 = 616
        /// vertices and 56·10·6 = 3360 triangle indices.
        /// </summary>
        private const int Segments = 56;
        private const int Rows = 11;
        private const int TextureSize = 96;
        private const int TextureSeed = 17;
        private const double TextureDepthBoost = 1.4;

        /// <summary>
        /// Shared by every shell; Release never destroys them.
        /// </summary>
        private static Material texturedMaterial;
        private static Material plainMaterial;
        private static Texture2D cloudTexture;
        /// <summary>
        /// Latched on the first missing shader, after which Create returns null without searching
        /// again.
        /// </summary>
        private static bool noShader;
        private readonly GameObject node;
        private readonly Mesh mesh;
        private readonly bool textured;
        private readonly Vector3[] vertices = new Vector3[
            Segments * Rows * EelooShockLook.Layers];
        private readonly Color32[] colors = new Color32[
            Segments * Rows * EelooShockLook.Layers];
        /// <summary>
        /// Allocated only for the textured variant and null otherwise.
        /// </summary>
        private readonly Vector2[] uvs;
        /// <summary>
        /// Refilled on each Draw; its arrays are read in the same index order as the vertices.
        /// </summary>
        private readonly EelooVapourField field = new EelooVapourField(
            Segments, Rows);

        private EelooVapourShell(string name, Material material, bool textured)
        {
            this.textured = textured;
            node = new GameObject(name);
            // Vertices are set before triangles because Unity rejects indices beyond the current
            // vertex count.
            mesh = new Mesh { name = name, vertices = vertices, colors32 = colors };
            mesh.MarkDynamic();
            mesh.triangles = Triangles();

            if (textured)
            {
                uvs = new Vector2[vertices.Length];
                mesh.uv = uvs;
            }

            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        public Transform Transform
        {
            get { return node.transform; }
        }

        /// <summary>
        /// Returns null when no see-through shader exists, so callers must check the result.
        /// </summary>
        internal static EelooVapourShell Create(string name, bool textured)
        {
            if (noShader)
            {
                return null;
            }

            var material = textured ? TexturedMaterial() : PlainMaterial();

            if (material == null)
            {
                noShader = true;
                Debug.Log("[ProjectPluto] No see-through shader found: the vapour cone and ring are not drawn.");
                return null;
            }

            return new EelooVapourShell(name, material, textured);
        }

        private static Shader FindShader()
        {
            // Tries Sprites/Default first, then the legacy alpha-blended particle shader.
            return Shader.Find("Sprites/Default") ??
                   Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        }

        private static Material PlainMaterial()
        {
            if (plainMaterial == null)
            {
                var shader = FindShader();

                if (shader == null)
                {
                    return null;
                }

                // White texture times the vertex colour: smooth falloff.
                plainMaterial = new Material(shader)
                {
                    mainTexture = Texture2D.whiteTexture,
                };
            }

            return plainMaterial;
        }

        private static Material TexturedMaterial()
        {
            if (texturedMaterial == null)
            {
                var shader = FindShader();

                if (shader == null)
                {
                    return null;
                }

                texturedMaterial = new Material(shader)
                {
                    mainTexture = CloudTexture(),
                };
            }

            return texturedMaterial;
        }

        /// <summary>
        /// Built once with white colour and alpha taken from the density bytes, so tint comes from
        /// the vertex colours; density must hold 96·96 = 9216 entries for SetPixels32.
        /// </summary>
        private static Texture2D CloudTexture()
        {
            if (cloudTexture == null)
            {
                var density = EelooVapourTexture.Density(TextureSize, TextureSeed);
                var pixels = new Color32[density.Length];

                for (var i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color32(255, 255, 255, density[i]);
                }

                // Repeat wrapping lets UVs outside 0..1 tile the noise.
                cloudTexture = new Texture2D(TextureSize, TextureSize,
                                             TextureFormat.RGBA32, true)
                {
                    name = "Eeloo vapour noise",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                };
                cloudTexture.SetPixels32(pixels);
                // Rebuilds the mipmaps and drops the CPU-side copy, so the pixels cannot be read
                // or changed afterwards.
                cloudTexture.Apply(true, true);
            }

            return cloudTexture;
        }

        /// <summary>
        /// Each quad between a row and the row above it makes two triangles, and (s + 1) % Segments
        /// joins the last segment to the first, closing each row into a loop; rows are never joined
        /// across layers.
        /// </summary>
        private static int[] Triangles()
        {
            var triangles = new int[Segments * (Rows - 1) * EelooShockLook.Layers * 6];
            var i = 0;

            for (var layer = 0; layer < EelooShockLook.Layers; layer++)
            {
                for (var row = 0; row < Rows - 1; row++)
                {
                    var bottom = (layer * Rows + row) * Segments;

                    for (var s = 0; s < Segments; s++)
                    {
                        var a = bottom + s;
                        var b = bottom + (s + 1) % Segments;
                        triangles[i++] = a;
                        triangles[i++] = b;
                        triangles[i++] = a + Segments;
                        triangles[i++] = b;
                        triangles[i++] = b + Segments;
                        triangles[i++] = a + Segments;
                    }
                }
            }

            return triangles;
        }

        /// <summary>
        /// Re-activates a node left off by Hide and moves the viewer into the node's frame for
        /// EelooVapourField.Fill. It then copies positions, alpha and, if textured, UVs into the
        /// mesh.
        /// </summary>
        internal void Draw(
            double innerRadius,
            double outerRadius,
            double halfAngleDeg,
            double depth,
            double brightness,
            double time,
            Vector3 viewerWorld)
        {
            node.SetActive(true);
            var local = node.transform.InverseTransformPoint(viewerWorld);
            // Textured shells get 1.4 times the depth, so 0.5 becomes 0.7.
            field.Fill(innerRadius, outerRadius, halfAngleDeg,
                       textured ? depth * TextureDepthBoost : depth, time,
                       new EelooVec(local.x, local.y, local.z));
            // At brightness 1 the colour is 245, 250, 255; at 0.5 the byte casts truncate it to
            // 122, 125, 127.
            var red = (byte)(245 * brightness);
            var green = (byte)(250 * brightness);
            var blue = (byte)(255 * brightness);

            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3(
                    (float)field.X[i], (float)field.Y[i], (float)field.Z[i]);
                colors[i] = new Color32(red, green, blue, field.Alpha[i]);
            }

            mesh.vertices = vertices;
            mesh.colors32 = colors;

            if (textured)
            {
                for (var i = 0; i < uvs.Length; i++)
                {
                    uvs[i] = new Vector2((float)field.U[i], (float)field.V[i]);
                }

                mesh.uv = uvs;
            }

            // Bounds are recomputed so camera culling matches the refilled vertices.
            mesh.RecalculateBounds();
        }

        internal void Hide()
        {
            if (node != null)
            {
                node.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys only the node and mesh, not the shared materials or texture.
        /// </summary>
        internal void Release()
        {
            if (node != null)
            {
                UnityEngine.Object.Destroy(node);
            }

            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }

        internal static CelestialBody Star
        {
            get { return Sun.Instance != null ? Sun.Instance.sun : null; }
        }

        /// <summary>
        /// Returns 1 when there is no star or the body is the star. Otherwise it passes Daylight
        /// the cosine between the outward direction from the body's centre and the direction to the
        /// star: 1 directly beneath it, 0 at the terminator, −1 on the far side.
        /// </summary>
        internal static double LightAt(CelestialBody body, Vector3 world)
        {
            var star = Star;

            if (star == null || star == body)
            {
                return 1d;
            }

            var outward = (((Vector3d)world) - body.position).normalized;
            return EelooShockLook.Daylight(Vector3d.Dot(
                outward, (star.position - (Vector3d)world).normalized));
        }
    }

    // Whether a sphere around a point lies within the camera's frustum,
    // tested against the first five frustum planes.
    internal static class EelooViewTest
    {
        private const int Planes = 5;
        /// <summary>
        /// Buffers shared by every call; only the first five slots of distances are filled.
        /// </summary>
        private static readonly Plane[] frustum = new Plane[6];
        private static readonly double[] distances = new double[6];

        /// <summary>
        /// Treats a missing camera as seeing everything. Unity orders frustum planes left, right,
        /// bottom, top, near, far with inward normals, so the far plane is skipped and a positive
        /// distance means the centre is inside that plane.
        /// </summary>
        internal static bool Sees(Camera camera, Vector3 centre, float radius)
        {
            if (camera == null)
            {
                return true;
            }

            GeometryUtility.CalculateFrustumPlanes(camera, frustum);

            for (var i = 0; i < Planes; i++)
            {
                distances[i] = frustum[i].GetDistanceToPoint(centre);
            }

            return EelooViewCull.Sees(distances, Planes, radius);
        }
    }
}
