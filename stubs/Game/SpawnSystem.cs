// Stand-in for the game's SpawnSystem (what the parts call: counting a prefab's instances in range).
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    // Creatures are counted among the live AIs; other prefabs (eggs) among the networked objects.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string cloneName = prefab.name + "(Clone)";
        int n = 0;
        if (prefab.GetComponent<BaseAI>() != null)
        {
            foreach (BaseAI ai in BaseAI.GetAllInstances())
            {
                if (ai == null || ai.gameObject.name != cloneName || (maxRange > 0f && Vector3.Distance(center, ai.transform.position) > maxRange))
                {
                    continue;
                }
                // The stand-in world has no event creatures.
                if (eventCreaturesOnly)
                {
                    continue;
                }
                if (procreationOnly)
                {
                    Procreation p = ai.GetComponent<Procreation>();
                    if (p != null && !p.ReadyForProcreation())
                    {
                        continue;
                    }
                }
                n++;
            }
            return n;
        }
        foreach (ZNetView nview in Object.FindObjectsOfType<ZNetView>())
        {
            if (nview.gameObject.name.StartsWith(cloneName) && (maxRange <= 0f || Vector3.Distance(center, nview.transform.position) <= maxRange))
            {
                n++;
            }
        }
        return n;
    }
}
