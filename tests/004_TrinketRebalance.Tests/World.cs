// The stand-in world the 004 tests play in: the plug-in as the host starts it with its default
// settings, an item database holding the trinkets, meads and effects the part manages, a local
// player and enemies.
using System.IO;
using System.Linq;
using System.Threading;
using TrinketRebalance;
using UnityEngine;

/// <summary>
/// Builds the game state the trinket tests need through the test host. The constructor resets the
/// plugin's settings and waits out the config reload before a fresh world starts. Load must run
/// before Spawn and Equip: it fills an ObjectDB on an inactive GameObject and then activates it, so
/// Awake sees the full lists. Spawn sets the local player that Equip, Running and the plug-in act
/// on. Enemy and Hit supply attackers and hits aimed at that player.
/// </summary>
internal sealed class World
{
    /// <summary>
    /// Load makes one trinket item for each name, each with a full-adrenaline effect and an equip
    /// effect.
    /// </summary>
    public static readonly string[] TrinketPrefabs =
    {
        "TrinketBronzeHealth", "TrinketBronzeStamina", "TrinketIronHealth", "TrinketIronStamina", "TrinketChitinSwim",
        "TrinketSilverDamage", "TrinketSilverResist", "TrinketBlackDamageHealth", "TrinketBlackStamina", "TrinketCarapaceEitr",
        "TrinketScaleStaminaDamage", "TrinketFlametalEitr", "TrinketFlametalStaminaHealth", "TrinketBloodGoldStamina",
        "TrinketBloodGoldHealth"
    };

    /// <summary>
    /// Of these meads, only MeadTasty and MeadBzerker get the "mead" category in Load.
    /// </summary>
    public static readonly string[] MeadPrefabs =
        { "MeadBzerker", "MeadTasty", "MeadSwimmer", "MeadLightfoot", "MeadHasty", "MeadStaminaLingering" };

    /// <summary>
    /// This is the same hash the Wet status effect registered in Load carries, so tests can look
    /// that effect up on the player.
    /// </summary>
    public static readonly int WetHash = "Wet".GetStableHashCode();

    /// <summary>
    /// Stays null until Load runs.
    /// </summary>
    public ObjectDB Db;
    /// <summary>
    /// Stays null until Spawn runs.
    /// </summary>
    public Player Player;

