// Hens and their eggs (overflow, laying rate, hatching, walking to straw, texts and
// stacks) and the scene-load report.
using System.Linq;
using HarmonyLib;
using Talretro.AnimalHousebandry;
using UnityEngine;
using Xunit;

public class HenTests : Farm
{
    private GameObject _egg;

    /// <summary>
    /// Builds the hen prefab with its egg, sets m_maxCreatures to cap, and lowers the love points
    /// Animal set from 4 to 1.
    /// </summary>
    private GameObject Hens(int cap)
    {
        _egg = Egg();
        GameObject hen = Animal("Hen", _egg);
        Procreation p = hen.GetComponent<Procreation>();
        p.m_maxCreatures = cap;
        p.m_requiredLovePoints = 1;
        return hen;
    }

    /// <summary>
    /// Only the presence of a mark key in the item's custom data is checked, not its value.
    /// </summary>
    private static bool Has(ItemDrop egg, string key) => egg.m_itemData.m_customData.ContainsKey(key);

    [Fact]
    public void AboveTheCapHensLayInfertileEggsThatNeverHatchUpToTheInfertileCap()
    {
        // With cap 2 and two hens, the flock is at the cap, so the egg laid is marked infertile.
        // The ZDO data count of 1 is that single custom-data entry, saved with the dropped egg.
        Plugin.HenInfertileCap.Value = 1;
        GameObject prefab = Hens(cap: 2);
        Procreation hen = Hen(prefab, new Vector3(0f, 0f, 0f));
        Hen(prefab, new Vector3(1f, 0f, 0f));

        ItemDrop egg = Lay(hen);
        Assert.True(Has(egg, "henhouse.infertile"));
        Assert.Equal(1, Zdo(egg).GetInt(ZDOVars.s_dataCount));

        // One infertile egg already lies there and the infertile cap is 1, so the hen does not get
        // pregnant and s_pregnant stays 0. Raising the cap to 2 lets her.
        Call(hen, "Procreate");
        Assert.Equal(0L, Zdo(hen).GetLong(ZDOVars.s_pregnant));
        Plugin.HenInfertileCap.Value = 2;
        Call(hen, "Procreate");
        Assert.NotEqual(0L, Zdo(hen).GetLong(ZDOVars.s_pregnant));

        // 40 frames of 0.5 s is 20 s, five times the 4 s grow time. The infertile egg still exists
        // and no chick appears.
        TestHost.Frames(40, 0.5f);
        Assert.True(egg);
        Assert.Empty(Live("Chicken(Clone)"));
    }

