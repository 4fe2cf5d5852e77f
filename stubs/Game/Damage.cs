// Stand-in for the damage a building piece (WearNTear) or a destructible object takes (what the
// parts call): the hit, its kind, and its arrival as the owner's RPC_Damage.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && !m_nview.IsOwner())
        {
            return;
        }
        ApplyDamage(hit.GetTotalDamage());
    }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    private bool m_destroyed;

    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (m_destroyed || (nview != null && !nview.IsOwner()))
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_destroyed = true;
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public partial class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart,
        Tree, Self, Structural, Turret, Boat, Stalagtite
    }

    public HitType m_hitType;
}
