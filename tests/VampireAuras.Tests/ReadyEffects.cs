/*
 * Tests what an Aura does when its ability becomes ready again: the charge glow, rays and pulse,
 * the ready flash, the ready sounds for each slot, the sound check keys, the sound event dump and
 * the ability data log. ReadyStateMachine is also tested on its own. Tests read the played sounds
 * from the Plays list of the FMOD system stub and clear it first, so only their own sounds count.
 * Time.Advance moves the clock between machine steps.
 */
using System.IO;
using System.Linq;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plays = FMOD.Studio.System;

namespace VampireAuras.Tests;

public class ReadyEffectsTests
{
    private static Image Part(AbilityBarEntry aura, string name) => World.Part<Image>(aura, name);

    /// <summary>
    /// Leaving charges and fill null builds data for an ability without charges.
    /// </summary>
    private static AbilityBarEntry.Data Data(int hash, float cooldown, float max, int? charges = null, float? fill = null)
        => new() { AbilityId = new AbilityGuid { GuidHash = hash }, RemainingCooldown = cooldown, MaxCooldown = max, Charges = charges, ChargeTimeFill = fill };

    [Fact]
    public void AChargeBackGlowsForTheChargeAndFullChargesGlowReady()
    {
        // An invalid colour falls back to the default and is warned about once, not every frame.
        using var world = new World("[3.2 Charge Glow]\nColor = #12345Z\n");
        // Two Travel casts spend Dash charges, and 250 frames later a charge has come back, so the
        // square charge glow shows in its charge colour (0.2, 0.8, 1).
        world.Game.Cast("Travel");
        world.Game.Cast("Travel");
        world.Game.Frames(250);

        AbilityBarEntry dash = world.Aura("Dash");
        Image glow = Part(dash, "VampireAura_Glow");
        Assert.True(glow.enabled);
        Assert.Equal((0.2f, 0.8f, 1f), (glow.color.r, glow.color.g, glow.color.b));
        Assert.Equal("VampireAuras_GlowSquare", glow.sprite.name);
        Assert.Equal(64f * 1.7f, ((RectTransform)glow.transform).rect.width, 2);
        // The rays and a scale above the 0.7 base show the ready pulse is running.
        Assert.True(Part(dash, "Ray0").enabled);
        Assert.True(dash.transform.localScale.x > 0.75f);
        Assert.Single(world.Log.Split("[3.2 Charge Glow] Color = '#12345Z' is not a valid #RRGGBB color, using the default.")[1..]);

        // Once the Dash is fully ready, the glow turns into the round ready glow in (1, 0.8, 0.2),
        // 160 wide.
        world.Game.Frames(240);
        Assert.Equal((1f, 0.8f, 0.2f), (glow.color.r, glow.color.g, glow.color.b));
        Assert.Equal("VampireAuras_GlowRound", glow.sprite.name);
        Assert.Equal(160f, ((RectTransform)glow.transform).rect.width, 2);
    }

    [Fact]
    public void EachReadyEffectFollowsItsSwitch()
    {
        // Pulse and charge glow are off, and the flash is off for charges and set to a red square.
        // So a returning charge shows nothing, and full readiness shows the glow and the red flash
        // with no rays and no growth.
        using var world = new World("[3. Ready Effect & Fade]\nEnableReadyPulse = false\n[3.2 Charge Glow]\nEnabled = false\n"
            + "[3.3 Ready Flash]\nOnChargeReady = false\nShape = Square\nColor = #FF0000\n");
        world.Game.Cast("Travel");
        world.Game.Cast("Travel");
        world.Game.Frames(250);

        AbilityBarEntry dash = world.Aura("Dash");
        Assert.False(Part(dash, "VampireAura_Glow").enabled);
        Assert.False(Part(dash, "VampireAura_Flash").enabled);
        Assert.Equal(0.7f, dash.transform.localScale.x, 3);

        world.Game.Frames(240);
        Assert.True(Part(dash, "VampireAura_Glow").enabled);
        Assert.True(Part(dash, "VampireAura_Flash").enabled);
        Assert.Equal(1f, Part(dash, "VampireAura_Flash").color.r);
        Assert.Equal(0f, Part(dash, "VampireAura_Flash").color.g);
        Assert.False(Part(dash, "Ray0").enabled);
        Assert.Equal(0.7f, dash.transform.localScale.x, 3);
    }

