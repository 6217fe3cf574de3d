// Stands in for the Unity engine's world-space bounds of renderers and colliders: the box is worked
// out from the transform chain (position, rotation and the product of the local scales).
namespace UnityEngine
{
    internal static class WorldBox
    {
        // The product of the local scales up the parent chain, as the engine's lossy scale.
        internal static Vector3 Scale(Transform transform)
        {
            Vector3 scale = new Vector3(1f, 1f, 1f);
            for (Transform t = transform; t != null; t = t.parent) {
                Vector3 local = t.localScale;
                scale = new Vector3(scale.x * local.x, scale.y * local.y, scale.z * local.z);
            }
            return scale;
        }

        // The axis-aligned world box around a local rectangle (center and size in the transform's own
        // space, z flat), after scale, rotation and position.
        internal static Bounds Around(Transform transform, Vector2 center, Vector2 size)
        {
            Vector3 scale = Scale(transform);
            Quaternion rotation = transform.rotation;
            Vector3 position = transform.position;
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            for (int i = 0; i < 4; i++) {
                float x = center.x + ((i & 1) == 0 ? -0.5f : 0.5f) * size.x;
                float y = center.y + ((i & 2) == 0 ? -0.5f : 0.5f) * size.y;
                Vector3 corner = position + rotation * new Vector3(x * scale.x, y * scale.y, 0f);
                minX = Mathf.Min(minX, corner.x); maxX = Mathf.Max(maxX, corner.x);
                minY = Mathf.Min(minY, corner.y); maxY = Mathf.Max(maxY, corner.y);
                minZ = Mathf.Min(minZ, corner.z); maxZ = Mathf.Max(maxZ, corner.z);
            }
            return new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                              new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }
    }
}
