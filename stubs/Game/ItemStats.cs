// Stand-in for the game's item stats as 006 calls them: damage, armor and draw drain by quality,
// the Forge idol's upgrade chances, attack costs, dropping an item, and the upgrader station.
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_eitrRegenModifier;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public float m_breakReturnIngreientsAmount;
        }

        /// <summary>The base damage plus the per-level damage for each level above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            HitData.DamageTypes per = m_shared.m_damagesPerLevel;
            int levels = Mathf.Max(0, quality - 1);
            d.m_damage += per.m_damage * levels; d.m_blunt += per.m_blunt * levels; d.m_slash += per.m_slash * levels;
            d.m_pierce += per.m_pierce * levels; d.m_chop += per.m_chop * levels; d.m_pickaxe += per.m_pickaxe * levels;
            d.m_fire += per.m_fire * levels; d.m_frost += per.m_frost * levels; d.m_lightning += per.m_lightning * levels;
            d.m_poison += per.m_poison * levels; d.m_spirit += per.m_spirit * levels;
            return d;
        }

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetDrawStaminaDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawStaminaDrain : 0f;
    }

    /// <summary>Puts an item into the world as a loose drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        GameObject go = prefab != null ? Instantiate(prefab, position, rotation) : new GameObject(item.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        go.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public partial class Attack
{
    public float GetAttackStamina() => m_attackStamina;

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
}

public partial class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}