    /// <summary>Default settings but gains at the world's 100% (saved, the watcher's reload done), and a fresh game.</summary>
    public World()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        Plugin plugin = TestHost.Plugin<Plugin>();
        // Resets every entry to its default so settings changed by another test don't carry over.
        foreach (var e in plugin.Config.Values) e.BoxedValue = e.DefaultValue;
        // 100% on the setting goes with a factor of 1 on the game side, so both agree.
        Cfg.WorldAdrenalineRate.Value = 100f;
        plugin.Config.Save();
        // Saving sets off the config file watcher. The wait lets its reload finish before the test
        // starts, so a late reload cannot overwrite values the test sets.
        Thread.Sleep(600);
        Game.s_worldAdrenalineRate = 1f;
        TestHost.NewWorld();
        // Clears the log so log assertions only see what the test itself causes.
        TestHost.ClearLog();
    }

    /// <summary>
    /// First throws if no definition has that prefab name.
    /// </summary>
    public static TrinketDef Def(string prefab) => Cfg.Trinkets.First(t => t.Prefab == prefab);
    public static MeadDef Mead(string prefab) => Cfg.Meads.First(m => m.Prefab == prefab);

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        // An inactive object delays Awake on its components until something activates it.
        go.SetActive(false);
        return go;
    }

    private static T Effect<T>(string name, float ttl = 0f) where T : StatusEffect
    {
        T se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        // An effect named "Wet" gets m_name "$se_wet".
        se.m_name = "$se_" + name.ToLowerInvariant();
        se.m_ttl = ttl;
        se.m_icon = new Sprite();
        return se;
    }

    private ItemDrop Item(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        // The drop prefab points back at its own object, so the item data can be traced to its
        // prefab.
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        s.m_itemType = type;
        s.m_icons = new[] { new Sprite() };
        Db.m_items.Add(go);
        return drop;
    }

    /// <summary>The world's item database (trinkets, meads, weapons, effects, one trinket recipe),
    /// loaded as the game loads it: filled first, then awake. edit changes it before it loads.</summary>
    public void Load(System.Action<ObjectDB> edit = null)
    {
        GameObject dbObject = Prefab("_ItemDatabase");
        Db = dbObject.AddComponent<ObjectDB>();
        Db.m_StatusEffects.Add(Effect<SE_Stats>("Wet", 60f));
        Db.m_StatusEffects.Add(Effect<SE_Poison>("Poison", 5f));
        SE_Stats guardian = Effect<SE_Stats>("GP_Eikthyr", 300f);
        // Only the guardian power has a cooldown (1200 s), next to a 300 s duration.
        guardian.m_cooldown = 1200f;
        Db.m_StatusEffects.Add(guardian);
        foreach (string t in TrinketPrefabs)
        {
            ItemDrop.ItemData.SharedData s = Item(t, ItemDrop.ItemData.ItemType.Trinket).m_itemData.m_shared;
            // Each trinket fills at 100 adrenaline, and its full-adrenaline effect lasts 10 s.
            s.m_maxAdrenaline = 100f;
            s.m_fullAdrenalineSE = Effect<SE_Stats>("SE_" + t, 10f);
            s.m_equipStatusEffect = Effect<SE_Stats>("SE_" + t + "_Equip");
        }
        foreach (string m in MeadPrefabs)
        {
            SE_Stats se = Effect<SE_Stats>("SE_" + m, 120f);
            se.m_category = m == "MeadTasty" || m == "MeadBzerker" ? "mead" : "";
            Item(m, ItemDrop.ItemData.ItemType.Consumable).m_itemData.m_shared.m_consumeStatusEffect = se;
        }
        Item("Demister", ItemDrop.ItemData.ItemType.Utility).m_itemData.m_shared.m_equipStatusEffect = Effect<SE_Demister>("Demister");
        Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield).m_itemData.m_shared.m_blockPower = 10f;
        ItemDrop sword = Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        sword.m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackRange = 2f, m_damages = new HitData.DamageTypes { m_slash = 10f } };
        GameObject arrow = new GameObject("ArrowWood");
        // The arrow carries 2 adrenaline per hit and is not added to the item list.
        arrow.AddComponent<Projectile>().m_adrenaline = 2f;
        ItemDrop bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow);
        bow.m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = arrow, m_projectileVel = 10f };
        ItemDrop trophy = Item("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy);
        ItemDrop bronze = Item("Bronze", ItemDrop.ItemData.ItemType.Material);
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = Db.GetItemPrefab("TrinketBronzeHealth").GetComponent<ItemDrop>();
        // The only recipe: TrinketBronzeHealth from 1 TrophyDeer and 10 Bronze.
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = trophy, m_amount = 1 }, new Piece.Requirement { m_resItem = bronze, m_amount = 10 } };
        Db.m_recipes.Add(recipe);
        GameObject playerPrefab = Prefab("Player");
        playerPrefab.AddComponent<Player>();
        ZNetScene.instance.AddPrefab(playerPrefab);
        // edit runs while the database is still inactive, so its changes are in place before
        // Awake.
        edit?.Invoke(Db);
        dbObject.SetActive(true);
        // The frame lets the activated ObjectDB and whatever runs on it take effect before the
        // test goes on.
        TestHost.Frames(1);
    }

    /// <summary>
    /// Goes through ObjectDB.instance, so Load must already have run.
    /// </summary>
    public static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>The local player at the origin, facing +z, at full health.</summary>
    public Player Spawn()
    {
        var go = new GameObject("Player");
        // The ZNetView is added first because the Player's Awake runs as soon as it is added to
        // this active object.
        go.AddComponent<ZNetView>();
        Player = go.AddComponent<Player>();
        Player.m_localPlayer = Player;
        TestHost.Frames(1);
        // Health is filled only after a frame has run.
        Player.SetHealth(Player.GetMaxHealth());
        return Player;
    }

    public Humanoid Enemy(Vector3 position, int level = 1, float health = 1000f)
    {
        var go = new GameObject("Greyling");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Humanoid enemy = go.AddComponent<Humanoid>();
        enemy.SetLevel(level);
        enemy.SetMaxHealth(health);
        enemy.SetHealth(health);
        // Health starts at its maximum, 1000 unless given.
        return enemy;
    }

    /// <summary>An enemy's hit on the player.</summary>
    public static HitData Hit(Character attacker, float slash = 5f)
    {
        // The hit is blockable and dodgeable, so block and dodge paths can react to it.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = slash }, m_blockable = true, m_dodgeable = true };
        hit.SetAttacker(attacker);
        return hit;
    }

    public ItemDrop.ItemData Equip(string prefab, int quality = 4)
    {
        GameObject go = Db.GetItemPrefab(prefab);
        // Cloning keeps quality and inventory changes off the prefab's shared ItemData.
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        Player.GetInventory().AddItem(item);
        Player.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Returns null if the effect is not running or has a different type.
    /// </summary>
    public T Running<T>(StatusEffect template) where T : StatusEffect => Player.GetSEMan().GetStatusEffect(template.NameHash()) as T;

    public static string LogFile()
    {
        // FileShare.ReadWrite lets the log be read while the logger still holds it open for
        // writing.
        using var s = new FileStream(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(s).ReadToEnd();
    }
}
