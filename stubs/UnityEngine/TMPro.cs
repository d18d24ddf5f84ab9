// The stand-in for Unity's TextMesh Pro package, not Unity: text components hold their settings, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// These members number 0 to 5, not TextMesh Pro's combined flag values, so stored numbers
    /// differ.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
    }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private bool m_enableWordWrapping = true;

        public virtual string text { get => m_text; set => m_text = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
