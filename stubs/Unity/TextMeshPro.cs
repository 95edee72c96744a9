// Plain stand-in for TextMeshPro written for this project; no text is drawn.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
        BottomLeft, Bottom, BottomRight,
    }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                // Makes an empty placeholder font asset on first use. TextMeshPro instead returns
                // the default font set in its settings asset.
                if (defaultFont == null) defaultFont = new TMP_FontAsset { name = "Default font" };
                return defaultFont;
            }
        }
    }

    public class TextMeshPro : Component
    {
        private RectTransform rect;

        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => rect ??= new RectTransform();

        protected internal override void Awake() => font = TMP_Settings.defaultFontAsset;
    }
}
