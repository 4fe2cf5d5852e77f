// Stand-in for Unity's physics queries (what the parts call): Collider, BoxCollider,
// SphereCollider, RaycastHit, LayerMask with the game's layer names, and Physics.Raycast, which
// tests the rays against the axis-aligned bounds of the enabled colliders in the scene.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        public bool enabled = true;
        public bool isTrigger;

        public Collider()
        {
            s_all.Add(this);
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        /// <summary>
        /// The radius ignores the transform's scale here, unlike Unity, which scales it by the
        /// largest axis of lossyScale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (radius * 2f));
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial struct LayerMask
    {
        // Unity's built-in layers and the game's own, by index.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(s_names, layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            var ray = new Ray(origin, direction);
            bool found = false;
            foreach (Collider c in LiveColliders())
            {
                // Triggers are always skipped here, unlike Unity, where raycasts hit triggers by
                // default.
                if (c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.bounds.IntersectRay(ray, out float d) || d > maxDistance) continue;
                if (found && d >= hitInfo.distance) continue;
                found = true;
                // The normal is always the reversed ray direction, unlike Unity, which reports the
                // normal of the surface that was hit.
                hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = -ray.direction };
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
            => Raycast(origin, direction, out _, maxDistance, layerMask);

        // The enabled colliders on active objects that are still alive.
        private static IEnumerable<Collider> LiveColliders()
        {
            Collider.s_all.RemoveAll(c => !c);
            foreach (Collider c in Collider.s_all.ToArray())
            {
                if (c && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy) yield return c;
            }
        }
    }
}
