/*
 * Each frame while enabled, the list of particle renderers is rebuilt on a timer and a slice of it
 * is checked against the camera distance, resuming where the last frame stopped. Renderers this
 * class turns off are kept in a set, so switching the option off or disabling the component
 * re-enables only those.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace NordVPO;

/// <summary>
/// Hides particle renderers that are far from the camera (beyond a set distance). Works by
/// enabling/disabling the renderer, not the particle system, so the game's emitting logic is
/// untouched. Renderers are spread over a few frames so it never causes a spike.
/// </summary>
public sealed class ParticleCuller : MonoBehaviour
{
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<float>? _distance;
    private static ConfigEntry<float>? _rescan;

    private readonly List<ParticleSystemRenderer> _renderers = new(2048);
    /// <summary>
    /// Only renderers disabled here; one already off when checked is never added, so this class
    /// never switches it on.
    /// </summary>
    private readonly HashSet<ParticleSystemRenderer> _hidden = new();
    private float _nextScan;
    private int _cursor;
    private bool _wasOn;

    internal static void BindConfig(ConfigFile config)
    {
        _enabled = config.Bind("7 - Particle culling", "Hide far particles (experimental)", false,
            "Hides the renderers of particle systems (smoke, fire, sparks) farther than the " +
            "distance below from the camera. The systems keep running, so nothing about the game " +
            "changes, they are only not drawn. Applies at once.");
        _distance = config.Bind("7 - Particle culling", "Distance (m)", 120f,
            new ConfigDescription("Particle systems farther than this from the camera are not drawn." +
                " They come back at 90% of this distance (no flicker at the edge).",
                new AcceptableValueRange<float>(20f, 1000f)));
        _rescan = config.Bind("7 - Particle culling", "Look for new particle systems every (seconds)", 2f,
            new ConfigDescription("How often the list of particle systems is refreshed (a scan " +
                "of the scene, a fraction of a ms per 1000 systems).",
                new AcceptableValueRange<float>(0.5f, 10f)));
    }

    private void Update()
    {
        // An unbound config counts as off; ShowAll runs once, on the frame the option goes off.
        if (_enabled?.Value != true)
        {
            if (_wasOn) { ShowAll(); _wasOn = false; }
            return;
        }
        _wasOn = true;

        var cam = Camera.main;
        if (!cam) return;

        // A rescan restarts the walk at index 0.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + (_rescan?.Value ?? 2f);
            _renderers.Clear();
            _renderers.AddRange(FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None));
            _cursor = 0;
        }

        const int PerFrame = 64;
        // At least 64 per frame, or about a thirtieth of the list: 3000 renderers give 101 per
        // frame, so a full pass takes about 30 frames.
        int budget = Mathf.Max(PerFrame, _renderers.Count / 30 + 1);
        var pos = cam.transform.position;
        float far = _distance?.Value ?? 120f;
        float far2 = far * far;
        // Hysteresis: at 120 m, renderers hide beyond 120 m and return under 108 m; between the
        // two they keep their state.
        float near2 = (far * 0.9f) * (far * 0.9f);

        for (int n = 0; n < budget && _cursor < _renderers.Count; n++, _cursor++)
        {
            var r = _renderers[_cursor];
            if (!r) continue; // destroyed
            // Squared distances avoid a square root per renderer.
            float d = (r.transform.position - pos).sqrMagnitude;
            if (d > far2)
            {
                if (r.enabled) { r.enabled = false; _hidden.Add(r); }
            }
            else if (d < near2 && _hidden.Remove(r))
            {
                r.enabled = true;
            }
        }
        if (_cursor >= _renderers.Count) _cursor = 0;

        // Every 30th frame, destroyed renderers are dropped from the set.
        if (_hidden.Count > 0 && (Time.frameCount % 30) == 0)
            _hidden.RemoveWhere(r => !r);
    }

    private void ShowAll()
    {
        foreach (var r in _hidden) if (r) r.enabled = true;
        _hidden.Clear();
    }

    private void OnDisable()
    {
        ShowAll();
    }
}
