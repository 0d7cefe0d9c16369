using System;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using UnityEngine;

namespace VampireAuras.Patches;

/// <summary>
/// We attach to AbilityBarParentMapper, the UI object the game uses for its own ability bar:
/// every update drives the auras, and stopping it tears them down.
/// </summary>
[HarmonyPatch]
internal static class AbilityBarPatches
{
    /// <summary>
    /// This runs after the game's own update. Exceptions are caught and logged once per key so they
    /// never reach the game's update.
    /// </summary>
    [HarmonyPatch(typeof(AbilityBarParentMapper), "OnUpdate")]
    [HarmonyPostfix]
    private static void OnUpdatePostfix(AbilityBarParentMapper __instance)
    {
        try
        {
            AuraManager.OnAbilityBarUpdate(__instance);
        }
        catch (System.Exception ex)
        {
            AuraManager.LogExceptionOnce("OnUpdate", ex);
        }
    }

    /// <summary>
    /// Stopping the ability bar tears down every aura.
    /// </summary>
    [HarmonyPatch(typeof(AbilityBarParentMapper), "OnStopRunning")]
    [HarmonyPostfix]
    private static void OnStopRunningPostfix()
    {
        try
        {
            AuraManager.Teardown("left the world");
        }
        catch (System.Exception ex)
        {
            AuraManager.LogExceptionOnce("OnStopRunning", ex);
        }
    }
}

/// <summary>
/// Edit mode drag needs the real cursor: while it is active, every cursor request that goes
/// through ProjectM.CursorController.Set is turned into the default cursor.
/// </summary>
[HarmonyPatch]
internal static class EditModePatches
{
    [HarmonyPatch(typeof(CursorController), "Set")]
    [HarmonyPrefix]
    private static void CursorSetPrefix(ref CursorType __0)
    {
        if (EditMode.Active)
            __0 = CursorType.Default;
    }
}
