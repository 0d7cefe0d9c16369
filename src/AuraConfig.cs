/*
 * Declares every setting of the mod and binds it onto two BepInEx config files: the main config
 * passed to Bind, and a layout file that Bind creates itself for positions and sizes. Every static
 * entry field stays null until Bind has run, so Bind must come before anything reads a setting.
 * BindGlow and BindSlot are helpers that Bind calls to build grouped entries, and BindSlot depends
 * on LayoutFile, which Bind creates first. SoundPath, TryGetGlobalSound and TryGetSlotSound turn
 * the sound settings into an FMOD event path and a volume. They read each entry's Value on every
 * call rather than caching it.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VampireAuras
{
    // All settings read from BepInEx/config/com.zenroVel.VampireAuras.cfg.
    // The file is created at startup with all default values and explanations.
    // Colors use the web format #RRGGBB.
    // Section titles are numbered so that each keeps its place in alphabetical ordering.
    internal static class AuraConfig
    {
        // Size limits of the Auras.
        internal const float MinScale = 0.4f;
        /// <summary>
        /// Shared by GlobalScale and by each slot's Scale, so both sizes have the same allowed
        /// range.
        /// </summary>
        internal const float MaxScale = 3f;

        // Limits of the idle size percentage (IdleSizePercent).
        internal const int MinIdleSizePercent = 30;
        /// <summary>
        /// These bound only the percentage entries, not the product with a scale. For example,
        /// Scale 0.4 at 30 % gives an idle size of 0.12, which is below MinScale.
        /// </summary>
        internal const int MaxIdleSizePercent = 150;

        // Section titles, one tier per nesting level: "6. Name" with an optional ".5" in between,
        // "6.5.1 Name" and so on, the section sorts directly below its parent.
        private const string SectionGeneral = "1. General";
        /// <summary>
        /// Ordinal ordering puts "1. General" before "1.1 Edit Mode" because the space after "1."
        /// sorts below the digit "1". The slot sections built later as "4.1 Slot: …" to "4.6 Slot:
        /// …" fall between "3.4 Ready Sound" and "5. Debug".
        /// </summary>
        private const string SectionEditMode = "1.1 Edit Mode";
        private const string SectionAppearance = "2. Appearance";
        private const string SectionReady = "3. Ready Effect & Fade";
        private const string SectionReadyGlow = "3.1 Ready Glow";
        private const string SectionChargeGlow = "3.2 Charge Glow";
        private const string SectionFlash = "3.3 Ready Flash";
        private const string SectionSound = "3.4 Ready Sound";
        private const string SectionDebug = "5. Debug";

        // The layout file holds what the edit mode saves (positions, sizes and their on/off switches),
        // separate from the main config so a mod manager rewriting the main config cannot destroy it.
        internal const string LayoutFileName = "com.zenroVel.VampireAuras.Layout.cfg";
        /// <summary>
        /// This text is used as the key name of a bool entry in every slot section of the layout
        /// file, so the warning itself shows up as the setting's name.
        /// </summary>
        private const string LayoutWarning = "ATTENTION, read description before editing! "
            + "This file is written by the in-game edit mode. "
            + "Mod managers like Gale do not notice that and keep the old values. "
            + "If you change anything here after using the edit mode without restarting the mod manager first, "
            + "your in-game changes are reset to the old values. "
            + "Easiest: use the in-game edit mode instead. "
            + "This switch itself does nothing.";

        /// <summary>
        /// Set to the main config at the start of Bind.
        /// </summary>
        internal static ConfigFile File;
        /// <summary>
        /// Created inside Bind rather than passed in; BindSlot reads it, so it must be assigned
        /// before the first BindSlot call.
        /// </summary>
        internal static ConfigFile LayoutFile;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LiveReload;
        /// <summary>
        /// The key settings go through Hotkey.Bind instead of cfg.Bind; Load logs ReloadKey and
        /// EditModeKey through their string form.
        /// </summary>
        internal static Hotkey ReloadKey;
        internal static Hotkey EditModeKey;
        internal static ConfigEntry<EditHighlight> EditModeHighlight;
        internal static ConfigEntry<bool> EditModeSnapToSlot;
        internal static ConfigEntry<float> EditModeSnapDistance;
        internal static ConfigEntry<bool> EditModeSnapMatchSize;
        internal static ConfigEntry<bool> EditModeShowHelp;
        internal static ConfigEntry<bool> EditModeShowLabels;

        internal static ConfigEntry<float> GlobalScale;
        internal static ConfigEntry<float> ActiveOpacity;
        internal static ConfigEntry<float> IdleOpacity;
        internal static ConfigEntry<int> IdleSizePercent;
        internal static ConfigEntry<bool> ShowKeybind;
        internal static ConfigEntry<bool> ShowCooldownNumber;
        internal static ConfigEntry<bool> ShowCooldownSweep;
        internal static ConfigEntry<bool> ShowChargesText;

        internal static ConfigEntry<bool> FadeWhenReady;
        internal static ConfigEntry<float> FadeOutDuration;
        internal static ConfigEntry<bool> EnableReadyPulse;
        internal static ConfigEntry<float> PulseScaleMultiplier;
        internal static ConfigEntry<float> PulseDuration;

        internal static GlowConfig ReadyGlow;
        internal static GlowConfig ChargeGlow;

        internal static ConfigEntry<bool> FlashEnabled;
        internal static ConfigEntry<bool> FlashOnChargeReady;
        internal static ConfigEntry<string> FlashColor;
        internal static ConfigEntry<float> FlashOpacity;
        internal static ConfigEntry<float> FlashDuration;
        internal static ConfigEntry<FlashShape> FlashShapeSetting;
        internal static ConfigEntry<float> FlashStarSize;
        internal static ConfigEntry<float> FlashStarShortPoints;
        internal static ConfigEntry<float> FlashStarPointWidth;

        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<SoundChoice> SoundChoiceSetting;
        internal static ConfigEntry<string> SoundCustomEvent;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> SoundOnChargeReady;
        internal static Hotkey SoundCheckKey;
        internal static Hotkey SoundCheckPreviousKey;

        internal static ConfigEntry<bool> DumpSoundEvents;
        internal static ConfigEntry<bool> LogAbilityData;
        internal static ConfigEntry<bool> EditModeInputDetour;
        /// <summary>
        /// Filled by Bind with six entries in vanilla bar order, bar slots 2 to 7.
        /// </summary>
        internal static SlotConfig[] Slots;
        /// <summary>
        /// Appended only to the Enabled descriptions of Weapon1 and Weapon2.
        /// </summary>
        private const string PrimaryAttackNote =
            "The 1st slot (primary attack) has no cooldown apart from a minimal global cooldown, so it gets no Aura.";

        internal static void Bind(ConfigFile cfg)
        {
            // Stored before the LayoutFile is created, so File is already available to anything
            // that reads it during binding.
            File = cfg;
            // Plugin metadata built from the plugin's own constants and given to the layout
            // ConfigFile as its owner, the same identity the main config belongs to.
            var owner = new BepInEx.BepInPlugin(VampireAurasPlugin.PluginGUID, VampireAurasPlugin.PluginName, VampireAurasPlugin.PluginVersion);
            // The file sits in the BepInEx config folder next to the main config. The true
            // argument saves it on creation, so it is written with its defaults as soon as it is
            // made.
            LayoutFile = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, LayoutFileName), true, owner);

            // Descriptions start with a capital letter and end with a full stop.
            Enabled = cfg.Bind(SectionGeneral, "Enabled", true,
                "Master switch. Off: no Auras, no ready effects and no sounds. "
                + "The mod never changes the vanilla ability bar itself.");
            // Only the main config is meant to be watched; the description keeps the layout file
            // out, since the edit mode itself writes to that file.
            LiveReload = cfg.Bind(SectionGeneral, "LiveReload", true,
                "Re-reads this config file automatically within about a second after it was saved "
                + "(e.g. by a mod manager or text editor), so changes show up in-game without pressing ReloadKey. "
                + "The layout file (" + LayoutFileName + ") is not watched, because the edit mode writes it.");
            // Default F10. The description tells users this key is still needed for the layout
            // file even when LiveReload is on.
            ReloadKey = Hotkey.Bind(cfg, SectionGeneral, "ReloadKey", HotkeyKey.F10,
                "Re-reads this config file and the layout file (" + LayoutFileName + ") in-game, "
                + "so changes made in a mod manager or text editor while the game runs take effect without a restart. "
                + "With LiveReload on, this file is re-read automatically; the key is still needed for the layout file. "
                + "In the edit mode, the key re-reads only this file.");
            // Default F9. The description ties the mouse-wheel resize to the slot's CustomScale
            // entry, which BindSlot puts in the layout file.
            EditModeKey = Hotkey.Bind(cfg, SectionGeneral, "EditModeKey", HotkeyKey.F9,
                "Edit mode: drag Auras with the left mouse button, resize them with the mouse wheel "
                + "(switches the slot's CustomScale on), middle click goes back to GlobalScale. "
                + "Auras snap onto their own vanilla bar slot. Game input is blocked while editing. "
                + "Press the key again (or ESC) to finish. Positions and sizes are saved to their own file, "
                + LayoutFileName + ", so changing this config in a mod manager cannot overwrite them.");

            // The edit mode entries get their own "1.1" section, so they sort directly under
            // General.
            EditModeHighlight = cfg.Bind(SectionEditMode, "Highlight", EditHighlight.Overlay,
                "How the Aura under the mouse is highlighted in the edit mode. "
                + "Overlay: faint white square exactly the Aura's size (best for precise placement). "
                + "Glow: the ready glow around it. Off: no highlight.");
            EditModeSnapToSlot = cfg.Bind(SectionEditMode, "SnapToSlot", true,
                "While dragging, an Aura snaps exactly onto its own slot of the vanilla ability bar "
                + "when it comes close. Useful to get the ready effects right on the vanilla bar.");
            // AcceptableValueRange makes BepInEx clamp values outside 5 to 60 pixels. For example,
            // a 100 written in the file is read back as 60.
            EditModeSnapDistance = cfg.Bind(SectionEditMode, "SnapDistance", 15f,
                new ConfigDescription(
                    "Distance in screen pixels between the Aura's center and the center of its vanilla slot "
                    + "at which it snaps on.",
                    new AcceptableValueRange<float>(5f, 60f)));
            // When this is on, snapping writes two layout entries per slot, Scale and CustomScale,
            // not only PosX and PosY.
            EditModeSnapMatchSize = cfg.Bind(SectionEditMode, "SnapMatchSize", true,
                "On: when an Aura snaps onto its vanilla slot, its Scale is set to the slot's size "
                + "and its CustomScale is switched on (both in " + LayoutFileName + "). "
                + "Off: only the position snaps.");
            EditModeShowHelp = cfg.Bind(SectionEditMode, "ShowHelp", true,
                "Show a short help line at the top of the screen while the edit mode is active.");
            EditModeShowLabels = cfg.Bind(SectionEditMode, "ShowLabels", true,
                "Show the slot name (e.g. Weapon1) above each Aura while the edit mode is active.");

            // Slots with CustomScale off use this value. Its default of 0.7 matches the default
            // per-slot Scale, so turning CustomScale on does not change the size until the slot's
            // Scale is edited.
            GlobalScale = cfg.Bind(SectionAppearance, "GlobalScale", 0.7f,
                new ConfigDescription(
                    "Size of all Auras. A slot with CustomScale on uses its own Scale instead "
                    + "(both in " + LayoutFileName + ", set by the mouse wheel in the edit mode).",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));
            // This is the opacity for every non-idle state; IdleOpacity applies only after the
            // fade.
            ActiveOpacity = cfg.Bind(SectionAppearance, "ActiveOpacity", 0.9f,
                new ConfigDescription(
                    "Opacity while an ability is being cast, on cooldown or recharging (0 = invisible, 1 = fully opaque).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The default of 0 hides a ready Aura completely once it has faded. Per the
            // description, this only applies while FadeWhenReady is on.
            IdleOpacity = cfg.Bind(SectionAppearance, "IdleOpacity", 0f,
                new ConfigDescription(
                    "Opacity after the fade-out, once an ability is completely ready (0 = hidden, e.g. 0.25 = faint). "
                    + "A slot with CustomIdleOpacity on uses its own value. Only with FadeWhenReady on.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Integer percent of the normal size. For example, GlobalScale 0.7 at 60 % gives an
            // idle size of 0.7 × 0.6 = 0.42.
            IdleSizePercent = cfg.Bind(SectionAppearance, "IdleSizePercent", 100,
                new ConfigDescription(
                    "Size after the fade-out, in percent of the Aura's normal size. "
                    + "The normal size is GlobalScale, or the slot's own Scale if its CustomScale is on "
                    + "(both in " + LayoutFileName + "). "
                    + "Example: GlobalScale 0.7 with 100 % and GlobalScale 1.0 with 70 % both end at size 0.7 "
                    + "for the idle size (while on cooldown they are shown at 0.7 and 1.0). "
                    + "100 = unchanged, e.g. 60 = smaller reminder. "
                    + "A slot with CustomIdleSize on uses its own value. Only with FadeWhenReady on.",
                    new AcceptableValueRange<int>(MinIdleSizePercent, MaxIdleSizePercent)));
            ShowKeybind = cfg.Bind(SectionAppearance, "ShowKeybind", true,
                "Show the keybind label on the Auras.");
            ShowCooldownNumber = cfg.Bind(SectionAppearance, "ShowCooldownNumber", true,
                "Show the cooldown countdown number.");
            ShowCooldownSweep = cfg.Bind(SectionAppearance, "ShowCooldownSweep", true,
                "Show the dark cooldown fill overlay.");
            ShowChargesText = cfg.Bind(SectionAppearance, "ShowChargesText", true,
                "Show the charge count of abilities with charges.");

            // Master gate for the idle values: with this off, IdleOpacity and IdleSizePercent,
            // whether global or per slot, are described as having no effect.
            FadeWhenReady = cfg.Bind(SectionReady, "FadeWhenReady", true,
                "On: once an ability is completely ready (all charges full), "
                + "its Aura fades to IdleOpacity and IdleSizePercent after the ready effects. "
                + "Off: Auras stay at ActiveOpacity and normal size, also when ready.");
            // Per the description, the fade only begins once PulseDuration has passed. With the
            // defaults, the Aura reaches idle 0.65 + 1.5 = 2.15 seconds after becoming ready.
            FadeOutDuration = cfg.Bind(SectionReady, "FadeOutDuration", 1.5f,
                new ConfigDescription(
                    "Duration of the fade-out in seconds. It starts after the ready pulse.",
                    new AcceptableValueRange<float>(0.1f, 30f)));
            EnableReadyPulse = cfg.Bind(SectionReady, "EnableReadyPulse", true,
                "Briefly enlarge an Aura when its cooldown ends or a charge is restored.");
            // The lower bound of 1 means "no growth". At the default 1.35, an Aura of size 0.7
            // peaks at 0.945.
            PulseScaleMultiplier = cfg.Bind(SectionReady, "PulseScaleMultiplier", 1.35f,
                new ConfigDescription(
                    "Peak size of the ready pulse relative to the Aura's normal size "
                    + "(e.g. 1.35 = 35 % bigger at the peak).",
                    new AcceptableValueRange<float>(1f, 2.5f)));
            // One duration is shared by the pulse and the glow, so the glows have no duration
            // setting of their own.
            PulseDuration = cfg.Bind(SectionReady, "PulseDuration", 0.65f,
                new ConfigDescription(
                    "Duration of the ready pulse and glow in seconds.",
                    new AcceptableValueRange<float>(0.1f, 3f)));

            // FallbackColor holds the same color as the hex default in float form: #FFCC33 is 255,
            // 204, 51, that is 1, 0.8, 0.2.
            ReadyGlow = BindGlow(cfg, SectionReadyGlow, "Ready glow",
                "Glow when an ability is completely ready (cooldown over, all charges full).",
                "#FFCC33", new Color(1f, 0.8f, 0.2f, 1f), 2.5f, GlowShape.Round);
            // A smaller, square glow in a different color keeps a single restored charge apart
            // from full readiness. #33CCFF matches the fallback 0.2, 0.8, 1.
            ChargeGlow = BindGlow(cfg, SectionChargeGlow, "Charge glow",
                "Glow when one charge is back while more charges are still recharging.",
                "#33CCFF", new Color(0.2f, 0.8f, 1f, 1f), 1.7f, GlowShape.Square);

            // The same key names, such as Enabled and Color, appear in several sections. BepInEx
            // keys are unique only per section, so these do not collide.
            FlashEnabled = cfg.Bind(SectionFlash, "Enabled", true,
                "Short flash on top of an Aura when its ability becomes ready.");
            FlashOnChargeReady = cfg.Bind(SectionFlash, "OnChargeReady", true,
                "Also flash when one charge is back while more charges are still recharging.");
            // Stored as plain text; nothing here checks that it is a valid #RRGGBB value.
            FlashColor = cfg.Bind(SectionFlash, "Color", "#FFFFFF",
                "Color of the flash (#RRGGBB).");
            FlashOpacity = cfg.Bind(SectionFlash, "Opacity", 1f,
                new ConfigDescription(
                    "Peak opacity of the flash (1 = fully opaque at its peak).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            FlashDuration = cfg.Bind(SectionFlash, "Duration", 0.3f,
                new ConfigDescription(
                    "Duration of the flash in seconds.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // The three Star settings below apply only while this is Star; with Square they are
            // bound but unused, as their descriptions say.
            FlashShapeSetting = cfg.Bind(SectionFlash, "Shape", FlashShape.Star,
                "Shape of the flash: Star (8 points, long and short alternating, reaching beyond the Aura) "
                + "or Square (covers the Aura).");
            // Measured in Aura widths. At the default 3 on an Aura of size 0.7, the long points
            // are about 2.1 Aura units long; at StarShortPoints 0.7, the short ones are about
            // 1.47.
            FlashStarSize = cfg.Bind(SectionFlash, "StarSize", 3f,
                new ConfigDescription(
                    "Length of the long star points in Aura widths (e.g. 3 = three times as wide as the Aura). "
                    + "Only for Shape = Star.",
                    new AcceptableValueRange<float>(1f, 4f)));
            FlashStarShortPoints = cfg.Bind(SectionFlash, "StarShortPoints", 0.7f,
                new ConfigDescription(
                    "Length of the short star points relative to the long ones (only for Shape = Star).",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            FlashStarPointWidth = cfg.Bind(SectionFlash, "StarPointWidth", 0.1f,
                new ConfigDescription(
                    "Width of the star points relative to their length (only for Shape = Star).",
                    new AcceptableValueRange<float>(0.05f, 0.3f)));

            // Checked first in both TryGetGlobalSound and TryGetSlotSound, so turning it off
            // silences every slot whatever its own choice is.
            SoundEnabled = cfg.Bind(SectionSound, "Enabled", true,
                "Play one of the game's own sounds when an ability becomes ready. "
                + "Master switch for all slots.");
            // Used by TryGetGlobalSound and by each slot whose ReadySound is Default.
            SoundChoiceSetting = cfg.Bind(SectionSound, "Sound", SoundChoice.T04_ImportantSelect,
                "Default ready sound for all slots (each slot can pick its own below). "
                + "Use the sound check key to listen to all sounds in-game. "
                + "_MPCaution sounds: in online games the game also plays them for whisper and clan messages, "
                + "so they can be confused there.");
            // Multiplied with the per-slot volume in TryGetSlotSound. For example, 0.4 × 0.5 gives
            // 0.2.
            SoundVolume = cfg.Bind(SectionSound, "Volume", 0.4f,
                new ConfigDescription(
                    "Master volume of the ready sounds (0 = silent, 1 = full). "
                    + "Multiplied with each slot's volume below.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SoundOnChargeReady = cfg.Bind(SectionSound, "OnChargeReady", true,
                "Also play the sound when one charge is back while more charges are still recharging.");
            // SoundPath returns this text unchanged for the Custom choice; whitespace-only text
            // counts as no sound in both TryGet methods.
            SoundCustomEvent = cfg.Bind(SectionSound, "CustomEvent", "",
                "For tinkerers: any FMOD event path of the game (event:/UI/...), used where a dropdown is set to Custom. "
                + "Sounds from the SFX banks usually stay silent.");
            // These two keys go through Hotkey.Bind like the general keys, with PageUp and
            // PageDown as defaults.
            SoundCheckKey = Hotkey.Bind(cfg, SectionSound, "SoundCheckKey", HotkeyKey.PageUp,
                "Sound check: plays the next sound of the dropdown list in-game and shows its name.");
            SoundCheckPreviousKey = Hotkey.Bind(cfg, SectionSound, "SoundCheckPreviousKey", HotkeyKey.PageDown,
                "Sound check backwards: plays the previous sound of the dropdown list.");

            LogAbilityData = cfg.Bind(SectionDebug, "LogAbilityData", false,
                "Write ability data changes and ready-pulse triggers to the BepInEx log. Only needed for bug reports.");
            // The description says changes need a game restart. Load calls
            // ConsumedInputsDetour.Apply once at startup.
            EditModeInputDetour = cfg.Bind(SectionDebug, "EditModeInputDetour", true,
                "Block game input (attacks, camera zoom) while the edit mode is active, "
                + "the same way the inventory window does. Switch off only if the game misbehaves; "
                + "takes effect after a game restart.");
            // Off by default; the description limits the dump to once per game start.
            DumpSoundEvents = cfg.Bind(SectionDebug, "DumpSoundEvents", false,
                "Write the paths of all game sounds to BepInEx/VampireAuras_SoundEvents.txt once per game start. "
                + "Only needed to pick a ready sound.");

            // Layout (position and size) goes to the layout file with its warning entry, the rest to the main
            // config. By default the Auras sit in one row with wide spacing for easier dragging.
            // The 1st slot (primary attack) has no cooldown, so it gets no Aura.
            Slots = new[]
            {
                BindSlot(cfg, "4.1", "Weapon1", 2, "AbilityBarEntry_WeaponSkill1", 0.380f,
                    "Weapon1 is the first weapon skill, the 2nd slot of the vanilla ability bar. " + PrimaryAttackNote),
                BindSlot(cfg, "4.2", "Weapon2", 3, "AbilityBarEntry_WeaponSkill2", 0.428f,
                    "Weapon2 is the second weapon skill, the 3rd slot of the vanilla ability bar. " + PrimaryAttackNote),
                BindSlot(cfg, "4.3", "Dash", 4, "AbilityBarEntry_Travel", 0.476f),
                BindSlot(cfg, "4.4", "Spell1", 5, "AbilityBarEntry_Spell1", 0.524f),
                BindSlot(cfg, "4.5", "Spell2", 6, "AbilityBarEntry_Spell2", 0.572f),
                BindSlot(cfg, "4.6", "Ultimate", 7, "AbilityBarEntry_Ultimate", 0.620f),
            };
        }

        /// <summary>
        /// Builds the four entries of one glow section: Enabled, Color, Size and Shape. The name is
        /// lowercased into the descriptions, so "Ready glow" reads as "Color of the ready glow
        /// (#RRGGBB).".
        /// </summary>
        private static GlowConfig BindGlow(ConfigFile cfg, string section, string name, string purpose,
            string defaultColor, Color fallbackColor, float defaultSize, GlowShape defaultShape)
        {
            // A null purpose becomes an empty description. Size is limited to 1.2 to 3 Aura widths
            // for both glows.
            return new GlowConfig
            {
                Name = name,
                FallbackColor = fallbackColor,
                Enabled = cfg.Bind(section, "Enabled", true, purpose ?? ""),
                ColorHex = cfg.Bind(section, "Color", defaultColor,
                    "Color of the " + name.ToLowerInvariant() + " (#RRGGBB)."),
                Size = cfg.Bind(section, "Size", defaultSize,
                    new ConfigDescription(
                        "Size of the " + name.ToLowerInvariant() + " in Aura widths (e.g. 2.5 = two and a half times as wide as the Aura).",
                        new AcceptableValueRange<float>(1.2f, 3f))),
                Shape = cfg.Bind(section, "Shape", defaultShape,
                    "Shape of the " + name.ToLowerInvariant() + ": Round, or Square like the Aura."),
            };
        }

        /// <summary>
        /// Binds one slot across three places. Layout entries go to the layout file, the Enabled
        /// and idle overrides go to the main config under the same section title, and the sound
        /// entries go to the main config's Ready Sound section.
        /// </summary>
        private static SlotConfig BindSlot(ConfigFile cfg, string number, string key, int barSlot, string entryName,
            float defaultX, string note = null)
        {
            // For example, "4.1", "Weapon1" and 2 give "4.1 Slot: Weapon1 (bar slot 2)". The same
            // title is used in both files.
            string section = $"{number} Slot: {key} (bar slot {barSlot})";
            ConfigFile layout = LayoutFile;
            // The returned entry is discarded. It exists only so the warning appears at the top of
            // each slot section in the layout file.
            layout.Bind(section, LayoutWarning, true, "Only a warning, see the name of this entry. It has no function.");
            // EntryName keeps the vanilla bar entry name passed by Bind, such as
            // "AbilityBarEntry_Travel" for Dash.
            var slot = new SlotConfig { Key = key, EntryName = entryName };
            slot.Enabled = cfg.Bind(section, "Enabled", true,
                "Show an Aura for the " + key + " slot." + (note != null ? " " + note : ""));
            // Positions and sizes go to the layout file, which the edit mode writes.
            slot.PosX = layout.Bind(section, "PosX", defaultX,
                new ConfigDescription(
                    "Horizontal position (0 = left edge, 0.5 = center, 1 = right edge). "
                    + "Easier: drag the Aura in the edit mode.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Every slot shares the same height of 0.38. The X defaults step by 0.048, from 0.380
            // to 0.620, so the row of six is centred on 0.5.
            slot.PosY = layout.Bind(section, "PosY", 0.38f,
                new ConfigDescription(
                    "Vertical position (0 = bottom edge, 0.5 = center, 1 = top edge). "
                    + "Easier: drag the Aura in the edit mode.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Lives in the layout file next to Scale, because the edit mode's mouse wheel and
            // middle click switch it.
            slot.CustomScale = layout.Bind(section, "CustomScale", false,
                "On: this Aura uses its own Scale below. Off: [2. Appearance] GlobalScale of the main config applies. "
                + "The mouse wheel in the edit mode switches it on, a middle click off.");
            // Uses the same MinScale to MaxScale range as GlobalScale, so either source yields a
            // size within 0.4 to 3.
            slot.Scale = layout.Bind(section, "Scale", 0.7f,
                new ConfigDescription(
                    "Own size of this Aura (only with CustomScale on).",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));
            // The per-slot idle overrides stay in the main config, not the layout file, because
            // the edit mode does not set them.
            slot.CustomIdleOpacity = cfg.Bind(section, "CustomIdleOpacity", false,
                "On: this Aura uses its own IdleOpacity below. Off: [2. Appearance] IdleOpacity applies. "
                + "Useful to keep e.g. the Ultimate always in sight.");
            slot.IdleOpacity = cfg.Bind(section, "IdleOpacity", 0f,
                new ConfigDescription(
                    "Own opacity of this Aura once its ability is ready and faded out (only with CustomIdleOpacity on).",
                    new AcceptableValueRange<float>(0f, 1f)));
            slot.CustomIdleSize = cfg.Bind(section, "CustomIdleSize", false,
                "On: this Aura uses its own IdleSizePercent below. Off: [2. Appearance] IdleSizePercent applies.");
            // Uses the same 30 to 150 limits as the global IdleSizePercent. For example, a slot
            // Scale of 1.0 at 70 % gives 0.7.
            slot.IdleSizePercent = cfg.Bind(section, "IdleSizePercent", 100,
                new ConfigDescription(
                    "Own size of this Aura once its ability is ready and faded out, in percent of its normal size "
                    + "(GlobalScale, or the slot's Scale in " + LayoutFileName + " if its CustomScale is on). "
                    + "Only with CustomIdleSize on. "
                    + "Example: normal size 1.0 and 70 % = idle size 0.7 (on cooldown it stays 1.0).",
                    new AcceptableValueRange<int>(MinIdleSizePercent, MaxIdleSizePercent)));
            // Keyed with the slot name inside the shared sound section, such as "Weapon1Sound", so
            // all six per-slot dropdowns sit next to the global Sound setting.
            slot.ReadySound = cfg.Bind(SectionSound, key + "Sound", SlotSoundChoice.Default,
                $"Ready sound of the {key} slot (bar slot {barSlot}). Default = the Sound above, Off = no sound for this slot.");
            // The per-slot factor that TryGetSlotSound multiplies with the master Volume. The
            // default of 1 leaves the master volume unchanged.
            slot.ReadySoundVolume = cfg.Bind(SectionSound, key + "Volume", 1f,
                new ConfigDescription(
                    "Volume of the " + key + " ready sound (0 to 1), multiplied with Volume above.",
                    new AcceptableValueRange<float>(0f, 1f)));
            return slot;
        }

        // FMOD event path of a sound choice (null when the choice has none).
        internal static string SoundPath(SoundChoice choice)
        {
            // Maps each listed choice to a fixed event path; any value without a case falls to the
            // null default.
            switch (choice)
            {
                case SoundChoice.T01_SpellUnlocked: return "event:/UI/Spellbook/UI_Spellbook_Unlock_Spell_Unlocked_CS_OPTIMIZED_STEREO";
                case SoundChoice.T02_JewelEquip: return "event:/UI/Spell_Jewel/UI_Spell_Jewel_Equip_OPTIMIZED";
                case SoundChoice.T03_ChargeTick: return "event:/UI/Workstation_Lightning_Mega_Rod_Electric/UI_Workstation_Lightning_Mega_Rod_Charging_Light_Increment";
                case SoundChoice.T04_ImportantSelect: return "event:/UI/Generic/UI_Generic_Important_Select";
                case SoundChoice.T05_TraderPurchase: return "event:/UI/Trader/UI_Trader_Purchase";
                case SoundChoice.T06_JewelcraftDone: return "event:/UI/Workstation_Jewelcrafting_Table/UI_Workstation_Jewelcrafting_Table_Crafting_Complete_Receive";
                case SoundChoice.T07_FusionForgeDone: return "event:/UI/Workstation_Fusion_Forge/UI_Workstation_Fusion_Forge_Complete_Button";
                case SoundChoice.T08_JewelUnequip: return "event:/UI/Spell_Jewel/UI_Spell_Jewel_Unequip_OPTIMIZED";
                case SoundChoice.T09_Whisper_MPCaution: return "event:/UI/Social/UI_Social_Message_Private_Whisper";
                case SoundChoice.T10_ClanOnline_MPCaution: return "event:/UI/Social/UI_Social_Clan_Member_Comes_Online";
                // The only case whose result depends on another setting, so its path can change on
                // a reload.
                case SoundChoice.Custom: return SoundCustomEvent.Value;
                default: return null;
            }
        }

        /// <summary>
        /// Resolves the sound from the global settings only, ignoring every slot setting. volume is
        /// set to the master Volume even when the method returns false.
        /// </summary>
        internal static bool TryGetGlobalSound(out string path, out float volume)
        {
            // A disabled master switch gives a null path, which makes the method return false.
            path = SoundEnabled.Value ? SoundPath(SoundChoiceSetting.Value) : null;
            volume = SoundVolume.Value;
            return !string.IsNullOrWhiteSpace(path);
        }

        /// <summary>
        /// Resolves one slot's ready sound. It returns true only with a non-blank path, and sets
        /// volume to the product of the two volumes before any check.
        /// </summary>
        internal static bool TryGetSlotSound(SlotConfig slot, out string path, out float volume)
        {
            path = null;
            volume = SoundVolume.Value * slot.ReadySoundVolume.Value;
            // The master switch is checked before the slot's own choice, so a slot cannot play a
            // sound while sounds are off globally.
            if (!SoundEnabled.Value)
            {
                return false;
            }

            switch (slot.ReadySound.Value)
            {
                // Off returns before any path lookup.
                case SlotSoundChoice.Off:
                    return false;
                // Default follows the global Sound dropdown, without its own fallback.
                case SlotSoundChoice.Default:
                    path = SoundPath(SoundChoiceSetting.Value);
                    break;
                // Any other choice is converted to SoundChoice by its member name, through
                // ToString and Enum.TryParse. This works only where both enums have a member of
                // the same name.
                default:
                    SoundChoice choice;
                    if (System.Enum.TryParse(slot.ReadySound.Value.ToString(), out choice))
                    {
                        path = SoundPath(choice);
                    }
                    else
                    {
                        // A name with no SoundChoice match leaves the path null, so the method
                        // returns false. The dedupe key is built from the choice alone, without
                        // slot.Key.
                        AuraManager.LogWarningOnce("slotsound:" + slot.ReadySound.Value,
                            $"Ready sound '{slot.ReadySound.Value}' of slot {slot.Key} has no sound path.");
                    }
                    break;
            }

            // A blank or null path counts as "no sound", including a Custom choice whose
            // CustomEvent holds only whitespace.
            return !string.IsNullOrWhiteSpace(path);
        }
    }
}
