/*
 * Paints a translucent tile highlight on a map layer to show where something will be placed or
 * dragged. While RunAuto is on, Update recomputes the covered tiles every frame from the drag
 * rect. That rect follows the cursor until SetDragStart begins a drag and SetDragEnd moves its
 * end; grid snapping, a fixed offset and an optional straight-line mode shape it. Painting is
 * deferred through requiresUpdate. During a drag larger than one footprint, width and height
 * labels and optional extra text are shown.
 */
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable 168

public class PlacementIndicator : MonoBehaviour
{
    /// <summary>
    /// Index of the map layer the highlight is drawn on.
    /// </summary>
    private static int LAYER = 5;
    [HideInInspector]
    public Vector2 worldEnd;
    [HideInInspector]
    public Vector2 NewDragStart, NewDragEnd;
    [HideInInspector]
    public Vector2 Offset;
    private Color defaultColor = new Color(0, 1, 0, .5f);
    /// <summary>
    /// Footprint of one placed item. It is the size of both the start and end rects, and the step
    /// that straight-line lengths are rounded down to.
    /// </summary>
    private Vector2 size2d = Vector2.one;
    [HideInInspector]
    public bool dragging;

    [HideInInspector]
    public bool OnlyStraightLines;
    [HideInInspector]
    public bool OnlyHorizontal;
    [HideInInspector]
    public bool OnlyVertical;

    [HideInInspector]
    public bool RunAuto = true;

    public GameObject IndicatorText;
    GameObject IndicatorLayerGO;
    GameMapLayer GMapLayer;
    Rect PreviousDragRect;

    private List<Vector2> _indicator_tiles = new List<Vector2>();
    /// <summary>
    /// Set whenever the tile list changes and cleared after painting, so Update repaints only once
    /// per change.
    /// </summary>
    private bool requiresUpdate = true;

    public string ArbitraryText;
    public GameObject y_text, x_text, arbitrary_text;
    private TMPro.TextMeshPro x_text_TMP, y_text_TMP, arbitrary_text_TMP;


    private int gridSize = 1;        
    private void Start () {
        GMapLayer = Game.current.Map().layers[LAYER];
        IndicatorLayerGO = GMapLayer.gameObject;
        IndicatorLayerGO.SetActive(true);
        GMapLayer.TileMesh().SetSortingLayer("Atmosphere", -32000);   
    }
    
    /// <summary>
    /// Returns the indicator to its defaults (1x1 footprint, no snapping, zero offset, no extra
    /// text) so the next user starts from them. Skipped while the game is quitting.
    /// </summary>
    private void OnDisable () {
        if (Game.isQuitting) {
            return;
        }
        Reset();
        SetSize(new Vector2(1, 1));
        SetSnapToGrid(1);
        Offset = Vector2.zero;
        ArbitraryText = string.Empty;
        
    }

    private void OnEnable() {
        if (GMapLayer != null && GMapLayer.TileMesh() != null) {
//keep this in case the sorting order gets broken again!
    GMapLayer.TileMesh().SetSortingLayer("Atmosphere", -32000);
        }
        if (y_text_TMP == null) {
            y_text_TMP = y_text.GetComponent<TMPro.TextMeshPro>();
        }
        if (x_text_TMP == null) {
            x_text_TMP = x_text.GetComponent<TMPro.TextMeshPro>();
        }
        // The extra text object is left inactive after its component is cached; Update activates
        // it only when ArbitraryText is set.
        if (arbitrary_text_TMP == null) {
            arbitrary_text.SetActive(true);
            arbitrary_text_TMP = arbitrary_text.GetComponent<TMPro.TextMeshPro>();
            arbitrary_text.SetActive(false);
        }
        
        RunAuto = true;
        Reset();
        
        
    }

    public void SetHorzVertOnly(bool horizontal_only = false, bool vertical_only = false) {
        OnlyVertical = vertical_only;
        OnlyHorizontal = horizontal_only;
    }

    public void SetColor (Color color) {
        defaultColor = color;
    }
    
    
    
