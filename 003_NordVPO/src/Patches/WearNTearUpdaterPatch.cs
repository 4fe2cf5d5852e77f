using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

// Building update interval: WearNTearUpdater.UpdateWearNTear sets its next deadline
// one second ahead; this moves it to the configured interval. Optionally, pieces are
// put in distance tiers (to the local player) and far pieces skip UpdateWear passes.
// A larger interval changes behavior visibly: a roof reacts to a removed support up
// to the interval later.
[HarmonyPatch]
public static class WearNTearUpdaterPatch {
 private const string Section = "6 - Building updates";
 private static ConfigEntry<float> _interval;

 internal static void BindConfig(ConfigFile config) {
  _interval = config.Bind(Section,
   "Building update interval (seconds)", 1f,
   new ConfigDescription(
    "How often every building piece gets its wear and support update. 1 = the game's own rate (no change). Higher values save CPU in big bases (about 0.5 ms per frame at 3 in a base with ~100 updates per frame), but things that depend on the update react later, for example a roof falls up to this many seconds after you destroy its support. Applies at once; no restart needed (needs Features / Building update throttle on).",
    new AcceptableValueRange<float>(1f, 10f)));
  _tiered = config.Bind(Section, "Tiered updates (by distance to you)", true,
   new ConfigDescription(
    "Pieces near you keep updating often, far pieces update less often. Works on top of the interval above (leave that at 1 so the tiers decide). A piece's tier is its distance to your character; its update interval is the tier's interval below. Applies at once. Does nothing on a dedicated server (no local player)."));
  _nearRange = config.Bind(Section, "Tier 1: range (m)", 5f, new ConfigDescription(
   "Pieces within this distance of you use the tier 1 interval.", new AcceptableValueRange<float>(0f, 100f)));
  _nearInterval = config.Bind(Section, "Tier 1: interval (s)", 1f, new ConfigDescription(
   "Seconds between updates for tier 1 (1 = the game's own rate).", new AcceptableValueRange<float>(1f, 600f)));
  _midRange = config.Bind(Section, "Tier 2: range (m)", 50f, new ConfigDescription(
   "Pieces farther than tier 1 but within this distance use the tier 2 interval.", new AcceptableValueRange<float>(0f, 1000f)));
  _midInterval = config.Bind(Section, "Tier 2: interval (s)", 3f, new ConfigDescription(
   "Seconds between updates for tier 2.", new AcceptableValueRange<float>(1f, 600f)));
  _farRange = config.Bind(Section, "Tier 3: range (m)", 500f, new ConfigDescription(
   "Pieces farther than tier 2 but within this distance use the tier 3 interval.", new AcceptableValueRange<float>(0f, 5000f)));
  _farInterval = config.Bind(Section, "Tier 3: interval (s)", 10f, new ConfigDescription(
   "Seconds between updates for tier 3.", new AcceptableValueRange<float>(1f, 600f)));
  _beyondInterval = config.Bind(Section, "Beyond tier 3: interval (s)", 60f, new ConfigDescription(
   "Seconds between updates for pieces beyond tier 3.", new AcceptableValueRange<float>(1f, 600f)));
 }

 // Update interval for a piece at this squared distance.
 private static float TierInterval(float sqrDistance) {
  float v = _nearRange.Value;
  // Squared distances avoid a square root. Ranges are tested in order, so a tier whose range is
  // below the one before it is never chosen.
  if (sqrDistance <= v * v) return _nearInterval.Value;
  v = _midRange.Value;
  if (sqrDistance <= v * v) return _midInterval.Value;
  v = _farRange.Value;
  if (sqrDistance <= v * v) return _farInterval.Value;
  return _beyondInterval.Value;
 }

