// Stands in for the Unity engine's UnityEngine.Camera: an orthographic camera looking along +z from its
// transform's position, whose view fills the Screen. It renders nothing; onPostRender is called once a
// frame by the frame loop, as after a real render.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPostRender;

        private const float nearClipPlane = 0.3f;
        private static Camera m_Main;

        public float orthographicSize { get; set; } = 5f;

        // The first enabled camera on an active object tagged "MainCamera". The last one found is kept
        // while it still qualifies, so the search runs only when it stops doing so.
        public static Camera main
        {
            get {
                if (IsMain(m_Main)) {
                    return m_Main;
                }
                m_Main = null;
                foreach (Camera camera in FindObjectsOfType<Camera>()) {
                    if (IsMain(camera)) {
                        m_Main = camera;
                        break;
                    }
                }
                return m_Main;
            }
        }

        private static bool IsMain(Camera camera)
        {
            return camera != null && camera.enabled && camera.gameObject.activeInHierarchy && camera.gameObject.tag == "MainCamera";
        }

        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        // World units per screen pixel: the view is 2 * orthographicSize units high.
        private float UnitsPerPixel
        {
            get { return 2f * orthographicSize / pixelHeight; }
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            float unit = UnitsPerPixel;
            return new Vector3(eye.x + (position.x - pixelWidth * 0.5f) * unit,
                               eye.y + (position.y - pixelHeight * 0.5f) * unit,
                               eye.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            float unit = UnitsPerPixel;
            return new Vector3((position.x - eye.x) / unit + pixelWidth * 0.5f,
                               (position.y - eye.y) / unit + pixelHeight * 0.5f,
                               position.z - eye.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 screen = WorldToScreenPoint(position);
            return new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane)), new Vector3(0f, 0f, 1f));
        }

        // Called by the frame loop at the end of each frame, where the engine would have rendered.
        internal static void PostRender()
        {
            Camera camera = main;
            if (camera != null && onPostRender != null) {
                onPostRender(camera);
            }
        }
    }
}
