// One short test per feature of 004, each through the plug-in as the host starts it.
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Jotunn.Managers;
using TrinketRebalance;
using UnityEngine;
using Xunit;

public class FeatureTests
{
    /// <summary>
    /// xUnit builds the class anew for each test, so each test gets its own World.
    /// </summary>
    private readonly World _w = new World();

    /// <summary>
    /// Reads the player's current adrenaline. The gain tests compare it with hand-worked sums.
    /// </summary>
    private static float Bar(Player p) => p.GetAdrenaline();

    [Fact]
    public void RebalanceIsAppliedWithTheItemDatabaseAndEnabledOffRestoresTheGame()
    {
        // After loading, Heart of the Forest has cost 50, a proc with health regen ×1.4, a passive
        // named TR_Passive_…, and 4 levels.
        _w.Load();
        ItemDrop.ItemData.SharedData s = World.Shared("TrinketBronzeHealth");
        SE_Stats proc = (SE_Stats)s.m_fullAdrenalineSE;
        Assert.Equal(50f, s.m_maxAdrenaline);
        Assert.Equal(1.4f, proc.m_healthRegenMultiplier, 3);
        Assert.Equal("TR_Passive_TrinketBronzeHealth", s.m_equipStatusEffect.name);
        Assert.Equal(4, s.m_maxQuality);

        // A cost change is applied in the next frame to the same shared data object, not a copy
        // the test no longer sees.
        World.Def("TrinketBronzeHealth").Cost.Value = 60f;
        TestHost.Frames(1);
        Assert.Equal(60f, s.m_maxAdrenaline);

        // With Enabled off, every value goes back to the game's: cost 100, regen 1, ttl 10, the
        // game's equip effect, 1 level and the game's description key. The proc object is restored
        // in place, as Assert.Same shows.
        Cfg.Enabled.Value = false;
        TestHost.Frames(1);
        Assert.Equal(100f, s.m_maxAdrenaline);
        Assert.Same(proc, s.m_fullAdrenalineSE);
        Assert.Equal(1f, proc.m_healthRegenMultiplier);
        Assert.Equal(10f, proc.m_ttl);
        Assert.Equal("SE_TrinketBronzeHealth_Equip", s.m_equipStatusEffect.name);
        Assert.Equal(1, s.m_maxQuality);
        Assert.Equal("$item_trinketbronzehealth_description", s.m_description);
    }

    [Fact]
    public void AChangedConfigFileIsReloadedAndApplied()
    {
        _w.Load();
        string path = TestHost.Plugin<Plugin>().Config.ConfigFilePath;
        string text = File.ReadAllText(path);
        // The search for "Cost = 50" starts at the Heart header, so only that section's entry is
        // rewritten even if other sections hold the same line.
        int section = text.IndexOf("[4 Trinket 01 Heart of the Forest]");
        int cost = text.IndexOf("Cost = 50", section);
        File.WriteAllText(path, text.Substring(0, cost) + "Cost = 42" + text.Substring(cost + "Cost = 50".Length));
        // Real time passes before the next frame, so the write on disk has time to be noticed and
        // reloaded in that frame.
        Thread.Sleep(700);
        TestHost.Frames(1);
        Assert.True(TestHost.Logged("Config file changed on disk, reloaded"));
        Assert.Equal(42f, World.Shared("TrinketBronzeHealth").m_maxAdrenaline);
    }

    /// <summary>
    /// Returns the text from the Heart header up to the "[4 Trinket 02" header, so cost checks look
    /// only at Heart's entry.
    /// </summary>
    private static string HeartSection(string path)
    {
        string text = File.ReadAllText(path);
        int start = text.IndexOf("[4 Trinket 01 Heart of the Forest]");
        return text.Substring(start, text.IndexOf("[4 Trinket 02", start) - start);
    }

