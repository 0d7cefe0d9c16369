/*
 * Helpers for building uGUI elements: CreateChild makes a named object with a RectTransform
 * centered on its parent, and AddText puts white, non-wrapping TextMeshPro text on it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VampireAuras;

internal static class UiUtil
{
    internal static GameObject CreateChild(string name, Transform parent, out RectTransform rt)
    {
        var go = new GameObject(name);
        rt = go.AddComponent<RectTransform>();
        // Passing false keeps the local values, so the anchor, pivot and zero offset set next
        // place the child at the parent's center.
        go.transform.SetParent(parent, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        return go;
    }

    internal static TextMeshProUGUI AddText(GameObject go, TMP_FontAsset? font, string text, float fontSize, TextAlignmentOptions alignment)
    {
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = text;
        t.fontSize = fontSize;
        t.color = Color.white;
        t.alignment = alignment;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        // Raycasts are off, so the label does not take pointer events away from the UI beneath it.
        t.raycastTarget = false;
        return t;
    }
}
