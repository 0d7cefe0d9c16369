using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace VampireAuras;

/// <summary>
/// VampireAuras - HUD auras on the ability bar slots.
///
/// Client-side mod: binds the configuration, initialises the aura manager and applies the
/// ability bar and edit mode patches.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class VampireAurasPlugin : BasePlugin
{
    public const string PluginGUID = "com.zenroVel.VampireAuras";
    public const string PluginName = "VampireAuras";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log;

    private Harmony _harmony;

    // Client mod: never run inside the dedicated server process.
    private bool _skippedOnServer;

    public override void Load()
    {
        Log = base.Log;

        // The server process is detected by product name, and loading stops before config binding,
        // manager init or patching, so nothing runs on a dedicated server.
        if (Application.productName == "VRisingServer")
        {
            _skippedOnServer = true;
            Log.LogInfo($"{PluginName} is a client mod, skipping on server.");
            return;
        }

        // Binding must come first: the log line below reads ReloadKey and EditModeKey from the
        // bound entries.
        AuraConfig.Bind(Config);
        AuraManager.Init();

        _harmony = new Harmony(PluginGUID);
        _harmony.PatchAll(typeof(Patches.AbilityBarPatches));
        _harmony.PatchAll(typeof(Patches.EditModePatches));

        Patches.ConsumedInputsDetour.Apply();

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Reload key: {AuraConfig.ReloadKey}, edit mode: {AuraConfig.EditModeKey}");
    }

    public override bool Unload()
    {
        // A server-skipped load created nothing, so there is nothing to tear down or unpatch.
        if (_skippedOnServer) return true;

        AuraManager.Teardown("plugin unload");
        Patches.ConsumedInputsDetour.Dispose();
        _harmony?.UnpatchSelf();
        return true;
    }
}
