// Stands in for the Unity engine's UnityEngine.ParticleSystemRenderer, ParticleSystemRenderMode and
// ParticleSystemShapeType; nothing is drawn.
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        None = 5
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        SingleSidedEdge = 12
    }
}
