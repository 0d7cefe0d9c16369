/*
 * Builds and drives the effect images on one cloned ability bar entry: a glow behind it, a plain
 * flash and a four-ray star flash in front, an edit overlay and a key label. Ready events passed
 * to OnReadyEvent start or stop timers, Tick advances them by frame time, and Render turns them
 * into image alphas, while PulseScale and FadeProgress hand scale and fade values to the caller.
 * The colors start as the default all-zero Color, which is fully transparent, until
 * RefreshSettings parses them from the config.
 */
using BepInEx.Configuration;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VampireAuras;

// The visual effects attached to a single AbilityBarEntry clone: the outer glow, the shape
// flash, the edit-mode overlay/label, and the timed effect envelope. Every effect image has
// "raycastTarget" off so it never takes clicks from the entry.
internal class AuraEffects
{
    // Edit-mode-only highlight strengths.
    private const float EditHighlightAlpha = 0.6f;
    private const float EditOverlayAlpha = 0.12f;
    private const float EditOverlaySnappedAlpha = 0.25f;

    private readonly SlotConfig _slot;
    private readonly AbilityBarEntry _clone;
    /// <summary>
    /// Size of the entry; the glow, flash, overlay, star bars and label are all sized or placed
    /// from it.
    /// </summary>
    private readonly Vector2 _baseSize;
    private readonly Image _glow;
    private readonly RectTransform _glowRt;
    private readonly Image _flash;
    /// <summary>
    /// Decides whether the single flash image or the four star rays receive the flash alpha in
    /// Render.
    /// </summary>
    private bool _flashIsStar;
    private readonly Image[] _starRays = new Image[4];
    private readonly RectTransform[] _starRayRts = new RectTransform[4];
    private readonly Image _editOverlay;
    private readonly GameObject _labelGo;
    private Color _readyGlowColor;
    private Color _chargeGlowColor;
    private Color _flashColor;
    /// <summary>
    /// Whichever of the ready or charge color ApplyGlowStyle last picked; Render tints the glow
    /// with it.
    /// </summary>
    private Color _activeGlowColor;
    /// <summary>
    /// Busy flag from the latest Tick, read by FadeProgress.
    /// </summary>
    private bool _busy;
    private bool _effectPulse;
    private bool _effectGlow;
    /// <summary>
    /// Tells RefreshSettings which glow config to reapply while an effect runs.
    /// </summary>
    private bool _effectCompletelyReady;
    /// <summary>
    /// Seconds into the pulse/glow effect, or -1 when none is running; the flash timer below uses
    /// the same convention.
    /// </summary>
    private float _effectTimer = -1f;
    private float _flashTimer = -1f;
    /// <summary>
    /// Seconds the slot has been idle with no effect running; busy ticks and Reset put it back to
    /// 0.
    /// </summary>
    private float _fadeTimer;

    internal AuraEffects(SlotConfig slot, AbilityBarEntry clone, Vector2 baseSize)
    {
        _slot = slot;
        _clone = clone;
        _baseSize = baseSize;

        _glow = CreateEffectImage("VampireAura_Glow", GlowSprite.Get(GlowShape.Round), out _glowRt);
        // UI children draw in sibling order, so first sibling puts the glow behind the entry's own
        // graphics.
        _glowRt.SetAsFirstSibling();

        _flash = CreateEffectImage("VampireAura_Flash", GlowSprite.GetFlash(), out var flashRt);
        // The star root and overlay are moved to last afterwards, so among these three the overlay
        // ends on top, then the star, then the flash.
        flashRt.SetAsLastSibling();
        flashRt.sizeDelta = _baseSize;

        // Four rounded bars at 0/90/45/135 degrees.
        var starRoot = UiUtil.CreateChild("VampireAura_FlashStar", _clone.transform, out var starRootRt);
        starRootRt.sizeDelta = Vector2.zero;
        starRootRt.SetAsLastSibling();
        // Rays 0 and 1 (0° and 90°) get the long bars in ApplyFlashStyle; the diagonals get the
        // short ones.
        float[] angles = [0f, 90f, 45f, 135f];
        for (int i = 0; i < 4; i++)
        {
            _starRays[i] = CreateEffectImage("Ray" + i, GlowSprite.Get(GlowShape.Round), out _starRayRts[i], starRoot.transform);
            _starRayRts[i].localEulerAngles = new Vector3(0f, 0f, angles[i]);
        }

        _editOverlay = CreateEffectImage("VampireAura_EditOverlay", null, out var overlayRt);
        overlayRt.sizeDelta = _baseSize;
        overlayRt.SetAsLastSibling();

        _labelGo = CreateLabel();
    }

