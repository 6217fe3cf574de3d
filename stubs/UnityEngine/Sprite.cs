// Stands in for the Unity engine's UnityEngine.Sprite: a rectangle of a texture, with its pivot and
// pixels per world unit. A blank sprite given inline in a prefab or sheet may set its size:
//     { "rect": { "width": 90, "height": 10 }, "pivot": { "x": 0, "y": 0 }, "pixelsPerUnit": 1 }
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Sprite : Object
    {
        // A blank sprite, as art that is not shipped: a clear 64 x 64 texture one world unit square,
        // pivoted at its centre.
        internal Sprite() : this(new Texture2D(), new Rect(0f, 0f, 64f, 64f), new Vector2(32f, 32f), 64f)
        {
        }

        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            m_Rect = rect;
            m_Pivot = pivot;
            m_PixelsPerUnit = pixelsPerUnit;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite(texture, rect, new Vector2(pivot.x * rect.width, pivot.y * rect.height), 100f);
        }

        public Texture2D texture { get; }
        public Rect rect { get { return m_Rect; } }
        [SerializeField, JsonProperty("rect")] Rect m_Rect;
        [SerializeField, JsonProperty("pivot")] Vector2 m_Pivot;
        [SerializeField, JsonProperty("pixelsPerUnit")] float m_PixelsPerUnit;

        // The sprite is not packed, so its place in the texture is its rect.
        public Rect textureRect
        {
            get { return rect; }
        }

        // Pivot in pixels from the rect's bottom-left corner.
        internal Vector2 pivot { get { return m_Pivot; } }
        internal float pixelsPerUnit { get { return m_PixelsPerUnit; } }

        // The texture coordinates of the corners: bottom left, top left, top right, bottom right.
        public Vector2[] uv
        {
            get {
                float w = texture.width, h = texture.height;
                return new Vector2[] {
                    new Vector2(rect.xMin / w, rect.yMin / h),
                    new Vector2(rect.xMin / w, rect.yMax / h),
                    new Vector2(rect.xMax / w, rect.yMax / h),
                    new Vector2(rect.xMax / w, rect.yMin / h)
                };
            }
        }
    }
}
