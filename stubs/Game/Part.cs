// Stand-in for the game's Part: modules, resources, model, mass, heat, crew, tree of parts, decoupling and explosion.
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

public enum PartStates
{
    IDLE,
    ACTIVE,
    DEAD
}

// What the game knows of a part type: its config and the editor's text for each module.
public class AvailablePart
{
    public class ModuleInfo
    {
        public string moduleName;
        public string info;
    }

    public string name;
    public string title;
    public ConfigNode partConfig;
    public readonly List<ModuleInfo> moduleInfos = new List<ModuleInfo>();
}

public class PartModuleList : IEnumerable<PartModule>
{
    private readonly List<PartModule> modules = new List<PartModule>();

    public int Count => modules.Count;
    public PartModule this[int index] => modules[index];
    // The first module of that name, or null.
    public PartModule this[string name] => modules.Find(m => m != null && m.moduleName == name);

    public bool Contains(string name)
    {
        return this[name] != null;
    }

    public void Add(PartModule module)
    {
        modules.Add(module);
    }

    public IEnumerator<PartModule> GetEnumerator()
    {
        return modules.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return modules.GetEnumerator();
    }
}

public class Part : MonoBehaviour
{
    private static uint lastFlightID;

    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public DragCubeList DragCubes = new DragCubeList();
    public AvailablePart partInfo;
    public StackIcon stackIcon = new StackIcon();
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public PartStates State = PartStates.IDLE;
    public uint flightID;
    public int inverseStage;
    public float mass;
    public float prefabMass;
    public double temperature = 288.15;
    public float explosionPotential = 0.5f;
    public bool PermanentGroundContact;
    public Rigidbody rb;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public double crewRespawnTime;

    // The level last given to each named effect.
    public readonly Dictionary<string, float> effectLevels = new Dictionary<string, float>();
    // Kilowatts added this fixed frame, turned into temperature at its end.
    private double thermalFlux;

    public Rigidbody Rigidbody => rb;

    public void Awake()
    {
        flightID = ++lastFlightID;
    }

    // ---- Building a part from its PART node.

    // A part with its model, modules (KSPField values loaded), resources and editor info; the host starts the modules.
    public static Part Create(ConfigNode partNode)
    {
        string partName = partNode.GetValue("name") ?? "part";
        Part part = new GameObject(partName).AddComponent<Part>();
        part.partInfo = new AvailablePart { name = partName, title = partNode.GetValue("title") ?? partName, partConfig = partNode };
        partNode.TryGetValue("mass", ref part.prefabMass);
        partNode.TryGetValue("explosionPotential", ref part.explosionPotential);

        Transform model = new GameObject("model").transform;
        model.SetParent(part.transform, false);
        foreach (ConfigNode modelNode in partNode.GetNodes("MODEL"))
            BuildModel(model, modelNode.GetValue("model"));

        foreach (ConfigNode moduleNode in partNode.GetNodes("MODULE"))
            part.AddModule(moduleNode);
        foreach (ConfigNode resourceNode in partNode.GetNodes("RESOURCE"))
        {
            double amount = 0, maxAmount = 0;
            resourceNode.TryGetValue("amount", ref amount);
            resourceNode.TryGetValue("maxAmount", ref maxAmount);
            part.Resources.Add(resourceNode.GetValue("name"), amount, maxAmount);
        }
        foreach (PartModule module in part.Modules)
        {
            string info = module.GetInfo();
            if (!string.IsNullOrEmpty(info))
                part.partInfo.moduleInfos.Add(new AvailablePart.ModuleInfo { moduleName = module.moduleName, info = info });
        }
        part.UpdateMass();
        return part;
    }

