// Stand-in for Unity's Light (what 002 calls): its range, kept when the light is copied.
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        [SerializeField] private float m_range = 10f;

        public float range { get => m_range; set => m_range = value; }
    }
}
