/*
 * Builds and drives one clone of a game ability bar entry. Create instantiates the source under a
 * container and discards it when it lacks an AbilityBarEntry or when AuraMirror finds the two
 * hierarchies differ. Otherwise it centers the anchors, turns off input, measures a base size and
 * builds AuraEffects. Each Update steps the ReadyStateMachine, passes its event to the effects and
 * works out an opacity. It then either hides the clone through its CanvasGroup or mirrors the
 * source, renders effects and places the clone. Consecutive errors are counted, and the third in a
 * row disarms the slot.
 */
using System;
using BepInEx.Logging;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VampireAuras;

/// <summary>
/// Owns the clone of one Ability Bar slot: its RectTransform placement, visibility, the mirror of
/// the game's child Images/TMPs/CanvasGroups, and the aura effects attached to the clone's own Image.
/// </summary>
internal class AuraSlotController
{
    internal readonly SlotConfig Slot;
    internal readonly int SourceIndex;
    /// <summary>
    /// Set only by RecordError and never cleared.
    /// </summary>
    internal bool Dead { get; private set; }

    internal bool EditHighlighted;
    internal bool EditSnapped;

    /// <summary>
    /// _consecutiveErrors is zeroed by RecordSuccess, so only an unbroken run of this many errors
    /// disarms the slot.
    /// </summary>
    internal const int MaxConsecutiveErrors = 3;
    private int _consecutiveErrors;

    private readonly AbilityBarEntry _source;
    private readonly AbilityBarEntry _clone;
    private readonly RectTransform _rt;
    private readonly RectTransform _srcRt;
    private readonly AuraMirror _mirror;
    private readonly ReadyStateMachine _ready;
    /// <summary>
    /// Assigned in Create after construction, so a controller is usable only once Create has
    /// returned it.
    /// </summary>
    private AuraEffects _effects;
    private Vector2 _baseSize;
    /// <summary>
    /// Refreshed each Update; ContainsScreenPoint reports nothing while it is false.
    /// </summary>
    private bool _visible;

    private AuraSlotController(SlotConfig slot, int sourceIndex, AbilityBarEntry source, AbilityBarEntry clone)
    {
        Slot = slot;
        SourceIndex = sourceIndex;
        _source = source;
        _clone = clone;
        _rt = clone.GetComponent<RectTransform>();
        _srcRt = source.GetComponent<RectTransform>();
        _mirror = new AuraMirror(source, clone);
        _ready = new ReadyStateMachine(slot.Key);
    }

    internal static AuraSlotController Create(SlotConfig slot, int sourceIndex, AbilityBarEntry source, Transform container, out string error)
    {
        // worldPositionStays false keeps the clone's local layout values relative to the
        // container.
        GameObject go = UnityEngine.Object.Instantiate(source.gameObject, container, worldPositionStays: false);
        go.name = "VampireAura_" + slot.Key;

        AbilityBarEntry clone = go.GetComponent<AbilityBarEntry>();
        if (clone == null)
        {
            UnityEngine.Object.Destroy(go);
            error = "clone has no AbilityBarEntry component";
            return null;
        }

        AuraSlotController ctrl = new AuraSlotController(slot, sourceIndex, source, clone);
        // The mirror pairs components by index, so differing counts or child names would make each
        // frame's Copy write onto the wrong objects.
        if (!ctrl._mirror.HierarchiesMatch())
        {
            UnityEngine.Object.Destroy(go);
            error = "source and clone hierarchies differ";
            return null;
        }

        // Self-centered anchors so the script positions the clone on its own center
        ctrl._rt.anchorMin = new Vector2(0.5f, 0.5f);
        ctrl._rt.anchorMax = new Vector2(0.5f, 0.5f);
        ctrl._rt.pivot = new Vector2(0.5f, 0.5f);

        // A mirror never takes input
        foreach (Graphic g in go.GetComponentsInChildren<Graphic>(includeInactive: true))
            g.raycastTarget = false;
        if (clone.Alpha != null)
        {
            clone.Alpha.interactable = false;
            clone.Alpha.blocksRaycasts = false;
            clone.Alpha.alpha = 0f; // the first Update copies the real alpha before anything renders
        }

        // Read after the anchors and pivot are centered; the 50x50 fallback also feeds AuraEffects
        // and ScaleMatchingSource.
        ctrl._baseSize = ctrl._rt.rect.size;
        if (ctrl._baseSize.x <= 0f || ctrl._baseSize.y <= 0f)
            ctrl._baseSize = new Vector2(50f, 50f); // fallback when the source has no measurable size yet

        ctrl._effects = new AuraEffects(slot, clone, ctrl._baseSize);
        // Must follow the AuraEffects assignment, since RefreshSettings calls into it.
        ctrl.RefreshSettings();

        error = null;
        return ctrl;
    }

    internal void RefreshSettings()
    {
        _effects.RefreshSettings();
        _mirror.RefreshVisibilityFlags();
    }

