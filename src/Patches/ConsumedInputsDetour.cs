using HarmonyLib;
using ProjectM;

namespace VampireAuras.Patches;

/// <summary>
/// While the edit mode is active the game treats its input as consumed, the same way the inventory
/// window does, so dragging does not attack and the wheel does not zoom the camera.
/// </summary>
[HarmonyPatch]
internal static class ConsumedInputsDetour
{
    private static Harmony _harmony;

    /// <summary>Cleared at each edit mode start, so every edit session logs its first blocked input once.</summary>
    private static bool _logged;

    /// <summary>
    /// EditModeInputDetour is read once here, which is why its description says a change takes
    /// effect after a game restart.
    /// </summary>
    internal static void Apply()
    {
        if (_harmony != null || !AuraConfig.EditModeInputDetour.Value) return;
        _harmony = new Harmony(VampireAurasPlugin.PluginGUID + ".ConsumedInputs");
        _harmony.PatchAll(typeof(ConsumedInputsDetour));
    }

    internal static void Dispose()
    {
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    internal static void ResetLog() => _logged = false;

    [HarmonyPatch(typeof(GameInput), nameof(GameInput.UIConsumesInput))]
    [HarmonyPostfix]
    private static void UIConsumesInputPostfix(ref bool __result)
    {
        // An input the game's own windows already consume is left to them.
        if (!EditMode.Active || __result) return;
        __result = true;
        if (_logged) return;
        _logged = true;
        VampireAurasPlugin.Log.LogInfo("Edit mode: game input is blocked until the edit mode ends.");
    }
}