 // Per-piece tiers (by distance to the local player): skip pieces whose distance
 // band says not this pass (the tier interval divided by the global interval,
 // rounded to whole passes). Each piece gets its own pass counter offset (hash of
 // its instance id), so the pieces of one tier spread across the passes instead of
 // all updating in the same pass.
 [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
 [HarmonyPrefix]
 [HarmonyPriority(Priority.Last)] // run after mods that wrap or order UpdateWear.
 private static bool UpdateWear_Prefix(WearNTear __instance) {
  if (_tiered == null || !_tiered.Value) return true;
  Player player = Player.m_localPlayer;
  // Returning true lets the game's UpdateWear run as usual.
  if (player == null) return true; // no local player (server) or loading
  float sqrDistance = (__instance.transform.position - player.transform.position).sqrMagnitude;
  return RunsThisPass(sqrDistance, __instance.GetInstanceID(), _pass);
 }

 internal static bool RunsThisPass(float sqrDistance, int instanceId, int pass) {
  // Clamped to at least 1 so a pass is never counted as shorter than the game's 1 s.
  float baseInterval = Mathf.Max(1f, (_interval != null) ? _interval.Value : 1f);
  // Whole passes per update, for example tier 3 at 10 s with a 1 s interval gives every 10th pass;
  // with a 3 s interval, round(3.33) = 3. Tier 2 at 3 s with a 3 s interval gives 1, so every
  // pass.
  int pieceInterval = Mathf.RoundToInt(TierInterval(sqrDistance) / baseInterval);
  if (pieceInterval <= 1) return true;
  // The multiply wraps in unchecked arithmetic; the top 16 bits give an offset of 0 to 65535, so
  // pieces of one tier are spread over different passes.
  uint offset = (uint)(instanceId * unchecked((int)2654435761U)) >> 16;
  return ((uint)pass + offset) % (uint)pieceInterval == 0u;
 }

 // The game sets the next deadline to time + 1 at the end of an update; that is
 // detected here, counted as a pass, and moved to time + interval. If the deadline
 // no longer matches, passes are counted from elapsed time instead and a warning is
 // logged once - tiers then still work, the global interval does not.
 private static float _lastDeadline;
 private static float _lastPassTime;
 private static float _lastCall;
 private static bool _warned;
 private static ConfigEntry<bool> _tiered;
 private static ConfigEntry<float> _nearRange, _nearInterval, _midRange, _midInterval, _farRange, _farInterval, _beyondInterval;

 // Pass counter, advanced once per building update pass.
 private static int _pass;

 [HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
 [HarmonyPostfix]
 private static void UpdateWearNTear_Postfix(WearNTearUpdater __instance, float time) {
  float interval = (_interval != null) ? _interval.Value : 1f;
  // A gap in calls means the updater was disabled and re-enabled: re-anchor,
  // otherwise the first pass after the gap would be miscounted.
  if (time - _lastCall > 1.5f) _lastPassTime = time;
  _lastCall = time;
  float deadline = __instance.m_sleepUntilNext;
  // Exact float match against the game's own time + 1; the second test keeps a deadline NordVPO
  // wrote from being counted again.
  if (deadline == time + 1f && deadline != _lastDeadline) {
   _pass++;
   _lastPassTime = time;
   // With an interval of 1 the game's deadline is left as it is and only the pass is counted.
   if (interval <= 1f) return; // keep the game's own rate
   _lastDeadline = time + interval;
   __instance.m_sleepUntilNext = _lastDeadline; // next pass at +interval instead of +1 s
   return;
  }
  // Game changed its own deadline logic: count passes from elapsed time instead.
  // Without an anchor yet, time is anchored here first.
  if (_lastPassTime <= 0f) { _lastPassTime = time; return; }
  // At least 5 s per counted pass, for example an interval of 1 gives 5 s and an interval of 4
  // gives 8 s.
  float cadence = Mathf.Max(5f, interval * 2f);
  if (time - _lastPassTime >= cadence) {
   _pass++;
   _lastPassTime = time;
   if (!_warned) {
    _warned = true;
    NordVPO.Logger.LogWarning("Building updates: the game's update deadline no longer matches what NordVPO expects, so passes are now counted from elapsed time (tiers still work; the global building update interval does not).");
   }
  }
 }
}
