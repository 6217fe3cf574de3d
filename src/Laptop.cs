using UnityEngine;

/// <summary>
/// Pooled laptop prop ("无可放置位/笔记本电脑") that a passenger holds during IdleLaptopTask. The
/// passenger turns it with OnMovement: it is held in front, so it hides while the passenger faces
/// away.
/// </summary>
public class Laptop : MonoBehaviour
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
            transform.localPosition = new Vector3(0f, 0.3f);
        }
        else
        {
            sprite.enabled = true;
            sprite.flipX = directionVector.x < 0f;
            transform.localPosition = new Vector3(directionVector.x < 0f ? -0.2f : 0.2f, 0.3f);
        }
    }
}
