using UnityEngine;

/// <summary>
/// Pooled phone prop ("无可放置位/手机") that a passenger holds during IdlePhoneTask. The
/// passenger turns it with OnMovement: it is held in front, so it hides while the passenger faces
/// away.
/// </summary>
public class Phone : MonoBehaviour
{
    [System.NonSerialized] public Prefab prefab;
    private SpriteRenderer sprite;

    void Awake()
    {
        prefab = GetComponent<Prefab>();
        sprite = GetComponent<SpriteRenderer>();
    }

    public void OnMovement(Vector2 directionVector)
    {
        if (sprite == null || directionVector == Vector2.zero) return;
        // Dominant axis only, like the passenger's own four facings.
        if (Mathf.Abs(directionVector.y) > Mathf.Abs(directionVector.x))
        {
            sprite.enabled = directionVector.y < 0f;
            sprite.flipX = false;
            transform.localPosition = new Vector3(0f, 0.45f);
        }
        else
        {
            sprite.enabled = true;
            sprite.flipX = directionVector.x < 0f;
            transform.localPosition = new Vector3(directionVector.x < 0f ? -0.15f : 0.15f, 0.45f);
        }
    }
}
