/*
 * Holds fixed numeric limit constants and a tolerant float comparison.
 */
using UnityEngine;


namespace TMPro
{
    public static class TMP_Math
    {
        public const int INT_MAX = 2147483647;
        public const int INT_MIN = -2147483647;
        public const float FLOAT_MAX = 32768f;
        public const float FLOAT_MIN = -32768f;


        public static bool Approximately(float a, float b)
        {
            // True when a lies strictly within 0.0001 of b, e.g. 1.00005 against 1 is true, 1.0002
            // is not.
            return b - 0.0001f < a && a < b + 0.0001f; 
        }
    }
}
