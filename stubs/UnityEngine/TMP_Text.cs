// Stand-in for TextMesh Pro's text components (TMPro, what the parts call): they hold their text,
// colour and auto-size range. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private float m_fontSize = 36f;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
