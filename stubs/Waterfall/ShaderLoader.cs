// Stand-in for the plume mod's shader loader (Waterfall.ShaderLoader), which hands out the shaders its bundle carries.
using System.Collections.Generic;
using UnityEngine;

namespace Waterfall
{
    public static class ShaderLoader
    {
        static Dictionary<string, Shader> shaders;

        // The bundle is read on first use: each shader is made known to Unity with its properties.
        public static Shader GetShader(string name)
        {
            if (shaders == null)
            {
                shaders = new Dictionary<string, Shader>();
                Add("Waterfall/Distortion (Dynamic)", "_DistortionTex", "_Fresnel", "_FresnelInvert", "_Blur", "_Swirl",
                    "_TileX", "_TileY", "_SpeedX", "_SpeedY", "_ExpandOffset", "_ExpandLinear", "_ExpandSquare",
                    "_ExpandBounded", "_Falloff", "_FadeIn", "_FadeOut", "_Highlight");
            }
            Shader shader;
            return shaders.TryGetValue(name, out shader) ? shader : null;
        }

        static void Add(string name, params string[] properties)
        {
            shaders[name] = Shader.Register(name, properties);
        }
    }
}
