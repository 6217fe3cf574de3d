// Stands in for the Unity engine's UnityEngine.Collider and MeshCollider. There is no physics: they
// take part in no query.
namespace UnityEngine
{
    public class Collider : Component
    {
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }
}
