/*
 * Sets up logging, the plugin folder and one config switch per monster when the plugin loads, then
 * patches EnemyAI.Start so that each enemy is dressed after it starts.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ChristmasMonsters;

[BepInPlugin("dorrato.lethalchristmas.monsters", "Its A Very Lethal Christmas - Monsters", "1.1.0")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static string Dir;
    internal static readonly Dictionary<string, bool> Enabled = new();

    private void Awake()
    {
        Log = Logger;
        // Monster files and textures are read from the folder holding the plugin assembly.
        Dir = System.IO.Path.GetDirectoryName(Info.Location);
        foreach (var kv in Monsters.Names)
            Enabled[kv.Key] = Config.Bind("Christmas monsters", kv.Value, true, $"Dress the {kv.Value} for Christmas.").Value;
        new Harmony("dorrato.lethalchristmas.monsters").PatchAll(typeof(Patches));
        Log.LogInfo($"Christmas Monsters loaded from {Dir}");
    }
}

internal static class Patches
{
    [HarmonyPatch(typeof(EnemyAI), "Start"), HarmonyPostfix]
    private static void AfterStart(EnemyAI __instance)
    {
        // Any exception is logged rather than rethrown, so the enemy's own Start is unaffected.
        try { Dresser.Dress(__instance); }
        catch (System.Exception e) { Plugin.Log.LogError($"Dressing {__instance?.name} failed: {e}"); }
    }
}
