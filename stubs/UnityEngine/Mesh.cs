// Stands in for the Unity engine's UnityEngine.Mesh: it holds its vertices, texture coordinates, colours
// and triangles. Like the engine, the array properties hand out and take in copies.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private int[][] m_Triangles = { new int[0] };

        public Mesh()
        {
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                Vector3 lo = m_Vertices.Length > 0 ? m_Vertices[0] : Vector3.zero, hi = lo;
                foreach (Vector3 v in m_Vertices) {
                    lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                    hi = Vector3.Max(hi, v);
                }
                bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        // The box around the vertices, recalculated when they are set, as the engine does.
        public Bounds bounds { get; private set; }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UV.Clone(); }
            // The uv array is kept at any length here. The engine logs an error and rejects a uv
            // array whose length differs from the vertex count.
            set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            // Colour arrays of any length are kept too, where the engine rejects one that does not
            // match the vertex count.
            set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public int subMeshCount
        {
            get { return m_Triangles.Length; }
            set { System.Array.Resize(ref m_Triangles, Mathf.Max(1, value)); FillEmptySubMeshes(); }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only the first texture coordinate channel is kept; the others are not drawn either.
            if (channel == 0) {
                m_UV = uvs.ToArray();
            }
        }

        public void SetColors(List<Color> inColors)
        {
            m_Colors = inColors.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_Triangles.Length) {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            // The indices are stored unchecked here. The engine logs an error and rejects
            // triangles that refer past the last vertex.
            m_Triangles[submesh] = triangles.ToArray();
        }

        // Each vertex gets the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            Vector3[] normals = new Vector3[m_Vertices.Length];
            foreach (int[] triangles in m_Triangles) {
                for (int i = 0; i + 2 < triangles.Length; i += 3) {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    if (a >= normals.Length || b >= normals.Length || c >= normals.Length) {
                        continue;
                    }
                    Vector3 u = m_Vertices[b] - m_Vertices[a], v = m_Vertices[c] - m_Vertices[a];
                    Vector3 normal = new Vector3(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x);
                    normals[a] += normal;
                    normals[b] += normal;
                    normals[c] += normal;
                }
            }
            for (int i = 0; i < normals.Length; i++) {
                normals[i] = normals[i].normalized;
            }
            m_Normals = normals;
        }

        private void FillEmptySubMeshes()
        {
            for (int i = 0; i < m_Triangles.Length; i++) {
                if (m_Triangles[i] == null) {
                    m_Triangles[i] = new int[0];
                }
            }
        }
    }
}