    [Fact]
    public void ReadyStateMachineFiresOnlyOnRealReadiness()
    {
        using var world = new World();
        // The machine is built apart from any Aura and stepped by hand with made-up data.
        var machine = new ReadyStateMachine("Test");
        Time.Advance(1f);

        // Seeing an ability for the first time only resets, even at zero cooldown. 5 of 8 s left
        // is plain cooldown, and reaching 0 after that fires CompletelyReady.
        Assert.Equal(ReadyEvent.Reset, machine.Step(Data(1, 0f, 8f), true));
        Assert.Equal(ReadyEvent.None, machine.Step(Data(1, 5f, 8f), true));
        Assert.Equal(ReadyEvent.CompletelyReady, machine.Step(Data(1, 0f, 8f), true));
        // A 1 s cooldown running out fires nothing.
        Assert.Equal(ReadyEvent.None, machine.Step(Data(1, 0.5f, 1f), true));
        Assert.Equal(ReadyEvent.None, machine.Step(Data(1, 0f, 1f), true));

        // A new ability id resets the machine. Going from 0 to 1 charge fires ChargeRestored; 0.1
        // s later, 2 charges with no cooldown fire UpgradedToCompletelyReady; one more charge 0.02
        // s after that fires nothing.
        Assert.Equal(ReadyEvent.Reset, machine.Step(Data(2, 4f, 4f, 0, 0f), true));
        Time.Advance(1f);
        Assert.Equal(ReadyEvent.ChargeRestored, machine.Step(Data(2, 3.9f, 4f, 1, 0.02f), true));
        Time.Advance(0.1f);
        Assert.Equal(ReadyEvent.UpgradedToCompletelyReady, machine.Step(Data(2, 0f, 4f, 2), true));
        Time.Advance(0.02f);
        Assert.Equal(ReadyEvent.None, machine.Step(Data(2, 0f, 4f, 3), true));

        // Losing the data resets the machine, and the next ability seen only resets again.
        Assert.Equal(ReadyEvent.Reset, machine.Step(null, false));
        Assert.Equal(ReadyEvent.Reset, machine.Step(Data(3, 0f, 8f), true));
    }

    [Fact]
    public void ReadySoundsFollowTheSlotsChoiceAndVolume()
    {
        // Weapon1 is set silent, Weapon2 to the T01 sound at half volume, and Spell1 to a custom
        // event that no sound system has.
        using var world = new World("[3.4 Ready Sound]\nWeapon1Sound = Off\nWeapon2Sound = T01_SpellUnlocked\nWeapon2Volume = 0.5\n"
            + "Spell1Sound = Custom\nCustomEvent = event:/UI/Missing_In_Every_System\n");
        Plays.Plays.Clear();
        foreach (string slot in new[] { "WeaponSkill1", "WeaponSkill2", "Travel", "Spell1" }) world.Game.Cast(slot);
        world.Game.Frames(13 * 60);

        // Travel's default sound plays at 0.4 and Weapon2's at 0.4 * 0.5 = 0.2, while Weapon1 and
        // Spell1 play nothing. Volumes are rounded to three places before comparing.
        Assert.Equal(new[]
        {
            ("event:/UI/Generic/UI_Generic_Important_Select", 0.4f),
            ("event:/UI/Spellbook/UI_Spellbook_Unlock_Spell_Unlocked_CS_OPTIMIZED_STEREO", 0.2f),
        }, Plays.Plays.Select(p => (p.Path, (float)System.Math.Round(p.Volume, 3))));
        Assert.Single(world.Log.Split("Ready sound: 'event:/UI/Missing_In_Every_System' was not found in any sound system.")[1..]);

        // With sound switched off, a further Weapon2 cooldown adds nothing to the two plays.
        AuraConfig.SoundEnabled.Value = false;
        world.Game.Cast("WeaponSkill2");
        world.Game.Frames(13 * 60);
        Assert.Equal(2, Plays.Plays.Count);
    }