    [Fact]
    public void ServerSyncAppliesAdminOnlyEntriesAndTheServerSavesAnAdminsChange()
    {
        _w.Load();
        string path = TestHost.Plugin<Plugin>().Config.ConfigFilePath;
        // A push with true is applied (cost 70), but the file keeps Cost = 50. A push with false
        // is applied and also saved to the file.
        SynchronizationManager.ReceiveServerValues(true, new[] { (Plugin.GUID, "4 Trinket 01 Heart of the Forest", "Cost", "70") });
        TestHost.Frames(1);
        Assert.True(TestHost.Logged("Received the server's trinket settings"));
        Assert.Equal(70f, World.Shared("TrinketBronzeHealth").m_maxAdrenaline);
        Assert.Contains("Cost = 50", HeartSection(path));     // a client never writes a pushed config

        SynchronizationManager.ReceiveServerValues(false, new[] { (Plugin.GUID, "4 Trinket 01 Heart of the Forest", "Cost", "80") });
        Assert.True(TestHost.Logged("Server trinket settings updated"));
        Assert.True(TestHost.Logged("Saved the admin's changes to talretro.trinketrebalance.cfg"));
        Assert.Contains("Cost = 80", HeartSection(path));

        // The log is cleared first, so the negative check covers only the push for the other mod's
        // GUID, which must produce no trinket message.
        TestHost.ClearLog();
        SynchronizationManager.ReceiveServerValues(false, new[] { ("some.other.mod", "General", "Enabled", "false") });
        Assert.False(TestHost.Logged("trinket settings"));
    }

    [Fact]
    public void PlayerBaseAdrenalineValuesComeFromTheConfig()
    {
        Player p = _w.Spawn();
        // Harmony's Traverse reads the private m_adrenalineGuardianPower field.
        var guardian = Traverse.Create(p).Field<float>("m_adrenalineGuardianPower");
        // Order: perfect dodge, attack miss, unblocked damage, stagger, guardian power. The config
        // gives 15, 0, 0, 10, 0, and the game's values are 10, -5, -5, 5, 10.
        Assert.Equal(new[] { 15f, 0f, 0f, 10f, 0f },
            new[] { p.m_perfectDodgeAdrenaline, p.m_attackMissAdrenaline, p.m_nonBlockDamageAdrenaline, p.m_staggerEnemyAdrenaline, guardian.Value });

        Cfg.Enabled.Value = false;
        TestHost.Frames(1);
        Assert.Equal(new[] { 10f, -5f, -5f, 5f, 10f },
            new[] { p.m_perfectDodgeAdrenaline, p.m_attackMissAdrenaline, p.m_nonBlockDamageAdrenaline, p.m_staggerEnemyAdrenaline, guardian.Value });
    }

    // A neutral trinket (no affinity, no adrenaline modifier) whose bar never fills in these tests.
    private Player NeutralPlayer()
    {
        TrinketDef crown = World.Def("TrinketBloodGoldStamina");
        crown.Cost.Value = 1000f;
        crown.PassiveEffects.Value = "";
        _w.Load();
        Player p = _w.Spawn();
        _w.Equip("TrinketBloodGoldStamina");
        return p;
    }

    [Fact]
    public void EachGainSiteScalesThePlayersGainByItsSource()
    {
        // The Block and ProjectileHit values are set before NeutralPlayer loads, so the load picks
        // them up.
        Cfg.Block.Value = 6f;
        Cfg.ProjectileHitMultiplier.Value = 3f;
        Player p = NeutralPlayer();
        _w.Equip("SwordIron");
        _w.Equip("ShieldWood");
        // The enemy stands 1 m ahead, so the attack lands.
        Humanoid enemy = _w.Enemy(new Vector3(0f, 0f, 1f));

        p.StartAttack(null, false);
        Assert.Equal(2f, Bar(p), 3);          // melee hit 1 x MeleeHit 2 / 1

        // Blocking for 20 frames before the hit makes it a block. Starting to block right before
        // the next hit makes that one a parry.
        p.StartBlocking();
        TestHost.Frames(20);
        p.Damage(World.Hit(enemy));
        Assert.Equal(2f + 6f, Bar(p), 3);     // block 2 x Block 6 / 2

        p.StartBlocking();
        p.Damage(World.Hit(enemy));
        Assert.Equal(8f + 10f, Bar(p), 3);    // parry 5 x Parry 10 / 5
        p.StopBlocking();

        // The bow shot needs 10 frames for the arrow to reach the enemy.
        _w.Equip("Bow");
        p.StartAttack(null, false);
        TestHost.Frames(10);
        Assert.Equal(18f + 6f, Bar(p), 3);    // projectile 2 x 3
    }

