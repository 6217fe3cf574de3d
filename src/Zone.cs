using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Newtonsoft.Json;
using System;
using System.Linq;

/// <summary>
/// Only fields marked JsonProperty are saved; IsReference lets several owners point at one zone and
/// reload it as a single instance.
/// </summary>
[JsonObject(MemberSerialization.OptIn, IsReference=true)]
public class Zone
{
    public static UnityEngine.Color ZONE_TEXT_DEFAULT_COLOR = new UnityEngine.Color(1f, 1f, 1f, 0.8f);
    public static UnityEngine.Color ZONE_TEXT_ERROR_COLOR = new UnityEngine.Color(1.0f, 0f, 0f, 1f);

    public enum ZoneType
    {
        None,
        Ticketing,
        Restroom,
        Security,
        Garbage,
        Deliveries,
        Dropoffs,
        Pickups,
        BaggageClaim,
        Cafe,
        Office,
        Kitchen,
    }

    public static int LAYER = 3;
    // <Serialized>
    [Newtonsoft.Json.JsonProperty]
    public ZoneType type;
    [Newtonsoft.Json.JsonProperty]
    public List<Vector2> coordinates = new List<Vector2>();
    // </Serialized>
    public Sector sector
    {
        get
        {
            if(coordinates == null || coordinates.Count == 0)
            {
                return null;
            }
            // The first tile decides the sector for the whole zone, so a zone that spans sectors
            // reports only the sector of its oldest tile.
            return Sector.At(coordinates[0]);
        }
    }
    public bool dirty = false;

    [System.NonSerialized] protected Game _game;
    [System.NonSerialized] protected GameObject zoneTextContainer;
    [System.NonSerialized] public GameObject textObject;
    [System.NonSerialized] public Rect initializationRect;

    [System.NonSerialized] 
    public FlowFieldSet ff;
    [System.NonSerialized] 
    private ZoneToolConfig config;
    [Newtonsoft.Json.JsonIgnore]
    private List<string> _requiredGameObjectNames;
    [Newtonsoft.Json.JsonIgnore]
    public List<string> RequiredGameObjectNames
    {
        get {
            // Built once on first use and kept, so later changes to the config's required objects
            // are not seen by this zone.
            if(_requiredGameObjectNames == null) {
                _requiredGameObjectNames = new List<string>(config.RequiredGameObjects.Count);
                for(var i = 0; i < config.RequiredGameObjects.Count; i++) {
                    _requiredGameObjectNames.Add(config.RequiredGameObjects[i].name);   
                }
            }
            return _requiredGameObjectNames;
        }
    }
    public Rect cachedMaxRect = new Rect();
    private float _next_req_update = 0f;
    private bool _cached_MeetsRequirements = false;
    private Coroutine calibration;

    public Zone(ZoneType type)
    {
        this.type = type;
        this._game = Game.Instance();
        this.ff = new FlowFieldSet();
        this.config = ZoneToolConfig.GetZoneToolConfigByType(this.type);
    }

    public static List<T> FindAll<T>()
        where T : Zone
    {
        List<T> ofType = new List<T>();
        foreach (var zone in Game.current.Map().zones)
        {
            // Only an exact type match counts, so subclasses of T are left out.
            if (zone.GetType() == typeof(T))
            {
                ofType.Add(zone as T);
            }
        }
        return ofType;
    }

    public static List<Zone> FindByType(ZoneType needle)
    {
        return Game.current.Map().ZonesByType(needle);
    }

    public static Zone FindAt(Vector2 position)
    {
        // Positions outside 0..size-1 on either axis return null instead of indexing past the
        // grid.
        if (position.x < 0 || position.x > (Game.current.size_x - 1) || position.y < 0 || position.y > (Game.current.size_y - 1))
        {
            return null;
        }

        return Game.current.Map().zonedTiles[(int)position.x][(int)position.y];
    }

    public string Inspect(GameObject tab)
    {
        string message = this.type.ToString() + " size=" + this.coordinates.Count + "\n";
        foreach (Collider2D col in Util.RaycastArea(this.BoundingRect(), 512))
        {
            message += "\t-" + col.gameObject.name + "\n";
        }

        return message;
    }

