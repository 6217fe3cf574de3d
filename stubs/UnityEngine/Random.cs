// Stands in for the Unity engine's UnityEngine.Random.
using System;

namespace UnityEngine
{
    /// <summary>
    /// One global xorshift128 stream. It starts from a seed taken from the clock; InitState makes it
    /// repeatable, and state saves and restores it.
    /// </summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        static State current = Seeded(Environment.TickCount);

        static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        public static State state
        {
            get { return current; }
            set { current = value; }
        }

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value
        {
            get { return (Next() & 0x7FFFFFu) / 8388607f; }
        }

        /// <summary>A number from min to max, both included.</summary>
        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }

        /// <summary>
        /// A whole number from min (included) to max (excluded); min when they are equal. When max is
        /// below min the result lies in (max, min].
        /// </summary>
        public static int Range(int min, int max)
        {
            if (min < max)
                return (int)(min + Next() % (uint)((long)max - min));
            if (min > max)
                return (int)(min - Next() % (uint)((long)min - max));
            return min;
        }

        /// <summary>A point spread evenly over the disc of radius 1.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                double radius = Math.Sqrt(value);
                double angle = value * 2.0 * Math.PI;
                return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
            }
        }

        /// <summary>An opaque colour of random hue, saturation and brightness.</summary>
        public static Color ColorHSV()
        {
            float h = value, s = value, v = value;
            float sector = (h >= 1f ? 0f : h) * 6f;
            int i = (int)sector;
            float f = sector - i;
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (i)
            {
                case 0: return new Color(v, t, p, 1f);
                case 1: return new Color(q, v, p, 1f);
                case 2: return new Color(p, v, t, 1f);
                case 3: return new Color(p, q, v, 1f);
                case 4: return new Color(t, p, v, 1f);
                default: return new Color(v, p, q, 1f);
            }
        }
    }
}
