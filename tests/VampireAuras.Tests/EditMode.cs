/*
 * Drives the Aura edit mode the way a player would. The tests set the Input stub's mouse position,
 * buttons and wheel, run a frame so the mod reads them, and send key combinations through
 * World.Press. A drag takes three frames and a wheel notch takes one. Results are checked on
 * screen and as the position fractions and scales in the slot config, and the layout file is
 * written only when edit mode ends.
 */
using System.IO;
using ProjectM;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VampireAuras.Tests;

public class EditModeTests
{
    private static string LayoutPath => Path.Combine(BepInEx.Paths.ConfigPath, AuraConfig.LayoutFileName);

    /// <summary>Presses the left button at one point, moves to another and lets go.</summary>
    private static void Drag(World world, Vector2 from, Vector2 to)
    {
        UnityEngine.Input.mousePosition = from;
        UnityEngine.Input.SetMouseButton(0, true);
        // Each step gets its own frame, so the press, the move and the release are each seen as a
        // separate state.
        world.Game.Frame();
        UnityEngine.Input.mousePosition = to;
        world.Game.Frame();
        UnityEngine.Input.SetMouseButton(0, false);
        world.Game.Frame();
    }

    private static void Wheel(World world, float notches)
    {
        // The next frame reads this as that many notches; one notch changes the scale by 0.05.
        UnityEngine.Input.mouseScrollDelta = new Vector2(0f, notches);
        world.Game.Frame();
    }

    [Fact]
    public void DraggingOntoTheVanillaSlotSnapsMatchesItsSizeAndIsSavedOnLeaving()
    {
        using var world = new World();
        // Edit mode shows every Aura at full opacity with its slot name as a label, whatever its
        // cooldown state.
        world.Game.Frames(120);
        world.Press(KeyCode.F9);
        string layoutBefore = File.ReadAllText(LayoutPath);

        AbilityBarEntry aura = world.Aura("Weapon1");
        Assert.Equal(1f, aura.Alpha.alpha);
        Assert.Equal("Weapon1", World.Part<TMPro.TextMeshProUGUI>(aura, "VampireAura_Label").text);
        Assert.True(World.Part<TMPro.TextMeshProUGUI>(aura, "VampireAura_Label").gameObject.activeInHierarchy);
        // The drag moves Weapon1 by (91, -355), from (729.6, 410.4) to (820.6, 55.4), which is
        // close to the vanilla slot at (816, 52). It snaps there and takes scale 1 as its own
        // custom scale.
        Drag(world, new Vector2(735f, 400f), new Vector2(826f, 45f));
        Assert.Equal("(816.0, 52.0, 0.0)", aura.transform.position.ToString());
        Assert.Equal((1f, true), (AuraConfig.Slots[0].Scale.Value, AuraConfig.Slots[0].CustomScale.Value));
        Wheel(world, 1f);
        // One notch up turns 1 into 1.05.
        Assert.Equal(1.05f, aura.transform.localScale.x, 3);
        // Nothing is written to the layout file while editing.
        Assert.Equal(layoutBefore, File.ReadAllText(LayoutPath));

        world.Press(KeyCode.Escape);
        // Leaving with Escape saves once. 816 / 0.425 = 1920 and 52 / 1080 = 0.048148, which
        // rounds to 0.04815, so positions are stored as fractions of a 1920 by 1080 screen.
        Assert.Contains("Edit mode OFF (ESC). Positions and sizes saved to com.zenroVel.VampireAuras.Layout.cfg.", world.Log);
        string layout = File.ReadAllText(LayoutPath);
        Assert.Contains("PosX = 0.425\n\n## Vertical position (0 = bottom edge, 0.5 = center, 1 = top edge). Easier: drag the Aura in the edit mode.\nPosY = 0.04815", layout);
        Assert.Contains("CustomScale = true\n\n## Own size of this Aura (only with CustomScale on).\nScale = 1.05", layout);
        // SaveOnConfigSet must be on after leaving edit mode, so later config changes save as
        // usual.
        Assert.True(AuraConfig.LayoutFile.SaveOnConfigSet);
    }

    [Fact]
    public void AwayFromTheSlotOrWithoutMatchSizeOnlyThePositionMoves()
    {
        using var world = new World("[1.1 Edit Mode]\nSnapMatchSize = false\n");
        world.Game.Frames(1);
        world.Press(KeyCode.F9);

        // Dropping at (822, 58) still snaps to (816, 52). With SnapMatchSize off, the scale stays
        // the global 0.7 and does not become custom.
        Drag(world, new Vector2(729.6f, 410.4f), new Vector2(822f, 58f));
        Assert.Equal((0.425f, 0.04815f), (AuraConfig.Slots[0].PosX.Value, AuraConfig.Slots[0].PosY.Value));
        Assert.Equal((0.7f, false), (AuraConfig.Slots[0].Scale.Value, AuraConfig.Slots[0].CustomScale.Value));
        // At (1000.123, 700) nothing snaps: 1000.123 / 1920 = 0.520897 and 700 / 1080 = 0.648148
        // are stored as 0.5209 and 0.64815.
        Drag(world, new Vector2(816f, 52f), new Vector2(1000.123f, 700f));
        Assert.Equal((0.5209f, 0.64815f), (AuraConfig.Slots[0].PosX.Value, AuraConfig.Slots[0].PosY.Value));
    }