    /// <summary>
    /// Returns whether the zone contains the gamegrid_coords in the coordinates array.
    /// </summary>
    /// <param name="gamegrid_coords"></param>
    /// <returns></returns>
    public bool IsInZone(Vector2 gamegrid_coords)
    {
        return this.coordinates.Contains(gamegrid_coords);
    }

    public void RedrawTiles()
    {
        TerrainTools.ZoneTool tool = (TerrainTools.ZoneTool)Game.current.Map().GetTerrainTool(type.ToString());

        Game.current.Map().layers[LAYER].TileMesh().DisableCommitMode();
        foreach (Vector2 coords in coordinates)
        {
            GameTile tile = GameTile.Create(coords, tool.spriteName);
            tile.constructionState = GameTile.State.Finished;
            Game.current.Map().layers[LAYER].AddTile(tile, true);
        }
        Game.current.Map().layers[LAYER].TileMesh().EnableCommitMode();
    }

    public static Zone Create(ZoneType type)
    {
        Zone zone = null;
        if(type == ZoneType.Pickups)
        {
            zone = new PickupsZone(type);
        }
        else if(type == ZoneType.Office)
        {
            zone = new OfficeZone(type);
        }
        else if(type == ZoneType.Garbage)
        {
            zone = new GarbageZone(type);
        }
        else if(type == ZoneType.Cafe)
        {
            zone = new CafeZone(type);
        }
        else if(type == ZoneType.Kitchen)
        {
            zone = new KitchenZone(type);
        }
        else if(type == ZoneType.Deliveries)
        {
            zone = new DeliveriesZone(type);
        }
        else
        {
            // By default, use the generic Zone class. The various zone types
            // can be handled by their own class if they have custom behavior.
            zone = new Zone(type);
        }

        return zone;
    }

    public void GenerateFlowfield()
    {
        ff.Regenerate(this);
    }

    /// <summary>
    /// Returns a dictionary mapping the affected zone type to the number of zones that are configured to be
    /// destroyed by the demolishing of the provided Vector2 coordinates.
    /// Normally, only one zone is affected. However, in cases in which zones are joined by a common tile
    /// (e.g. Office Zones can only connect to each other via diagonals, resulting in corridor diagonals being
    /// shared tiles), then the deletion of tiles may also affect the other zone, which must become two zones
    /// and thus creating a dict mapping to 2.
    /// </summary>
    /// <param name="zone_type"></param>
    /// <param name="v2s"></param>
    /// <returns>A dictionary mapping each ZoneType to the number of additional zones the split would create.</returns>
    public static Dictionary<ZoneType, int> ZoneChangeOutcome(ZoneType zone_type, List<Vector2> v2s)
    {
        // Possible outcomes.
        // Enlarged zone - adjacent to adjacent zone (which one absorbs the vectors? Both?)
        // Maintained zone - vectors replace a subset but some vectors remain
        // Destroyed zone - all vectors within the zone are destroyed
        // Split in half - vectors are adjacent diagonals and the resulting zone is split into two.
        Zone zone;
        // Both collections are keyed by zone, so a zone touched by several demolished tiles is
        // counted once.
        List<Zone> zonesUsed = new List<Zone>();
        Dictionary<Zone, List<Vector2>> zoneToV2sDict = new Dictionary<Zone, List<Vector2>>();

        Dictionary<ZoneType, int> outcomes = new Dictionary<ZoneType, int>();
        // Examine the impact of demolishing the vectors one at a time, though we will keep track of the
        // zones (via zone_array) to prevent duplicate counting due to the order of vectors (position in v2s).
        foreach (Vector2 v in v2s)
        {
            // Positions off the map are skipped here; DemolishVectors does no such check.
            if (!ExtensionMethods.IsValidMapPosition(v))
            {
                continue;
            }

            zone = Game.current.Map().zonedTiles[(int) v.x][(int) v.y];
            // If there is no zone, nothing happens.
            if (zone != null)
            {
                // Contribute to the zone_array (so we don't double-count zones)
                if (!zonesUsed.Contains(zone))
                {
                    zonesUsed.Add(zone);
                }
                if (!zoneToV2sDict.ContainsKey(zone))
                {
                    zoneToV2sDict.Add(zone, new List<Vector2>());
                }
                zoneToV2sDict[zone].Add(v);
            }
        }

        int group_count = 0;
        foreach(Zone z in zonesUsed)
        {
            // Works on a copy, so this is only a prediction and no zone is changed.
            List<Vector2> originalCoordinates = new List<Vector2>(z.coordinates);
            foreach(Vector2 vdel in zoneToV2sDict[z])
            {
                originalCoordinates.Remove(vdel);
            }
            // Given the zone's coordinates vector space, find how many contiguous vector sets exist within it after the
            // destroyed tiles are removed from the set.
            // single departures occur when a set is split into two.
            Vector2 pos;
            int debug_count = 0;
            while(originalCoordinates.Count > 0)
            {
                // The seed is taken out before the flood runs, and each flood removes one
                // contiguous group. The first group is the zone itself; every later group is one
                // extra zone. For example, three groups add 2 to the outcome for that type.
                originalCoordinates.Remove(pos = originalCoordinates[0]);
                List<Vector2> vs = Util.GetVector2Flood(pos, originalCoordinates);
                foreach (Vector2 v in vs)
                {
                    originalCoordinates.Remove(v);
                }
                if (debug_count > 0)
                {
                    group_count++;
                    if(!outcomes.ContainsKey(z.type))
                    {
                        outcomes.Add(z.type, 1);
                    }
                    else
                    {
                        outcomes[z.type]++;
                    }
                }
                debug_count++;
            }
        }

        return outcomes;
    }

