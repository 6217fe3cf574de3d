using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vectrosity;

/**
 * Translates the surrounding connections/nodes in a map to the correct sprite and/or rotation.
 */
public class RoadNodeBitmask
{
    public RoadNodeBitmask() { }

    // Dictionary used to index the node bitmask, determine the sprite and rotation to use. Filled below in buildIndex().
    private static Boolean indexBuilt = false;
    private static List<Vector3> rotations = new List<Vector3>(new Vector3[] { Vector3.zero, new Vector3(0, 0, 90), new Vector3(0, 0, 180), new Vector3(0, 0, 270) });
    public static Dictionary<int, RoadNodeBitmask.definition> index = new Dictionary<int, RoadNodeBitmask.definition>(); 
    public struct definition
    {
        public string sprite;
        public int rotation;
        public definition(string s, int i) { sprite = s; rotation = i; }
    }
    public static Dictionary<RoadNode, List<GameObject>> displayTexts = new Dictionary<RoadNode, List<GameObject>>();

    // Which centerline sprites go with which bitmask and rotation information.
    private static string[] taxiSpriteName;
    private static int[] taxiSpriteRotation;

    // Set to true to show masks on roads
    private static Boolean SHOW_MASK = false;

    /**
     * SetSprites() is called by map build/edit and by road and curb tools (RoadHelper.cs) to determine the proper sprite and rotation to
     * use for all tiles in the map.
     */
    public static void SetSprites(RoadNode node, int depth = 1)
    {
        // The index and taxiway tables are built lazily on first use, so every entry point must
        // pass through here before reading index, taxiSpriteName or taxiSpriteRotation.
        if (!indexBuilt)
        {
            buildIndex();
        }

        // Art is cleared before anything is rebuilt, so repeated calls replace the child sprites
        // instead of stacking them; children named "Arrow" or "Line" survive.
        ClearArt(node);

        // Determine bitmask based on orthogonal neighbors and turn on arrows if needed
        int bitmask = SetOrthogonalNeighbors(node);

        // Taxiway nodes take a separate path that uses only the 4-bit orthogonal mask (0 to 15)
        // and returns early, so they never reach the five-neighbour road mask below.
        if (node.prefix == "taxi")
        {
            // Taxi rules: final node arrows are the orthogonal neighbors
            node.forwardNeighbors.Clear();
            // For taxiways, every orthogonal neighbour, including the one-way nodes added by
            // SetOrthogonalNeighbors, becomes a place traffic can move on to.
            node.forwardNeighbors.AddRange(node.orthoNeighbors);

            SpriteRenderer sr;
            if ((sr = node.gameObject.GetComponent<SpriteRenderer>()) == null) { sr = node.gameObject.AddComponent<SpriteRenderer>(); }
            sr.sharedMaterial = Game.current.Map().OutdoorMaterial;

            // Sets a taxiway sprite based on its orthogonal neighbors
            sr.sprite = SpriteManager.Get(taxiSpriteName[bitmask]);
            // The rotation is reset before Rotate so that repeated refreshes do not add up; Rotate
            // alone is relative to the current rotation.
            sr.transform.localRotation = Quaternion.Euler(new Vector3(0, 0, 0));
            sr.transform.Rotate(new Vector3(0, 0, taxiSpriteRotation[bitmask]));
            // Taxiway base art sorts at -31000, below the road child sprites (-3100) and the
            // lights (-3199).
            sr.sortingOrder = -31000;

            // Check hidden/editing pass
            if (node.hidden)
            {
                // A hidden node is drawn half transparent only while it is disabled, and is
                // switched off entirely while it is enabled.
                if (!node.enabled)
                {
                    // Edit mode - semi-transparent
                    sr.enabled = true;
                    sr.color = new Color(1, 1, 1, 0.5f);
                }
                else
                {
                    // Play mode - hidden
                    sr.enabled = false;
                }
            }
            else
            {
                // REALLY show it
                sr.color = Color.white;
                sr.enabled = true;
                // Add taxiway lights to interior points
                // Note: they have to go on a child because of the way the sorting layer works
                GameObject lightObject = new GameObject();
                // Only the visible branch renames the node and adds a lights child. Hidden
                // taxiways get no lights, and ClearArt removes the previous lights child on the
                // next refresh because its name is neither "Arrow" nor "Line".
                node.gameObject.name = "Taxiway";
                lightObject.transform.SetParent(node.transform, false);

                lightObject.name = "Taxiway Lights";
                SpriteRenderer lightSr = lightObject.AddComponent<SpriteRenderer>();
                lightSr.sharedMaterial = Game.current.Map().OutdoorParticleMaterial;
                // The light sprite name is derived from the base name, so "Taxiway_03" becomes
                // "TaxiwayLight_03"; every base taxiway sprite therefore needs a matching light
                // sprite.
                lightSr.sprite = SpriteManager.Get(taxiSpriteName[bitmask].Replace("Taxiway", "TaxiwayLight"));
                lightSr.sortingOrder = -3199;
            }

            // depth limits the recursion. With the default of 1, the neighbours are refreshed with
            // depth 0 and stop there, which prevents endless mutual refreshing between adjacent
            // nodes.
            if (depth > 0)
            {
                // Arrows depend on orthogonal neighbors, so refresh the adjacent nodes
                foreach (RoadNode r in allAdjacentNodes(node, true))
                {
                    SetSprites(r, depth - 1);
                }
            }
            return;
        }


        // for other node types, refresh the neighbors' orthogonal links first
        foreach (RoadNode r in allAdjacentNodes(node))
        {
            // The neighbours' orthoNeighbors are refreshed first because the corner masks below
            // check links in both directions (the neighbour's list or this node's list). Stale
            // neighbour lists would give the wrong quarter sprites.
            SetOrthogonalNeighbors(r);
        }

        Boolean isDespawnNode = Spawner.instance.DespawnNodes.Contains(node);
        Boolean isSpawnNode = Spawner.instance.SpawnNodes.Contains(node);

        // rotations - will evaluate 4 times.
        foreach (Vector3 rotation in rotations)
        {
            Vector3 center;
            Vector2 NW, N, NE, E, SE;
            GetWorldPositions(node, rotation, out center, out NW, out N, out NE, out E, out SE);
            RoadNode _NW = RoadNode.At(NW), _N = RoadNode.At(N), _NE = RoadNode.At(NE), _E = RoadNode.At(E), _SE = RoadNode.At(SE);

            // Bit weights are NW=1, N=2, NE=4, E=8, SE=16. For example, links to N and E with no
            // corners give 2+8=10.
            bitmask = 0;
            if (_NW != null)
            {
                if (_NW.orthoNeighbors.Contains(node) || node.orthoNeighbors.Contains(_NW))
                {
                    bitmask += 1; // Strip
                }
            }
            if (_N != null)
            {
                if (_N.orthoNeighbors.Contains(node) || node.orthoNeighbors.Contains(_N))
                {
                    bitmask += 2; // Adjacent Road
                }
            }
            if (_NE != null)
            {
                if (_NE.orthoNeighbors.Contains(node) || node.orthoNeighbors.Contains(_NE))
                {
                    bitmask += 4; // Strip
                }
            }
            if (_E != null)
            {
                if (_E.orthoNeighbors.Contains(node) || node.orthoNeighbors.Contains(_E))
                {
                    bitmask += 8; // Adjacent Road
                }
            }
            if (_SE != null)
            {
                if (_SE.orthoNeighbors.Contains(node) || node.orthoNeighbors.Contains(_SE))
                {
                    bitmask += 16; // Strip
                }
            }

            //Spawn/Despawn weirdness
            if (isSpawnNode && rotation.z == 0 && (3 & bitmask) != 3)
            {
                bitmask |= 3; // Road
            }
            if (isSpawnNode && rotation.z == 90 && (24 & bitmask) != 24)
            {
                bitmask |= 24; // Road
            }
            if (isDespawnNode && rotation.z == 180 && (3 & bitmask) != 3)
            {
                bitmask |= 3; // Road
            }
            if (isDespawnNode && rotation.z == 270 && (24 & bitmask) != 24)
            {
                bitmask |= 24; // Road
            }

            // Determine special conditions
            // #1 - 3 lane/parallel to 2 lane/`T` node
            if (bitmask == 27 || bitmask == 31)
            {
                // some extra conditions
                Boolean cond1 = (bitmask & 2) == 2 && ((bitmask & 1) == 1 || (bitmask & 4) == 4);
                Boolean cond2 = (bitmask & 8) == 8 && ((bitmask & 4) == 4 || (bitmask & 16) == 16);
                // determine if parallel
                if (cond1 && isParallel(node, _N) && _NE != null) { bitmask = 32; }
                // When both conditions hold, this check runs after the one above and can overwrite
                // 32 with 33.
                if (cond2 && isParallel(node, _E) && _NE != null) { bitmask = 33; }
                // #2 - 3 lane/parallel to 4 lane/pair node
                if (bitmask == 27 && _NW != null && _N != null && _NE != null && _E != null && _SE != null)
                {
                    if (isParallel(_NE, _N) || isParallel(_NE, _E)) { bitmask = 34; }
                }
            }

            DisplayMaskText(node, center, bitmask.ToString());

            // Get sprite and rotation to add based on bitmask
            if (RoadNodeBitmask.index.ContainsKey(bitmask))
            {
                RoadNodeBitmask.definition def = RoadNodeBitmask.index[bitmask];
                // The child is placed at the rotated quarter centre: (0.5,0.5) turned 90 degrees
                // becomes (-0.5,0.5).
                SpriteRenderer sr = AddChildSprite(node, Quaternion.Euler(rotation) * new Vector2(0.5f, 0.5f));
                sr.sharedMaterial = Game.current.Map().OutdoorMaterial;
                sr.sprite = SpriteManager.Get(def.sprite);
                // The quarter's rotation is applied first, then the index rotation, so index
                // rotations are relative to the unrotated NW/N/NE/E/SE layout.
                sr.transform.localRotation = Quaternion.Euler(rotation) * Quaternion.Euler(new Vector3(0, 0, def.rotation));

                // REALLY Hidden - not shown in play mode & semi-transparent in edit mode
                if (node.hidden)
                {
                    sr.color = new Color(1, 1, 1, 0.5f);
                    sr.enabled = !node.enabled;
                }
                else
                {
                    sr.color = Color.white;
                }
            }
        }

        // Forward neighbours are computed after the neighbour links are refreshed, although
        // SetForwardNeighbors itself reads only positions and directions.
        SetForwardNeighbors(node);

        if (depth > 0)
        {
            // Arrows depend on orthogonal neighbors, so refresh the adjacent nodes
            foreach (RoadNode r in allAdjacentNodes(node, true))
            {
                SetSprites(r, depth - 1);
            }
        }
    }

