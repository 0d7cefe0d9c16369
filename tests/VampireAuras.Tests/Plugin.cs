/*
 * Checks the plugin's life cycle: a full load on a client through HostRun, a World posing as the
 * dedicated server, and an unload. The tests look at the log, the two config files and Harmony's
 * record of patch owners.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using ProjectM.UI;
using Xunit;

namespace VampireAuras.Tests;

public class PluginTests
{
    [Fact]
    public void LoadOnAClientWritesBothConfigFilesAndPatchesTheAbilityBar()
    {
        string dir = Directory.CreateTempSubdirectory("vampireauras").FullName;
        // One frame is enough for the plugin to load, write both config files and create all six
        // Auras.
        string output = HostRun.Run(dir, "frames 1\n");

        Assert.Contains("VampireAuras v1.0.0 loaded. Reload key: F10, edit mode: F9", output);
        Assert.Contains("6 of 6 Auras created.", output);
        string config = File.ReadAllText(Path.Combine(dir, "BepInEx/config/com.zenroVel.VampireAuras.cfg"));
        Assert.Contains("[2. Appearance]", config);
        Assert.Contains("GlobalScale = 0.7", config);
        Assert.Contains("EditModeInputDetour = true", config);
        string layout = File.ReadAllText(Path.Combine(dir, "BepInEx/config/com.zenroVel.VampireAuras.Layout.cfg"));
        Assert.Contains("[4.6 Slot: Ultimate (bar slot 7)]", layout);
        // Slot sections and positions go to the layout file, while idle opacity settings stay out
        // of it.
        Assert.Contains("This switch itself does nothing. = true", layout);
        Assert.Contains("PosX = 0.62", layout);
        Assert.DoesNotContain("IdleOpacity", layout);
    }

    [Fact]
    public void OnTheServerNothingIsBoundOrPatched()
    {
        using var world = new World(product: "VRisingServer");
        world.Game.Frames(2);

        Assert.Contains("VampireAuras is a client mod, skipping on server.", world.Log);
        Assert.False(File.Exists(world.ConfigPath));
        // Harmony's GetPatchInfo gives null for a method that was never patched, so the fallback
        // is an empty owner list.
        Assert.Empty(Harmony.GetPatchInfo(typeof(AbilityBarParentMapper).GetMethod("OnUpdate"))?.Owners ?? []);
        Assert.DoesNotContain("Auras created", world.Log);
    }

    [Fact]
    public void UnloadRemovesTheAurasAndUndoesEveryPatch()
    {
        // Not in a using block, because the World is disposed by hand only after the unload has
        // been checked.
        var world = new World();
        world.Game.Frames(2);
        Assert.NotNull(Harmony.GetPatchInfo(typeof(AbilityBarParentMapper).GetMethod("OnUpdate")));

        world.Plugin.Unload();
        world.Game.Frames(2);

        Assert.Contains("Auras removed (plugin unload).", world.Log);
        Assert.DoesNotContain(world.Game.Hud.GetComponentsInChildren<AbilityBarEntry>(true), e => e.name.StartsWith("VampireAura_"));
        // Every method Harmony still lists must have no patch owner left.
        foreach (MethodBase patched in Harmony.GetAllPatchedMethods())
            Assert.Empty(Harmony.GetPatchInfo(patched).Owners);
        world.Dispose();
    }
}
