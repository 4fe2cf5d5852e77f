// Stand-in for the game's item classes: ObjectDB, Recipe, ItemDrop with ItemData and SharedData,
// Piece.Requirement, Attack, and the string hash the game keys its prefabs by.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        // In this stub a null string hashes like an empty one, but the game's own extension throws
        // on null. The game also uses a different algorithm, so a hash computed here will not
        // equal the game's hash of the same name.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "")
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    /// <summary>
    /// This stub scans m_items on every call, so a prefab added to the list is found at once. The
    /// game answers from a hash table that it rebuilds from the list, so there an item appended
    /// without that rebuild is not found.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);


    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    /// <summary>
    /// This stub always returns 1 and ignores checkExtensions. The game's station raises its level
    /// for each extension placed near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
}

public partial class StaticTarget : MonoBehaviour { }

public partial class Piece : StaticTarget
{
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackRange = 1.5f;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public float m_drawStaminaDrain;
    public float m_projectileVel = 10f;
    public GameObject m_attackProjectile;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_movementModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_food;
        }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Torch;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;

        /// <summary>
        /// This stub writes only description, crafter, quality, durability, weight, armor, movement
        /// and stamina lines, and it never uses worldLevel. The game's tooltip also lists damage,
        /// food and many other stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showAll = false)
        {
            var sb = new StringBuilder(256);
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_crafterID != 0L) sb.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            if (item.m_shared.m_maxQuality > 1 && !crafting) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_durability: <color=orange>{0}%</color> ({1}/{2})",
                    (int)(item.m_durability / max * 100f), (int)item.m_durability, (int)max);
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_weight: <color=orange>{0}</color>", (item.m_shared.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture));
            if (item.m_shared.m_armor > 0f)
            {
                float armor = item.m_shared.m_armor + Mathf.Max(0, qualityLevel - 1) * item.m_shared.m_armorPerLevel;
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_armor: <color=orange>{0}</color>", armor);
            }
            if (item.m_shared.m_movementModifier != 0f)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_movement_modifier: <color=orange>{0}%</color>", (item.m_shared.m_movementModifier * 100f).ToString("+0;-0", CultureInfo.InvariantCulture));
            }
            if (item.m_shared.m_attack != null && item.m_shared.m_attack.m_attackStamina > 0f && item.IsWeapon())
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_staminause: <color=orange>{0}</color>", item.m_shared.m_attack.m_attackStamina);
            }
            AppendStatusEffectTooltip(item, qualityLevel, sb);
            return sb.ToString();
        }

        static partial void AppendStatusEffectTooltip(ItemData item, int qualityLevel, StringBuilder sb);
    }

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
    }
}

/// <summary>The game's integer grid position.</summary>
[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x}, {y})";
}

public static partial class Utils
{
    /// <summary>A prefab's name from an instance's: what stands before "(Clone)" or a space and "(".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i > 0) name = name.Substring(0, i);
        i = name.IndexOf(" (", StringComparison.Ordinal);
        if (i > 0) name = name.Substring(0, i);
        return name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
}
