// Stand-in for the game's characters as 004 uses them: swimming, damage taken (block, dodge,
// resistances, armor, poison, stagger), the trinket slot with its equipment effects, and the
// player's adrenaline bar, stamina, dodge roll and guardian power. Every method that gives
// adrenaline calls AddAdrenaline(float) once per gain, as the game's own methods do.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public float m_enemyAdrenalineMultiplier = 1f;
    public float m_staggerDamageFactor = 0.4f;
    public HitData.DamageModifiers m_damageModifiers;
    private float m_staggerDamage;
    private bool m_staggered;

    /// <summary>Only players keep an adrenaline bar.</summary>
    public virtual void AddAdrenaline(float v) { }

    public bool IsSwimming() => InWater();
    /// <summary>
    /// This is always one unit above the transform here. The game takes the center of the
    /// character's collider instead.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void Heal(float hp) => SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    public virtual void UseStamina(float stamina) { }
    public virtual float GetBodyArmor() => 0f;

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    /// <summary>A hit on this character; the owner (this process) handles it.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// Damage calls this handler directly, with sender 0, in this process. The game instead sends
    /// the hit as an RPC through the character's ZNetView to its owner.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        Character attacker = hit.GetAttacker();
        Humanoid humanoid = this as Humanoid;
        if (hit.m_blockable && humanoid != null && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker)) return;
        Player player = this as Player;
        if (hit.m_dodgeable && player != null && player.InDodge())
        {
            player.RPC_HitWhileDodging(sender);
            return;
        }
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier significant);
        hit.ApplyArmor(GetBodyArmor());
        float poison = hit.m_damage.m_poison;
        float damage = hit.GetTotalDamage() - poison;
        if (damage > 0f) SetHealth(GetHealth() - damage);
        if (poison > 0f) AddPoisonDamage(poison, -1);
        if (player != null && damage + poison > 0f) AddAdrenaline(player.m_nonBlockDamageAdrenaline);
        if (damage > 0f) AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir, hit);
    }

    private void AddPoisonDamage(float damage, short itemWorldLevel)
    {
        m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true);
        SE_Poison poison = m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        if (poison != null) poison.AddDamage(damage);
    }

    /// <summary>Enough damage staggers the character; the player who hit gets the stagger adrenaline
    /// (through an RPC when it is not this process's player).</summary>
    private void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return;
        m_staggerDamage = 0f;
        m_staggered = true;
        Player attacker = hit != null ? hit.GetAttacker() as Player : null;
        if (attacker == null) return;
        float v = attacker.m_staggerEnemyAdrenaline * m_enemyAdrenalineMultiplier;
        if (attacker == Player.m_localPlayer) attacker.AddAdrenaline(v);
        else attacker.RPC_AddAdrenaline(0L, v);
    }

    public void RPC_AddAdrenaline(long sender, float amount)
    {
        AddAdrenaline(amount);
    }
}

public partial class Humanoid : Character
{
    protected ItemDrop.ItemData m_trinketItem;
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockInterval = 0.25f;
    private bool m_blocking;
    private float m_blockStart;
    private readonly HashSet<int> m_equipmentStatusEffects = new HashSet<int>();


    public void StartBlocking()
    {
        m_blocking = true;
        m_blockStart = Time.time;
    }

    public void StopBlocking() => m_blocking = false;
    public bool IsBlocking() => m_blocking;

    /// <summary>The shield in the left hand, else the weapon in the right.</summary>
    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        return attack.Start(this, weapon);
    }

    /// <summary>A block soon after raising the shield is a parry; stamina is spent after the effects'
    /// reductions, which may pass -100% and give stamina back.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = Time.time - m_blockStart <= m_perfectBlockInterval;
        float stamina = m_blockStaminaDrain;
        m_seman.ModifyBlockStaminaUsage(m_blockStaminaDrain, ref stamina, false);
        UseStamina(stamina);
        float left = hit.GetTotalDamage() - blocker.GetBaseBlockPower(blocker.m_quality) * (parry ? 2f : 1f);
        if (left > 0f) SetHealth(GetHealth() - left);
        if (!parry)
        {
            AddAdrenaline(blocker.m_shared.m_blockAdrenaline);
        }
        else
        {
            AddAdrenaline(blocker.m_shared.m_perfectBlockAdrenaline);
        }
        return true;
    }

    /// <summary>Runs the equip effects of the equipped items, and the set effects they have: new ones
    /// start, ones no item gives any more end.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new Dictionary<int, StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            StatusEffect se = item?.m_shared.m_equipStatusEffect;
            if (se != null) wanted[se.NameHash()] = se;
            if (HaveSetEffect(item)) wanted[item.m_shared.m_setStatusEffect.NameHash()] = item.m_shared.m_setStatusEffect;
        }
        foreach (int hash in new List<int>(m_equipmentStatusEffects))
        {
            if (wanted.ContainsKey(hash)) continue;
            m_seman.RemoveStatusEffect(hash, true);
            m_equipmentStatusEffects.Remove(hash);
        }
        foreach (KeyValuePair<int, StatusEffect> w in wanted)
        {
            if (m_equipmentStatusEffects.Add(w.Key)) m_seman.AddStatusEffect(w.Value);
        }
    }
}

public partial class Player : Humanoid
{
    [System.Serializable]
    public partial class StatusEffectLevel
    {
        public float m_rate;
        public StatusEffect m_se;
    }

