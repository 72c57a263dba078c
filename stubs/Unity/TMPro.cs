// Stand-in for TextMeshPro: text components that keep what is set on them; no glyphs are laid out.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right, MidlineLeft, MidlineRight, Bottom, BottomRight }
    public enum FontStyles { Normal = 0, Bold = 1 }

    /// <summary>
    /// An empty asset in this stub; the real TMP_FontAsset carries glyph tables and atlas textures,
    /// so nothing here can measure or draw text.
    /// </summary>
    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
