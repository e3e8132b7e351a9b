// Stand-in for the one member of HarmonyX (the Harmony fork the mod loader ships, not served here)
// that the plugin calls; the real Lib.Harmony does the patching.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
