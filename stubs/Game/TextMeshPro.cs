// Stand-in for TextMeshPro as the game ships it (Il2CppTMPro): a text graphic that holds what is set on it.
// Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public class TMP_FontAsset : Object { }

    public enum FontStyles { Normal, Bold }

    public enum TextAlignmentOptions { Center }

    public enum TextOverflowModes { Overflow }

    public class TextMeshProUGUI : Graphic
    {
        public TMP_FontAsset font;
        public string text;
        public float fontSize, outlineWidth;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public Color32 outlineColor;
    }
}
