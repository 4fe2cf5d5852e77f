// Stand-in for the game's damage modifiers (what 004 uses): HitData's modifier kinds, the
// per-type modifier set, resistance and armor applied to a hit.
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [System.Serializable]
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [System.Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Takes on each pair: a resistance where it protects more than the current
        /// modifier, a weakness only where the type is still normal.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair m in modifiers)
            {
                switch (m.m_type)
                {
                    case DamageType.Blunt: Merge(ref m_blunt, m.m_modifier); break;
                    case DamageType.Slash: Merge(ref m_slash, m.m_modifier); break;
                    case DamageType.Pierce: Merge(ref m_pierce, m.m_modifier); break;
                    case DamageType.Chop: Merge(ref m_chop, m.m_modifier); break;
                    case DamageType.Pickaxe: Merge(ref m_pickaxe, m.m_modifier); break;
                    case DamageType.Fire: Merge(ref m_fire, m.m_modifier); break;
                    case DamageType.Frost: Merge(ref m_frost, m.m_modifier); break;
                    case DamageType.Lightning: Merge(ref m_lightning, m.m_modifier); break;
                    case DamageType.Poison: Merge(ref m_poison, m.m_modifier); break;
                    case DamageType.Spirit: Merge(ref m_spirit, m.m_modifier); break;
                }
            }
        }

        private static void Merge(ref DamageModifier current, DamageModifier m)
        {
            if (current == DamageModifier.Normal || Factor(m) < Factor(current)) current = m;
        }

        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    /// <summary>Scales each damage type by the target's modifier for it; the modifier that changed
    /// the most damage comes back as the significant one.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float most = 0f;
        Scale(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier, ref most);
        Scale(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier, ref most);
        Scale(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier, ref most);
        Scale(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier, ref most);
        Scale(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier, ref most);
        Scale(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier, ref most);
        Scale(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier, ref most);
        Scale(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier, ref most);
        Scale(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier, ref most);
        Scale(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier, ref most);
    }

    private static void Scale(ref float damage, DamageModifier m, ref DamageModifier significant, ref float most)
    {
        float before = damage;
        damage *= DamageModifiers.Factor(m);
        if (Mathf.Abs(before - damage) > most)
        {
            most = Mathf.Abs(before - damage);
            significant = m;
        }
    }

    /// <summary>Body armor: damage below twice the armor is cut to damage^2 / (4 armor), above it by the armor.</summary>
    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        float total = m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost
            + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;
        if (total <= 0f) return;
        float after = ac < total / 2f ? total - ac : total * total / (4f * ac);
        float f = Mathf.Clamp01(after / total);
        m_damage.m_blunt *= f; m_damage.m_slash *= f; m_damage.m_pierce *= f; m_damage.m_fire *= f; m_damage.m_frost *= f;
        m_damage.m_lightning *= f; m_damage.m_poison *= f; m_damage.m_spirit *= f;
    }
}