    /// <summary>
    /// Controls the fate of each Vector provided. Takes all those vectors 
    /// and separates them into their zones (groupings) and then deletes those zones.
    /// </summary>
    /// <param name="vectors"></param>
    public static void DemolishVectors(List<Vector2> vectors)
    {
        Zone zone;
        GameTile tile;
        List<Zone> zonesUsed = new List<Zone>();

        // Examine the impact of demolishing the vectors one at a time,
        // though we will keep track of the zones (via zone_array)
        // to prevent duplicate calculations.
        foreach (Vector2 v in vectors)
        {
            // Every vector must be a valid map position, because there is no bounds check before
            // the grid is indexed.
            zone = Game.current.Map().zonedTiles[(int) v.x][(int) v.y];
            // If there is no zone, nothing happens.
            if(zone != null)
            {
                // The tile is taken out of its zone before the split search, so the flood below
                // sees the coordinates that remain.
                zone.RemoveVector(v);
                // Contribute to the zone_array
                if(!zonesUsed.Contains(zone))
                {
                    zonesUsed.Add(zone);
                }
            }

            tile = Game.current.Map().layers[LAYER].GetTileAt(v);

            if (tile != null)
            {
                tile.Remove();
                Cell cell = Game.current.Map().GetCell(v);
                if(cell != null)
                {
                    foreach(TrashBag tb in cell.trashBags)
                    {
                        // Trash on a demolished tile is flagged abandoned using a fixed value of
                        // 1000.
                        tb.SetAbandoned(TaskManager.DEFAULT_PRIORITY);
                    }
                }
            }
        }

        // Zone Splitting Tools
        // the zonesUsed list will be used to determine contiguous sets.
        int group_count = 0;
        foreach (Zone z in zonesUsed)
        {
            // Each group after the first is moved to a new zone of the same type; the first group
            // stays in the original zone.
            List<Vector2> currentCoordsCopy = new List<Vector2>(z.coordinates);
            Vector2 pos;
            // Given the zone's coordinates vector space, find how many contiguous vector sets exist within it.
            // For each contiguous set found, the zone will be split to have the zone type and this set of vectors.
            int debug_count = 0;
                while (currentCoordsCopy.Count > 0)
                {
                    currentCoordsCopy.Remove(pos = currentCoordsCopy[0]);
                    List<Vector2> vs = Util.GetVector2Flood(pos, currentCoordsCopy);
                    foreach (Vector2 v in vs)
                    {
                        currentCoordsCopy.Remove(v);
                    }

                    // Only split the zones if there are multiple contiguous zone vectors. This will occur
                    // when zone tiles are destroyed in a "splitting pattern" (diagonal and such)
                    if (debug_count > 0)
                    {
                        group_count++;
                        // Remove the old vectors from the zone.
                        z.RemoveVectors(vs);
                        // This is a newly discovered group, and thus the start
                        // of a new zone within the old subset of coords.
                        Zone newZone = Zone.Create(z.type);
                        newZone.AddVectors(vs);
                        Game.current.Map().AddZone(newZone);
                    }
                    debug_count++;
            }
        }

        // Post Processing
        foreach (Zone z in Game.Instance().Map().zones)
        {
            if(z.dirty)
            {
                z.dirty = false;
                z.OnCoordinatesChanged();
            }
        }
    }

