using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VampireAuras;

/// <summary>
/// Creates the aura container on the ability bar and drives the slot controllers, the edit mode,
/// the help panel, the sound check and the config reload.
/// </summary>
internal static class AuraManager
{
    /// <summary>
    /// Native pointer of the AbilityBarParent the container was built on. It is compared every
    /// frame to detect a recreated bar, and Zero means none.
    /// </summary>
    private static nint _parentPtr = IntPtr.Zero;

    // Recreated per AbilityBarParent. Everything below is bound on that native object.
    private static readonly List<AuraSlotController> Controllers = new();
    private static GameObject _container;
    private static RectTransform _containerRt;
    /// <summary>
    /// Set once Create gets past the empty-entries check. Only Teardown resets it.
    /// </summary>
    private static bool _created;

    /// <summary>Config setting changed or reloaded: refresh the cached settings of all controllers once.</summary>
    private static bool _settingsDirty;

    /// <summary>
    /// Stays false until TryDumpEvents returns true, so the dump is attempted every enabled frame
    /// until then.
    /// </summary>
    private static bool _soundEventsDumped;

    // Help panel (shown in edit mode and during the sound check).
    private const float HelpPanelHeight = 0.86f; // screen height factor

    private static GameObject _helpPanel;
    private static RectTransform _helpPanelRt;
    private static TextMeshProUGUI _helpText;

    // Sound check (next / previous sound key).
    private const float SoundCheckShowSeconds = 3f;

    /// <summary>
    /// -1 means nothing checked yet. The first press then starts at the first or last choice,
    /// depending on direction.
    /// </summary>
    private static int _soundCheckIndex = -1;
    private static float _soundCheckUntil;
    private static string _soundCheckText;

    // Live reload: picks up changes to the main config file without a keypress.
    // Checked every 0.5s by file timestamp and settled over two checks.
    private const float LiveReloadPollSeconds = 0.5f;

    private static float _nextLiveReloadPoll;
    /// <summary>
    /// Timestamp of the file as last reloaded. _pendingWriteTime holds a newer timestamp seen once
    /// and waiting for a second sighting.
    /// </summary>
    private static DateTime _loadedWriteTime;
    private static DateTime _pendingWriteTime;

    // Sound preview: after a reload, preview only the sounds whose settings actually changed.
    private static readonly Dictionary<string, string> LastSoundKeys = new(StringComparer.Ordinal);

    private static ManualLogSource Log => VampireAurasPlugin.Log;

    internal static void Init()
    {
        // Raised per changed entry, so only a flag is set. The refresh then runs once in the next
        // enabled frame with a filled entry list.
        AuraConfig.File.SettingChanged += (_, _) => _settingsDirty = true;
        // Baselines taken at start, so the first reload previews only real changes and live reload
        // ignores the file as loaded.
        InitSoundPreviewKeys();
        _loadedWriteTime = MainConfigWriteTime();
        _pendingWriteTime = _loadedWriteTime;
    }

    // ---- Small helpers ---------------------------------------------------

    /// <summary>Warnings are per session (and per distinct error), there is a constant stream of them otherwise.</summary>
    private static readonly HashSet<string> LoggedOnce = new(StringComparer.Ordinal);

    /// <summary>Logs the first occurrence of an error per location, exception type and message.</summary>
    internal static void LogExceptionOnce(string where, Exception ex)
    {
        // The key includes the message, so the same exception type with a different message logs
        // again. The set grows for the whole session.
        if (LoggedOnce.Add($"ex:{where}:{ex.GetType().Name}:{ex.Message}"))
            Log.LogError($"[{where}] {ex}");
    }

    internal static void LogWarningOnce(string key, string message)
    {
        // Keyed by the caller's key only, so a later, different message under the same key is
        // dropped.
        if (LoggedOnce.Add($"warn:{key}"))
            Log.LogWarning(message);
    }

    // ---- Lifecycle ---------------------------------------------------------

    /// <summary>Removes the container and all controllers so they can be rebuilt.</summary>
    internal static void Teardown(string reason)
    {
        // Leave edit mode first.
        EditMode.Exit(reason);

        if (_container != null)
        {
            UnityEngine.Object.Destroy(_container);
            Log.LogInfo($"Auras removed ({reason}).");
        }

        _container = null;
        _containerRt = null;
        // The help panel is a child of the container and is destroyed with it. Only the references
        // need clearing.
        _helpPanel = null;
        _helpPanelRt = null;
        _helpText = null;
        Controllers.Clear();
        _created = false;
        // After a teardown for any other reason, the next update takes the new-bar path once more.
        // That repeat is harmless because the container is already null.
        _parentPtr = IntPtr.Zero;
    }

