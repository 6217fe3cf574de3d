// Stands in for the Unity engine's UnityEngine.SpriteRenderer: it holds its sprite, colour and flip,
// and its bounds are the sprite's rectangle in the world; nothing is drawn.
namespace UnityEngine
{
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        public override Bounds bounds
        {
            get {
                if (sprite == null) {
                    return base.bounds;
                }
                Vector2 size = sprite.rect.size / sprite.pixelsPerUnit;
                Vector2 center = (sprite.rect.size * 0.5f - sprite.pivot) / sprite.pixelsPerUnit;
                if (flipX) {
                    center.x = -center.x;
                }
                return WorldBox.Around(transform, center, size);
            }
        }
    }
}
