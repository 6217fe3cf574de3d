// Stands in for namespaces of the Unity engine that the game imports but takes nothing from; each
// needs one type to exist.
namespace UnityEngine.AI
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Assertions
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Networking
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Profiling
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Rendering
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceAnchor
    {
    }
}
