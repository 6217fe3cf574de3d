/*
 * Spreads the members of a queue over walkable, empty tiles around an object or a queue path,
 * sorted into distance tiers. Calculate puts the origin tiles in tier 0: the usable markers of a
 * smart object, or the bumped endpoint of a queue geometry. It then grows each next tier by one
 * orthogonal step and never visits a tile twice. Enqueue and dequeue hooks call MaybeRecalculate,
 * which rebuilds only while dirty is set; map changes set it. GetPseudoMarker maps a place in line
 * to a tier and a random point in one of its tiles, and PathToSubnode and getFacingAtSpot walk the
 * queue geometry's nodes.
 */
using UnityEngine;
using System.Collections.Generic;

public class AdhocQueueGeometry
{

    public SmartObject smartObject;
    public SmartQueueGeometry geometry;

    /// <summary>
    /// Total number of tiles across all tiers, reset by ResetDictionary and counted up in
    /// Calculate; GetPseudoMarker divides the queue size by it.
    /// </summary>
    public int count;


    /// <summary>
    /// Tier index (distance in steps from the origins) to the tiles at that distance; null until
    /// the first Calculate.
    /// </summary>
    Dictionary<int, List<Vector2>> pseudoMarkers;
    /// <summary>
    /// Starts true so the first enqueue or dequeue builds the tiers; only Calculate clears it and
    /// only a map change sets it again, so queue changes alone do not rebuild.
    /// </summary>
    public bool dirty = true;
    public List<Vector2> origins = new List<Vector2>();

    static bool DEBUG_SHOW_TIERS = false;
    /// <summary>
    /// The four orthogonal unit steps used to grow each tier; diagonals are never taken.
    /// </summary>
    static List<Vector2> neighbors = new List<Vector2>(new Vector2[] { Vector2.up, Vector2.right, Vector2.down, Vector2.left });
    /// <summary>
    /// Number of tiers, so tiles can be at most four steps from an origin.
    /// </summary>
    int depth = 5;
    public List<Vector2> footprint = new List<Vector2>();

    public AdhocQueueGeometry(SmartObject smartObject)
    {
        this.smartObject = smartObject;

        // Without a placeable object no footprint is taken and no hooks are registered, so the
        // tiers are never rebuilt through them.
        if (null == smartObject.placeableObject)
        {
            Debug.Log(smartObject.name);
        }

        if (null != smartObject.placeableObject)
        {
            footprint.AddRange(smartObject.placeableObject.CoveredGameTiles());

            smartObject.manager.onEnqueueHooks.Add(()=>
            {
                MaybeRecalculate();
            });

            smartObject.manager.onDequeueHooks.Add(() =>
            {
                MaybeRecalculate();
            });

            // Only marks the tiers stale; the rebuild waits for the next enqueue or dequeue.
            Game.current.Map().onModified.Add(() =>
            {
                dirty = true;
            });
        }
    }

    public AdhocQueueGeometry(SmartQueueGeometry geo)
    {
        geometry = geo;
        geometry.queue.onEnqueueHooks.Add(() =>
        {
            MaybeRecalculate();
        });
        geometry.queue.onDequeueHooks.Add(() =>
        {
            MaybeRecalculate();
        });
        Game.current.Map().onModified.Add(() =>
        {
            dirty = true;
        });
    }

    public override string ToString()
    {
        // Used in log lines: the smart object when built from one, else a fixed label.
        return null == geometry ? smartObject.ToString() : "SmartQueueGeometry";
    }

    void ResetDictionary()
    {
        count = 0;
        pseudoMarkers = new Dictionary<int, List<Vector2>>();
        // Every tier gets an empty list, so later code can index any tier below depth even when
        // Calculate stops early.
        for (int counter = 0; counter < depth; ++counter)
        {
            pseudoMarkers[counter] = new List<Vector2>();
        }
    }

    void GetCurrentOrigins()
    {
        if (null != smartObject)
        {
            origins.Clear();
            foreach (var marker in smartObject.placeableObject.Markers())
            {
                // WARNING: Only supports Markers.PaxOnly or Marker.Agent as a Receiver type. Equating these will cause problems if you actually want animals using this
                if (marker.receiverType == Marker.ReceiverType.PaxOnly || marker.receiverType == Marker.ReceiverType.Any)
                {
                    Vector2 point = Game.current.WorldToGameCoords(marker.worldPosition());

                    // A marker inside the object's own footprint is moved one step against its
                    // direction, but only onto a walkable tile with no object, so the queue starts
                    // next to the object rather than on it.
                    if (footprint.Contains(point))
                    {
                        Vector2 n = (-marker.direction).normalized;
                        Vector2 npt = point + n;

                        if (Game.current.Map().IsProperty(Cell.Property.Walkable, npt))
                        {
                            if (null == Game.current.Map().FindObjectAt(npt))
                            {
                                point += n;
                            }
                        }
                    }
                    origins.Add(point);
                }
            }
        }
        else
        {
            // Queue geometry mode: the footprint is re-read on each call, and the single origin is
            // the geometry's bumped endpoint.
            footprint = geometry.CoveredGameTiles();
            origins.Clear();
            origins.Add(geometry.bumpedEndpoint);
        }
    }

