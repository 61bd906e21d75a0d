// Stand-in for the game's BaseField/BaseEvent/BaseAction and their lists: a part module's fields, buttons and actions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

// A named group of fields and events in the part window.
public class BasePAWGroup
{
    public string name;
    public string displayName;

    // Every group shows open here, so whether it starts collapsed is not kept.
    public BasePAWGroup(string name, string displayName, bool startCollapsed)
    {
        this.name = name;
        this.displayName = displayName;
    }
}

// A [KSPField] of a module.
public class BaseField
{
    public readonly string name;
    public readonly FieldInfo FieldInfo;
    public string guiName;
    public string guiUnits;
    public string guiFormat;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public BasePAWGroup group;
    public UI_Control uiControlEditor;
    public UI_Control uiControlFlight;

    public BaseField(KSPField attribute, FieldInfo field)
    {
        name = field.Name;
        FieldInfo = field;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? field.Name : attribute.guiName;
        guiUnits = attribute.guiUnits;
        guiFormat = attribute.guiFormat;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        isPersistant = attribute.isPersistant;
        if (!string.IsNullOrEmpty(attribute.groupName))
            group = new BasePAWGroup(attribute.groupName, attribute.groupDisplayName, false);
        // The control for each scene: the field's UI_* control where its scene includes it, else a label.
        UI_Control control = (UI_Control)field.GetCustomAttribute(typeof(UI_Control), true);
        uiControlEditor = control != null && (control.scene & UI_Scene.Editor) != 0 ? control : new UI_Label();
        uiControlFlight = control != null && (control.scene & UI_Scene.Flight) != 0 ? control : new UI_Label();
    }

    public object GetValue(object target)
    {
        return FieldInfo.GetValue(target);
    }

    public void SetValue(object value, object target)
    {
        FieldInfo.SetValue(target, value);
    }

    // Sets the field from its text form; false when the text does not read as the field's type.
    public bool Read(string text, object target)
    {
        object value;
        if (!ConfigNode.Read(text, FieldInfo.FieldType, out value)) return false;
        FieldInfo.SetValue(target, value);
        return true;
    }

    // The value as the part window shows it.
    public string GuiString(object target)
    {
        object value = FieldInfo.GetValue(target);
        string text = value is IFormattable f && !string.IsNullOrEmpty(guiFormat)
            ? f.ToString(guiFormat, System.Globalization.CultureInfo.InvariantCulture)
            : ConfigNode.Write(value);
        return text + guiUnits;
    }
}

// A [KSPEvent]: a button in the part window.
public class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public BasePAWGroup group;
    private readonly Action invoke;

    public BaseEvent(KSPEvent attribute, MethodInfo method, object host)
    {
        name = method.Name;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? method.Name : attribute.guiName;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        if (!string.IsNullOrEmpty(attribute.groupName))
            group = new BasePAWGroup(attribute.groupName, attribute.groupDisplayName, false);
        invoke = (Action)Delegate.CreateDelegate(typeof(Action), host, method);
    }

    public void Invoke()
    {
        invoke();
    }
}

// What fired an action; the project's actions do not read it.
public class KSPActionParam { }

// A [KSPAction]: something an action group can fire.
public class BaseAction
{
    public readonly string name;
    public string guiName;
    private readonly Action<KSPActionParam> invoke;

    public BaseAction(KSPAction attribute, MethodInfo method, object host)
    {
        name = method.Name;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? method.Name : attribute.guiName;
        invoke = (Action<KSPActionParam>)Delegate.CreateDelegate(typeof(Action<KSPActionParam>), host, method);
    }

    public void Invoke(KSPActionParam param)
    {
        invoke(param);
    }
}

// A module's fields, events or actions, by order and by name (null when there is none of that name).
public class BaseList<T> : IEnumerable<T> where T : class
{
    private readonly List<T> items = new List<T>();
    private readonly Func<T, string> nameOf;

    protected BaseList(Func<T, string> nameOf)
    {
        this.nameOf = nameOf;
    }

    public T this[string name] => items.Find(i => nameOf(i) == name);

    public void Add(T item)
    {
        items.Add(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
        return items.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return items.GetEnumerator();
    }
}

public class BaseFieldList : BaseList<BaseField>
{
    public BaseFieldList() : base(f => f.name) { }
}

public class BaseEventList : BaseList<BaseEvent>
{
    public BaseEventList() : base(e => e.name) { }
}

public class BaseActionList : BaseList<BaseAction>
{
    public BaseActionList() : base(a => a.name) { }
}
