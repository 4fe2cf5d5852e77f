// Stand-in for the game's characters: Character, Humanoid, Player, Skills, Inventory, HitData,
// StatusEffect, Projectile and GrapplingPoint, MessageHud and Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 10f;
    public ZNetView m_nview;
    protected SEMan m_seman;
    protected bool m_dead;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        m_health = health;
        if (health <= 0f) m_dead = true;
    }
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
    }
    public bool IsDead() => m_dead;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            default: Swap(ref m_rightItem, item); break;
        }
        return true;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    private Skills m_skills;
    private string m_playerName = "Stranger";
    /// <summary>
    /// Nothing here sets this field, so every player has the ID 1. In the game, the ID comes from
    /// the player's profile.
    /// </summary>
    private long m_playerID = 1L;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108,
        Ride = 110, All = 999
    }

    public partial class Skill
    {
        public SkillType m_type;
        public float m_level;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s))
        {
            s = new Skill { m_type = skillType };
            m_skillData[skillType] = s;
        }
        return s;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void SetSkillLevel(SkillType skillType, float level) => GetSkill(skillType).m_level = Mathf.Clamp(level, 0f, 100f);
}

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int yi = 0; yi < m_height; yi++)
        {
            int y = topFirst ? yi : m_height - 1 - yi;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel
            && i.m_stack < i.m_shared.m_maxStackSize);

    public int FindFreeStackSpace(string name, float worldLevel)
        => m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = GetEmptySlots() * item.m_shared.m_maxStackSize;
        if (item.m_shared.m_maxStackSize > 1) free += FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
        return free >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack == null) break;
                int n = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, left);
                stack.m_stack += n;
                left -= n;
            }
            if (left > 0)
            {
                Vector2i pos = FindEmptySlot(true);
                if (pos.x >= 0)
                {
                    ItemDrop.ItemData rest = item.Clone();
                    rest.m_stack = left;
                    rest.m_gridPos = pos;
                    m_inventory.Add(rest);
                }
                else added = false;
            }
        }
        else
        {
            Vector2i pos = FindEmptySlot(true);
            if (pos.x >= 0)
            {
                item.m_gridPos = pos;
                m_inventory.Add(item);
            }
            else added = false;
        }
        Changed();
        return added;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>
    /// matchWorldLevel is ignored here, so items of every world level are counted. The game uses
    /// that argument to filter the items by their world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }


    public void Changed() => m_onChanged?.Invoke();
}

public partial class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
        Physical = 31, Elemental = 224
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public DamageTypes Clone() => this;
    }

    public DamageTypes m_damage;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable;
    public bool m_dodgeable;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual string GetTooltipString() => m_tooltip;
    public StatusEffect Clone() => Instantiate(this);
}

public partial class SEMan
{
    protected readonly Character m_character;
    protected readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }
}

public partial class Projectile : MonoBehaviour
{
    public Vector3 m_vel = Vector3.zero;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public HitData m_originalHitData;

    /// <summary>
    /// hitNoise is ignored here. The game's projectile keeps it as the noise its hit makes.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }
}

public partial class GrapplingPoint : MonoBehaviour
{
    public float m_maxLength = 20f;
    public float m_pullForce = 10f;
    private Character m_character;

    public void Activate(Character character) => m_character = character;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    /// <summary>The messages shown, oldest first: what a player would read on screen.</summary>
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add((type, amount > 1 ? text + " x" + amount : text));
    }

}

public partial class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_word = new Regex(@"\$[A-Za-z0-9_]+");

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
        => text == null ? "" : s_word.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);

    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }

}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }
}
