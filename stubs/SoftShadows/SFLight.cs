// Stands in for Super Fast Soft Shadows' SFLight: a 2D light sized by its RectTransform. It holds the
// values the game sets; no light or shadow is drawn.
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class SFLight : MonoBehaviour
{
    public float intensity = 1f;
    public float radius = 0.5f;
    public int shadowLayers = ~0;
    public Texture2D cookieTexture;
    public bool outdoorLight;
}
