// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer (what 002 calls): blank meshes that hold
// a name and bounds, and the filters and renderers that carry them and their material.
namespace UnityEngine
{
    public partial class Mesh : Object
    {
        [SerializeField] private Bounds m_bounds;

        /// <summary>The mesh's box in its own space.</summary>
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
    }

    public partial class Renderer : Component
    {
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public partial class MeshRenderer : Renderer { }
}
