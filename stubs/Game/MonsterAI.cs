// Stand-in for the game's MonsterAI (a creature that follows, looks for food it can eat and
// otherwise wanders; what the parts call).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    private GameObject m_follow;
    private Tameable m_tameable;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;

    protected override void Awake()
    {
        base.Awake();
        m_tameable = GetComponent<Tameable>();
        m_consumeSearchTimer = UnityEngine.Random.Range(0f, m_consumeSearchInterval);
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }


    /// <summary>
    /// This stub handles only following, eating and wandering. The game's MonsterAI also looks for
    /// and attacks enemies.
    /// </summary>
    protected override void UpdateAI(float dt)
    {
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return;
        }
        if (UpdateConsumeItem(dt))
        {
            return;
        }
        IdleMovement(dt);
    }

    // A hungry animal looks for food every search interval and walks to it and eats it.
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || m_tameable == null || !m_tameable.IsHungry())
        {
            return false;
        }
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null)
        {
            return false;
        }
        // When it reaches the item, this stub destroys the whole dropped object. The game's
        // monster takes only one item off the stack.
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            m_tameable.ResetFeedingTimer();
            ZNetScene.instance.Destroy(m_consumeTarget.gameObject);
            m_consumeTarget = null;
        }
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = maxRange;
        foreach (ItemDrop drop in ItemDrop.GetInstances())
        {
            if (drop == null || drop.m_itemData == null || !CanConsume(drop.m_itemData))
            {
                continue;
            }
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d <= bestDist)
            {
                best = drop;
                bestDist = d;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop drop in m_consumeItems)
        {
            if (drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }
}
