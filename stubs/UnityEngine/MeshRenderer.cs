// Stands in for the Unity engine's UnityEngine.MeshRenderer and MeshFilter: the filter holds its mesh;
// nothing is drawn.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh mesh
        {
            get {
                if (m_Mesh == null) {
                    m_Mesh = new Mesh();
                }
                return m_Mesh;
            }
            set { m_Mesh = value; }
        }
    }
}
