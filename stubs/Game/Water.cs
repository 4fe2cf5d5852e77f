// Stand-in for the game's water (what 003 uses): WaterVolume with the floaters in it, its wave
// height (CalcWave, three travelling waves) and its per-volume floater update, and the
// IWaterInteractable floaters (boats, items, swimmers) that take the water level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;


public partial interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    Transform GetTransform();
}

public partial class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();

    public readonly List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();
    public float m_waterTime;
    /// <summary>Depth of the water under the surface; waves fade out in shallow water.</summary>
    public float m_depth = 10f;

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    private void Update()
    {
        m_waterTime += Time.deltaTime;
        UpdateFloaters();
    }

    public void Enter(IWaterInteractable floater)
    {
        if (!m_inWater.Contains(floater)) m_inWater.Add(floater);
    }

    public void Exit(IWaterInteractable floater) => m_inWater.Remove(floater);

    /// <summary>Gives every floater in this volume the water level at its position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        foreach (IWaterInteractable floater in m_inWater)
        {
            Transform t = floater.GetTransform();
            if (t == null) continue;
            floater.SetLiquidLevel(GetWaterSurface(t.position), LiquidType.Water, this);
        }
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
        => transform.position.y + CalcWave(point, m_depth, m_waterTime, waveFactor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float CalcWave(Vector3 worldPos, float depth, float waterTime, float waveFactor)
    {
        float time = waterTime / 20f;
        float height = CreateWave(worldPos, time, 10f, 0.04f, 8f, new Vector2(1f, 0f), 0.5f)
                     + CreateWave(worldPos, time, 14.123f, 0.08f, 6f, new Vector2(0.5f, 0.7f), 0.5f)
                     + CreateWave(worldPos, time, 22.312f, 0.1f, 4f, new Vector2(-0.3f, 1f), 0.1f);
        return height * Mathf.Clamp01(depth / 2f) * waveFactor;
    }

    private static float CreateWave(Vector3 worldPos, float time, float waveSpeed, float waveLength, float waveHeight, Vector2 dir, float sharpness)
    {
        float along = worldPos.x * dir.x + worldPos.z * dir.y;
        float wave = (Mathf.Sin((along + time * waveSpeed) * waveLength) + 1f) / 2f;
        return Mathf.Pow(wave, sharpness + 1f) * waveHeight * 0.5f;
    }
}