    private void Update () {
        if (RunAuto) {
           SetIndicator(CoveredGameCoords());
        }
        Rect dr = GetDragRect();
        if (dragging) {
            // Labels appear only when the drag rect exceeds one footprint in either direction.
            // With a 1x1 footprint, a 3x1 drag shows width 3 and height 1, while a 1x1 drag shows
            // none.
            if (dr.height > size2d.y || dr.width > size2d.x) {
                // width height display text:
                y_text_TMP.text = " " + dr.height.ToString();
               // The height label sits half a tile right of the rect, rotated 270 degrees. The
               // width label sits 1.5 tiles below the rect's bottom edge.
               y_text.gameObject.transform.position = Game.current.GameToWorldCoords(new Vector2(dr.xMax + 0.5f, dr.center.y), 0.5f, Mathf.Infinity);
               y_text.transform.eulerAngles= new Vector3(0, 0, 270);
               x_text_TMP.text = dr.width.ToString();
               x_text.gameObject.transform.position = Game.current.GameToWorldCoords(new Vector2(dr.center.x, dr.yMin - 1.5f), .5f, Mathf.Infinity); 
               
               if (ArbitraryText != string.Empty) {
                   arbitrary_text.SetActive(true);
                   arbitrary_text_TMP.text = ArbitraryText;
                   arbitrary_text_TMP.enableAutoSizing = true;
                   arbitrary_text.gameObject.transform.position = Game.current.GameToWorldCoords(dr.center, 0.5f, Mathf.Infinity);
               } else {
                   arbitrary_text.SetActive(false);
               }
                
               IndicatorText.SetActive(true);
               
  
            }
            else {
                IndicatorText.SetActive(false);
            }
            
        }
        else {
            IndicatorText.SetActive(false);
        }
        if (requiresUpdate) {
            UpdateIndicatorDisplay();
        }
    }

    /// <summary>
    /// Clears painted tiles and drag state; the marquee stop sound plays only if a drag was active.
    /// The footprint is kept as it is, and OnlyStraightLines is left untouched.
    /// </summary>
    public void Reset () {
        ClearIndicator();
        IndicatorText.SetActive(false);
        if (dragging) SFX.PlayMarquee_Stop();
        dragging = false;
        SetSize(size2d);
        SetColor(Color.green);
        OnlyHorizontal = false;
        OnlyVertical = false;
        
    }

    public void SetSize (Vector2 s) {
        size2d = s;
    }
    public void SetSnapToGrid(int gridSize = 1) {
        if (gridSize < 1) {
            return;
        }
        this.gridSize = gridSize;
    }   
    public void SetDragStart (Vector2 position) {        
        NewDragStart = SnapV2(position);
        SetDrag(true);
    }
    /// <summary>
    /// The snapped end drives the rect, while the raw position goes to worldEnd to pace the marquee
    /// sound. Moving from (2,3) to (5,7) is a distance of 5, giving speed 50.
    /// </summary>
    public void SetDragEnd(Vector2 mapPosition) {
        NewDragEnd = SnapV2(mapPosition);
        requiresUpdate = true;
        Vector2 oldpos = worldEnd;
        worldEnd = mapPosition;
        float speed = ((worldEnd - oldpos).magnitude) * 10f;
        SFX.SetMarquee_Speed(speed);
        
    }
    public List<Vector2> PreviousDragCoveredCoords () {
        return Util.RectToVector2(PreviousDragRect);
    }
    public void SetDrag (bool now_enabled) {
        if (now_enabled) {
            SFX.PlayMarquee_Start();
            dragging = true;
        }
        else {
            // The rect is saved before Reset clears dragging, because afterwards GetDragRect would
            // return the cursor footprint instead of the finished drag.
            PreviousDragRect = GetDragRect();
            Reset();
        }
    }
    /// <summary>
    /// With a grid above 1, each axis is rounded down to a multiple of the grid, then the offset
    /// and one full grid step are added. For example, grid 2 and x 5.3 give 4 + 0 + 2 = 6. With
    /// grid 1 the position passes through unrounded.
    /// </summary>
    Vector2 SnapV2(Vector2 position) {
        if (gridSize > 1) {            
            position.x = position.x - (position.x % gridSize) + Offset.x + gridSize;
            position.y = position.y - (position.y % gridSize) + Offset.y + gridSize;
        }
        return position;
    }
    public List<Vector2> CoveredGameCoords () {
        return Util.RectToVector2(GetDragRect());
    }
    public Rect GetDragRect () {
        // With no drag in progress both ends follow the cursor, so the rect is a single footprint
        // under it.
        if (!dragging) {
            NewDragStart = SnapV2(Camera.main.GamePosition());
            NewDragEnd = SnapV2(Camera.main.GamePosition());
        }
        return CoveredBetweenRects();
    }
    
