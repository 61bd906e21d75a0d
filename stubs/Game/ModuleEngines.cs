// Stand-in for the game's ModuleEngines/ModuleEnginesFX: ignition, thrust from rating and throttle, propellant burn and flameout.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ModuleEngines : PartModule
{
    // A resource the engine burns, in the given share of its flow.
    public class Propellant
    {
        public string name;
        public float ratio = 1f;
    }

    [KSPField] public string engineID = "Engine";
    [KSPField] public string thrustVectorTransformName = "thrustTransform";
    [KSPField] public float maxThrust;
    [KSPField] public float minThrust;
    [KSPField] public float maxFuelFlow;
    [KSPField] public bool throttleLocked;
    [KSPField] public bool allowRestart = true;
    [KSPField] public bool allowShutdown = true;
    [KSPField] public float g = 9.80665f;
    [KSPField] public FloatCurve atmosphereCurve = new FloatCurve();

    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Thrust limiter", guiUnits = "%"),
     UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float thrustPercentage = 100f;

    [KSPField(isPersistant = true)] public bool EngineIgnited;
    [KSPField(isPersistant = true)] public bool engineShutdown;
    [KSPField(isPersistant = true)] public bool staged;
    [KSPField(guiActive = true, guiName = "Thrust", guiUnits = " kN", guiFormat = "F1")] public float finalThrust;
    [KSPField(isPersistant = true)] public bool flameout;

    public float currentThrottle;
    public List<Propellant> propellants = new List<Propellant>();
    public List<Transform> thrustTransforms = new List<Transform>();

    public override void OnLoad(ConfigNode node)
    {
        ConfigNode[] fuels = node.GetNodes("PROPELLANT");
        if (fuels.Length > 0) propellants.Clear();
        foreach (ConfigNode fuel in fuels)
        {
            Propellant p = new Propellant { name = fuel.GetValue("name") };
            fuel.TryGetValue("ratio", ref p.ratio);
            propellants.Add(p);
        }
        // Without a flow given, the flow that makes the rated thrust at the vacuum Isp.
        float isp = atmosphereCurve.Evaluate(0f);
        if (maxFuelFlow <= 0f && isp > 0f) maxFuelFlow = maxThrust / (isp * g);
    }

    public override void OnStart(StartState state)
    {
        thrustTransforms = new List<Transform>(part.FindModelTransforms(thrustVectorTransformName));
        RefreshEvents();
    }

    // Staging ignites the engine.
    public override void OnActive()
    {
        Activate();
    }

    public override string GetInfo()
    {
        string info = string.Format(CultureInfo.InvariantCulture, "Max thrust: {0:0.##} kN\nIsp: {1:0} s (vacuum), {2:0} s (sea level)",
            maxThrust, atmosphereCurve.Evaluate(0f), atmosphereCurve.Evaluate(1f));
        foreach (Propellant p in propellants) info += "\nPropellant: " + p.name;
        return info;
    }

    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public void Activate()
    {
        if (engineShutdown && !allowRestart) return;
        EngineIgnited = true;
        engineShutdown = false;
        staged = true;
        RefreshEvents();
    }

    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public void Shutdown()
    {
        if (!allowShutdown) return;
        EngineIgnited = false;
        engineShutdown = true;
        finalThrust = 0f;
        currentThrottle = 0f;
        RefreshEvents();
    }

    private void RefreshEvents()
    {
        Events["Activate"].active = !EngineIgnited && (allowRestart || !engineShutdown);
        Events["Shutdown"].active = EngineIgnited && allowShutdown;
    }

    public virtual void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
        if (!EngineIgnited)
        {
            currentThrottle = 0f;
            finalThrust = 0f;
            return;
        }
        currentThrottle = throttleLocked ? 1f : Mathf.Clamp01(vessel.ctrlState.mainThrottle);
        // Propellant is drawn at maxFuelFlow times the throttle, and thrustPercentage plays no
        // part in it, while in the game the thrust limiter lowers the flow along with the thrust:
        // with the limiter at 50 and full throttle, thrust is halved here but the flow stays full.
        flameout = !Burn(maxFuelFlow * currentThrottle * TimeWarp.fixedDeltaTime);
        // Thrust here is the rated thrust times the limiter and the throttle, whatever the air
        // pressure, and it is zero at zero throttle. In the game the fuel flow is fixed, so thrust
        // follows the Isp curve and falls as pressure rises, and an ignited engine still gives its
        // minThrust at zero throttle.
        finalThrust = flameout ? 0f : maxThrust * thrustPercentage / 100f * currentThrottle;
    }

    // Draws this much propellant mass (tonnes) in the propellants' shares; false when any of them runs short.
    private bool Burn(double tonnes)
    {
        if (tonnes <= 0d || propellants.Count == 0) return true;
        double massPerShare = 0d;
        foreach (Propellant p in propellants) massPerShare += p.ratio * PartResource.Density(p.name);
        if (massPerShare <= 0d) return true;
        bool fed = true;
        foreach (Propellant p in propellants)
        {
            double units = tonnes * p.ratio / massPerShare;
            if (part.RequestResource(p.name, units) < units * 0.999) fed = false;
        }
        return fed;
    }
}

public class ModuleEnginesFX : ModuleEngines
{
    [KSPField] public string powerEffectName = "";

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (string.IsNullOrEmpty(powerEffectName) || part == null) return;
        float rated = maxThrust * thrustPercentage / 100f;
        part.Effect(powerEffectName, rated > 0f ? finalThrust / rated : 0f);
    }
}