    [Fact]
    public void StarredEnemiesGiveMoreAdrenaline()
    {
        Cfg.OneStarMultiplier.Value = 2f;
        Cfg.TwoStarMultiplier.Value = 3f;
        Player p = NeutralPlayer();
        _w.Equip("SwordIron");
        // Level 2 is a one-star enemy, giving 1 × 2 × MeleeHit 2 = 4.
        Humanoid oneStar = _w.Enemy(new Vector3(0f, 0f, 1f), level: 2);
        p.StartAttack(null, false);
        Assert.Equal(4f, Bar(p), 3);          // 1 x 2 stars-multiplier x MeleeHit 2

        // The one-star enemy moves 50 m away, so the next attack reaches only the new two-star
        // enemy.
        oneStar.transform.position = new Vector3(0f, 0f, 50f);
        _w.Enemy(new Vector3(0f, 0f, 1f), level: 3, health: 20f);
        p.StartAttack(null, false);
        // Worked: 4 + (1 × 3 × 2 = 6) + (Stagger 10 × 3 = 30) = 40.
        Assert.Equal(4f + 6f + 30f, Bar(p), 3);  // the hit 1 x 3 x 2, and the stagger: Stagger 10 x 3
    }

    [Fact]
    public void DrainSpeedAndDelayFollowTheirMultipliers()
    {
        Cfg.DrainSpeedMultiplier.Value = 2f;
        Cfg.DrainDelayMultiplier.Value = 2f;
        Player p = NeutralPlayer();
        p.AddAdrenaline(40f);
        EngineLoop.Run(5f);
        // With the delay doubled to 6 s, the bar is still at 40 after 5 s.
        Assert.Equal(40f, Bar(p), 3);         // the game's 3 s delay is now 6 s
        EngineLoop.Run(2f);
        // After 7 s in total, 1 s of drain at 5/s × 2 has taken 10 off. The range allows for frame
        // timing.
        Assert.InRange(Bar(p), 29.5f, 30.5f); // then 1 s at 5/s x 2
    }

    [Fact]
    public void TrinketAffinityShapesTheGains()
    {
        TrinketDef crystal = World.Def("TrinketSilverResist");
        crystal.Cost.Value = 1000f;
        crystal.OnlyOwnSources.Value = true;
        // The valid "Block=2" part is applied, and the unknown word is only logged.
        World.Def("TrinketBronzeHealth").Affinity.Value = "Block=2, Bogus";
        _w.Load();
        Assert.True(TestHost.Logged("Config: Heart of the Forest Affinity: unknown affinity 'Bogus'"));
        Player p = _w.Spawn();
        _w.Equip("SwordIron");
        _w.Equip("ShieldWood");
        Humanoid enemy = _w.Enemy(new Vector3(0f, 0f, 1f));

        _w.Equip("TrinketSilverResist");
        // The crystal's affinity gives HitTaken 6 on an unblocked hit. OnlyOwnSources then blocks
        // the melee gain.
        p.Damage(World.Hit(enemy));
        Assert.Equal(6f, Bar(p), 3);          // HitTaken=6 replaces the unblocked hit's 0
        p.StartAttack(null, false);
        Assert.Equal(6f, Bar(p), 3);          // OnlyOwnSources: a melee hit gives nothing

        // Raising Heart's cost to 1000 before equipping keeps the bar from firing a proc, so the
        // block gain is read directly: 2 × 2 = 4.
        World.Def("TrinketBronzeHealth").Cost.Value = 1000f;
        TestHost.Frames(1);
        _w.Equip("TrinketBronzeHealth");
        p.StartBlocking();
        TestHost.Frames(20);
        p.Damage(World.Hit(enemy));
        Assert.Equal(4f, Bar(p), 3);          // block 2 x affinity 2

        Cfg.MeleeMiss.Value = -5f;
        World.Def("TrinketScaleStaminaDamage").Cost.Value = 1000f;
        TestHost.Frames(1);
        // The enemy moves 50 m away, so each attack misses.
        enemy.transform.position = new Vector3(0f, 0f, 50f);
        _w.Equip("TrinketScaleStaminaDamage", quality: 1);
        p.AddAdrenaline(10f);
        p.StartAttack(null, false);
        // Each equip is followed by adding 10 and one missed attack. At level 1 the -5 penalty
        // takes the bar to 5; at level 2 it stays at the 10 just added.
        Assert.Equal(5f, Bar(p), 3);          // level 1: the miss penalty is still locked in
        _w.Equip("TrinketScaleStaminaDamage", quality: 2);
        p.AddAdrenaline(10f);
        p.StartAttack(null, false);
        Assert.Equal(10f, Bar(p), 3);         // unlocked at level 2: NoMissPenalty
    }

