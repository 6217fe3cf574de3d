using UnityEngine;

public partial class ObjectExtendMouseController
{
    /// <summary>
    /// The click zones around the box: inside inner a click selects, between inner and outer it
    /// grabs an edge to resize. The band reaches resizeZoneAmount hundredths of a world unit to
    /// each side of the box's edges, scaled by the camera's zoom when resizeZoneScaled is set. Both
    /// zones lie flat at z 0, where the mouse position is tested.
    /// </summary>
    private void GetCurrentBoxClickZones(out Bounds inner, out Bounds outer)
    {
        float band = resizeZoneAmount / 100f;
        if (resizeZoneScaled) band *= Camera.main.orthographicSize;

        Vector3 center = new Vector3(boxBounds.center.x, boxBounds.center.y, 0f);
        Vector3 size = new Vector3(boxBounds.size.x, boxBounds.size.y, 1f);
        Vector3 grow = new Vector3(band * 2f, band * 2f, 0f);
        inner = new Bounds(center, Vector3.Max(size - grow, new Vector3(0f, 0f, 1f)));
        outer = new Bounds(center, size + grow);
    }
}