    /// <summary>
    /// Transfer all the tiles from the other zone to this zone, and cleanly
    /// remove the other zone.
    /// </summary>
    /// <param name="other"></param>
    public virtual void Merge(Zone other)
    {
        // AddVector also repoints zonedTiles at this zone, so the other zone's tiles are
        // reassigned before it is removed.
        foreach(Vector2 coords in other.coordinates)
        {
            this.AddVector(coords);
        }
        _game.Map().pathfinderFlow.RemoveFlowfieldByID(other.ff.id);
        _game.Map().RemoveZone(other);
        UnityEngine.GameObject.Destroy(other.textObject);
    }

    /// <summary>
    /// Returns a vector2 array of all the tiles that are adjacent to the zone
    /// that are not part of the zone. Useful for comparing different zones for
    /// adjacency to see if they should merge or be separate zones.
    /// </summary>
    /// <returns></returns>
    public List<Vector2> GetBorderV2()
    {
        List<Vector2> exclusiveBorders = new List<Vector2>();

        foreach (Vector2 pos in coordinates)
        {
            List<Vector2> adjacent = Util.neighbor_radius(pos, 1);
            foreach (Vector2 adj in adjacent)
            {
                // Uses a neighbour radius of 1 and skips duplicates, so a tile touching several
                // zone tiles appears only once.
                if (!coordinates.Contains(adj) && !exclusiveBorders.Contains(adj))
                {
                    exclusiveBorders.Add(adj);
                }
            }
        }

        return exclusiveBorders;
    }

    public List<GameObject> AllGameObjects()
    {
        List<GameObject> all = new List<GameObject>();

        foreach (Vector2 vector in coordinates)
        {
            PlaceableObject obj = Game.current.Map().FindObjectAt(vector);
            if (obj != null && !all.Contains(obj.gameObject))
            {
                all.Add(obj.gameObject);
            }
        }
        return all;
    }

    public void CheckRequirements()
    {
        // If this zone has disappeared, we don't need to do anything.
        if(textObject == null)
        {
            return;
        }
        var tmp = textObject.GetComponent<TextMeshPro>();
        // For the first 10 seconds after startup no error label is shown, which gives zones time
        // to load and measure their max rect first.
        if(!this.MeetsRequirements() && Time.realtimeSinceStartup > 10f)
        {
            tmp.text = "<sprite name=ErrorIcon50> " + DisplayName() + " <sprite name=ErrorIcon50>";
            tmp.color = ZONE_TEXT_ERROR_COLOR;

        }
        else
        {
            tmp.text = DisplayName();
            tmp.color = ZONE_TEXT_DEFAULT_COLOR;
        }
    }

    private void GetMaxRect()
    {
        Game.current.Map().tileCache.Async(new CalcZoneMaxRectRequest(this));
    }

