/*
 * Checks the plugin's rules against worked numbers: Plan's growth curves and rounding, the Forge
 * success curve, the override parsers and the warnings they log, the Drops boss idol count, and
 * the IL rewrite of the game's DoCrafting. Settings are changed through Cfg, and World() or
 * Drops.Reload() rebuilds the rules from them before they are read.
 */
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Talretro.FoAP;
using Xunit;

// The rules the jobs rest on: curves, rounding, parsing with its warnings, the boss count and the
// DoCrafting rewrite.
public class RuleTests : Smithy
{
    [Fact]
    public void GrowthCurvesAndRounding()
    {
        // Power squares the input: 0.5 becomes 0.25.
        Assert.Equal(0.25f, Plan.Growth("Power", 2f, 0.5f), 4);
        Assert.Equal(0.5f, Plan.Growth("S", 3f, 0.5f), 4);
        Assert.Equal(0.1f, Plan.Growth("S", 2f, 0.25f), 4);
        Assert.Equal(0.366f, Plan.Growth("ReverseS", 2f, 0.25f), 3);
        // Inputs past 1 are clamped, so 1.7 gives 1.
        Assert.Equal(1f, Plan.Growth("Power", 2f, 1.7f));
        // An exponent of 0 leaves 0.5 unchanged rather than giving 0.5^0 = 1.
        Assert.Equal(0.5f, Plan.Growth("Power", 0f, 0.5f), 4);

        // Halves round away from zero: 2.5 to 3, -2.5 to -3.
        Assert.Equal((3f, -3f), (Plan.Whole(2.5f), Plan.Whole(-2.5f)));
        Cfg.RoundStats.Value = false;
        Assert.Equal(2.5f, Plan.Whole(2.5f));
        // Each number in the text is rounded to the given decimals and keeps its own separator:
        // 12,345 becomes 12,3 and 7.891 becomes 7.9.
        Assert.Equal("12,3 and 1.5 and 7.9", Plan.Tidy("12,345 and 1.5 and 7.891", 1));
        Assert.Equal("12 and 8", Plan.Tidy("12,345 and 7.891", 0));
    }

    [Fact]
    public void SuccessCurveFloorHalfwayAndOverrides()
    {
        Assert.Equal(80f, Forge.Curve(3, 80, 7, 20, 4, 1, ""));
        // Past level 7 the gap between 80 and the floor 20 halves every 4 levels: level 11 gives
        // 20 + 60 × 0.5 = 50, and level 15 gives 20 + 60 × 0.25 = 35.
        Assert.Equal(50f, Forge.Curve(11, 80, 7, 20, 4, 1, ""), 3);
        Assert.Equal(35f, Forge.Curve(15, 80, 7, 20, 4, 1, ""), 3);
        Assert.Equal(20f, Forge.Curve(200, 80, 7, 20, 4, 1, ""), 3);
        Assert.True(Forge.Curve(9, 80, 7, 20, 4, 2, "") > Forge.Curve(9, 80, 7, 20, 4, 1, ""));
        // A valid level:value override replaces the curve outright, and the malformed 12:x entry
        // does not stop 11:33 from applying.
        Assert.Equal(33f, Forge.Curve(11, 80, 7, 20, 4, 1, "11:33, 12:x"));
        Assert.Equal(80f, Forge.Curve(12, 80, 7, 20, 4, 1, "12:x"));
        // A floor above the start does not raise the chance, which stays at 50.
        Assert.Equal(50f, Forge.Curve(11, 50, 7, 90, 4, 1, ""));
    }

    [Fact]
    public void OverridesAreParsedWithTheirWarnings()
    {
        // Entries without a key or a colon are dropped, and only the first colon splits, so C
        // keeps 1:2 as its value.
        Assert.Equal(new[] { ("A", "1"), ("C", "1:2") }, Parse.Pairs(" A:1, :2, B , C:1:2,, ").Select(p => (p.Key, p.Value)));
        // There is one value per tier from 0 to 7, defaulting to 1, and tier 9, a non-numeric tier
        // and a non-numeric value are all skipped.
        Assert.Equal(new[] { 5f, 1f, 7f, 1f, 1f, 1f, 1f, 1f }, Parse.Tiers("0:5, 9:3, x:1, 1:abc, 2:7", 1f));
        // F trims spaces but reads 1,5 as unreadable and returns the fallback 2.
        Assert.Equal((2f, 0.5f), (Parse.F("1,5", 2f), Parse.F(" 0.5 ", 0f)));

        Cfg.TierOverrides.Value = "SwordIron:9";
        Cfg.ItemOverrides.Value = "SwordIron:-:-:2.5";
        Cfg.DropTierOverrides.Value = "Greydwarf:9";
        Cfg.AbHeavy.Value = "Speed:5";
        World();
        ItemPlan sword = Plan.Items["SwordIron"];
        // The out-of-range tier 9 is ignored, the '-' fields keep tier and max level, and the
        // fourth field sets the boost to 2.5.
        Assert.Equal((2, 10, 2.5f), (sword.Tier, sword.MaxLevel, sword.OvBoost));
        Assert.Equal("Upgrader2Weapon", Recipe("SwordIron").m_resources[1].m_resItem.name);
        Assert.True(TestHost.Logged("TierOverrides: 'Greydwarf:9' is not PrefabName:tier (0-7)"));
        Assert.True(TestHost.Logged("Max-level armor: unknown stat 'Speed' ignored"));
    }

    [Fact]
    public void BossCountIsBinomialBetweenMinAndMax()
    {
        Cfg.BossIdolsMin.Value = 1;
        Cfg.BossIdolsMax.Value = 5;
        Drops.Reload();
        var rng = new System.Random(7);
        int[] dragon = Enumerable.Range(0, 4000).Select(i => Drops.BossCount("Dragon", rng)).ToArray();
        Assert.All(dragon, n => Assert.InRange(n, 1, 5));
        // Rolls lie between 1 and 5, so a Dragon average near 3.6 means a success rate of about
        // 0.65 over 4 trials, while an unknown boss centres on 3.
        Assert.InRange(dragon.Average(), 3.5, 3.7);
        Assert.InRange(Enumerable.Range(0, 4000).Average(i => Drops.BossCount("Unknown", rng)), 2.9, 3.1);

        Cfg.BossIdolsMin.Value = 2;
        Cfg.BossIdolsMax.Value = 0;
        // A max below the min collapses the range, so every roll gives the min, 2.
        Assert.All(Enumerable.Range(0, 50), i => Assert.Equal(2, Drops.BossCount("Dragon", rng)));
    }

    [Fact]
    public void DoCraftingIsRewrittenOnlyWhenItMatches()
    {
        var original = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
        DoCraftingPatch.Rewrite(original, out string problem);
        Assert.Null(problem);

        var odd = original.Where(i => !(i.opcode == OpCodes.Ldstr && (string)i.operand == "$msg_upgrader_failed")).ToList();
        // On a mismatch, Rewrite returns the instructions unchanged (the same first instruction
        // comes back) and reports the per-pattern match counts in problem.
        Assert.Same(odd[0], DoCraftingPatch.Rewrite(odd, out problem)[0]);
        Assert.Contains("(roll 1, chance 1, break 1, return 2, level 2, add 4, message 0); the game's own Forge stays active", problem);
    }
}
