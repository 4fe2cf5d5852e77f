// Stand-in for Unity's Camera (what 003 reads: the main camera, its clip planes, field of view
// and pixel size), Plane and GeometryUtility (frustum planes and the box test, real maths).
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClip = 0.3f;
        [SerializeField] private float m_FarClip = 1000f;

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClip; set => m_NearClip = value; }
        public float farClipPlane { get => m_FarClip; set => m_FarClip = value; }
        /// <summary>
        /// Always gives the screen's size, unlike Unity, which gives the size of the camera's own
        /// viewport rect; the two differ when that rect does not cover the whole screen.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }

    public partial struct Plane
    {
        private Vector3 m_normal;
        private float m_distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_normal = inNormal.normalized;
            m_distance = -Vector3.Dot(m_normal, inPoint);
        }

        public Plane(Vector3 inNormal, float d)
        {
            m_normal = inNormal.normalized;
            m_distance = d;
        }

        public Vector3 normal { get => m_normal; set => m_normal = value; }
        public float distance { get => m_distance; set => m_distance = value; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(m_normal, point) + m_distance;
    }

    public static partial class GeometryUtility
    {
        /// <summary>The six planes of the camera's view (left, right, bottom, top, near, far), normals inwards.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            // Always builds a perspective frustum from fieldOfView, unlike Unity, which also
            // handles orthographic cameras, whose side planes are parallel; this stub has no
            // orthographic mode.
            Transform t = camera.transform;
            Vector3 p = t.position;
            Quaternion q = t.rotation;
            float v = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float h = Mathf.Atan(Mathf.Tan(v) * camera.aspect);
            Vector3 forward = q * Vector3.forward;
            return new[]
            {
                new Plane(q * new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)), p),
                new Plane(q * new Vector3(-Mathf.Cos(h), 0f, Mathf.Sin(h)), p),
                new Plane(q * new Vector3(0f, Mathf.Cos(v), Mathf.Sin(v)), p),
                new Plane(q * new Vector3(0f, -Mathf.Cos(v), Mathf.Sin(v)), p),
                new Plane(forward, p + forward * camera.nearClipPlane),
                new Plane(-forward, p + forward * camera.farClipPlane),
            };
        }

        /// <summary>True when the box is inside or crosses every plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane pl in planes)
            {
                Vector3 n = pl.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (pl.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
