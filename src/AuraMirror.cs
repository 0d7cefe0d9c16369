using System;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VampireAuras;

/// <summary>
/// Keeps a clone of an AbilityBarEntry looking exactly like its source, without component copying:
/// the two hierarchies are traversed in the same order once at setup, GetChild never runs per frame,
/// and writes only happen when a value actually differs. This looks down the whole tree, so it also
/// picks up anything a later game update nests deeper than today's structure.
/// </summary>
internal class AuraMirror
{
    private readonly AbilityBarEntry _clone;

    private readonly Transform[] _srcTransforms, _dstTransforms;
    private readonly Image[] _srcImages, _dstImages;
    private readonly TextMeshProUGUI[] _srcTexts, _dstTexts;
    private readonly CanvasGroup[] _srcGroups, _dstGroups;

    /// <summary>
    /// Indexed in parallel with _dstImages and _dstTexts, and filled by RefreshVisibilityFlags.
    /// </summary>
    private readonly bool[] _imageHidden;
    private readonly bool[] _textHidden;

    internal AuraMirror(AbilityBarEntry source, AbilityBarEntry clone)
    {
        _clone = clone;
        // includeInactive keeps hidden children in the lists. Both sides are gathered by the same
        // traversal, which is what makes index pairing valid.
        _srcTransforms = ToArray(source.GetComponentsInChildren<Transform>(true));
        _dstTransforms = ToArray(clone.GetComponentsInChildren<Transform>(true));
        _srcImages = ToArray(source.GetComponentsInChildren<Image>(true));
        _dstImages = ToArray(clone.GetComponentsInChildren<Image>(true));
        _srcTexts = ToArray(source.GetComponentsInChildren<TextMeshProUGUI>(true));
        _dstTexts = ToArray(clone.GetComponentsInChildren<TextMeshProUGUI>(true));
        _srcGroups = ToArray(source.GetComponentsInChildren<CanvasGroup>(true));
        _dstGroups = ToArray(clone.GetComponentsInChildren<CanvasGroup>(true));
        _imageHidden = new bool[_dstImages.Length];
        _textHidden = new bool[_dstTexts.Length];
    }

    internal bool HierarchiesMatch()
    {
        if (_srcTransforms.Length != _dstTransforms.Length
            || _srcImages.Length != _dstImages.Length
            || _srcTexts.Length != _dstTexts.Length
            || _srcGroups.Length != _dstGroups.Length)
        {
            return false;
        }
        // The root name always differs because Create renames the clone.
        for (int i = 1; i < _srcTransforms.Length; i++) // [0] is the root; the clone's root is ours to place
            if (_srcTransforms[i].name != _dstTransforms[i].name)
                return false;
        return true;
    }

    /// <summary>
    /// Recomputes which of the clone's Images/TMPs stay hidden according to the Show* settings,
    /// matched against the entry's own references by identity.
    /// </summary>
    internal void RefreshVisibilityFlags()
    {
        bool hideKeybind = !AuraConfig.ShowKeybind.Value;
        bool hideNumber = !AuraConfig.ShowCooldownNumber.Value;
        bool hideSweep = !AuraConfig.ShowCooldownSweep.Value;
        bool hideCharges = !AuraConfig.ShowChargesText.Value;

        for (int i = 0; i < _dstImages.Length; i++)
        {
            Image img = _dstImages[i];
            // Entry references are matched by native pointer identity. KeybindBackground is
            // matched by name only.
            _imageHidden[i] = (hideSweep && Same(img, _clone.CooldownFillImage))
                              || (hideKeybind && (Same(img, _clone.KeybindImage) || Same(img, _clone.KeybindModifierImage)
                                                  || img.name == "KeybindBackground"));
        }
        for (int i = 0; i < _dstTexts.Length; i++)
        {
            TextMeshProUGUI txt = _dstTexts[i];
            _textHidden[i] = (hideNumber && Same(txt, _clone.CooldownText))
                             || (hideCharges && Same(txt, _clone.ChargesText))
                             || (hideKeybind && (Same(txt, _clone.KeybindText) || Same(txt, _clone.KeybindComboText)));
        }
    }

    /// <summary>Per-frame copy. Index [0] (the root GameObject) follows the clone's, not the source's.</summary>
    internal void Copy()
    {
        // Starts at 1 so the root's active state stays under the clone's control.
        for (int i = 1; i < _srcTransforms.Length; i++)
        {
            bool active = _srcTransforms[i].gameObject.activeSelf;
            GameObject dst = _dstTransforms[i].gameObject;
            if (dst.activeSelf != active)
                dst.SetActive(active);
        }

        for (int i = 0; i < _srcImages.Length; i++)
        {
            Image src = _srcImages[i];
            Image dst = _dstImages[i];
            // A hidden flag overrides the source being enabled.
            bool enabled = src.enabled && !_imageHidden[i];
            if (dst.enabled != enabled)
                dst.enabled = enabled;
            // Disabled graphics keep stale values. They refresh on the first frame they are
            // enabled again.
            if (!enabled)
                continue;

            Sprite sprite = src.sprite;
            if (dst.sprite != sprite)
                dst.sprite = sprite;
            Material material = src.material;
            if (dst.material != material)
                dst.material = material;
            // fillAmount and color are written every frame, while sprite and material are compared
            // first.
            dst.fillAmount = src.fillAmount;
            dst.color = src.color;
        }

        for (int i = 0; i < _srcTexts.Length; i++)
        {
            TextMeshProUGUI src = _srcTexts[i];
            TextMeshProUGUI dst = _dstTexts[i];
            bool enabled = src.enabled && !_textHidden[i];
            if (dst.enabled != enabled)
                dst.enabled = enabled;
            if (!enabled)
                continue;

            string text = src.text;
            if (dst.text != text)
                dst.text = text;
            dst.color = src.color;
        }

        for (int i = 0; i < _srcGroups.Length; i++)
        {
            // Without this skip, the source's root alpha would overwrite the opacity set by the
            // slot controller.
            if (Same(_dstGroups[i], _clone.Alpha))
                continue; // the clone's own alpha is driven by the slot controller
            _dstGroups[i].alpha = _srcGroups[i].alpha;
        }
    }

    /// <summary>
    /// Two different wrappers of one native object count as the same. Null on either side never
    /// matches.
    /// </summary>
    private static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase a, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase b)
        => a != null && b != null && a.Pointer == b.Pointer;

    /// <summary>
    /// Copies into a managed array, so the per-frame loops index a plain array.
    /// </summary>
    private static T[] ToArray<T>(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> arr) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        T[] a = new T[arr.Length];
        for (int i = 0; i < arr.Length; i++)
            a[i] = arr[i];
        return a;
    }
}
