// Stand-in for Unity's UI (UnityEngine.UI, what the parts call): graphics that hold their colour
// and text, and a Button with its onClick event. Nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic { }

    public partial class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private int m_FontSize = 14;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        public int resizeTextMinSize { get => m_MinSize; set => m_MinSize = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
    }

    public partial class Selectable : EventSystems.UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
    }

    public partial class Button : Selectable
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub invokes it, while Unity's Button invokes it on a pointer click or
        /// submit when active and interactable.
        /// </summary>
        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        // A click invokes it.
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
