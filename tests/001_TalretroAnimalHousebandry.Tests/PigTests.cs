// Digging boars and their effects, the boar diet and food search, following wolves, and
// tame lox that leave buildings alone; with the forage interval and the nearby-drop cap.
using System.Linq;
using HarmonyLib;
using Talretro.AnimalHousebandry;
using UnityEngine;
using Xunit;

public class PigTests : Farm
{
    /// <summary>
    /// These are hashes of the ZDO keys holding the boar's last dig time in ticks and its frac
    /// value. Boar sets both before a test runs.
    /// </summary>
    private static readonly int KLast = "talretro_pig_last".GetStableHashCode();
    private static readonly int KFrac = "talretro_pig_frac".GetStableHashCode();

    // A tame, fed boar whose last dig was the given time ago.
    private Character Boar(GameObject prefab, Vector3 at, double lastDig, int level = 1)
    {
        // Dating the last dig lastDig seconds back lets a test choose whether the dig interval has
        // passed; 1000 s is used where a dig should come at once.
        Character boar = Spawn<Character>(prefab, at, level: level);
        Zdo(boar).Set(KLast, SecondsAgo(lastDig));
        Zdo(boar).Set(KFrac, 0f);
        return boar;
    }

    /// <summary>
    /// A dig shows up as the consume animation trigger.
    /// </summary>
    private static bool Dug(Component boar) => boar.GetComponent<ZSyncAnimation>().GetTriggers().Contains("consume");

    [Fact]
    public void ATameFedBoarStandsStillAndDigsUpAMushroomAheadOfIt()
    {
        // RareBase 0 makes the dig yield the common Mushroom. A 0.3 s random move interval keeps
        // the boar wandering, so standing still while digging is a real check.
        Plugin.RareBase.Value = 0f;
        Prefab("Mushroom", typeof(ItemDrop));
        GameObject prefab = Animal("Boar");
        prefab.GetComponent<MonsterAI>().m_randomMoveInterval = 0.3f;
        Character boar = Boar(prefab, new Vector3(5f, 0f, 5f), 1000);
        long before = Zdo(boar).GetLong(KLast);
        int id = boar.gameObject.GetInstanceID();
        Vector3? still = null;
        bool movedWhileDigging = false;
        // Runs at most 100 frames of 0.1 s and stops once a mushroom exists. From the first frame
        // the boar is in Digging, its position is recorded, and any later change is flagged.
        for (int i = 0; i < 100 && Live("Mushroom(Clone)").Length == 0; i++)
        {
            TestHost.Frames(1, 0.1f);
            if (!PigForager.Digging.Contains(id)) continue;
            still = still ?? boar.transform.position;
            movedWhileDigging |= boar.transform.position != still.Value;
        }

        GameObject mushroom = Assert.Single(Live("Mushroom(Clone)"));
        Assert.True(Vector3.Distance(mushroom.transform.position, boar.transform.position) < 1.5f);
        Assert.True(still.HasValue && !movedWhileDigging);
        Assert.True(Dug(boar));
        // The stored last-dig time has moved forward.
        Assert.True(Zdo(boar).GetLong(KLast) > before);
    }

    [Fact]
    public void AnUnknownDropPrefabIsWarnedAndNothingSpawns()
    {
        // RareBase 100 makes the rare drop the one chosen. Truffle has no prefab, so a warning is
        // logged, the boar still digs, and neither Truffle nor the common Mushroom appears.
        Plugin.RareBase.Value = 100f;
        Plugin.RareDrop.Value = "Truffle";
        Prefab("Mushroom", typeof(ItemDrop));
        Character boar = Boar(Animal("Boar"), new Vector3(-5f, 0f, 5f), 1000);
        TestHost.Frames(100, 0.1f);
        Assert.True(Dug(boar));
        Assert.True(TestHost.Logged("PigHouse: prefab 'Truffle' not found"));
        Assert.Empty(Live("Truffle(Clone)").Concat(Live("Mushroom(Clone)")));
    }

    [Fact]
    public void DigEffectsAreTheConfiguredPrefabsOrTheShortestMatchingNames()
    {
        // Clearing the static flag by reflection makes the effect prefabs get looked up again
        // here, instead of reusing an earlier test's result.
        AccessTools.Field(typeof(PigForager), "_fxResolved").SetValue(null, false);
        // The dirt effect is the configured vfx_dirt_big, used as given. No sound is configured,
        // so of sfx_dirt_dig and sfx_mud the shorter name, sfx_mud, is chosen; one copy of each
        // spawns.
        Plugin.DirtFxPrefab.Value = "vfx_dirt_big";
        foreach (string fx in new[] { "vfx_dirt_big", "vfx_Dirt", "sfx_dirt_dig", "sfx_mud" }) Prefab(fx);
        Prefab("Mushroom", typeof(ItemDrop));
        Boar(Animal("Boar"), new Vector3(0f, 0f, -5f), 1000);
        TestHost.Frames(100, 0.1f);

        Assert.True(TestHost.Logged("PigHouse effects: dirt = vfx_dirt_big, sound = sfx_mud"));
        Assert.Single(Live("vfx_dirt_big(Clone)"));
        Assert.Single(Live("sfx_mud(Clone)"));
    }

