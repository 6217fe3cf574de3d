// Stands in for TextMesh Pro's TMPro.TMP_Compatibility: the anchor positions of older TextMesh Pro
// versions, kept for the TextMeshPro.anchor property.
namespace TMPro
{
    public static class TMP_Compatibility
    {
        public enum AnchorPositions
        {
            TopLeft,
            Top,
            TopRight,
            Left,
            Center,
            Right,
            BottomLeft,
            Bottom,
            BottomRight,
            BaseLine,
            None,
        }
    }
}
