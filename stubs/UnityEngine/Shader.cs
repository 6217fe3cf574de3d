// Stands in for the Unity engine's UnityEngine.Shader: Find gives the shader of that name; nothing is
// compiled or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        internal Shader()
        {
        }

        public static Shader Find(string name)
        {
            Shader shader;
            if (!shaders.TryGetValue(name, out shader)) {
                shader = new Shader();
                shader.name = name;
                shaders[name] = shader;
            }
            return shader;
        }
    }
}
