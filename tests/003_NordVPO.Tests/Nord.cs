// The 003 plug-in as the host starts it, in a fresh world for each test: default settings (no heap
// reserve, so tests stay small), every feature switch on, a zone system, and helpers to build the
// stand-in game's objects.
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using NordVPO;
using UnityEngine;

internal static class Nord
{
    private static bool s_allOn = true;
    private static GameObject s_prefabs;

    public static Plugin Plugin => TestHost.Plugin<Plugin>();

    public static void NewWorld()
    {
        TestHost.Start(typeof(Plugin).Assembly, typeof(PerfMod.PerfModPlugin).Assembly);
        foreach (ConfigEntryBase e in Plugin.Config.Values) e.BoxedValue = e.DefaultValue;
        Entry<int>("9 - Memory and garbage collection", "Reserve extra memory at start (MB)").Value = 0;
        if (!s_allOn) Switch();
        TestHost.NewWorld();
        new GameObject("_Zones", typeof(ZoneSystem));
        // Prefabs hang under an inactive object, so they do not wake up as objects of the world.
        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        TestHost.ClearLog();
    }

    public static ConfigEntry<T> Entry<T>(string section, string key)
    {
        Assert(Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry), section + " / " + key);
        return entry;
    }

    /// <summary>Turns off the named features and applies the switches again, as a restart would.</summary>
    public static void Switch(params string[] off)
    {
        foreach (Features.Feature f in Features.All) f.Entry!.Value = !off.Contains(f.Key);
        s_allOn = off.Length == 0;
        Plugin.HarmonyInstance!.UnpatchSelf();
        Features.PatchEnabled(Plugin.HarmonyInstance, typeof(Plugin).Assembly);
    }

    public static bool Patched(Type type, string method)
    {
        Patches info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, method));
        return info != null && info.Prefixes.Concat(info.Postfixes).Any(p => p.owner == Plugin.Guid);
    }

    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    public static T At<T>(Vector3 pos, string name = null) where T : Component
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.transform.position = pos;
        return go.AddComponent<T>();
    }

    public static Player LocalPlayer(Vector3 pos)
    {
        Player player = At<Player>(pos, "Player");
        Player.m_localPlayer = player;
        return player;
    }

    public static Camera MainCamera(Vector3 pos)
    {
        Camera camera = At<Camera>(pos, "Main Camera");
        camera.tag = "MainCamera";
        return camera;
    }

    private static void Assert(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException("missing setting " + what);
    }
}
