using BepInEx.Configuration;
using UnityEngine;

namespace NordVPO;

/// <summary>
/// Caps the shadow distance and the number of shadow cascades, as chosen in the config.
///
/// Two settings, each capped on its own:
///   shadow distance  (metres): fewer shadow casters drawn into each shadow cascade.
///                              QualitySettings.shadowDistance in Unity.
///   shadow cascades            : each cascade is a separate render of the caster set.
///                              QualitySettings.shadowCascades (Unity).
///
/// The chosen values are re-applied every half second. 0 on a setting = leave that one alone;
/// switching a setting back to 0 restores the value from before, unless something else has
/// changed it in the meantime.
/// </summary>
public sealed class ShadowTuning : MonoBehaviour
{
    private static ConfigEntry<float>? _distance;
    private static ConfigEntry<int>?   _cascades;

    private bool  _haveOriginal;
    private float _origDistance;
    private int   _origCascades;
    private float _next;
    private float _lastSetDistance;
    private int   _lastSetCascades;

    internal static void BindConfig(ConfigFile config)
    {
        _distance = config.Bind("8 - Shadows", "Shadow distance (m)", 0f,
            new ConfigDescription(
                "How far from the camera objects still cast shadows. The game uses 120 m at shadow " +
                "quality Medium. Lower = fewer shadow casters = less GPU work in a big base, but " +
                "shadows of far pieces appear later. Try 60, 80, 100. 0 = the game's own value (do not touch).",
                new AcceptableValueRange<float>(0f, 400f)));
        _cascades = config.Bind("8 - Shadows", "Shadow cascades", 0,
            new ConfigDescription(
                "Number of shadow cascades (the sun's shadow is drawn once per cascade, " +
                "so 4 costs about twice as much as 2). Use 1, 2 or 4. 0 = the game's own value (do not touch).",
                new AcceptableValueRange<int>(0, 4)));
    }

    private void Update()
    {
        // Cheap guard: just re-apply at half-second intervals.
        if (Time.unscaledTime < _next) return;
        // Unscaled time keeps the half-second interval running when the game's time scale changes.
        _next = Time.unscaledTime + 0.5f;

        float wanted  = _distance?.Value ?? 0f;
        int   wantedC = _cascades?.Value ?? 0;
        // 3 cascades are mapped to 2.
        if (wantedC == 3) wantedC = 2; // 3 cascades are not used; fall back to 2

        if (wanted > 0f || wantedC > 0)
        {
            // The game's values are captured before the first overwrite, so later
            // passes never record a value this class set.
            if (!_haveOriginal)
            {
                _haveOriginal  = true;
                _origDistance  = QualitySettings.shadowDistance;
                _origCascades  = QualitySettings.shadowCascades; // the game's own
            }

            // A setting this class did not hold in the last pass takes its original now, so a
            // change the game made to it while it was left alone is what comes back later.
            if (wanted  > 0f && _lastSetDistance <= 0f) _origDistance = QualitySettings.shadowDistance;
            if (wantedC > 0  && _lastSetCascades <= 0) _origCascades = QualitySettings.shadowCascades;
            if (wanted  > 0f                 && !Mathf.Approximately(QualitySettings.shadowDistance, wanted))
                QualitySettings.shadowDistance = wanted;
            if (wantedC > 0 && QualitySettings.shadowCascades != wantedC)
                QualitySettings.shadowCascades = wantedC;
        }

        // Switching a setting back to 0 = hand that one back to the game (restore the value from before).
        if (_haveOriginal)
        {
            // Restores only if the current value still equals what this class set. If something
            // else changed it meanwhile, or this class did not set it, that value is kept.
            if (wanted  <= 0f && _lastSetDistance > 0f && Mathf.Approximately(QualitySettings.shadowDistance, _lastSetDistance))
                QualitySettings.shadowDistance = _origDistance;
            if (wantedC <= 0  && _lastSetCascades > 0 && QualitySettings.shadowCascades == _lastSetCascades)
                QualitySettings.shadowCascades = _origCascades;
            // With both settings back at 0, the next non-zero setting captures fresh originals.
            if (wanted <= 0f && wantedC <= 0)
                _haveOriginal = false;
        }

        // Records the value this class set in this pass (0 = none). If the distance was set to 80,
        // this is 80. When it is later switched to 0 and the game still shows 80, the original comes back.
        _lastSetDistance = wanted  > 0f ? wanted  : 0f;
        _lastSetCascades = wantedC > 0  ? wantedC : 0;
    }
}
