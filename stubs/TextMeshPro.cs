// Stand-in for TextMeshPro (TMPro): a text holds its string, font and style; nothing is drawn.
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        MidlineLeft,
        Midline
    }

    public enum TextOverflowModes
    {
        Ellipsis
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }

        /// <summary>
        /// The text as a reader sees it: rich-text tags removed.
        /// </summary>
        public string GetParsedText() => richText ? Regex.Replace(text, "<[^>]*>", "") : text;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
