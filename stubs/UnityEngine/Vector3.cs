// Stands in for the Unity engine's UnityEngine.Vector3.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Of the direction constants, only zero, one, down and forward are here; Unity's Vector3 also
    /// has up, back, left and right.
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(float x, float y)
        {
            this.x = x;
            this.y = y;
            this.z = 0f;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        [Newtonsoft.Json.JsonIgnore]
        public Vector3 normalized
        {
            get
            {
                Vector3 v = this;
                v.Normalize();
                return v;
            }
        }

        public void Normalize()
        {
            float mag = magnitude;
            if (mag > 1E-05f)
                this = this / mag;
            else
                this = zero;
        }

        /// <summary>
        /// Private here, unlike Unity's public Vector3.Dot.
        /// </summary>
        static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// Private here, unlike Unity's public Vector3.Cross.
        /// </summary>
        static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        // A unit vector at right angles to the unit vector n; for a vector in the XY plane it stays
        // in that plane.
        static Vector3 Perpendicular(Vector3 n)
        {
            Vector3 p = Cross(n, forward);
            if (p.sqrMagnitude < 1E-06f)
                p = Cross(n, new Vector3(1f, 0f, 0f));
            return p.normalized;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 toVector = target - current;
            float sqDist = toVector.sqrMagnitude;
            if (sqDist == 0f || (maxDistanceDelta >= 0f && sqDist <= maxDistanceDelta * maxDistanceDelta))
                return target;
            float dist = (float)Math.Sqrt(sqDist);
            return current + toVector / dist * maxDistanceDelta;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        /// <summary>
        /// Turns a toward b by the fraction t (clamped to 0..1) of the angle between them; the length
        /// goes linearly from a's to b's.
        /// </summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float lenA = a.magnitude;
            float lenB = b.magnitude;
            if (lenA < 1E-05f || lenB < 1E-05f)
                return Lerp(a, b, t);
            Vector3 na = a / lenA;
            Vector3 nb = b / lenB;
            float length = lenA + (lenB - lenA) * t;
            float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f);
            if (dot > 0.99999f)
                return Lerp(na, nb, t).normalized * length;
            Vector3 side = dot < -0.99999f ? Perpendicular(na) : (nb - na * dot).normalized;
            double angle = Math.Acos(dot) * t;
            return (na * (float)Math.Cos(angle) + side * (float)Math.Sin(angle)) * length;
        }

        /// <summary>
        /// Turns current toward target by at most maxRadiansDelta (a negative value turns it away,
        /// until it points opposite) and moves its length toward target's by at most maxMagnitudeDelta.
        /// </summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float lenCurrent = current.magnitude;
            float lenTarget = target.magnitude;
            if (lenCurrent < 1E-05f || lenTarget < 1E-05f)
                return MoveTowards(current, target, maxMagnitudeDelta);
            Vector3 nc = current / lenCurrent;
            Vector3 nt = target / lenTarget;
            float dot = Mathf.Clamp(Dot(nc, nt), -1f, 1f);
            float length = lenCurrent;
            if (Math.Abs(lenTarget - lenCurrent) <= maxMagnitudeDelta)
                length = lenTarget;
            else
                length = lenCurrent + Math.Sign(lenTarget - lenCurrent) * maxMagnitudeDelta;
            if (dot > 0.99999f)
                return MoveTowards(current, target, maxMagnitudeDelta);
            Vector3 side = dot < -0.99999f ? Perpendicular(nc) : (nt - nc * dot).normalized;
            double angle = Math.Acos(dot);
            double step = Math.Max(Math.Min(maxRadiansDelta, angle), angle - Math.PI);
            return (nc * (float)Math.Cos(step) + side * (float)Math.Sin(step)) * length;
        }

        /// <summary>The component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        /// <summary>The larger of each component.</summary>
        public static Vector3 Max(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(Math.Max(lhs.x, rhs.x), Math.Max(lhs.y, rhs.y), Math.Max(lhs.z, rhs.z));
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        /// <summary>True when the vectors are closer than 1e-5 to each other.</summary>
        public static bool operator ==(Vector3 lhs, Vector3 rhs)
        {
            float dx = lhs.x - rhs.x;
            float dy = lhs.y - rhs.y;
            float dz = lhs.z - rhs.z;
            return dx * dx + dy * dy + dz * dz < Mathf.kEpsilon * Mathf.kEpsilon;
        }

        public static bool operator !=(Vector3 lhs, Vector3 rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Vector3 other)
        {
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 && Equals((Vector3)other);
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }
}
