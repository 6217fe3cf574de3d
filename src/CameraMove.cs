using UnityEngine;

/// <summary>
/// Pans the main camera with W/A/S/D and, when hoverActivePadding is above zero, when the pointer
/// rests within that share of the screen of an edge. The camera stays over the map.
/// </summary>
public class CameraMove : MonoBehaviour {

    /// <summary>
    /// Screen heights per second.
    /// </summary>
    public float cameraPanSpeed = 0.3f;
    public float hoverActivePadding = 0.01f;

    private Camera cam;

    void Awake() {
        cam = GetComponent<Camera>();
    }

    void Update() {
        Vector2 direction = Vector2.zero;
        // Keys are left to a dialog that holds the keyboard, such as a text field.
        if (UIKeybinding.KeybindingsEnabled) {
            if (Input.GetKey(KeyCode.W)) direction.y += 1f;
            if (Input.GetKey(KeyCode.S)) direction.y -= 1f;
            if (Input.GetKey(KeyCode.A)) direction.x -= 1f;
            if (Input.GetKey(KeyCode.D)) direction.x += 1f;
        }

        Vector3 mouse = Input.mousePosition;
        if (hoverActivePadding > 0f && new Rect(0f, 0f, Screen.width, Screen.height).Contains(mouse)) {
            if (mouse.x <= Screen.width * hoverActivePadding) direction.x -= 1f;
            if (mouse.x >= Screen.width * (1f - hoverActivePadding)) direction.x += 1f;
            if (mouse.y <= Screen.height * hoverActivePadding) direction.y -= 1f;
            if (mouse.y >= Screen.height * (1f - hoverActivePadding)) direction.y += 1f;
        }

        if (direction == Vector2.zero)
            return;

        // The view is 2 * orthographicSize high, so the pan covers the same share of the screen at
        // every zoom. Unscaled time keeps panning while the game is paused.
        Vector3 position = transform.position + (Vector3)(direction.normalized * cameraPanSpeed * 2f * cam.orthographicSize * Time.unscaledDeltaTime);
        if (Game.current != null) {
            position.x = Mathf.Clamp(position.x, 0f, Game.current.size_x);
            position.y = Mathf.Clamp(position.y, 0f, Game.current.size_y);
        }
        transform.position = position;
    }
}
