/*
 * Checks the Auras, the cloned ability bar entries that mirror the vanilla bar, from end to end.
 * Some tests hand HostRun a command script and search its printed output. Others build a World
 * from config text, with the main file first and the layout file second, then drive casts and
 * frames and change AuraConfig values directly. A changed setting is only checked after the next
 * frame, because each frame is when the Auras apply the current config.
 */
using System.IO;
using System.Linq;
using ProjectM.UI;
using UnityEngine;
using Xunit;

namespace VampireAuras.Tests;

public class AurasTests
{
    [Fact]
    public void TwoCastAbilitiesCountDownOnTheirAurasAndSoundWhenReady()
    {
        // A fresh temp folder gives the run its own BepInEx config files, so nothing carries over
        // between runs.
        string dir = Directory.CreateTempSubdirectory("vampireauras").FullName;
        // The script takes one command per line. 120 frames is 2 s of Weapon1's 8 s cooldown, so
        // its countdown reads "6" with fill 6 / 8 = 0.75.
        string output = HostRun.Run(dir, "cast WeaponSkill1\ncast Spell1\nframes 120\nscreen\nframes 480\n");

        Assert.Contains("6 of 6 Auras created.", output);
        Assert.Contains("aura Weapon1: alpha 0.90 at (729.6, 410.4, 0.0) scale 0.70 | icon Ability_1001 | cooldown \"6\" fill 0.75", output);
        Assert.Contains("aura Spell1: alpha 0.90 at (1006.1, 410.4, 0.0) scale 0.70 | icon Ability_1004 | cooldown \"8\" fill 0.78", output);
        Assert.Contains("aura Ultimate: alpha 0.00 at (1190.4, 410.4, 0.0)", output);
        // Only the output after the second frames command counts, so exactly one ready sound is
        // expected for each of the two cast abilities.
        string afterScreen = output[output.IndexOf("> frames 480")..];
        Assert.Equal(2, afterScreen.Split("[sound] event:/UI/Generic/UI_Generic_Important_Select volume 0.4").Length - 1);
    }

    [Fact]
    public void ShowSwitchesHideExactlyTheirPartsOnTheCloneOnly()
    {
        // Every show switch is off, and a Travel cast gives the Dash Aura, which mirrors the
        // vanilla Travel entry, a cooldown whose parts could show.
        using var world = new World("[2. Appearance]\nShowKeybind = false\nShowCooldownNumber = false\nShowCooldownSweep = false\nShowChargesText = false\n");
        world.Game.Cast("Travel");
        world.Game.Frames(3);

        AbilityBarEntry aura = world.Aura("Dash"), vanilla = world.Game.Entry("Travel");
        Assert.All(new Behaviour[] { aura.CooldownText, aura.ChargesText, aura.KeybindText, aura.KeybindComboText, aura.CooldownFillImage, aura.KeybindImage },
            part => Assert.False(part.enabled));
        // The keybind background goes with the keybind, while the icon stays.
        Assert.False(World.Part<UnityEngine.UI.Image>(aura, "KeybindBackground").enabled);
        Assert.True(World.Part<UnityEngine.UI.Image>(aura, "Icon").enabled);
        // The vanilla entry keeps every part and full alpha, so the switches act on the clone
        // only; the cooling-down Aura sits at 0.9.
        Assert.All(new Behaviour[] { vanilla.CooldownText, vanilla.ChargesText, vanilla.KeybindText, vanilla.CooldownFillImage, vanilla.KeybindImage },
            part => Assert.True(part.enabled));
        Assert.Equal(1f, vanilla.Alpha.alpha);
        Assert.Equal(0.9f, aura.Alpha.alpha, 3);
    }

    [Fact]
    public void EmptyOrSwitchedOffSlotsShowNothingAndAMissingEntryIsWarnedOnce()
    {
        using var world = new World("[4.4 Slot: Spell1 (bar slot 5)]\nEnabled = false\n");
        // Ability 0 with no cooldown leaves WeaponSkill2 empty, so its Aura exists but stays
        // invisible.
        world.Game.SetAbility("WeaponSkill2", 0, 0f);
        // Renaming the vanilla entry makes the lookup by name fail; this must cost only the
        // Ultimate Aura and log one warning across all three frames.
        world.Game.Entry("Ultimate").name = "AbilityBarEntry_Renamed";
        world.Game.Cast("WeaponSkill1");
        world.Game.Frames(3);

        Assert.Equal(0f, world.Aura("Weapon2").Alpha.alpha);
        Assert.Equal(0f, world.Aura("Spell1").Alpha.alpha);
        Assert.Equal(0.9f, world.Aura("Weapon1").Alpha.alpha, 3);
        Assert.Null(world.Aura("Ultimate"));
        Assert.Single(world.Log.Split("Slot Ultimate: vanilla entry 'AbilityBarEntry_Ultimate' not found, no Aura for this slot.")[1..]);
        // Five of six are created: the switched-off Spell1 still gets an Aura, and only the
        // missing Ultimate entry gets none.
        Assert.Contains("5 of 6 Auras created.", world.Log);
    }

