// Stands in for the Unity engine's UnityEngine.Collider2D and BoxCollider2D. There is no physics: they
// hold their shape and report their world bounds, and no query finds them.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        public virtual Bounds bounds
        {
            get { return WorldBox.Around(transform, offset, Vector2.zero); }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        public override Bounds bounds
        {
            get { return WorldBox.Around(transform, offset, size); }
        }
    }
}
