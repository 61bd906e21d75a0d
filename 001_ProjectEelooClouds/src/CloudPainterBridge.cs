using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ProjectEelooClouds
{
    // Talks to the Atmosphere mod's painter, reaching into its objects with reflection because no
    // shared DLL exists between the two mods. Everything that depends on the mod's layout lives
    // here, and the whole thing can be missing: Create returns null when a piece it needs cannot
    // be found, and the caller then offers no tools.
    internal sealed class CloudPainterBridge
    {
        /// <summary>
        /// Instance members only. The static list method and mask field are looked up with their
        /// own flags.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance;

        // The name the painter uses for drawing the coverage map.
        private const string CoverageMode = "coverage";

        // And the name for drawing where each layer's cloud type is picked.
        private const string CloudTypeMode = "cloudType";

        // The brush edge used for coverage strokes.
        private const float SoftEdge = 0.35f;

        // A brush with no soft edge at all.
        private const float HardEdge = 1.0f;

        private Type painterType;
        private MethodInfo listLayers;

        private MethodInfo init;
        private MethodInfo paint;
        private MethodInfo unload;
        private FieldInfo editingMode;
        private FieldInfo brushSize;
        private FieldInfo hardness;
        private FieldInfo opacity;
        private FieldInfo coverageValue;
        private FieldInfo coverage;
        private FieldInfo cursor;
        private FieldInfo unstableMask;

        private PropertyInfo layerBody;
        private PropertyInfo layerVolume;

        private PropertyInfo inner;
        private PropertyInfo outer;
        private PropertyInfo planetRadius;

        private PropertyInfo layerName;
        private FieldInfo typeValue;
        private FieldInfo typeMap;
        private FieldInfo volumeRenderer;

        private MethodInfo resetShadows;
        private PropertyInfo cloudMaterial;
        private PropertyInfo probeMaterial;
        private PropertyInfo mapMatrix;
        private bool takesPreviewFlag;

        public CloudPainterBridge()
        {
        }

        // Looks a type up in every assembly the game has loaded.
        internal static Type Find(string name)
        {
            // The first loaded assembly that defines the name wins.
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                Type type = loaded.assembly.GetType(name, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        internal static CloudPainterBridge Create()
        {
            return Create(Find);
        }

        // Takes the type lookup as a parameter so that it can be swapped out.
        internal static CloudPainterBridge Create(Func<string, Type> find)
        {
            try
            {
                Type painter = find("Atmosphere.CloudsPainter");
                Type manager = find("Atmosphere.CloudsManager");
                Type layer = find("Atmosphere.CloudsObject");
                Type volume = find("Atmosphere.CloudsRaymarchedVolume");
                if (painter == null || manager == null || layer == null || volume == null)
                {
                    return null;
                }

                // GetMethod and GetProperty throw AmbiguousMatchException when a name is
                // overloaded. That lands in the catch below and yields null, like any other
                // missing piece.
                CloudPainterBridge bridge = new CloudPainterBridge
                {
                    painterType = painter,
                    listLayers = manager.GetMethod("GetObjectList", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy),

                    init = painter.GetMethod("Init", Any),
                    paint = painter.GetMethod("PaintCurrentMode", Any),
                    unload = painter.GetMethod("Unload", Any),
                    editingMode = painter.GetField("editingMode", Any),
                    brushSize = painter.GetField("brushSize", Any),
                    hardness = painter.GetField("hardness", Any),
                    opacity = painter.GetField("opacity", Any),
                    coverageValue = painter.GetField("coverageValue", Any),
                    coverage = painter.GetField("cloudCoverage", Any),
                    cursor = painter.GetField("paintCursor", Any),
                    unstableMask = painter.GetField("UnstableMaskPosition", BindingFlags.Public | BindingFlags.Static),

                    layerBody = layer.GetProperty("Body"),
                    layerVolume = layer.GetProperty("LayerRaymarchedVolume"),

                    inner = volume.GetProperty("InnerSphereRadius"),
                    outer = volume.GetProperty("OuterSphereRadius"),
                    planetRadius = volume.GetProperty("PlanetRadius"),

                    layerName = layer.GetProperty("Name"),
                    typeValue = painter.GetField("selectedCloudTypeValue", Any),
                    typeMap = painter.GetField(CloudTypeMode, Any),
                    volumeRenderer = volume.GetField("volumeMeshrenderer", Any),
                };

                // names[i] labels needed[i], so both arrays must keep the same order and length
                // when a member is added. Only members that every tool depends on belong here. The
                // cloud-type members, the mask, the shadow reset and the materials are optional
                // and only switch features off.
                string[] names = {
                    "GetObjectList", "Init", "PaintCurrentMode", "Unload",
                    "editingMode", "brushSize", "hardness", "opacity", "coverageValue", "cloudCoverage", "paintCursor",
                    "Body", "LayerRaymarchedVolume", "InnerSphereRadius", "OuterSphereRadius", "PlanetRadius"
                };
                object[] needed = {
                    bridge.listLayers, bridge.init, bridge.paint, bridge.unload,
                    bridge.editingMode, bridge.brushSize, bridge.hardness, bridge.opacity, bridge.coverageValue, bridge.coverage, bridge.cursor,
                    bridge.layerBody, bridge.layerVolume, bridge.inner, bridge.outer, bridge.planetRadius
                };
                string missing = string.Empty;
                // Each absent name is added after a space, so the message reads, for example, "it
                // has no Init Unload".
                for (int i = 0; i < needed.Length; i++)
                {
                    if (needed[i] == null)
                    {
                        missing += " " + names[i];
                    }
                }
                if (missing.Length > 0)
                {
                    // Listed plainly, because "does not behave as expected" left it to the player
                    // to find out what was wrong.
                    return Unknown("it has no" + missing);
                }

                ParameterInfo[] paintWith = bridge.paint.GetParameters();
                bridge.takesPreviewFlag = paintWith.Length == 3 && paintWith[2].ParameterType == typeof(bool);
                // The length test must come first. When the method takes neither two arguments nor
                // three ending in a bool, the || stops before paintWith[0] and paintWith[1] are
                // read, so a method with fewer arguments is never indexed past its end. Init must
                // take two because Open passes it the body name and the layer.
                if ((paintWith.Length != 2 && !bridge.takesPreviewFlag)
                    || paintWith[0].ParameterType != typeof(Vector3d)
                    || paintWith[1].ParameterType != typeof(double)
                    || bridge.init.GetParameters().Length != 2)
                {
                    return Unknown("its painting methods take different arguments");
                }

                Type mode = bridge.editingMode.FieldType;
                // These are the names PaintWith later hands to Enum.Parse, which would otherwise
                // throw on every stroke.
                if (!mode.IsEnum || !Enum.IsDefined(mode, CoverageMode) || !Enum.IsDefined(mode, CloudTypeMode))
                {
                    return Unknown("its painting modes are named differently");
                }

                bool canPaintType = bridge.layerName != null && bridge.typeValue != null
                    && bridge.typeMap != null && bridge.volumeRenderer != null;
                // The V5 layout is told apart only by this field's presence. Mushroom painting
                // needs both the cloud-type members and one of the two volume fields.
                bridge.IsV5 = layer.GetField("layerRaymarchedVolumeV5", Any) != null;
                bridge.SupportsMushroom = canPaintType
                    && (bridge.IsV5 || layer.GetField("layerRaymarchedVolume", Any) != null);

                bridge.resetShadows = volume.GetMethod("SetShadowCasterTextureParams", Any);
                if (bridge.resetShadows != null)
                {
                    ParameterInfo[] resetWith = bridge.resetShadows.GetParameters();
                    if (resetWith.Length != 2 || resetWith[1].ParameterType != typeof(bool))
                    {
                        bridge.resetShadows = null;
                    }
                }

                bridge.cloudMaterial = volume.GetProperty("RaymarchedCloudMaterial", Any);
                bridge.probeMaterial = volume.GetProperty("ReflectionProbeRaymarchedCloudMaterial", Any);
                bridge.mapMatrix = volume.GetProperty("CloudRotationMatrix", Any);
                return bridge;
            }

            // A surprising error must not take the stock tools down with it.
            catch (Exception ex)
            {
                // Any failure while reading the mod ends as null, the same as the mod being
                // absent.
                Debug.LogWarning("[ProjectPlutoClouds] Could not read the cloud mod: " + ex);
                return null;
            }
        }

        private static CloudPainterBridge Unknown(string reason)
        {
            Debug.Log("[ProjectPlutoClouds] This cloud painter is not one the add-on knows: " + reason + ".");
            return null;
        }

        internal List<object> LayersOf(string body)
        {
            List<object> found = new List<object>();
            // The list method is static, so it is invoked with no target. A result that is not
            // enumerable gives an empty list rather than an error.
            IEnumerable all = listLayers.Invoke(null, null) as IEnumerable;
            if (all == null)
            {
                return found;
            }
            foreach (object layer in all)
            {
                if (layer == null)
                {
                    continue;
                }
                // Body must hold a string or this cast throws. Layers with no volume are skipped,
                // so the volume ResetShadows reads for each listed layer is never null.
                if ((string)layerBody.GetValue(layer, null) != body)
                {
                    continue;
                }
                if (layerVolume.GetValue(layer, null) == null)
                {
                    continue;
                }
                found.Add(layer);
            }
            return found;
        }

        // Where the mod currently puts a layer's cloud shell.
        internal bool TryGetShell(object cloudsObject, out double innerRadius, out double outerRadius)
        {
            object volume = layerVolume.GetValue(cloudsObject, null);
            // The radii are read as boxed floats, so they must be unboxed as float before widening
            // to double. Both are lifted to at least the planet radius. With a planet of 600000,
            // inner 599000 and outer 605000, the shell becomes 600000 to 605000 and counts. With
            // both under 600000 they become equal and the result is false.
            double planet = (float)planetRadius.GetValue(volume, null);
            innerRadius = Math.Max(planet, (float)inner.GetValue(volume, null));
            outerRadius = Math.Max(planet, (float)outer.GetValue(volume, null));
            return outerRadius > innerRadius && innerRadius > 0.0;
        }

        // A null return means this layer is left alone.
        internal object Open(string body, object cloudsObject)
        {
            object painter = null;
            try
            {
                painter = Activator.CreateInstance(painterType);
                init.Invoke(painter, new object[] { body, cloudsObject });

                // The paint cursor Init leaves behind is cleaned up and dropped.
                object leftOver = cursor.GetValue(painter);
                if (leftOver != null)
                {
                    leftOver.GetType().GetMethod("Cleanup", Any).Invoke(leftOver, null);
                    cursor.SetValue(painter, null);
                }

                // A layer whose coverage map is not created is closed here, so its painter does
                // not stay loaded.
                if (!IsCreated(coverage.GetValue(painter)))
                {
                    Debug.Log("[ProjectPlutoClouds] Cloud layer '" + NameOf(cloudsObject) + "' has no coverage map that can be painted; it is left alone.");
                    Close(painter);
                    return null;
                }

                // Coverage strokes start with the soft edge. Paint sets it again on every stroke
                // because PaintType leaves it hard.
                hardness.SetValue(painter, SoftEdge);
                return painter;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ProjectPlutoClouds] Could not open a cloud layer: " + ex);
                if (painter != null)
                {
                    Close(painter);
                }
                return null;
            }
        }

        // True when cloud types can be painted and the layer holds a raymarched volume field.
        internal bool SupportsMushroom { get; private set; }

        // True for the mod's V5 volume layout, whose shadows are not reset here.
        internal bool IsV5 { get; private set; }

        // A RenderTexture is asked directly; any other map through its IsCreated property.
        private static bool IsCreated(object map)
        {
            if (map == null)
            {
                return false;
            }
            RenderTexture raw = map as RenderTexture;
            if (raw != null)
            {
                return raw.IsCreated();
            }
            // A map whose IsCreated is a method rather than a property counts as not created.
            PropertyInfo created = map.GetType().GetProperty("IsCreated");
            return created != null && (bool)created.GetValue(map, null);
        }

        internal bool HasTypeMap(object painter)
        {
            return IsCreated(typeMap.GetValue(painter));
        }

        internal void PaintType(object painter, Vector3d point, double sphereRadius, float radius, float value)
        {
            brushSize.SetValue(painter, radius);
            typeValue.SetValue(painter, value);
            // Entirely, and with no soft edge, so half a stroke never reads back as the other kind.
            opacity.SetValue(painter, 1f);
            hardness.SetValue(painter, HardEdge);
            PaintWith(painter, CloudTypeMode, point, sphereRadius);
        }

        internal void ShowType(object painter)
        {
            CopyToShown(typeMap.GetValue(painter));
        }

        // The rotation the mod applies to a layer's maps; false where the mod does not expose it
        // or the layer has no volume.
        internal bool TryGetMapMatrix(object cloudsObject, out Matrix4x4 matrix)
        {
            object volume = layerVolume.GetValue(cloudsObject, null);
            matrix = Matrix4x4.identity;
            if (volume == null || mapMatrix == null)
            {
                return false;
            }
            matrix = (Matrix4x4)mapMatrix.GetValue(volume, null);
            return true;
        }

        // A RenderTexture map is shown as it is; any other map shows its preview.
        internal RenderTexture ShownCoverage(object painter)
        {
            object map = coverage.GetValue(painter);
            RenderTexture direct = map as RenderTexture;
            // A null map returns null here too.
            if (direct != null || map == null)
            {
                return direct;
            }
            PropertyInfo preview = map.GetType().GetProperty("Preview", Any);
            return preview == null ? null : preview.GetValue(map, null) as RenderTexture;
        }

        internal string NameOf(object cloudsObject)
        {
            return layerName == null ? null : (string)layerName.GetValue(cloudsObject, null);
        }

        internal Renderer RendererOf(object cloudsObject)
        {
            object volume = layerVolume.GetValue(cloudsObject, null);
            return volume == null ? null : volumeRenderer.GetValue(volume) as Renderer;
        }

        // The layer's cloud material and its reflection-probe copy, each once.
        internal List<Material> MaterialsOf(object cloudsObject)
        {
            List<Material> found = new List<Material>();
            object volume = layerVolume.GetValue(cloudsObject, null);
            if (volume != null)
            {
                AddMaterial(found, cloudMaterial, volume);
                AddMaterial(found, probeMaterial, volume);
            }
            return found;
        }

        private static void AddMaterial(List<Material> list, PropertyInfo property, object volume)
        {
            if (property == null)
            {
                return;
            }
            Material material = property.GetValue(volume, null) as Material;
            // If both properties return the same material, it is listed once.
            if (material != null && !list.Contains(material))
            {
                list.Add(material);
            }
        }

        // Only a map that is not a plain RenderTexture has a committed state to copy to its preview,
        // by the mod's own method.
        private static void CopyToShown(object map)
        {
            if (map == null || map is RenderTexture)
            {
                return;
            }
            map.GetType().GetMethod("CopyCommittedToPreview").Invoke(map, null);
        }

        // Builds of the mod whose painting method takes a third flag are passed false for it.
        private void PaintWith(object painter, string mode, Vector3d point, double sphereRadius)
        {
            editingMode.SetValue(painter, Enum.Parse(editingMode.FieldType, mode));
            // On builds with the third flag, strokes always pass false.
            paint.Invoke(painter, takesPreviewFlag ? new object[] { point, sphereRadius, false } : new object[] { point, sphereRadius });
        }

        internal void Paint(object painter, Vector3d point, double sphereRadius, float radius, float value, float strength)
        {
            brushSize.SetValue(painter, radius);
            coverageValue.SetValue(painter, value);
            opacity.SetValue(painter, strength);
            hardness.SetValue(painter, SoftEdge);
            PaintWith(painter, CoverageMode, point, sphereRadius);
        }

        internal void Show(object painter)
        {
            CopyToShown(coverage.GetValue(painter));
        }

        // Writes the painter's static mask position, where the mod has one.
        internal void SetUnstableMask(Vector4 mask)
        {
            if (unstableMask != null)
            {
                unstableMask.SetValue(null, mask);
            }
        }

        internal void ResetShadows(string body)
        {
            // V5 layers are skipped. So are builds whose reset method was missing or had another
            // signature.
            if (IsV5 || resetShadows == null)
            {
                return;
            }
            try
            {
                foreach (object layer in LayersOf(body))
                {
                    // The arguments match the signature checked in Create: two parameters, the
                    // second a bool.
                    resetShadows.Invoke(layerVolume.GetValue(layer, null), new object[] { null, false });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ProjectPlutoClouds] Could not reset the cloud shadows: " + ex);
            }
        }

        internal void Close(object painter)
        {
            try
            {
                // Failures are logged and swallowed, so Open can call this from its catch without
                // a second exception escaping.
                unload.Invoke(painter, null);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ProjectPlutoClouds] Could not close a cloud layer: " + ex);
            }
        }
    }
}