    [Fact]
    public void InfertileEggsAreLeftOutOfTheFlockCount()
    {
        // The flock is two hens plus one marked egg. Counting the egg would make 3 and reach the
        // cap, and with the infertile cap at 0 the hen would then stay barren, so her pregnancy
        // shows the egg is left out.
        Plugin.HenInfertileCap.Value = 0;
        GameObject prefab = Hens(cap: 3);
        Procreation hen = Hen(prefab, Vector3.zero);
        Hen(prefab, new Vector3(1f, 0f, 0f));
        ItemDrop egg = Object.Instantiate(_egg, new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<ItemDrop>();
        egg.m_itemData.m_customData["henhouse.infertile"] = "1";

        Call(hen, "Procreate");
        Assert.NotEqual(0L, Zdo(hen).GetLong(ZDOVars.s_pregnant));
    }

    [Fact]
    public void WhereTheGameMethodDiffersTheHenPatchLogsAndLeavesItAlone()
    {
        // The rewrite is given IsDue's instructions, a different method. None of the expected
        // patterns are found (all counted as 0), and the opcodes come back unchanged.
        var other = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(Procreation), "IsDue"));
        var result = HenProcreate_Patch.Rewrite(other.ToList());
        Assert.Equal(other.Select(i => i.opcode), result.Select(i => i.opcode));
        Assert.True(TestHost.Logged("HenHouse module: Procreation.Procreate does not look as expected (max 0, counts 0, instantiate 0); patch skipped, vanilla hens"));
    }

    [Fact]
    public void HensOnStrawLayMoreOften()
    {
        // On straw, the pregnancy duration halves from 60 to 30 s and the love points from 4 to 2.
        Procreation hen = Hen(Hens(cap: 4), new Vector3(10f, 0f, 0f));
        Piece("straw_nest", hen.transform.position);
        hen.m_requiredLovePoints = 4;
        Call(hen, "Procreate");
        Assert.Equal((30f, 2), (hen.m_pregnancyDuration, hen.m_requiredLovePoints));

        // Moving 20 units away from the nest restores 60 and 4, so the values are set again on
        // each Procreate.
        hen.transform.position = new Vector3(30f, 0f, 0f);
        Call(hen, "Procreate");
        Assert.Equal((60f, 4), (hen.m_pregnancyDuration, hen.m_requiredLovePoints));
    }

    [Fact]
    public void EggsLaidOnStrawHatchFaster()
    {
        Procreation hen = Hen(Hens(cap: 4), new Vector3(10f, 0f, 10f));
        Piece("straw_nest", hen.transform.position);
        // One frame lets the new egg be marked, and straw halves its 4 s grow time to 2 s.
        ItemDrop egg = Lay(hen);
        TestHost.Frames(1);
        Assert.True(Has(egg, "henhouse.straw") && !Has(egg, "henhouse.infertile"));
        Assert.Equal(2f, egg.GetComponent<EggGrow>().m_growTime);
        // 10 frames of 0.5 s is 5 s, past the 2 s grow time.
        TestHost.Frames(10, 0.5f);
        Assert.Single(Live("Chicken(Clone)"));
        // The hatched egg is gone for good: it does not come back to hatch again.
        TestHost.Frames(30, 0.5f);
        Assert.Single(Live("Chicken(Clone)"));
    }

    [Fact]
    public void AHenAboutToLayWalksToStrawAndWaitsForItAtMost()
    {
        // Pregnant 40 s of a 60 s duration, the hen has 20 s left and walks toward the nest 10
        // units away. 30 frames of 0.1 s is 3 s, so at walk speed 1 she reaches x between 2 and 4.
        Plugin.HenSeekMaxWait.Value = 5f;
        GameObject prefab = Hens(cap: 4);
        Procreation hen = Hen(prefab, new Vector3(0f, 0f, 20f));
        Piece("straw_nest", new Vector3(10f, 0f, 20f));
        Zdo(hen).Set(ZDOVars.s_pregnant, SecondsAgo(hen.m_pregnancyDuration - 20));
        TestHost.Frames(30, 0.1f);
        Assert.InRange(hen.transform.position.x, 2f, 4f);

        // With its AI off, this overdue hen cannot reach the nest 10 units away. IsDue stays false
        // after 4 s and turns true by 6 s, past the 5 s HenSeekMaxWait.
        Procreation stuck = Hen(prefab, new Vector3(10f, 0f, 30f));
        stuck.GetComponent<BaseAI>().enabled = false;
        Zdo(stuck).Set(ZDOVars.s_pregnant, SecondsAgo(1000));
        Assert.False((bool)Call(stuck, "IsDue"));
        TestHost.Frames(40, 0.1f);
        Assert.False((bool)Call(stuck, "IsDue"));
        TestHost.Frames(20, 0.1f);
        Assert.True((bool)Call(stuck, "IsDue"));
    }

    [Fact]
    public void EggTextsTellInfertileAndLaidOnStraw()
    {
        // Cap 1 with one hen makes the first egg infertile. Raising the prefab's cap to 4 before
        // the second hen spawns on the nest at x 40 gives a fertile egg laid on straw.
        GameObject prefab = Hens(cap: 1);
        ItemDrop infertile = Lay(Hen(prefab, Vector3.zero));
        prefab.GetComponent<Procreation>().m_maxCreatures = 4;
        Piece("straw_nest", new Vector3(40f, 0f, 0f));
        ItemDrop onStraw = Lay(Hen(prefab, new Vector3(40f, 0f, 0f)));
        TestHost.Frames(1);

        // The tooltip and the hover text both end with the mark's coloured line, and the straw
        // egg's hover text has no infertile note.
        string Tip(ItemDrop d) => ItemDrop.ItemData.GetTooltip(d.m_itemData, 1, false, 0f);
        Assert.EndsWith("\n<color=#a0a0a0>Infertile: will never hatch</color>", Tip(infertile));
        Assert.EndsWith("\n<color=#c8b060>Laid on straw: hatches faster</color>", Tip(onStraw));
        Assert.EndsWith("\n<color=#a0a0a0>infertile - will never hatch</color>", infertile.GetComponent<EggGrow>().GetHoverText());
        Assert.DoesNotContain("infertile", onStraw.GetComponent<EggGrow>().GetHoverText());
    }

    private static ItemDrop.ItemData EggItem(ItemDrop.ItemData.SharedData shared, string mark = null)
    {
        // A bare item that shares the egg's data and carries one mark key or none.
        var it = new ItemDrop.ItemData { m_shared = shared };
        if (mark != null) it.m_customData[mark] = "1";
        return it;
    }

    [Fact]
    public void MarkedEggsStackOnlyWithEggsOfTheSameMarks()
    {
        GameObject egg = Egg();
        ItemDrop.ItemData.SharedData shared = egg.GetComponent<ItemDrop>().m_itemData.m_shared;
        var inv = new Inventory("pen", null, 4, 2);
        // Adding infertile, plain, infertile and straw eggs gives stacks of 2, 1, 1: only the two
        // infertile eggs merge.
        inv.AddItem(EggItem(shared, "henhouse.infertile"));
        inv.AddItem(EggItem(shared));
        inv.AddItem(EggItem(shared, "henhouse.infertile"));
        inv.AddItem(EggItem(shared, "henhouse.straw"));
        Assert.Equal(new[] { 2, 1, 1 }, inv.GetAllItems().Select(i => i.m_stack));
        // The infertile stack sits at (0,0) and the plain egg at (1,0), so a plain egg is refused
        // at the first slot and taken at the second.
        Assert.False(inv.AddItem(EggItem(shared), new Vector2i(0, 0)));
        Assert.True(inv.AddItem(EggItem(shared), new Vector2i(1, 0)));
        // A search by name alone returns the infertile stack at (0,0).
        Assert.Same(inv.GetItemAt(0, 0), inv.FindFreeStackItem("$item_chicken_egg", 1, 0f));

        GameObject wood = Prefab("Wood", typeof(ZNetView), typeof(ItemDrop));
        wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
        // All four drops land on one spot. After two frames the two eggs are still separate
        // objects, while the two Wood drops have merged into one.
        foreach (GameObject p in new[] { egg, egg, wood, wood }) Object.Instantiate(p, new Vector3(70f, 0f, 0f), Quaternion.identity);
        TestHost.Frames(2);
        Assert.Equal(2, Live("ChickenEgg(Clone)").Length);
        Assert.Single(Live("Wood(Clone)"));
    }

    [Fact]
    public void SceneLoadReportsStrawPiecesAndBreedingAnimalsAndWarnsOfAMissingDrop()
    {
        // The scene object is built inactive so its prefab list is filled before activation, which
        // is when the report is logged.
        var go = new GameObject("_NetScene2");
        go.SetActive(false);
        ZNetScene scene = go.AddComponent<ZNetScene>();
        GameObject[] prefabs =
        {
            Prefab("piece_straw_bed", typeof(Piece)), Prefab("HayStack", typeof(Piece)), Prefab("hay_bale"),
            Animal("Boar", Prefab("Boar_piggy")), Animal("Hen", Egg()), Prefab("Mushroom", typeof(ItemDrop)),
        };
        scene.m_prefabs.AddRange(prefabs);
        go.SetActive(true);

        // HayStack is listed without [matches], and hay_bale, which has no Piece, is not listed.
        // Only Hen gets the (hen) tag. The missing drop reported is MushroomYellow, while the
        // existing Mushroom prefab is not reported.
        Assert.True(TestHost.Logged("AnimalHousebandry: straw/hay/nest pieces: piece_straw_bed [matches], HayStack"));
        Assert.True(TestHost.Logged("AnimalHousebandry: animals with Procreation: Boar, Hen(hen)"));
        Assert.True(TestHost.Logged("AnimalHousebandry: drop prefab not found: MushroomYellow"));
        Assert.DoesNotContain(TestHost.Log, l => l.EndsWith("drop prefab not found: Mushroom"));
    }
}