    internal void Update(AbilityBarEntry.Data data, RectTransform containerRt, float dt)
    {
        if (!IsAlive())
            return;

        // A GuidHash of 0 counts as an empty slot.
        bool abilityPresent = data != null && data.AbilityId.GuidHash != 0;

        // 1) Ready-state machine
        ReadyEvent evt = _ready.Step(data, abilityPresent);

        // 2) Effects
        _effects.OnReadyEvent(evt);
        // On Reset the effects get a zero time step, so nothing advances on the frame an ability
        // appears or changes.
        _effects.Tick(evt == ReadyEvent.Reset ? 0f : dt, _ready.Busy);

        // 3) Visibility + placement
        bool inEdit = EditMode.Active;
        // With everything enabled and an ability present outside edit mode, opacity comes from
        // CurrentOpacity. Edit mode gives 1 even for an empty slot, and an inactive source gives
        // 0.
        float opacity = AuraConfig.Enabled.Value
                        && Slot.Enabled.Value
                        && (abilityPresent || inEdit)
                        && _source.gameObject.activeSelf
            ? (inEdit ? 1f : CurrentOpacity())
            : 0f;

        CanvasGroup cg = _clone.Alpha;
        // Near-zero opacity counts as hidden and skips Copy, Render and Place entirely.
        _visible = opacity > 0.001f;
        if (!_visible)
        {
            if (cg != null && cg.alpha != 0f)
                cg.alpha = 0f; // cheap hide
            return;
        }

        // Copy skips the clone's own Alpha group, so the alpha written below is not overwritten.
        _mirror.Copy();
        if (cg != null)
        {
            float sourceAlpha = _source.Alpha != null ? _source.Alpha.alpha : 1f;
            // For example, a source alpha of 0.8 and an opacity of 0.5 give 0.4.
            cg.alpha = sourceAlpha * opacity;
        }
        _effects.Render(inEdit, inEdit && EditHighlighted, EditSnapped);
        Place(containerRt, _effects.PulseScale());
    }

    /// <summary>
    /// FadeProgress 0 yields ActiveOpacity and 1 yields the slot's idle opacity.
    /// </summary>
    private float CurrentOpacity()
        => Mathf.Lerp(AuraConfig.ActiveOpacity.Value, Slot.EffectiveIdleOpacity, _effects.FadeProgress());

    private float CurrentIdleSizeFactor()
    {
        if (EditMode.Active)
            return 1f; // never resize while editing
        return Mathf.Lerp(1f, Slot.EffectiveIdleSizeFactor, _effects.FadeProgress());
    }

    private void Place(RectTransform containerRt, float pulseScale)
    {
        if (_rt == null || containerRt == null)
            return;

        // PosX/PosY are fractions of the screen (origin bottom-left)
        Vector2 screen = new Vector2(Screen.width * Slot.PosX.Value, Screen.height * Slot.PosY.Value);
        // If the point cannot be projected onto the container, the previous position is kept.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(containerRt, screen, null, out Vector3 world))
            _rt.position = world;

        // Only the configured scale is clamped; pulse and idle factors apply afterwards. For
        // example, 1.2 × 1.1 × 1 = 1.32.
        float s = Mathf.Clamp(Slot.EffectiveScale, AuraConfig.MinScale, AuraConfig.MaxScale) * pulseScale * CurrentIdleSizeFactor();
        _rt.localScale = new Vector3(s, s, 1f);
    }

    internal bool ContainsScreenPoint(Vector2 screenPoint)
    {
        // A zero Pointer means the native object is gone even though the managed wrapper exists.
        if (!_visible || _rt == null || _rt.Pointer == IntPtr.Zero)
            return false;
        return RectTransformUtility.RectangleContainsScreenPoint(_rt, screenPoint, null);
    }

    internal Vector2 ScreenCenter()
    {
        Vector3 p = _rt.position;
        return new Vector2(p.x, p.y);
    }

    /// <summary>Screen center of the game's own entry, if it still exists. Used by the snap tool.</summary>
    internal bool TryGetSourceScreenCenter(out Vector2 center)
    {
        center = Vector2.zero;
        if (_srcRt == null || _srcRt.Pointer == IntPtr.Zero || !_source.gameObject.activeInHierarchy)
            return false;
        // Transforming the rect's center rather than the position handles pivots that are not
        // centered.
        Vector3 p = _srcRt.TransformPoint(_srcRt.rect.center);
        center = new Vector2(p.x, p.y);
        return true;
    }

    internal float ScaleMatchingSource()
    {
        if (_srcRt == null || _rt == null || _rt.parent == null)
            return Slot.EffectiveScale;
        // For example, a source 60 wide at lossy scale 1 against a 50 base under a parent at scale
        // 1 gives 1.2.
        float sourceSize = _srcRt.rect.width * _srcRt.lossyScale.x;
        float baseSizeWorld = _baseSize.x * _rt.parent.lossyScale.x;
        return baseSizeWorld > 0f ? sourceSize / baseSizeWorld : Slot.EffectiveScale;
    }

    internal void RecordSuccess() => _consecutiveErrors = 0;

    /// <summary>Counts an exception from this slot's Update; after a few in a row the slot is disarmed.</summary>
    internal bool RecordError()
    {
        // Once Dead, further errors return false, so true is returned at most once.
        if (Dead || ++_consecutiveErrors < MaxConsecutiveErrors)
            return false;

        Dead = true;
        _visible = false;
        try
        {
            if (_clone != null && _clone.Pointer != IntPtr.Zero)
                _clone.gameObject.SetActive(false);
        }
        catch
        {
            // The Il2Cpp object may already be half-destroyed; nothing left to hide
        }
        return true;
    }

    /// <summary>
    /// Both the clone and the source must still exist natively, because Update reads the source
    /// every frame.
    /// </summary>
    internal bool IsAlive()
        => _clone != null && _clone.Pointer != IntPtr.Zero
           && _source != null && _source.Pointer != IntPtr.Zero;
}
