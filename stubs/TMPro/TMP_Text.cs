// Stand-in for TextMesh Pro (Unity can't be had here): text components holding their settings, font assets, enums.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513,
    }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