    /// <summary>
    /// Places the label centered just above the entry: bottom-middle pivot, 4 units over the top
    /// edge (a 64-high entry gives y = 36), three entries wide and 22 high; returns null on
    /// failure, which Render tolerates.
    /// </summary>
    private GameObject CreateLabel()
    {
        try
        {
            // With no keybind text the label is created with a null font.
            var font = _clone.KeybindText != null ? _clone.KeybindText.font : null;
            var go = UiUtil.CreateChild("VampireAura_Label", _clone.transform, out var rt);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, _baseSize.y * 0.5f + 4f);
            rt.sizeDelta = new Vector2(_baseSize.x * 3f, 22f);
            UiUtil.AddText(go, font, _slot.Key, 16f, TMPro.TextAlignmentOptions.Bottom);
            go.SetActive(false);
            return go;
        }
        catch (System.Exception e)
        {
            AuraManager.LogExceptionOnce("CreateLabel", e);
            return null;
        }
    }

    /// <summary>
    /// Images start disabled and are shown only once Render gives them alpha above the threshold;
    /// parent defaults to the clone.
    /// </summary>
    private Image CreateEffectImage(string name, Sprite sprite, out RectTransform rt, Transform parent = null)
    {
        var go = UiUtil.CreateChild(name, parent ?? _clone.transform, out rt);
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        img.enabled = false;
        return img;
    }

    // ---------------- kinds, shapes and colors ----------------

    internal void RefreshSettings()
    {
        _readyGlowColor = ParseColor(AuraConfig.ReadyGlow.ColorHex, AuraConfig.ReadyGlow.FallbackColor);
        _chargeGlowColor = ParseColor(AuraConfig.ChargeGlow.ColorHex, AuraConfig.ChargeGlow.FallbackColor);
        _flashColor = ParseColor(AuraConfig.FlashColor, Color.white);
        // A running glow gets its shape and size reapplied so config changes show at once.
        if (_effectTimer >= 0 && _effectGlow)
            ApplyGlowStyle(_effectCompletelyReady ? AuraConfig.ReadyGlow : AuraConfig.ChargeGlow);
        ApplyFlashStyle();
    }

    private void ApplyFlashStyle()
    {
        _flashIsStar = AuraConfig.FlashShapeSetting.Value == FlashShape.Star;
        // Example: base 64x48, StarSize 2, ShortPoints 0.5, PointWidth 0.1 gives long bars
        // 128x12.8 and short bars 64x12.8; out-of-range settings are clamped first.
        float maxDim = Mathf.Max(_baseSize.x, _baseSize.y);
        float bar = maxDim * Mathf.Clamp(AuraConfig.FlashStarSize.Value, 1f, 4f);
        float shortBar = bar * Mathf.Clamp(AuraConfig.FlashStarShortPoints.Value, 0.2f, 1f);
        float pointWidth = bar * Mathf.Clamp(AuraConfig.FlashStarPointWidth.Value, 0.05f, 0.3f);
        for (int i = 0; i < 4; i++)
        {
            // Skip rays that were destroyed along with the clone.
            if (_starRayRts[i] == null || _starRayRts[i].Pointer == System.IntPtr.Zero) continue;
            _starRayRts[i].sizeDelta = i < 2 ? new Vector2(bar, pointWidth) : new Vector2(shortBar, pointWidth);
        }
    }

    private static Color ParseColor(ConfigEntry<string> entry, Color fallback)
    {
        if (GlowSprite.TryParseHex(entry.Value, out var c)) return c;
        // The warning key includes the bad value, so each distinct invalid value gets its own key.
        AuraManager.LogWarningOnce(
            $"color:{entry.Definition.Section}:{entry.Definition.Key}:{entry.Value}",
            $"[{entry.Definition.Section}] {entry.Definition.Key} = '{entry.Value}' is not a valid #RRGGBB color, using the default.");
        return fallback;
    }

    private void ApplyGlowStyle(GlowConfig glow)
    {
        if (_glow == null || _glow.Pointer == System.IntPtr.Zero) return; // destroyed, see ApplyFlashStyle
        _glow.sprite = GlowSprite.Get(glow.Shape.Value);
        _glowRt.sizeDelta = _baseSize * Mathf.Clamp(glow.Size.Value, 1.2f, 3f);
        // Chosen by reference: any GlowConfig other than ReadyGlow gets the charge color.
        _activeGlowColor = ReferenceEquals(glow, AuraConfig.ReadyGlow) ? _readyGlowColor : _chargeGlowColor;
    }

    // ---------------- timed effect ----------------

    /// <summary>Feed a <see cref="ReadyEvent"/> produced by <see cref="ReadyStateMachine"/>.</summary>
    internal void OnReadyEvent(ReadyEvent ev)
    {
        switch (ev)
        {
            // Stops both effects and restarts the idle count; event values not listed here do
            // nothing.
            case ReadyEvent.Reset:
                _effectTimer = -1f;
                _flashTimer = -1f;
                _fadeTimer = 0f;
                break;
            case ReadyEvent.ChargeRestored:
                StartReadyEffect(completelyReady: false);
                break;
            case ReadyEvent.CompletelyReady:
                StartReadyEffect(completelyReady: true);
                break;
            case ReadyEvent.UpgradedToCompletelyReady:
                UpgradeToCompletelyReady();
                break;
        }
    }

    private void StartReadyEffect(bool completelyReady)
    {
        _effectCompletelyReady = completelyReady;
        var glow = completelyReady ? AuraConfig.ReadyGlow : AuraConfig.ChargeGlow;
        _effectPulse = AuraConfig.EnableReadyPulse.Value;
        _effectGlow = glow.Enabled.Value;
        if (_effectGlow) ApplyGlowStyle(glow);
        // With neither pulse nor glow enabled the timer stays -1, so Tick keeps counting toward
        // the fade.
        _effectTimer = (_effectPulse || _effectGlow) ? 0f : -1f;

        // A completely ready slot flashes whenever flashing is on; a restored charge flashes only
        // with FlashOnChargeReady. The sound follows the same rule.
        if (AuraConfig.FlashEnabled.Value && (completelyReady || AuraConfig.FlashOnChargeReady.Value))
            _flashTimer = 0f;
        if (completelyReady || AuraConfig.SoundOnChargeReady.Value)
            PlayReadySound();
    }

    // Turns a charge-restored effect into a completely-ready one without restarting what is
    // already running; the flash and sound are added only when the charge restore didn't
    // already produce them.
    private void UpgradeToCompletelyReady()
    {
        _effectCompletelyReady = true;
        _effectGlow = AuraConfig.ReadyGlow.Enabled.Value;
        if (_effectGlow) ApplyGlowStyle(AuraConfig.ReadyGlow);
        // An effect still running keeps its elapsed time instead of restarting.
        if (_effectTimer < 0 && (_effectPulse || _effectGlow)) _effectTimer = 0f;
        if (_flashTimer < 0 && AuraConfig.FlashEnabled.Value && !AuraConfig.FlashOnChargeReady.Value)
            _flashTimer = 0f;
        if (!AuraConfig.SoundOnChargeReady.Value) PlayReadySound();
    }

    private void PlayReadySound()
    {
        // Sound is gated by the global and slot switches, which the visual effects here do not
        // check.
        if (!AuraConfig.Enabled.Value || !_slot.Enabled.Value) return;
        if (AuraConfig.TryGetSlotSound(_slot, out var path, out var volume))
            ReadySound.Play(path, volume);
    }

    internal void Tick(float dt, bool busy)
    {
        _busy = busy;
        if (busy) _fadeTimer = 0f;
        if (_effectTimer >= 0f)
        {
            _effectTimer += dt;
            // Example: PulseDuration 1.5 at dt 0.016 ends the effect after about 94 ticks, setting
            // the timer back to -1.
            if (_effectTimer >= AuraConfig.PulseDuration.Value) _effectTimer = -1f;
        }
        if (_flashTimer >= 0f)
        {
            _flashTimer += dt;
            if (_flashTimer >= AuraConfig.FlashDuration.Value) _flashTimer = -1f;
        }
        // Fading counts only while idle and with no effect running, so each use of the slot
        // restarts the fade from zero.
        if (!busy && _effectTimer < 0f) _fadeTimer += dt;
    }

    /// <summary>0..1: how far a ready slot has faded. Stays at 0 while the slot is busy, while the
    /// ready effect is running, or when fading is off; otherwise eases up over
    /// "FadeOutDuration" seconds.</summary>
    internal float FadeProgress()
    {
        if (_busy || _effectTimer >= 0f || !AuraConfig.FadeWhenReady.Value) return 0f;
        // The 0.01 floor avoids dividing by a zero or negative duration. Example: FadeOutDuration
        // 2 and 1 s idle give t 0.5 and SmoothStep 0.5.
        float t = Mathf.Clamp01(_fadeTimer / Mathf.Max(0.01f, AuraConfig.FadeOutDuration.Value));
        return Mathf.SmoothStep(0f, 1f, t);
    }

    internal float PulseScale()
    {
        // After the effect ends the envelope is 0, so the Lerp yields 1 even while pulsing stays
        // enabled.
        if (!_effectPulse) return 1f;
        return Mathf.Lerp(1f, AuraConfig.PulseScaleMultiplier.Value, EffectEnvelope());
    }

    // Eases 0 -> 1 over the first 30% of the effect, then 1 -> 0 over the rest.
    private float EffectEnvelope()
    {
        if (_effectTimer < 0f) return 0f;
        float t = Mathf.Clamp01(_effectTimer / Mathf.Max(0.01f, AuraConfig.PulseDuration.Value));
        // Example with a 1 s duration: timer 0.15 gives SmoothStep(0.5) = 0.5 on the way up; timer
        // 0.65 gives 1 - SmoothStep(0.5) = 0.5 on the way down.
        return t < 0.3f ? Mathf.SmoothStep(0f, 1f, t / 0.3f) : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.3f) / 0.7f);
    }

    private float GlowAlpha()
    {
        return _effectGlow ? EffectEnvelope() : 0f;
    }

    private float FlashAlpha()
    {
        if (_flashTimer < 0f) return 0f;
        float t = Mathf.Clamp01(_flashTimer / Mathf.Max(0.01f, AuraConfig.FlashDuration.Value));
        // Rises linearly over the first 20%, then eases out. Example: duration 0.5 and timer 0.05
        // give t 0.1, envelope 0.5, times FlashOpacity.
        float envelope = t < 0.2f ? t / 0.2f : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.2f) / 0.8f);
        return envelope * AuraConfig.FlashOpacity.Value;
    }

    // ---------------- rendering ----------------

    internal void Render(bool editing, bool highlighted, bool snapped)
    {
        var highlightKind = AuraConfig.EditModeHighlight.Value;

        float glowAlpha = GlowAlpha();
        // The highlight sets a floor of 0.6; a real glow already brighter than that is left as is.
        // It also shows when the glow setting is disabled.
        if (highlighted && highlightKind == EditHighlight.Glow && glowAlpha < EditHighlightAlpha)
        {
            // Without a running glow effect the highlight uses the ready glow's style.
            if (_effectTimer < 0f || !_effectGlow) ApplyGlowStyle(AuraConfig.ReadyGlow);
            glowAlpha = EditHighlightAlpha;
        }
        UpdateEffectImage(_glow, _activeGlowColor, glowAlpha);

        // A snapped entry gets the stronger overlay, 0.25 instead of 0.12.
        float overlayAlpha = (highlighted && highlightKind == EditHighlight.Overlay)
            ? (snapped ? EditOverlaySnappedAlpha : EditOverlayAlpha)
            : 0f;
        UpdateEffectImage(_editOverlay, Color.white, overlayAlpha);

        bool labelVisible = editing && AuraConfig.EditModeShowLabels.Value;
        // SetActive is called only when visibility changes.
        if (_labelGo != null && _labelGo.activeSelf != labelVisible) _labelGo.SetActive(labelVisible);

        float flashAlpha = FlashAlpha();
        // Exactly one of the plain flash or the star rays receives the flash alpha; the other gets
        // 0 and is disabled.
        UpdateEffectImage(_flash, _flashColor, _flashIsStar ? 0f : flashAlpha);
        for (int i = 0; i < 4; i++)
            UpdateEffectImage(_starRays[i], _flashColor, _flashIsStar ? flashAlpha : 0f);
    }

    private static void UpdateEffectImage(Image img, Color color, float alpha)
    {
        if (img == null || img.Pointer == System.IntPtr.Zero) return; // destroyed, see ApplyFlashStyle
        // Alpha at or below 0.001 disables the image; color is written only while visible, and
        // alpha scales the color's own alpha.
        bool visible = alpha > 0.001f;
        if (img.enabled != visible) img.enabled = visible;
        if (visible) img.color = new Color(color.r, color.g, color.b, color.a * alpha);
    }
}
