// Stand-in for UnityEngine.Rect, UnityEngine.Bounds and UnityEngine.Random (backed by System.Random).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size)
        {
            x = position.x;
            y = position.y;
            width = size.x;
            height = size.y;
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public Vector2 size => new Vector2(width, height);

        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => this == other;

        public override bool Equals(object other) => other is Rect r && Equals(r);

        public override int GetHashCode() => HashCode.Combine(x, y, width, height);

        public override string ToString()
        {
            IFormatProvider f = CultureInfo.InvariantCulture.NumberFormat;
            return "(x:" + x.ToString("F2", f) + ", y:" + y.ToString("F2", f) + ", width:" + width.ToString("F2", f)
                + ", height:" + height.ToString("F2", f) + ")";
        }
    }

    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        /// <summary>The axis-aligned box around this one carried by <paramref name="m"/>.</summary>
        internal Bounds Transformed(Matrix4x4 m)
        {
            Vector3 e = extents;
            var ext = new Vector3(
                Math.Abs(m.m00 * e.x) + Math.Abs(m.m01 * e.y) + Math.Abs(m.m02 * e.z),
                Math.Abs(m.m10 * e.x) + Math.Abs(m.m11 * e.y) + Math.Abs(m.m12 * e.z),
                Math.Abs(m.m20 * e.x) + Math.Abs(m.m21 * e.y) + Math.Abs(m.m22 * e.z));
            return new Bounds(m.MultiplyPoint3x4(center), ext * 2f);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public void Expand(float amount)
        {
            amount *= 0.5f;
            extents += new Vector3(amount, amount, amount);
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        public bool Intersects(Bounds other)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            Vector3 olo = other.min;
            Vector3 ohi = other.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }

        public bool Equals(Bounds other) => center.Equals(other.center) && extents.Equals(other.extents);

        public override bool Equals(object other) => other is Bounds b && Equals(b);

        public override int GetHashCode() => HashCode.Combine(center, extents);

        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    // UnityEngine.Random: one shared generator for the main thread.
    public static class Random
    {
        /// <summary>
        /// An unseeded System.Random, so the values differ from Unity's generator, and this stub
        /// has no way to set a seed as Unity's Random.InitState does.
        /// </summary>
        static readonly System.Random generator = new System.Random();
        static readonly object gate = new object();

        // Uniform in [0, 1], both ends included.
        public static float value
        {
            get
            {
                lock (gate) return generator.Next(0x1000001) / (float)0x1000000;
            }
        }

        // min inclusive, max exclusive; min when they are equal; (max, min] when max < min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            lock (gate)
            {
                if (minInclusive < maxExclusive) return (int)(minInclusive + (long)(generator.NextDouble() * ((long)maxExclusive - minInclusive)));
                return (int)(minInclusive - (long)(generator.NextDouble() * ((long)minInclusive - maxExclusive)));
            }
        }

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
