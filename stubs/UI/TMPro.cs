// Host stand-in: the TextMesh Pro text component and its option enums (namespace TMPro), written from this
// plug-in's calls for its build and runs; not the package's code. Nothing is drawn: a text keeps its string,
// colour and settings so the plug-in can set and read them back.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, MidlineLeft, Center, Right }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public int maxVisibleLines { get; set; } = 99999;
        public bool emojiFallbackSupport { get; set; } = true;
    }
}
