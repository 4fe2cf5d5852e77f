// The rules 004's features rest on: effect and affinity spec parsing, level blending and unlocks, and
// the site transpiler's count check.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TrinketRebalance;
using Xunit;

/// <summary>
/// Checks the parsing and level rules through their static entry points, then runs the Harmony site
/// transpiler by reflection against the real IL of Attack.DoMeleeAttack. xUnit builds a new
/// instance for each test, so the World made by the field initializer resets every setting and
/// starts a fresh world before each one. The level test depends on that reset because it writes
/// into the TrinketBronzeHealth entries. Parse results are checked both by their fields and by the
/// exact error strings, which begin with the context given as the second argument.
/// </summary>
public class RuleTests
{
    private readonly World _w = new World();

    [Fact]
    public void EffectSpecsParseKeysValuesAndErrors()
    {
        // Commas and semicolons both separate entries, and keys ignore case and spaces, so "Move
        // Speed" sets MoveSpeed and HEAL adds to heal. Percentages become fractions: +10% reads as
        // 0.1.
        EffectSpec s = EffectSpec.Parse("Move Speed=+10%, heal=10; HEAL=5, StaminaUse=\u22125%, Resist=Physical:Very Resistant, " +
            "Skill=Bow:15, Skill=Spears:10, Skill=Axes:5, HotInterval=0, Sparkle, Wisp=no, PreventWet", "Ctx");
        Assert.Equal(0.1f, s.MoveSpeed, 4);
        Assert.Equal(15f, s.Heal);                                   // repeated keys add up
        Assert.Equal(-0.05f, s.AllStamina, 4);                       // a typed minus reads as '-'
        // Physical expands to Blunt, Slash and Pierce, in that order, and each gets the spaced
        // name "Very Resistant" mapped to VeryResistant.
        Assert.Equal(new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce }, s.Mods.Select(m => m.m_type));
        Assert.All(s.Mods, m => Assert.Equal(HitData.DamageModifier.VeryResistant, m.m_modifier));
        // The singular Bow resolves to Skills.SkillType.Bows. Bonuses keep the order they were
        // written in.
        Assert.Equal(new[] { Skills.SkillType.Bows, Skills.SkillType.Spears }, s.SkillBonuses.Select(k => k.Key));
        Assert.Equal(Skills.SkillType.Axes, s.ExtraSkills.Single().Key);   // past SE_Stats' two slots
        // Wisp=no switches an effect off, while a bare PreventWet switches one on.
        Assert.False(s.Wisplight);
        Assert.True(s.PreventWet);
        // A bad entry is recorded and skipped without stopping the parse: every other entry in the
        // string above still took effect. Errors stay in input order.
        Assert.Equal(new[] { "Ctx: could not read 'HotInterval=0' (must be above 0 seconds)", "Ctx: unknown effect 'Sparkle'" }, s.Errors);

