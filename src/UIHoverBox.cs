using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The one tooltip box of the UI (UIManager.HoverBox). Whoever activates it owns it until it is
/// activated by someone else; only the owner's Deactivate hides it, so a controller that stops
/// hovering cannot hide a box another object is showing.
/// </summary>
public class UIHoverBox : MonoBehaviour {

    public Text txtHeading;
    public Text txtSubHeading;
    public Text txtOtherText;

    /// <summary>
    /// Screen offset from the pointer while the box follows it.
    /// </summary>
    public Vector2 mouseOffset = new Vector2(20, -20);

    [HideInInspector]
    public GameObject owner;

    string heading = string.Empty, subHeading = string.Empty, otherText = string.Empty;
    Vector3? forcedPosition;
    Vector2 forcedOffset;

    public string Heading {
        get { return heading; }
        set { heading = value ?? string.Empty; if (txtHeading != null) txtHeading.text = heading; }
    }

    public string SubHeading {
        get { return subHeading; }
        set { subHeading = value ?? string.Empty; if (txtSubHeading != null) txtSubHeading.text = subHeading; }
    }

    public string OtherText {
        get { return otherText; }
        set { otherText = value ?? string.Empty; if (txtOtherText != null) txtOtherText.text = otherText; }
    }

    /// <summary>
    /// Shows the box for the caller with empty texts, following the pointer, so each caller fills
    /// it from scratch every time it activates it.
    /// </summary>
    public void Activate(GameObject caller) {
        owner = caller;
        Heading = string.Empty;
        SubHeading = string.Empty;
        OtherText = string.Empty;
        forcedPosition = null;
        gameObject.SetActive(true);
        Update();
    }

    public void Deactivate(GameObject caller) {
        if (caller != owner)
            return;
        owner = null;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Pins the box at position plus offset until the next Activate; a null position pins it at the
    /// offset itself, in screen coordinates.
    /// </summary>
    public void SetForcedPosition(Vector3? position, Vector2 offset) {
        forcedPosition = position ?? Vector3.zero;
        forcedOffset = offset;
        Update();
    }

    void Update() {
        if (forcedPosition.HasValue)
            transform.position = forcedPosition.Value + (Vector3)forcedOffset;
        else
            transform.position = Input.mousePosition + (Vector3)mouseOffset;
    }
}
