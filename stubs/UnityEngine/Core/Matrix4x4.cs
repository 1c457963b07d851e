// Stand-in for Unity's UnityEngine (not the real engine): 4x4 matrix; only the identity is asked for, so only its diagonal is held.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m11, m22, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
    }
}
