// Stand-in for TextMesh Pro: text components that keep the text and style last shown.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified, Midline, Baseline }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public abstract class TMP_Text : MaskableGraphic
    {
        string shown = "";
        /// <summary>The text as last set; TextChanges counts the sets that changed it.</summary>
        public virtual string text { get => shown; set { if (shown != (value ?? "")) TextChanges++; shown = value ?? ""; } }
        public int TextChanges { get; private set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public void SetText(string sourceText) => text = sourceText;
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
