/*
 * Gathers every ungrouped field and event of the part's modules from other namespaces into one
 * shared settings group when the part starts, so this mod's own modules stay outside it. Engine
 * modules whose engineID matches ramjetEngineID also have their thrust limiter hidden in both
 * flight and editor.
 */
namespace ProjectEeloo
{
    /// Collects the ungrouped fields and events of the part's other modules under one
    /// "Stock part settings" group, and hides the thrust limiter of the ramjet engine.
    public sealed class ModuleEelooMenu : PartModule
    {
        [KSPField]
        public string ramjetEngineID = "Ramjet";

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            ModuleEngines engine = null;
            foreach (var module in part.Modules)
            {
                if (module == null || module.GetType().Namespace == typeof(ModuleEelooMenu).Namespace)
                    continue;

                // A group that exists but has an empty name counts as ungrouped, the same as a
                // null one.
                foreach (BaseField field in module.Fields)
                    if (field.group == null || string.IsNullOrEmpty(field.group.name))
                        field.group = StockGroup;

                foreach (BaseEvent e in module.Events)
                    if (e.group == null || string.IsNullOrEmpty(e.group.name))
                        e.group = StockGroup;

                if (module is ModuleEngines) engine = (ModuleEngines)module;
                // The test runs for each module as it is seen, so every matching engine module on
                // the part is handled.
                if (module is ModuleEngines && engine.engineID == ramjetEngineID)
                {
                    BaseField thrustPercentage = engine.Fields["thrustPercentage"];
                    if (thrustPercentage != null)
                        thrustPercentage.guiActive = thrustPercentage.guiActiveEditor = false;
                }
            }
        }

        static readonly BasePAWGroup StockGroup = new BasePAWGroup("plutoStock", "Stock part settings", true);
    }
}