    [System.Serializable]
    public partial class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health, m_stamina, m_eitr;
    }

    public float m_maxAdrenaline;
    public float m_perfectDodgeAdrenaline = 10f;
    public float m_dodgeAdrenaline;
    public float m_attackMissAdrenaline = -5f;
    public float m_nonBlockDamageAdrenaline = -5f;
    public float m_staggerEnemyAdrenaline = 5f;
    public float m_perfectDodgeStaminaReturnMultiplier = 1f;
    public float m_guardianPowerCooldown;
    public AnimationCurve m_adrenalineGainMultiplier = AnimationCurve.Constant(0f, 1f, 1f);
    public AnimationCurve m_adrenalineDegenDelay = AnimationCurve.Constant(0f, 1f, 3f);
    public AnimationCurve m_adrenalineDegen = AnimationCurve.Constant(0f, 1f, 5f);
    public List<StatusEffectLevel> m_adrenalineEffects = new List<StatusEffectLevel>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_dodgeTime = 0.6f;
    public List<Food> m_foods = new List<Food>();

    private float m_adrenaline;
    private float m_adrenalineDegenTimer;
    private float m_queuedDodgeTimer;
    private float m_dodgeTimer;
    private bool m_inDodge;
    private StatusEffect m_guardianSE;
    private float m_adrenalineGuardianPower = 10f;
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;

    /// <summary>The bar holds the equipped trinket's cost on top of the player's own; no trinket, no bar.</summary>
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_maxAdrenaline + m_trinketItem.m_shared.m_maxAdrenaline : 0f;
    public float GetAdrenaline() => m_adrenaline;

    /// <summary>A gain is scaled by the world rate, the fill curve and the effects' adrenaline
    /// modifiers, and holds off the drain; a full bar starts the trinket's effect and empties.</summary>
    public override void AddAdrenaline(float v)
    {
        float max = GetMaxAdrenaline();
        if (max <= 0f) return;
        if (v > 0f)
        {
            float gain = v * Game.m_adrenalineRate * m_adrenalineGainMultiplier.Evaluate(m_adrenaline / max);
            m_seman.ModifyAdrenaline(gain, ref gain);
            v = gain;
            m_adrenalineDegenTimer = m_adrenalineDegenDelay.Evaluate(m_adrenaline / max);
        }
        m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, max);
        if (v <= 0f || m_adrenaline < max) return;
        StatusEffect full = m_trinketItem.m_shared.m_fullAdrenalineSE;
        if (full == null) return;
        m_seman.AddStatusEffect(full, true);
        m_adrenaline = 0f;
    }

    public void FixedUpdate()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown -= dt;
        UpdateFood();
        UpdateStats(dt);
        UpdateDodge(dt);
    }

    private void UpdateFood()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    /// <summary>After the drain delay the bar drains by the curve for its fill.</summary>
    private void UpdateStats(float dt)
    {
        float max = GetMaxAdrenaline();
        if (max <= 0f || m_adrenaline <= 0f) return;
        if (m_adrenalineDegenTimer > 0f)
        {
            m_adrenalineDegenTimer -= dt;
            return;
        }
        AddAdrenaline(-m_adrenalineDegen.Evaluate(m_adrenaline / max) * dt);
    }

    /// <summary>Queues a dodge roll; it starts on the next update the player can roll.</summary>
    public void Dodge(Vector3 dodgeDir) => m_queuedDodgeTimer = 0.5f;

    public bool InDodge() => m_inDodge;

    /// <summary>
    /// Rolls here have no direction, since Dodge drops the direction it is given. The game keeps
    /// that direction for the queued roll.
    /// </summary>
    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge)
        {
            m_dodgeTimer -= dt;
            if (m_dodgeTimer <= 0f) m_inDodge = false;
        }
        if (m_queuedDodgeTimer > 0f && !m_inDodge && m_stamina >= m_dodgeStaminaUsage)
        {
            m_queuedDodgeTimer = 0f;
            m_inDodge = true;
            m_dodgeTimer = m_dodgeTime;
            UseStamina(m_dodgeStaminaUsage);
        }
    }

    /// <summary>A hit that came while rolling: a perfect dodge.</summary>
    public void RPC_HitWhileDodging(long sender)
    {
        AddStamina(m_dodgeStaminaUsage * m_perfectDodgeStaminaReturnMultiplier);
        AddAdrenaline(m_perfectDodgeAdrenaline);
    }

    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public StatusEffect GetGuardianPower() => m_guardianSE;

    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        AddAdrenaline(m_adrenalineGuardianPower);
        return true;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    public float GetStamina() => m_stamina;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Clamp(m_stamina - stamina, 0f, m_maxStamina);
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.m_shared.m_armor + Mathf.Max(0, item.m_quality - 1) * item.m_shared.m_armorPerLevel;
        m_seman.ModifyArmor(ref armor);
        return armor;
    }

    /// <summary>Trinkets go to their own slot; every equip updates the equipment's effects.</summary>
    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
        {
            if (m_trinketItem != null) UnequipItem(m_trinketItem, false);
            m_trinketItem = item;
            item.m_equipped = true;
            m_adrenaline = 0f;
        }
        else if (!base.EquipItem(item, triggerEquipEffects)) return false;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (item != null && m_trinketItem == item)
        {
            m_trinketItem = null;
            m_adrenaline = 0f;
        }
        UpdateEquipmentStatusEffects();
    }
}
