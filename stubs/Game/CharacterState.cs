// Stand-in for the game's Character and Humanoid (what the parts call): tame state and level kept
// in the ZDO, ground contact by a short ray down, water level, walk and run speeds, and the
// humanoid's consume effects.
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 6f;
    public float m_swimDepth = 1.5f;
    private bool m_tamed;
    private int m_level = 1;
    private float m_liquidLevel = -10000f;

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
        }
    }

    // Something solid within a hand's breadth under the feet.
    public bool IsOnGround()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        return Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.3f, mask);
    }

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        m_liquidLevel = level;
    }

    public bool InWater()
    {
        return m_liquidLevel - m_swimDepth > transform.position.y;
    }
}

public partial class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
}

// The game's liquids, as SetLiquidLevel takes them.
public enum LiquidType { Water = 0, Tar = 1 }