    [Fact]
    public void ADodgeRollGivesNormalDodgeOncePerDodge()
    {
        Player p = NeutralPlayer();
        p.Dodge(Vector3.forward);
        TestHost.Frames(10);
        // The roll gives its 2 once while it is still going on. 40 more frames add nothing.
        Assert.Equal(2f, Bar(p), 3);
        Assert.True(p.InDodge());
        TestHost.Frames(40);
        Assert.Equal(2f, Bar(p), 3);
    }

    [Fact]
    public void ForsakenRushPaysPerSecondForItsDuration()
    {
        Player p = NeutralPlayer();
        // Forsaken Rush lasts 10 s at +3/s, so after 11 s the bar is 3 × 10 = 30 and the effect
        // has ended.
        p.SetGuardianPower("GP_Eikthyr");
        Assert.True(p.ActivateGuardianPower());
        StatusEffect rush = p.GetSEMan().GetStatusEffects().Single(se => se.name == "TR_ForsakenRush");
        Assert.Equal(10f, rush.m_ttl);
        Assert.Equal("Adrenaline: <color=orange>+3 per second</color>", rush.m_tooltip);
        Assert.Same(p.GetGuardianPower().m_icon, rush.m_icon);
        EngineLoop.Run(11f);
        Assert.Equal(30f, Bar(p), 3);
        Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), se => se.name == "TR_ForsakenRush");
        Assert.False(p.ActivateGuardianPower()); // on cooldown: no second rush
    }

    [Fact]
    public void TheWorldAdrenalineRateIsSetFromTheConfig()
    {
        // The world setting of 1.2 is logged as 120%, but the config's 100 sets the rate to 1.0.
        Game.s_worldAdrenalineRate = 1.2f;
        Game.UpdateWorldRates();
        Assert.True(TestHost.Logged("World AdrenalineRate from the world settings: 120%"));
        Assert.Equal(1f, Game.m_adrenalineRate, 3);   // WorldAdrenalineRate 100 in these tests

        Cfg.WorldAdrenalineRate.Value = 150f;
        TestHost.Frames(1);
        Assert.Equal(1.5f, Game.m_adrenalineRate, 3);
        // 150 gives 1.5. 0 falls back to the world's own 1.2.
        Cfg.WorldAdrenalineRate.Value = 0f;
        TestHost.Frames(1);
        Assert.Equal(1.2f, Game.m_adrenalineRate, 3);
    }

    [Fact]
    public void TrinketsGetCostProcAndDurationAndAPassiveWhenEquipped()
    {
        // Heal=50 becomes m_healthUpFront 50 and BlockStamina=-50% becomes -0.5. The unknown
        // Sparkle=3 is logged and skipped, and the rest is still applied.
        World.Def("TrinketIronHealth").ProcEffects.Value = "Heal=50, BlockStamina=-50%, Sparkle=3";
        _w.Load();
        Assert.True(TestHost.Logged("Config: Iron Brooch ProcEffects: unknown effect 'Sparkle=3'"));
        ItemDrop.ItemData.SharedData s = World.Shared("TrinketIronHealth");
        var proc = (SE_Stats)s.m_fullAdrenalineSE;
        Assert.Equal(65f, s.m_maxAdrenaline);
        Assert.Equal(new[] { 50f, -0.5f, 20f }, new[] { proc.m_healthUpFront, proc.m_blockStaminaUseModifier, proc.m_ttl });
        var passive = (SE_Stats)s.m_equipStatusEffect;
        // The passive is named after the item with " (passive)" and uses the item's first icon.
        Assert.Equal("$item_trinketironhealth (passive)", passive.m_name);
        Assert.Same(s.m_icons[0], passive.m_icon);
        Assert.Equal(0.2f, passive.m_timedBlockBonus, 3);

        _w.Spawn();
        _w.Equip("TrinketIronHealth");
        Assert.NotNull(_w.Running<SE_Stats>(passive));
    }

    [Fact]
    public void ScalingTrinketsGrowWithTheBar()
    {
        _w.Load();
        ItemDrop.ItemData.SharedData s = World.Shared("TrinketChitinSwim");
        // This scaling trinket has no proc. Its passive grows with the bar instead.
        Assert.Null(s.m_fullAdrenalineSE);
        Assert.Contains("Grows in strength with adrenaline, up to swim speed +40%, swim stamina -15% at a full bar.", s.m_description);
        Player p = _w.Spawn();
        _w.Equip("TrinketChitinSwim");
        p.AddAdrenaline(50f);
        TestHost.Frames(1);
        var live = _w.Running<SE_Stats>(s.m_equipStatusEffect);
        // Worked: at 50% bar, swim speed is 0.1 + 0.4 × 0.5 = 0.3 and swim stamina is -0.1 - 0.15
        // × 0.5 = -0.175.
        Assert.Equal(0.1f + 0.4f * 0.5f, live.m_swimSpeedModifier, 3);
        Assert.Equal(-0.1f - 0.15f * 0.5f, live.m_swimStaminaUseModifier, 3);
        Assert.Contains("Adrenaline bar: <color=orange>50%</color>", live.m_tooltip);
    }

    [Fact]
    public void MeadsGetTheirDurationAndEffects()
    {
        _w.Load();
        var berserkir = (SE_Stats)World.Shared("MeadBzerker").m_consumeStatusEffect;
        Assert.Equal(15f, berserkir.m_ttl);
        // Berserkir lasts 15 s with attack stamina -0.8. The swimmer keeps the game's 120 s
        // because its Duration is 0.
        Assert.Equal(-0.8f, berserkir.m_attackStaminaUseModifier, 3);
        var swimmer = (SE_Stats)World.Shared("MeadSwimmer").m_consumeStatusEffect;
        Assert.Equal(120f, swimmer.m_ttl);                 // Duration 0 keeps the game's
        Assert.Equal(0.2f, swimmer.m_swimSpeedModifier, 3);
        var lingering = (SE_Stats)World.Shared("MeadStaminaLingering").m_consumeStatusEffect;
        Assert.Equal(0f, lingering.m_attackStaminaUseModifier); // "vanilla"
    }

    [Fact]
    public void CustomStatsReachTheGame()
    {
        World.Def("TrinketIronHealth").PassiveEffects.Value = "BlockArmor=+10, Skill=Bows:10, Skill=Spears:10, Skill=Axes:5";
        _w.Load();
        Player p = _w.Spawn();
        _w.Equip("TrinketSilverResist");                    // MaxHealth=+50
        p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        // Silver Resist's MaxHealth +50 shows up in the food totals as base HP + 50.
        Assert.Equal(p.m_baseHP + 50f, hp);

        _w.Equip("TrinketIronHealth");
        ItemDrop.ItemData sword = _w.Equip("SwordIron");
        ItemDrop.ItemData shield = _w.Equip("ShieldWood");
        // The shield's block power becomes 20, its own 10 plus BlockArmor 10. The sword's block
        // power is unchanged.
        Assert.Equal(20f, shield.GetBaseBlockPower(1));     // the blocker gets BlockArmor
        Assert.Equal(sword.m_shared.m_blockPower, sword.GetBaseBlockPower(1));
        float axes = 0f;
        p.GetSEMan().ModifySkillLevel(Skills.SkillType.Axes, ref axes);
        Assert.Equal(5f, axes);                             // the third skill, past SE_Stats' two slots

        // With berserkir, a Resistant slash modifier becomes VeryWeak.
        p.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        p.GetSEMan().AddStatusEffect(World.Shared("MeadBzerker").m_consumeStatusEffect);
        Assert.Equal(HitData.DamageModifier.VeryWeak, p.GetDamageModifiers().m_slash);
    }

    [Fact]
    public void AProcRefundsAdrenalineAfterTheGainThatFiredIt()
    {
        _w.Load();
        Player p = _w.Spawn();
        _w.Equip("TrinketBloodGoldHealth");                 // Cost 75, Adrenaline=25
        p.AddAdrenaline(80f);
        Assert.NotNull(_w.Running<SE_Stats>(World.Shared("TrinketBloodGoldHealth").m_fullAdrenalineSE));
        // Worked: the 80 passes the 75 cost and fires the proc. The 25 refund lands after that, so
        // the bar reads 25.
        Assert.Equal(25f, Bar(p), 3);
    }

    [Fact]
    public void TastyMeadPoisonsTheDrinker()
    {
        _w.Load();
        Player p = _w.Spawn();
        StatusEffect tasty = World.Shared("MeadTasty").m_consumeStatusEffect;
        p.GetSEMan().AddStatusEffect(tasty);
        TestHost.Frames(1);
        var poison = (SE_Poison)p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison);
        // With armor ignored, the poison keeps its full 25.
        Assert.Equal(25f, poison.m_damageLeft, 3);

        Cfg.MeadPoisonIgnoresArmor.Value = false;
        TestHost.Frames(1);
        // Both effects are removed before re-adding, so the new poison is worked out again with
        // the 60 armor equipped.
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
        p.GetSEMan().RemoveStatusEffect(tasty.NameHash(), true);
        p.EquipItem(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Chest, m_armor = 60f } });
        p.GetSEMan().AddStatusEffect(tasty);
        TestHost.Frames(1);
        poison = (SE_Poison)p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison);
        // Worked: 25 × 25 / (4 × 60) = 625 / 240 ≈ 2.604.
        Assert.Equal(25f * 25f / (4f * 60f), poison.m_damageLeft, 3);
    }

    [Fact]
    public void WisplightAddsAndRemovesTheDemister()
    {
        World.Def("TrinketBronzeHealth").PassiveEffects.Value = "Wisplight";
        _w.Load();
        Player p = _w.Spawn();
        int demister = "Demister".GetStableHashCode();
        ItemDrop.ItemData trinket = _w.Equip("TrinketBronzeHealth");
        // The Wisplight passive adds the Demister status while the trinket is equipped and takes
        // it away on unequip.
        Assert.True(p.GetSEMan().HaveStatusEffect(demister));
        p.UnequipItem(trinket);
        Assert.False(p.GetSEMan().HaveStatusEffect(demister));
    }

    [Fact]
    public void PreventWetKeepsTheLocalPlayerDry()
    {
        _w.Load();
        Player p = _w.Spawn();
        // A second humanoid 5 m away is used to show that only the local player is kept dry.
        Humanoid other = _w.Enemy(new Vector3(5f, 0f, 0f));
        p.GetSEMan().AddStatusEffect(World.WetHash, true);
        Assert.True(p.GetSEMan().HaveStatusEffect(World.WetHash));

        _w.Equip("TrinketChitinSwim");                      // PreventWet: equipping dries off
        Assert.False(p.GetSEMan().HaveStatusEffect(World.WetHash));
        // Adding Wet to the local player returns null, and the block is logged. The other humanoid
        // still gets Wet.
        Assert.Null(p.GetSEMan().AddStatusEffect(World.WetHash, true));
        Assert.False(p.GetSEMan().HaveStatusEffect(World.WetHash));
        Assert.True(TestHost.Logged("PreventWet: blocking the Wet status on the local player"));
        Assert.NotNull(other.GetSEMan().AddStatusEffect(World.WetHash, true));
    }

    [Fact]
    public void UnequippingTheTrinketEndsItsProc()
    {
        _w.Load();
        Player p = _w.Spawn();
        StatusEffect proc = World.Shared("TrinketBronzeHealth").m_fullAdrenalineSE;
        ItemDrop.ItemData trinket = _w.Equip("TrinketBronzeHealth");
        p.AddAdrenaline(50f);
        Assert.NotNull(_w.Running<SE_Stats>(proc));
        // By default, unequipping ends the running proc. With UnequipEndsProc off, the proc
        // outlasts the unequip.
        p.UnequipItem(trinket);
        Assert.Null(_w.Running<SE_Stats>(proc));

        Cfg.UnequipEndsProc.Value = false;
        TestHost.Frames(1);
        p.EquipItem(trinket);
        p.AddAdrenaline(50f);
        p.UnequipItem(trinket);
        Assert.NotNull(_w.Running<SE_Stats>(proc));
    }

    [Fact]
    public void DumpGameValuesWritesTheFileOnce()
    {
        _w.Load();
        string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Trinket-AdrenalineTURBORemix-GameValues.txt");
        Cfg.DumpGameValues.Value = true;
        TestHost.Frames(1);
        string text = File.ReadAllText(path);
        Assert.Contains("m_perfectDodgeAdrenaline: 10", text);
        Assert.Contains("TrinketIronHealth = \"$item_trinketironhealth\" (expected Iron Brooch)", text);
        Assert.Contains("  cost (m_maxAdrenaline): 100", text);
        Assert.Contains("MeadBzerker = \"$item_meadbzerker\": SE_MeadBzerker [SE_Stats]", text);

        // After the file is deleted, a later config change does not write it again, so the dump
        // happens only once.
        File.Delete(path);
        World.Def("TrinketIronHealth").Cost.Value = 1f;
        TestHost.Frames(1);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void StackedBlockStaminaReductionsStopAtZero()
    {
        _w.Load();
        Player p = _w.Spawn();
        _w.Equip("ShieldWood");
        Humanoid enemy = _w.Enemy(new Vector3(0f, 0f, 1f));
        // The two reductions are -50% and -80%, which add up to -130%.
        p.GetSEMan().AddStatusEffect(World.Shared("TrinketIronHealth").m_fullAdrenalineSE);  // BlockStamina -50%
        p.GetSEMan().AddStatusEffect(World.Shared("MeadBzerker").m_consumeStatusEffect);     // BlockStamina -80%
        p.UseStamina(20f);
        p.StartBlocking();
        TestHost.Frames(20);

        p.Damage(World.Hit(enemy));
        Assert.Equal(33f, p.GetStamina(), 3);               // the game's -130% gives 3 back

        // With the cap on, the sum stops at -100%, so the second block costs nothing and gives
        // nothing back, leaving stamina at 33.
        Cfg.CapStaminaReduction.Value = true;
        TestHost.Frames(1);
        p.Damage(World.Hit(enemy));
        Assert.Equal(33f, p.GetStamina(), 3);
    }

    [Fact]
    public void TheEffectTooltipDropsTheStaminaLinesTheSpecReplaces()
    {
        World.Def("TrinketBlackDamageHealth").ProcEffects.Value = "StaminaUse=-20%, RunStamina=-10%";
        _w.Load();
        string tip = World.Shared("TrinketBlackDamageHealth").m_fullAdrenalineSE.GetTooltipString();
        // StaminaUse=-20% shows as one "All stamina use" line. Run stamina shows -20 + -10 = -30%,
        // and the jump and attack stamina lines are left out.
        Assert.Contains("All stamina use: <color=orange>-20%</color>", tip);
        Assert.Contains("$se_runstamina: <color=orange>-30%</color>", tip);
        Assert.DoesNotContain("$se_jumpstamina", tip);
        Assert.DoesNotContain("$se_attackstamina", tip);
    }

    [Fact]
    public void TrinketLevelsScaleTheLiveEffectsAndTooltips()
    {
        _w.Load();
        Player p = _w.Spawn();
        ItemDrop.ItemData.SharedData heart = World.Shared("TrinketBronzeHealth");
        _w.Equip("TrinketBronzeHealth", quality: 1);
        TestHost.Frames(1);
        var passive = _w.Running<SE_Stats>(heart.m_equipStatusEffect);
        // Level 1 of 4 is 25% power: the passive's +10% regen becomes 1.025, and the proc's +40%
        // becomes 1.1. The resistance stays locked until level 2.
        Assert.Equal(1.025f, passive.m_healthRegenMultiplier, 4);   // 1/4 of +10%
        Assert.Empty(passive.m_mods);                                 // the resistance unlocks at level 2
        Assert.Contains("Unlocks at level <color=orange>2</color>: resistant to $inventory_poison", passive.m_tooltip);

        p.AddAdrenaline(50f);
        var proc = _w.Running<SE_Stats>(heart.m_fullAdrenalineSE);
        Assert.Equal(1.1f, proc.m_healthRegenMultiplier, 4);        // 1/4 of +40%
        Assert.StartsWith("Trinket level <color=orange>1/4</color>: <color=orange>25%</color> of full power", proc.m_tooltip);
        // Heart's proc duration is not scaled by level and stays at 30 s.
        Assert.Equal(30f, proc.m_ttl);

        _w.Equip("TrinketSilverResist", quality: 1);                  // ScaleProcDuration, DurationFloor 50
        p.AddAdrenaline(75f);
        // At level 1, Silver Resist's 25% is raised to its floor of 50, which gives a 15 s proc.
        Assert.Equal(15f, _w.Running<SE_Stats>(World.Shared("TrinketSilverResist").m_fullAdrenalineSE).m_ttl, 3);
    }

    [Fact]
    public void UpgradeCostsFollowTheUpgradeSettings()
    {
        _w.Load();
        Piece.Requirement[] req = ObjectDB.instance.m_recipes[0].m_resources;
        // Level 1 needs 1 and 10. At level 2 the trophy is only needed to craft, so it is 0, and
        // the other is 10 × 2 = 20.
        Assert.Equal(new[] { 1, 10 }, req.Select(r => r.GetAmount(1)));
        Assert.Equal(new[] { 0, 20 }, req.Select(r => r.GetAmount(2)));   // x2, trophies only to craft

        Cfg.UpgradeCostGrowth.Value = 2f;
        Cfg.TrophyOnlyToCraft.Value = false;
        TestHost.Frames(1);
        Assert.Equal(new[] { 2, 20 }, req.Select(r => r.GetAmount(2)));
        // With growth 2 and trophies counted on every level, level 4 is 1 × 2 × 2 × 2 = 8 and 10 ×
        // 2 × 2 × 2 = 80.
        Assert.Equal(new[] { 8, 80 }, req.Select(r => r.GetAmount(4)));
    }

    [Fact]
    public void TheTrinketTooltipShowsTheLevelPreviewAndLayout()
    {
        World.Def("TrinketBloodGoldStamina").PassiveEffects.Value = "";
        // The callback strips the crown's passive and proc, so it acts as a trinket with neither.
        _w.Load(db =>
        {
            ItemDrop.ItemData.SharedData plainShared = db.GetItemPrefab("TrinketBloodGoldStamina").GetComponent<ItemDrop>().m_itemData.m_shared;
            plainShared.m_equipStatusEffect = plainShared.m_fullAdrenalineSE = null;
        });
        var heart = new ItemDrop.ItemData { m_shared = World.Shared("TrinketBronzeHealth"), m_quality = 2 };
        string description = heart.m_shared.m_description;
        string tip = ItemDrop.ItemData.GetTooltip(heart, 2, false, 0f, -1, false);
        Assert.Contains("<color=#9FD3FF>Trinket level <color=#ffcc66>2/4</color>: <color=#ffcc66>50%</color> of full power</color>", tip);
        Assert.Contains("<b><color=#7FD67F>PASSIVE</color></b>", tip);
        Assert.Contains("<b><color=#FFD24A>ACTIVE</color></b> <color=white>cost</color> <color=orange>50</color>", tip);
        Assert.Contains("Duration: <color=orange>30s</color>", tip);
        // Building the tooltip leaves the shared description as it was.
        Assert.Equal(description, heart.m_shared.m_description);

        ItemDrop.ItemData crown = ObjectDB.instance.GetItemPrefab("TrinketBloodGoldStamina").GetComponent<ItemDrop>().m_itemData;
        // The plain crown's tooltip has no PASSIVE section, and the layout message is logged.
        string plain = ItemDrop.ItemData.GetTooltip(crown, 4, false, 0f, -1, false);
        Assert.DoesNotContain("PASSIVE", plain);
        Assert.True(TestHost.Logged("Trinket tooltip layout: the game's tooltip text has an unexpected shape"));
    }
}
