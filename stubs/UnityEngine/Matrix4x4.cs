// Stand-in for Unity's Matrix4x4 (what 002 calls) and the transform's matrices between its own
// space and the world.
namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>The affine map that takes the origin and the unit axes where map takes them.</summary>
        internal static Matrix4x4 Affine(System.Func<Vector3, Vector3> map)
        {
            Vector3 o = map(Vector3.zero);
            Vector4 Col(Vector3 v) { Vector3 d = map(v) - o; return new Vector4(d.x, d.y, d.z, 0f); }
            return new Matrix4x4(Col(Vector3.right), Col(Vector3.up), Col(Vector3.forward), new Vector4(o.x, o.y, o.z, 1f));
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => Matrix4x4.Affine(TransformPoint);
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Affine(InverseTransformPoint);
    }
}
