// Stand-in for the game's ConfigNode: the cfg syntax (`NAME { key = value }`, // comments), parsed and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public void AddValue(string valueName, object value)
    {
        values.Add(new Value(valueName, Write(value)));
    }

    public bool HasValue(string valueName)
    {
        return values.Exists(v => v.name == valueName);
    }

    // The first value of that name, or null.
    public string GetValue(string valueName)
    {
        Value found = values.Find(v => v.name == valueName);
        return found != null ? found.value : null;
    }

    public string[] GetValues(string valueName)
    {
        return values.FindAll(v => v.name == valueName).ConvertAll(v => v.value).ToArray();
    }

    public ConfigNode GetNode(string nodeName)
    {
        return nodes.Find(n => n.name == nodeName);
    }

    public ConfigNode[] GetNodes(string nodeName)
    {
        return nodes.FindAll(n => n.name == nodeName).ToArray();
    }

    public ConfigNode[] GetNodes()
    {
        return nodes.ToArray();
    }

    // Sets the first value of that name; adds it when missing only if asked to.
    public bool SetValue(string valueName, string value, bool createIfNotFound = false)
    {
        Value found = values.Find(v => v.name == valueName);
        if (found != null)
        {
            found.value = value;
            return true;
        }
        if (!createIfNotFound) return false;
        values.Add(new Value(valueName, value));
        return true;
    }

    /// <summary>
    /// Only bool, float, double, Vector3, Vector3d and Quaternion have TryGetValue overloads in
    /// this stub, while the game's ConfigNode also reads int, string and other types through
    /// TryGetValue.
    /// </summary>
    public bool TryGetValue(string valueName, ref bool value)
    {
        return TryRead(valueName, ref value);
    }

    public bool TryGetValue(string valueName, ref float value)
    {
        return TryRead(valueName, ref value);
    }

    public bool TryGetValue(string valueName, ref double value)
    {
        return TryRead(valueName, ref value);
    }

    public bool TryGetValue(string valueName, ref Vector3 value)
    {
        return TryRead(valueName, ref value);
    }

    public bool TryGetValue(string valueName, ref Vector3d value)
    {
        return TryRead(valueName, ref value);
    }

    public bool TryGetValue(string valueName, ref Quaternion value)
    {
        return TryRead(valueName, ref value);
    }

    private bool TryRead<T>(string valueName, ref T value)
    {
        object parsed;
        if (!Read(GetValue(valueName), typeof(T), out parsed)) return false;
        value = (T)parsed;
        return true;
    }

    // ---- Reading and writing cfg text.

    // A file's top-level values and nodes, under a node named "root"; null when the file is missing.
    public static ConfigNode Load(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        // Text since the last line break or brace: a value, or the name of a node whose brace follows.
        StringBuilder pending = new StringBuilder();
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r", "").Split('\n'))
        {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? rawLine.Substring(0, comment) : rawLine;
            foreach (char c in line)
            {
                if (c == '{')
                {
                    string head = pending.ToString().Trim();
                    ConfigNode node = new ConfigNode(head.Length > 0 ? head : pendingName ?? "");
                    open.Peek().nodes.Add(node);
                    open.Push(node);
                    pending.Clear();
                    pendingName = null;
                }
                else if (c == '}')
                {
                    AddLine(open.Peek(), pending.ToString());
                    pending.Clear();
                    pendingName = null;
                    if (open.Count > 1) open.Pop();
                }
                else
                {
                    pending.Append(c);
                }
            }
            string rest = pending.ToString().Trim();
            if (rest.Contains("="))
            {
                AddLine(open.Peek(), rest);
                pendingName = null;
            }
            else if (rest.Length > 0)
            {
                pendingName = rest;
            }
            pending.Clear();
        }
        return root;
    }

    private static void AddLine(ConfigNode node, string line)
    {
        int eq = line.IndexOf('=');
        if (eq < 0) return;
        node.values.Add(new Value(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
    }

    public override string ToString()
    {
        StringBuilder text = new StringBuilder();
        WriteNode(text, 0);
        return text.ToString();
    }

    private void WriteNode(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        text.Append(indent).Append(name).Append('\n');
        text.Append(indent).Append("{\n");
        WriteBody(text, depth + 1);
        text.Append(indent).Append("}\n");
    }

    private void WriteBody(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.WriteNode(text, depth);
    }

    // ---- Values as text, shared with the part modules' fields.

    internal static string Write(object value)
    {
        switch (value)
        {
            case null: return "";
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case Vector3 v: return string.Join(",", Write(v.x), Write(v.y), Write(v.z));
            case Vector3d v: return string.Join(",", Write(v.x), Write(v.y), Write(v.z));
            case Quaternion q: return string.Join(",", Write(q.x), Write(q.y), Write(q.z), Write(q.w));
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }

    internal static bool Read(string text, Type type, out object value)
    {
        value = null;
        if (text == null) return false;
        text = text.Trim();
        NumberStyles number = NumberStyles.Float;
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (type == typeof(string)) { value = text; return true; }
        if (type == typeof(bool))
        {
            bool b;
            if (!bool.TryParse(text, out b)) return false;
            value = b;
            return true;
        }
        if (type.IsEnum)
        {
            try { value = Enum.Parse(type, text, true); return true; }
            catch (ArgumentException) { return false; }
        }
        if (type == typeof(Vector3) || type == typeof(Vector3d) || type == typeof(Quaternion))
        {
            string[] parts = text.Split(',');
            double[] d = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), number, inv, out d[i])) return false;
            if (type == typeof(Quaternion))
            {
                if (d.Length != 4) return false;
                value = new Quaternion((float)d[0], (float)d[1], (float)d[2], (float)d[3]);
                return true;
            }
            if (d.Length != 3) return false;
            value = type == typeof(Vector3) ? (object)new Vector3((float)d[0], (float)d[1], (float)d[2]) : new Vector3d(d[0], d[1], d[2]);
            return true;
        }
        if (type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(float) || type == typeof(double))
        {
            double d;
            if (!double.TryParse(text, number, inv, out d)) return false;
            value = Convert.ChangeType(d, type, inv);
            return true;
        }
        return false;
    }
}
