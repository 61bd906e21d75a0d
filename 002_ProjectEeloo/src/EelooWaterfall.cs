using System;
using System.Reflection;
using UnityEngine;
namespace ProjectEeloo
{
    /// <summary>
    /// <i>Waterfall</i>'s plume module, looked up at runtime.
    ///
    /// The module is found on the part by its module name and driven
    /// through reflection, so the plugin does not depend on Waterfall and
    /// the feature switches itself off cleanly when it is absent.
    /// </summary>
    public static class EelooWaterfall
    {
        const string ModuleName = "ModuleWaterfallFX";
        const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// The controller link for a plume on this part, or null when Waterfall
        /// is absent or declines it.
        /// </summary>
        /// <param name="part">The part the plume is on.</param>
        /// <param name="moduleID">The <c>ModuleWaterfallFX</c> to drive, by its <c>moduleID</c>.</param>
        /// <param name="controller">The controller to set, <c>"THR-FX"</c> for throttle.</param>
        public static EelooPlumeLink Find (Part part, string moduleID, string controller)
        {
            if (part == null || string.IsNullOrEmpty (moduleID) || string.IsNullOrEmpty (controller))
                return null;
            for (int i = 0; i < part.Modules.Count; i++) {
                PartModule candidate = part.Modules [i];
                // Matched by module name rather than type, so there is no compile-time reference
                // to Waterfall.
                if (candidate == null || candidate.moduleName != ModuleName)
                    continue;
                try {
                    Type type = candidate.GetType ();
                    FieldInfo id = type.GetField ("moduleID", Public);
                    // A part can carry several plume modules, so the moduleID must match.
                    if (id == null || !string.Equals (id.GetValue (candidate) as string, moduleID))
                        continue;

                    Func<string, float[]> read = EelooPlumeLink.Reader (candidate);
                    // Only the exact (string, float) overload is accepted.
                    MethodInfo set = type.GetMethod ("SetControllerValue", Public, null,
                        new[] { typeof (string), typeof (float) }, null);
                    if (read == null || set == null) {
                        Debug.LogWarning ("[ProjectPluto] This Waterfall version has no controller methods the plugin knows; the ramjet plume will not follow thrust.");
                        return null;
                    }
                    // Bound once as a delegate, so setting the controller later needs no
                    // reflection.
                    return new EelooPlumeLink (controller, read,
                        (Action<string, float>)Delegate.CreateDelegate (typeof (Action<string, float>), candidate, set));
                } catch (Exception e) {
                    Debug.LogWarning (string.Format ("[ProjectPluto] Could not link the Waterfall plume: {0}", e.Message));
                    return null;
                }
            }
            // No Waterfall module with that id on the part.
            return null;
        }
    }
}