    [Fact]
    public void TheIntervalShrinksWithStarsAndStrawHalvesIt()
    {
        // Equal minimum and maximum make the base interval exactly 100 s.
        Plugin.MinInterval.Value = 100f;
        Plugin.MaxInterval.Value = 100f;
        Prefab("Mushroom", typeof(ItemDrop));
        GameObject prefab = Animal("Boar");
        // Two stars: 100 s * (1 - 2 * 20 %) = 60 s, on straw 30 s.
        Character onStraw = Boar(prefab, new Vector3(0f, 0f, 20f), 40, level: 3);
        Character offStraw = Boar(prefab, new Vector3(0f, 0f, 40f), 40, level: 3);
        Character tooSoon = Boar(prefab, new Vector3(0f, 0f, 60f), 20, level: 3);
        Character noStars = Boar(prefab, new Vector3(0f, 0f, 80f), 40);
        foreach (Character b in new[] { onStraw, tooSoon, noStars }) Piece("straw_bed", b.transform.position);
        TestHost.Frames(45, 0.1f);

        Assert.Equal(new[] { true, false, false, false }, new[] { onStraw, offStraw, tooSoon, noStars }.Select(Dug));
    }

    [Fact]
    public void BoarsDoNotDigWhileEnoughMushroomsLieNearby()
    {
        // The crowded boar has two MushroomYellow drops 2 and 3 units away, reaching MaxNearby 2,
        // so it does not dig. The free boar, about 30 units off, does.
        Plugin.MaxNearby.Value = 2;
        GameObject mushroom = Prefab("MushroomYellow", typeof(ItemDrop));
        GameObject prefab = Animal("Boar");
        Character crowded = Boar(prefab, new Vector3(50f, 0f, 0f), 1000);
        Character free = Boar(prefab, new Vector3(80f, 0f, 0f), 1000);
        Object.Instantiate(mushroom, new Vector3(52f, 0f, 0f), Quaternion.identity);
        Object.Instantiate(mushroom, new Vector3(50f, 0f, 3f), Quaternion.identity);
        TestHost.Frames(45, 0.1f);

        Assert.False(Dug(crowded));
        Assert.True(Dug(free));
    }

    /// <summary>
    /// Registers the item in ObjectDB with the display name $item_ plus the lowercased name; Carrot
    /// gives $item_carrot.
    /// </summary>
    private GameObject Item(string name, ItemDrop.ItemData.ItemType type, float food = 0f)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_food = food;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    [Fact]
    public void BoarsEatTheWiderDietOtherSpeciesKeepTheirOwn()
    {
        // With ExtraFood set to thistle, the boar eats fish, raw and cooked deer meat and thistle,
        // along with its own carrot. It refuses flour, which has food value, mead and RawMeat. The
        // wolf eats only its listed RawMeat.
        Plugin.ExtraFood.Value = "thistle";
        GameObject carrot = Item("Carrot", ItemDrop.ItemData.ItemType.Material);
        GameObject rawMeat = Item("RawMeat", ItemDrop.ItemData.ItemType.Material);
        string[] names = { "Fish1", "DeerMeat", "CookedDeerMeat", "Thistle", "BarleyFlour", "Mead" };
        GameObject[] items =
        {
            Item("Fish1", ItemDrop.ItemData.ItemType.Fish), Item("DeerMeat", ItemDrop.ItemData.ItemType.Material),
            Item("CookedDeerMeat", ItemDrop.ItemData.ItemType.Consumable, 30f), Item("Thistle", ItemDrop.ItemData.ItemType.Material),
            Item("BarleyFlour", ItemDrop.ItemData.ItemType.Consumable, 10f), Item("Mead", ItemDrop.ItemData.ItemType.Consumable),
        };
        GameObject boarPrefab = Animal("Boar");
        boarPrefab.GetComponent<MonsterAI>().m_consumeItems.Add(carrot.GetComponent<ItemDrop>());
        GameObject wolfPrefab = Animal("Wolf");
        wolfPrefab.GetComponent<MonsterAI>().m_consumeItems.Add(rawMeat.GetComponent<ItemDrop>());
        MonsterAI boar = Spawn<MonsterAI>(boarPrefab, Vector3.zero);
        MonsterAI wolf = Spawn<MonsterAI>(wolfPrefab, Vector3.zero);
        bool Eats(MonsterAI ai, GameObject item) => ai.CanConsume(item.GetComponent<ItemDrop>().m_itemData);

        Assert.Equal(new[] { true, true, true, true, false, false }, items.Select(i => Eats(boar, i)));
        Assert.True(Eats(boar, carrot));
        Assert.False(Eats(boar, rawMeat));
        Assert.Equal(new[] { false, false, false, false, false, false }, items.Select(i => Eats(wolf, i)));
        Assert.True(Eats(wolf, rawMeat));
    }

