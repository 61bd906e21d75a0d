// Stand-in for the game's part-module attributes (KSPField, KSPEvent, KSPAction) and their UI_* controls.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName = "";
    public string guiUnits = "";
    public string guiFormat = "";
    public string groupName = "";
    public string groupDisplayName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName = "";
    public string groupName = "";
    public string groupDisplayName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

[Flags]
public enum UI_Scene
{
    Flight = 1,
    Editor = 2,
    All = Flight | Editor
}

// The control a field shows in a part window; onFieldChanged runs after the player changes the field through it.
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public Callback<BaseField, object> onFieldChanged;
}

// What a field shows where it has no control of its own: its value, not changeable.
public class UI_Label : UI_Control
{
}

public class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement = 0.05f;
}

public class UI_Toggle : UI_Control
{
    public string enabledText = "True";
    public string disabledText = "False";
}
