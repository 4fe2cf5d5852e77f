// Stand-in for the game's Tameable (a tame animal's feeding clock; what the parts call).
using System;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;

    private ZNetView m_nview;
    private Character m_character;

    /// <summary>
    /// Only the components are fetched here; the game's Awake also registers the taming RPCs.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        DateTime fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }
}