    // Adds the named transforms of a placeholder model (PLACEHOLDER_MODEL node with that url) under the part's model.
    private static void BuildModel(Transform model, string url)
    {
        ConfigNode found = Array.Find(GameDatabase.Instance.GetConfigNodes("PLACEHOLDER_MODEL"), n => n.GetValue("url") == url);
        if (found == null)
        {
            Debug.LogWarning("[Part] No model at " + url);
            return;
        }
        List<Transform> made = new List<Transform>();
        // The game's emissive part shader, shared by the model's renderers.
        Material material = new Material(Shader.Register("KSP/Emissive/Diffuse", "_MainTex", "_Color", "_Emissive", "_EmissiveColor"));
        foreach (ConfigNode node in found.GetNodes("TRANSFORM"))
        {
            Transform t = new GameObject(node.GetValue("name")).transform;
            string parentName = node.GetValue("parent");
            // The parent is the latest transform made with that name.
            Transform parent = parentName != null ? made.FindLast(m => m.name == parentName) : null;
            t.SetParent(parent != null ? parent : model, false);
            Vector3 position = Vector3.zero;
            node.TryGetValue("position", ref position);
            t.localPosition = position;
            bool renderer = false;
            node.TryGetValue("renderer", ref renderer);
            if (renderer)
            {
                t.gameObject.AddComponent<MeshFilter>();
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            Vector3 collider = Vector3.zero;
            if (node.TryGetValue("collider", ref collider))
                t.gameObject.AddComponent<BoxCollider>().size = collider;
            made.Add(t);
        }
    }

    // Calls every module's OnStart, then every module's OnStartFinished, as the game does when a part starts.
    public void StartModules(PartModule.StartState state)
    {
        foreach (PartModule module in Modules) module.OnStart(state);
        foreach (PartModule module in Modules) module.OnStartFinished(state);
    }

    // ---- Modules.

    // Adds the module the node names, found in the loaded plug-ins or the game, and loads the node into it; null when no such class exists.
    public PartModule AddModule(ConfigNode node, bool forceAwake = false)
    {
        string moduleName = node.GetValue("name");
        Type type = FindModuleType(moduleName);
        if (type == null)
        {
            Debug.LogWarning("[Part] No part module class " + moduleName + " for " + name);
            return null;
        }
        PartModule module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        module.ReadMembers();
        Modules.Add(module);
        module.Load(node);
        return module;
    }

    private static Type FindModuleType(string moduleName)
    {
        List<Assembly> assemblies = AssemblyLoader.loadedAssemblies.ConvertAll(a => a.assembly);
        assemblies.Add(typeof(Part).Assembly);
        foreach (Assembly assembly in assemblies)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
                if (t != null && t.Name == moduleName && typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract)
                    return t;
        }
        return null;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule module in Modules)
            if (module is T found) return found;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (PartModule module in Modules)
            if (module is T t) found.Add(t);
        return found;
    }

    // ---- The model.

    private Transform ModelRoot
    {
        get
        {
            Transform model = transform.Find("model");
            return model != null ? model : transform;
        }
    }

    // Every transform under the model, depth first; other parts hung below are not searched.
    private IEnumerable<Transform> ModelTransforms()
    {
        Stack<Transform> open = new Stack<Transform>();
        open.Push(ModelRoot);
        while (open.Count > 0)
        {
            Transform t = open.Pop();
            yield return t;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform child = t.GetChild(i);
                if (child.GetComponent<Part>() == null) open.Push(child);
            }
        }
    }

    public Transform FindModelTransform(string childName)
    {
        foreach (Transform t in ModelTransforms())
            if (t.name == childName) return t;
        return null;
    }

    public Transform[] FindModelTransforms(string childName)
    {
        List<Transform> found = new List<Transform>();
        foreach (Transform t in ModelTransforms())
            if (t.name == childName) found.Add(t);
        return found.ToArray();
    }

    public T FindModelComponent<T>() where T : Component
    {
        foreach (Transform t in ModelTransforms())
        {
            T c = t.GetComponent<T>();
            if (c != null) return c;
        }
        return null;
    }

    // ---- Resources, mass, heat, effects.

    public double RequestResource(int resourceID, double demand)
    {
        foreach (Part p in FlowParts())
            foreach (PartResource r in p.Resources)
                if (r.resourceName.GetHashCode() == resourceID) return RequestResource(r.resourceName, demand);
        return 0d;
    }

    // Takes the amount from this part first, then from the rest of the vessel; a negative demand stores it. Returns what moved.
    public double RequestResource(string resourceName, double demand)
    {
        double left = demand;
        foreach (Part p in FlowParts())
        {
            PartResource r = p.Resources[resourceName];
            if (r == null) continue;
            double moved = left > 0 ? Math.Min(left, r.amount) : Math.Max(left, r.amount - r.maxAmount);
            r.amount -= moved;
            left -= moved;
            if (left == 0d) break;
        }
        return demand - left;
    }

    private IEnumerable<Part> FlowParts()
    {
        yield return this;
        if (vessel == null) yield break;
        foreach (Part p in vessel.parts.ToArray())
            if (p != this && p != null) yield return p;
    }

    // Dry mass: the config's mass plus what each mass-modifying module adds.
    public void UpdateMass()
    {
        float total = prefabMass;
        foreach (PartModule module in Modules)
            if (module is IPartMassModifier modifier) total += modifier.GetModuleMass(prefabMass, ModifierStagingSituation.CURRENT);
        mass = total;
    }

    public double ResourceMass
    {
        get
        {
            double total = 0d;
            foreach (PartResource r in Resources) total += r.mass;
            return total;
        }
    }

    // Kilowatts of heat into the part this fixed frame.
    public void AddThermalFlux(double kilowatts)
    {
        thermalFlux += kilowatts;
    }

    public void FixedUpdate()
    {
        // 800 kJ per tonne per kelvin, the game's standard heat capacity.
        double capacity = Math.Max(mass + ResourceMass, 0.01) * 800d;
        temperature += thermalFlux * TimeWarp.fixedDeltaTime / capacity;
        thermalFlux = 0d;
    }

    public void Effect(string effectName, float effectPower, int transformIndex = -1)
    {
        effectLevels[effectName] = effectPower;
    }

    // ---- Crew.

    public void AddCrewmember(ProtoCrewMember crew)
    {
        protoModuleCrew.Add(crew);
        crew.seat = new InternalSeat { part = this };
        if (vessel != null) vessel.CrewListSetDirty();
    }

    public void RemoveCrewmember(ProtoCrewMember crew)
    {
        if (!protoModuleCrew.Remove(crew)) return;
        crew.seat = null;
        if (vessel != null) vessel.CrewListSetDirty();
    }

    // ---- Staging, decoupling, death.

    // Staging this part: each enabled module that takes part in staging gets OnActive.
    public void activate()
    {
        State = PartStates.ACTIVE;
        foreach (PartModule module in Modules)
            if (module.isEnabled && module.stagingEnabled) module.OnActive();
    }

    // Splits this part and those below it off into a vessel of their own.
    public void decouple(float breakForce = 0f)
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent = null;
        Vessel from = vessel;
        if (from == null) return;
        Vessel.Create(partInfo != null ? partInfo.title : name, this, from);
        GameEvents.onVesselWasModified.Fire(from);
        GameEvents.onVesselPartCountChanged.Fire(from);
    }

    // Blows the part up: the parts below it fly off as vessels of their own, and a vessel left without parts dies.
    public void explode()
    {
        if (State == PartStates.DEAD) return;
        FXMonger.Explode(this, transform.position, explosionPotential);
        Die();
    }

    internal void Die()
    {
        if (State == PartStates.DEAD) return;
        MarkDead();
        foreach (Part child in children.ToArray()) child.decouple();
        if (parent != null) parent.children.Remove(this);
        parent = null;
        Vessel from = vessel;
        if (from != null)
        {
            from.parts.Remove(this);
            if (from.parts.Count == 0) from.Die();
            else
            {
                GameEvents.onVesselWasModified.Fire(from);
                GameEvents.onVesselPartCountChanged.Fire(from);
            }
        }
        Destroy(gameObject);
    }

    // Tells the game the part is going, then marks it dead with whoever is aboard.
    internal void MarkDead()
    {
        if (State == PartStates.DEAD) return;
        GameEvents.onPartWillDie.Fire(this);
        State = PartStates.DEAD;
        foreach (ProtoCrewMember c in protoModuleCrew) c.Die();
        if (vessel != null) vessel.CrewListSetDirty();
    }
}
