// Stand-in for the volumetric cloud mod's layers (Atmosphere.CloudsManager, CloudsObject, CloudsRaymarchedVolume), read from GameData.
//
// The layers come from every CLOUD_LAYERS node in GameData, one LAYER node per layer:
//
//   CLOUD_LAYERS
//   {
//       LAYER
//       {
//           name = Pluto-mushroom      // the layer's name
//           body = Kerbin              // the body it covers
//           altitude = 2000            // bottom of the cloud shell above sea level, m
//           thickness = 8000           // depth of the shell, m
//           coverageMap = 2048 1024    // coverage map size in cells, width height
//           cloudTypeMap = 1024 512    // cloud-type map size in cells, width height
//           color = 1 1 1 1            // the material's cloudColor (optional, white)
//       }
//   }
//
// Both maps are equirectangular in the layer's frame (CloudRotationMatrix): for a unit
// direction d, u = 0.5 + atan2(d.x, d.z) / 2pi across and v = acos(d.y) / pi, row v * height
// (the +y pole in row 0). A map starts empty (no cloud); the painter writes the red channel.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Atmosphere
{
    public static class CloudsManager
    {
        static List<ConfigNode> waiting;
        static readonly List<CloudsObject> layers = new List<CloudsObject>();

        // Every layer whose body exists; a layer is built the first time its body is there, and
        // again once every built layer has gone with its body (a new game).
        public static List<CloudsObject> GetObjectList()
        {
            if (waiting == null || layers.Count > 0 && layers.TrueForAll(layer => layer == null))
            {
                waiting = new List<ConfigNode>();
                foreach (ConfigNode root in GameDatabase.Instance.GetConfigNodes("CLOUD_LAYERS"))
                    waiting.AddRange(root.GetNodes("LAYER"));
            }
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                CelestialBody body = FlightGlobals.Bodies.Find(b => b != null && b.bodyName == waiting[i].GetValue("body"));
                if (body == null) continue;
                layers.Add(CloudsObject.Build(waiting[i], body));
                waiting.RemoveAt(i);
            }
            layers.RemoveAll(layer => layer == null);
            return new List<CloudsObject>(layers);
        }
    }

    // One cloud layer: a shell over a body, drawn by its volume.
    public class CloudsObject : MonoBehaviour
    {
        // The volume draws while the view is within this distance of the shell's top.
        const float VisibleRange = 200000f;

        public string Name { get; private set; }
        public string Body { get; private set; }

        CloudsRaymarchedVolume layerRaymarchedVolume;

        public CloudsRaymarchedVolume LayerRaymarchedVolume { get { return layerRaymarchedVolume; } }

        internal static CloudsObject Build(ConfigNode node, CelestialBody body)
        {
            string name = node.GetValue("name");
            float altitude = 0f, thickness = 0f;
            node.TryGetValue("altitude", ref altitude);
            node.TryGetValue("thickness", ref thickness);
            int[] coverage = Numbers(node.GetValue("coverageMap"), 2048, 1024);
            int[] types = Numbers(node.GetValue("cloudTypeMap"), 1024, 512);
            float[] colour = Floats(node.GetValue("color"), 1f, 1f, 1f, 1f);

            GameObject go = new GameObject(name);
            go.transform.SetParent(body.transform, false);
            CloudsObject layer = go.AddComponent<CloudsObject>();
            layer.Name = name;
            layer.Body = body.bodyName;

            float planet = (float)body.Radius;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            layer.layerRaymarchedVolume = new CloudsRaymarchedVolume(body, renderer,
                planet, planet + altitude, planet + altitude + thickness,
                NewMap(coverage), NewMap(types), new Color(colour[0], colour[1], colour[2], colour[3]));
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Atmosphere] Cloud layer '{0}' over {1}: {2:0}-{3:0} m, coverage map {4}x{5}, cloud-type map {6}x{7}.",
                name, body.bodyName, altitude, altitude + thickness, coverage[0], coverage[1], types[0], types[1]));
            return layer;
        }

        static RenderTexture NewMap(int[] size)
        {
            RenderTexture map = new RenderTexture(size[0], size[1], 0);
            map.Create();
            return map;
        }

        static int[] Numbers(string text, int width, int height)
        {
            float[] n = Floats(text, width, height);
            return new[] { (int)n[0], (int)n[1] };
        }

        static float[] Floats(string text, params float[] defaults)
        {
            if (string.IsNullOrEmpty(text)) return defaults;
            string[] parts = text.Split(new[] { ' ', ',', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && i < defaults.Length; i++)
                defaults[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            return defaults;
        }

        // The mod shows its volume each frame while the view is near the layer.
        void Update()
        {
            Camera view = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            layerRaymarchedVolume.volumeMeshrenderer.enabled = view != null
                && Vector3.Distance(view.transform.position, transform.position) < layerRaymarchedVolume.OuterSphereRadius + VisibleRange;
        }
    }

    // The layer's drawn volume: its shell, maps and material.
    public class CloudsRaymarchedVolume
    {
        readonly CelestialBody body;

        public Renderer volumeMeshrenderer;

        public float PlanetRadius { get; private set; }
        public float InnerSphereRadius { get; private set; }
        public float OuterSphereRadius { get; private set; }

        public RenderTexture CoverageMap { get; private set; }
        public RenderTexture CloudTypeMap { get; private set; }
        public Material RaymarchedCloudMaterial { get; private set; }

        // From world space into the maps' frame, which turns with the body.
        public Matrix4x4 CloudRotationMatrix { get { return body.transform.worldToLocalMatrix; } }

        internal CloudsRaymarchedVolume(CelestialBody body, Renderer renderer, float planet, float inner, float outer,
                                        RenderTexture coverage, RenderTexture types, Color colour)
        {
            this.body = body;
            volumeMeshrenderer = renderer;
            PlanetRadius = planet;
            InnerSphereRadius = inner;
            OuterSphereRadius = outer;
            CoverageMap = coverage;
            CloudTypeMap = types;
            RaymarchedCloudMaterial = new Material(Shader.Register("Atmosphere/RaymarchedClouds", "CloudCoverage", "CloudType", "cloudColor"));
            RaymarchedCloudMaterial.SetTexture("CloudCoverage", coverage);
            RaymarchedCloudMaterial.SetTexture("CloudType", types);
            RaymarchedCloudMaterial.SetColor("cloudColor", colour);
            renderer.sharedMaterial = RaymarchedCloudMaterial;
        }
    }
}
