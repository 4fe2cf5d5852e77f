// Stand-in for UnityEngine's Physics.OverlapSphere (what 005 calls): the colliders of the scene
// whose bounds reach into the sphere.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static partial class Physics
    {
        public const int AllLayers = -1;

        // Enabled colliders of active objects on the mask's layers; triggers are left out only
        // with Ignore.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            foreach (Collider c in LiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.bounds.SqrDistance(position) <= radius * radius) hits.Add(c);
            }
            return hits.ToArray();
        }
    }
}
