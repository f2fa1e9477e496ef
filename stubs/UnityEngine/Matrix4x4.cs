// Stand-in for the Unity engine: 4x4 transform matrices (UnityEngine.Matrix4x4), fields named m<row><column>.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Stores the elements row by row as m&lt;row&gt;&lt;column&gt;, and Get reads them by the
    /// index row*4+column for multiplication, inversion, equality, hashing and printing. TRS builds
    /// the rotation from the quaternion's doubled components, scales each column by the matching
    /// component of s, and puts the position in the last column. The inverse works in doubles and
    /// converts the result back to float through From.
    /// </summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x * 2, y = q.y * 2, z = q.z * 2;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z;
            float xy = q.x * y, xz = q.x * z, yz = q.y * z;
            float wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return new Matrix4x4
            {
                m00 = (1 - (yy + zz)) * s.x, m01 = (xy - wz) * s.y, m02 = (xz + wy) * s.z, m03 = pos.x,
                m10 = (xy + wz) * s.x, m11 = (1 - (xx + zz)) * s.y, m12 = (yz - wx) * s.z, m13 = pos.y,
                m20 = (xz - wy) * s.x, m21 = (yz + wx) * s.y, m22 = (1 - (xx + yy)) * s.z, m23 = pos.z,
                m33 = 1
            };
        }

        float Get(int row, int column)
        {
            switch (row * 4 + column)
            {
                case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
            }
        }

        static Matrix4x4 From(double[] v) => new Matrix4x4
        {
            m00 = (float)v[0], m01 = (float)v[1], m02 = (float)v[2], m03 = (float)v[3],
            m10 = (float)v[4], m11 = (float)v[5], m12 = (float)v[6], m13 = (float)v[7],
            m20 = (float)v[8], m21 = (float)v[9], m22 = (float)v[10], m23 = (float)v[11],
            m30 = (float)v[12], m31 = (float)v[13], m32 = (float)v[14], m33 = (float)v[15]
        };

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives the zero matrix, as Unity.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 4];
                var inv = new double[16];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                    {
                        a[r, c] = Get(r, c);
                        inv[r * 4 + c] = r == c ? 1 : 0;
                    }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                    if (Math.Abs(a[pivot, col]) < 1e-12) return default;
                    if (pivot != col)
                        for (int c = 0; c < 4; c++)
                        {
                            (a[pivot, c], a[col, c]) = (a[col, c], a[pivot, c]);
                            (inv[pivot * 4 + c], inv[col * 4 + c]) = (inv[col * 4 + c], inv[pivot * 4 + c]);
                        }
                    double p = a[col, col];
                    for (int c = 0; c < 4; c++) { a[col, c] /= p; inv[col * 4 + c] /= p; }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col) continue;
                        double f = a[r, col];
                        if (f == 0) continue;
                        for (int c = 0; c < 4; c++) { a[r, c] -= f * a[col, c]; inv[r * 4 + c] -= f * inv[col * 4 + c]; }
                    }
                }
                return From(inv);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var v = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    v[r * 4 + c] = a.Get(r, 0) * b.Get(0, c) + a.Get(r, 1) * b.Get(1, c) + a.Get(r, 2) * b.Get(2, c) + a.Get(r, 3) * b.Get(3, c);
            return From(v);
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
                if (!Get(i / 4, i % 4).Equals(other.Get(i / 4, i % 4))) return false;
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int i = 0; i < 16; i++) h.Add(Get(i / 4, i % 4));
            return h.ToHashCode();
        }

        public override string ToString()
        {
            var s = "";
            for (int r = 0; r < 4; r++)
                s += string.Format(CultureInfo.InvariantCulture, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", Get(r, 0), Get(r, 1), Get(r, 2), Get(r, 3));
            return s;
        }
    }
}
