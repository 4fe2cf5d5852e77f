// Stand-in for the game's Character, Humanoid and Player as 006 calls them: faction, boss flag and
// last hit, damage applied, the humanoid's default gear and set effects, and the player's crafting
// station, skills, upgrade roll, reload queue and equipment speed; whether a hit had an attacker.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    private HitData m_lastHit;

    public bool IsBoss() => m_boss;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    /// <summary>Takes the hit's damage off the health as it is; the hit is remembered as the last one.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage > 0f) SetHealth(GetHealth() - damage);
    }
}

public partial class Humanoid : Character
{
    [System.Serializable]
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    /// <summary>A worn piece gives its set effect when enough pieces of its set are worn.</summary>
    public bool HaveSetEffect(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_setStatusEffect == null || string.IsNullOrEmpty(item.m_shared.m_setName) || item.m_shared.m_setSize <= 1) return false;
        return GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;
    }

    public int GetSetCount(string setName)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null && item.m_shared.m_setName == setName) n++;
        return n;
    }
}

public partial class Player : Humanoid
{
    /// <summary>A queued short action (equip, reload) with what it costs.</summary>
    public partial class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_staminaDrain;
        public float m_eitrDrain;
    }

    private CraftingStation m_currentStation;
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private int m_upgradeSeed = 1;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillLevel(skill) : 0f;
    public List<MinorActionData> GetActionQueue() => m_actionQueue;

    /// <summary>The player's saved roll for an upgrade: the same for the same item and level.</summary>
    public float GetItemUpgradeChance(int hash) => (float)new System.Random(unchecked(m_upgradeSeed * 31 + hash)).NextDouble();

    /// <summary>Queues the reload of the current weapon, with its reload time and stamina.</summary>
    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload,
            m_item = weapon,
            m_duration = weapon.GetWeaponLoadingTime(),
            m_staminaDrain = weapon.m_shared.m_attack.m_reloadStaminaDrain,
            m_eitrDrain = weapon.m_shared.m_attack.m_reloadEitrDrain
        });
    }

    /// <summary>The worn gear's movement modifiers added up.</summary>
    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) m += item.m_shared.m_movementModifier;
        return m;
    }
}

public partial class HitData
{
    public bool HaveAttacker() => !m_attacker.IsNone();
}
