// Stand-in for the game's sound, tree and light objects (what 003 uses): ZSFX (a sound with its
// AudioSource), TreeBase (a tree), LightFlicker (a torch or fire light whose intensity and
// position flicker over time).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    public AudioSource m_audioSource;
    private float m_time;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    private void Update()
    {
        CustomUpdate(Time.deltaTime);
    }

    /// <summary>The sound's own per-frame work (the stand-in only counts its playing time).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt)
    {
        if (m_audioSource != null && m_audioSource.isPlaying) m_time += dt;
    }
}

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
}

public partial class LightFlicker : MonoBehaviour
{
    public static readonly List<LightFlicker> Instances = new List<LightFlicker>();

    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;

    public Light m_light;
    public float m_baseIntensity = 1f;
    public Vector3 m_basePosition = Vector3.zero;
    public float m_offset;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
        m_offset = UnityEngine.Random.Range(0f, 10f);
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    private void Update()
    {
        CustomUpdate(Time.deltaTime, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_light == null) return;
        float t = time * m_flickerSpeed + m_offset;
        float noise = Mathf.Sin(t) * Mathf.Sin(t * 0.56436f) * Mathf.Cos(t * 0.758348f);
        m_light.intensity = m_baseIntensity * (1f + noise * m_flickerIntensity);
        transform.localPosition = m_basePosition + new Vector3(noise, Mathf.Sin(t * 0.3f) * noise, -noise) * m_movement;
    }
}
