// Stand-in for the game's smaller part-side types: seats, EVA and clamp modules, explosions, action groups, drag cubes, resource ids and float curves.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// A crew seat inside a part.
public class InternalSeat
{
    public Part part;
}

// The module on a kerbal out on EVA.
public class KerbalEVA : PartModule
{
}

// The module on the game's own launch clamps.
public class LaunchClamp : PartModule
{
}

// Nothing is drawn: each explosion is logged.
public static class FXMonger
{
    public static void Explode(Part part, Vector3d position, float power)
    {
        string name = part != null && part.partInfo != null ? part.partInfo.name : "?";
        Debug.Log(string.Format(CultureInfo.InvariantCulture, "Explosion of {0} at ({1:0.0}, {2:0.0}, {3:0.0}), power {4:0.##}",
            name, position.x, position.y, position.z, power));
    }
}

[Flags]
public enum KSPActionGroup
{
    None = 0,
    SAS = 16
}

// Which of a vessel's action groups are on.
public class ActionGroupList
{
    KSPActionGroup on;

    public bool this[KSPActionGroup group]
    {
        get { return (on & group) == group && group != KSPActionGroup.None; }
    }

    public void SetGroup(KSPActionGroup group, bool active)
    {
        on = active ? on | group : on & ~group;
    }
}

// One drag shape of a part, and how much it counts in the blend.
public class DragCube
{
    public string Name;
    public float Weight;

    public DragCube(string name) { Name = name; }
}

// A part's drag cubes, by name with their weights.
public class DragCubeList
{
    public readonly List<DragCube> Cubes = new List<DragCube>();

    public void SetCubeWeight(string name, float weight)
    {
        foreach (DragCube cube in Cubes)
            if (cube.Name == name) cube.Weight = weight;
    }

    // The game recomputes the blended drag areas; no drag is flown in the stand-in, so there is nothing to recompute.
    public void ForceUpdate(bool weights, bool occlusion, bool resetProcTo) { }
}

public static class PartResourceLibrary
{
    // A resource's id is the hash of its name, everywhere in the stand-in.
    public static readonly int ElectricityHashcode = "ElectricCharge".GetHashCode();
}

// A curve through keys "time value". Between two keys it runs straight; outside
// the keys it holds the end values.
public class FloatCurve
{
    struct Key
    {
        public float Time, Value;
    }

    readonly List<Key> keys = new List<Key>();

    void Add(float time, float value)
    {
        int i = keys.FindIndex(k => k.Time > time);
        keys.Insert(i < 0 ? keys.Count : i, new Key { Time = time, Value = value });
    }

    // Reads every "key" value of the node, replacing the keys held.
    public void Load(ConfigNode node)
    {
        keys.Clear();
        foreach (string line in node.GetValues("key"))
        {
            string[] parts = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            float[] n = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                n[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            if (n.Length >= 2) Add(n[0], n[1]);
        }
    }

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        if (time <= keys[0].Time) return keys[0].Value;
        Key last = keys[keys.Count - 1];
        if (time >= last.Time) return last.Value;
        int i = 1;
        while (keys[i].Time < time) i++;
        Key a = keys[i - 1], b = keys[i];
        float t = (time - a.Time) / (b.Time - a.Time);
        return a.Value + (b.Value - a.Value) * t;
    }
}
