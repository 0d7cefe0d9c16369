using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace VampireAuras;

/// <summary>
/// Edit mode: live layout editing. While it is on, the aura under the cursor is highlighted and can be
/// grabbed with the left mouse button and dropped anywhere. Mouse wheel over an aura resizes it and
/// middle click puts it back on GlobalScale; positions and custom sizes are written into the layout
/// config file when edit mode is left.
/// </summary>
internal static class EditMode
{
    /// <summary>
    /// One wheel notch changes the size by 0.05, e.g. 1.00 to 1.05, always kept within the 0.4 to 3
    /// range below.
    /// </summary>
    private const float ScaleStep = 0.05f;

    internal static bool Active { get; private set; }

    /// <summary>
    /// Holds the layout file's own SaveOnConfigSet from Enter so that Exit can put it back.
    /// </summary>
    private static bool _savedSaveOnConfigSet;
    private static AuraSlotController? _dragged;
    private static Vector2 _dragOffset;

    internal static void Toggle()
    {
        if (Active)
            Exit("edit mode key");
        else
            Enter();
    }

    internal static void Enter()
    {
        // Without this guard a second Enter would record false as the saved setting, and Exit
        // would then leave per-change saving off.
        if (Active) return;
        Active = true;
        _dragged = null;
        Patches.ConsumedInputsDetour.ResetLog();
        // Batch any saving while we work: one write on exit instead of one per mouse move.
        _savedSaveOnConfigSet = AuraConfig.LayoutFile.SaveOnConfigSet;
        AuraConfig.LayoutFile.SaveOnConfigSet = false;
        VampireAurasPlugin.Log.LogInfo(
            $"Edit mode ON. Drag with the left mouse button, mouse wheel = size, middle click = back to GlobalScale, " +
            $"{AuraConfig.EditModeKey} or ESC = finish.");
        if (IsRetroCameraLoaded())
            VampireAurasPlugin.Log.LogInfo(
                "RetroCamera is loaded. Editing works in its action mode too, but the cursor flickers; " +
                "turn the action mode off with its hotkey to stop that.");
    }

    internal static void Exit(string reason)
    {
        if (!Active) return;
        Active = false;
        _dragged = null;
        try
        {
            AuraConfig.LayoutFile.Save();
            VampireAurasPlugin.Log.LogInfo(
                $"Edit mode OFF ({reason}). Positions and sizes saved to {AuraConfig.LayoutFileName}.");
        }
        catch (System.Exception ex)
        {
            VampireAurasPlugin.Log.LogError(
                $"Edit mode OFF ({reason}), but saving {AuraConfig.LayoutFileName} failed: {ex.Message}");
        }
        finally
        {
            // This runs in finally so that per-change saving is restored even when the save above
            // throws.
            AuraConfig.LayoutFile.SaveOnConfigSet = _savedSaveOnConfigSet;
        }
    }