    [Fact]
    public void AurasFollowTheMasterSwitchAndTheAbilityBar()
    {
        using var world = new World();
        world.Game.Frames(2);

        // A config change takes effect on the next frame, not at once.
        AuraConfig.Enabled.Value = false;
        world.Game.Frames(1);
        Assert.Contains("Auras removed (disabled in config).", world.Log);
        Assert.Null(world.Aura("Weapon1"));

        AuraConfig.Enabled.Value = true;
        world.Game.Frames(1);
        Assert.NotNull(world.Aura("Weapon1"));

        world.Game.Leave();
        Assert.Contains("Auras removed (left the world).", world.Log);
        Assert.Null(world.Aura("Weapon1"));
        world.Game.Enter();
        world.Game.Frames(1);
        Assert.NotNull(world.Aura("Weapon1"));
        // Three creations are expected: the first start, after re-enabling and after re-entering
        // the world.
        Assert.Equal(3, world.Log.Split("6 of 6 Auras created.").Length - 1);
    }

    [Fact]
    public void ThreeErrorsInARowSwitchOnlyThatSlotOff()
    {
        using var world = new World();
        world.Game.Frames(1);
        // Destroying a part of the vanilla Weapon1 entry makes each later update of the Weapon1
        // Aura fail. The stub's Destroy acts at once, so the very next frame already fails.
        Object.Destroy(world.Game.Entry("WeaponSkill1").KeybindComboText.gameObject);
        world.Game.Frames(2);
        // After two failing frames the slot is still on.
        Assert.DoesNotContain("switched off", world.Log);

        // The third failing frame in a row switches off only Weapon1, by deactivating its Aura.
        // Spell1 keeps updating, and one frame after its cast it reads "9".
        world.Game.Frames(1);
        Assert.Contains("Aura Weapon1 is switched off after 3 errors in a row.", world.Log);
        Assert.False(world.Aura("Weapon1").gameObject.activeSelf);
        world.Game.Cast("Spell1");
        world.Game.Frames(1);
        Assert.Equal("9", world.Aura("Spell1").CooldownText.text);
    }

    [Fact]
    public void ReadyAurasFadeToTheIdleOpacityAndSizeAfterTheReadyEffect()
    {
        // With idle opacity 0.3 and half size, a faded ready Aura ends at 0.7 * 0.5 = 0.35 scale.
        using var world = new World("[2. Appearance]\nIdleOpacity = 0.3\nIdleSizePercent = 50\n");
        world.Game.Cast("WeaponSkill1");
        world.Game.Frames(60);
        AbilityBarEntry aura = world.Aura("Weapon1");
        // One second in, Weapon1 is still cooling down, so it has cooldown opacity 0.9 and the
        // global scale 0.7.
        Assert.Equal(0.9f, aura.Alpha.alpha, 3);
        Assert.Equal(0.7f, aura.transform.localScale.x, 3);

        // After 8 s and 10 frames the cooldown has ended, and the ready effect still holds the
        // cooldown look.
        world.Game.Frames(7 * 60 + 10);
        Assert.Equal(0.9f, aura.Alpha.alpha, 3);
        // 80 frames later the fade is partway, so alpha lies strictly between the idle and the
        // cooldown opacity.
        world.Game.Frames(80);
        Assert.InRange(aura.Alpha.alpha, 0.31f, 0.89f);
        world.Game.Frames(60);
        Assert.Equal(0.3f, aura.Alpha.alpha, 3);
        Assert.Equal(0.35f, aura.transform.localScale.x, 3);

        // With FadeWhenReady off, the next frame puts the ready Aura straight back to 0.9 and 0.7.
        AuraConfig.FadeWhenReady.Value = false;
        world.Game.Frames(1);
        Assert.Equal(0.9f, aura.Alpha.alpha, 3);
        Assert.Equal(0.7f, aura.transform.localScale.x, 3);
    }

    [Fact]
    public void ASlotsOwnIdleOpacityAndSizeWinOverTheGlobalOnes()
    {
        // Ultimate's own idle opacity 1 and its idle size of 150 % of its own scale 2 give alpha 1
        // and scale 3. Spell1 keeps the global idle opacity 0.3 and, with no idle size set, scale
        // 0.7.
        using var world = new World(
            "[2. Appearance]\nIdleOpacity = 0.3\n[4.6 Slot: Ultimate (bar slot 7)]\nCustomIdleOpacity = true\nIdleOpacity = 1\nCustomIdleSize = true\nIdleSizePercent = 150\n",
            "[4.6 Slot: Ultimate (bar slot 7)]\nCustomScale = true\nScale = 2\n");
        world.Game.Frames(200);

        Assert.Equal(1f, world.Aura("Ultimate").Alpha.alpha, 3);
        Assert.Equal(3f, world.Aura("Ultimate").transform.localScale.x, 3);
        Assert.Equal(0.3f, world.Aura("Spell1").Alpha.alpha, 3);
        Assert.Equal(0.7f, world.Aura("Spell1").transform.localScale.x, 3);
    }
}
