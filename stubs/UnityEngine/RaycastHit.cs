// Stands in for the Unity engine's UnityEngine.RaycastHit and UnityEngine.RaycastHit2D.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>A 2D ray hit; collider is null when nothing was hit.</summary>
    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
    }
}
