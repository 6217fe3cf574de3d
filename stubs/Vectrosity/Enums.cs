// Stands in for Vectrosity's LineType and EndCap enums.
namespace Vectrosity
{
    // Discrete lines take their points in pairs, one pair a segment; continuous lines join each point to
    // the next.
    public enum LineType
    {
        Continuous,
        Discrete,
    }

    public enum EndCap
    {
        Front,
        Both,
        Mirror,
        Back,
        None,
    }
}
