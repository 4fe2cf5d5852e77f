/*
 * Tests the armor-class bonus for armor worn at a high enough level, and the idol drops from
 * killed creatures. Each test sets `Cfg` values and calls `World()`, then drives the player
 * through `Wear` and `Kill`. It checks the status effect, max health, the idol names in the drop
 * list and the drop table written to disk. A setting changed after `World()` is read again only
 * after `TestHost.Frames(1)`.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Talretro.FoAP;
using UnityEngine;
using Xunit;

// The max-level armor bonus and the idol drops.
public class ArmorAndDropTests : Smithy
{
    /// <summary>
    /// The armor-class effect is found by the stable hash of its name, the same key `SEMan` lookups
    /// take.
    /// </summary>
    private static readonly int SeHash = "FoAP_ArmorClass".GetStableHashCode();

    /// <summary>
    /// Equips chest, helmet and legs at the given qualities, then runs 15 frames so the
    /// equipment-driven status effect has been updated before anything is asserted.
    /// </summary>
    private void Wear(int chest, int helmet, int legs)
    {
        Player.EquipItem(Of("ArmorIronChest", chest));
        Player.EquipItem(Of("HelmetIron", helmet));
        Player.EquipItem(Of("ArmorIronLegs", legs));
        TestHost.Frames(15);
    }

    private float MaxHealth()
    {
        // Only the health total is used; the bonus's `MaxHealth` shows up in it.
        Player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        return hp;
    }

    [Fact]
    public void FullMaxLevelArmorGivesItsClassBonus()
    {
        Cfg.AbRequiredLevel.Value = 6;
        Cfg.AbFloor.Value = 100;
        Cfg.AbHeavy.Value = "MaxHealth:30, Armor:9, HealthRegen:50";
        World();
        // Qualities 6, 7 and 6 all reach `AbRequiredLevel` 6, so the heavy bonus applies: `Armor`
        // 9 as-is, `HealthRegen` 50 as a multiplier of 1.5, and `MaxHealth` 30 on top of 25.
        Wear(6, 7, 6);
        var se = (SE_Stats)Player.GetSEMan().GetStatusEffect(SeHash);
        Assert.Equal((9f, 1.5f), (se.m_addArmor, se.m_healthRegenMultiplier));
        Assert.Equal(25f + 30f, MaxHealth());

        // Legs at 5 fall below the required 6, so the effect is removed and health drops back to
        // 25.
        Wear(6, 7, 5);
        Assert.False(Player.GetSEMan().HaveStatusEffect(SeHash));
        Assert.Equal(25f, MaxHealth());
    }

    [Fact]
    public void MixedPiecesBorrowOneSetBonusInOrder()
    {
        Cfg.AbRequiredLevel.Value = 4;
        World();
        // Chest and helmet get different three-piece sets, each with a named `SE_Stats`, so at
        // most one set bonus can be borrowed.
        foreach (var (piece, set) in new[] { ("ArmorIronChest", "Bronze"), ("HelmetIron", "Troll") })
        {
            var shared = Item(piece).m_itemData.m_shared;
            shared.m_setName = set;
            shared.m_setSize = 3;
            shared.m_setStatusEffect = ScriptableObject.CreateInstance<SE_Stats>();
            shared.m_setStatusEffect.name = set;
        }
        bool Has(string set) => Player.GetSEMan().HaveStatusEffect(set.GetStableHashCode());
        // With the default order the chest's Bronze set is the one borrowed.
        Wear(4, 4, 4);
        Assert.True(Has("Bronze"));
        Assert.False(Has("Troll"));

        // Putting Head first makes the helmet's Troll set win after one frame, and Bronze is
        // removed.
        Cfg.AbOrder.Value = "Head, Chest";
        TestHost.Frames(1);
        Assert.True(Has("Troll"));
        Assert.False(Has("Bronze"));

        // One piece below level 4 drops the borrowed bonus.
        Wear(4, 4, 3);
        Assert.False(Has("Troll"));
    }

    // A forest creature that spawns in the Black Forest, and a boss that spawns nowhere.
    private Humanoid Creature(string name, bool boss = false)
    {
        var c = new GameObject(name, typeof(Humanoid), typeof(CharacterDrop)).GetComponent<Humanoid>();
        c.m_health = 40f;
        c.m_boss = boss;
        c.m_faction = boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        c.m_defaultItems = new[] { Item("Iron").gameObject };
        return c;
    }

    private Humanoid Spawning()
    {
        Humanoid greydwarf = Creature("Greydwarf");
        var list = new GameObject("spawnlist").AddComponent<SpawnSystemList>();
        // The Black Forest spawn entry is what the drop tests run with; with it a default
        // Greydwarf drops tier 1 idols.
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = greydwarf.gameObject, m_biome = Heightmap.Biome.BlackForest, m_spawnInterval = 300f, m_spawnChance = 20f });
        new GameObject("spawn").AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        new GameObject("heightmap").AddComponent<Heightmap>();
        return greydwarf;
    }

    // Kills one of the prefab by the player's hit and names the idols of its drop.
    private List<string> Kill(Humanoid prefab, int level = 1, System.Action<Humanoid> before = null)
    {
        // A fresh instance per kill keeps level, taming and faction changes off the prefab.
        Humanoid c = Object.Instantiate(prefab);
        c.SetLevel(level);
        before?.Invoke(c);
        var hit = new HitData();
        hit.m_damage.m_slash = 1000f;
        hit.SetAttacker(Player);
        c.ApplyDamage(hit, false, true);
        // Only names starting with "Upgrader" are kept, so the default iron and other drops are
        // filtered out.
        return c.GetComponent<CharacterDrop>().GenerateDropList().Select(d => d.Key.name).Where(n => n.StartsWith("Upgrader")).ToList();
    }

    [Fact]
    public void CreaturesDropIdolsByTierStarsAndSettings()
    {
        Cfg.ChanceOverrides.Value = "Greydwarf:25";
        Cfg.WeaponShare.Value = 100f;
        World();
        Humanoid greydwarf = Spawning();
        // With chance override 25, three stars and `WeaponShare` 100, each of ten kills drops
        // exactly one weapon idol. At level 1 the sixty kills must drop some idols but not one on
        // every kill.
        Assert.All(Enumerable.Range(0, 10), i => Assert.Equal(new[] { "Upgrader1Weapon" }, Kill(greydwarf, 3)));
        int drops = Enumerable.Range(0, 60).Sum(i => Kill(greydwarf).Count);
        Assert.InRange(drops, 1, 59);

        // Tamed and player-spawned creatures drop no idols.
        Assert.Empty(Kill(greydwarf, 3, c => c.SetTamed(true)));
        Assert.Empty(Kill(greydwarf, 3, c => c.m_faction = Character.Faction.PlayerSpawned));
        // A tier override of 3 changes the idol to `Upgrader3Weapon`.
        Cfg.DropTierOverrides.Value = "Greydwarf:3";
        TestHost.Frames(1);
        Assert.Equal(new[] { "Upgrader3Weapon" }, Kill(greydwarf, 3));
        Cfg.Excluded.Value = "Greydwarf";
        TestHost.Frames(1);
        Assert.Empty(Kill(greydwarf, 3));
    }

    [Fact]
    public void BossesDropBetweenMinAndMax()
    {
        Cfg.BossIdolsMin.Value = 2;
        Cfg.BossIdolsMax.Value = 4;
        Cfg.BossAverageIdols.Value = "Eikthyr:4, gd_king:2";
        World();
        Spawning();
        // Eikthyr's average of 4 sits at `BossIdolsMax` and yields exactly 4 tier 0 idols.
        // gd_king's average of 2 sits at `BossIdolsMin` and yields 2.
        List<string> eikthyr = Kill(Creature("Eikthyr", true));
        Assert.Equal(4, eikthyr.Count);
        Assert.All(eikthyr, n => Assert.StartsWith("Upgrader0", n));
        Assert.Equal(2, Kill(Creature("gd_king", true)).Count);
    }

    [Fact]
    public void DropTableIsWrittenAfterAReload()
    {
        World();
        Humanoid greydwarf = Spawning();
        string path = Path.Combine(Paths.BepInExRootPath, "FoAP-DropTable.txt");
        Kill(greydwarf);
        // The row is tab-separated, and carriage returns are stripped so the match holds on any
        // line ending.
        Assert.Contains("1\tGreydwarf\t40\t40\t2.4\t2.5\n", File.ReadAllText(path).Replace("\r", ""));
        Assert.True(TestHost.Logged("Drop table for 1 creatures written to BepInEx/FoAP-DropTable.txt"));

        // After `BaseChance` changes and a reload, the next kill rewrites the file and the row's
        // last column goes from 2.5 to 5.
        Cfg.BaseChance.Value = 5f;
        TestHost.Frames(1);
        Kill(greydwarf);
        Assert.Contains("1\tGreydwarf\t40\t40\t2.4\t5\n", File.ReadAllText(path).Replace("\r", ""));
    }
}