    /// <summary>
    /// Paints each listed tile in the current color, skipping tiles outside the map size.
    /// </summary>
    void UpdateIndicatorDisplay () {
        Game.current.Map().layers[LAYER].TileMesh().DisableCommitMode();
        foreach (var t in _indicator_tiles) {
            // OoB Check:
            if (t.x >= 0 && t.y >= 0 && t.x < Game.current.size_x && t.y < Game.current.size_y) {
                 Game.current.Map().layers[LAYER].TileMesh().SetTexture(t, null, defaultColor);
            }
        }

        Game.current.Map().layers[LAYER].TileMesh().EnableCommitMode();
        requiresUpdate = false;
    }

    /// <summary>
    /// Paints the previously shown tiles clear and empties the list. SetIndicator(List) keeps the
    /// caller's list by reference, so this empties that same list.
    /// </summary>
    void ClearIndicator () {
        Game.current.Map().layers[LAYER].TileMesh().DisableCommitMode();
        foreach (var t in _indicator_tiles) {
            // OoB Check:
            if (t.x >= 0 && t.y >= 0 && t.x < Game.current.size_x && t.y < Game.current.size_y) { 
                 Game.current.Map().layers[LAYER].TileMesh().SetTexture(t, null, Color.clear);
            }
        }
        Game.current.Map().layers[LAYER].TileMesh().EnableCommitMode();
        _indicator_tiles.Clear();
    }
    
    /// <summary>
    /// Builds the bounding rect of the start and end footprints, clamped to the map. In
    /// straight-line mode it becomes a strip one footprint thick along the longer side, or along
    /// the forced direction. Its length is rounded down to whole footprints: width 7 with footprint
    /// width 2 gives 3 * 2 = 6.
    /// </summary>
    Rect CoveredBetweenRects() {
        Rect s = DragStart();
        Rect e = DragEnd();
        Vector2 tl = new Vector2(Mathf.Min(s.topLeft().x, e.topLeft().x), Mathf.Max(s.topLeft().y, e.topLeft().y)).ClampToMapSize();
        Vector2 br = new Vector2(Mathf.Max(s.bottomRight().x, e.bottomRight().x), Mathf.Min(s.bottomRight().y, e.bottomRight().y)).ClampToMapSize();
        Rect overall = Rect.MinMaxRect(tl.x, br.y, br.x, tl.y);
        if (OnlyStraightLines) {
        
            if ((overall.size.x > overall.size.y && !OnlyVertical) || OnlyHorizontal) { // horizontal fence
                int length = (int)((int)overall.size.x / (int)size2d.x * size2d.x);
                Vector2 origin;
                // The strip starts at the start footprint when the drag goes right; otherwise it
                // extends leftward from the start footprint's right edge.
                if (s.bottomLeft().x < e.bottomLeft().x) {
                    origin = s.bottomLeft();
                }
                else {
                    origin = new Vector2(s.bottomRight().x - length, s.bottomLeft().y).ClampToMapSize();
                    }
                return new Rect(origin, new Vector2(length, size2d.y));
                    
            }
            else {
                
                int length = (int)((int)overall.size.y / (int)size2d.y * size2d.y);
                Vector2 origin;
                // Same rule vertically: upward drags start at the start footprint, and others
                // extend down from its top edge.
                if (s.bottomLeft().y < e.bottomLeft().y) {
                    origin = s.bottomLeft();
                }
                else {
                    origin = new Vector2(s.bottomLeft().x, s.topLeft().y - length).ClampToMapSize();
                }
                return new Rect(origin, new Vector2(size2d.x, length));

            }
            
        }
        return overall; 
       
    }

    Rect DragStart () {
        return new Rect(NewDragStart + Offset, size2d);
    }
    Rect DragEnd () {
        return new Rect(NewDragEnd + Offset, size2d);
    }

    /// <summary>
    /// Replaces whatever is shown with a single tile; the painting happens in the next Update.
    /// </summary>
    public void SetIndicator (Vector2 tile_location) {
        Game.current.Map().layers[LAYER].TileMesh().DisableCommitMode();
        
       ClearIndicator();
        
        _indicator_tiles.Add(tile_location);
        requiresUpdate = true;

        
    }
    
    public void SetIndicator (List<Vector2> tile_locations) {
        Game.current.Map().layers[LAYER].TileMesh().DisableCommitMode();
        ClearIndicator();
        _indicator_tiles = tile_locations;
        requiresUpdate = true;
    }

    public void SetIndicator (Dictionary<Vector2, bool> tiles) {
        Debug.LogError("PlacementIndicator.SetIndicator(dictionary) -- NOT YET IMPLEMENTED.");
    }

}