    /// <summary>
    /// Called on every update of the AbilityBarParentMapper (main thread).
    /// </summary>
    internal static void OnAbilityBarUpdate(AbilityBarParentMapper mapper)
    {
        AbilityBarParent parent = mapper._AbilityBarParent;
        // Returning this early means no keys, reload or live poll are handled while there is no
        // bar.
        if (parent == null) return;

        // The bar is recreated per world/session; the manager persists -> our stuff belongs to the old parent.
        if (_parentPtr != parent.Pointer)
        {
            Teardown("new ability bar");
            // Teardown zeroes _parentPtr, so the new pointer must be stored after it.
            _parentPtr = parent.Pointer;
        }

        // Reload works before the Enabled switch, otherwise an invalid config could never be fixed while off.
        if (AuraConfig.ReloadKey.IsDown())
            ReloadConfig();
        else
            PollLiveReload();

        if (!AuraConfig.Enabled.Value)
        {
            // Enabled can be changed live -> follow it.
            if (_created || _container != null) Teardown("disabled in config");
            return;
        }

        AbilityBarParentBinderSystem binder = mapper._AbilityBarParentBinderSystem;
        Il2CppSystem.Collections.Generic.List<AbilityBarEntry.Data> data = binder?.Entries;
        // Returning before Create keeps Create waiting until the binder data exists too.
        if (data == null || data.Count == 0) return; // list not yet filled

        // Create exactly once per AbilityBarParent.
        if (!_created) Create(parent);

        // Retry until it succeeds.
        if (!_soundEventsDumped) _soundEventsDumped = ReadySound.TryDumpEvents();

        // Runs only while enabled and with filled data, so the sound check keys do nothing while
        // disabled.
        HandleSoundCheck();

        // Apply changed settings once.
        if (_settingsDirty)
        {
            // Cleared before refreshing, so a change raised during the refresh marks the next
            // frame instead of being lost.
            _settingsDirty = false;
            foreach (AuraSlotController controller in Controllers)
                if (!controller.Dead) controller.RefreshSettings();
        }

        UpdateEditMode();
        UpdateHelpPanel();
        // Unscaled, so a paused or slowed time scale does not freeze the auras.
        float dt = Time.unscaledDeltaTime;

        // A controller's own errors switch only that slot off (three in a row), never the whole frame.
        foreach (AuraSlotController controller in Controllers)
        {
            if (controller.Dead) continue;
            try
            {
                // SourceIndex was taken from parent.Entries. If the binder list is shorter, the
                // controller gets null instead of an out-of-range read.
                AbilityBarEntry.Data entryData = controller.SourceIndex < data.Count
                    ? data[controller.SourceIndex]
                    : null;
                controller.Update(entryData, _containerRt, dt);
                // Resets the error streak, so only consecutive failures count toward switching the
                // slot off.
                controller.RecordSuccess();
            }
            catch (Exception ex)
            {
                LogExceptionOnce($"Aura {controller.Slot.Key}", ex);
                if (controller.RecordError())
                    Log.LogWarning($"Aura {controller.Slot.Key} is switched off after {AuraSlotController.MaxConsecutiveErrors} errors in a row. " +
                                   "It comes back when the Auras are rebuilt (re-entering the world, or Enabled off and on).");
            }
        }
    }

    /// <summary>Edit mode toggle, ESC exits, and the drag/resize logic while it is active.</summary>
    private static void UpdateEditMode()
    {
        // activeInHierarchy is false whenever any parent is inactive, so hiding the HUD makes this
        // false.
        bool visible = _container != null && _container.activeInHierarchy;

        if (EditMode.Active)
        {
            // The HUD may be hidden while editing: then leave by itself.
            if (!visible)
            {
                EditMode.Exit("HUD hidden");
                return;
            }

            // Returning skips the toggle key below, so the same frame cannot both leave and
            // re-enter.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EditMode.Exit("ESC");
                return;
            }
        }

        if (AuraConfig.EditModeKey.IsDown())
        {
            // Entering needs a visible HUD, but leaving is always allowed.
            if (!EditMode.Active && !visible)
                Log.LogInfo("Edit mode is only available while the HUD is visible.");
            else
                EditMode.Toggle();
        }

