// Stands in for the Unity engine's UnityEngine.Quaternion.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>
        /// A rotation of euler.z degrees around the z axis, then euler.x around the x axis, then
        /// euler.y around the y axis.
        /// </summary>
        public static Quaternion Euler(Vector3 euler)
        {
            double hx = euler.x * Math.PI / 360.0;
            double hy = euler.y * Math.PI / 360.0;
            double hz = euler.z * Math.PI / 360.0;
            double sx = Math.Sin(hx), cx = Math.Cos(hx);
            double sy = Math.Sin(hy), cy = Math.Cos(hy);
            double sz = Math.Sin(hz), cz = Math.Cos(hz);
            // qy * qx * qz
            return new Quaternion(
                (float)(cy * sx * cz + sy * cx * sz),
                (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz),
                (float)(cy * cx * cz + sy * sx * sz));
        }

        /// <summary>The angles that Euler turns back into this rotation, each in 0 to 360 degrees.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                double qx = x, qy = y, qz = z, qw = w;
                double n = qx * qx + qy * qy + qz * qz + qw * qw;
                if (n < 1E-20)
                    return Vector3.zero;
                double s = 2.0 / n;
                double r00 = 1.0 - s * (qy * qy + qz * qz);
                double r02 = s * (qx * qz + qw * qy);
                double r10 = s * (qx * qy + qw * qz);
                double r11 = 1.0 - s * (qx * qx + qz * qz);
                double r12 = s * (qy * qz - qw * qx);
                double r20 = s * (qx * qz - qw * qy);
                double r22 = 1.0 - s * (qx * qx + qy * qy);
                double ex, ey, ez;
                if (Math.Abs(r12) < 0.9999999)
                {
                    ex = Math.Asin(-r12);
                    ey = Math.Atan2(r02, r22);
                    ez = Math.Atan2(r10, r11);
                }
                else
                {
                    ex = r12 < 0 ? Math.PI / 2 : -Math.PI / 2;
                    ey = Math.Atan2(-r20, r00);
                    ez = 0.0;
                }
                return new Vector3(Positive(ex), Positive(ey), Positive(ez));
            }
            set
            {
                this = Euler(value);
            }
        }

        static float Positive(double radians)
        {
            double degrees = radians * 180.0 / Math.PI;
            if (degrees < 0)
                degrees += 360.0;
            float f = (float)degrees + 0f;
            return f >= 360f ? 0f : f;
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x2 = rotation.x * 2f, y2 = rotation.y * 2f, z2 = rotation.z * 2f;
            float xx = rotation.x * x2, yy = rotation.y * y2, zz = rotation.z * z2;
            float xy = rotation.x * y2, xz = rotation.x * z2, yz = rotation.y * z2;
            float wx = rotation.w * x2, wy = rotation.w * y2, wz = rotation.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
                (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
                (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
        }
    }
}