    public bool MeetsRequirements()
    {
        // The result is recomputed at most once per real-time second; in between the cached value
        // is returned, even after tiles or objects change.
        if (Time.realtimeSinceStartup > _next_req_update)
        {
            // Do not evaluate new requirement status at the speed the game procs Update().
            this._next_req_update = Time.realtimeSinceStartup + 1f;
            if (RequiredGameObjectNames.Count > 0 &&
                !this.ContainsAllRequiredGameObjects())
            {
                return (_cached_MeetsRequirements = false);

            }

            // metal detector or body scanner check
            if (type == ZoneType.Security &&
                !this.ContainsGameObject("金属探测器") &&
                !this.ContainsGameObject("人体扫描仪"))
            {
                return (_cached_MeetsRequirements = false);
            }

            // A zero minimum size turns the size check off; otherwise cachedMaxRect must be at
            // least that wide and tall, and it stays zero until CalibrateText has finished.
            if (this.config.requiredMinSize != Vector2.zero)
            {
                Rect maxRect = this.cachedMaxRect;
                if (config.requiredMinSize.x > maxRect.width || config.requiredMinSize.y > maxRect.height)
                {
                    return (_cached_MeetsRequirements = false);
                }
            }
            if (this.config.requiresEnclosedSpace)
            {
                if (sector == null || !sector.isFullyEnclosed)
                {
                    return (_cached_MeetsRequirements = false);
                }
            }
            _cached_MeetsRequirements = true;
        }
        return _cached_MeetsRequirements;
    }

    public string FormattedErrors()
    {
        string message = string.Empty;
        foreach (var requiredGO in RequiredGameObjectNames)
        {
            if (this.ContainsGameObject(requiredGO))
            {
                message += " <color=lime>[PASSED] " + requiredGO + "</color> \n";
            }
            else
            {
                message += " <color=red>[FAILED] " + requiredGO + "</color> \n";
            }
        }
        // metal detector or body scanner check
        if (type == ZoneType.Security)
        {
            if (!this.ContainsGameObject("金属探测器") && !this.ContainsGameObject("人体扫描仪"))
            {
                message += "<color=red>[FAILED]金属探测器或人体扫描仪</color> \n";
            }
            else
            {
                message += "<color=lime>[PASSED]金属探测器或人体扫描仪</color> \n";
            }
        }
        if (config.requiresEnclosedSpace && sector != null)
        {
            if (!sector.isFullyEnclosed)
            {
                message += "<color=red>[FAILED]封闭空间</color> \n";
            }
            else
            {
                message += "<color=lime>[PASSED]封闭空间</color> \n";
            }
        }
        if (config.requiredMinSize != Vector2.zero)
        {
            Debug.Log("Checking size for " + this.DisplayName());
            Rect rect = this.cachedMaxRect;
            Debug.Log("max rect: " + rect);
            
            if (config.requiredMinSize.x > rect.width || config.requiredMinSize.y > rect.height)
            {
                message += "<color=red>[FAILED] 最小规格" + config.requiredMinSize.x + "x" + config.requiredMinSize.y + "</color> \n";
            }
            else
            {
                message += "<color=lime>[PASSED] 最小规格" + config.requiredMinSize.x + "x" + config.requiredMinSize.y + "</color> \n";
            }
        }

        return message;
    }

    public bool ContainsAllRequiredGameObjects()
    {
        var tiles = this.coordinates;
        PlaceableObject obj;
        int key = 0;
        int debug_key = 0;
        // Each required name owns one bit; with 3 names the target is 2^3 - 1 = 7 (binary 111),
        // reached only when every name has been seen at least once.
        int targetKey = (int)Mathf.Pow(2, this._requiredGameObjectNames.Count) - 1;
        foreach (var vector in tiles)
        {
            if ((obj = Game.current.Map().FindObjectAt(vector)) != null && obj.constructionState == PlaceableObject.ConstructionState.Finished)
            {
                // Reads the cached list straight from the field, so RequiredGameObjectNames must
                // have been read before this runs; MeetsRequirements does that in its first check.
                if ((debug_key = this._requiredGameObjectNames.IndexOf(obj.MyZeroAllocName)) != -1)
                {
                    key |= (int)Mathf.Pow(2, debug_key);
                    // Stops scanning as soon as every bit is set; a repeated object only sets a
                    // bit that is already set.
                    if(key == targetKey)
                    {
                        break;
                    }
                }
            }
        }

        return key == targetKey;
    }

