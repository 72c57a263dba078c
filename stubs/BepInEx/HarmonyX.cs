// Stands in for HarmonyX's Harmony.PatchAll(Type), handed on to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyX
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
