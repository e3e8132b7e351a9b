// Stand-in for BepInEx's logger (BepInEx.Logging): each line goes to the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public string SourceName;
    public ManualLogSource(string name) => SourceName = name;
    public void LogInfo(object msg) => Console.WriteLine($"[Info   :{SourceName}] {msg}");
    public void LogError(object msg) => Console.WriteLine($"[Error  :{SourceName}] {msg}");
}
