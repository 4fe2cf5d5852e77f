using System.Linq;
using System.Threading;
using Talretro.FoAP;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

// A world for the Forge: items with their Forge recipes and idols, a player at an upgrader
// station with the crafting panel, built through the stand-in game after the plug-in started.
public abstract class Smithy
{
    protected ObjectDB Db;
    protected Player Player;
    protected InventoryGui Gui;

    protected Smithy()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        // Every test starts from the default settings, saved, with the watcher's reload done.
        Plugin p = TestHost.Plugin<Plugin>();
        foreach (var e in p.Config.Values) e.BoxedValue = e.DefaultValue;
        p.Config.Save();
        Thread.Sleep(600);
        Forge.ExtraWanted = 0;
        TestHost.NewWorld();
        TestHost.ClearLog();
    }

    protected ItemDrop Prefab(string name, Type type, int maxQuality = 4, int stack = 1)
    {
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_maxQuality = maxQuality;
        s.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        Db.m_items.Add(go);
        return drop;
    }

    protected Recipe Recipe(ItemDrop item, string idol)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.m_item = item;
        r.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Item("Iron"), m_amount = 10, m_amountPerLevel = 2 },
            new Piece.Requirement { m_resItem = Item(idol), m_amount = 1, m_amountPerLevel = 2, m_upgraderResource = true },
        };
        Db.m_recipes.Add(r);
        return r;
    }

    protected ItemDrop Item(string name) => Db.GetItemPrefab(name).GetComponent<ItemDrop>();

    // Swords, armor of tier 2, a shield, an atgeir, their idols and the player at the Forge.
    protected void World()
    {
        Db = ObjectDB.instance;
        Prefab("Iron", Type.Material, 1, 100);
        foreach (string idol in new[] { "Upgrader0Weapon", "Upgrader0Armor", "Upgrader1Weapon", "Upgrader2Weapon", "Upgrader2Armor", "Upgrader3Weapon", "Upgrader5Armor" })
            Prefab(idol, Type.Material, 1, 100).m_itemData.m_shared.m_upgradeChance = 0.5f;

        var sword = Prefab("SwordIron", Type.OneHandedWeapon);
        sword.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_slash = 50f };
        sword.m_itemData.m_shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 6f };
        sword.m_itemData.m_shared.m_attack = new Attack { m_attackStamina = 20f, m_attackEitr = 10f, m_drawStaminaDrain = 5f, m_requiresReload = true, m_reloadStaminaDrain = 8f };
        sword.m_itemData.m_shared.m_blockPower = 20f;
        var atgeir = Prefab("AtgeirIron", Type.TwoHandedWeapon);
        atgeir.m_itemData.m_shared.m_blockPower = 40f;
        var shield = Prefab("ShieldIron", Type.Shield);
        shield.m_itemData.m_shared.m_blockPower = 30f;
        shield.m_itemData.m_shared.m_blockPowerPerLevel = 5f;
        foreach (var (name, type) in new[] { ("ArmorIronChest", Type.Chest), ("HelmetIron", Type.Helmet), ("ArmorIronLegs", Type.Legs) })
        {
            var piece = Prefab(name, type);
            piece.m_itemData.m_shared.m_armor = 20f;
            piece.m_itemData.m_shared.m_armorPerLevel = 2f;
            piece.m_itemData.m_shared.m_movementModifier = -0.05f;
            Recipe(piece, "Upgrader2Armor");
        }
        Recipe(sword, "Upgrader2Weapon");
        Recipe(atgeir, "Upgrader2Weapon");
        Recipe(shield, "Upgrader2Armor");

        Player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        Player.m_localPlayer = Player;
        var station = new GameObject("forge").AddComponent<CraftingStation>();
        station.m_upgrader = true;
        Player.SetCraftingStation(station);
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        TestHost.Frames(1);
    }

    // An item of that prefab at that level, for the stats and the tooltip.
    protected ItemDrop.ItemData Of(string name, int quality)
    {
        ItemDrop.ItemData it = Item(name).m_itemData.Clone();
        it.m_quality = quality;
        return it;
    }

    // An item in the player's inventory with the idols and iron a refine costs.
    protected ItemDrop.ItemData Carried(string name, int quality, int idols = 40)
    {
        Inventory inv = Player.GetInventory();
        ItemDrop.ItemData it = inv.AddItem(name, 1, quality, 0, 7L, "Ragnar", new Vector2i(5, 2), false, false, false);
        inv.AddItem("Iron", 100, 1, 0, 0L, "", false, false);
        string idol = Recipe(name).m_resources.Single(r => r.m_upgraderResource).m_resItem.name;
        if (idols > 0) inv.AddItem(idol, idols, 1, 0, 0L, "", false, false);
        return it;
    }

    protected Recipe Recipe(string name) => Db.m_recipes.First(r => r.m_item.name == name);

    protected int Count(string prefab) => Player.GetInventory().CountItems(Item(prefab).m_itemData.m_shared.m_name);

    // Selects the item's recipe in the panel, presses craft and lets the refine happen now.
    protected void Refine(ItemDrop.ItemData it)
    {
        Gui.SetRecipe(Recipe(it.m_dropPrefab.name), it);
        Gui.OnCraftPressed();
        Gui.DoCrafting(Player);
    }

    protected bool Shown(string fragment) => MessageHud.instance.m_shown.Any(m => m.text.Contains(fragment));
}
