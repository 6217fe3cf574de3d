// Stands in for the Unity engine's UnityEngine.Physics and Physics2D. There is no physics scene:
// raycasts find nothing; an area overlap finds the colliders whose boxes it touches.
namespace UnityEngine
{
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return default(RaycastHit2D);
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return new RaycastHit2D[0];
        }

        // The enabled colliders of active objects on the mask's layers whose world box overlaps the
        // rectangle with corners pointA and pointB.
        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask)
        {
            Vector2 min = new Vector2(Mathf.Min(pointA.x, pointB.x), Mathf.Min(pointA.y, pointB.y));
            Vector2 max = new Vector2(Mathf.Max(pointA.x, pointB.x), Mathf.Max(pointA.y, pointB.y));
            return System.Array.FindAll(Object.FindObjectsOfType<Collider2D>(), c => {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
                Bounds b = c.bounds;
                return b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y;
            });
        }
    }
}
