// Stands in for the Unity engine's UnityEngine.Physics and Physics2D. There is no physics scene: a
// 3D ray finds the nearest mesh collider whose world box it crosses, 2D rays find nothing, and an
// area overlap finds the colliders whose boxes it touches.
namespace UnityEngine
{
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            float nearest = maxDistance;
            foreach (MeshCollider c in Object.FindObjectsOfType<MeshCollider>()) {
                if (c.sharedMesh == null || c.sharedMesh.vertexCount == 0 || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 at = c.transform.position, min = c.sharedMesh.bounds.min + at, max = c.sharedMesh.bounds.max + at;
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
                float enter = 0f, exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++) {
                    if (d[axis] == 0f) {
                        if (o[axis] < lo[axis] || o[axis] > hi[axis]) exit = -1f;
                        continue;
                    }
                    float t0 = (lo[axis] - o[axis]) / d[axis], t1 = (hi[axis] - o[axis]) / d[axis];
                    enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                    exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                }
                if (enter > exit || enter > nearest) continue;
                nearest = enter;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * enter, collider = c };
            }
            return hitInfo.collider != null;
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
