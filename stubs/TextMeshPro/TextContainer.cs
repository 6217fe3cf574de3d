// Stands in for TextMesh Pro's TMPro.TextContainer: the box a TextMeshPro lays its text out in, with its
// margins.
using UnityEngine;

namespace TMPro
{
    public class TextContainer
    {
        public Vector4 margins { get; set; }
    }
}
