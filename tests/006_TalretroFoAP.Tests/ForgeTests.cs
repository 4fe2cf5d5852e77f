/*
 * Tests the Forge: server-synced and on-disk settings, the power plan applied to recipes, stat
 * growth past max quality, cheaper costs and tooltips, and the refine roll with pity, failure,
 * breaking, refunds, critical success and the crafting panel. Tests set `Cfg` before `World()` and
 * refine items taken from the player's inventory. Some settings apply after `TestHost.Frames(1)`;
 * others, such as `WeaponBlockTwoHandedOnly` and `TooltipDecimals`, take effect at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Jotunn.Managers;
using Talretro.FoAP;
using UnityEngine;
using Xunit;

// Settings, the power plan, the refined stats and the Forge.
public class ForgeTests : Smithy
{
    /// <summary>
    /// Expected cost factor at a level. The growth fraction (level - 4) / 6 is 0 at level 4, so the
    /// factor is 1 there, and it is 1 at level 10. It feeds `Plan.Growth`, and the factor is 2.468
    /// raised to -0.2 times that growth.
    /// </summary>
    private static float F(int level) => Mathf.Pow(2.468f, -0.2f * Plan.Growth("Power", 1.35f, (level - 4) / 6f));

    [Fact]
    public void AdminSettingsComeFromTheServerAndTheServerSavesChanges()
    {
        World();
        // This batch, flagged true, sets `LevelsLostOnFailure` but leaves `LogDetails` false and
        // is not saved. The batch flagged false below is written to the .cfg file.
        SynchronizationManager.ReceiveServerValues(true, new[]
        {
            (Plugin.GUID, "11 - Failure", "LevelsLostOnFailure", "2"),
            (Plugin.GUID, "1 - General", "LogDetails", "true"),
        });
        Assert.Equal(2, Cfg.LevelsLostOnFailure.Value);
        Assert.False(Cfg.LogDetails.Value);
        Assert.True(TestHost.Logged("Received the server's Forge settings"));
        Assert.False(TestHost.Logged("Saved the admin's changes"));

        SynchronizationManager.ReceiveServerValues(false, new[] { (Plugin.GUID, "11 - Failure", "PityCap", "30") });
        Assert.True(TestHost.Logged("Saved the admin's changes to talretro.forgeofactualpotential.cfg"));
        Assert.Contains("PityCap = 30", File.ReadAllText(TestHost.Plugin<Plugin>().Config.ConfigFilePath));

        TestHost.ClearLog();
        // Values for another GUID are ignored: nothing about Forge settings is logged.
        SynchronizationManager.ReceiveServerValues(false, new[] { ("other.mod", "A", "B", "1") });
        Assert.False(TestHost.Logged("Server Forge settings updated"));
    }

    [Fact]
    public void ConfigFileIsReloadedAfterItChangesOnDisk()
    {
        World();
        string path = TestHost.Plugin<Plugin>().Config.ConfigFilePath;
        TestHost.ClearLog();
        // Raises the tier 2 max level from 10 to 14 on disk. One frame later the plan still says
        // 10, so the loop polls up to 60 times, 50 ms apart, until the reload is logged.
        File.WriteAllText(path, File.ReadAllText(path).Replace("MaxLevel = 0:10, 1:10, 2:10,", "MaxLevel = 0:10, 1:10, 2:14,"));
        TestHost.Frames(1);
        Assert.Equal(10, Plan.Items["SwordIron"].MaxLevel);
        for (int i = 0; i < 60 && !TestHost.Logged("reloaded"); i++)
        {
            Thread.Sleep(50);
            TestHost.Frames(1);
        }
        Assert.True(TestHost.Logged("Config file changed on disk, reloaded"));
        Assert.Equal(14, Plan.Items["SwordIron"].MaxLevel);
        Assert.True(TestHost.Logged("Power plan applied to 6 Forge items"));
    }

    [Fact]
    public void PowerPlanCoversForgeRecipesAndSwapsIdols()
    {
        // The chest gets idol `Upgrader5Armor`, max level 12 and boost 3. The helmet names an
        // unknown idol, so it keeps `Upgrader2Armor` and the fallback is logged.
        Cfg.ItemOverrides.Value = "ArmorIronChest:Upgrader5Armor:12:3, HelmetIron:NoSuchIdol";
        Cfg.TierOverrides.Value = "AtgeirIron:3";
        World();
        ItemPlan sword = Plan.Items["SwordIron"], chest = Plan.Items["ArmorIronChest"];
        // The iron sword is tier 2, kind 0 and max level 10; the chest is kind 1 with its
        // overrides.
        Assert.Equal((2, 0, 10), (sword.Tier, sword.Kind, sword.MaxLevel));
        Assert.Equal((2, 1, 12, 3f), (chest.Tier, chest.Kind, chest.MaxLevel, chest.OvBoost));
        Assert.Equal(3, Plan.Items["AtgeirIron"].Tier);
        Assert.Equal("Upgrader5Armor", Recipe("ArmorIronChest").m_resources[1].m_resItem.name);
        Assert.Equal("Upgrader2Armor", Recipe("HelmetIron").m_resources[1].m_resItem.name);
        Assert.True(TestHost.Logged("HelmetIron: ItemOverrides idol 'NoSuchIdol' not found, keeping Upgrader2Armor"));
        Assert.True(TestHost.Logged("Power plan applied to 6 Forge items (1 idol swaps)"));

        // Disabling the plugin puts the original idol back in the recipe, and enabling it swaps
        // the idol again.
        Cfg.Enabled.Value = false;
        TestHost.Frames(1);
        Assert.Equal("Upgrader2Armor", Recipe("ArmorIronChest").m_resources[1].m_resItem.name);
        Cfg.Enabled.Value = true;
        TestHost.Frames(1);
        Assert.Equal("Upgrader5Armor", Recipe("ArmorIronChest").m_resources[1].m_resItem.name);
    }

    [Fact]
    public void WeaponDamageGrowsPastMaxQuality()
    {
        World();
        // Level 4 keeps the base 68. Level 10 is 68 × 2.468^0.8 rounded away from zero, and level
        // 12 equals level 10 because growth stops at the max level of 10.
        Assert.Equal(68f, Of("SwordIron", 4).GetDamage(4, 0f).m_slash);
        float d5 = Of("SwordIron", 5).GetDamage(5, 0f).m_slash, d10 = Of("SwordIron", 10).GetDamage(10, 0f).m_slash;
        Assert.True(d5 > 68f && d10 > d5);
        Assert.Equal((float)Math.Round(68f * Mathf.Pow(2.468f, 0.8f), MidpointRounding.AwayFromZero), d10);
        Assert.Equal(d10, Of("SwordIron", 12).GetDamage(12, 0f).m_slash);
    }

    [Fact]
    public void ArmorGrowsPastMaxQuality()
    {
        World();
        Assert.Equal(26f, Of("ArmorIronChest", 4).GetArmor(4, 0f));
        Assert.Equal(69f, Of("ArmorIronChest", 8).GetArmor(8, 0f));
        Assert.True(Of("ArmorIronChest", 6).GetArmor(6, 0f) > 26f);
    }

    [Fact]
    public void ShieldBlockPowerGrowsAndItsArmorDoesNot()
    {
        World();
        Assert.Equal(45f, Of("ShieldIron", 4).GetBaseBlockPower(4));
        Assert.Equal(110f, Of("ShieldIron", 8).GetBaseBlockPower(8));
        // Block power grows with level, but the shield's armor stays at 7.
        Assert.Equal(7f, Of("ShieldIron", 8).GetArmor(8, 0f));
    }

    [Fact]
    public void TwoHandedWeaponsBlockByWeaponBlockShare()
    {
        World();
        // The two-handed atgeir blocks by the weapon block share, at 55. The sword stays at 20
        // until `WeaponBlockTwoHandedOnly` is turned off, then reaches 27 with no frame needed.
        Assert.Equal(55f, Of("AtgeirIron", 10).GetBaseBlockPower(10));
        Assert.Equal(20f, Of("SwordIron", 10).GetBaseBlockPower(10));
        Cfg.WeaponBlockTwoHandedOnly.Value = false;
        Assert.Equal(27f, Of("SwordIron", 10).GetBaseBlockPower(10));
    }

    [Fact]
    public void RefinedWeaponsCostLess()
    {
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 10);
        Player.EquipItem(sword);
        // The attack is cloned so `Start` works on a copy, not the shared attack.
        Attack attack = sword.m_shared.m_attack.Clone();
        attack.Start(Player, sword);
        float f = F(10);
        // At level 10 attack stamina 20, eitr 10, draw drain 5 and reload drain 8 are all scaled
        // by F(10). Level 4 keeps the base draw drain of 5.
        Assert.Equal(20f * f, attack.GetAttackStamina(), 3);
        Assert.Equal(10f * f, attack.GetAttackEitr(Player, sword), 3);
        Assert.Equal(5f * f, sword.GetDrawStaminaDrain(), 3);
        Player.QueueReloadAction();
        Assert.Equal(8f * f, Player.GetActionQueue().Last().m_staminaDrain, 3);
        Assert.Equal(5f, Of("SwordIron", 4).GetDrawStaminaDrain());
    }

    [Fact]
    public void HeavyArmorLosesPartOfItsSpeedPenalty()
    {
        World();
        Player.EquipItem(Of("ArmorIronChest", 7));
        Player.EquipItem(Of("HelmetIron", 4));
        // The chest keeps 75% of its -0.05 penalty at level 7 and 50% at level 12. The level 4
        // helmet keeps its full -0.05.
        Assert.Equal(-0.05f * 0.75f - 0.05f, Player.GetEquipmentMovementModifier(), 4);
        Player.EquipItem(Of("ArmorIronChest", 12));
        Assert.Equal(-0.05f * 0.5f - 0.05f, Player.GetEquipmentMovementModifier(), 4);
    }

    [Fact]
    public void TooltipShowsRefinedCostsAndSpeedThenRestores()
    {
        World();
        ItemDrop.ItemData sword = Of("SwordIron", 4), chest = Of("ArmorIronChest", 4);
        // The tooltip for quality 10 shows stamina scaled by F(10) to one decimal. The chest at 7
        // shows -0.0375 as -4%. Afterwards the shared values are back to 20 and -0.05.
        string tip = ItemDrop.ItemData.GetTooltip(sword, 10, false, 0f, -1, false);
        Assert.Contains("$item_staminause: <color=orange>" + Math.Round(20f * F(10), 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</color>", tip);
        Assert.Contains("$item_movement_modifier: <color=orange>-4%</color>", ItemDrop.ItemData.GetTooltip(chest, 7, false, 0f, -1, false));
        Assert.Equal(20f, sword.m_shared.m_attack.m_attackStamina);
        Assert.Equal(-0.05f, chest.m_shared.m_movementModifier);
    }

    [Fact]
    public void TooltipDecimalsAreRounded()
    {
        World();
        ItemDrop.ItemData iron = Of("Iron", 1);
        // 12.3456 shows as 12.3 by default, 12.35 with two decimals, and raw once `TidyTooltips`
        // is off.
        iron.m_shared.m_armor = 12.3456f;
        Assert.Contains("<color=orange>12.3</color>", ItemDrop.ItemData.GetTooltip(iron, 1, false, 0f, -1, false));
        Cfg.TooltipDecimals.Value = 2;
        Assert.Contains("<color=orange>12.35</color>", ItemDrop.ItemData.GetTooltip(iron, 1, false, 0f, -1, false));
        Cfg.TidyTooltips.Value = false;
        Assert.Contains("<color=orange>12.3456</color>", ItemDrop.ItemData.GetTooltip(iron, 1, false, 0f, -1, false));
    }

    [Fact]
    public void ChanceIsRolledFreshWithPity()
    {
        // A 50% chance at level 4, with failure damage and critical success off, so a win adds
        // exactly one level and a loss hurts nothing.
        Cfg.LevelOverrides.Value = "4:50";
        Cfg.FdEnabled.Value = false;
        Cfg.CsEnabled.Value = false;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4, 100);
        int wins = 0;
        for (int i = 0; i < 40; i++)
        {
            Refine(sword);
            if (sword.m_quality == 5) wins++;
            else Assert.Equal(50f + Math.Min(20f, 2f * Forge.Fails(sword)), Forge.Chance(sword));
            sword.m_quality = 4;
            // Restocks the idols and iron so every one of the 40 refines can be paid for.
            Player.GetInventory().AddItem("Upgrader2Weapon", 8, 1, 0, 0L, "", false, false);
            Player.GetInventory().AddItem("Iron", 8, 1, 0, 0L, "", false, false);
        }
        Assert.InRange(wins, 5, 35);

        // With `KeepSeededRoll` on and the custom data cleared each time, five more refines land
        // on the same quality as the first.
        Cfg.KeepSeededRoll.Value = true;
        sword.m_customData.Clear();
        Refine(sword);
        int first = sword.m_quality;
        for (int i = 0; i < 5; i++)
        {
            sword.m_quality = 4;
            sword.m_customData.Clear();
            Refine(sword);
            Assert.Equal(first, sword.m_quality);
        }
    }

    [Fact]
    public void FailureLosesLevelsOrBreaks()
    {
        // A 0% chance at levels 2 and 4. The first failure keeps level 4, and with two levels lost
        // the next takes it to 2.
        Cfg.LevelOverrides.Value = "2:0, 4:0";
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4);
        Refine(sword);
        Assert.Equal(4, sword.m_quality);
        Assert.True(Shown("Refining $item_swordiron failed. It stays at level 4."));

        Cfg.LevelsLostOnFailure.Value = 2;
        Refine(sword);
        Assert.Equal(2, sword.m_quality);
        Assert.True(Shown("$msg_upgrader_failed"));

        Cfg.BreakChanceOnFailure.Value = 100f;
        Cfg.BreakRefund.Value = 0.5f;
        int iron = Count("Iron");
        Refine(sword);
        Assert.False(Player.GetInventory().ContainsItem(sword));
        // Breaking with refund 0.5 spends 4 iron and gives back 5.
        Assert.Equal(iron - 4 + 5, Count("Iron"));
        Assert.True(Shown("$msg_upgrader_broken"));
    }

    [Fact]
    public void IdolsAreRefundedOnFailure()
    {
        Cfg.LevelOverrides.Value = "4:0";
        Cfg.IdolRefundOnFailure.Value = 50f;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4, 20);
        Refine(sword);
        // 20 idols, minus the 8 spent, plus half of them refunded: 16.
        Assert.Equal(20 - 8 + 4, Count("Upgrader2Weapon"));
    }

    [Fact]
    public void RefinedItemKeepsItsIdentityAndIsRepaired()
    {
        Cfg.LevelOverrides.Value = "4:100";
        Cfg.CsEnabled.Value = false;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4);
        sword.m_customData["rune"] = "fire";
        sword.m_durability = 1f;
        Refine(sword);
        // The same object stays in slot (5, 2) with its crafter and custom data, and is repaired
        // to full.
        Assert.Same(sword, Player.GetInventory().GetItemAt(5, 2));
        Assert.Equal((5, "Ragnar", 7L, "fire"), (sword.m_quality, sword.m_crafterName, sword.m_crafterID, sword.m_customData["rune"]));
        Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
    }

    [Fact]
    public void RefiningPastTheCapIsRefused()
    {
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 10);
        Refine(sword);
        Assert.Equal(10, sword.m_quality);
        // A refine at max level is refused and spends nothing, so the 40 idols remain.
        Assert.Equal(40, Count("Upgrader2Weapon"));
        Assert.True(Shown("This item can't be refined any further"));
    }

    [Fact]
    public void CriticalSuccessAddsExtraLevels()
    {
        Cfg.LevelOverrides.Value = "4:100";
        // Critical success is certain at both ends of its range: 4 goes to 5, then 2 extra levels
        // give 7.
        Cfg.CsChance0.Value = 100f;
        Cfg.CsChance100.Value = 100f;
        Cfg.CsExtraLevels.Value = 2;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4);
        Refine(sword);
        Assert.Equal(7, sword.m_quality);
        Assert.True(Shown("Level 5 → 7"));
    }

    [Fact]
    public void FailureHurtsThePlayer()
    {
        Cfg.LevelOverrides.Value = "4:0";
        // Failure damage is fixed at 10% of max health, so 200 gives 20 and health falls from 150
        // to 130.
        Cfg.FdMinPct.Value = Cfg.FdMaxPct.Value = 10f;
        Cfg.FdHighChanceSkill0.Value = Cfg.FdXChance0.Value = 0f;
        Cfg.FdPerLevelPct.Value = 0f;
        World();
        Player.SetMaxHealth(200f);
        Player.SetHealth(150f);
        Refine(Carried("SwordIron", 4));
        Assert.Equal(130f, Player.GetHealth(), 3);
        Assert.True(Shown("-20 health"));
    }

    [Fact]
    public void ExtraIdolsRaiseTheChanceAndAreSpent()
    {
        Cfg.LevelOverrides.Value = "4:0";
        Cfg.FdEnabled.Value = false;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4, 20);
        // Holding PageUp during one `UpdateRecipe` asks for one extra idol, which raises the 0%
        // chance to 10% and is spent along with the 8.
        Gui.SetRecipe(Recipe("SwordIron"), sword);
        Input.SetKey(KeyCode.PageUp, true);
        Gui.UpdateRecipe(Player, 0f);
        Input.SetKey(KeyCode.PageUp, false);
        TestHost.Frames(1);
        Assert.Equal(1, Forge.ExtraWanted);
        Assert.Contains("Chance to succeed: <color=#ff8a65>10%</color>", Gui.m_recipeDecription.text);
        Assert.Contains("Extra idols: <color=#ffd54f>1</color> (+10%)", Gui.m_recipeDecription.text);
        Refine(sword);
        Assert.Equal(20 - 8 - 1, Count("Upgrader2Weapon"));
        Assert.True(Shown("1 extra idol used (+10%)"));

        // PageDown takes the extra idol back off.
        Input.SetKey(KeyCode.PageDown, true);
        Gui.UpdateRecipe(Player, 0f);
        Input.SetKey(KeyCode.PageDown, false);
        Assert.Equal(0, Forge.ExtraWanted);
    }

    [Fact]
    public void PanelShowsTheChanceLineOnce()
    {
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4);
        Gui.SetRecipe(Recipe("SwordIron"), sword);
        Gui.UpdateRecipe(Player, 0f);
        Gui.UpdateRecipe(Player, 0f);
        string text = Gui.m_recipeDecription.text;
        // Even after two updates, splitting on the phrase leaves exactly one part after it.
        Assert.Single(text.Split("Chance to succeed").Skip(1));
        Assert.Contains("80%</color>  (level 4 → 5, max 10)", text);

        // At quality 10 the panel says fully refined and the craft button is disabled.
        sword.m_quality = 10;
        Gui.UpdateRecipe(Player, 0f);
        Assert.Contains("Fully refined (level 10)", Gui.m_recipeDecription.text);
        Assert.False(Gui.m_craftButton.interactable);
    }

    [Fact]
    public void BreakWarningIsHidden()
    {
        World();
        Gui.SetRecipe(Recipe("SwordIron"), Carried("SwordIron", 4));
        Gui.UpdateRecipe(Player, 0f);
        // The label is a private field, read by reflection.
        var label = (TMPro.TMP_Text)HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_itemCraftType").GetValue(Gui);
        Assert.Equal("", label.text);
        Cfg.HideBreakWarning.Value = false;
        Gui.UpdateRecipe(Player, 0f);
        Assert.Equal("Maximum safe quality. Refinement may break your item.", label.text);
    }

    [Fact]
    public void ForgeTimeIsShortened()
    {
        Cfg.LevelOverrides.Value = "4:100";
        Cfg.CsEnabled.Value = false;
        Cfg.ForgeTimeMultiplier.Value = 0.2f;
        World();
        ItemDrop.ItemData sword = Carried("SwordIron", 4);
        Gui.SetRecipe(Recipe("SwordIron"), sword);
        Gui.OnCraftPressed();
        int steps = 0;
        // Each update advances 0.1 s. The game time at level 4 is 3 + 0.5 × 4 = 5 s, and × 0.2
        // that is 1 s, so 10 steps, with 11 allowed for float drift.
        while (sword.m_quality == 4 && steps < 100) { Gui.UpdateRecipe(Player, 0.1f); steps++; }
        Assert.InRange(steps, 10, 11);
        Assert.True(TestHost.Logged("Forge time multiplier 0.2 (game: 3 s + 0.5 s per level)"));
    }
}
