// Stand-in for the game's building pieces (what 003 uses): WearNTear with its support (grounded
// pieces carry full support, others take the best support of a neighbour below or beside them
// minus a loss), the wear update that breaks an unsupported piece, damage, removal, and
// WearNTearUpdater, which updates a slice of the pieces each frame and sleeps 1 s after a pass.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    /// <summary>Pieces whose centre is this far apart touch each other.</summary>
    public const float c_neighbourDistance = 2.5f;

    public float m_health = 100f;
    public float m_maxSupport = 100f;
    public float m_minSupport = 10f;
    public float m_horizontalLoss = 20f;
    public float m_verticalLoss = 10f;
    /// <summary>Rests on the ground at or below this height.</summary>
    public float m_groundLevel = 0.5f;
    public float m_support;
    public ZNetView m_nview;
    private bool m_broken;

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        m_support = m_maxSupport;
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>One wear pass: the support is worked out again and a piece without enough breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_broken || (m_nview != null && !m_nview.IsOwner())) return;
        UpdateSupport();
        if (!HaveSupport()) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        Vector3 pos = transform.position;
        if (pos.y <= m_groundLevel)
        {
            m_support = m_maxSupport;
            return;
        }
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this || other == null) continue;
            Vector3 d = other.transform.position - pos;
            if (d.y > 0.1f || d.magnitude > c_neighbourDistance) continue;
            float loss = d.y < -0.1f ? m_verticalLoss : m_horizontalLoss;
            best = Mathf.Max(best, other.m_support - loss);
        }
        m_support = best;
    }

    public bool HaveSupport() => m_support >= m_minSupport;


    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f || m_broken) return false;
        m_health -= damage;
        if (m_health <= 0f) Destroy();
        return true;
    }

    /// <summary>A player removes the piece (with the hammer).</summary>
    public void Remove(bool blockDrop = false)
    {
        if (m_nview != null) m_nview.InvokeRPC("RPC_Remove", blockDrop);
        else RPC_Remove(0L, blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender, bool blockDrop)
    {
        Destroy(null, blockDrop);
    }

    public void RPC_CreateFragments(long peer, Vector3 pos) { }

    /// <summary>The piece breaks (or is removed): its network object and game object go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_broken) return;
        m_broken = true;
        if (m_health > 0f) m_health = 0f;
        if (m_nview != null && ZNetScene.instance != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

public partial class WearNTearUpdater : MonoBehaviour
{
    public const int c_UpdatesPerFrame = 50;

    public float m_sleepUntilNext;
    private int m_index;

    public void Update()
    {
        float time = Time.time;
        if (time < m_sleepUntilNext) return;
        UpdateWearNTear(time);
    }

    /// <summary>Updates the next slice of pieces; after the last one the next pass is 1 s later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTear(float time)
    {
        List<WearNTear> all = WearNTear.GetAllInstances();
        int end = Mathf.Min(m_index + c_UpdatesPerFrame, all.Count);
        var slice = all.GetRange(m_index, Mathf.Max(0, end - m_index));
        foreach (WearNTear piece in slice)
            if (piece != null) piece.UpdateWear(time);
        m_index = end;
        if (m_index < WearNTear.GetAllInstances().Count) return;
        m_index = 0;
        m_sleepUntilNext = time + 1f;
    }
}