        if (EditMode.Active)
            EditMode.Update(Controllers);
    }

    // ---- Container -------------------------------------------------------

    private static void Create(AbilityBarParent parent)
    {
        Il2CppSystem.Collections.Generic.List<AbilityBarEntry> entries = parent.Entries;
        // _created stays false here, so the next frame retries.
        if (entries == null || entries.Count == 0) return; // retry on the next frame

        // Set before the slots are built, so a missing or failing slot is warned about once per
        // bar, not every frame.
        _created = true;

        _container = UiUtil.CreateChild("VampireAuras_Container", parent.transform, out _containerRt);
        _containerRt.sizeDelta = Vector2.zero;

        // Not positioned by the bar's layout.
        LayoutElement le = _container.AddComponent<LayoutElement>();
        le.ignoreLayout = true;

        int created = 0;
        foreach (SlotConfig slot in AuraConfig.Slots)
        {
            // Exact, case-sensitive match on the GameObject name. The first match wins.
            int entryIndex = FindEntryIndex(entries, slot.EntryName);
            if (entryIndex < 0)
            {
                Log.LogWarning($"Slot {slot.Key}: vanilla entry '{slot.EntryName}' not found, no Aura for this slot.");
                continue;
            }

            // The same index is later used into the binder's Entries list, so both lists are
            // treated as having the same order.
            AuraSlotController controller = AuraSlotController.Create(slot, entryIndex, entries[entryIndex], _container.transform, out string error);
            if (controller == null)
            {
                Log.LogWarning($"Slot {slot.Key}: Aura not created ({error}).");
                continue;
            }

            Controllers.Add(controller);
            created++;
        }

        // Created after the controllers, so as a later sibling it draws on top of them.
        CreateHelpPanel(entries);

        Log.LogInfo($"{created} of {AuraConfig.Slots.Length} Auras created.");
    }

    private static int FindEntryIndex(Il2CppSystem.Collections.Generic.List<AbilityBarEntry> entries, string name)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            AbilityBarEntry entry = entries[i];
            if (entry != null && entry.name == name) return i;
        }

        return -1;
    }

    // ---- Help panel --------------------------------------------------------

    private static string HelpText =>
        $"VampireAuras edit mode   |   {AuraConfig.EditModeKey} / ESC: done\n" +
        "Drag: move   |   Mouse wheel: size   |   Middle click: reset size\n" +
        "Snaps onto its bar slot   |   " + SoundCheckKeysText() + ": sound check";

    private static string SoundCheckKeysText()
    {
        // Lists only the bound keys, and shows "no key" when neither is bound.
        bool forward = AuraConfig.SoundCheckKey.IsBound;
        bool backward = AuraConfig.SoundCheckPreviousKey.IsBound;
        if (forward && backward) return $"{AuraConfig.SoundCheckKey} / {AuraConfig.SoundCheckPreviousKey}";
        if (forward) return AuraConfig.SoundCheckKey.ToString();
        if (backward) return AuraConfig.SoundCheckPreviousKey.ToString();
        return "no key";
    }

    private static void CreateHelpPanel(Il2CppSystem.Collections.Generic.List<AbilityBarEntry> entries)
    {
        try
        {
            // Bar font, taken from the first entry with a keybind text.
            TMP_FontAsset font = null;
            // Stops at the first keybind text found. If none exists, the font stays null.
            for (int i = 0; i < entries.Count && font == null; i++)
                if (entries[i] != null && entries[i].KeybindText != null)
                    font = entries[i].KeybindText.font;

            // Parented to the container, so it is destroyed with it in Teardown.
            _helpPanel = UiUtil.CreateChild("VampireAuras_EditHelp", _container.transform, out _helpPanelRt);

            Image bg = _helpPanel.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.6f);
            bg.raycastTarget = false; // never steal clicks from the game bar or our dragging

            GameObject textGo = UiUtil.CreateChild("Text", _helpPanel.transform, out RectTransform textRt);
            // Stretches the text over the whole panel, so FitHelpPanel's size alone sets the text
            // area.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;
            _helpText = UiUtil.AddText(textGo, font, HelpText, 18f, TextAlignmentOptions.Center);

            FitHelpPanel();

            _helpPanel.SetActive(false); // hidden until edit mode or the sound check needs it
        }
        catch (Exception ex)
        {
            // A half-built panel stays under the container and goes with it. The nulls make
            // UpdateHelpPanel return early, while the auras keep running.
            LogExceptionOnce("CreateHelpPanel", ex);
            _helpPanel = null;
            _helpPanelRt = null;
            _helpText = null;
        }
    }

    /// <summary>Edit hint while edit mode is active, temporary sound info after the sound check keys.</summary>
    private static void UpdateHelpPanel()
    {
        if (_helpPanel == null) return;

        // The sound check text wins over the edit hint for its 3 seconds.
        bool soundCheck = Time.unscaledTime < _soundCheckUntil;
        bool show = soundCheck || (EditMode.Active && AuraConfig.EditModeShowHelp.Value);

        if (!show)
        {
            if (_helpPanel.activeSelf) _helpPanel.SetActive(false);
            return;
        }

        string wanted = soundCheck ? _soundCheckText : HelpText;
        // Text and size are only touched on change, which avoids a TextMeshPro re-layout every
        // frame.
        if (_helpText != null && _helpText.text != wanted)
        {
            _helpText.text = wanted;
            FitHelpPanel();
        }

        if (!_helpPanel.activeSelf) _helpPanel.SetActive(true);

        // Centered horizontally at a fixed screen height, keeping the container's z.
        if (_helpPanelRt != null && _containerRt != null)
            _helpPanelRt.position = new Vector3(Screen.width * 0.5f,
                Screen.height * HelpPanelHeight,
                _containerRt.position.z);
    }

    /// <summary>Size from the real text width, clamped to sane values when the preferred size is unusable.</summary>
    private static void FitHelpPanel()
    {
        if (_helpText == null || _helpPanelRt == null) return;

        float textWidth = _helpText.preferredWidth;
        float textHeight = _helpText.preferredHeight;
        // Fallbacks for an unusable preferred size. For example, 600x50 text gives a 640x64 panel.
        if (textWidth <= 0f || textWidth > 4000f) textWidth = 900f;
        if (textHeight <= 0f || textHeight > 1000f) textHeight = 80f;

        // 20 px horizontal padding, 7 px vertical padding.
        _helpPanelRt.sizeDelta = new Vector2(textWidth + 40f, textHeight + 14f);
    }

    private static void HandleSoundCheck()
    {
        bool forward = AuraConfig.SoundCheckKey.IsDown();
        // If both keys are pressed in one frame, forward wins.
        bool backward = !forward && AuraConfig.SoundCheckPreviousKey.IsDown();
        if (!forward && !backward) return;

        // Rebuilt on every press. Custom is left out of the cycle.
        List<SoundChoice> choices = new();
        foreach (SoundChoice choice in Enum.GetValues(typeof(SoundChoice)))
            if (choice != SoundChoice.Custom) choices.Add(choice);
        if (choices.Count == 0) return;

        // Adding Count keeps the value non-negative before %. With 5 choices, going back from 0
        // gives (0 - 1 + 5) % 5 = 4.
        if (_soundCheckIndex < 0) _soundCheckIndex = backward ? choices.Count - 1 : 0;
        else _soundCheckIndex = (_soundCheckIndex + (backward ? -1 : 1) + choices.Count) % choices.Count;

        SoundChoice checkedChoice = choices[_soundCheckIndex];
        bool played = ReadySound.Play(AuraConfig.SoundPath(checkedChoice), AuraConfig.SoundVolume.Value);
        string keys = AuraConfig.SoundCheckPreviousKey.IsBound
            ? $"{AuraConfig.SoundCheckKey}: next, {AuraConfig.SoundCheckPreviousKey}: previous"
            : $"{AuraConfig.SoundCheckKey}: next";

        // Shown 1-based, so "1/5" is index 0.
        _soundCheckText = $"Sound check {_soundCheckIndex + 1}/{choices.Count}: {checkedChoice}" + (played ? "" : " (could not be played)")
                          + "   |   " + keys;
        _soundCheckUntil = Time.unscaledTime + SoundCheckShowSeconds;
        Log.LogInfo(_soundCheckText);
    }

    // ---- Sound preview on changed settings ------------------------------------

    /// <summary>Only the values relevant for the global ready sound.</summary>
    private static string GlobalSoundKey()
        => $"{AuraConfig.SoundEnabled.Value}|{AuraConfig.SoundChoiceSetting.Value}|{AuraConfig.SoundVolume.Value}|{AuraConfig.SoundCustomEvent.Value}";

    /// <summary>
    /// Any change to either value changes the string. Enabled is not part of any key, so toggling
    /// it alone previews nothing.
    /// </summary>
    private static string SlotSoundKey(SlotConfig slot)
        => $"{slot.ReadySound.Value}|{slot.ReadySoundVolume.Value}";

    private static void InitSoundPreviewKeys()
    {
        // The global entry shares the dictionary with the slot keys under "*".
        LastSoundKeys["*"] = GlobalSoundKey();
        foreach (SlotConfig slot in AuraConfig.Slots)
            LastSoundKeys[slot.Key] = SlotSoundKey(slot);
    }

    /// <summary>Plays the ready sounds whose effective setting actually changed since the last check (global and per slot).</summary>
    private static void PreviewChangedSounds()
    {
        // Keys are updated even while disabled and nothing plays then, so re-enabling does not
        // replay older changes.
        bool enabled = AuraConfig.Enabled.Value;

        string globalKey = GlobalSoundKey();
        // A missing entry yields null, which differs from every built key, so an unknown slot
        // counts as changed.
        LastSoundKeys.TryGetValue("*", out string lastGlobal);
        if (globalKey != lastGlobal)
        {
            LastSoundKeys["*"] = globalKey;
            if (enabled && AuraConfig.TryGetGlobalSound(out string eventName, out float volume) && ReadySound.Play(eventName, volume))
                Log.LogInfo($"Ready sound preview (global): {AuraConfig.SoundChoiceSetting.Value}");
        }

        foreach (SlotConfig slot in AuraConfig.Slots)
        {
            string key = SlotSoundKey(slot);
            LastSoundKeys.TryGetValue(slot.Key, out string lastSlot);
            if (key == lastSlot) continue;

            LastSoundKeys[slot.Key] = key;
            if (enabled && AuraConfig.TryGetSlotSound(slot, out string eventName, out float volume) && ReadySound.Play(eventName, volume))
                Log.LogInfo($"Ready sound preview ({slot.Key}): {slot.ReadySound.Value}");
        }
    }

    // ---- Config reload (keybind, live) ---------------------------------------

    /// <summary>Reloads the main config and, outside edit mode, the layout file.</summary>
    private static void ReloadConfig()
    {
        try
        {
            ReloadMainConfig();

            if (EditMode.Active)
            {
                Log.LogInfo("Config reloaded. The layout file is not re-read while the edit mode is active.");
            }
            else
            {
                AuraConfig.LayoutFile.Reload();
                Log.LogInfo("Config reloaded.");
            }

            PreviewChangedSounds();
        }
        catch (Exception ex)
        {
            LogExceptionOnce("ReloadConfig", ex);
        }
    }

    /// <summary>Re-reads the main config file quietly (no write-backs for entries the file omits).</summary>
    private static void ReloadMainConfig()
    {
        bool saveOnConfigSet = AuraConfig.File.SaveOnConfigSet;
        // The finally restores the previous value even if Reload throws.
        AuraConfig.File.SaveOnConfigSet = false;
        try { AuraConfig.File.Reload(); }
        finally { AuraConfig.File.SaveOnConfigSet = saveOnConfigSet; }

        _settingsDirty = true; // applied on the next frame
        // Read after the reload, so the poll does not see this write as new. Resetting the pending
        // time drops any half-confirmed timestamp.
        _loadedWriteTime = MainConfigWriteTime();
        _pendingWriteTime = _loadedWriteTime;
    }

    private static DateTime MainConfigWriteTime()
    {
        try
        {
            string path = AuraConfig.File.ConfigFilePath;
            // MinValue means missing or unreadable. PollLiveReload ignores it, so a deleted file
            // never triggers a reload.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>Reloads automatically when the main config file changes on disk (settled over two polls).</summary>
    private static void PollLiveReload()
    {
        // Reached only when the reload key is not down this frame, but it still runs while Enabled
        // is off.
        if (!AuraConfig.LiveReload.Value) return;

        float now = Time.unscaledTime;
        // The field starts at 0, so the first poll checks immediately. After that, the file is
        // read at most every 0.5 s.
        if (now < _nextLiveReloadPoll) return;
        _nextLiveReloadPoll = now + LiveReloadPollSeconds;

        DateTime current = MainConfigWriteTime();
        if (current == DateTime.MinValue || current == _loadedWriteTime) return;

        // Two checks with the same new timestamp = writing finished.
        if (current != _pendingWriteTime)
        {
            // For example, a poll sees T1 and stores it, and the next poll sees T1 again and
            // reloads. A write of T2 in between restarts the wait.
            _pendingWriteTime = current;
            return;
        }

        try
        {
            // If this throws, _loadedWriteTime stays old, so every poll retries while the error is
            // logged once.
            ReloadMainConfig();
            Log.LogInfo("Config file changed, reloaded (LiveReload).");
            PreviewChangedSounds();
        }
        catch (Exception ex)
        {
            LogExceptionOnce("LiveReload", ex);
        }
    }
}
