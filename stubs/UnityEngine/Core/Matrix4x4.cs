// Stand-in for UnityEngine.Matrix4x4: column-major 4x4 (mRC = row R, column C) with TRS and a general inverse.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => m00,
                1 => m10,
                2 => m20,
                3 => m30,
                4 => m01,
                5 => m11,
                6 => m21,
                7 => m31,
                8 => m02,
                9 => m12,
                10 => m22,
                11 => m32,
                12 => m03,
                13 => m13,
                14 => m23,
                15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        // Translation * Rotation * Scale: the columns are the rotated, scaled axes and the position.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            Matrix4x4 m;
            m.m00 = (1f - 2f * (yy + zz)) * s.x;
            m.m10 = 2f * (xy + wz) * s.x;
            m.m20 = 2f * (xz - wy) * s.x;
            m.m30 = 0f;
            m.m01 = 2f * (xy - wz) * s.y;
            m.m11 = (1f - 2f * (xx + zz)) * s.y;
            m.m21 = 2f * (yz + wx) * s.y;
            m.m31 = 0f;
            m.m02 = 2f * (xz + wy) * s.z;
            m.m12 = 2f * (yz - wx) * s.z;
            m.m22 = (1f - 2f * (xx + yy)) * s.z;
            m.m32 = 0f;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        public Matrix4x4 inverse => Inverse(this);

        // General inverse by cofactors; a singular matrix gives the zero matrix.
        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            m.Cofactors(out double[] inv, out double det);
            if (det == 0.0 || double.IsNaN(det)) return zero;
            double f = 1.0 / det;
            Matrix4x4 r = default;
            for (int i = 0; i < 16; i++) r[i] = (float)(inv[i] * f);
            return r;
        }

        // Adjugate (transposed cofactors) in this[i] order, and the determinant.
        void Cofactors(out double[] inv, out double det)
        {
            double[] a = new double[16];
            for (int i = 0; i < 16; i++) a[i] = this[i];
            // a[row + 4 * col]; write A(r, c) for readability.
            double A(int r, int c) => a[r + 4 * c];
            double s0 = A(0, 0) * A(1, 1) - A(1, 0) * A(0, 1);
            double s1 = A(0, 0) * A(1, 2) - A(1, 0) * A(0, 2);
            double s2 = A(0, 0) * A(1, 3) - A(1, 0) * A(0, 3);
            double s3 = A(0, 1) * A(1, 2) - A(1, 1) * A(0, 2);
            double s4 = A(0, 1) * A(1, 3) - A(1, 1) * A(0, 3);
            double s5 = A(0, 2) * A(1, 3) - A(1, 2) * A(0, 3);
            double c5 = A(2, 2) * A(3, 3) - A(3, 2) * A(2, 3);
            double c4 = A(2, 1) * A(3, 3) - A(3, 1) * A(2, 3);
            double c3 = A(2, 1) * A(3, 2) - A(3, 1) * A(2, 2);
            double c2 = A(2, 0) * A(3, 3) - A(3, 0) * A(2, 3);
            double c1 = A(2, 0) * A(3, 2) - A(3, 0) * A(2, 2);
            double c0 = A(2, 0) * A(3, 1) - A(3, 0) * A(2, 1);
            det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
            double[] r = new double[16];
            void Set(int row, int col, double v) => r[row + 4 * col] = v;
            Set(0, 0, A(1, 1) * c5 - A(1, 2) * c4 + A(1, 3) * c3);
            Set(0, 1, -A(0, 1) * c5 + A(0, 2) * c4 - A(0, 3) * c3);
            Set(0, 2, A(3, 1) * s5 - A(3, 2) * s4 + A(3, 3) * s3);
            Set(0, 3, -A(2, 1) * s5 + A(2, 2) * s4 - A(2, 3) * s3);
            Set(1, 0, -A(1, 0) * c5 + A(1, 2) * c2 - A(1, 3) * c1);
            Set(1, 1, A(0, 0) * c5 - A(0, 2) * c2 + A(0, 3) * c1);
            Set(1, 2, -A(3, 0) * s5 + A(3, 2) * s2 - A(3, 3) * s1);
            Set(1, 3, A(2, 0) * s5 - A(2, 2) * s2 + A(2, 3) * s1);
            Set(2, 0, A(1, 0) * c4 - A(1, 1) * c2 + A(1, 3) * c0);
            Set(2, 1, -A(0, 0) * c4 + A(0, 1) * c2 - A(0, 3) * c0);
            Set(2, 2, A(3, 0) * s4 - A(3, 1) * s2 + A(3, 3) * s0);
            Set(2, 3, -A(2, 0) * s4 + A(2, 1) * s2 - A(2, 3) * s0);
            Set(3, 0, -A(1, 0) * c3 + A(1, 1) * c1 - A(1, 2) * c0);
            Set(3, 1, A(0, 0) * c3 - A(0, 1) * c1 + A(0, 2) * c0);
            Set(3, 2, -A(3, 0) * s3 + A(3, 1) * s1 - A(3, 2) * s0);
            Set(3, 3, A(2, 0) * s3 - A(2, 1) * s1 + A(2, 2) * s0);
            inv = r;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = default;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
                }
            }
            return r;
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (this[i] != other[i]) return false;
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));

        public override string ToString() => ToString(null, null);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            var text = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (c > 0) text.Append('\t');
                    text.Append(this[r, c].ToString(format, formatProvider));
                }
                text.Append('\n');
            }
            return text.ToString();
        }
    }
}
