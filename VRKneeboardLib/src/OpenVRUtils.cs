using OpenTK;
using Valve.VR;

namespace VRKneeboardLib
{
    /// <summary>
    /// Conversions between OpenVR's row-major 3x4 pose matrices and OpenTK types.
    /// </summary>
    public static class OpenVRUtils
    {
        /// <summary>
        /// A pose: position and rotation. The rotation matrix of an HmdMatrix34_t multiplies column
        /// vectors; its last column is the position.
        /// </summary>
        public struct RigidTransform
        {
            public Vector3 Pos;
            public Quaternion Rot;

            public RigidTransform(Vector3 pos, Quaternion rot)
            {
                Pos = pos;
                Rot = rot;
            }

            public RigidTransform(HmdMatrix34_t m)
            {
                Pos = new Vector3(m.m3, m.m7, m.m11);
                float trace = m.m0 + m.m5 + m.m10;
                float x, y, z, w;
                if (trace > 0)
                {
                    float s = (float)System.Math.Sqrt(trace + 1.0) * 2;
                    w = 0.25f * s;
                    x = (m.m9 - m.m6) / s;
                    y = (m.m2 - m.m8) / s;
                    z = (m.m4 - m.m1) / s;
                }
                else if (m.m0 > m.m5 && m.m0 > m.m10)
                {
                    float s = (float)System.Math.Sqrt(1.0 + m.m0 - m.m5 - m.m10) * 2;
                    w = (m.m9 - m.m6) / s;
                    x = 0.25f * s;
                    y = (m.m1 + m.m4) / s;
                    z = (m.m2 + m.m8) / s;
                }
                else if (m.m5 > m.m10)
                {
                    float s = (float)System.Math.Sqrt(1.0 + m.m5 - m.m0 - m.m10) * 2;
                    w = (m.m2 - m.m8) / s;
                    x = (m.m1 + m.m4) / s;
                    y = 0.25f * s;
                    z = (m.m6 + m.m9) / s;
                }
                else
                {
                    float s = (float)System.Math.Sqrt(1.0 + m.m10 - m.m0 - m.m5) * 2;
                    w = (m.m4 - m.m1) / s;
                    x = (m.m2 + m.m8) / s;
                    y = (m.m6 + m.m9) / s;
                    z = 0.25f * s;
                }
                Rot = new Quaternion(x, y, z, w);
            }

            /// <summary>
            /// Writes the rotation block transposed (the row-vector layout): SteamVR, which reads
            /// the matrix as above, receives the inverse of Rot. OpenVROverlay passes the inverted
            /// rotation, so SteamVR gets the kneeboard's Rotation.
            /// </summary>
            public HmdMatrix34_t ToHmdMatrix34()
            {
                Quaternion q = Rot.Normalized();
                float x = q.X, y = q.Y, z = q.Z, w = q.W;
                HmdMatrix34_t m = new HmdMatrix34_t();
                m.m0 = 1 - 2 * (y * y + z * z);
                m.m1 = 2 * (x * y + z * w);
                m.m2 = 2 * (x * z - y * w);
                m.m3 = Pos.X;
                m.m4 = 2 * (x * y - z * w);
                m.m5 = 1 - 2 * (x * x + z * z);
                m.m6 = 2 * (y * z + x * w);
                m.m7 = Pos.Y;
                m.m8 = 2 * (x * z + y * w);
                m.m9 = 2 * (y * z - x * w);
                m.m10 = 1 - 2 * (x * x + y * y);
                m.m11 = Pos.Z;
                return m;
            }
        }

        /// <summary>
        /// The same rows as a Matrix3x4: Column0..2 are the device's X, Y, Z axes, Column3 its position.
        /// </summary>
        public static Matrix3x4 ToGLMatrix(HmdMatrix34_t m)
        {
            return new Matrix3x4(
                new Vector4(m.m0, m.m1, m.m2, m.m3),
                new Vector4(m.m4, m.m5, m.m6, m.m7),
                new Vector4(m.m8, m.m9, m.m10, m.m11));
        }
    }
}