    public void MaybeRecalculate()
    {
        if (dirty)
        {
            // A smart object is only rebuilt while its queue is on and its manager is not flagged
            // as geometry.
            if (null != smartObject && smartObject.queueEnabled && !smartObject.manager.isGeometry)
            {
                Calculate();
            } else if (null != geometry)
            {
                Debug.Log("<b>Recalculate adhoc</b> " + ToString() + " footprint=" + geometry.path.Count);
                Calculate();
            }
        }
    }

    public void Calculate()
    {
        float start2 = Time.realtimeSinceStartup;
        ResetDictionary();

        GetCurrentOrigins();

        // Footprint and origin tiles are excluded up front, and each tile added later joins this
        // list, so no tile lands in two tiers.
        List<Vector2> exclude = new List<Vector2>();
        exclude.AddRange(footprint);
        exclude.AddRange(origins);

        foreach (var vec in origins)
        {
            // The origins form tier 0 as they are, with no walkability check.
            pseudoMarkers[0].Add(vec);
            count++;
        }

        for (int counter = 1; counter < depth; ++counter)
        {
            var markers = pseudoMarkers[counter - 1];
            foreach (var vec in markers)
            {
                foreach (var n in neighbors)
                {
                    var newVec = vec + n;
                    // A neighbour joins the current tier only if it is new, walkable and has no
                    // object on it.
                    if (
                       (!exclude.Contains(newVec)) &&
                       Game.current.Map().IsProperty(Cell.Property.Walkable, newVec) &&
                       null == Game.current.Map().FindObjectAt(newVec)

                    )
                    {
                        pseudoMarkers[counter].Add(newVec);
                        exclude.Add(newVec);
                        count++;
                    }
                }
            }
            // An empty tier cannot seed the next one, so the spread stops here and the rest stay
            // empty.
            if (pseudoMarkers[counter].Count == 0) break;
        }
        dirty = false;

        // Debug only: writes each tile's tier number into the scene and logs the tier sizes and
        // build time.
        if (DEBUG_SHOW_TIERS)
        {
            string s = string.Empty;
            for (int counter = 0; counter < depth; ++counter)
            {
                s += "Dist=" + counter + " tiles is " + (pseudoMarkers.ContainsKey(counter) ? pseudoMarkers[counter].Count : 0) + "\n";
                if (pseudoMarkers.ContainsKey(counter))
                {
                    foreach (var vec in pseudoMarkers[counter])
                    {
                        s += "\t" + vec + "\n";

                        GameObject obj = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
                        obj.GetComponent<TextMesh>().anchor = TextAnchor.UpperLeft;
                        obj.GetComponent<TextMesh>().color = Color.white;
                        obj.GetComponent<TextMesh>().fontSize = 14;
                        obj.GetComponent<Renderer>().sortingLayerName = "Atmosphere";

                        // The 0.5 offset puts the label in the middle of the tile.
                        obj.transform.position = (Vector3)vec + new Vector3(0.5f, 0.5f, -1);
                        obj.GetComponent<TextMesh>().text = counter.ToString();
                    }
                }
            }

            Debug.Log("CalculatePseudoMarkers <b>" + ToString() + "</b> Time: " + (Time.realtimeSinceStartup - start2) * 1000 + "ms:\n" + s);
        }
    }

