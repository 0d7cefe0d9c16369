// Stand-in for the two HarmonyX calls that Lib.Harmony lacks; both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXShim
    {
        /// <summary>Applies the patches of one [HarmonyPatch] class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
