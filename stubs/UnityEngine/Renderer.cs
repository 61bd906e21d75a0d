// Stand-in for Unity's Renderer, MeshRenderer, LineRenderer, Light, Camera and RenderSettings (UnityEngine): they keep what is set; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material m_Material;
        bool m_Owned;

        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get { return m_Material; }
            set { m_Material = value; m_Owned = false; }
        }

        // The first read gives this renderer its own copy of the shared material, as in Unity.
        public Material material
        {
            get
            {
                if (!m_Owned && m_Material != null)
                {
                    // The copy gets the "(Clone)" suffix from Instantiate in this stub, unlike
                    // Unity, which appends " (Instance)" to the material's name.
                    m_Material = Instantiate(m_Material);
                    m_Owned = true;
                }
                return m_Material;
            }
            set { m_Material = value; m_Owned = true; }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];

        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient = new Gradient();
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;
        public LineTextureMode textureMode = LineTextureMode.Stretch;

        internal override void ResetCopy() { positions = (Vector3[])positions.Clone(); }

        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, value < 0 ? 0 : value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, this.positions.Length);
            System.Array.Copy(positions, this.positions, n);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed partial class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public LightType type = LightType.Point;
    }

    public sealed partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;

        // Width over height of the screen.
        public float aspect => (float)Screen.width / Screen.height;

        // Enabled cameras of active objects, by depth.
        public static Camera[] allCameras
        {
            get
            {
                var found = new List<Camera>();
                foreach (GameObject go in StandInLoop.objects)
                    if (go.activeInHierarchy)
                        foreach (Component c in go.m_Components)
                            if (c is Camera cam && cam.enabled) found.Add(cam);
                var ordered = new List<Camera>();
                foreach (Camera cam in found)
                {
                    int at = ordered.FindLastIndex(o => o.depth <= cam.depth);
                    ordered.Insert(at + 1, cam);
                }
                return ordered.ToArray();
            }
        }

        // The first enabled camera tagged MainCamera, or else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                foreach (Camera cam in all)
                    if (cam.CompareTag("MainCamera")) return cam;
                // With no camera tagged MainCamera this falls back to the first enabled camera,
                // unlike Unity, which returns null in that case.
                return all.Length > 0 ? all[0] : null;
            }
        }
    }

    public static partial class RenderSettings
    {
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode = AmbientMode.Skybox;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
