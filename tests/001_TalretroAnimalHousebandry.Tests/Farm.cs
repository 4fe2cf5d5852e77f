// The test world for the part: the plug-in as the host starts it with default settings, a fresh
// world with flat terrain, and builders for prefabs (kept under an inactive root, as assets are),
// animals, straw pieces and eggs.
using System;
using System.Linq;
using HarmonyLib;
using Talretro.AnimalHousebandry;
using UnityEngine;

/// <summary>
/// Each test class derives from this one, and xUnit builds a new instance for every test, so every
/// test starts from this fresh world.
/// </summary>
public abstract class Farm
{
    /// <summary>
    /// This root is inactive, so the prefab templates under it never run as live objects;
    /// Instantiate copies without a parent land at the scene root instead.
    /// </summary>
    protected readonly GameObject Prefabs;

    protected Farm()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        Plugin p = TestHost.Plugin<Plugin>();
        // Reloading and then resetting every entry to its default keeps a value one test changes,
        // such as HenInfertileCap, from carrying into the next test.
        p.Config.Reload();
        foreach (var e in p.Config.Values) e.BoxedValue = e.DefaultValue;
        TestHost.NewWorld();
        Prefabs = new GameObject("prefabs");
        Prefabs.SetActive(false);
        // A 400 by 1 by 400 box centred half a unit down puts its top face at y = 0, the height
        // where tests place animals and pieces.
        var ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        // After this, TestHost.Logged sees only the messages the test itself causes.
        TestHost.ClearLog();
    }

    protected GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        // Registering the prefab lets lookups by name find it.
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    // A creature that stays where it spawned unless told otherwise.
    protected GameObject Animal(string name, GameObject offspring = null)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Character), typeof(ZSyncAnimation), typeof(MonsterAI), typeof(Tameable));
        // A 1000 s random move interval keeps the animal from wandering. The follow test measures
        // walk speed 1 and run speed 5.
        go.GetComponent<MonsterAI>().m_randomMoveInterval = 1000f;
        go.GetComponent<Character>().m_walkSpeed = 1f;
        go.GetComponent<Character>().m_runSpeed = 5f;
        if (offspring != null)
        {
            // Pregnancy is certain and lasts 60 s once 4 love points are reached. The 1000 s
            // update interval keeps the animal's own timer out of short tests, which call
            // Procreate directly.
            Procreation p = go.AddComponent<Procreation>();
            p.m_offspring = offspring;
            p.m_updateInterval = 1000f;
            p.m_pregnancyChance = 1f;
            p.m_pregnancyDuration = 60f;
            p.m_requiredLovePoints = 4;
        }
        return go;
    }

    protected static T Spawn<T>(GameObject prefab, Vector3 at, bool tamed = true, int level = 1) where T : Component
    {
        // Tame state and level are set only when the object has a Character.
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            c.SetTamed(tamed);
            c.SetLevel(level);
        }
        // ResetFeedingTimer is what makes a tameable animal start out fed.
        go.GetComponent<Tameable>()?.ResetFeedingTimer();
        return go.GetComponent<T>();
    }

    protected static Piece Piece(string name, Vector3 at, bool ghost = false)
    {
        // The object gets the (Clone) suffix Instantiate would give, with no prefab and no
        // ZNetView behind it.
        var go = new GameObject(name + "(Clone)") { layer = LayerMask.NameToLayer(ghost ? "ghost" : "piece") };
        go.transform.position = at;
        return go.AddComponent<Piece>();
    }

    /// <summary>
    /// The method is looked up on the runtime type. A name that is not found gives no method, so
    /// the call throws.
    /// </summary>
    protected static object Call(object target, string method, params object[] args)
        => AccessTools.Method(target.GetType(), method).Invoke(target, args);

    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Ticks are 100 ns, so a second is 1E7 ticks; SecondsAgo(1000) is the network time minus 1E10
    /// ticks.
    /// </summary>
    protected static long SecondsAgo(double seconds) => ZNet.instance.GetTime().Ticks - (long)(seconds * 1E7);

    /// <summary>
    /// Names must match exactly, so instantiated copies are looked up with their (Clone) suffix.
    /// </summary>
    protected static GameObject[] Live(string name)
        => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToArray();

    // The game's egg: an item that hatches into a chick after its grow time.
    protected GameObject Egg()
    {
        GameObject chick = Prefab("Chicken", typeof(ZNetView), typeof(Character), typeof(MonsterAI));
        GameObject egg = Prefab("ChickenEgg", typeof(ZNetView), typeof(ItemDrop), typeof(EggGrow));
        ItemDrop.ItemData.SharedData s = egg.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_chicken_egg";
        s.m_maxStackSize = 20;
        EggGrow g = egg.GetComponent<EggGrow>();
        // Grow time is 4 s, checked every 1 s; the straw test expects it halved to 2 s.
        g.m_growTime = 4f;
        g.m_updateInterval = 1f;
        g.m_grownPrefab = chick;
        return egg;
    }

    protected Procreation Hen(GameObject henPrefab, Vector3 at) => Spawn<Procreation>(henPrefab, at);

    // Makes the hen due and lets her lay: the new egg.
    protected static ItemDrop Lay(Procreation hen)
    {
        // A pregnancy dated 1000 s back is far past the 60 s duration Animal sets.
        Zdo(hen).Set(ZDOVars.s_pregnant, SecondsAgo(1000));
        ItemDrop[] before = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
        Call(hen, "Procreate");
        // The new egg is the one ItemDrop that appeared during Procreate. Single throws if none or
        // more than one appeared.
        return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before).Single();
    }
}
