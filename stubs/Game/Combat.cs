// Stand-in for the game's attacks, projectiles, block power and world rates (what 004 uses):
// each method that gives adrenaline calls Character.AddAdrenaline(float) once per gain, in the
// order the game's does, and attacks scale a hit's gain by the target's enemy multiplier.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class Attack
{
    public float m_attackAdrenaline = 1f;
    public float m_attackUseAdrenaline;
    public HitData.DamageTypes m_damages;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack of a character with its weapon; the animation's hit frame comes
    /// at once.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
        return true;
    }

    private void OnAttackTrigger()
    {
        // Projectile attacks take their use adrenaline as the burst leaves.
        if (m_attackUseAdrenaline > 0f && m_attackType != AttackType.Projectile) m_character.AddAdrenaline(m_attackUseAdrenaline);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: FireProjectileBurst(); break;
        }
    }

    private void FireProjectileBurst()
    {
        if (m_attackUseAdrenaline > 0f) m_character.AddAdrenaline(m_attackUseAdrenaline);
        if (m_attackProjectile == null) return;
        Transform t = m_character.transform;
        GameObject go = Object.Instantiate(m_attackProjectile, m_character.GetCenterPoint(), t.rotation);
        Projectile p = go.GetComponent<Projectile>();
        if (p != null) p.Setup(m_character, t.forward * m_projectileVel, 0f, NewHit(), m_weapon, null);
    }

    private void DoMeleeAttack()
    {
        float adrenaline = 0f;
        bool hit = false;
        foreach (Character c in Targets(m_attackRange))
        {
            HitData h = NewHit();
            h.m_point = c.GetCenterPoint();
            c.Damage(h);
            adrenaline += m_attackAdrenaline * c.m_enemyAdrenalineMultiplier;
            hit = true;
        }
        if (hit)
        {
            m_character.AddAdrenaline(adrenaline);
        }
        else
        {
            Player player = m_character as Player;
            if (player != null) m_character.AddAdrenaline(player.m_attackMissAdrenaline);
        }
    }

    private void DoAreaAttack()
    {
        float adrenaline = 0f;
        bool hit = false;
        foreach (Character c in Targets(m_attackRange))
        {
            HitData h = NewHit();
            h.m_point = c.GetCenterPoint();
            c.Damage(h);
            adrenaline += m_attackAdrenaline * c.m_enemyAdrenalineMultiplier;
            hit = true;
        }
        if (hit) m_character.AddAdrenaline(adrenaline);
    }

    private List<Character> Targets(float range)
    {
        var list = new List<Character>();
        Vector3 origin = m_character.transform.position;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, origin) <= range) list.Add(c);
        }
        return list;
    }

    private HitData NewHit()
    {
        var hit = new HitData { m_damage = m_damages, m_blockable = true, m_dodgeable = true };
        if (m_weapon != null) hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.SetAttacker(m_character);
        return hit;
    }
}

public partial class Projectile : MonoBehaviour
{
    public float m_adrenaline = 2f;
    public float m_rayRadius = 0.5f;
    private bool m_didHit;

    /// <summary>Flies by its velocity and hits the first character it reaches.</summary>
    private void FixedUpdate()
    {
        if (m_didHit || m_vel == Vector3.zero) return;
        transform.position += m_vel * Time.deltaTime;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) <= m_rayRadius + 0.5f)
            {
                OnHit(c, transform.position);
                return;
            }
        }
    }

    private void OnHit(Character target, Vector3 hitPoint)
    {
        m_didHit = true;
        HitData hit = m_originalHitData ?? new HitData();
        hit.m_point = hitPoint;
        if (m_owner != null) hit.SetAttacker(m_owner);
        target.Damage(hit);
        if (m_owner != null) m_owner.AddAdrenaline(m_adrenaline);
        Destroy(gameObject);
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Sprite[] m_icons = new Sprite[0];
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public float m_blockAdrenaline = 2f;
            public float m_perfectBlockAdrenaline = 5f;
        }

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        /// <summary>The tooltip's adrenaline cost, the equip effect under its name, and the effect a
        /// full bar gives.</summary>
        static partial void AppendStatusEffectTooltip(ItemData item, int qualityLevel, StringBuilder sb)
        {
            SharedData s = item.m_shared;
            if (s.m_maxAdrenaline > 0f)
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n$item_maxadrenaline: <color=orange>{0}</color>", s.m_maxAdrenaline);
            if (s.m_equipStatusEffect != null)
                sb.AppendFormat("\n\n<color=orange>{0}</color>\n{1}", s.m_equipStatusEffect.m_name, s.m_equipStatusEffect.GetTooltipString());
            if (s.m_fullAdrenalineSE != null)
                sb.AppendFormat("\n$item_fulladrenaline: <color=orange>{0}</color>", s.m_fullAdrenalineSE.GetTooltipString());
        }
    }
}

public partial class Game : MonoBehaviour
{
    /// <summary>The world's own adrenaline rate setting (world modifiers), 1 = 100%.</summary>
    public static float s_worldAdrenalineRate = 1f;

    /// <summary>The rate every adrenaline gain is scaled by.</summary>
    public static float m_adrenalineRate = 1f;

    /// <summary>Reads the world's rate settings, as the game does at start and when they change.</summary>
    public static void UpdateWorldRates() => m_adrenalineRate = s_worldAdrenalineRate;
}
