// Stand-in for the game's BaseAI (a creature's AI: idle wandering, following, moving one step at a
// time; what the parts call).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected ZSyncAnimation m_animator;
    private bool m_alerted;
    private Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;
    private Vector3 m_moveDir;
    private bool m_run;

    public static List<BaseAI> GetAllInstances()
    {
        return s_instances;
    }

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        }
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }
        UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
        IdleMovement(dt);
    }

    // Wanders to a random point around where it spawned, picking a new one every interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer >= m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0f, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f)
        {
            StopMoving();
        }
        else
        {
            MoveTo(dt, go.transform.position, 0f, run);
        }
    }

    // One step towards point; true once within dist of it (horizontally).
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        float left = d.magnitude - Mathf.Max(dist, 0.05f);
        if (left <= 0f)
        {
            StopMoving();
            return true;
        }
        m_moveDir = d.normalized;
        m_run = run;
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : 2f;
        // The step moves the transform itself, by at most the distance left. The game's AI instead
        // sets the character's move direction and lets the character's own movement carry it.
        transform.position += m_moveDir * Mathf.Min(speed * dt, left);
        return false;
    }

    private void StopMoving()
    {
        m_moveDir = Vector3.zero;
        m_run = false;
    }

    /// <summary>
    /// Nothing here ever sets m_alerted, so this always returns false. In the game, the AI becomes
    /// alerted by targets it notices.
    /// </summary>
    public bool IsAlerted()
    {
        return m_alerted;
    }


    public TimeSpan GetTimeSinceSpawned()
    {
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        return ZNet.instance.GetTime() - new DateTime(ticks);
    }
}
