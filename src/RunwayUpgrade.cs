using System;
using UnityEngine;

/// <summary>
/// An object placed for a runway from its upgrade dialog (lights, ILS and the like). Once built
/// it joins the runway's upgrades, which Runway reads (hasILS by the name "跑道ILS"); lights also
/// switch on the runway's own lights.
/// </summary>
public class RunwayUpgrade : MonoBehaviour
{
    /// <summary>
    /// The runway this upgrade was placed for; set by the placement controller, and by the runway
    /// when a game is loaded.
    /// </summary>
    [NonSerialized]
    public Runway runway;
    /// <summary>
    /// Tiles from the runway this may stand at; -1 means it must stand on the runway.
    /// </summary>
    public int maxDistance = -1;
    /// <summary>
    /// A unique upgrade can be added to a runway only once.
    /// </summary>
    public bool isUnique = true;

    private bool isLights { get { return name.Contains("Lights"); } }

    /// <summary>
    /// Turned the same way as the runway: both rotated a quarter turn or neither. Objects that
    /// cannot rotate fit any runway.
    /// </summary>
    public bool ProperlyAligned()
    {
        if (runway == null) return false;
        PlaceableObject po = GetComponent<PlaceableObject>();
        return po.rotateType == PlaceableObject.RotateType.None || po.OddRotation() == runway.GetComponent<PlaceableObject>().OddRotation();
    }

    /// <summary>
    /// For a tile of the placement: off the runway when it must be on it, or more than maxDistance
    /// tiles from the runway's nearest tile.
    /// </summary>
    public bool isTooFarAway(Vector2 pos)
    {
        if (runway == null) return true;
        Rect r = runway.GetRect();
        if (maxDistance == -1) return !r.Contains(pos);
        float dx = Mathf.Max(0f, Mathf.Max(r.xMin - pos.x, pos.x - (r.xMax - 1f)));
        float dy = Mathf.Max(0f, Mathf.Max(r.yMin - pos.y, pos.y - (r.yMax - 1f)));
        return new Vector2(dx, dy).magnitude > maxDistance;
    }

    /// <summary>
    /// For a tile of the placement of an upgrade that stands beside the runway: on the runway or on
    /// the band along its centreline past either end, through which aircraft descend and climb.
    /// </summary>
    public bool blocksRunway(Vector2 pos)
    {
        if (runway == null || maxDistance == -1) return false;
        Rect r = runway.GetRect();
        return runway.isHorizontal() ? pos.y >= r.yMin && pos.y < r.yMax : pos.x >= r.xMin && pos.x < r.xMax;
    }

    void OnConstructionComplete()
    {
        if (runway == null) return;
        if (!runway.upgrades.Contains(this)) runway.upgrades.Add(this);
        if (isLights) runway.SetLightsEnabled(true);
    }

    void OnDestroy()
    {
        if (Game.isQuitting || runway == null) return;
        // A placement preview that never got built was never added, and leaves the lights alone.
        if (runway.upgrades.Remove(this) && isLights) runway.SetLightsEnabled(false);
    }
}
