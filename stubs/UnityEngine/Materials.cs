// Stand-in for Unity's Material and Shader (what 003 uses): they hold their values and
// draw nothing. A material takes its render queue from its shader unless one is set.
namespace UnityEngine
{
    public partial class Shader : Object
    {
        public int renderQueue { get; set; } = 2000;

        public Shader(string name) { this.name = name; }
    }


    public partial class Material : Object
    {
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            m_renderQueue = source.m_renderQueue;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_renderQueue = value;
        }
    }
}