    /// <summary>
    /// Called once per frame, after every aura controller has updated its own rect and highlight.
    /// <paramref name="controllers"/> must be ordered back to front (last one drawn is on top).
    /// </summary>
    internal static void Update(System.Collections.Generic.List<AuraSlotController> controllers)
    {
        if (!Active) return;

        // Keep the cursor free and visible every frame while editing.
        UnityEngine.Cursor.visible = true;
        UnityEngine.Cursor.lockState = CursorLockMode.None;

        Vector2 mouse = Input.mousePosition; // bottom left origin

        AuraSlotController? hovered = null;
        // The list runs back to front, so walking it backwards picks the topmost aura where
        // several overlap.
        for (int i = controllers.Count - 1; i >= 0; i--) // front most first
        {
            if (controllers[i].ContainsScreenPoint(mouse))
            {
                hovered = controllers[i];
                break;
            }
        }

        // Releasing the button ends the drag wherever the cursor is. A new grab needs a fresh
        // press over an aura.
        if (_dragged != null && !Input.GetMouseButton(0))
            _dragged = null;
        if (_dragged == null && hovered != null && Input.GetMouseButtonDown(0))
        {
            _dragged = hovered;
            // Example: the center is at (500,300) and the mouse at (510,290), so the offset is
            // (-10,10). The center then follows the mouse at that distance.
            _dragOffset = hovered.ScreenCenter() - mouse; // keep the aura under the same spot it was grabbed
        }

        bool snappedThisFrame = false;
        if (_dragged != null)
        {
            Vector2 target = mouse + _dragOffset;
            SlotConfig slot = _dragged.Slot;

            // Within the snap distance the source ability slot wins, and with match size on the
            // copy also takes over the source's size.
            if (AuraConfig.EditModeSnapToSlot.Value
                && _dragged.TryGetSourceScreenCenter(out Vector2 sourceCenter)
                && Vector2.Distance(target, sourceCenter) <= AuraConfig.EditModeSnapDistance.Value)
            {
                target = sourceCenter;
                snappedThisFrame = true;
                if (AuraConfig.EditModeSnapMatchSize.Value)
                {
                    // Uses the same 0.4 to 3 range as the wheel, rounded to three decimals, e.g.
                    // 1.23456 becomes 1.235.
                    float ratio = UnityEngine.Mathf.Round(
                        UnityEngine.Mathf.Clamp(_dragged.ScaleMatchingSource(), AuraConfig.MinScale, AuraConfig.MaxScale) * 1000f) / 1000f;
                    // Only writes on a real change, so holding the aura at the snap point does not
                    // rewrite the same value every frame.
                    if (!UnityEngine.Mathf.Approximately(slot.Scale.Value, ratio))
                        slot.Scale.Value = ratio;
                    if (!slot.CustomScale.Value)
                        slot.CustomScale.Value = true; // pin the size; while off it would follow GlobalScale
                }
            }

            // Stored as a fraction of the screen, clamped to 0..1 and rounded to five decimals,
            // e.g. x = 960 on a 1920 wide screen gives 0.5.
            slot.PosX.Value =
                Mathf.Round(Mathf.Clamp01(target.x / Screen.width) * 100000f) / 100000f;
            slot.PosY.Value =
                Mathf.Round(Mathf.Clamp01(target.y / Screen.height) * 100000f) / 100000f;
        }

        // While dragging, the wheel and middle click act on the dragged aura even if another one
        // is hovered.
        AuraSlotController? focused = _dragged ?? hovered;
        if (focused != null)
        {
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                float current = focused.Slot.EffectiveScale;
                float next = Mathf.Clamp(current + Mathf.Sign(scroll) * ScaleStep, AuraConfig.MinScale, AuraConfig.MaxScale);
                // Rounded to two decimals, e.g. an EffectiveScale of 1.237 plus 0.05 gives 1.287,
                // stored as 1.29.
                focused.Slot.Scale.Value = Mathf.Round(next * 100f) / 100f;
                if (!focused.Slot.CustomScale.Value)
                    focused.Slot.CustomScale.Value = true;
            }

            // This only clears the flag; the stored Scale value is left as it is.
            if (Input.GetMouseButtonDown(2))
                focused.Slot.CustomScale.Value = false;
        }

        // Every controller is rewritten each frame, so the previous target loses its highlight and
        // snap mark.
        foreach (AuraSlotController c in controllers)
        {
            c.EditHighlighted = c == focused;
            c.EditSnapped = snappedThisFrame && c == _dragged;
        }
    }

    private static bool IsRetroCameraLoaded()
    {
        try
        {
            var chainloader = IL2CPPChainloader.Instance;
            if (chainloader == null) return false;
            foreach (var info in chainloader.Plugins.Values)
                if (info?.Metadata != null && info.Metadata.Name == "RetroCamera")
                    return true;
        }
        catch (System.Exception ex)
        {
            // A failed lookup is logged and counts as not loaded.
            VampireAurasPlugin.Log.LogWarning($"Could not check for RetroCamera: {ex.Message}");
        }
        return false;
    }
}
