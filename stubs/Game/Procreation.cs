// Stand-in for the game's Procreation (tame animals gather love points, get pregnant and give birth
// or lay an egg; what the parts call). Procreate holds the calls the parts look for in its IL.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private ZNetView m_nview;
    private BaseAI m_baseAI;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 1.5f), m_updateInterval);
    }

    private void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed())
        {
            return;
        }
        if (m_offspringPrefab == null)
        {
            m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
            m_myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        }
        Vector3 position = transform.position;
        if (IsPregnant())
        {
            if (IsDue())
            {
                ResetPregnancy();
                GameObject go = UnityEngine.Object.Instantiate(m_offspringPrefab, position - transform.forward * m_spawnOffset, Quaternion.identity);
                Character child = go.GetComponent<Character>();
                if (child != null)
                {
                    child.SetTamed(m_character.IsTamed());
                    child.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
                }
                m_birthEffects.Create(go.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            return;
        }
        if (UnityEngine.Random.value > m_pregnancyChance || m_baseAI.IsAlerted() || m_tameable.IsHungry())
        {
            return;
        }
        int adults = SpawnSystem.GetNrOfInstances(m_myPrefab, position, m_totalCheckRange, false, false);
        int partners = m_seperatePartner != null ? SpawnSystem.GetNrOfInstances(m_seperatePartner, position, m_totalCheckRange, false, false) : 0;
        int young = SpawnSystem.GetNrOfInstances(m_offspringPrefab, position, m_totalCheckRange, false, false);
        if (adults + partners + young >= m_maxCreatures)
        {
            return;
        }
        GameObject mate = m_seperatePartner != null ? m_seperatePartner : m_myPrefab;
        if (SpawnSystem.GetNrOfInstances(mate, position, m_partnerCheckRange, false, true) < (m_seperatePartner != null ? 1 : 2))
        {
            return;
        }
        m_loveEffects.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        ZDO zdo = m_nview.GetZDO();
        int love = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        zdo.Set(ZDOVars.s_lovePoints, love);
        if (love >= m_requiredLovePoints)
        {
            zdo.Set(ZDOVars.s_lovePoints, 0);
            MakePregnant();
        }
    }

    // Tame, not pregnant and fed: counted as a partner.
    public bool ReadyForProcreation()
    {
        return m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();
    }

    private void MakePregnant()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    private void ResetPregnancy()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDue()
    {
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
        if (ticks == 0L)
        {
            return false;
        }
        return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds > m_pregnancyDuration;
    }

    private bool IsPregnant()
    {
        return m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    }
}
