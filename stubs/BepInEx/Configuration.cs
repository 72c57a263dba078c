// Stands in for BepInEx.Configuration: settings kept in a .cfg file, saved on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string, string), string> _saved = new();
    private readonly List<(string Section, string Key, string Description, Func<string> Text)> _entries = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
            else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        T value = defaultValue;
        // Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        // the entry already bound.
        if (_saved.TryGetValue((section, key), out var text))
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch { }
        var entry = new ConfigEntry<T>(this, value);
        _entries.Add((section, key, description, () => Format(entry.Value)));
        Save();
        return entry;
    }

    private static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

    internal void Save()
    {
        var sb = new StringBuilder();
        var bound = _entries.Select(e => (e.Section, e.Key)).ToHashSet();
        var all = _entries.Select(e => (e.Section, e.Key, e.Description, Text: e.Text()))
            .Concat(_saved.Where(s => !bound.Contains(s.Key)).Select(s => (Section: s.Key.Item1, Key: s.Key.Item2, Description: (string)null, Text: s.Value)));
        foreach (var group in all.GroupBy(e => e.Section))
        {
            sb.Append('[').Append(group.Key).Append("]\n\n");
            foreach (var e in group)
            {
                if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, sb.ToString());
    }
}

public sealed class ConfigEntry<T>
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

    public T Value
    {
        get => _value;
        set { _value = value; _file.Save(); }
    }
}
