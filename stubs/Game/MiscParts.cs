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

public static class FXMonger
{
    public struct Explosion
    {
        public string PartName;
        public Vector3d Position;
        public float Power;
    }

    // Every explosion shown so far, for the host to list.
    public static readonly List<Explosion> Explosions = new List<Explosion>();

    public static void Explode(Part part, Vector3d position, float power)
    {
        string name = part != null && part.partInfo != null ? part.partInfo.name : "?";
        Explosions.Add(new Explosion { PartName = name, Position = position, Power = power });
        Debug.Log(string.Format(CultureInfo.InvariantCulture, "Explosion of {0} at ({1:0.0}, {2:0.0}, {3:0.0}), power {4:0.##}",
            name, position.x, position.y, position.z, power));
    }
}

[Flags]
public enum KSPActionGroup
{
    None = 0,
    Stage = 1,
    Gear = 2,
    Light = 4,
    RCS = 8,
    SAS = 16,
    Brakes = 32,
    Abort = 64,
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

// One drag shape of a part: the area it presents along +x, -x, +y, -y, +z, -z,
// and how much it counts in the blend.
public class DragCube
{
    public string Name;
    public float Weight;
    public float[] Area = new float[6];

    public DragCube(string name) { Name = name; }
}

// A part's drag cubes; the blended area is the weighted mean of the cubes' areas.
public class DragCubeList
{
    public readonly List<DragCube> Cubes = new List<DragCube>();
    public readonly float[] AreaOccluded = new float[6];

    public void SetCubeWeight(string name, float weight)
    {
        foreach (DragCube cube in Cubes)
            if (cube.Name == name) cube.Weight = weight;
    }

    public void ForceUpdate(bool weights, bool occlusion, bool resetProcTo)
    {
        float total = 0f;
        foreach (DragCube cube in Cubes) total += cube.Weight;
        for (int i = 0; i < 6; i++)
        {
            float area = 0f;
            foreach (DragCube cube in Cubes) area += cube.Weight * cube.Area[i];
            AreaOccluded[i] = total > 0f ? area / total : 0f;
        }
    }
}

public static class PartResourceLibrary
{
    // A resource's id is the hash of its name, everywhere in the stand-in.
    public static readonly int ElectricityHashcode = "ElectricCharge".GetHashCode();
}

// A curve through keys "time value [inTangent outTangent]". Between two keys it
// runs straight, or as a Hermite spline where both keys give tangents; outside
// the keys it holds the end values.
public class FloatCurve
{
    struct Key
    {
        public float Time, Value, InTangent, OutTangent;
        public bool Tangents;
    }

    readonly List<Key> keys = new List<Key>();

    void Add(float time, float value)
    {
        Insert(new Key { Time = time, Value = value });
    }

    void Add(float time, float value, float inTangent, float outTangent)
    {
        Insert(new Key { Time = time, Value = value, InTangent = inTangent, OutTangent = outTangent, Tangents = true });
    }

    void Insert(Key key)
    {
        int i = keys.FindIndex(k => k.Time > key.Time);
        keys.Insert(i < 0 ? keys.Count : i, key);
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
            if (n.Length >= 4) Add(n[0], n[1], n[2], n[3]);
            else if (n.Length >= 2) Add(n[0], n[1]);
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
        float span = b.Time - a.Time;
        float t = (time - a.Time) / span;
        if (!a.Tangents || !b.Tangents) return a.Value + (b.Value - a.Value) * t;
        float t2 = t * t, t3 = t2 * t;
        return (2f * t3 - 3f * t2 + 1f) * a.Value + (t3 - 2f * t2 + t) * span * a.OutTangent
            + (-2f * t3 + 3f * t2) * b.Value + (t3 - t2) * span * b.InTangent;
    }
}
