/*
 * Spawn builds one burst object from a world position: it converts the point to latitude,
 * longitude and altitude on the body, picks the atmospheric or the vacuum path, creates lights,
 * materials and helper renderers, then draws the first frame at once. Each LateUpdate advances the
 * age, re-anchors the object to the same surface coordinates and calls RenderFrame, which drives
 * the flash, ambient tint and screen veil and then either the vacuum quads or the fireball, cloud,
 * shock front, haze and wave light. One seeded table of random puff parameters is split by index
 * ranges between the fire puffs, each cloud layer and the vacuum streaks and wisps, so layer
 * counts and offsets must stay in step. Atmospheric bursts register in a static list and publish a
 * blast record, while static fields share the ambient base colour and generated textures across
 * instances. OnDestroy unregisters, restores ambient light and releases what the instance made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectEeloo
{
    /// <summary>
    /// The visible nuclear display. A burst inside an atmosphere shows an incandescent,
    /// deforming fireball sphere that hands off to a growing mushroom cloud built from
    /// billboard puffs (stem, cap, crown, fire-lit underside and ground dust), with a shock
    /// front, a wave light, a heat haze, an ambient pulse and a screen flash. Above the
    /// atmosphere the burst is drawn with additive quads: glows, two expanding rings,
    /// streaks and wisps, plus a camera jolt in flight view.
    ///
    /// Self-contained one-shot: raises its own lights, meshes and materials and destroys
    /// itself when its visuals end.
    /// </summary>
    public sealed class EelooDetonationEffect : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds of an atmospheric burst; LateUpdate destroys the object once age
        /// reaches it, after the cloud's fade (62 s to 80 s) has finished.
        /// </summary>
        const float AtmosphereDuration = 100f;
        /// <summary>
        /// Age beyond which SmokingBursts stops counting a burst; equals CloudFadeStart plus the
        /// 18-second fade used in RenderAtmosphericCloud.
        /// </summary>
        const float CloudLife = 80f;
        const float CloudFadeStart = 62f;
        /// <summary>
        /// Seconds after HandoverStart over which GetCloudCap eases the cap to its final size, so
        /// full size is reached at 47 s.
        /// </summary>
        const float CloudGrowthTime = 40f;
        const float ShockRangeScale = 3f;  // reach of the shock front, in visual radii
        /// <summary>
        /// Multiplies visualRadius to size the vacuum elements and the jolt falloff; at sizeScale 1
        /// this gives 12000 × 0.7083333 = 8500.
        /// </summary>
        const float VacuumSizeScale = 0.7083333f;
        /// <summary>
        /// Seconds for the atmospheric fireball to reach full radius; vacuum bursts use half of it.
        /// </summary>
        const float FireballPeakTime = 5f;
        /// <summary>
        /// FireballToCloudBlend runs from this age over HandoverLength, reaching 1 at 16 s, which
        /// is CloudHandoffEnd.
        /// </summary>
        const float CloudHandoffStart = 6f;
        /// <summary>
        /// At this age the core sphere is hidden and RenderFireball stops writing fire puffs.
        /// </summary>
        const float CloudHandoffEnd = 16f;
        /// <summary>
        /// Fade span of the first ring and growth span of the wisps in RenderVacuumBurst.
        /// </summary>
        const float VacuumDuration = 30f;
        /// <summary>
        /// Streaks read distribution entries 0 to 55 and wisps read 56 to 69, which together fill
        /// the VacuumParticles entries made for the vacuum path.
        /// </summary>
        const int VacuumStreaks = 56;
        const int VacuumWisps = 14;
        const int VacuumParticles = 70;
        /// <summary>
        /// RenderVacuumBurst adds at most 75 elements per frame: up to five glows and rings, 56
        /// streaks and 14 wisps.
        /// </summary>
        const int BurstQuadCapacity = 76;
        const float VacuumRingTime = 9f;
        const float VacuumSecondRingTime = 11f;
        /// <summary>
        /// Final radius of the first ring in units of the size floor; the second ring reaches 78%
        /// of it.
        /// </summary>
        const float VacuumRingReach = 1.45f;
        const float VacuumLife = 42f;
        /// <summary>
        /// Age at which the cloud cap starts to grow; also published as HandoverAge for
        /// MushroomStrength.
        /// </summary>
        const float HandoverStart = 7f;
        const float HandoverLength = 10f;
        /// <summary>
        /// The fireball texture is a longitude-by-latitude map, so width spans the full circle and
        /// height pole to pole; 192 × 96 = 18432 pixels are recoloured per colour step.
        /// </summary>
        const int FireballTextureWidth = 192;
        const int FireballTextureHeight = 96;

        /// <summary>
        /// Tried in order by FindShader; the first one found and supported wins. The additive list
        /// is used only for vacuum quads, falling back to the alpha-blended shader.
        /// </summary>
        static readonly string[] AdditiveShaderNames = new string[] { "Legacy Shaders/Particles/Additive", "KSP/Particles/Additive", "Mobile/Particles/Additive" };
        static readonly string[] ShaderNames = new string[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "KSP/Particles/Alpha Blended" };
        /// <summary>
        /// Atmospheric bursts currently alive: added in Spawn, removed in OnDestroy, read by
        /// SmokingBursts.
        /// </summary>
        static readonly List<EelooDetonationEffect> inAir = new List<EelooDetonationEffect>();

        /// <summary>
        /// Burst position in body coordinates, fixed at spawn; UpdateAnchor re-places the object
        /// from them each frame so it stays attached to the moving body.
        /// </summary>
        CelestialBody body;
        double latitude;
        double longitude;
        double altitude;
        bool inAtmosphere;
        float age;
        float visualRadius;
        float fireballRadius;
        float cloudTopRise;
        /// <summary>
        /// Screen veil strength set by UpdateFlashVeil each frame and drawn by OnGUI.
        /// </summary>
        float veilAlpha;

        Light flash;
        Transform fireballCore;
        Material fireballMaterial;
        Texture2D fireballTexture;
        Mesh fireballMesh;
        /// <summary>
        /// Unit-sphere vertices of the primitive, kept unchanged; fireballVertices is the scratch
        /// buffer rewritten each frame from them.
        /// </summary>
        Vector3[] fireballSphere;
        Vector3[] fireballVertices;
        /// <summary>
        /// Noise per texel shared by all bursts; fireballPixels is this instance's output buffer of
        /// the same length.
        /// </summary>
        float[] fireballMottle;
        Color32[] fireballPixels;
        readonly Color32[] fireballGradient = new Color32[256];
        /// <summary>
        /// The last colour step drawn; starting at -1 forces a recolour on the first frame.
        /// </summary>
        int fireballColorStep = -1;
        EelooCloudMesh cloud;
        EelooFireballGlow glow;
        Material glowMaterial;
        Texture2D glowTexture;
        /// <summary>
        /// Per-puff random parameters (heading cosine, depth, heading sine, shape), each component
        /// in [0, 1) except the heading pair.
        /// </summary>
        Vector4[] distribution;
        EelooShockFront shockFront;
        Light waveLight;
        EelooHeatHaze haze;
        Material cloudMaterial;
        EelooBurstQuads burst;
        Material burstMaterial;
        Texture2D burstTexture;
        /// <summary>
        /// Generated once and shared by every burst; OnDestroy leaves them alone so later bursts
        /// reuse them.
        /// </summary>
        static float[] sharedMottle;
        static Texture2D sharedGlow;
        static Texture2D sharedBurst;
        /// <summary>
        /// Distance from a vacuum burst down to the terrain, set only when the burst is close above
        /// an atmosphere.
        /// </summary>
        float groundDrop;
        /// <summary>
        /// The published blast record; MushroomStrength reads its MushroomReplaced flag back every
        /// frame.
        /// </summary>
        EelooBlastInfo raised;
        double burstGroundAltitude;
        /// <summary>
        /// 0 for a burst at the ground up to 1 for a full airburst, set by MeasureBurst.
        /// </summary>
        float airburst;
        bool lightsAtmosphere;
        bool shaken;
        /// <summary>
        /// Whether this instance is counted in ambientFlashes; guards against counting or restoring
        /// twice.
        /// </summary>
        bool ambientApplied;
        /// <summary>
        /// Number of bursts currently tinting the ambient light; the first one to start records
        /// ambientBase.
        /// </summary>
        static int ambientFlashes;
        static Color ambientBase;

        /// <summary>
        /// Puff counts per layer; ScalePuffs scales all but FirePuffs by quality, their sum sizes
        /// the distribution, and their order sets each layer's index offset.
        /// </summary>
        int FirePuffs = 14;
        int ColumnPuffs = 120;
        int CapPuffs = 200;
        int CrownPuffs = 110;
        int UndersidePuffs = 110;
        int DustPuffs = 30;

        /// <summary>
        /// Defaults only; Spawn overwrites these four from its arguments.
        /// </summary>
        float KerbinCloudTop = 11000f;
        float EarlyCloudTop = 2800f;
        float EarlyCapRadius = 1350f;
        float sizeScale = 1f;

        public EelooDetonationEffect()
        {
        }

        // No atmosphere at the burst point: no body, an airless body, or above its atmosphere.
        internal static bool IsVacuum(CelestialBody body, double altitude)
        {
            return body == null || !body.atmosphere || altitude >= body.atmosphereDepth;
        }

        /// <summary>
        /// Returns null without a body. Example: sizeScale 0.5 gives visual radius 6000, fireball
        /// 1400, early cloud top 1400 and early cap radius 675; a sizeScale of zero or below
        /// becomes 0.01.
        /// </summary>
        internal static EelooDetonationEffect Spawn(Vector3 center, CelestialBody body, float sizeScale, float cloudTop, float quality)
        {
            if (body == null)
                return null;
            sizeScale = Mathf.Max(0.01f, sizeScale);
            float visualRadius = 12000f * sizeScale;
            float fireball = 2800f * sizeScale;
            GameObject obj = new GameObject("Project Eeloo detonation");
            var effect = obj.AddComponent<EelooDetonationEffect>();
            effect.sizeScale = sizeScale;
            effect.KerbinCloudTop = cloudTop;
            effect.EarlyCloudTop = 2800f * sizeScale;
            effect.EarlyCapRadius = 1350f * sizeScale;
            // Must run before InitializeVisuals, because InitializeCloud sizes the cloud mesh and
            // the distribution from these counts.
            effect.ScalePuffs(Mathf.Clamp(quality, 0.1f, 1f));
            effect.body = body;
            effect.latitude = body.GetLatitude(center);
            effect.longitude = body.GetLongitude(center);
            effect.altitude = body.GetAltitude(center);
            effect.inAtmosphere = !IsVacuum(body, effect.altitude);
            effect.visualRadius = Mathf.Max(10f, visualRadius);
            effect.fireballRadius = Mathf.Max(1f, fireball);
            if (effect.inAtmosphere)
            {
                // Keeps the cloud inside the atmosphere: with cloud top 11000, depth 70000 and
                // altitude 60000, 0.9 × 10000 = 9000 wins, so the cloud rises 9000 above the
                // burst.
                effect.cloudTopRise = (float)Math.Min(effect.KerbinCloudTop, 0.9 * (body.atmosphereDepth - effect.altitude));
                // Needs fireballRadius, which is set just above.
                effect.MeasureBurst();
            }
            else if (body.atmosphere && effect.altitude < 4.0 * body.atmosphereDepth)
            {
                // Above the atmosphere but close to it: measure the drop to the ground so the
                // flash can light the air beneath the burst.
                double ground = Math.Max(0.0, body.TerrainAltitude(effect.latitude, effect.longitude, false));
                effect.groundDrop = (float)Math.Max(0.0, effect.altitude - ground);
                effect.lightsAtmosphere = effect.groundDrop > 0f;
            }
            // The anchor must be placed before the first frame, since RenderFrame turns the camera
            // position into this object's local space.
            effect.UpdateAnchor();
            effect.InitializeVisuals();
            // Draws at once so the burst is visible on the frame it is spawned.
            effect.RenderFrame();
            if (effect.inAtmosphere)
            {
                // Only atmospheric bursts are registered and announced; Announce uses the ground
                // altitude and airburst from MeasureBurst.
                inAir.Add(effect);
                effect.Announce();
            }
            return effect;
        }

        void MeasureBurst()
        {
            // Terrain below sea level counts as sea level.
            burstGroundAltitude = Math.Max(0.0, body.TerrainAltitude(latitude, longitude, false));
            // Height of the fireball's underside: burst height minus 0.4 fireball radius.
            float heightOfBurst = (float)Math.Max(0.0, altitude - burstGroundAltitude) - 0.4f * fireballRadius;
            // Example with fireballRadius 2800: 5000 m above ground gives 3880 / 4480 ≈ 0.87,
            // smoothed to about 0.95. At 1120 m or lower the result is 0, and at 5600 m or higher
            // it is 1.
            airburst = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(heightOfBurst / (1.6f * fireballRadius)));
        }

        void Announce()
        {
            // CapRadiusEnd and the start values describe the same cap growth that GetCloudCap
            // uses, so listeners can follow the cloud.
            raised = new EelooBlastInfo
            {
                Body = body,
                Latitude = latitude,
                Longitude = longitude,
                Altitude = altitude,
                GroundAltitude = burstGroundAltitude,
                Airburst = airburst,
                CloudTop = cloudTopRise,
                CapRadiusStart = EarlyCapRadius,
                CapRadiusEnd = cloudTopRise * 1.25f,
                CloudTopStart = Mathf.Min(EarlyCloudTop, cloudTopRise),
                HandoverAge = HandoverStart,
            };
            EelooBlastEvents.Raise(raised);
        }

        // Atmospheric bursts whose mushroom cloud is still being drawn.
        internal static int SmokingBursts
        {
            get
            {
                int count = 0;
                foreach (EelooDetonationEffect effect in inAir)
                    if (effect != null && effect.age < CloudLife && effect.MushroomStrength() > 0f)
                        count++;
                return count;
            }
        }

        /// <summary>
        /// 1 until the record is marked replaced, then eases to 0 over HandoverLength from
        /// HandoverAge. Example: HandoverAge 7 and age 12 give t 0.5 and strength 0.5; by age 17 it
        /// is 0.
        /// </summary>
        float MushroomStrength()
        {
            return raised != null && raised.MushroomReplaced
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - raised.HandoverAge) / HandoverLength))
                : 1f;
        }

        /// <summary>
        /// Example at quality 0.1: column 12, cap 20, crown 11, underside 11, and dust 3 raised to
        /// its floor of 4. FirePuffs stays fixed because RenderFireball writes all of them.
        /// </summary>
        void ScalePuffs(float quality)
        {
            ColumnPuffs = Mathf.Max(8, Mathf.RoundToInt(ColumnPuffs * quality));
            CapPuffs = Mathf.Max(8, Mathf.RoundToInt(CapPuffs * quality));
            CrownPuffs = Mathf.Max(4, Mathf.RoundToInt(CrownPuffs * quality));
            UndersidePuffs = Mathf.Max(4, Mathf.RoundToInt(UndersidePuffs * quality));
            DustPuffs = Mathf.Max(4, Mathf.RoundToInt(DustPuffs * quality));
        }

        /// <summary>
        /// Turns local up to the body's outward radial, so local y is height above the burst point,
        /// which every cloud and fireball position uses.
        /// </summary>
        void UpdateAnchor()
        {
            Vector3d worldPoint = body.GetWorldSurfacePosition(latitude, longitude, altitude);
            Vector3 up = (Vector3)(worldPoint - body.position).normalized;
            transform.SetPositionAndRotation((Vector3)worldPoint, Quaternion.FromToRotation(Vector3.up, up));
        }

        void InitializeVisuals()
        {
            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.94f, 0.8f);
            // Range is capped at 12000 even for larger bursts.
            flash.range = Mathf.Min(12000f, visualRadius);
            flash.shadows = LightShadows.None;
            // The core is made before the shader check, so the fireball sphere can exist even
            // without a transparency shader.
            if (inAtmosphere)
                InitializeFireballCore();

            Shader shader = FindShader();
            // Without a transparency shader no quads, glow, cloud or shock front are made;
            // RenderFrame then stops at its null checks.
            if (shader == null)
            {
                Debug.LogWarning("[ProjectPluto] No usable transparency shader found; smoke and shock fronts are unavailable.");
                return;
            }
            if (!inAtmosphere)
            {
                Shader additive = FindShader(AdditiveShaderNames) ?? shader;
                burstTexture = SharedBurstTexture();
                burstMaterial = new Material(additive) { mainTexture = burstTexture };
                burst = new EelooBurstQuads(transform, burstMaterial, BurstQuadCapacity);
                // Vacuum bursts need only 70 parameter entries, for streaks and wisps.
                InitializeDistribution(VacuumParticles);
                return;
            }

            // One material shared by haze, cloud mesh and shock front; OnDestroy destroys it once.
            cloudMaterial = new Material(shader) { mainTexture = Texture2D.whiteTexture };
            haze = new EelooHeatHaze(transform, cloudMaterial);
            GameObject waveObj = new GameObject("Eeloo shock wave light");
            waveObj.transform.SetParent(transform, false);
            waveLight = waveObj.AddComponent<Light>();
            waveLight.type = LightType.Point;
            waveLight.shadows = LightShadows.None;
            // Stays off until the shock front reports a crest.
            waveLight.enabled = false;
            glowTexture = SharedGlowTexture();
            glowMaterial = new Material(shader) { mainTexture = glowTexture };
            glow = new EelooFireballGlow(transform, glowMaterial, FirePuffs);
            InitializeCloud();
            // The shock front gets the burst's distance from the body centre and a reach of three
            // visual radii.
            shockFront = new EelooShockFront(transform, cloudMaterial, body.Radius + altitude, visualRadius * ShockRangeScale);
        }

        void InitializeFireballCore()
        {
            // Fallback chain: each shader is tried only if the previous one is missing or
            // unsupported.
            Shader shader = Shader.Find("Unlit/Texture");
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("KSP/Unlit");
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported)
            {
                Debug.LogWarning("[ProjectPluto] No usable unlit shader found for the fireball core.");
                return;
            }

            fireballMaterial = new Material(shader);
            // A textured material gets the mottled map; a colour-only material gets a flat tint,
            // and AnimateFireballSurface handles both cases.
            if (fireballMaterial.HasProperty("_MainTex"))
            {
                fireballTexture = CreateFireballTexture();
                fireballMaterial.SetTexture("_MainTex", fireballTexture);
            }
            else if (fireballMaterial.HasProperty("_Color"))
            {
                fireballMaterial.SetColor("_Color", new Color(1f, 0.93f, 0.68f));
            }

            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Luminous fireball";
            core.transform.SetParent(transform, false);
            // The collider is removed so the display sphere takes no part in physics.
            Collider collider = core.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            MeshRenderer renderer = core.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = fireballMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            fireballCore = core.transform;
            // MeshFilter.mesh gives this object its own mesh copy, which is why OnDestroy destroys
            // it.
            fireballMesh = core.GetComponent<MeshFilter>().mesh;
            fireballMesh.MarkDynamic();
            fireballSphere = fireballMesh.vertices;
            fireballVertices = new Vector3[fireballSphere.Length];
        }

        /// <summary>
        /// The texture starts blank; the first AnimateFireballSurface call fills it, because the
        /// colour step starts at -1.
        /// </summary>
        Texture2D CreateFireballTexture()
        {
            Texture2D texture = new Texture2D(FireballTextureWidth, FireballTextureHeight, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            // The noise is built once and shared across bursts.
            fireballMottle = sharedMottle ?? (sharedMottle = CreateFireballMottle());
            fireballPixels = new Color32[fireballMottle.Length];
            return texture;
        }

        /// <summary>
        /// Each texel is mapped to a point on the unit sphere before noise is sampled, so the first
        /// and last columns, both at longitude 0 or 2π, match, and each pole row collapses to a
        /// single point without pinching.
        /// </summary>
        static float[] CreateFireballMottle()
        {
            float[] mottle = new float[FireballTextureWidth * FireballTextureHeight];
            for (int y = 0; y < FireballTextureHeight; y++)
            {
                float latitude = Mathf.PI * y / (FireballTextureHeight - 1f);
                float sinLatitude = Mathf.Sin(latitude);
                float cosLatitude = Mathf.Cos(latitude);
                for (int x = 0; x < FireballTextureWidth; x++)
                {
                    float longitude = 2f * Mathf.PI * x / (FireballTextureWidth - 1f);
                    float px = sinLatitude * Mathf.Cos(longitude);
                    float pz = sinLatitude * Mathf.Sin(longitude);
                    float broad = Mathf.PerlinNoise(5f + 3.9f * (px + 0.4f * cosLatitude), 5f + 3.9f * pz);
                    float detail = Mathf.PerlinNoise(13f + 16f * pz, 13f + 16f * (cosLatitude + 0.3f * px));
                    // Ridge term peaks where the broad noise is near 0.5; cubing sharpens it.
                    // Example: broad 0.3 gives 0.6, cubed 0.216.
                    float bright = 1f - Mathf.Abs(2f * broad - 1f);
                    bright *= bright * bright;
                    // The weights sum to 1.1, so the clamp keeps the value at or below 1.
                    mottle[y * FireballTextureWidth + x] = Mathf.Clamp01(0.45f * broad + 0.2f * detail + 0.45f * bright);
                }
            }
            return mottle;
        }

        // The shell is the sphere mesh deformed by sine and cosine fields of position and time,
        // so it needs no per-vertex state.
        void AnimateFireballSurface(float cooling, float handoff)
        {
            for (int index = 0; index < fireballSphere.Length; index++)
            {
                Vector3 unit = fireballSphere[index];
                // Each vertex is scaled along its own direction, so the shell stays star-shaped
                // about the centre.
                float scale = FireballSurfaceScale(unit, age, handoff);
                fireballVertices[index] = unit * scale;
            }
            // Reassigning the vertex array uploads the deformed shape; bounds are recalculated so
            // culling matches it.
            fireballMesh.vertices = fireballVertices;
            fireballMesh.RecalculateBounds();

            // The texture is recoloured at most twelve times a second rather than every frame.
            int step = Mathf.FloorToInt(age * 12f);
            if (step == fireballColorStep)
                return;
            fireballColorStep = step;
            Color hot = Color.Lerp(new Color(1f, 0.78f, 0.4f), new Color(0.93f, 0.5f, 0.16f), cooling);
            Color bright = Color.Lerp(new Color(1f, 0.99f, 0.93f), new Color(1f, 0.88f, 0.55f), cooling);
            // Without a texture only the material tint tracks the cooling.
            if (fireballTexture == null)
            {
                if (fireballMaterial.HasProperty("_Color"))
                    fireballMaterial.SetColor("_Color", bright);
                return;
            }
            // A 256-step gradient, looked up per pixel.
            for (int i = 0; i < fireballGradient.Length; i++)
                fireballGradient[i] = Color.Lerp(hot, bright, i / 255f);
            // Example: cooling 0 gives mid 0.88 and contrast 0.75, so mottle 0 maps to 0.52;
            // cooling 1 gives 0.38 and 1.44, so mottle 0 maps to 0 and the cooled ball is darker
            // and more contrasted.
            float mid = Mathf.Lerp(0.88f, 0.38f, cooling);
            float contrast = Mathf.Lerp(0.75f, 1.44f, cooling);
            for (int pixel = 0; pixel < fireballPixels.Length; pixel++)
            {
                float level = Mathf.Clamp01(mid + (fireballMottle[pixel] - 0.48f) * contrast);
                // Rounds the level into the 0 to 255 gradient index.
                fireballPixels[pixel] = fireballGradient[(int)(level * 255f + 0.5f)];
            }
            fireballTexture.SetPixels32(fireballPixels);
            // Keeps the CPU copy readable so the next colour step can rewrite it.
            fireballTexture.Apply(false, false);
        }

        // Fades in over two seconds and is damped as the fireball hands off to the cloud.
        static float FireballSurfaceScale(Vector3 vertex, float time, float handoff)
        {
            float drift = time * 1.35f + vertex.y * 4f;
            float swell = Mathf.Sin(vertex.x * 13f + vertex.z * 7f - drift) * Mathf.Cos(vertex.y * 11f - vertex.z * 9f + drift * 0.83f);
            float ripple = Mathf.Sin(vertex.x * 29f - vertex.y * 24f + vertex.z * 17f + drift * 1.22f);
            // Example: at 1 s with no handoff, settle is 0.5; at full handoff it is at most 0.69.
            float settle = Mathf.Clamp01(time / 2f) * (1f - handoff * 0.31f);
            // The swell and ripple amplitudes sum to 0.133, so the shell deviates by at most about
            // 13% of its radius.
            return 1f + (0.095f * swell + 0.038f * ripple) * settle;
        }

        // 0 = hot young ball, 1 = cooled shell.
        float FireballCooling()
        {
            // Stays 0 until 2.5 s and reaches 1 at 16 s, matching CloudHandoffEnd.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2.5f) / 13.5f));
        }

        // Starts low near the burst point and moves to the cloud cap centre during the handoff.
        float FireballCenterHeight(float radius, float capCenter, float handoff)
        {
            // The centre rises from 6% to 30% of the radius above the burst point over
            // FireballPeakTime.
            float freeRise = Mathf.SmoothStep(0.06f, 0.3f, Mathf.Clamp01(age / FireballPeakTime));
            return Mathf.Lerp(radius * freeRise, capCenter, handoff);
        }

        void RenderFireballCore()
        {
            if (fireballCore == null || !fireballCore.gameObject.activeSelf)
                return;
            // Once hidden, the early return above keeps it hidden for the rest of the burst.
            if (age >= CloudHandoffEnd)
            {
                fireballCore.gameObject.SetActive(false);
                return;
            }
            float radius = FireballVisualRadius();
            float handoff = FireballToCloudBlend();
            CloudCap cap = GetCloudCap();
            float centerHeight = FireballCenterHeight(radius, cap.CenterHeight, handoff);
            float fadeStart = CloudHandoffEnd - 4f;
            // Shrinks the core to nothing between 12 s and 16 s.
            float fade = Mathf.SmoothStep(1f, 0f, Mathf.Clamp01((age - fadeStart) / 4f));
            // The sphere primitive has radius 0.5, so a scale of 1.8 × radius gives a visible
            // radius of 0.9 × radius. At full handoff the core flattens to a disc 1.4 cap radii
            // wide and 0.54 tall.
            float radial = Mathf.Lerp(1.8f * radius, 1.4f * cap.Radius, handoff) * fade;
            float height = Mathf.Lerp(1.8f * radius, 0.54f * cap.Radius, handoff) * fade;
            fireballCore.localPosition = Vector3.up * centerHeight;
            fireballCore.localScale = new Vector3(radial, height, radial);
            AnimateFireballSurface(FireballCooling(), handoff);
        }

        float FireballToCloudBlend()
        {
            // 0 before 6 s, 1 from 16 s.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - CloudHandoffStart) / HandoverLength));
        }

        /// <summary>
        /// Current cap shape: Top is the height of the cap's top above the burst point, with Depth
        /// measured downward from it.
        /// </summary>
        struct CloudCap
        {
            public float Top;
            public float Radius;
            public float Depth;
            public float CenterHeight { get { return Top - Depth * 0.5f; } }
        }

        // The cap's size for the current age, growing from the early cap to the final cloud top.
        CloudCap GetCloudCap()
        {
            // Growth parameter runs from 7 s to 47 s; the final cap radius passed in is 1.25 times
            // the final top.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - HandoverStart) / CloudGrowthTime));
            double top;
            double radius;
            double depth;
            EelooCloudScale.Cap(t, EarlyCloudTop, EarlyCapRadius, cloudTopRise, cloudTopRise * 1.25, out top, out radius, out depth);
            return new CloudCap { Top = (float)top, Radius = (float)radius, Depth = (float)depth };
        }

        // Outside an atmosphere the fireball is much smaller and expands faster.
        float FireballVisualRadius()
        {
            // Example with fireballRadius 2800: at 2.5 s t is 1 − 0.5^2.4 ≈ 0.81, so the radius is
            // about 42 + 0.81 × 2758 ≈ 2280 m. A vacuum burst peaks at 308 m after 2.5 s.
            float maximum = inAtmosphere ? fireballRadius : fireballRadius * 0.11f;
            float expansionTime = inAtmosphere ? FireballPeakTime : FireballPeakTime * 0.5f;
            float expandT = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / expansionTime), 2.4f);
            return Mathf.Lerp(maximum * 0.015f, maximum, expandT);
        }

        static Shader FindShader()
        {
            return FindShader(ShaderNames);
        }

        /// <summary>
        /// Returns null when no listed shader is found and supported.
        /// </summary>
        static Shader FindShader(string[] names)
        {
            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader != null && shader.isSupported)
                    return shader;
            }
            return null;
        }

        void InitializeCloud()
        {
            int totalPuffs = FirePuffs + ColumnPuffs + CapPuffs + CrownPuffs + UndersidePuffs + DustPuffs;
            // The cloud mesh holds every puff except the fire puffs, which go to the glow.
            cloud = new EelooCloudMesh(transform, cloudMaterial, totalPuffs - FirePuffs);
            // Fire puffs take entries 0 to 13, followed by stem, cap, crown, underside and dust in
            // that order.
            InitializeDistribution(totalPuffs);
        }

        void InitializeDistribution(int capacity)
        {
            distribution = new Vector4[capacity];
            // A fixed seed gives every burst the same layout; vacuum bursts draw the first 70
            // numbers of the same sequence.
            System.Random random = new System.Random(1954);
            for (int i = 0; i < capacity; i++)
            {
                float heading = (float)random.NextDouble() * 2f * Mathf.PI;
                // headingCos, depth, headingSin, shape
                distribution[i] = new Vector4(Mathf.Cos(heading), (float)random.NextDouble(), Mathf.Sin(heading), (float)random.NextDouble());
            }
        }

        /// <summary>
        /// Created lazily and then kept for later bursts.
        /// </summary>
        static Texture2D SharedGlowTexture()
        {
            if (sharedGlow == null)
                sharedGlow = CreateGlowTexture();
            return sharedGlow;
        }

        static Texture2D SharedBurstTexture()
        {
            if (sharedBurst == null)
                sharedBurst = EelooBurstQuads.CreateAtlas();
            return sharedBurst;
        }

        /// <summary>
        /// Soft, noisy round sprite. Example: at the centre alpha reaches 0.94 times the noise
        /// factor; at 0.8 of the radius it is about 0.64 × 0.47 ≈ 0.3 times that factor; past the
        /// circle alpha is 0.
        /// </summary>
        static Texture2D CreateGlowTexture()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    float v = (y + 0.5f) / size;
                    float edgeDistance = 2f * Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f));
                    float noise = 0.58f * Mathf.PerlinNoise(9f * u, 9f * v) + 0.42f * Mathf.PerlinNoise(21f * u + 5f, 21f * v);
                    float alpha = Mathf.Clamp01((1f - edgeDistance) * 3.2f) * Mathf.Lerp(0.35f, 0.94f, 1f - edgeDistance) * (0.35f + 0.65f * noise);
                    byte value = (byte)Mathf.Lerp(151f, 255f, noise);
                    pixels[y * size + x] = new Color32(value, value, value, (byte)(255f * alpha));
                }
            }
            texture.SetPixels32(pixels);
            texture.wrapMode = TextureWrapMode.Clamp;
            // Drops the CPU copy, since this texture is never rewritten.
            texture.Apply(false, true);
            return texture;
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            float duration = inAtmosphere ? AtmosphereDuration : VacuumLife;
            // A lost body also ends the effect.
            if (body == null || age >= duration)
            {
                Destroy(gameObject);
                return;
            }
            UpdateAnchor();
            RenderFrame();
        }

        void RenderFrame()
        {
            if (flash == null)
                return;
            // Example in atmosphere: at 0.7 s the envelope is 0.5 and intensity is 9 × 0.25 =
            // 2.25; the light is off from 1.4 s, or 0.9 s in vacuum.
            float flashEnvelope = 1f - Mathf.Clamp01(age / (inAtmosphere ? 1.4f : 0.9f));
            flash.intensity = (inAtmosphere ? 9f : 14f) * flashEnvelope * flashEnvelope;
            flash.enabled = flashEnvelope > 0f;
            RenderFireballCore();

            UpdateAmbientFlash();
            FlightCamera flight = FlightCamera.fetch;
            // Prefers the flight camera; without any camera the eye is placed one visual radius
            // behind the burst.
            Camera sourceCamera = flight != null ? flight.mainCamera : Camera.main;
            Vector3 eye = sourceCamera != null ? transform.InverseTransformPoint(sourceCamera.transform.position) : Vector3.back * visualRadius;
            CameraManager cameraManager = CameraManager.Instance;
            // Veil and jolt apply only while the camera manager reports flight mode.
            bool flightView = sourceCamera != null && cameraManager != null && cameraManager.currentCameraMode == CameraManager.CameraMode.Flight;
            UpdateFlashVeil(eye, flightView);

            // Camera axes in local space, used to face billboards toward the viewer.
            Vector3 cameraRight = sourceCamera != null ? transform.InverseTransformDirection(sourceCamera.transform.right) : Vector3.right;
            Vector3 cameraUp = sourceCamera != null ? transform.InverseTransformDirection(sourceCamera.transform.up) : Vector3.up;
            if (!inAtmosphere)
            {
                if (burst != null)
                    RenderVacuumBurst(eye, cameraRight, cameraUp);
                if (flightView && !shaken)
                    JoltCamera(eye);
                return;
            }
            // glow is null when no transparency shader was found, and cloud and shock front are
            // then also null, so this one check covers all three.
            if (glow == null)
                return;
            glow.Draw(RenderFireball(), eye, cameraRight, cameraUp);
            // Cloud indices start at 0, separate from the glow's fire puffs.
            cloud.Draw(RenderAtmosphericCloud(0), eye, LocalSunDirection(), sourceCamera);
            shockFront.Draw(age, eye, flightView, sourceCamera);
            UpdateHaze(eye);
            UpdateWaveLight(eye);
        }

        // Rises over the first seconds and dies out as the fireball cools.
        void UpdateHaze(Vector3 eye)
        {
            if (haze == null)
                return;
            // With the core gone the haze still gets a zero-strength draw.
            if (fireballCore == null || !fireballCore.gameObject.activeSelf)
            {
                haze.Draw(Vector3.zero, 0f, 0f, eye, age);
                return;
            }
            // The haze reaches 0.34 by about 1.8 s and fades between 4 s and 13 s.
            float emergence = 0.34f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.3f) / 1.5f));
            float envelope = emergence * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 4f) / 9f)));
            // Half the core's x scale is its radius, since the sphere primitive has radius 0.5;
            // the haze extends 22% beyond it.
            haze.Draw(fireballCore.localPosition, fireballCore.localScale.x * 0.5f * 1.22f, envelope, eye, age);
        }

        // The shock light follows the crest point the shock front reports.
        void UpdateWaveLight(Vector3 eye)
        {
            if (waveLight == null || shockFront == null)
                return;
            Vector3 point;
            float swollen;
            float strength;
            if (!shockFront.TryGetCrest(eye, out point, out swollen, out strength))
            {
                waveLight.enabled = false;
                return;
            }
            waveLight.transform.localPosition = point;
            // Range floor is 1500 × sizeScale.
            waveLight.range = Mathf.Max(1500f * sizeScale, swollen * 2.8f);
            waveLight.intensity = 2.4f * strength;
            // Shifts from warm to pale over the first 40 s.
            waveLight.color = Color.Lerp(new Color(1f, 0.74f, 0.46f), new Color(1f, 0.9f, 0.78f),
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 40f)));
            waveLight.enabled = true;
        }

        // A brief sky brightening: rises almost at once, then fades over a few seconds.
        float SkyPulse()
        {
            // Full strength at 0.08 s, held until 0.15 s, then fades. Example in atmosphere: at
            // 1.95 s the fade input is 0.5, so the pulse is 0.5.
            float fadeSpan = inAtmosphere ? 3.6f : 2.2f;
            return Mathf.Clamp01(age / 0.08f) *
                   (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.15f) / fadeSpan)));
        }

        // Tints the ambient light while the pulse lasts, only in flat ambient mode.
        // Concurrent pulses share one cached base colour, restored when the last one ends.
        void UpdateAmbientFlash()
        {
            float pulse = SkyPulse();
            if (pulse <= 0.01f)
            {
                RestoreAmbient();
                return;
            }
            // In other ambient modes the light is left unchanged and this burst is not counted.
            if (RenderSettings.ambientMode != UnityEngine.Rendering.AmbientMode.Flat)
                return;
            if (!ambientApplied)
            {
                // Only the first concurrent burst records the base colour; later ones tint from
                // the same base.
                if (ambientFlashes++ == 0)
                    ambientBase = RenderSettings.ambientLight;
                ambientApplied = true;
            }
            Color flash = inAtmosphere ? new Color(1f, 0.9f, 0.72f) : new Color(0.8f, 0.88f, 1f);
            // Moves at most halfway toward the flash colour.
            RenderSettings.ambientLight = Color.Lerp(ambientBase, flash, 0.5f * pulse);
        }

        void RestoreAmbient()
        {
            if (!ambientApplied)
                return;
            ambientApplied = false;
            // The last burst to finish puts back the colour recorded by the first; the counter is
            // clamped at zero.
            if (--ambientFlashes <= 0)
            {
                ambientFlashes = 0;
                RenderSettings.ambientLight = ambientBase;
            }
        }

        // One camera shake per burst, weaker with distance from the burst.
        void JoltCamera(Vector3 eye)
        {
            shaken = true;
            // Example at sizeScale 1: closeness falls from 1 at the burst to 0 at 3 × 8500 = 25500
            // m.
            float closeness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(eye.magnitude / (visualRadius * VacuumSizeScale * 3f)));
            EelooShockShake.Play(0.55f * closeness, 0.7f, 1.2f);
        }

        Vector3 LocalSunDirection()
        {
            // A fixed direction is used when there is no star or it sits on the burst point.
            Vector3 fallback = new Vector3(0.6f, 0.65f, 0.3f).normalized;
            CelestialBody star = EelooVapourShell.Star;
            if (star == null)
                return fallback;
            // Computed in double precision, then turned into local space.
            Vector3d toStar = star.position - (Vector3d)transform.position;
            if (toStar.sqrMagnitude < 1.0)
                return fallback;
            return transform.InverseTransformDirection((Vector3)toStar.normalized).normalized;
        }

        void UpdateFlashVeil(Vector3 eye, bool flightView)
        {
            if (!flightView)
            {
                veilAlpha = 0f;
                return;
            }
            // At sizeScale 1 the radius is max(1000, 4200) = 4200, so an eye 2100 m away gets
            // closeness 0.5.
            float flashRadius = Mathf.Max(1000f * sizeScale, fireballRadius * 1.5f);
            float closeness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(eye.magnitude / flashRadius));
            float risen = inAtmosphere ? 0.08f : 0.04f;
            float falling = inAtmosphere ? 1.6f : 0.5f;
            float riseT = Mathf.Clamp01(age / risen);
            float fallT = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.15f) / falling));
            float flash = (inAtmosphere ? 0.9f : 0.8f) * closeness * riseT * fallT;
            float skyPulse = (inAtmosphere ? 0.22f : 0.1f) * SkyPulse();
            // The sky pulse sets a faint floor, 0.22 in atmosphere, so distant viewers still see a
            // tint.
            veilAlpha = Mathf.Max(flash, skyPulse);
        }

        void Awake()
        {
            // Skips the layout pass; OnGUI draws with GUI.DrawTexture only.
            useGUILayout = false;
        }

        void OnGUI()
        {
            // Drawing only on Repaint avoids extra work in the other GUI events.
            if (veilAlpha <= 0.01f || Event.current.type != EventType.Repaint)
                return;
            Color previous = GUI.color;
            // A low depth draws the veil over other GUI, and the previous GUI colour is restored
            // afterward.
            GUI.depth = -1000;
            GUI.color = inAtmosphere
                ? new Color(1f, 0.97f, 0.88f, veilAlpha)
                : new Color(0.88f, 0.93f, 1f, veilAlpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Uniform height with a uniform heading gives a direction spread evenly over the sphere.
        /// Example: depth 0.5 gives height 0, on the equator.
        /// </summary>
        static Vector3 SphereDirection(Vector4 puff)
        {
            float horizontal = 2f * puff.y - 1f;
            float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - horizontal * horizontal));
            return new Vector3(puff.x * ring, horizontal, puff.z * ring);
        }

        // Every element is scaled to a floor that grows with camera distance, so the burst
        // stays visible from far away.
        void RenderVacuumBurst(Vector3 eye, Vector3 right, Vector3 up)
        {
            float distance = Mathf.Max(1f, eye.magnitude);
            float scale = visualRadius * VacuumSizeScale;
            // Example at scale 8500: the floor is at least 4675, is 15000 at 200 km and stops
            // growing at 51000, reached at 680 km.
            float floor = Mathf.Max(scale * 0.55f, Mathf.Min(distance * 0.075f, scale * 6f));
            // Local copy of the age used throughout the method.
            float age = this.age;
            burst.Begin();

            if (lightsAtmosphere)
            {
                // Ground-facing glow placed at the terrain below, fading from 0.5 s over 8 s.
                float light = Mathf.Clamp01(age / 0.25f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.5f) / 8f)));
                Color tint = Color.Lerp(new Color(0.6f, 0.76f, 1f), new Color(0.78f, 0.62f, 1f), Mathf.Clamp01(age / 5f));
                tint.a = 0.38f * light;
                burst.Flat(Vector3.down * groundDrop, floor * 3.2f, EelooBurstQuads.GlowRegion, tint);
            }

            float present = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 2.8f));
            Color sphere = Color.Lerp(new Color(0.8f, 0.9f, 1f), new Color(0.72f, 0.6f, 1f), Mathf.Clamp01(age / 9f));
            sphere.a = 0.55f * present * Mathf.Clamp01(age / 0.05f);
            // The sphere glow grows to twice its start size by 2.5 s while fading out by 2.8 s.
            burst.Billboard(Vector3.zero, floor * (0.9f + 0.9f * Mathf.Clamp01(age / 2.5f)), EelooBurstQuads.GlowRegion, sphere, right, up);

            float flashT = Mathf.Clamp01(age / 1.5f);
            Color core = Color.Lerp(Color.white, new Color(1f, 0.9f, 0.72f), flashT);
            core.a = (1f - flashT) * (1f - flashT) * Mathf.Clamp01(age / 0.03f);
            // The core never drops below 60 m across.
            burst.Billboard(Vector3.zero, Mathf.Max(60f, floor * 0.55f * (1f - 0.5f * flashT)), EelooBurstQuads.GlowRegion, core, right, up);

            float ringT = Mathf.Clamp01(age / VacuumRingTime);
            // Eases out to floor × 1.45 by 9 s; the ring's alpha starts falling at 2 s and reaches
            // 0 at 32 s.
            float ringRadius = floor * VacuumRingReach * (1f - Mathf.Pow(1f - ringT, 2.4f));
            Color ring = Color.Lerp(new Color(0.78f, 0.88f, 1f), new Color(0.8f, 0.58f, 1f), Mathf.Clamp01(age / 14f));
            ring.a = 0.95f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2f) / VacuumDuration))) * Mathf.Clamp01(age / 0.05f);
            // Rings under one metre are skipped.
            if (ringRadius > 1f)
                burst.Billboard(Vector3.zero, ringRadius / EelooBurstQuads.RingPeak, EelooBurstQuads.RingRegion, ring, right, up);

            // A second, fainter and smaller ring, starting slightly later.
            float secondAge = age - 0.4f;
            if (secondAge > 0f)
            {
                float secondT = Mathf.Clamp01(secondAge / VacuumSecondRingTime);
                float secondRadius = floor * VacuumRingReach * 0.78f * (1f - Mathf.Pow(1f - secondT, 2.4f));
                Color secondRing = new Color(0.82f, 0.62f, 1f);
                secondRing.a = 0.45f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((secondAge - 1f) / 26f)));
                if (secondRadius > 1f)
                    burst.Billboard(Vector3.zero, secondRadius / EelooBurstQuads.RingPeak, EelooBurstQuads.RingRegion, secondRing, right, up);
            }

            // Streak width grows with distance so streaks stay visible far away.
            float width = Mathf.Max(floor * 0.012f, distance * 0.0012f);
            for (int i = 0; i < VacuumStreaks; i++)
            {
                Vector4 puff = distribution[i];
                // Each streak reaches between 0.35 and 0.95 of the floor and eases out over 12 to
                // 18 s depending on its depth.
                float reach = floor * (0.35f + 0.6f * puff.w);
                float hotT = Mathf.Clamp01(age / (10f + 4f * puff.y));
                float eased = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / (12f + 6f * puff.y)), 2.4f);
                float tail = reach * eased;
                if (tail < 1f)
                    continue;
                // The trail is 0.28 of the reach at launch and shrinks to 0.04 as the streak
                // slows.
                float length = reach * (0.04f + 0.24f * Mathf.Sqrt(1f - eased));
                Vector3 direction = SphereDirection(puff);
                Vector3 head = direction * tail;
                Vector3 end = direction * Mathf.Max(0f, tail - length);
                // White turns orange by the midpoint of the heat span, then dark red; alpha falls
                // after 55% of it.
                Color tint = Color.Lerp(new Color(1f, 0.97f, 0.88f), new Color(1f, 0.55f, 0.18f), Mathf.Clamp01(hotT * 2f));
                tint = Color.Lerp(tint, new Color(0.55f, 0.14f, 0.08f), Mathf.Clamp01(hotT * 2f - 1f));
                tint.a = 0.9f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((hotT - 0.55f) / 0.45f))) * Mathf.Clamp01(age / 0.08f);
                burst.Streak(end, head, width * (0.7f + 0.6f * puff.y), eye, tint);
            }

            // Wisps fade in from 0.3 s to 1.8 s, then out from 6 s to 30 s.
            float wisp = Mathf.Clamp01((age - 0.3f) / 1.5f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 6f) / 24f)));
            for (int i = 0; i < VacuumWisps; i++)
            {
                Vector4 puff = distribution[VacuumStreaks + i];
                float reach = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / VacuumDuration), 2f);
                // Wisps stay close in, within a quarter of the floor.
                Vector3 centre = SphereDirection(puff) * (floor * 0.24f * (0.3f + 0.7f * puff.w) * reach);
                Color tint = Color.Lerp(new Color(1f, 0.62f, 0.3f), new Color(0.55f, 0.28f, 0.22f), Mathf.Clamp01(age / 9f));
                tint.a = 0.13f * wisp;
                burst.Billboard(centre, floor * (0.1f + 0.08f * puff.y) * (0.6f + 0.8f * reach), EelooBurstQuads.GlowRegion, tint, right, up);
            }

            burst.End();
        }

        // Always writes every fire puff until the handoff ends.
        int RenderFireball()
        {
            // Draws nothing from 16 s on.
            float end = CloudHandoffEnd;
            if (age >= end)
                return 0;
            float expansionTime = inAtmosphere ? FireballPeakTime : FireballPeakTime * 0.5f;
            float mature = FireballVisualRadius();
            float cooling = Mathf.Clamp01((age - expansionTime * 0.55f) / (end - expansionTime * 0.55f));
            float fade = 1f - Mathf.Clamp01((age - expansionTime) / (end - expansionTime));
            float axisScale = mature;
            float lateralScale = mature;
            Vector3 flareCenter = Vector3.zero;
            // Atmosphere values replace the generic cooling and fade, and the puffs widen and
            // flatten toward the cap during the handoff.
            if (inAtmosphere)
            {
                float handoff = FireballToCloudBlend();
                CloudCap cap = GetCloudCap();
                flareCenter = Vector3.up * FireballCenterHeight(mature, cap.CenterHeight, handoff);
                cooling = FireballCooling();
                lateralScale = Mathf.Lerp(mature, cap.Radius * 0.93f, handoff);
                axisScale = Mathf.Lerp(mature, cap.Radius * 0.36f, handoff);
                fade = 1f - handoff;
            }
            Color flare = Color.Lerp(new Color(1f, 0.92f, 0.69f), new Color(0.95f, 0.6f, 0.28f), cooling);
            flare.a = fade * 0.92f;
            // Slot 0 is one large flare sized from the geometric mean of both scales; at full
            // handoff this is 2 × √(0.93 × 0.36) ≈ 1.16 cap radii.
            glow.SetFlare(0, flareCenter, 2f * Mathf.Sqrt(lateralScale * axisScale), flare, 0f);
            Color fill = Color.Lerp(new Color(1f, 0.99f, 0.91f), new Color(0.95f, 0.66f, 0.34f), cooling);
            fill.a = fade;
            // Slots 1 to 13 orbit the axis at their own speeds, with the orbit radius flickering
            // by up to 16%.
            for (int i = 1; i < FirePuffs; i++)
            {
                Vector4 puff = distribution[i];
                float radius = lateralScale * puff.w * 0.53f;
                float angle = age * (0.37f + 0.14f * puff.w);
                float sin = Mathf.Sin(angle);
                float cos = Mathf.Cos(angle);
                float flicker = 1f + 0.16f * Mathf.Sin(age * 1.15f + puff.y * Mathf.PI * 2f);
                Vector3 offset = new Vector3(
                    (puff.x * cos - puff.z * sin) * radius * flicker,
                    (puff.y - 0.5f) * axisScale * 0.6f,
                    (puff.x * sin + puff.z * cos) * radius * flicker);
                glow.SetFlare(i, flareCenter + offset, axisScale * (0.36f + 0.35f * puff.y), fill, puff.w * 360f);
            }
            return FirePuffs;
        }

        // The mushroom cloud: a rising stem, the cap, a crown on top, a fire-lit underside
        // and ground dust, all sized from the current cloud cap.
        int RenderAtmosphericCloud(int count)
        {
            // Fades in from 8 s to 18 s and out from 62 s to 80 s, scaled by MushroomStrength.
            float cloudEnvelope = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 8f) / 10f)) * (1f - Mathf.Clamp01((age - CloudFadeStart) / 18f));
            cloudEnvelope *= MushroomStrength();
            if (cloudEnvelope <= 0f)
                return count;
            CloudCap cap = GetCloudCap();
            float cloudTop = cap.Top;
            float capRadius = cap.Radius;
            float capDepth = cap.Depth;
            // The stem ends where the cap begins; puff motion counts from 5 s.
            float columnTop = cloudTop - capDepth;
            float time = Mathf.Max(0f, age - 5f);
            // Dust fades from 20 s to 40 s, the rim droop grows from 16 s to 44 s, and the smoke
            // darkens to 0.55 between 10 s and 60 s.
            float dustEnvelope = cloudEnvelope * (1f - Mathf.Clamp01((age - 20f) / 20f));
            float handoff = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - CloudHandoffEnd) / 28f));
            float shade = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((age - 10f) / 50f));
            Color dirt = new Color(0.62f, 0.4f, 0.3f);
            Color smoke = new Color(0.8f, 0.62f, 0.5f);
            Color sunlit = new Color(1f, 0.98f, 0.94f);
            Color fireLit = new Color(1f, 0.86f, 0.68f);

            for (int i = 0; i < ColumnPuffs; i++)
            {
                Vector4 puff = distribution[FirePuffs + i];
                // Phase runs 0 to 1 from bottom to top and wraps, so stem puffs climb and restart
                // at the base.
                float phase = Mathf.Repeat((i + 0.5f) / ColumnPuffs + time * (0.02f + 0.01f * puff.w), 1f);
                float angle = Mathf.Atan2(puff.z, puff.x) + phase * 1.6f + time * 0.1f;
                float fromTop = (1f - phase) * (1f - phase);
                fromTop *= fromTop;
                float fromBottom = phase * phase * phase;
                fromBottom *= fromBottom;
                // Stem radius fraction: 0.30 at the base, about 0.16 at mid-height and 0.22 at the
                // top.
                float fraction = 0.15f + 0.15f * fromTop + 0.07f * fromBottom;
                float radialOffset = capRadius * fraction * Mathf.Sqrt(puff.w);
                float sway = capRadius * 0.03f * phase * (Mathf.Sin(phase * 8f - time * 0.3f) + 1f);
                // Stem puffs reach 12% of the cap depth into the cap.
                Vector3 position = new Vector3(Mathf.Cos(angle) * radialOffset + sway, (columnTop + capDepth * 0.12f) * phase, Mathf.Sin(angle) * radialOffset);
                Color color = Color.Lerp(dirt, smoke, phase * 0.4f);
                color.a = cloudEnvelope * (0.8f + 0.15f * Mathf.Sin(phase * Mathf.PI));
                float size = capRadius * (0.17f + 0.11f * puff.y + 0.08f * fromTop);
                WritePuff(count++, position, size, color, puff.w * 360f + time * 8f, shade * (0.3f + 0.55f * puff.y), 0f);
            }

            for (int i = 0; i < CapPuffs; i++)
            {
                Vector4 puff = distribution[FirePuffs + ColumnPuffs + i];
                float azimuth = Mathf.Atan2(puff.z, puff.x) + time * (0.02f + 0.02f * puff.y);
                // Each cap puff rolls round a ring section, giving the cap its turning,
                // doughnut-like motion.
                float latitude = puff.y * 2f * Mathf.PI - time * (0.22f + 0.08f * puff.w);
                float relief = 0.92f + 0.08f * Mathf.Sin(azimuth * 5f + time * 0.15f);
                float cos = Mathf.Cos(latitude);
                float sin = Mathf.Sin(latitude);
                float elevation = 0.55f + 0.45f * puff.w;
                // Ranges from 0.42 to 0.98 of the cap radius; equatorT maps this to 0 to 1 so the
                // outer rim droops most as the handoff grows.
                float equator = 0.7f + 0.28f * cos * elevation;
                float equatorT = Mathf.Clamp01((equator - 0.42f) / 0.56f);
                float barrel = capRadius * relief * equator;
                float lift = 0.12f * handoff * equatorT * equatorT;
                float height = capDepth * (0.24f + 0.3f * puff.w);
                float center = columnTop + capDepth * (0.5f + 0.4f * sin * (0.6f + 0.4f * puff.w) - lift);
                // Keeps each cap puff's top at or below the cloud top.
                center = Mathf.Min(center, cloudTop - height * 0.5f);
                Vector3 position = new Vector3(Mathf.Cos(azimuth) * barrel, center, Mathf.Sin(azimuth) * barrel);
                Color color = sunlit;
                color.a = cloudEnvelope * (0.82f + 0.15f * puff.w);
                float shading = Mathf.SmoothStep(0.55f, 0.95f, Mathf.Repeat(puff.w * 37.1f + puff.y * 11.7f, 1f));
                // Puffs on the lower half of the roll get underlight.
                WritePuff(count++, position, height, color, puff.w * 360f + time * 15f, shade * (0.08f + 0.75f * shading), Mathf.Clamp01(-sin) * 0.75f);
            }

            // Crown appears from 10 s to 19 s and widens from 0.62 to 0.84 cap radii with the rim
            // droop.
            float crownEnvelope = cloudEnvelope * Mathf.Clamp01((age - 10f) / 9f);
            float crownRadius = capRadius * (0.62f + 0.22f * handoff);
            for (int i = 0; i < CrownPuffs && crownEnvelope > 0f; i++)
            {
                Vector4 puff = distribution[FirePuffs + ColumnPuffs + CapPuffs + i];
                // The square root spreads crown puffs evenly over the disc, and the puffs sink
                // toward the edge to round the top.
                float fromEdge = Mathf.Sqrt(puff.w);
                float angle = Mathf.Atan2(puff.z, puff.x) + time * 0.02f;
                float reach = crownRadius * fromEdge;
                float height = capDepth * (0.3f + 0.32f * puff.y);
                float centre = cloudTop - height * 0.5f - capDepth * (0.24f * fromEdge * fromEdge + 0.06f * (1f - puff.y));
                Vector3 position = new Vector3(Mathf.Cos(angle) * reach, centre, Mathf.Sin(angle) * reach);
                Color color = sunlit;
                color.a = crownEnvelope * (0.8f + 0.15f * puff.y);
                float shading = Mathf.SmoothStep(0.6f, 0.95f, Mathf.Repeat(puff.y * 29.3f + puff.w * 7.9f, 1f));
                WritePuff(count++, position, height, color, puff.y * 360f + time * 6f, shade * 0.6f * shading, 0f);
            }

            // Appears from 14 s to 24 s and is lit from below at 0.9.
            float undersideEnvelope = cloudEnvelope * Mathf.Clamp01((age - 14f) / 10f);
            for (int i = 0; i < UndersidePuffs && undersideEnvelope > 0f; i++)
            {
                Vector4 puff = distribution[FirePuffs + ColumnPuffs + CapPuffs + CrownPuffs + i];
                float fromEdge = Mathf.Sqrt(puff.w);
                float angle = Mathf.Atan2(puff.z, puff.x) + time * 0.03f;
                float reach = capRadius * (0.14f + 0.78f * fromEdge);
                float height = capDepth * (0.2f + 0.22f * puff.y);
                float top = columnTop + capDepth * (0.1f + 0.1f * puff.y - 0.05f * fromEdge + 0.04f * Mathf.Sin(angle * 7f + time * 0.2f));
                Vector3 position = new Vector3(Mathf.Cos(angle) * reach, top, Mathf.Sin(angle) * reach);
                Color color = fireLit;
                color.a = undersideEnvelope * (0.8f + 0.15f * puff.w);
                WritePuff(count++, position, height, color, puff.y * 360f + time * 9f, shade * (0.35f + 0.25f * puff.w), 0.9f);
            }

            for (int i = 0; i < DustPuffs && dustEnvelope > 0f; i++)
            {
                Vector4 puff = distribution[FirePuffs + ColumnPuffs + CapPuffs + CrownPuffs + UndersidePuffs + i];
                float reach = capRadius * (0.12f + 0.3f * puff.w);
                float height = capRadius * (0.01f + 0.03f * puff.y);
                // Dust sits in a flat ring low around the local origin.
                Vector3 position = new Vector3(puff.x * reach, height, puff.z * reach);
                Color color = new Color(0.52f, 0.42f, 0.34f, dustEnvelope * (0.35f + 0.3f * puff.w));
                WritePuff(count++, position, capRadius * (0.07f + 0.08f * puff.y), color, puff.y * 360f, 0f, 0f);
            }

            // With every layer drawn this equals the cloud mesh capacity; skipped layers leave the
            // count lower.
            return count;
        }

        /// <summary>
        /// Forwards to the cloud mesh slot at index; glow is the per-puff brightness factor
        /// computed by the callers.
        /// </summary>
        void WritePuff(int index, Vector3 position, float size, Color color, float rotation, float glow, float underlight)
        {
            cloud.SetBillow(index, position, size, color, rotation, glow, underlight);
        }

        /// <summary>
        /// Unregisters, restores the shared ambient colour if this burst still counts, and frees
        /// this instance's mesh copy, texture, materials and helpers; shared textures are kept for
        /// later bursts.
        /// </summary>
        void OnDestroy()
        {
            inAir.Remove(this);
            RestoreAmbient();
            if (haze != null)
                haze.Release();
            if (fireballMesh != null)
                UnityEngine.Object.Destroy(fireballMesh);
            if (fireballTexture != null)
                UnityEngine.Object.Destroy(fireballTexture);
            if (fireballMaterial != null)
                UnityEngine.Object.Destroy(fireballMaterial);
            if (cloud != null)
                cloud.Release();
            if (glow != null)
                glow.Release();
            if (burst != null)
                burst.Release();
            if (burstMaterial != null)
                UnityEngine.Object.Destroy(burstMaterial);
            if (glowMaterial != null)
                UnityEngine.Object.Destroy(glowMaterial);
            if (cloudMaterial != null)
                UnityEngine.Object.Destroy(cloudMaterial);
            if (shockFront != null)
                shockFront.Release();
        }
    }
}