    [Fact]
    public void TheWheelResizesWithinItsBoundsAndAMiddleClickGoesBackToGlobalScale()
    {
        using var world = new World(layout: "[4.2 Slot: Weapon2 (bar slot 3)]\nCustomScale = true\nScale = 2.98\n");
        world.Game.Frames(1);
        world.Press(KeyCode.F9);
        SlotConfig slot = AuraConfig.Slots[1];

        // The pointer is on Weapon2's default spot, so the wheel acts on Weapon2.
        UnityEngine.Input.mousePosition = new Vector2(821.8f, 410.4f);
        // 2.98 + 0.05 stops at the top bound 3, and the next notch down gives 2.95.
        Wheel(world, 1f);
        Assert.Equal(3f, slot.Scale.Value);
        Wheel(world, -1f);
        Assert.Equal(2.95f, slot.Scale.Value);
        // A middle click drops the custom scale but keeps the stored value 2.95.
        UnityEngine.Input.SetMouseButton(2, true);
        world.Game.Frame();
        UnityEngine.Input.SetMouseButton(2, false);
        Assert.Equal((2.95f, false), (slot.Scale.Value, slot.CustomScale.Value));
        // With CustomScale off, the wheel starts from the global 0.7, so one notch down gives 0.65
        // and makes the scale custom again.
        Wheel(world, -1f);
        Assert.Equal((0.65f, true), (slot.Scale.Value, slot.CustomScale.Value));
    }

    [Fact]
    public void TheEditModeKeyNeedsItsExactModifierAndTheHudVisible()
    {
        using var world = new World("[1. General]\nEditModeKeyModifier = Shift\n");
        world.Game.Frames(1);

        // F9 alone lacks the configured Shift and does nothing.
        world.Press(KeyCode.F9);
        // An extra Control also blocks the hotkey, so the modifiers must match exactly.
        world.Press(KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.F9);
        Assert.False(EditMode.Active);
        // RightShift serves as well as LeftShift.
        world.Press(KeyCode.RightShift, KeyCode.F9);
        Assert.True(EditMode.Active);

        // Hiding the HUD ends an open edit mode on the next frame, and while the HUD is hidden the
        // hotkey is refused with a message.
        world.Game.SetHudVisible(false);
        world.Game.Frame();
        Assert.False(EditMode.Active);
        Assert.Contains("Edit mode OFF (HUD hidden).", world.Log);
        world.Press(KeyCode.LeftShift, KeyCode.F9);
        Assert.False(EditMode.Active);
        Assert.Contains("Edit mode is only available while the HUD is visible.", world.Log);

        // A modifier key can itself be the hotkey.
        world.Game.SetHudVisible(true);
        // Here Control is the key itself and is not counted as an extra modifier next to Shift.
        AuraConfig.EditModeKey.Key.Value = HotkeyKey.LeftControl;
        world.Press(KeyCode.LeftShift, KeyCode.LeftControl);
        Assert.True(EditMode.Active);
    }

    [Fact]
    public void TheHoveredAuraIsHighlightedAsConfigured()
    {
        using var world = new World();
        world.Game.Frames(1);
        world.Press(KeyCode.F9);
        // The pointer on Weapon1's default spot makes it the hovered Aura, and the next frame
        // applies the highlight.
        UnityEngine.Input.mousePosition = new Vector2(729.6f, 410.4f);
        world.Game.Frame();
        AbilityBarEntry aura = world.Aura("Weapon1");
        Image overlay = World.Part<Image>(aura, "VampireAura_EditOverlay"), glow = World.Part<Image>(aura, "VampireAura_Glow");

        // By default a faint overlay with alpha 0.12 marks only the hovered Aura, and the glow
        // stays off.
        Assert.Equal((true, 0.12f, false), (overlay.enabled, overlay.color.a, glow.enabled));
        Assert.False(World.Part<Image>(world.Aura("Weapon2"), "VampireAura_EditOverlay").enabled);
        // Each highlight choice takes effect on the next frame. Glow swaps the overlay for a glow
        // with alpha 0.6 and green 0.8, and Off shows neither.
        AuraConfig.EditModeHighlight.Value = EditHighlight.Glow;
        world.Game.Frame();
        Assert.Equal((false, true, 0.6f, 0.8f), (overlay.enabled, glow.enabled, glow.color.a, glow.color.g));
        AuraConfig.EditModeHighlight.Value = EditHighlight.Off;
        world.Game.Frame();
        Assert.Equal((false, false), (overlay.enabled, glow.enabled));
    }

    [Fact]
    public void WhileEditingTheGameInputIsConsumedAndEveryCursorIsTheDefault()
    {
        using (var world = new World())
        {
            world.Game.Frames(1);
            world.Press(KeyCode.F9);
            world.Game.Frames(3);
            // While editing, a game request for the attack cursor is overridden by the default,
            // visible cursor.
            CursorController.Set(CursorType.Attack);
            Assert.True(world.Game.InputConsumed);
            Assert.Equal(CursorType.Default, CursorController.Current);
            Assert.True(UnityEngine.Cursor.visible);

            // After the second F9 edit mode is off, so the cursor request sticks and input reaches
            // the game again.
            world.Press(KeyCode.F9);
            CursorController.Set(CursorType.Attack);
            world.Game.Frame();
            Assert.False(world.Game.InputConsumed);
            Assert.Equal(CursorType.Attack, CursorController.Current);
            // A third F9 reopens edit mode, so the blocking message is logged once per opening.
            world.Press(KeyCode.F9);
            world.Game.Frame();
            Assert.Equal(2, world.Log.Split("Edit mode: game input is blocked until the edit mode ends.").Length - 1);
        }

        // With EditModeInputDetour off, edit mode still opens but game input is not blocked.
        using (var world = new World("[5. Debug]\nEditModeInputDetour = false\n"))
        {
            world.Game.Frames(1);
            world.Press(KeyCode.F9);
            world.Game.Frame();
            Assert.True(EditMode.Active);
            Assert.False(world.Game.InputConsumed);
        }
    }
}
