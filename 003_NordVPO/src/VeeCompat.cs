using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NordVPO;

// Compatibility with Valheim Enhanced Edition (VEE).
// - Water floaters: both mods replace the floater update. Config choice "NordVPO" (default)
// turns VEE's FastFloaters off in memory for the session (VEE's config file on disk is
// untouched); "VEE" leaves the floaters to VEE.
// - Zone cache: removed objects are forwarded to VEE's PerfMod.ZoneUnload.Forget when it exists.
// - Merged buildings: after joining, VEE's merged buildings can be switched off and on again
// (in memory only) to rebuild them.
internal static class VeeCompat {
 internal const string VeeId = "com.chase.valheimenhancededition";
 private const string Section = "5 - Compatibility";
 private const float RemergeDelaySec = 4f;
 private const float RemergeGapSec = 2f;

 internal enum FloaterOwner { NordVPO, VEE }

 internal enum RemergeWhen { Never, AfterSafetyNetSpawn, AfterEveryJoin }

 internal static bool Present { get; private set; }
 internal static string Version { get; private set; } = "";
 private static ConfigEntry<FloaterOwner> _floaterOwner;
 private static ConfigEntry<bool> _veeFloaters; // VEE's own "Water / FastFloaters" entry
 /// <summary>
 /// Set while ForceOff writes the entry, so the SettingChanged handler ignores that write and does
 /// not recurse.
 /// </summary>
 private static bool _reasserting;

 // True when VEE's water floaters are active and NordVPO must leave them alone.
 internal static bool StandDown =>
  Present && _floaterOwner != null && _floaterOwner.Value == FloaterOwner.VEE;

 internal static void BindConfig(ConfigFile config) {
  _floaterOwner = config.Bind(Section, "Water floaters, when Valheim Enhanced Edition is installed",
   FloaterOwner.NordVPO,
   "Only matters when Valheim Enhanced Edition (VEE) is installed. Both mods replace the game's update of floating things (boats, items, swimmers). NordVPO = NordVPO does it (measured about twice as fast) and VEE's own floater update (its Water / FastFloaters setting) is switched off in memory while the game runs; VEE's config file is not changed by NordVPO. VEE = VEE does it and NordVPO's Features / Water floaters batching is not applied. Restart the game after changing this.");
  _forward = config.Bind(Section, "Valheim Enhanced Edition: tell it about removed objects", true,
   "Only matters when Valheim Enhanced Edition is installed. NordVPO replaces the game's object removal, so VEE's zone cache would not see removals; this forwards each one to VEE.");
  _remerge = config.Bind(Section, "Rebuild VEE merged buildings after joining (experimental)",
   RemergeWhen.AfterEveryJoin,
   "Only matters when Valheim Enhanced Edition (VEE) is installed and its Merged buildings is on. Right after logging in, merged walls can flicker until Merged buildings is switched off and on again in F1. This does that switch by itself a few seconds after the loading screen ends (in memory only, VEE's file is not changed). Never = off. AfterSafetyNetSpawn = only when the loading screen safety net had to spawn objects. AfterEveryJoin = after every join or respawn. Costs one rebuild of the merged cells (a short hitch).");
 }

 // Schedules the rebuild after a join (see BindConfig above).
 internal static void RequestRemerge(bool safetyNetSpawned) {
  try {
   if (!Present || _remerge == null || _remerge.Value == RemergeWhen.Never) return;
   if (_remerge.Value == RemergeWhen.AfterSafetyNetSpawn && !safetyNetSpawned) return;
   // The lookup runs once; the entry found is cached for later joins.
   if (_veeMerged == null) {
    if (!Chainloader.PluginInfos.TryGetValue(VeeId, out PluginInfo info) ||
     info.Instance == null) {
     // Clearing _remerge turns this off for the rest of the session, because the check above then
     // returns early.
     _remerge = null;
     return;
    }
    ConfigFile veeConfig = info.Instance.Config;
    foreach (ConfigDefinition def in veeConfig.Keys) {
     // The first bool entry with key "Enabled" in a section whose name contains "Merged" (any
     // case) is used.
     if (def.Key != "Enabled" || def.Section.IndexOf("Merged", StringComparison.OrdinalIgnoreCase) < 0) continue;
     if (veeConfig[def] is ConfigEntry<bool> b) { _veeMerged = b; break; }
    }
    if (_veeMerged == null) {
     NordVPO.Logger.LogWarning("VEE's Merged buildings / Enabled setting was not found; cannot rebuild merged buildings.");
     _remerge = null;
     return;
    }
   }
   // Nothing is merged, so there is nothing to rebuild and nothing is scheduled.
   if (!_veeMerged.Value) return; // user has merged buildings off
   // A second request before the switch fires moves the deadline later, so only one switch
   // happens.
   _remergeOffAt = Time.realtimeSinceStartup + RemergeDelaySec;
   NordVPO.Logger.LogInfo("Merged buildings will be rebuilt in 4 s (off, then on again 2 s later).");
  } catch (Exception ex) {
   NordVPO.Logger.LogWarning("Could not rebuild VEE merged buildings: " + ex.Message);
  }
 }

