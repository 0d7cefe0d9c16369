using System.IO;
using System.Linq;
using ProjectM.UI;
using UnityEngine;
using Xunit;

namespace VampireAuras.Tests;

public class AurasTests
{
    /// <summary>The clone of a slot on the HUD, as the screen shows it.</summary>
    private static AbilityBarEntry Aura(World world, string key)
        => world.Game.Hud.GetComponentsInChildren<AbilityBarEntry>(true).SingleOrDefault(e => e.name == "VampireAura_" + key);

    [Fact]
    public void TwoCastAbilitiesCountDownOnTheirAurasAndSoundWhenReady()
    {
        string dir = Directory.CreateTempSubdirectory("vampireauras").FullName;
        string output = HostRun.Run(dir, "cast WeaponSkill1\ncast Spell1\nframes 120\nscreen\nframes 480\n");

        Assert.Contains("6 of 6 Auras created.", output);
        Assert.Contains("aura Weapon1: alpha 0.90 at (729.6, 410.4, 0.0) scale 0.70 | icon Ability_1001 | cooldown \"6\" fill 0.75", output);
        Assert.Contains("aura Spell1: alpha 0.90 at (1006.1, 410.4, 0.0) scale 0.70 | icon Ability_1004 | cooldown \"8\" fill 0.78", output);
        Assert.Contains("aura Ultimate: alpha 0.00 at (1190.4, 410.4, 0.0)", output);
        string afterScreen = output[output.IndexOf("> frames 480")..];
        Assert.Equal(2, afterScreen.Split("[sound] event:/UI/Generic/UI_Generic_Important_Select volume 0.4").Length - 1);
    }
}
