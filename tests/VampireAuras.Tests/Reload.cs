/*
 * Tests how the mod's two setting files are re-read, both by pressing F10 and by live reload when
 * the main config's write time changes. Each test builds a World from a config text, runs frames,
 * edits files on disk and then checks the log, the aura objects and the setting values. The layout
 * file is edited at its own path beside the main config.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Plays = FMOD.Studio.System;

namespace VampireAuras.Tests;

public class ReloadTests
{
    /// <summary>
    /// The layout file sits in the BepInEx config folder, apart from world.ConfigPath, so reloads
    /// can treat the two files differently.
    /// </summary>
    private static string LayoutPath => Path.Combine(BepInEx.Paths.ConfigPath, AuraConfig.LayoutFileName);

    /// <summary>Edits a file from outside, as a text editor saves it, with a write time of its own.</summary>
    private static void Edit(string path, string from, string to, int seconds = 10)
    {
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
        // The write time is pushed ahead by the given seconds, so two edits made in the same real
        // second still carry different times.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(seconds));
    }

    /// <summary>
    /// Counts non-overlapping hits, since splitting on the text gives one more piece than there are
    /// hits: "a x b x" splits into three pieces, so the count is 2.
    /// </summary>
    private static int Count(string log, string text) => log.Split(text).Length - 1;

    [Fact]
    public void TheReloadKeyAppliesBothFilesAndPreviewsOnlyChangedSounds()
    {
        // LiveReload is off, so only the F10 key can reload here.
        using var world = new World("[1. General]\nLiveReload = false\n");
        world.Game.Frames(1);
        // Clears the recorded sounds, so the assertion below sees only sounds played by the
        // reload.
        Plays.Plays.Clear();
        Edit(world.ConfigPath, "GlobalScale = 0.7", "GlobalScale = 1.5");
        Edit(world.ConfigPath, "Weapon2Volume = 1", "Weapon2Volume = 0.5");
        Edit(LayoutPath, "PosX = 0.38\n", "PosX = 0.1\n");

        world.Press(KeyCode.F10);
        world.Game.Frame();

        Assert.Contains("Config reloaded.", world.Log);
        Assert.Equal("(192.0, 410.4, 0.0)", world.Aura("Weapon1").transform.position.ToString());
        Assert.Equal(1.5f, world.Aura("Spell1").transform.localScale.x, 3);
        Assert.Equal(new[] { ("event:/UI/Generic/UI_Generic_Important_Select", 0.2f) }, Plays.Plays);
        Assert.Contains("Ready sound preview (Weapon2): Default", world.Log);
        // Only Weapon2's volume changed, so exactly one preview is expected.
        Assert.Equal(1, Count(world.Log, "Ready sound preview"));
        Assert.True(AuraConfig.File.SaveOnConfigSet);
    }

    [Fact]
    public void TheReloadKeyWorksWhileDisabledAndLeavesTheLayoutAloneWhileEditing()
    {
        using var world = new World("[1. General]\nLiveReload = false\n");
        world.Game.Frames(1);
        Edit(world.ConfigPath, "Enabled = true", "Enabled = false");
        world.Press(KeyCode.F10);
        Assert.Null(world.Aura("Weapon1"));
        Edit(world.ConfigPath, "Enabled = false", "Enabled = true");
        world.Press(KeyCode.F10);
        Assert.NotNull(world.Aura("Weapon1"));

        // F9 turns on the edit mode, which the log text below names.
        world.Press(KeyCode.F9);
        Edit(LayoutPath, "PosX = 0.38\n", "PosX = 0.1\n");
        world.Press(KeyCode.F10);
        Assert.Contains("Config reloaded. The layout file is not re-read while the edit mode is active.", world.Log);
        Assert.Equal(0.38f, AuraConfig.Slots[0].PosX.Value);
    }

    [Fact]
    public void AnEditOnDiskIsLiveReloadedOnceTwoPollsSeeTheSameTime()
    {
        using var world = new World();
        world.Game.Frames(40);
        Edit(world.ConfigPath, "GlobalScale = 0.7", "GlobalScale = 1.2", 10);
        world.Game.Frames(20);
        // The second edit lands before the first one is applied, so only its value is loaded, and
        // only once.
        Edit(world.ConfigPath, "GlobalScale = 1.2", "GlobalScale = 1.5", 20);
        world.Game.Frames(20);
        Assert.DoesNotContain("reloaded (LiveReload)", world.Log);

        world.Game.Frames(61);
        Assert.Equal(1, Count(world.Log, "Config file changed, reloaded (LiveReload)."));
        Assert.Equal(1.5f, AuraConfig.GlobalScale.Value);
    }

    [Fact]
    public void LiveReloadIgnoresTheLayoutFileAMissingFileAndItsOwnSwitch()
    {
        using var world = new World();
        world.Game.Frames(40);
        Edit(LayoutPath, "PosX = 0.38\n", "PosX = 0.1\n");
        world.Game.Frames(70);
        File.Delete(world.ConfigPath);
        world.Game.Frames(70);
        // Set in code after the missing-file stretch, so the later edit must be ignored because of
        // this switch.
        AuraConfig.LiveReload.Value = false;
        Edit(world.ConfigPath, "GlobalScale = 0.7", "GlobalScale = 1.5");
        world.Game.Frames(70);

        Assert.DoesNotContain("reloaded (LiveReload)", world.Log);
        Assert.Equal(0.38f, AuraConfig.Slots[0].PosX.Value);
        Assert.Equal(0.7f, AuraConfig.GlobalScale.Value);
    }
}
