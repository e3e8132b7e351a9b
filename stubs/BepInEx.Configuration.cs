// Stand-in for BepInEx's config file (BepInEx.Configuration): reads `Key = value` lines under
// `[Section]`; a missing file or key gives the default.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration;

public class ConfigEntry<T>
{
    public T Value;
}

public class ConfigFile
{
    private readonly Dictionary<string, string> values = new();

    public ConfigFile(string path)
    {
        if (!File.Exists(path)) return;
        var section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
            else if (line.IndexOf('=') is var i and > 0 && !line.StartsWith("#"))
                values[section + "\n" + line[..i].Trim()] = line[(i + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new() { Value = values.TryGetValue(section + "\n" + key, out var v) ? (T)Convert.ChangeType(v, typeof(T)) : defaultValue };
}
