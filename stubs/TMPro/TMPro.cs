// Stand-in for TextMesh Pro (TMPro): a text graphic that keeps its settings; no renderer, so its preferred
// size is estimated from the longest line and the line count times the font size.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, Bottom = 1026 }
    public enum TextOverflowModes { Overflow = 0 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        private string[] Lines => (text ?? "").Split('\n');
        public float preferredWidth => Lines.Max(l => l.Length) * fontSize * 0.5f;
        public float preferredHeight => Lines.Length * fontSize;
    }
}
