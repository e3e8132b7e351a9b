// Stand-in for the BepInEx mod loader's plugin base (BepInEx), which can't be had here.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID, Name;
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
}

public class PluginInfo
{
    public string Location;
}

public class BaseUnityPlugin : MonoBehaviour
{
    protected ManualLogSource Logger { get; }
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }

    /// <summary>
    /// Logger, Info and Config are ready before Awake, as the mod loader makes them.
    /// </summary>
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(meta.Name);
        Info = new PluginInfo { Location = GetType().Assembly.Location };
        Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
    }
}
