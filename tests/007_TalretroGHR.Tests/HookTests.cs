/*
 * Drives the grappling hook plugin through TestHost and checks what it does to the game. It covers
 * the hook's recipe made refinable, flat refine costs, and projectile speed, rope length, pull
 * force and reload time that scale with level. It also covers the tooltip lines, reloading of the
 * config file from disk, and settings received from a server. The constructor resets every setting
 * and starts a new world. Each test then calls World to register the items and recipe, and
 * advances a frame so the plugin applies itself before anything is asserted.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Jotunn.Managers;
using Talretro.GHR;
using UnityEngine;
using Xunit;

public class HookTests
{
    private ObjectDB _db;
    private Recipe _recipe;
    private Piece.Requirement _wood;

    public HookTests()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        // Every test starts from the default settings, saved, with the watcher's reload of that
        // save done.
        Plugin p = TestHost.Plugin<Plugin>();
        // Every entry is set back to its default, so settings changed by an earlier test do not
        // carry over.
        foreach (var e in p.Config.Values) e.BoxedValue = e.DefaultValue;
        p.Config.Save();
        Thread.Sleep(600);
        TestHost.NewWorld();
        TestHost.ClearLog();
    }

    private static ItemDrop Prefab(string name)
    {
        // The item data names its own GameObject as drop prefab, so clones of it refer back to
        // that prefab.
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    // The item database of a world: the hook, its recipe, and the refine materials.
    private void World(bool withChain = true)
    {
        _db = ObjectDB.instance;
        ItemDrop hook = Prefab("GrapplingHook");
        hook.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        // The reload tests start from this 2 s reload time.
        hook.m_itemData.m_shared.m_attack = new Attack { m_reloadTime = 2f, m_requiresReload = true };
        ItemDrop wood = Prefab("Wood");
        _db.m_items.AddRange(new[] { hook.gameObject, wood.gameObject, Prefab("Eitr").gameObject, Prefab("MechanicalSpring").gameObject });
        if (withChain) _db.m_items.Add(Prefab("Chain").gameObject);
        // Wood costs 10 to craft plus 3 per level, which lets the tests tell the game's cost apart
        // from the plugin's.
        _wood = new Piece.Requirement { m_resItem = wood, m_amount = 10, m_amountPerLevel = 3 };
        _recipe = ScriptableObject.CreateInstance<Recipe>();
        _recipe.m_item = hook;
        _recipe.m_resources = new[] { _wood };
        _db.m_recipes.Add(_recipe);
        TestHost.Frames(1);
    }

    private ItemDrop.ItemData Hook(int quality)
    {
        // The clone keeps the quality change off the prefab's item data.
        ItemDrop.ItemData it = _db.GetItemPrefab("GrapplingHook").GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_quality = quality;
        return it;
    }

    /// <summary>
    /// Single throws if the recipe has no line for that item, or more than one.
    /// </summary>
    private Piece.Requirement Line(string item) => _recipe.m_resources.Single(r => r.m_resItem.name == item);

    [Fact]
    public void RecipeBecomesRefinableAndFollowsEnabled()
    {
        World();
        Assert.Equal(5, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        // The added lines follow Wood in a fixed order, and the log names their amounts.
        Assert.Equal(new[] { "Wood", "Eitr", "Chain", "MechanicalSpring" }, _recipe.m_resources.Select(r => r.m_resItem.name));
        Assert.True(TestHost.Logged("refine at the Black Forge up to level 5, 4 Chain + 5 Refined Eitr + 2 Mechanical Spring"));

        Cfg.Enabled.Value = false;
        TestHost.Frames(1);
        Assert.Equal(1, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        // Disabling restores max quality 1 and the original single requirement, holding the same
        // Wood instance.
        Assert.Equal(new[] { _wood }, _recipe.m_resources);

        Cfg.Enabled.Value = true;
        Cfg.HookMaxLevel.Value = 8;
        TestHost.Frames(1);
        Assert.Equal(8, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        Assert.Equal(4, _recipe.m_resources.Length);
    }

    [Fact]
    public void RefinesCostTheConfiguredFlatAmounts()
    {
        World();
        // Each refine costs the same at every level: 5 Eitr, 4 Chain, 2 springs and no Wood.
        Assert.Equal(5, Line("Eitr").GetAmount(2));
        Assert.Equal(4, Line("Chain").GetAmount(3));
        Assert.Equal(2, Line("MechanicalSpring").GetAmount(4));
        Assert.Equal(0, _wood.GetAmount(2));
        // Crafting a new hook keeps the game's cost, and the added lines cost nothing then.
        Assert.Equal(10, _wood.GetAmount(1));
        Assert.Equal(0, Line("Chain").GetAmount(1));
    }

    [Fact]
    public void HookFliesFasterWithItsLevel()
    {
        World();
        var projectile = new GameObject("proj").AddComponent<Projectile>();
        projectile.Setup(null, new Vector3(0, 0, 10), 0f, null, Hook(5), null);
        // At level 5 the launch velocity doubles from 10 to 20, while an item that is not the hook
        // keeps 10.
        Assert.Equal(20f, projectile.m_vel.z, 3);

        var other = new ItemDrop.ItemData { m_quality = 5 };
        projectile.Setup(null, new Vector3(0, 0, 10), 0f, null, other, null);
        Assert.Equal(10f, projectile.m_vel.z, 3);
    }

    [Fact]
    public void RopeAndPullAreScaledOncePerPoint()
    {
        World();
        var player = new GameObject("player").AddComponent<Player>();
        ItemDrop.ItemData hook = Hook(5);
        player.GetInventory().AddItem(hook);
        player.EquipItem(hook);
        var point = new GameObject("point").AddComponent<GrapplingPoint>();
        point.m_maxLength = 20f;
        point.m_pullForce = 10f;

        point.Activate(player);
        // A second activation of the same point must not scale it again: length goes once from 20
        // to 40 and pull once from 10 to 15.
        point.Activate(player);

        Assert.Equal(40f, point.m_maxLength, 3);
        Assert.Equal(15f, point.m_pullForce, 3);
    }

    [Fact]
    public void ReloadFallsWithLevelAndLocalCrossbowSkill()
    {
        World();
        var player = new GameObject("player").AddComponent<Player>();
        Player.m_localPlayer = player;
        player.GetSkills().SetSkillLevel(Skills.SkillType.Crossbows, 100f);

        // Level 5 and Crossbows 100 take the 2 s reload down to 0.5 s, which equals 2 × 0.5 × 0.5.
        Assert.Equal(0.5f, Hook(5).GetWeaponLoadingTime(), 3);

        Cfg.HookReloadLevelCut.Value = 90f;
        Cfg.HookReloadSkillCut.Value = 90f;
        Assert.Equal(0.1f, Hook(5).GetWeaponLoadingTime(), 3);
    }

    [Fact]
    public void TooltipShowsTheLevelsBonuses()
    {
        World();
        // The quality argument 3 sets the bonuses, not the item's own 1: two levels above 1 give
        // +50% range, +25% pull and a 1.5 s reload.
        string tip = ItemDrop.ItemData.GetTooltip(Hook(1), 3, false, 0f, -1, false);
        Assert.Contains("\nRange: <color=orange>+50%</color>", tip);
        Assert.Contains("\nPull speed: <color=orange>+25%</color>", tip);
        Assert.Contains("\nReload: <color=orange>1.5 s</color>", tip);

        string other = ItemDrop.ItemData.GetTooltip(new ItemDrop.ItemData(), 3, false, 0f, -1, false);
        Assert.DoesNotContain("Range:", other);
    }

    [Fact]
    public void ConfigFileIsWrittenAndReloadedFromDisk()
    {
        World();
        Plugin p = TestHost.Plugin<Plugin>();
        string path = p.Config.ConfigFilePath;
        string text = File.ReadAllText(path);
        Assert.Contains("MaxLevel = 5", text);

        File.WriteAllText(path, text.Replace("MaxLevel = 5", "MaxLevel = 7"));
        TestHost.Frames(1);
        // The watcher reloads asynchronously, so one frame later the old 5 still holds, and the
        // loop then polls up to 60 times at 50 ms.
        Assert.Equal(5, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        for (int i = 0; i < 60 && _recipe.m_item.m_itemData.m_shared.m_maxQuality != 7; i++)
        {
            Thread.Sleep(50);
            TestHost.Frames(1);
        }
        Assert.Equal(7, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        Assert.True(TestHost.Logged("Config file changed on disk, reloaded"));
    }

    [Fact]
    public void AdminSettingsComeFromTheServerAndTheServerSavesLaterChanges()
    {
        World();
        const string guid = Plugin.GUID;
        SynchronizationManager.ReceiveServerValues(true, new[]
        {
            (guid, "2 - Upgrade", "MaxLevel", "9"),
            (guid, "1 - General", "LogDetails", "true"),
        });
        TestHost.Frames(1);
        Assert.Equal(9, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        // LogDetails is not taken from the server and stays at its default, false.
        Assert.False(Cfg.LogDetails.Value);
        Assert.True(TestHost.Logged("Received the server's settings"));
        // The first, initial receipt is applied but not saved to the file.
        Assert.False(TestHost.Logged("Saved the admin's changes"));

        // A later change from the server is written to the local config file.
        SynchronizationManager.ReceiveServerValues(false, new[] { (guid, "2 - Upgrade", "ChainsPerRefine", "6") });
        Assert.True(TestHost.Logged("Saved the admin's changes to talretro.grapplinghookreforged.cfg"));
        Assert.Contains("ChainsPerRefine = 6", File.ReadAllText(TestHost.Plugin<Plugin>().Config.ConfigFilePath));

        TestHost.ClearLog();
        // Values sent under another plugin's GUID are ignored and log nothing.
        SynchronizationManager.ReceiveServerValues(false, new[] { ("other.mod", "A", "B", "1") });
        Assert.False(TestHost.Logged("Server settings updated"));
    }

    [Fact]
    public void MissingChainLeavesTheHookUnrefinable()
    {
        World(withChain: false);
        // Without Chain the recipe is left as the game made it.
        Assert.Equal(1, _recipe.m_item.m_itemData.m_shared.m_maxQuality);
        Assert.Equal(new[] { _wood }, _recipe.m_resources);
        Assert.True(TestHost.Logged("Chain or Refined Eitr not found, the hook stays unrefinable"));
    }
}