 // Runs the scheduled switch: off first, then on again after a gap.
 internal static void Tick() {
  // -1 means nothing is scheduled; realtimeSinceStartup is never negative.
  if (_remergeOffAt >= 0f && Time.realtimeSinceStartup >= _remergeOffAt) {
   _remergeOffAt = -1f;
   try {
    // Checked again because the user may have turned merged buildings off during the delay; then
    // the switch back on is not scheduled either.
    if (_veeMerged != null && _veeMerged.Value) {
     SetMerged(false);
     _remergeOnAt = Time.realtimeSinceStartup + RemergeGapSec;
     NordVPO.Logger.LogInfo("Merged buildings switched off to rebuild them (back on in 2 s).");
    }
   } catch (Exception ex) {
    NordVPO.Logger.LogWarning("Could not rebuild VEE merged buildings: " + ex.Message);
   }
  }
  // Only set after the off step, so merged buildings are switched on only after NordVPO switched
  // them off.
  if (_remergeOnAt < 0f || Time.realtimeSinceStartup < _remergeOnAt) return;
  _remergeOnAt = -1f;
  try {
   SetMerged(true);
   NordVPO.Logger.LogInfo("Merged buildings switched back on.");
  } catch (Exception ex) {
   NordVPO.Logger.LogWarning("Could not switch VEE merged buildings back on: " + ex.Message);
  }
 }

 // Without saving: nothing is written to VEE's config file on disk.
 private static void SetMerged(bool on) {
  ConfigFile cfg = _veeMerged.ConfigFile;
  // SaveOnConfigSet is restored in finally, so VEE's own later changes are still saved even if the
  // write throws.
  bool save = cfg.SaveOnConfigSet;
  try {
   cfg.SaveOnConfigSet = false;
   _veeMerged.Value = on;
  } finally {
   cfg.SaveOnConfigSet = save;
  }
 }

 private static ConfigEntry<RemergeWhen> _remerge;
 private static ConfigEntry<bool> _veeMerged; // F1 > Merged buildings > Enabled
 private static float _remergeOffAt = -1f;
 private static float _remergeOnAt = -1f;

 internal static void Detect() {
  try {
   if (!Chainloader.PluginInfos.TryGetValue(VeeId, out PluginInfo info) || info.Instance == null) return;
   Present = true;
   Version = info.Metadata.Version.ToString();
   // Needs BindConfig to have run first; otherwise _floaterOwner is null and the exception is only
   // logged below.
   if (_floaterOwner.Value == FloaterOwner.NordVPO) TakeOverFloaters(info.Instance.Config);
   // VEE's zone cache bridge: PerfMod.ZoneUnload.Forget(ZNetView), if it exists.
   Type zone = info.Instance.GetType().Assembly.GetType("PerfMod.ZoneUnload");
   MethodInfo forget = zone == null ? null : AccessTools.Method(zone, "Forget", new[] { typeof(ZNetView) });
   // Only a static Forget(ZNetView) is bound; an instance method or a different signature leaves
   // _forget null and the bridge off.
   if (forget != null && forget.IsStatic) _forget = (Action<ZNetView>)Delegate.CreateDelegate(typeof(Action<ZNetView>), forget);
   NordVPO.Logger.LogInfo("Valheim Enhanced Edition " + Version + " found. " +
    (StandDown ? "Water floaters are left to VEE. " :
     _veeFloaters != null ? "NordVPO updates water floaters; VEE's own "
     + "floater update is off for this session. " : "") +
    (_forget != null && _forward.Value
     ? "Removed objects are forwarded to its zone cache."
     : "Its zone cache will not be told about removals (bridge unavailable)."));
  } catch (Exception ex) {
   NordVPO.Logger.LogWarning("Could not set up compatibility with Valheim Enhanced Edition: " + ex.Message);
  }
 }

 // Turns VEE's floater update off for this session; VEE's config file is not touched.
 internal static void TakeOverFloaters(ConfigFile veeConfig) {
  // Needs the exact section and key, and the entry must be a bool.
  if (!veeConfig.TryGetEntry("Water", "FastFloaters", out ConfigEntry<bool> entry)) {
   NordVPO.Logger.LogWarning("Valheim Enhanced Edition's Water / FastFloaters setting was not found; both "
    + "mods may update water floaters.");
   return;
  }
  _veeFloaters = entry;
  ForceOff(entry);
  // If the setting is switched on again while the game runs, turn it off again.
  entry.SettingChanged += (_, _2) => {
   // Switching it off, or ForceOff's own write, needs no action.
   if (_reasserting || !entry.Value) return;
   NordVPO.Logger.LogInfo("Valheim Enhanced Edition's FastFloaters was switched on; turning "
    + "it off again (NordVPO does the floaters). Change " + Section + " to give them to VEE.");
   ForceOff(entry);
  };
 }

 // Writes nothing to VEE's config file.
 private static void ForceOff(ConfigEntry<bool> entry) {
  // Already off: nothing is written and SettingChanged is not raised.
  if (!entry.Value) return;
  ConfigFile cfgFile = entry.ConfigFile;
  bool save = cfgFile.SaveOnConfigSet;
  _reasserting = true;
  try {
   cfgFile.SaveOnConfigSet = false;
   entry.Value = false;
  } finally {
   cfgFile.SaveOnConfigSet = save;
   _reasserting = false;
  }
 }
 private static ConfigEntry<bool> _forward; // forward removals to VEE's zone cache
 private static Action<ZNetView> _forget;
 private static bool _bridgeFailed;

 // Tells VEE's zone cache about a removed object.
 internal static void NotifyRemoved(ZNetView view) {
  if (_forget == null || _bridgeFailed || view == null || !_forward.Value) return;
  try {
   _forget(view);
  } catch (Exception ex) {
   // After the first failure every later call returns early for the rest of the session.
   _bridgeFailed = true; // never throw (or repeat the error) from the removal loop
   NordVPO.Logger.LogWarning("Valheim Enhanced Edition bridge turned off after an error: " + ex.Message);
  }
 }
}
