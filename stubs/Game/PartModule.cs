// Stand-in for the game's PartModule: a part's behaviour, with its [KSPField]/[KSPEvent]/[KSPAction] members read by reflection.
using System;
using System.Reflection;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState
    {
        Editor = 1,
        PreLaunch = 2,
        Landed = 4,
        Flying = 16,
        Splashed = 32,
        SubOrbital = 64,
        Orbital = 128
    }

    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    public bool stagingEnabled = true;
    public BaseFieldList Fields;
    public BaseEventList Events;
    public BaseActionList Actions;

    public Vessel vessel => part != null ? part.vessel : null;

    public void Awake()
    {
        ReadMembers();
        OnAwake();
    }

    // Builds Fields, Events and Actions once, from the attributes of this module's class.
    internal void ReadMembers()
    {
        if (Fields != null) return;
        moduleName = GetType().Name;
        if (part == null) part = GetComponent<Part>();
        Fields = new BaseFieldList();
        Events = new BaseEventList();
        Actions = new BaseActionList();
        foreach (FieldInfo field in GetType().GetFields(Members))
        {
            KSPField attribute = field.GetCustomAttribute<KSPField>(true);
            if (attribute != null) Fields.Add(new BaseField(attribute, field));
        }
        foreach (MethodInfo method in GetType().GetMethods(Members))
        {
            KSPEvent e = method.GetCustomAttribute<KSPEvent>(true);
            if (e != null) Events.Add(new BaseEvent(e, method, this));
            KSPAction a = method.GetCustomAttribute<KSPAction>(true);
            if (a != null) Actions.Add(new BaseAction(a, method, this));
        }
    }

    // Sets the KSPField values named in a MODULE node, then lets the module read the rest.
    public void Load(ConfigNode node)
    {
        ReadMembers();
        foreach (BaseField field in Fields)
        {
            Type type = field.FieldInfo.FieldType;
            ConfigNode sub = node.GetNode(field.name);
            MethodInfo load = type.GetMethod("Load", new[] { typeof(ConfigNode) });
            if (sub != null && load != null)
            {
                // A field with its own Load (a curve) reads its node.
                object value = field.GetValue(this) ?? Activator.CreateInstance(type);
                load.Invoke(value, new object[] { sub });
                field.SetValue(value, this);
            }
            else if (node.HasValue(field.name))
            {
                field.Read(node.GetValue(field.name), this);
            }
        }
        if (node.HasValue("isEnabled")) bool.TryParse(node.GetValue("isEnabled"), out isEnabled);
        OnLoad(node);
    }

    // Writes the module's name and persistent fields into a MODULE node, then lets the module add its own.
    public void Save(ConfigNode node)
    {
        ReadMembers();
        node.AddValue("name", moduleName);
        node.AddValue("isEnabled", isEnabled);
        foreach (BaseField field in Fields)
            if (field.isPersistant) node.AddValue(field.name, field.GetValue(this));
        OnSave(node);
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnActive() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() { return ""; }
    public virtual bool IsStageable() { return false; }
}
