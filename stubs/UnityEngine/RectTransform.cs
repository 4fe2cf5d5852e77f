// Stand-in for UnityEngine.RectTransform (what the parts call): a Transform whose rectangle
// follows its anchors, pivot and size within the parent's rectangle, as Unity's layout does.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_sizeDelta = new Vector2(100f, 100f);

        // Each setter keeps anchoredPosition, as Unity does when anchors, pivot or size change.
        public Vector2 anchorMin { get => m_anchorMin; set => Keep(() => m_anchorMin = value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Keep(() => m_anchorMax = value); }
        public Vector2 pivot { get => m_pivot; set => Keep(() => m_pivot = value); }
        public Vector2 sizeDelta { get => m_sizeDelta; set => Keep(() => m_sizeDelta = value); }

        // The pivot's offset from the anchor reference point, in the parent's space.
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference();
            set
            {
                Vector2 p = AnchorReference() + value;
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        // The rectangle in this transform's own space (the pivot is the origin).
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect().size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : Rect.zero;

        // The point between the anchors (weighted by the pivot) in the parent's space.
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 a = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
            return pr.min + Vector2.Scale(pr.size, a);
        }

        private void Keep(System.Action change)
        {
            Vector2 pos = anchoredPosition;
            change();
            anchoredPosition = pos;
        }
    }
}
