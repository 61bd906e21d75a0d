// Stand-in for the volumetric cloud mod's layer painter (Atmosphere.CloudsPainter): brush strokes written into a layer's coverage and cloud-type maps.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Atmosphere
{
    public class CloudsPainter
    {
        public enum EditingMode { coverage, cloudType }

        public EditingMode editingMode = EditingMode.coverage;
        // The brush: its radius in metres on the shell, the share of the radius painted at full
        // strength, and how strongly a stroke moves a cell toward its value.
        public float brushSize = 5000f;
        public float hardness = 1f;
        public float opacity = 1f;
        public float coverageValue = 1f;
        public float selectedCloudTypeValue;

        // The open layer's maps, painted in place.
        public RenderTexture cloudCoverage;
        public RenderTexture cloudType;
        public PaintCursor paintCursor;

        CloudsObject layer;

        public void Init(string body, CloudsObject layer)
        {
            this.layer = layer;
            CloudsRaymarchedVolume volume = layer.LayerRaymarchedVolume;
            cloudCoverage = volume.CoverageMap;
            cloudType = volume.CloudTypeMap;
            paintCursor = new PaintCursor(body + " cloud brush");
        }

        public void Unload()
        {
            if (paintCursor != null) paintCursor.Cleanup();
            paintCursor = null;
            cloudCoverage = null;
            cloudType = null;
            layer = null;
        }

        // One stroke of the current mode centred on a world point, on a shell of the given radius.
        public void PaintCurrentMode(Vector3d point, double sphereRadius)
        {
            bool types = editingMode == EditingMode.cloudType;
            RenderTexture map = types ? cloudType : cloudCoverage;
            if (map == null || layer == null || sphereRadius <= 0d) return;

            Vector3 centre = layer.LayerRaymarchedVolume.CloudRotationMatrix.MultiplyPoint((Vector3)point).normalized;
            Stroke(map, centre, brushSize / sphereRadius, types ? selectedCloudTypeValue : coverageValue);
        }

        // Moves each cell within the brush's angle toward value by opacity, full inside the hard
        // core and fading to nothing at the rim.
        void Stroke(RenderTexture map, Vector3 centre, double angle, float value)
        {
            if (angle <= 0d) return;
            int width = map.width, height = map.height;
            Color32[] pixels = map.StandInPixels;
            double v0 = Math.Acos(Mathf.Clamp(centre.y, -1f, 1f)) / Math.PI;
            double u0 = 0.5 + Math.Atan2(centre.x, centre.z) / (2.0 * Math.PI);
            int top = Math.Max(0, (int)Math.Floor((v0 - angle / Math.PI) * height));
            int bottom = Math.Min(height - 1, (int)Math.Ceiling((v0 + angle / Math.PI) * height));
            double core = hardness * angle;
            byte target = (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);

            for (int y = top; y <= bottom; y++)
            {
                double theta = (y + 0.5) / height * Math.PI;
                double sin = Math.Sin(theta);
                // Half the span of columns the brush can reach in this row; a whole row near a pole.
                double reach = sin > Math.Sin(angle) ? Math.Asin(Math.Sin(angle) / sin) / (2.0 * Math.PI) : 0.5;
                int first = (int)Math.Floor((u0 - reach) * width), last = (int)Math.Ceiling((u0 + reach) * width);
                if (last - first >= width) { first = 0; last = width - 1; }
                for (int column = first; column <= last; column++)
                {
                    int x = ((column % width) + width) % width;
                    double phi = ((x + 0.5) / width - 0.5) * 2.0 * Math.PI;
                    double dot = sin * Math.Sin(phi) * centre.x + Math.Cos(theta) * centre.y + sin * Math.Cos(phi) * centre.z;
                    double distance = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot)));
                    if (distance > angle) continue;
                    double weight = opacity * (distance <= core ? 1.0 : 1.0 - (distance - core) / (angle - core));
                    int i = y * width + x;
                    byte was = pixels[i].r;
                    byte now = (byte)Math.Round(was + (target - was) * Math.Max(0.0, Math.Min(1.0, weight)));
                    pixels[i] = new Color32(now, now, now, 255);
                }
            }
        }
    }

    // The brush's marker object in the scene.
    public class PaintCursor
    {
        GameObject marker;

        public PaintCursor(string name) { marker = new GameObject(name); }

        public void Cleanup()
        {
            if (marker != null) Object.Destroy(marker);
            marker = null;
        }
    }
}
