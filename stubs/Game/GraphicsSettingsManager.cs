// Stand-in for the game's graphics settings manager (what 003's profiler report reads): the
// active preset's levels, which hold their values, and the simulation distance they give.
public partial class GraphicsSettingsManager
{
    private static GraphicsSettingsManager s_instance;

    public static GraphicsSettingsManager Instance => s_instance ??= new GraphicsSettingsManager();

    public GraphicsSettings ActiveSettings { get; set; } = new GraphicsSettings();
    public int CurrentPresetID { get; set; } = 2;

    /// <summary>Zones simulated around the player at the active draw distance level (1..4 -> 2..5 near zones).</summary>
    public SimulationDistance GetSimulationDistance()
    {
        int near = 1 + UnityEngine.Mathf.Clamp(ActiveSettings.m_simulationDistance, 1, 4);
        return new SimulationDistance(near, near + 2, false);
    }
}

/// <summary>The levels of one graphics preset (higher = more).</summary>
public partial class GraphicsSettings
{
    public int m_target3DResolutionVertical = 100000;
    public int m_upscalingAlgorithm;
    public PresentSettings m_presentSettings = new PresentSettings();
    public int m_vegetation = 2;
    public int m_lod = 2;
    public int m_lights = 2;
    public int m_shadowQuality = 2;
    public int m_pointLights = 2;
    public int m_pointLightShadows = 1;
    public int m_ssao = 1;
    public int m_clothQuality = 1;
    public int m_simulationDistance = 2;
    public int m_distantShadows = 1;
    public int m_tesselation = 1;
    public int m_bloom = 1;
    public int m_depthOfField = 1;
    public int m_motionBlur;
    public int m_chromaticAberration;
    public int m_sunShafts = 1;
    public int m_softParticles = 1;
    public int m_antiAliasing = 1;
    public int m_anisotropicTextures = 1;
}

public partial class PresentSettings
{
    public int m_fpsLimit;
    public int m_vsync = 1;
}
