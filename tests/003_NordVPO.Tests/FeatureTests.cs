// Each of the ten feature classes, switched on (as the start leaves them) and off.
using System.Linq;
using NordVPO.Patches.Water;
using UnityEngine;
using Xunit;

public class FeatureTests
{
    /// <summary>
    /// Each test checks a feature's effect as the start leaves it, then calls Nord.Switch with the
    /// feature's name and checks that the game's own behaviour returns.
    /// </summary>
    public FeatureTests() => Nord.NewWorld();

    private static ZDO[] RocksAlongX(int count)
    {
        // Rocks at x = 1, 2, … count metres from the origin, so a rock's index is also its
        // distance order.
        ZNetScene.instance.AddPrefab(Nord.Prefab("Rock", typeof(ZNetView)));
        // Made in a shuffled order, so that the ZDO list is not sorted by distance.
        return Enumerable.Range(1, count).OrderBy(i => (i * 7) % count)
            .Select(i => ZDOMan.instance.CreateNewZDO(new Vector3(i, 0f, 0f), "Rock".GetStableHashCode()))
            .OrderBy(z => z.GetPosition().x).ToArray();
    }

    [Fact]
    public void ObjectStreamingCreatesNearestFirstRemovesLeaversAndEndsLongLoadingScreens()
    {
        Player player = Nord.LocalPlayer(Vector3.zero);
        ZDO[] rocks = RocksAlongX(30);
        // Objects the game has no prefab for stay missing and do not use up the budget.
        for (int i = 0; i < 2; i++) ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, 0.5f), "NoSuchPrefab".GetStableHashCode());
        TestHost.Frames(1);
        // The first frame creates the 20 nearest rocks; the second frame creates the other 10.
        Assert.All(rocks.Take(20), z => Assert.True(ZNetScene.instance.HaveInstance(z)));
        Assert.All(rocks.Skip(20), z => Assert.False(ZNetScene.instance.HaveInstance(z)));
        TestHost.Frames(1);
        Assert.All(rocks, z => Assert.True(ZNetScene.instance.HaveInstance(z)));

        // 2000 m away, every rock instance is removed.
        player.transform.position = new Vector3(2000f, 0f, 0f);
        TestHost.Frames(1);
        Assert.DoesNotContain(ZNetScene.instance.GetInstances(), v => v.name.StartsWith("Rock"));

        // A loading screen that lasts over 10 s gets everything at once, and then ends.
        ZDO[] more = Enumerable.Range(0, 400).Select(i => ZDOMan.instance.CreateNewZDO(new Vector3(2000f + i % 20, 0f, i / 20), "Rock".GetStableHashCode())).ToArray();
        // Teleporting to the same spot brings up a loading screen.
        player.TeleportTo(player.transform.position);
        TestHost.Frames(1);
        // During the loading screen the first frame creates 100 of the 400.
        Assert.Equal(100, more.Count(ZNetScene.instance.HaveInstance));
        // One frame of 11 s passes the 10 s limit, so everything is created in that frame and the
        // message is logged.
        TestHost.Frames(1, 11f);
        Assert.All(more, z => Assert.True(ZNetScene.instance.HaveInstance(z)));
        Assert.True(TestHost.Logged("creating everything near the player at once"));
        TestHost.Frames(1);
        // The next frame ends the teleport.
        Assert.False(player.IsTeleporting());
    }

    [Fact]
    public void ObjectStreamingOff_GameCreatesTenInListOrder()
    {
        Nord.Switch("Object streaming");
        Nord.LocalPlayer(Vector3.zero);
        ZDO[] rocks = RocksAlongX(30);
        TestHost.Frames(1);
        // With the feature off, the game creates 10 per frame in ZDO list order; since the list
        // was shuffled, those are not the 10 nearest.
        Assert.Equal(10, rocks.Count(ZNetScene.instance.HaveInstance));
        Assert.False(rocks.Take(10).All(ZNetScene.instance.HaveInstance));
    }

    [Fact]
    public void SupportIsCachedUntilANeighbourChanges()
    {
        // A ground piece, a wall 2 m above it and a beam 2 m to the side at the wall's height.
        WearNTear ground = Nord.At<WearNTear>(Vector3.zero), wall = Nord.At<WearNTear>(new Vector3(0f, 2f, 0f));
        WearNTear beam = Nord.At<WearNTear>(new Vector3(2f, 2f, 0f));
        // Three passes over the pieces, as the building updates make them, let a change settle.
        float[] Settle()
        {
            for (int pass = 0; pass < 3; pass++)
                foreach (WearNTear p in new[] { ground, wall, beam }) if (p != null) p.UpdateSupport();
            return new[] { ground, wall, beam }.Select(p => p != null ? p.m_support : -1f).ToArray();
        }
        // Support falls from 100 on the ground to 90 on the wall and 70 on the beam.
        Assert.Equal(new[] { 100f, 90f, 70f }, Settle());
        // Changing max support alone leaves the cached values in place.
        ground.m_maxSupport = 50f;
        Assert.Equal(new[] { 100f, 90f, 70f }, Settle());
        // Damage to the ground counts as a change, so the new max of 50 flows through as 50, 40,
        // 20.
        ground.ApplyDamage(1f);
        Assert.Equal(new[] { 50f, 40f, 20f }, Settle());
        // With the ground removed, its entry reads −1 and the others lose all support.
        ground.Remove();
        TestHost.Frames(1);
        Assert.Equal(new[] { -1f, 0f, 0f }, Settle());
        ground = Nord.At<WearNTear>(Vector3.zero);
        Assert.Equal(new[] { 100f, 90f, 70f }, Settle());

        Nord.Switch("Building support cache");
        ground.m_maxSupport = 50f;
        // With the cache off, the lower max support shows on the next pass without any damage.
        Assert.Equal(new[] { 50f, 40f, 20f }, Settle());
    }

    [Fact]
    public void SoundsOutOfRangeAreMutedAndComeBack()
    {
        Camera camera = Nord.MainCamera(Vector3.zero);
        AudioSource Sound(float x)
        {
            var go = new GameObject("sfx");
            go.transform.position = new Vector3(x, 0f, 0f);
            AudioSource source = go.AddComponent<AudioSource>();
            source.maxDistance = 50f;
            go.AddComponent<ZSFX>();
            return source;
        }
        // Each sound's source has a 50 m range. With the camera at the origin, the one at 100 m is
        // muted and the one at 10 m is not.
        AudioSource far = Sound(100f), near = Sound(10f);
        TestHost.Frames(1);
        Assert.True(far.mute);
        Assert.False(near.mute);
        // With the camera at 100 m the two swap.
        camera.transform.position = new Vector3(100f, 0f, 0f);
        TestHost.Frames(1);
        Assert.False(far.mute);
        Assert.True(near.mute);

        Nord.Switch("Distant sound muting");
        AudioSource unmuted = Sound(500f);
        TestHost.Frames(1);
        // With muting off, a sound 500 m away stays unmuted.
        Assert.False(unmuted.mute);
    }

    [Fact]
    public void EffectsFartherThan288mAreNotDrawn()
    {
        Nord.MainCamera(Vector3.zero);
        GameObject smoke = Nord.Prefab("vfx_smoke");
        new GameObject("particles").transform.SetParent(smoke.transform);
        smoke.transform.GetChild(0).gameObject.AddComponent<ParticleSystemRenderer>();
        var effects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = smoke } } };
        // Creates the effect at x and returns whether its particle renderer is enabled.
        bool Drawn(float x) => effects.Create(new Vector3(x, 0f, 0f), Quaternion.identity)[0].GetComponentInChildren<ParticleSystemRenderer>(true).enabled;
        // Drawn at 280 m, not at 300 m; the name puts the cut at 288 m.
        Assert.False(Drawn(300f));
        Assert.True(Drawn(280f));

        Nord.Switch("Effect draw distance");
        // With the feature off, the effect at 300 m is drawn again.
        Assert.True(Drawn(300f));
    }

    private static ZNetScene SceneWithPrefabs(out GameObject tree, out Renderer[] rocks)
    {
        // A tree prefab with a leaf particle child and two rock prefabs, each with its own
        // material of the same name and shader.
        tree = Nord.Prefab("Beech", typeof(TreeBase));
        var leaves = new GameObject("leaf_particles");
        leaves.transform.SetParent(tree.transform);
        leaves.AddComponent<ParticleSystemRenderer>();
        var shader = new Shader("Custom/Rock");
        rocks = new[] { "rock1", "rock2" }.Select(n =>
        {
            Renderer r = Nord.Prefab(n).AddComponent<Renderer>();
            r.sharedMaterials = new[] { new Material(shader) { name = "rock_mat" } };
            return r;
        }).ToArray();
        var go = new GameObject("_NetScene2");
        // The scene is built inactive and switched on after its prefab list is filled, so that its
        // Awake sees the prefabs.
        go.SetActive(false);
        ZNetScene scene = go.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(new[] { tree }.Concat(rocks.Select(r => r.gameObject)));
        go.SetActive(true);
        return scene;
    }

    [Fact]
    public void TreeLeavesGetACutOffAndIdenticalMaterialsAreShared()
    {
        Nord.MainCamera(Vector3.zero);
        SceneWithPrefabs(out GameObject tree, out Renderer[] rocks);
        // The two identical materials are now one shared instance.
        Assert.Same(rocks[0].sharedMaterials[0], rocks[1].sharedMaterials[0]);
        GameObject farTree = Object.Instantiate(tree, new Vector3(200f, 0f, 0f), Quaternion.identity);
        GameObject nearTree = Object.Instantiate(tree, new Vector3(50f, 0f, 0f), Quaternion.identity);
        TestHost.Frames(1);
        // Leaves on a tree 200 m away are switched off, while those at 50 m stay on.
        Assert.False(farTree.GetComponentInChildren<ParticleSystemRenderer>().enabled);
        Assert.True(nearTree.GetComponentInChildren<ParticleSystemRenderer>().enabled);

        Nord.Switch("Tree leaf particle culling");
        SceneWithPrefabs(out tree, out rocks);
        // With the feature off, a newly built scene keeps the two materials apart and the far tree
        // keeps its leaves.
        Assert.NotSame(rocks[0].sharedMaterials[0], rocks[1].sharedMaterials[0]);
        farTree = Object.Instantiate(tree, new Vector3(200f, 0f, 0f), Quaternion.identity);
        TestHost.Frames(1);
        Assert.True(farTree.GetComponentInChildren<ParticleSystemRenderer>().enabled);
    }

    [Fact]
    public void FlickeringLightsAreBatchedWithTheGameResult()
    {
        LightFlicker[] lights = Enumerable.Range(0, 3).Select(i =>
        {
            var go = new GameObject("torch");
            go.transform.position = new Vector3(i, 1f, 0f);
            go.AddComponent<Light>().intensity = 2f;
            return go.AddComponent<LightFlicker>();
        }).ToArray();
        // The game does not update a disabled flicker, and neither does the batch.
        LightFlicker off = lights[2];
        off.enabled = false;
        TestHost.Frames(1);
        // A disabled flicker keeps its light at the starting intensity of 2.
        Assert.Equal(2f, off.m_light.intensity);
        off.enabled = true;
        TestHost.Frames(1);
        float[] batched = lights.Select(l => l.m_light.intensity).ToArray();
        Vector3[] moved = lights.Select(l => l.transform.localPosition).ToArray();

        Nord.Switch("Light flicker batching");
        // With batching off, each flicker is stepped with the same delta time and time that the
        // batch used. The intensities and positions must then match the batch's.
        foreach (LightFlicker l in lights) l.CustomUpdate(Time.deltaTime, Time.time);
        Assert.Equal(lights.Select(l => l.m_light.intensity), batched);
        Assert.Equal(lights.Select(l => l.transform.localPosition), moved);
        // At least one intensity moved away from 2, so the match is not just three unchanged
        // lights.
        Assert.Contains(batched, i => i != 2f);
    }

    [Fact]
    public void WaveHeightsComeFromNordVPOsFunctionWithTheGameHeights()
    {
        Vector3[] points = { new Vector3(0f, 0f, 0f), new Vector3(13.5f, 0f, -7f), new Vector3(-250f, 0f, 900f) };
        Assert.True(Nord.Patched(typeof(WaterVolume), nameof(WaterVolume.CalcWave)));
        float[] fast = points.Select(p => WaterVolume.CalcWave(p, 1.5f, 37f, 1f)).ToArray();
        // The patched CalcWave returns exactly what NordVPO's own CalcWave gives for the same
        // points and arguments.
        Assert.Equal(fast, points.Select(p => BurstedCalcWavePatch.CalcWave(p.x, p.z, 1.5f, 37f, 1f)));

        Nord.Switch("Fast wave math");
        float[] game = points.Select(p => WaterVolume.CalcWave(p, 1.5f, 37f, 1f)).ToArray();
        // With the feature off, the game's heights equal the patched ones.
        Assert.Equal(game, fast);
    }

    [Fact]
    public void ZoneLocationsComeFromTheLookupAndFollowNewAndRemovedLocations()
    {
        Location village = Nord.At<Location>(new Vector3(130f, 0f, 0f));
        Nord.At<Location>(new Vector3(0f, 0f, 10f));
        // Zone (2, 0) holds the location at x 130, zone (0, 0) the one at z 10, and zone (5, 5)
        // none yet.
        Location[] Find() => new[] { new Vector2s(2, 0), new Vector2s(0, 0), new Vector2s(5, 5) }.Select(Location.GetZoneLocation).ToArray();
        Location[] first = Find();
        Assert.Same(village, first[0]);
        Assert.Null(first[2]);
        Location crypt = Nord.At<Location>(new Vector3(320f, 0f, 320f));
        // A location added later is found in its zone.
        Assert.Same(crypt, Find()[2]);
        Object.Destroy(village.gameObject);
        TestHost.Frames(1);
        Location[] withLookup = Find();
        // A destroyed location is no longer returned for its zone.
        Assert.Null(withLookup[0]);

        Nord.Switch("Location lookup cache");
        // With the lookup off, the game's search gives the same three answers.
        Assert.Equal(Find(), withLookup);
    }

    [Fact]
    public void EquipmentIsReadFromTheZdoOnlyWhenItChanged()
    {
        var go = new GameObject("viking");
        go.AddComponent<ZNetView>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        ZDO zdo = vis.m_nview.GetZDO();
        zdo.Set("RightItem", 123);
        TestHost.Frames(1);
        Assert.Equal(123, vis.m_currentRightItemHash);
        // The field is changed while the ZDO is not, so it is not read again and stays 0.
        vis.m_currentRightItemHash = 0;
        TestHost.Frames(1);
        Assert.Equal(0, vis.m_currentRightItemHash);
        // A new value in the ZDO is read on the next frame.
        zdo.Set("RightItem", 456);
        TestHost.Frames(1);
        Assert.Equal(456, vis.m_currentRightItemHash);

        Nord.Switch("Equipment visuals cache");
        vis.m_currentRightItemHash = 0;
        TestHost.Frames(1);
        // With the cache off, the ZDO is read every frame and 456 comes back.
        Assert.Equal(456, vis.m_currentRightItemHash);
    }

    [Fact]
    public void GrassMaterialsGetTheirRenderQueueChanged()
    {
        int Queue()
        {
            GameObject grass = Nord.Prefab("grass");
            // The grass material starts at render queue 3000.
            grass.AddComponent<Renderer>().sharedMaterials = new[] { new Material(new Shader("Custom/Grass") { renderQueue = 3000 }) };
            var go = new GameObject("_Clutter");
            // The clutter system is activated after its clutter list is filled, so its Awake sees
            // the grass prefab.
            go.SetActive(false);
            go.AddComponent<ClutterSystem>().m_clutter.Add(new ClutterSystem.Clutter { m_prefab = grass });
            go.SetActive(true);
            return grass.GetComponent<Renderer>().sharedMaterials[0].renderQueue;
        }
        // The feature moves grass to queue 2450; with it off the queue stays 3000.
        Assert.Equal(2450, Queue());
        Nord.Switch("Grass render order");
        Assert.Equal(3000, Queue());
    }
}