    public bool ContainsGameObject(string needle)
    {
        bool found = false;
        foreach (var vector in this.coordinates)
        {
            // This grid is indexed [y][x], while zonedTiles is indexed [x][y].
            PlaceableObject obj = Game.current.Map().placeableObjects[(int) vector.y][(int) vector.x];
            // Only finished objects count, so something still being built does not satisfy a
            // requirement.
            if (obj != null && obj.name == needle && obj.constructionState == PlaceableObject.ConstructionState.Finished)
            {
                found = true;
                break;
            }
        }
        return found;
    }

    public void AddRect(Rect rect, bool isFirst = false)
    {
        if (isFirst)
        {
            this.initializationRect = rect;
        }
        foreach (Vector2 vector in Util.RectToVector2(rect))
        {   
            this.AddVector(vector);
        }

    }

    public void AddVectors(List<Vector2> positions)
    {
        foreach (var vector in positions)
        {
            this.AddVector(vector);
        }
    }

    public static Zone GetClosestZone(Vector2 position, ZoneType type)
    {
        Zone closest = null;
        float dist_closest = float.PositiveInfinity;
        foreach(var zone in Game.Instance().Map().ZonesByType(type))
        {
            float dist_new = Vector2.Distance(zone.GetMidpoint(), position);
            if(dist_new < dist_closest)
            {
                dist_closest = dist_new;
                closest = zone;
            }
        }
        return closest;
    }

    public virtual void OnCoordinatesChanged()
    {
        this.CalibrateTextAgain();
    }

    public Vector2 GetMidpoint()
    {
        var midpoint = new Vector2();
        foreach(Vector2 coordinate in this.coordinates)
        {
            midpoint += coordinate;
        }
        // An empty zone divides by zero, which gives NaN components instead of an exception.
        return midpoint / coordinates.Count;
    }

    public void AddVector(Vector2 v)
    {
        // Adding an existing tile does nothing and leaves dirty unchanged.
        if (!this.coordinates.Contains(v))
        {
            Game.Instance().Map().zonedTiles[(int)v.x][(int)v.y] = this;
            this.coordinates.Add(v);
            this.dirty = true;
        }
    }

    public virtual void RemoveVector(Vector2 v)
    {
        RemoveVectors(new List<Vector2>() { v });
    }

    public void RemoveVectors(List<Vector2> vectors)
    {
        // Marked dirty even when none of the vectors were in the zone.
        this.dirty = true;
        foreach (Vector2 v in vectors)
        {
            this.coordinates.Remove(v);
            Game.Instance().Map().zonedTiles[(int)v.x][(int)v.y] = null;
        }
        // Once the last tile is gone, the zone deletes itself: it stops its label coroutine,
        // leaves the map and destroys its label.
        if (this.coordinates.Count == 0)
        {
            if (this.calibration != null)
            {
                Game.current.StopCoroutine(this.calibration);
            }

            this._game.Map().RemoveZone(this);

            UnityEngine.GameObject.Destroy(this.textObject);

        }
    }

    public bool Contains(Vector2 position)
    {
        return this.coordinates.Contains(position);
    }

    /// <summary>
    /// Rectangle intersection. the zone.coordinates is a polyomino.
    /// </summary>
    /// <param name="rect"></param>
    /// <param name="isAdjacent"></param>
    /// <returns></returns>
    public List<Vector2> Intersect(Rect rect, out bool isAdjacent)
    {
        List<Vector2> coordsWithinRect = new List<Vector2>();
        isAdjacent = false;
        // Check each vector in the zone against the rect and the rect expanded by one tile.
        Rect rectExpand = new Rect(new Vector2(rect.position.x - 1, rect.position.y - 1), new Vector2(rect.size.x + 2, rect.size.y + 2));
        Vector2 rightBottomCorner = new Vector2(rectExpand.x + rectExpand.size.x, rectExpand.y);
        Vector2 leftTopCorner = new Vector2(rectExpand.x, rectExpand.y + rectExpand.size.y);
        foreach (Vector2 v2 in coordinates)
        {
            if (rect.Contains(v2))
            {
                coordsWithinRect.Add(v2);
                isAdjacent = true;
            }

            if (!isAdjacent && rectExpand.Contains(v2) && v2 != rectExpand.min && v2 != rectExpand.max && v2 != rightBottomCorner && v2 != leftTopCorner)
            {
                isAdjacent = true;
            }

        }
        return coordsWithinRect;
    }

