// Stands in for the Unity engine's UnityEngine.Rigidbody2D. There is no physics step: the body's
// position is its transform's.
namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }

        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }
    }
}
