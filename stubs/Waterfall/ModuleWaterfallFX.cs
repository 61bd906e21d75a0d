// Stand-in for the plume mod's effect module (ModuleWaterfallFX) with its named controllers.
using System.Collections.Generic;

namespace Waterfall
{
    // One controller from the module's config:
    //   CONTROLLER { name = throttle  linkedTo = custom }
    // It holds what SetControllerValue gives it, as a "custom" controller does.
    public sealed class WaterfallController
    {
        public string name;
        public float value;
    }

    public class ModuleWaterfallFX : PartModule
    {
        [KSPField]
        public string moduleID = "";

        readonly List<WaterfallController> controllers = new List<WaterfallController>();

        // The config's controllers; a saved module node has none and leaves them as they are.
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            ConfigNode[] found = node.GetNodes("CONTROLLER");
            if (found.Length == 0) return;
            controllers.Clear();
            foreach (ConfigNode c in found)
                controllers.Add(new WaterfallController { name = c.GetValue("name") });
        }

        WaterfallController Find(string name)
        {
            return controllers.Find(c => c.name == name);
        }

        // The controller's current values, or null when the config has no such controller.
        public float[] GetControllerValues(string name)
        {
            WaterfallController controller = Find(name);
            return controller == null ? null : new[] { controller.value };
        }

        public void SetControllerValue(string name, float value)
        {
            WaterfallController controller = Find(name);
            if (controller != null) controller.value = value;
        }
    }
}