    public void CalibrateTextAgain()
    {
        if (calibration != null)
        {
            Game.current.StopCoroutine(calibration);
        }

        // An empty zone never starts a new calibration, so its label keeps the last layout it had.
        if (coordinates.Count > 0)
        {
            calibration = Game.current.StartCoroutine(CalibrateText());
        }
    }

    /// <summary>
    /// Delays making the text to let the other zones finish initializing.
    /// </summary>
    /// <returns></returns>
    IEnumerator CalibrateText()
    {
        if(coordinates.Count == 0)
        {
            // Un-handled edge case. cachedMaxRect will not update.
            yield break;
        }
            
        cachedMaxRect = Rect.zero;
        GetMaxRect();
        // Waits until the async request has written a non-empty rect; if the result truly has zero
        // width and height, this loops every frame until it is stopped.
        while (cachedMaxRect.size.x == 0 && cachedMaxRect.size.y == 0)
        {
            yield return null;
        }
        CreateText();
        Rect rect = this.cachedMaxRect;
        var tmp = textObject.GetComponent<TextMeshPro>();
        var sizeInfo = rect.size;

        // Wide or square zones get horizontal text; taller zones have the text turned 90 degrees,
        // with the pivot moved to the top-left and the size swapped to match.
        if (sizeInfo.x >= sizeInfo.y)
        {
            tmp.rectTransform.pivot = new Vector2(0, 0);
            tmp.rectTransform.localEulerAngles = new Vector3(0, 0, 0);
            textObject.transform.localPosition = new Vector3(rect.x, rect.y, -1);
            // The size is doubled, which appears to match a text object scaled to half size; with
            // a 3x2 rect this gives 6x4.
            tmp.rectTransform.sizeDelta = new Vector2(rect.width * 2, rect.height * 2);

        }
        else
        {
            tmp.rectTransform.pivot = new Vector2(0, 1);
            tmp.rectTransform.localEulerAngles = new Vector3(0, 0, 90);
            textObject.transform.localPosition = new Vector3(rect.x, rect.y, -1);
            tmp.rectTransform.sizeDelta = new Vector2(rect.width * 2, rect.height * 2).Transpose(true);
        }

        tmp.textContainer.margins = new Vector4(0.15f, 0.15f, 0.15f, 0.15f);
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableAutoSizing = true;
        tmp.OverflowMode = TextOverflowModes.Truncate;
        tmp.fontSizeMax = 26;
        tmp.fontSizeMin = 8;
    }

    public Rect BoundingRect()
    {
        return Util.GetBoundRect(this.coordinates);
    }

    public virtual string DisplayName()
    {
        return this.type.ToString();
    }

    public void CreateText()
    {
        if (textObject == null)
        {
            // The container is looked up by name when a label is first made, and the label is
            // reused after that.
            zoneTextContainer = GameObject.Find("Zone Text Layer");
            textObject = Util.Create3D("TextMeshOverlay", new Vector3(0, 0, -0.1f), zoneTextContainer);
        }
        TextMeshPro innerText = textObject.GetComponent<TextMeshPro>();
        innerText.text = DisplayName();
        innerText.color = ZONE_TEXT_DEFAULT_COLOR;
        innerText.fontSize = 18;
    }

    public static void RegenAll()
    {
        foreach (Zone z in Game.current.Map().zones)
        {
            z.GenerateFlowfield();
        }
    }

}
