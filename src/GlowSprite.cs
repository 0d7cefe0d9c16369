using System;
using UnityEngine;

namespace VampireAuras;

/// <summary>
/// Anti-aliased solid-to-transparent white masks used as tinted glow sprites. The native UnityEngine.Object
/// wrappers can be gone after initialization, hence the liveness check; only a handful of small textures exist in total.
/// </summary>
internal static class GlowSprite
{
    /// <summary>
    /// 64x64 pixels, so 4096 per mask.
    /// </summary>
    private const int Size = 64;

    /// <summary>
    /// Built lazily, one entry per mask. Every shape other than Square gets the round mask.
    /// </summary>
    private static Entry _round, _square, _flash;

    internal static Sprite Get(GlowShape shape)
        => shape == GlowShape.Square
            ? GetOrBuild(ref _square, "VampireAuras_GlowSquare", exponent: 8f, innerRadius: 0.55f)
            : GetOrBuild(ref _round, "VampireAuras_GlowRound", exponent: 2f, innerRadius: 0.55f);

    /// <summary>Cached white flash sprite: nearly square, solid up to 0.85, fading out by 1.0.</summary>
    internal static Sprite GetFlash()
        => GetOrBuild(ref _flash, "VampireAuras_Flash", exponent: 8f, innerRadius: 0.85f);

    private static Entry BuildEntry(string name, int size, Color32[] pixels)
    {
        // No mipmaps, since the last argument is false.
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.SetPixels32(pixels);
        texture.Apply();
        // Keeps Resources.UnloadUnusedAssets from freeing a texture referenced only from these
        // statics.
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return new Entry { Texture = texture, Sprite = sprite };
    }

    private static Sprite GetOrBuild(ref Entry entry, string name, float exponent, float innerRadius)
    {
        // When the native objects are gone, a new entry simply replaces the old one.
        if (entry != null && entry.IsAlive) return entry.Sprite;

        // Superellipse distance from center: exponent 2 is a circle, 8 is nearly a square.
        Color32[] pixels = new Color32[Size * Size];
        // 31.5 for 64 pixels, so dx and dy run from 0 at the center to 1 at an edge pixel.
        const float Center = (Size - 1) / 2.0f;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                float dx = Mathf.Abs((x - Center) / Center);
                float dy = Mathf.Abs((y - Center) / Center);
                // Corners exceed 1 (1.414 for the circle). InverseLerp clamps, so they get alpha
                // 0.
                float radius = Mathf.Pow(Mathf.Pow(dx, exponent) + Mathf.Pow(dy, exponent), 1f / exponent);

                // Full opacity up to innerRadius, smooth falloff to transparent at the rim.
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(innerRadius, 1f, radius));
                // For example, radius 0.775 with innerRadius 0.55 gives InverseLerp 0.5,
                // SmoothStep 0.5 and alpha byte 128.
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        entry = BuildEntry(name, Size, pixels);
        return entry.Sprite;
    }

    /// <summary>Accepts RRGGBB or RRGGBBAA (leading # optional). Alpha defaults to 255.</summary>
    internal static bool TryParseHex(string hex, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // TrimStart removes every leading #, so "##FF8000" is accepted.
        string s = hex.Trim().TrimStart('#');
        if (s.Length != 6 && s.Length != 8) return false;
        try
        {
            // A non-hex digit throws FormatException, which returns false with color left white.
            byte r = Convert.ToByte(s.Substring(0, 2), 16);
            byte g = Convert.ToByte(s.Substring(2, 2), 16);
            byte b = Convert.ToByte(s.Substring(4, 2), 16);
            byte a = s.Length == 8 ? Convert.ToByte(s.Substring(6, 2), 16) : (byte)255;
            // For example, "FF8000" gives (1, 0.502, 0, 1).
            color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private class Entry
    {
        public Texture2D Texture;
        public Sprite Sprite;
        /// <summary>
        /// Checks both the managed reference and the native pointer, since either can be gone.
        /// </summary>
        public bool IsAlive => Sprite != null && Sprite.Pointer != IntPtr.Zero
                               && Texture != null && Texture.Pointer != IntPtr.Zero;
    }
}
