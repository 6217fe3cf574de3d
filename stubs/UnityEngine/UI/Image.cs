// Stands in for the Unity engine's UnityEngine.UI.Image: it holds its sprite.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}
