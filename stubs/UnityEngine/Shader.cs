// Stand-in for Unity's Shader and Material (UnityEngine): named shaders with their properties, materials keeping what is set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> registered = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal readonly HashSet<int> properties = new HashSet<int>();

        // Unity's built-in shaders that a player always has.
        static Shader()
        {
            Register("Standard", "_Color", "_MainTex", "_EmissionColor");
            Register("Sprites/Default", "_MainTex", "_Color");
            Register("UI/Default", "_MainTex", "_Color");
            Register("Unlit/Texture", "_MainTex");
            Register("Unlit/Color", "_Color");
            Register("Legacy Shaders/Particles/Alpha Blended", "_MainTex", "_TintColor");
            Register("Legacy Shaders/Particles/Additive", "_MainTex", "_TintColor");
        }

        Shader(string name) { this.name = name; }

        // The game (or a mod) makes a shader known under its name, with the properties it has.
        public static Shader Register(string name, params string[] propertyNames)
        {
            if (!registered.TryGetValue(name, out Shader shader)) registered[name] = shader = new Shader(name);
            foreach (string p in propertyNames) shader.properties.Add(PropertyToID(p));
            return shader;
        }

        // Null for a shader nobody registered, as Unity returns for a shader the player lacks.
        public static Shader Find(string name) => registered.TryGetValue(name, out Shader shader) ? shader : null;

        public bool isSupported => !m_Destroyed && registered.ContainsKey(name);

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count;
                ids[name] = id;
            }
            return id;
        }
    }

    public partial class Material : Object
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex");

        public Shader shader;
        // Every property set on the material, by property id.
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        Vector2 m_MainTextureScale = Vector2.one;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            m_MainTextureScale = source.m_MainTextureScale;
        }

        internal override Object Duplicate() => new Material(this);

        public Texture mainTexture { set { SetTexture(MainTex, value); } }
        public Vector2 mainTextureScale { set { m_MainTextureScale = value; } }

        // A property the shader has, or one set on this material.
        public bool HasProperty(int nameID) => values.ContainsKey(nameID) || shader != null && shader.properties.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : default(Color);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }
}
