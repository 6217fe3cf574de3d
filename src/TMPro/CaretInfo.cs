/*
 * Pairs a character index with a CaretPosition value in one small struct.
 */
using UnityEngine;


namespace TMPro
{
    public struct CaretInfo
    {
        public int index;
        public CaretPosition position;

        public CaretInfo(int index, CaretPosition position)
        {
            this.index = index;
            this.position = position;
        }
    }
}
