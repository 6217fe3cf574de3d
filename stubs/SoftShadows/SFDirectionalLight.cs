// Stands in for Super Fast Soft Shadows' SFDirectionalLight: a light from one direction over the area of
// its RectTransform. It holds the values the game sets; no light or shadow is drawn.
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class SFDirectionalLight : MonoBehaviour
{
    public Vector2 lightDirection = new Vector2(0f, -1f);
    public Color color = Color.white;
}
