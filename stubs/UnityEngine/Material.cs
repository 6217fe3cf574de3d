// Stands in for the Unity engine's UnityEngine.Material: it holds its shader, colours and main texture;
// nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private const string mainColorName = "_Color";

        private readonly Shader m_Shader;
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        // The renderer this material was copied for by Renderer.material.
        internal Renderer owner;

        // A blank material, as art that is not shipped.
        internal Material() : this((Shader)null)
        {
        }

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Color color
        {
            get {
                Color value;
                return m_Colors.TryGetValue(mainColorName, out value) ? value : Color.white;
            }
            set { m_Colors[mainColorName] = value; }
        }

        public Texture mainTexture { get; set; }

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }
    }
}
