// Stands in for the TextMesh Pro (TMPro) enums that the game and src/TMPro name.
using System;

namespace TMPro
{
    public enum CaretPosition
    {
        None,
        Left,
        Right,
    }

    public enum Compute_DistanceTransform_EventTypes
    {
        Processing,
        Completed,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
        Midline,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Truncate,
    }
}