    [Fact]
    public void BoarsLookForFoodFartherAndMoreOften()
    {
        // Both prefabs start with range 5 and interval 20. The spawned boar has 8 and 10, while
        // the wolf keeps 5 and 20.
        GameObject boarPrefab = Animal("Boar"), wolfPrefab = Animal("Wolf");
        foreach (GameObject p in new[] { boarPrefab, wolfPrefab })
        {
            p.GetComponent<MonsterAI>().m_consumeSearchRange = 5f;
            p.GetComponent<MonsterAI>().m_consumeSearchInterval = 20f;
        }
        MonsterAI boar = Spawn<MonsterAI>(boarPrefab, Vector3.zero);
        MonsterAI wolf = Spawn<MonsterAI>(wolfPrefab, Vector3.zero);
        Assert.Equal((8f, 10f), (boar.m_consumeSearchRange, boar.m_consumeSearchInterval));
        Assert.Equal((5f, 20f), (wolf.m_consumeSearchRange, wolf.m_consumeSearchInterval));
    }

    [Fact]
    public void AFollowingWolfStopsInsideFollowDistanceAndRunsBeyondRunDistance()
    {
        // The owner is at the origin. In one 0.1 s frame, the wolf 5 units away stays put, the
        // wolf at 12 walks 0.1 at speed 1, and the wolf at 30 runs 0.5 at speed 5. The boar at 5
        // walks 0.1, so only wolves stop at that distance.
        var owner = new GameObject("owner");
        GameObject wolfPrefab = Animal("Wolf"), boarPrefab = Animal("Boar");
        MonsterAI[] ais =
        {
            Spawn<MonsterAI>(wolfPrefab, new Vector3(5f, 0f, 0f)), Spawn<MonsterAI>(wolfPrefab, new Vector3(12f, 0f, 0f)),
            Spawn<MonsterAI>(wolfPrefab, new Vector3(30f, 0f, 0f)), Spawn<MonsterAI>(boarPrefab, new Vector3(5f, 0f, 0f)),
        };
        float[] from = ais.Select(a => a.transform.position.x).ToArray();
        foreach (MonsterAI ai in ais) ai.SetFollowTarget(owner);
        TestHost.Frames(1, 0.1f);

        float[] moved = ais.Select((a, i) => from[i] - a.transform.position.x).ToArray();
        Assert.Equal(new[] { 0f, 0.1f, 0.5f, 0.1f }, moved.Select(m => (float)System.Math.Round(m, 3)));
    }

    [Fact]
    public void TameListedAttackersDoNoDamageToPiecesUntamedOnesStillDo()
    {
        GameObject loxPrefab = Animal("Lox");
        Character tame = Spawn<Character>(loxPrefab, Vector3.zero);
        Character wild = Spawn<Character>(loxPrefab, Vector3.zero, tamed: false);
        var wall = new GameObject("stone_wall(Clone)", typeof(ZNetView), typeof(Piece), typeof(WearNTear)).GetComponent<WearNTear>();
        var fence = new GameObject("fence(Clone)", typeof(ZNetView), typeof(Piece), typeof(Destructible)).GetComponent<Destructible>();
        fence.m_health = 100f;
        HitData Hit(Character from)
        {
            var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = 30f;
            hit.SetAttacker(from);
            return hit;
        }

        // A 30 blunt EnemyHit from the tame Lox leaves both wall and fence at 100 and logs
        // BLOCKED. The log names the wall without its (Clone) suffix.
        wall.RPC_Damage(0L, Hit(tame));
        fence.RPC_Damage(0L, Hit(tame));
        Assert.Equal((100f, 100f), (wall.m_health, fence.m_health));
        Assert.True(TestHost.Logged("LoxHouse: BLOCKED building hit by tame Lox on stone_wall (hitType EnemyHit, damage 30)"));

        // The same hit from the untamed Lox takes both down to 70.
        wall.RPC_Damage(0L, Hit(wild));
        fence.RPC_Damage(0L, Hit(wild));
        Assert.Equal((70f, 70f), (wall.m_health, fence.m_health));
    }
}