    [Fact]
    public void SlotSoundChoicesMapToTheirPaths()
    {
        using var world = new World("[3.4 Ready Sound]\nSound = T05_TraderPurchase\nVolume = 0.5\n");
        SlotConfig slot = AuraConfig.Slots[0];
        // The global volume 0.5 times the slot's 0.5 gives 0.25.
        slot.ReadySoundVolume.Value = 0.5f;

        Assert.True(AuraConfig.TryGetSlotSound(slot, out string path, out float volume));
        Assert.Equal(("event:/UI/Trader/UI_Trader_Purchase", 0.25f), (path, volume));
        slot.ReadySound.Value = SlotSoundChoice.T10_ClanOnline_MPCaution;
        Assert.True(AuraConfig.TryGetSlotSound(slot, out path, out _));
        Assert.Equal("event:/UI/Social/UI_Social_Clan_Member_Comes_Online", path);
        // Custom with no CustomEvent configured gives no path, and Off gives none either but still
        // reports the volume.
        slot.ReadySound.Value = SlotSoundChoice.Custom;
        Assert.False(AuraConfig.TryGetSlotSound(slot, out _, out _));
        slot.ReadySound.Value = SlotSoundChoice.Off;
        Assert.False(AuraConfig.TryGetSlotSound(slot, out _, out volume));
        Assert.Equal(0.25f, volume);
    }

    [Fact]
    public void SoundCheckStepsThroughTheTenSoundsBothWaysAndShowsThem()
    {
        using var world = new World();
        world.Game.Frames(1);
        Plays.Plays.Clear();

        // From the start, PageDown wraps back to the tenth sound and PageUp then wraps on to the
        // first; each press plays its sound at 0.4.
        world.Press(KeyCode.PageDown);
        world.Press(KeyCode.PageUp);

        Assert.Equal(new[] { ("event:/UI/Social/UI_Social_Clan_Member_Comes_Online", 0.4f), ("event:/UI/Spellbook/UI_Spellbook_Unlock_Spell_Unlocked_CS_OPTIMIZED_STEREO", 0.4f) },
            Plays.Plays);
        // The log keeps the first step, while the help text shows only the latest one.
        Assert.Contains("Sound check 10/10: T10_ClanOnline_MPCaution   |   PageUp: next, PageDown: previous", world.Log);
        var help = world.Game.Hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false).Single(t => t.transform.parent.name == "VampireAuras_EditHelp");
        Assert.Equal("Sound check 1/10: T01_SpellUnlocked   |   PageUp: next, PageDown: previous", help.text);

        // 181 frames later the help text is gone.
        world.Game.Frames(181);
        Assert.DoesNotContain(world.Game.Hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false), t => t.transform.parent.name == "VampireAuras_EditHelp");
    }

    [Fact]
    public void SoundEventDumpListsEverySystemAudioFirst()
    {
        string dir = Directory.CreateTempSubdirectory("vampireauras").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx/config"));
        // The dump only runs when the config written before start asks for it.
        File.WriteAllText(Path.Combine(dir, "BepInEx/config/com.zenroVel.VampireAuras.cfg"), "[5. Debug]\nDumpSoundEvents = true\n");
        string output = HostRun.Run(dir, "frames 120\n");

        // Audio systems come first in the dump, so the 13-event system with the UI and SFX banks
        // is number 1. Events from other banks, such as Music, are listed too.
        Assert.Single(output.Split("Sound events dumped: 18 events from 2 sound system(s)")[1..]);
        string[] dump = File.ReadAllLines(Path.Combine(dir, "BepInEx/VampireAuras_SoundEvents.txt"));
        Assert.Equal("===== Sound system 1 of 2 (audio: UI/SFX banks): 13 events, banks: bank:/Master, bank:/UI, bank:/SFX", dump[0]);
        Assert.Contains("event:/UI/Generic/UI_Generic_Important_Select    [bank:/UI]", dump);
        Assert.Contains("event:/Music/Castle_Theme    [bank:/Music]", dump);
    }

    [Fact]
    public void AbilityDataLogTellsChangesAndReadyTriggers()
    {
        using var world = new World("[5. Debug]\nLogAbilityData = true\n");
        world.Game.Cast("WeaponSkill1");
        // 8 s and 5 frames covers Weapon1's 8 s cooldown, so the log shows the change to ability
        // 1001, the ready trigger and the end of the busy state. The untouched Weapon2 never logs
        // READY.
        world.Game.Frames(8 * 60 + 5);

        Assert.Contains("[Weapon1] ability changed 0 -> 1001: AbilityId=1001 CD=", world.Log);
        Assert.Contains("[Weapon1] READY (cooldown ended) completely ready: CompletelyReady: AbilityId=1001 CD=0.000/8.000", world.Log);
        Assert.Contains("[Weapon1] busy END:", world.Log);
        Assert.DoesNotContain("[Weapon2] READY", world.Log);
    }
}
