// Stand-in for Unity's renderers (Renderer and the kinds 003 tells apart), Material, ParticleSystem
// and Light (its range is in Light.cs): they hold their values and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        // Serialised, so a copy made by Instantiate keeps them, as in Unity.
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        private Bounds? m_bounds;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => m_Materials; set => m_Materials = value ?? Array.Empty<Material>(); }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }

        /// <summary>World-space box; unless set, a unit box scaled and placed like the transform.</summary>
        public Bounds bounds
        {
            get => m_bounds ?? new Bounds(transform.position, transform.lossyScale);
            set => m_bounds = value;
        }
    }

    public partial class ParticleSystemRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class Material : Object { }

    public partial class ParticleSystem : Component
    {
        [SerializeField] private bool m_playing;

        public bool isPlaying => m_playing;
        /// <summary>Live particles (the stand-in simulates none, so what was emitted stays).</summary>
        public int particleCount { get; private set; }

        public void Play() => m_playing = true;
        public void Stop() { m_playing = false; particleCount = 0; }
        public void Emit(int count) { m_playing = true; particleCount += count; }
        public void Clear() => particleCount = 0;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public partial class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;
        [SerializeField] private Color m_Color = Color.white;

        public LightType type { get => m_Type; set => m_Type = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }
}
