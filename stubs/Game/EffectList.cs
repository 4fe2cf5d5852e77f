// Stand-in for the game's EffectList and ZSyncAnimation (what the parts call): an effect list
// instantiates its enabled prefabs; the synced animation passes triggers on and remembers them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnedFrom = default(ZDOID))
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && variant != e.m_variant))
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            if (e.m_scale)
            {
                go.transform.localScale = e.m_prefab.transform.localScale * scale;
            }
            made.Add(go);
        }
        return made.ToArray();
    }

}

public partial class ZSyncAnimation : MonoBehaviour
{
    private readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }

    // The triggers set so far, oldest first (what the animator would have played).
    public List<string> GetTriggers()
    {
        return m_triggers;
    }
}
