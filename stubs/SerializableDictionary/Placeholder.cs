// Stands in for the RotaryHeart SerializableDictionary library's namespace
// RotaryHeart.Lib.SerializableDictionary, which Agent/Aircraft.cs imports without using anything from it.
namespace RotaryHeart.Lib.SerializableDictionary
{
    internal static class NamespacePlaceholder
    {
    }
}
