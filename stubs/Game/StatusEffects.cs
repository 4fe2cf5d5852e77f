// Stand-in for the game's status effects (what 004 uses): StatusEffect's icon, time and clone,
// SE_Stats with its stat fields and modifiers, SE_Demister, SE_Poison, and SEMan, the list of a
// character's running effects.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public Sprite m_icon;
    public bool m_hidden;
    public float m_cooldown;

    /// <summary>Seconds the effect has run.</summary>
    public float GetDuration() => m_time;

    /// <summary>
    /// Empty in this stub; the game's Stop removes the effect's start effects and plays its stop
    /// effects.
    /// </summary>
    public virtual void Stop() { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAdrenaline(float baseValue, ref float value) { }
    public virtual void ModifyArmor(ref float armor) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthUpFront, m_staminaUpFront, m_eitrUpFront;
    public float m_healthOverTime, m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime, m_staminaOverTimeDuration;
    public bool m_staminaOverTimeIsFraction;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_adrenalineModifier;
    public float m_speedModifier, m_swimSpeedModifier;
    public float m_attackStaminaUseModifier, m_blockStaminaUseModifier, m_dodgeStaminaUseModifier, m_runStaminaDrainModifier,
        m_runStaminaUseModifier, m_jumpStaminaUseModifier, m_swimStaminaUseModifier, m_sneakStaminaUseModifier;
    public float m_addArmor, m_timedBlockBonus, m_addMaxCarryWeight;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    /// <summary>Gives the up-front health, stamina and eitr to the character the effect starts on.</summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only the up-front amounts are given here; the game's Setup also works out the
        // health-over-time ticks.
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        Player p = character as Player;
        if (p == null) return;
        if (m_staminaUpFront > 0f) p.AddStamina(m_staminaUpFront);
        if (m_eitrUpFront > 0f) p.AddEitr(m_eitrUpFront);
    }

    public override void ResetTime() => m_time = 0f;

    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        => staminaUse += baseStaminaUse * m_blockStaminaUseModifier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float value)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == skill || m_skillLevel == Skills.SkillType.All)) value += m_skillLevelModifier;
        if (m_skillLevel2 != Skills.SkillType.None && (m_skillLevel2 == skill || m_skillLevel2 == Skills.SkillType.All)) value += m_skillLevelModifier2;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);

    public override void ModifyAdrenaline(float baseValue, ref float value) => value += baseValue * m_adrenalineModifier;

    public override void ModifyArmor(ref float armor) => armor += m_addArmor;

    /// <summary>The effect's own text, then one line per stamina use modifier that is set.</summary>
    public override string GetTooltipString()
    {
        // Only the stamina use lines and the time to live are listed here; the game's tooltip also
        // lists regen, skill and damage modifier lines.
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(m_tooltip)) sb.Append(m_tooltip).Append('\n');
        Stamina(sb, "$se_runstamina", m_runStaminaDrainModifier);
        Stamina(sb, "$se_jumpstamina", m_jumpStaminaUseModifier);
        Stamina(sb, "$se_attackstamina", m_attackStaminaUseModifier);
        Stamina(sb, "$se_blockstamina", m_blockStaminaUseModifier);
        Stamina(sb, "$se_dodgestamina", m_dodgeStaminaUseModifier);
        Stamina(sb, "$se_swimstamina", m_swimStaminaUseModifier);
        Stamina(sb, "$se_sneakstamina", m_sneakStaminaUseModifier);
        if (m_ttl > 0f) sb.AppendFormat(CultureInfo.InvariantCulture, "$se_ttl: <color=orange>{0}</color>\n", m_ttl);
        return sb.ToString();
    }

    private static void Stamina(StringBuilder sb, string token, float value)
    {
        if (value != 0f) sb.AppendFormat("{0}: <color=orange>{1}%</color>\n", token, (value * 100f).ToString("+0;-0"));
    }
}

/// <summary>The Wisplight: a light that clears mist around its bearer.</summary>
public partial class SE_Demister : StatusEffect
{
    public float m_range = 10f;
}

/// <summary>Poison: the damage left is dealt a tick at a time until it runs out.</summary>
public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damageLeft;
    public float m_damagePerHit;
    private float m_timer;

    public void AddDamage(float damage)
    {
        // Damage adds up here; the game's poison keeps the larger amount and works out a new
        // duration from it.
        m_damageLeft += damage;
        m_damagePerHit = m_damageLeft / Mathf.Max(1f, m_ttl / m_damageInterval);
        m_time = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        while (m_timer >= m_damageInterval && m_damageLeft > 0f)
        {
            m_timer -= m_damageInterval;
            float d = Mathf.Min(m_damagePerHit, m_damageLeft);
            m_damageLeft -= d;
            // Health is set directly here; the game deals each tick to the character as poison
            // damage.
            m_character.SetHealth(m_character.GetHealth() - d);
        }
    }

    public override bool IsDone() => m_damageLeft <= 0f;
}

public partial class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    private static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>Starts a copy of the effect; an effect already running is only restarted (resetTime) and
    /// gives null, as does one that is null.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f,
        short worldLevel = 0)
    {
        // The level arguments are ignored in this stub; the game passes the item and skill levels
        // on to the effect.
        if (statusEffect == null) return null;
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return null;
        }
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    /// <summary>Starts the effect of that name from the item database (the owner's RPC path).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    /// <summary>
    /// There is no owner check here; the game's SEMan sends the request to the character's owner by
    /// RPC when this client is not the owner.
    /// </summary>
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    /// <summary>Runs each effect's time and ends those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), true);
        }
    }

    /// <summary>Adds each effect's share of the base block stamina; minZero stops the total at zero.</summary>
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }

    public void ModifyAdrenaline(float baseValue, ref float value)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAdrenaline(baseValue, ref value);
    }

    public void ModifyArmor(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyArmor(ref armor);
    }
}
