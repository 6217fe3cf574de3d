using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Tooltip texts of one UI element, shown in the shared hover box (UIManager.HoverBox) while the
/// pointer is over the element.
/// </summary>
public class HoverTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    public string Heading = string.Empty;
    public string SubHeading = string.Empty;
    [Multiline]
    public string OtherText = string.Empty;

    /// <summary>
    /// Width the box takes for this tooltip; zero leaves the box's own width.
    /// </summary>
    public float PreferredWidth = 0f;

    /// <summary>
    /// Where the box is pinned for this tooltip; null lets it follow the pointer.
    /// </summary>
    public Vector3? IsForcedPosition = null;

    [HideInInspector]
    public bool is_hovering = false;

    public void OnPointerEnter(PointerEventData eventData) {
        is_hovering = true;
        ForceUpdate();
    }

    public void OnPointerExit(PointerEventData eventData) {
        is_hovering = false;
        Game.current.ui.HoverBox.Deactivate(gameObject);
    }

    void OnDisable() {
        if (Game.isQuitting || !is_hovering)
            return;
        is_hovering = false;
        Game.current.ui.HoverBox.Deactivate(gameObject);
    }

    /// <summary>
    /// Pushes the current texts to the box. With show false the box is only refreshed while this
    /// element is hovered, so callers can update the texts at any time.
    /// </summary>
    public void ForceUpdate(bool show = true) {
        if (!enabled || (!show && !is_hovering))
            return;

        UIHoverBox box = Game.current.ui.HoverBox;
        box.Activate(gameObject);
        box.Heading = Heading;
        box.SubHeading = SubHeading;
        box.OtherText = OtherText;
        if (IsForcedPosition.HasValue)
            box.SetForcedPosition(IsForcedPosition, Vector2.zero);
        if (PreferredWidth > 0f) {
            var layout = box.GetComponentInChildren<LayoutElement>();
            if (layout != null)
                layout.preferredWidth = PreferredWidth;
        }
    }
}