    /**
     * Static mappings between bitmask index and white roadway sprites & rotations
     */
    private static void buildIndex()
    {
        // Taxiway
        taxiSpriteName = new string[] { "Taxiway_01", "Taxiway_01", "Taxiway_01", "Taxiway_02", // 0 1 2 3
                                        "Taxiway_01", "Taxiway_01", "Taxiway_02", "Taxiway_03", // 4 5 6 7
                                        "Taxiway_01", "Taxiway_02", "Taxiway_01", "Taxiway_03", // 8 9 10 11
                                        "Taxiway_02", "Taxiway_03", "Taxiway_03", "Taxiway_04" };// 12 13 14 15
        // This table runs in parallel with taxiSpriteName and is indexed by the 4-bit orthogonal
        // mask (up=1, right=2, down=4, left=8). Both tables must stay at 16 entries.
        taxiSpriteRotation = new int[] { 0, 0, 90, 180,
                                           0, 0, 90, 90,
                                          90, 270, 90, 180,
                                           0, 270, 0,   0 };

        // Roads, regular
        index = new Dictionary<int, RoadNodeBitmask.definition>();
        // no nearby matches
        index.Add(0, new RoadNodeBitmask.definition("RoadX_02", 270));

        // N strip or node
        index.Add(1, new RoadNodeBitmask.definition("RoadX_02", 270)); // no matter what's NE/NW
        // adjacent node to N
        index.Add(2, new RoadNodeBitmask.definition("IMPOSSIBLE", 0)); // also impossible

        // STRIP NODE STRIP N
        // NODE X NODE IS E
        // STRIP NODE STRIP S

        // strip or node in NW or NE (no middle node), don't care about each other
        index.Add(3, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(4, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(5, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(6, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(7, new RoadNodeBitmask.definition("RoadX_01", 270));
        // N exists, which forces both strips, `y` node is impossible!
        index.Add(8, new RoadNodeBitmask.definition("IMPOSSIBLE", 0));

        //N E: 9; +10; +11;
        index.Add(9, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(10, new RoadNodeBitmask.definition("RoadX_01", 270)); // whatever's NE doesn't matter after this
        index.Add(11, new RoadNodeBitmask.definition("RoadX_01", 270));

        // W E
        index.Add(12, new RoadNodeBitmask.definition("RoadX_01", 0));  // no matter what's N
        index.Add(13, new RoadNodeBitmask.definition("RoadX_01", 0));  // whatever's N doesn't matter after this

        // if E, node in N doesn't make sense
        index.Add(14, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(15, new RoadNodeBitmask.definition("RoadX_07", 0));

        // strip or node in NW or NE (no middle node), don't care about each other
        index.Add(16, new RoadNodeBitmask.definition("RoadX_02", 270));
        index.Add(17, new RoadNodeBitmask.definition("RoadX_02", 270));
        index.Add(18, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(19, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(20, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(21, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(22, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(23, new RoadNodeBitmask.definition("RoadX_01", 270));
        
        // W N
        index.Add(24, new RoadNodeBitmask.definition("RoadX_01", 0)); // whatever's SW doesn't matter after this
        index.Add(25, new RoadNodeBitmask.definition("RoadX_01", 0)); 

        // N R S
        index.Add(26, new RoadNodeBitmask.definition("RoadX_01", 270));
        index.Add(27, new RoadNodeBitmask.definition("RoadX_07", 90));

        // R S
        index.Add(28, new RoadNodeBitmask.definition("RoadX_01", 0));
        index.Add(29, new RoadNodeBitmask.definition("RoadX_01", 0)); 

        // W R S
        index.Add(30, new RoadNodeBitmask.definition("RoadX_07", 180));
        // W R S + N (special)
        index.Add(31, new RoadNodeBitmask.definition("RoadX_07", 90));
        
        // W R S + N + parallel
        index.Add(32, new RoadNodeBitmask.definition("RoadX_03", 180));
        // W R S + NE + parallel
        index.Add(33, new RoadNodeBitmask.definition("RoadX_03", 90));

        // W R S + other one-ways
        index.Add(34, new RoadNodeBitmask.definition("Road", 0));


        indexBuilt = true;
    }

    /**
     * GetWorldPositions returns the center and 5 neighboring grid positions, and adjusts 
     * for the rotation and position anchor (bottom left)
     */
    private static void GetWorldPositions(RoadNode node, Vector3 rotation,
     out Vector3 center, out Vector2 NW, out Vector2 N, out Vector2 NE, out Vector2 E, out Vector2 SE)
    {
        // The centre is lifted by z -1 so that the debug label draws in front of the tile; the
        // +1,+1 offset matches the Vector2.one shift used for the neighbour positions.
        center = (Vector3)node.bottomLeft + Quaternion.Euler(rotation) * new Vector2(0.5f, 0.5f) + new Vector3(1, 1, -1);
        // Offsets are measured from the node's bottom-left 2x2 square. Unrotated, NW is
        // (-0.5,1.5), which becomes bottomLeft+(0.5,2.5) after the +1 shift, before
        // WorldToGameCoords is applied.
        NW = Vector2.one + node.bottomLeft + Game.current.WorldToGameCoords(Quaternion.Euler(rotation) * new Vector2(-0.5f, 1.5f));
        N = Vector2.one + node.bottomLeft + Game.current.WorldToGameCoords(Quaternion.Euler(rotation) * new Vector2(0.5f, 1.5f));
        NE = Vector2.one + node.bottomLeft + Game.current.WorldToGameCoords(Quaternion.Euler(rotation) * new Vector2(1.5f, 1.5f));
        E = Vector2.one + node.bottomLeft + Game.current.WorldToGameCoords(Quaternion.Euler(rotation) * new Vector2(1.5f, 0.5f));
        SE = Vector2.one + node.bottomLeft + Game.current.WorldToGameCoords(Quaternion.Euler(rotation) * new Vector2(1.5f, -0.5f));
    }

    private static void ClearArt(RoadNode node)
    {
        if (SHOW_MASK)
        {
            // Debug labels for masks
            if (displayTexts.ContainsKey(node))
            {
                foreach (var label in displayTexts[node])
                {
                    GameObject.Destroy(label);
                }
            }
            displayTexts[node] = new List<GameObject>();
        }

        // remove added child sprites
        foreach (Transform child in node.transform)
        {
            // Children are destroyed by name, so any child art that must survive a refresh has to
            // be named "Arrow" or "Line".
            if (child.gameObject.name != "Arrow" && child.gameObject.name != "Line")
            {
                // Destroy is deferred to the end of the frame, so the destroyed children still
                // exist while the new ones are added during this call.
                GameObject.Destroy(child.gameObject);
            }
        }
    }

    private static void DisplayMaskText(RoadNode node, Vector3 position, String what)
    {
        if(SHOW_MASK)
        {
            var t = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), Game.Instance().gameObject);
            t.GetComponent<TextMesh>().anchor = TextAnchor.MiddleCenter;
            t.GetComponent<TextMesh>().color = Color.white;
            t.GetComponent<TextMesh>().fontSize = 9;
            t.GetComponent<Renderer>().sortingLayerName = "Atmosphere";
            t.transform.position = position;
            t.GetComponent<TextMesh>().text = what;
            // This relies on ClearArt having created displayTexts[node] earlier in the same
            // SetSprites call.
            displayTexts[node].Add(t);
        }
    }

    // Adds a sprite (instance) as a child of the node.
    private static SpriteRenderer AddChildSprite(RoadNode node, Vector2 localPosition)
    {
        GameObject lightObject = new GameObject($"Sprite {localPosition}");

        SpriteRenderer lightSr = lightObject.AddComponent<SpriteRenderer>();
        lightSr.sortingOrder = -3100;
        lightSr.sharedMaterial = Game.current.Map().OutdoorMaterial;
        lightObject.transform.SetParent(node.transform);

        lightObject.transform.localPosition = localPosition;
        return lightSr;
    }

    private static Boolean isAllRamp(RoadNode node, Vector2 direction)
    {
        int x = 0;
        int y = 0;

        if (direction == Vector2.up)
        {
            y = (int)node.size.y;
        }
        if (direction == Vector2.down)
        {
            y = -1;
        }
        if (direction == Vector2.left)
        {
            x = -1;
        }
        if (direction == Vector2.right)
        {
            x = (int)node.size.x;
        }

        for (int i = 0; i < node.size.x; i++)
        {
            // The scan walks along the side one tile past the node. Note that it always takes
            // size.x steps, even for the left and right sides.
            GameTile tile = Game.current.Map().layers[GameMapLayer.BASE].GetTileAt((int)node.bottomLeft.x + x, (int)node.bottomLeft.y + y);
            if (tile == null || tile.name != "Ramp")
            {
                return false;
            }
            if (direction == Vector2.up || direction == Vector2.down)
            {
                x++;
            } 
            if (direction == Vector2.left || direction == Vector2.right)
            {
                y++;
            }
        }

        return true;
    }

    private static Boolean isParallel(RoadNode a, RoadNode b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        if (a.direction == b.direction)
        {
            // horizontal lanes are parallel when they sit on different rows, vertical ones on different columns
            if (a.direction == Vector2.left || a.direction == Vector2.right)
            {
                // Equal direction alone is not enough: two lanes running the same way count as
                // parallel only if they sit side by side rather than in line.
                return a.bottomLeft.y != b.bottomLeft.y;
            }
            else
            {
                return a.bottomLeft.x != b.bottomLeft.x;
            }
        }

        return false;
    }

    public static List<RoadNode> allAdjacentNodes(RoadNode node, Boolean anyType = false)
    {
        List<RoadNode> adjacentNodes = new List<RoadNode>();
        RoadNode adjacentNode;
        // Corners are included so that diagonal neighbours are refreshed too. A node larger than
        // one tile can cover several perimeter cells, which is why duplicates are filtered out.
        foreach (Vector2 perimeter in Perimeter(node, includeCorners: true))
        {
            if ((adjacentNode = RoadNode.At(perimeter)) != null)
            {
                if (anyType || adjacentNode.prefix == node.prefix)
                {
                    if (!adjacentNodes.Contains(adjacentNode))
                    {
                        adjacentNodes.Add(adjacentNode);
                    }
                }
            }
        }
        return adjacentNodes;
    }

    public static List<Vector2> Perimeter(RoadNode node, Boolean includeCorners = false)
    {
        List<Vector2> nodes = new List<Vector2>();

        Vector2 NW = node.bottomLeft - Vector2.one;
        // The ring runs from bottomLeft-1 to bottomLeft+size inclusive. For a 2x2 node at (4,4),
        // that is x and y from 3 to 6, giving 12 cells.
        Vector2 SE = node.bottomLeft + node.size;
        Vector2 SW = new Vector2(NW.x, SE.y);
        Vector2 NE = new Vector2(SE.x, NW.y);

        for (int y = (int)NW.y; y <= (int)SE.y; y++)
        {
            for (int x = (int)NW.x; x <= (int)SE.x; x++)
            {
                if (x == NW.x || y == NW.y || x == SE.x || y == SE.y)
                {
                    Vector2 pnt = new Vector2(x, y);
                    // The naming here is flipped (y grows north, yet NW takes the smaller y), but
                    // the four points are still exactly the ring's corners.
                    if (includeCorners || (pnt != NW && pnt != SE && pnt != SW && pnt != NE))
                    {
                        if (pnt.IsValidMapPosition())
                        {
                            nodes.Add(pnt);
                        }
                    }
                }
            }
        }

        return nodes;
    }

    /**
     * SetForwardNeighbors takes a node, and populates its arrow data based on
     * the type and sizes of the nodes to the immediate front, left, and right sides
     *  - X X X
     *  - S 2 X
     *  - S S S
     * 
     * 
     * Slightly different layout/structure form than SetOrthogonalNeighbors, because arrows need: forward and turn (strip needs forward)
     */
    public static void SetForwardNeighbors(RoadNode node)
    {
        node.forwardNeighbors.Clear();

        Vector2 forward = node.direction;
        Vector2 backwards = -1 * node.direction;
        Vector2 left = Quaternion.Euler(new Vector3(0, 0, 90)) * node.direction;
        Vector2 right = Quaternion.Euler(new Vector3(0, 0, 270)) * node.direction;

        // Index layout for direction up, relative to bottomLeft: 0,1,2 run up the left column, 3
        // and 4 form the row in front, and 5,6,7 run down the right column. Each pair of indices
        // has to hit the same node to count.
        List<Vector2> positions = GetForwardPositions(node);

        // add Left turn lanes - if front-left (4,1) is strip and front-far-left (5,2) matches in direction (strip not corner)
        RoadNode tmp;
        RoadNode frontLeft = SameNode(positions[0], positions[1]);
        if (frontLeft != null && frontLeft.direction == left)
        {
            node.forwardNeighbors.Add(frontLeft);
        }

        // add Right turn lanes - if front-right (4,3) is strip and front-far-right (5,6) matches in direction (strip not corner)
        RoadNode frontRight = SameNode(positions[6], positions[7]);
        if (frontRight != null && frontRight.direction == right)
        {
            node.forwardNeighbors.Add(frontRight);
        }

        // add Forward turn lane - if middle middle node (0,1) is a strip
        RoadNode frontMiddle = SameNode(positions[3], positions[4]);
        // A node straight ahead is accepted in any direction except head-on toward this node.
        if (frontMiddle != null && frontMiddle.direction != backwards)
        {
            node.forwardNeighbors.Add(frontMiddle);
        }

        // add Right turn lanes - if front-left (1,2) is strip and front-far-left (2,2) matches direction (strip not corner)
        if ((tmp = SameNode(positions[1], positions[2])) != null)
        {
            RoadNode frontLeftSideLeft2 = tmp;
            if (frontLeftSideLeft2.direction == forward || frontLeftSideLeft2.direction == left)
            {
                node.forwardNeighbors.Add(frontLeftSideLeft2);
            }
        }

        // add Right turn lanes - if front-right (5,7) is strip and front-far-right (6,6) matches direction (strip not corner)
        if ((tmp = SameNode(positions[5], positions[6])) != null)
        {
            RoadNode frontRightSideRight2 = tmp;
            if (frontRightSideRight2.direction == forward || frontRightSideRight2.direction == right)
            {
                node.forwardNeighbors.Add(frontRightSideRight2);
            }
        }

        // add Forward turn lanes - if middle left node is a strip and middle far left node is a strip
        if ((tmp = SameNode(positions[2], positions[3])) != null)
        {
            RoadNode frontLeftFront = tmp;
            if (frontLeftFront.direction == forward || frontLeftFront.direction == left)
            {
                node.forwardNeighbors.Add(frontLeftFront);
            }
        }

        // add Forward turn lanes - if middle right node is a strip and far middle node is a strip
        if ((tmp = SameNode(positions[4], positions[5])) != null)
        {
            RoadNode frontRightFront = tmp;
            if (frontRightFront.direction == forward || frontRightFront.direction == right)
            {
                node.forwardNeighbors.Add(frontRightFront);
            }
        }

        // add Left or Right turn lanes (special conditions pass 2)
        RoadNode p2 = RoadNode.At(positions[2]);
        RoadNode frontLeftTo;
        if (p2 != null && (frontLeftTo = p2).direction == forward)
        {
            node.forwardNeighbors.Add(frontLeftTo);
        }

        RoadNode p5 = RoadNode.At(positions[5]);
        RoadNode frontRightTo;
        if (p5 != null && (frontRightTo = p5).direction == forward)
        {
            node.forwardNeighbors.Add(frontRightTo);
        }

    }

    /**
     * Small util function to determine if the two positions are filled with the same exact node (not just same direction)
     * so we don't add it twice, or it's not valid for arrows
     * 
     * returns the same node, or null if it's not the same node in both positions
     */
    private static RoadNode SameNode(Vector2 p1, Vector2 p2)
    {
        RoadNode test1 = RoadNode.At(p1);
        RoadNode test2 = RoadNode.At(p2);
        // Both cells must belong to one node; two different nodes, or empty cells, give null.
        if (test1 != null && test1 == test2)
        {
            return test1;
        }
        return null;
    }

    /**
     * Returns the 8 grid positions around the front of the node (left side, front row, right side),
     * rotated to match node.direction and shifted to the node's position.
     *
     * The index pos is used to help determine Left and Right arrows on the road.
     */
    private static List<Vector2> GetForwardPositions(RoadNode node)
    {
        List<Vector2> positions = new List<Vector2>();
        positions.Add(new Vector2(-1, 0)); // 0
        positions.Add(new Vector2(-1, 1)); // 1
        positions.Add(new Vector2(-1, 2)); // 2
        positions.Add(new Vector2(0, 2)); // 3
        positions.Add(new Vector2(1, 2)); // 4
        positions.Add(new Vector2(2, 2)); // 5
        positions.Add(new Vector2(2, 1)); // 6
        positions.Add(new Vector2(2, 0)); // 7

        // Translate: rotate and shift all evaluation nodes based on the direction of each node.
        // Rotate
        Vector3 quaternion = Vector3.zero;
        // start node (position 0, 0) is a corner, not always aligned with everything else
        Vector2 start = Vector2.zero;
        // Rotating the offsets about the origin moves them outside the 2x2 footprint, so start
        // shifts them back. For example, when facing down by 180 degrees, (-1,0) becomes (1,0) and
        // then (2,1) after adding (1,1).
        if (node.direction == Vector2.left)
        {
            start = Vector2.right; // lateral
            quaternion = new Vector3(0, 0, 90);
        }
        else if (node.direction == Vector2.down)
        {
            start = Vector2.one; // diagonal
            quaternion = new Vector3(0, 0, 180);
        }
        else if (node.direction == Vector2.right)
        {
            start = Vector2.up; // lateral
            quaternion = new Vector3(0, 0, 270);
        }
        // else... No rotation needed: node.direction is Vector2.up, skip rotation

        // Shift X, Y by square starting point
        for (int i = 0; i < positions.Count; i++)
        {
            positions[i] = node.bottomLeft + start + (Vector2)(Quaternion.Euler(quaternion) * (Vector3)positions[i]);
        }

        // return shifted and rotated game coordinates
        return positions;
    }

    /**
     * Sets node.orthoNeighbors and returns the orthogonal neighbor bitmask
     */
    private static int SetOrthogonalNeighbors(RoadNode node)
    {
        node.orthoNeighbors.Clear();
        int bitmask = 0;

        //  Make the 4 orthogonal (directional) checks...   (node is `.`)
        //  X | 0 | X
        // ---|---|---
        //  3 | . | 1
        // ---|---|---
        //  X | 2 | X
        RoadNode a;
        Vector2[] directions = new Vector2[] { Vector2.up, Vector2.right, Vector2.down, Vector2.left };

        // Add bitmask values in order - so index 0, 1, 2, 3
        for (int i = 0; i < 4; i++)
        {
            a = OrthogonalNeighbor(node, directions[i]);
            if (a != null)
            {
                // Up=1, right=2, down=4, left=8. For example, up and left gives 9, which indexes
                // the taxiway tables.
                bitmask += (int)Mathf.Pow(2, i);
            }
            if (a != null)
            {
                node.orthoNeighbors.Add(a);
            }
        }

        // One-way nodes added here are not counted in the bitmask, so they change movement links
        // but not the taxiway sprite choice.
        if (node.isTaxi)
        {
            // Taxiway: One-ways are added always
            foreach(Vector2 p in Perimeter(node))
            {
                RoadNode p1;
                if ((p1 = RoadNode.At(p)) != null && p1.isOneWay && !node.orthoNeighbors.Contains(p1))
                {
                    node.orthoNeighbors.Add(p1);
                }
            }
        }

        if (node.isOneWay)
        {
            foreach (Vector2 p in OW_2x2OffsetForwardTestPositions(node))
            {
                RoadNode p1;
                if ((p1 = RoadNode.At(p)) != null)
                {
                    // A one-way successor is linked only if it does not face back at this node and
                    // its entry edge touches this node's exit.
                    if (!node.orthoNeighbors.Contains(p1) && p1.direction != -1 * node.direction && OW_StartPositions(p1).Contains(p))
                    {
                        node.orthoNeighbors.Add(p1);
                    }
                }
            }
        }

        return bitmask;
    }

    /**
     * Given the direction, determines if `node` has an orthogonal neighbor of the same type in that direction,
     * aligned with the node's bottom left corner.
     *     
     * returns the neighboring node or null
     */
    private static RoadNode OrthogonalNeighbor(RoadNode node, Vector2 testDirection)
    {
        RoadNode orthoNeighbors;
        // The neighbour must start exactly one node size away with the same bottom-left, so a
        // neighbour of a different size or offset is not an orthogonal neighbour.
        Vector2 compareBottomLeft = node.bottomLeft + node.size.Times(testDirection);
        RoadNode testNode = RoadNode.At(compareBottomLeft);
        if ((orthoNeighbors = testNode) != null && orthoNeighbors.prefix == node.prefix &&
            orthoNeighbors.bottomLeft == compareBottomLeft)
        {
            // skip if oneway is colliding
            if (node.isOneWay)
            {
                // One-way links are refused when going backward against either node, or when the
                // two nodes face opposite directions.
                if (testDirection != -1 * node.direction && testDirection != -1 * orthoNeighbors.direction &&
                orthoNeighbors.direction != -1 * node.direction)
                {
                    return orthoNeighbors;
                }
                return null;
            }
            return orthoNeighbors;
        }
        return null;
    }

    /**
     * Returns the two positions at the entry edge of a one-way node.
     */
    public static List<Vector2> OW_StartPositions(RoadNode node)
    {
        List<Vector2> positions = new List<Vector2>();
        if (node.direction == Vector2.up)
        {
            positions.Add(node.bottomLeft);
            positions.Add(node.bottomLeft + Vector2.right);
        } else if (node.direction == Vector2.down)
        {
            positions.Add(node.bottomLeft + Vector2.up);
            positions.Add(node.bottomLeft + Vector2.one);
        }
        else if (node.direction == Vector2.left)
        {
            positions.Add(node.bottomLeft + Vector2.right);
            positions.Add(node.bottomLeft + Vector2.one);
        }
        else // (node.direction == Vector2.right)
        {
            positions.Add(node.bottomLeft);
            positions.Add(node.bottomLeft + Vector2.up);
        }

        return positions;
    }

    /**
     * Returns a list of two ending positions:
     * the start positions shifted one step along the node's direction.
     */
    public static List<Vector2> OW_EndPositions(RoadNode node)
    {
        List<Vector2> positions = OW_StartPositions(node);
        // The shift is a single cell, so for a 2-tile node the end positions are its exit-side
        // cells, not cells outside it.
        positions[0] = positions[0] + node.direction;
        positions[1] = positions[1] + node.direction;
        return positions;
    }

    /**
     * Returns the positions orthogonally adjacent to the node's end positions
     * that are not covered by the node itself.
     */
    private static List<Vector2> OW_2x2OffsetForwardTestPositions(RoadNode node)
    {
        List<Vector2> toAdd = new List<Vector2>();
        List<Vector2> covered = node.CoveredGameTiles();
        List<Vector2> directions = new List<Vector2>{ Vector2.up, Vector2.down, Vector2.right, Vector2.left };

        Vector2 position;
        foreach(Vector2 end in OW_EndPositions(node))
        {
            foreach(Vector2 dir in directions)
            {
                if (!covered.Contains(position = end + dir))
                {
                    toAdd.Add(position);
                }
            }
        }

        return toAdd;
    }
}