        // Vanilla is matched after trimming, and an empty spec is not Vanilla.
        Assert.True(EffectSpec.Parse(" Vanilla ", "Ctx").Vanilla);
        Assert.False(EffectSpec.Parse("", "Ctx").Vanilla);
        Assert.Equal("Ctx: could not read 'Skill=Bows' (use Skill=Name:amount)", EffectSpec.Parse("Skill=Bows", "Ctx").Errors.Single());
    }

    [Fact]
    public void AffinitySpecsMultiplyAddAndFlag()
    {
        // Worked through: Melee gives x2, melee=3 multiplies that to 6, and All=2 multiplies to
        // 12. Block is 1.5 x 2 = 3, and Act.None gets only All's 2.
        AffinitySpec a = AffinitySpec.Parse("Melee, melee=3, Block=1.5, All=2, HitTaken=4, Swimming=2, NoMissPenalty, Jump=2, Parry=lots", "Ctx");
        Assert.Equal(6f * 2f, a.Get(Act.MeleeHit));                  // a bare key doubles, repeats multiply, All on top
        Assert.Equal(3f, a.Get(Act.Block));
        Assert.Equal(2f, a.Get(Act.None));
        // HitTaken and Swimming keep their own values and are not multiplied by All.
        Assert.Equal(new[] { 4f, 2f }, new[] { a.HitTaken, a.SwimPerSecond });
        Assert.True(a.NoMissPenalty);
        Assert.Equal(2, a.Errors.Count);
        Assert.Equal("Ctx: unknown affinity 'Jump=2'", a.Errors[0]);
        Assert.StartsWith("Ctx: could not read 'Parry=lots'", a.Errors[1]);
        // The description lists each factor separately, in the order written, rather than the
        // combined x6.
        Assert.StartsWith("Fills fastest from melee hits (x2), melee hits (x3)", a.Description());

        // "none" leaves every factor at 1 and produces an empty description.
        AffinitySpec none = AffinitySpec.Parse("none", "Ctx");
        Assert.Equal(1f, none.Get(Act.Stagger));
        Assert.Equal("", none.Description());
    }

    [Fact]
    public void LevelsBlendNumbersAndGateOnOffEffects()
    {
        TrinketDef heart = World.Def("TrinketBronzeHealth");
        // These points match level / 4.
        Assert.Equal(new[] { 0.25f, 0.5f, 1f }, new[] { Levels.Fraction(1), Levels.Fraction(2), Levels.Fraction(4) });
        // A spread of 40 starts level 1 at 0.6 (1 − 0.4) and still ends at 1 at level 4.
        heart.AffinitySpread.Value = 40f;
        Assert.Equal(0.6f, Levels.AffinityFraction(heart, 1), 4);
        Assert.Equal(1f, Levels.AffinityFraction(heart, 4));
        // A floor of 50 makes level 1 last half as long, and level 4 lasts the full duration.
        heart.DurationFloor.Value = 50f;
        Assert.Equal(new[] { 0.5f, 1f }, new[] { Levels.DurationFraction(heart, 1), Levels.DurationFraction(heart, 4) });

        EffectSpec full = EffectSpec.Parse("MoveSpeed=+20%, Skill=Bows:10, Resist=Fire:Resistant, PreventWet", "Ctx");
        // ForLevel scales numbers by the fraction (20% x 0.5 = 0.1, Bows 10 x 0.5 = 5). When the
        // flag is false it drops on/off effects such as the resist modifier and PreventWet.
        EffectSpec locked = EffectSpec.ForLevel(full, 0.5f, false);
        Assert.Equal(0.1f, locked.MoveSpeed, 4);
        Assert.Equal(5f, locked.SkillBonuses.Single().Value);
        Assert.Empty(locked.Mods);
        Assert.False(locked.PreventWet);
        // With the flag true the on/off effects come through whole, whatever the fraction.
        EffectSpec open = EffectSpec.ForLevel(full, 0.5f, true);
        Assert.Single(open.Mods);
        Assert.True(open.PreventWet);

        // Blend adds the second spec scaled by t onto the first: swim 0.1 + 0.4 x 0.5 = 0.3, Bows
        // 10 + 4 x 0.5 = 12.
        EffectSpec blend = EffectSpec.Blend(EffectSpec.Parse("SwimSpeed=+10%, Skill=Bows:10", "Ctx"), EffectSpec.Parse("SwimSpeed=+40%, Skill=Bows:4", "Ctx"), 0.5f);
        Assert.Equal(0.3f, blend.SwimSpeed, 4);
        Assert.Equal(12f, blend.SkillBonuses.Single().Value);

        // A level counts as unlocked from UnlockLevel upward.
        heart.UnlockLevel.Value = 3;
        Assert.False(Levels.Unlocked(heart, 2));
        Assert.True(Levels.Unlocked(heart, 3));
    }

    [Fact]
    public void TheSiteTranspilerKeepsTheGamesCodeOnACountMismatch()
    {
        // The startup log should show the normal hook summary and none of the mismatch messages.
        string start = World.LogFile();
        Assert.Contains("Enemy adrenaline multiplier hooked in 3 methods", start);
        Assert.DoesNotContain("Adrenaline call sites in", start);
        Assert.DoesNotContain("Adrenaline call site not found", start);

        MethodBase melee = AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(melee);
        // SiteTranspiler is called directly by reflection with the instruction list and the method
        // it belongs to. Both AddAdrenaline sites in the unaltered IL become AddFrom calls.
        MethodInfo transpiler = AccessTools.Method(typeof(Gain), "SiteTranspiler");
        var rewritten = ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { code, melee })).ToList();
        Assert.Equal(2, rewritten.Count(i => i.operand is MethodInfo m && m.Name == "AddFrom"));

        // The miss call gone: one call for two sources.
        int miss = code.FindLastIndex(i => i.operand is MethodInfo m && m.Name == "AddAdrenaline");
        // The call is replaced by two Pops, which leaves only one AddAdrenaline site where the
        // transpiler expects two.
        code[miss] = new CodeInstruction(OpCodes.Pop);
        code.Insert(miss, new CodeInstruction(OpCodes.Pop));
        var kept = ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { code, melee })).ToList();
        // On a count mismatch the transpiler returns the same instruction objects it received,
        // untouched.
        Assert.Same(code[0], kept[0]);
        Assert.DoesNotContain(kept, i => i.operand is MethodInfo m && m.Name == "AddFrom");
        // The mismatch is logged with the method name and both counts.
        Assert.True(TestHost.Logged("Adrenaline call sites in DoMeleeAttack: expected 2, found 1"));
    }
}
