using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VampireAuras;

/// <summary>
/// Per-slot overridable values. Each slot has its own position/scale/idle/sound; values that are
/// not customised fall back to the global ones in AuraConfig.
/// </summary>
internal class SlotConfig
{
    public string Key;
    public string EntryName;
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<float> PosX;
    public ConfigEntry<float> PosY;
    public ConfigEntry<bool> CustomScale;
    public ConfigEntry<float> Scale;
    public ConfigEntry<bool> CustomIdleOpacity;
    public ConfigEntry<float> IdleOpacity;
    public ConfigEntry<bool> CustomIdleSize;
    public ConfigEntry<int> IdleSizePercent;
    public ConfigEntry<SlotSoundChoice> ReadySound;
    public ConfigEntry<float> ReadySoundVolume;

    public float EffectiveScale => CustomScale.Value ? Scale.Value : AuraConfig.GlobalScale.Value;
    public float EffectiveIdleOpacity => CustomIdleOpacity.Value ? IdleOpacity.Value : AuraConfig.IdleOpacity.Value;
    /// <summary>
    /// The integer percent becomes a factor, e.g. 75 gives 0.75; the global value is used whenever
    /// CustomIdleSize is off.
    /// </summary>
    public float EffectiveIdleSizeFactor => (CustomIdleSize.Value ? IdleSizePercent.Value : AuraConfig.IdleSizePercent.Value) / 100f;
}

/// <summary>
/// A rebindable hotkey in BepInEx-native form.
/// The key and the modifier are two independent settings: pick a key from the dropdown and a
/// Modifier to go with it; None = bare key. E.g. EditModeKey = LeftControl + Modifier Shift gives Shift+LeftControl.
/// </summary>
internal class Hotkey
{
    public ConfigEntry<HotkeyKey> Key;
    public ConfigEntry<HotkeyModifier> Modifier;

    /// <summary>
    /// The initial pair maps HotkeyKey.None to KeyCode.None, so an unbound key never needs parsing.
    /// </summary>
    private HotkeyKey _cachedKey = HotkeyKey.None;
    private KeyCode _cachedKeyCode = KeyCode.None;

    public KeyCode KeyCode
    {
        get
        {
            var current = Key.Value;
            // The enum is re-parsed only when the setting changes. A HotkeyKey name with no
            // matching KeyCode becomes None, so the hotkey acts as unbound.
            if (current != _cachedKey)
            {
                _cachedKey = current;
                _cachedKeyCode = Enum.TryParse(current.ToString(), out KeyCode result) ? result : KeyCode.None; // None = not bound
            }
            return _cachedKeyCode;
        }
    }

    internal static Hotkey Bind(ConfigFile cfg, string section, string name, HotkeyKey defaultKey, string description)
    {
        return new Hotkey
        {
            Key = cfg.Bind(section, name, defaultKey, description + " None = not bound."),
            Modifier = cfg.Bind(section, name + "Modifier", HotkeyModifier.None, "Modifier for " + name + ": None (no modifier held), Shift, Control or Alt.")
        };
    }

    public bool IsDown()
    {
        var kc = KeyCode;
        // GetKeyDown is true only on the press frame, so a held key fires once.
        if (kc == KeyCode.None || !Input.GetKeyDown(kc)) return false;

        // The bound key is not its own modifier, so a modifier key such as LeftControl can be the hotkey.
        bool Held(KeyCode k) => k != kc && Input.GetKey(k);
        bool shift = Held(KeyCode.LeftShift) || Held(KeyCode.RightShift);
        bool ctrl = Held(KeyCode.LeftControl) || Held(KeyCode.RightControl);
        // AltGr counts as Alt.
        bool alt = Held(KeyCode.LeftAlt) || Held(KeyCode.RightAlt) || Held(KeyCode.AltGr);

        switch (Modifier.Value)
        {
            case HotkeyModifier.Shift: return shift && !ctrl && !alt;
            case HotkeyModifier.Control: return ctrl && !shift && !alt;
            case HotkeyModifier.Alt: return alt && !shift && !ctrl;
            // Modifiers must match exactly: a bare-key binding rejects any held modifier, and two
            // held modifiers match nothing.
            default: return !shift && !ctrl && !alt;
        }
    }

    public bool IsBound => KeyCode != KeyCode.None;

    public override string ToString()
    {
        if (!IsBound) return "not bound";
        switch (Modifier.Value)
        {
            case HotkeyModifier.Shift: return "Shift+" + Key.Value;
            case HotkeyModifier.Control: return "Ctrl+" + Key.Value;
            case HotkeyModifier.Alt: return "Alt+" + Key.Value;
            default: return Key.Value.ToString();
        }
    }
}

/// <summary>
/// Per-glow configuration: each context's glow can be enabled/disabled independently and has
/// its own Color/Size/Shape.
/// </summary>
internal class GlowConfig
{
    public string Name;
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<string> ColorHex;
    public ConfigEntry<float> Size;
    public ConfigEntry<GlowShape> Shape;
    public Color FallbackColor;
}

/// <summary>
/// The keys a hotkey can be bound to, each spelt as its KeyCode name, because Hotkey.KeyCode parses
/// it by name.
/// </summary>
internal enum HotkeyKey
{
    None,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Insert, Delete, Home, End, PageUp, PageDown, LeftControl,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
}

internal enum HotkeyModifier { None, Shift, Control, Alt }

internal enum EditHighlight { Overlay, Glow, Off }

internal enum GlowShape { Round, Square }

internal enum FlashShape { Star, Square }

/// <summary>
/// The ready sounds in the order of AuraConfig.SoundPath; Custom plays the CustomEvent path.
/// </summary>
internal enum SoundChoice
{
    T01_SpellUnlocked,
    T02_JewelEquip,
    T03_ChargeTick,
    T04_ImportantSelect,
    T05_TraderPurchase,
    T06_JewelcraftDone,
    T07_FusionForgeDone,
    T08_JewelUnequip,
    T09_Whisper_MPCaution,
    T10_ClanOnline_MPCaution,
    Custom,
}

/// <summary>
/// A slot's ready sound. Every name after Off must match a SoundChoice name, because
/// TryGetSlotSound maps them by name.
/// </summary>
internal enum SlotSoundChoice
{
    Default,
    Off,
    T01_SpellUnlocked,
    T02_JewelEquip,
    T03_ChargeTick,
    T04_ImportantSelect,
    T05_TraderPurchase,
    T06_JewelcraftDone,
    T07_FusionForgeDone,
    T08_JewelUnequip,
    T09_Whisper_MPCaution,
    T10_ClanOnline_MPCaution,
    Custom,
}
