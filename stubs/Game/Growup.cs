// Stand-in for the game's Growup (a young animal turns into its grown prefab once old enough;
// what the parts call).
using UnityEngine;

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    private BaseAI m_baseAI;
    private ZNetView m_nview;

    private void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(10f, 15f), 10f);
    }

    private void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds > m_growTime)
        {
            Character me = GetComponent<Character>();
            GameObject go = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character grown = go.GetComponent<Character>();
            // Here the level is copied only when tame state is inherited; in the game the grown
            // animal takes the young one's level whenever both have a Character.
            if (m_inheritTame && me != null && grown != null)
            {
                grown.SetTamed(me.IsTamed());
                grown.SetLevel(me.GetLevel());
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
