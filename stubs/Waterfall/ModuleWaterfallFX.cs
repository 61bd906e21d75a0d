// Stand-in for the plume mod's effect module (ModuleWaterfallFX) with its named controllers.
using System.Collections.Generic;

namespace Waterfall
{
    // One controller from the module's config:
    //   CONTROLLER { name = throttle  linkedTo = custom }
    // A "custom" controller holds what SetControllerValue gives it; a
    // "throttle" one follows the part's engine throttle every frame.
    public sealed class WaterfallController
    {
        public string name;
        public string linkedTo;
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
            {
                string linkedTo = c.GetValue("linkedTo");
                controllers.Add(new WaterfallController
                {
                    name = c.GetValue("name"),
                    linkedTo = string.IsNullOrEmpty(linkedTo) ? "custom" : linkedTo,
                });
            }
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

        void Update()
        {
            ModuleEngines engine = null;
            foreach (WaterfallController controller in controllers)
            {
                if (controller.linkedTo != "throttle") continue;
                if (engine == null) engine = part.FindModuleImplementing<ModuleEngines>();
                controller.value = engine != null && engine.EngineIgnited ? engine.currentThrottle : 0f;
            }
        }
    }
}