    public bool GetPseudoMarker(Agent.BaseAgent agent, bool isWanderingAlready, float queueSize, int positionInLine, out Vector2 newPosition, out int tierID)
    {
        float start = Time.realtimeSinceStartup;
        newPosition = Vector2.zero;
        var mePosition = Game.current.WorldToGameCoords(agent.transform.position);


        // The queue size is raised to at least the caller's place in line, so the tiers are sized
        // for that place.
        queueSize = Mathf.Max(queueSize, positionInLine);
        // Share of the queue per tile, rounded up; e.g. a queue of 10 over 20 tiles gives
        // ceil(0.5) = 1.
        int nPerTileAvg = (int)Mathf.Ceil(queueSize / count);
        float counted = 0;
        tierID = 0;
        // Before the first Calculate the smart object's own pseudo marker is used and tierID stays
        // 0.
        if (null == pseudoMarkers)
        {
            newPosition = smartObject.PseudoMarker(agent);
            return true;
        }
        while (tierID < depth)
        {
            if (pseudoMarkers.ContainsKey(tierID) && pseudoMarkers[tierID].Count > 0)
            {

                // Tier capacity is tiles times the per-tile share, tripled for tier 0 and doubled
                // for tier 1, so the front of the line packs closer to the origin.
                int availableSpots = pseudoMarkers[tierID].Count * nPerTileAvg;
                if (tierID == 0)
                {
                    availableSpots = Mathf.CeilToInt(availableSpots * 3f);
                }

                if (tierID == 1)
                {
                    availableSpots = Mathf.CeilToInt(availableSpots * 2f);
                }
              
                counted += availableSpots;
                // Capacities add up tier by tier. With 1 per tile, 2 tiles in tier 0 and 4 in tier
                // 1: tier 0 holds 6, so place 4 stays there, while place 7 passes 6 and lands in
                // tier 1, where 6 + 8 = 14 > 7.
                if (counted > positionInLine)
                {
                    // An agent already wandering takes the tile in the chosen tier nearest to it,
                    // so it moves less; others take a random tile.
                    if (isWanderingAlready)
                    {
                        Vector2 tmp = newPosition;
                        float closest = float.PositiveInfinity;
                        foreach (Vector2 marker in pseudoMarkers[tierID])
                        {
                            float distance = Vector2.Distance(marker, mePosition);
                            if (distance < closest)
                            {
                                closest = distance;
                                tmp = marker;
                            }
                        }
                        newPosition = tmp;
                        // The random offset below 1 on each axis keeps the point inside the chosen
                        // tile, so agents on one tile do not stack.
                        newPosition = newPosition + new Vector2(Random.Range(0f, .999f), Random.Range(0f, .999f));
                    }
                    else
                    {
                        newPosition = pseudoMarkers[tierID][Random.Range(0, pseudoMarkers[tierID].Count)];
                        newPosition = newPosition + new Vector2(Random.Range(0f, .999f), Random.Range(0f, .999f));
                    }

                    if (agent.debugger)
                    {
                        Debug.Log("GetPseudoMarker " + (Time.realtimeSinceStartup-start)*1000f + "ms for " + positionInLine + "st queueSize=" + 
                              queueSize + " nPerTileAvg=" + nPerTileAvg + " counted=" + counted + " found on tier " + tierID + " at " + newPosition);
                    }

                    return true;
                }
            }
            ++tierID;
        }

        Debug.Log("FALSE for pos="+positionInLine+" queueSize="+queueSize+" spots=" + count + " nPerTileAvg=" + nPerTileAvg + " counted=" + counted);
        // Reached only when every tier's capacity added up stays at or below the place in line.
        return false;
    }

    /// <summary>
    /// Builds a world-space path along the queue geometry's nodes from the node at me toward the
    /// node for positionInLine, ending at that place's subnode position; needs the geometry
    /// constructor.
    /// </summary>
    public List<Vector2> PathToSubnode(Vector2 me, int positionInLine, out bool isFarAway)
    {
        isFarAway = false;
        List<Vector2> path = new List<Vector2>();
        SmartQueueGeometry.Node meNode = geometry.GetNode(me);
        SmartQueueGeometry.Node qNode = geometry.GetNode(positionInLine);
        Vector2 destination = qNode.GetRealPosition(geometry.GetSubnodeIndex(positionInLine));

        // Empty path means the caller is already at its spot.
        if (me == destination) // already there, pax
        {
            return path;
        }

        int meNodeIndex = geometry.nodes.IndexOf(meNode);
        int destNodeIndex = geometry.nodes.IndexOf(qNode);

        // First follow nodes.
        for (int node = meNodeIndex - 1; node > destNodeIndex; --node)
        {
            path.Add(Game.current.GameToWorldCoords(geometry.nodes[node].gamePosition));
        }

        // If the pax is too far, recalculate at nest node
        if (Mathf.Abs(destNodeIndex - meNodeIndex) > 1)
        {
            isFarAway = true;
        }

        path.Add(destination);
        return path;
    }

    /// <summary>
    /// Facing for a place in line: the unit vector from that place's node toward the node of the
    /// place three ahead; the first three places (0 to 2) get zero.
    /// </summary>
    public Vector2 getFacingAtSpot(int positionInLine)
    {
        if (positionInLine < 3) return Vector2.zero;
        SmartQueueGeometry.Node ownNode = geometry.GetNode(positionInLine - 3);
        SmartQueueGeometry.Node qNode = geometry.GetNode(positionInLine);
        return (ownNode.gamePosition - qNode.gamePosition).normalized;
    }
}
