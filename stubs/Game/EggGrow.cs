// Stand-in for the game's EggGrow (a single egg lying in the world hatches after its grow time;
// what the parts call).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_updateInterval = 5f;

    private ItemDrop m_item;
    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    private void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (!CanGrow())
        {
            zdo.Set(ZDOVars.s_growStart, 0L);
            return;
        }
        long now = ZNet.instance.GetTime().Ticks;
        long start = zdo.GetLong(ZDOVars.s_growStart, 0L);
        if (start == 0L)
        {
            zdo.Set(ZDOVars.s_growStart, now);
            return;
        }
        if ((now - start) / 1E7 > m_growTime)
        {
            GameObject go = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character c = go.GetComponent<Character>();
            if (c != null)
            {
                c.SetTamed(m_tamed);
                c.SetLevel(m_item.m_itemData.m_quality);
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // Only a single egg (not a stack) grows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanGrow()
    {
        // The stack size is the only test in this stub. The game's egg also needs heat nearby and
        // a roof over it before it grows.
        return m_item.m_itemData.m_stack <= 1;
    }

    public string GetHoverText()
    {
        string text = m_item.m_itemData.m_shared.m_name;
        if (m_item.m_itemData.m_stack > 1)
        {
            return text + "\n$item_chicken_egg_stacked";
        }
        return text + (CanGrow() ? "\n$item_chicken_egg_warm" : "\n$item_chicken_egg_cold");
    }
}
