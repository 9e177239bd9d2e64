// Stand-in for KSP's ConfigNode in its text format (NAME { key = value }); written from how src/ uses it,
// not KSP's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public ConfigNode AddNode(string nodeName)
    {
        var n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }

    public void AddValue(string key, object value)
        => values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public bool TryGetValue(string key, ref bool value)
    {
        if (!bool.TryParse(GetValue(key)?.Trim(), out bool v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref int value)
    {
        if (!int.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref float value)
    {
        if (!float.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return false;
        value = v;
        return true;
    }

    /// <summary>Writes this node's values and child nodes (not the node itself) to a file.</summary>
    public bool Save(string path)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (var kv in values) sb.Append(pad).Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(pad).Append("}\n");
        }
    }

    public static ConfigNode Load(string path) => Parse(File.ReadAllText(path));

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int eq = head.IndexOf('=');
                    if (eq >= 0) stack.Peek().values.Add(new KeyValuePair<string, string>(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim()));
                    else pendingName = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{') { stack.Push(stack.Peek().AddNode(pendingName ?? "")); pendingName = null; }
                else if (stack.Count > 1) stack.Pop();
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }
}
