// Stands in for the Unity engine's UnityEngine.Renderer: it holds its material, sorting and enabled
// state and reports its world bounds; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Sorting layers are known by name and by id; a name gets the next id the first time it is seen.
        private static readonly List<string> sortingLayers = new List<string> { "Default" };

        private Material m_SharedMaterial;
        private int m_SortingLayerID;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public string sortingLayerName
        {
            get { return sortingLayers[m_SortingLayerID]; }
            set {
                string name = value ?? "Default";
                int id = sortingLayers.IndexOf(name);
                if (id < 0) {
                    sortingLayers.Add(name);
                    id = sortingLayers.Count - 1;
                }
                m_SortingLayerID = id;
            }
        }

        public int sortingLayerID
        {
            get { return m_SortingLayerID; }
            set { m_SortingLayerID = value >= 0 && value < sortingLayers.Count ? value : 0; }
        }

        public Material sharedMaterial
        {
            get { return m_SharedMaterial; }
            set { m_SharedMaterial = value; }
        }

        // The renderer's own copy of its shared material, made on first use, as in the engine (a clone
        // of the renderer makes its own copy in turn). With no material, the copy is of a blank one.
        public Material material
        {
            get {
                if (m_SharedMaterial == null || !ReferenceEquals(m_SharedMaterial.owner, this)) {
                    m_SharedMaterial = m_SharedMaterial != null ? new Material(m_SharedMaterial) : new Material();
                    m_SharedMaterial.owner = this;
                }
                return m_SharedMaterial;
            }
            set { sharedMaterial = value; }
        }

        // A renderer with nothing to draw has empty bounds at its position.
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }
    }
}
