/*
 * Builds one sector from a map-wide grid of sector IDs indexed [x][y], where 0 marks tiles in no
 * sector. The constructor scans every map tile and collects the sector's tiles, edge tiles and
 * objects, the IDs of bordering sectors (with and without security-divider tiles), and whether the
 * sector is indoors or touches another sector. It also computes its mean centre. Neighbour IDs
 * become Sector objects lazily through Game.current.Sectors_ByID, so bordering sectors must be
 * registered there before those properties are read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Agent;

public class Sector
{
	private static Vector2[] four_neighbors =  new Vector2[] {Vector2.left, Vector2.right, Vector2.up, Vector2.down};

    public bool isSecure;
    FlowFieldSet FFSet;
    public int id;
	public bool Indoors;
	public readonly Vector2 Center;

    public List<PlaceableObject>	objects = new List<PlaceableObject>();
    public List<SmartObject> smartObjects = new List<SmartObject>();
    public List<Vector2>            coordinates = new List<Vector2>();
    public List<Vector2>            perimeter = new List<Vector2>();
    List<int>                   adjacentSectorIDs = new List<int>();
    List<Sector>                _adjacentSectors = new List<Sector>();

    List<int> adjacentSectorIDs_excludingSecurityDividers = new List<int>();
    List<Sector> _adjacentSectors_excludingSecurityDividers = new List<Sector>();

    public Sector(int sectorID, int[][] sectorData) 
	{
        id = sectorID;

		for (int x = 0; x < Game.current.size_x; x++) {
			for (int y = 0; y < Game.current.size_y; y++) {
                // sectorData is indexed [x][y], while placeableObjects below is indexed [y][x];
                // both address the same tile.
                if (sectorData[x][y] == sectorID) {
					coordinates.Add(new Vector2(x, y));

					if (isPerimeter(new Vector2(x, y), sectorData)) {
						perimeter.Add(new Vector2(x, y));
                        // Adjacency is searched only from perimeter tiles; duplicates found from
                        // neighbouring edge tiles are removed after the scan.
                        adjacentSectorIDs.AddRange(FindAdjacentSectorIDs(new Vector2(x, y), sectorData));
                        adjacentSectorIDs_excludingSecurityDividers.AddRange(FindAdjacentSectorIDs(new Vector2(x, y), sectorData, false));
					}

					if (Game.current.Map().placeableObjects[y][x] != null && !objects.Contains(Game.current.Map().placeableObjects[y][x])) {
						objects.Add(Game.current.Map().placeableObjects[y][x]);

						if (Game.current.Map().placeableObjects[y][x].smartObj != null) {
							smartObjects.Add(Game.current.Map().placeableObjects[y][x].smartObj);
						}
					}
				}
			}
		}

		adjacentSectorIDs = adjacentSectorIDs.Distinct().ToList();
        adjacentSectorIDs_excludingSecurityDividers = adjacentSectorIDs_excludingSecurityDividers.Distinct().ToList();
        // Assumes the sector has at least one tile: indoors status is read from its first tile
        // only, and the centre below divides by the tile count.
        Indoors = Game.current.Map().IsProperty(Cell.Property.Indoors, coordinates[0]);

		isFullyEnclosed = CheckIsFullyEnclosed(sectorData);

		// Center is the mean of tile coordinates, e.g. tiles (2,3) and (4,3) give (3,3); for an
		// irregular sector it can fall outside its tiles.
		foreach(Vector2 coord in coordinates)
		{
			Center.x += coord.x;
			Center.y += coord.y;
		}

		Center.x/= coordinates.Count;
		Center.y/= coordinates.Count;
    }

    /// <summary>
    /// Checks the 3x3 block around coord, itself included. A neighbour in another non-zero sector
    /// is recorded directly. A neighbour with ID 0 that is a door adds the sectors on its
    /// orthogonal sides, so rooms joined by a door count as adjacent. With
    /// include_security_dividers false, divider tiles are skipped entirely.
    /// </summary>
    List<int> FindAdjacentSectorIDs(Vector2 coord, int[][] sectorData, bool include_security_dividers = true)
    {
        List<int> result = new List<int>();

        for (int xx = -1; xx < 2; xx++)
        {
            for (int yy = -1; yy < 2; yy++)
            {
                int x = (int)(coord.x + xx);
                int y = (int)(coord.y + yy);

                if (!ExtensionMethods.IsValidMapPosition(new Vector2(x, y)))
                    continue;
                if (!include_security_dividers && Game.current.Map().SecureAreaDividerTiles.Contains(new Vector2(x, y)))
                    continue;

                if (sectorData[x][y] != 0 && sectorData[x][y] != id) {
                    result.Add(sectorData[x][y]);
                }

                // if tile is zone and door, lookup adjacentsectors of adjacent sectors
                if (sectorData[x][y] == 0 && Game.current.Map().GetCell(new Vector2(x,y)).IsProperty(Cell.Property.Door, null)) {
                    result.AddRange(FindAdjacentsThruDoor(new Vector2(x,y), sectorData));
                }
            }
        }

        return result;
    }

	/// <summary>
	/// True when any tile of the 3x3 block lies off the map or outside this sector, so diagonal
	/// contact alone also makes a perimeter tile.
	/// </summary>
	bool isPerimeter(Vector2 coord, int[][] sectorData)
	{
		for (int xx = -1; xx < 2; xx++) {
			for (int yy = -1; yy < 2; yy++) {
				int x = (int)(coord.x + xx);
				int y = (int)(coord.y + yy);

				if(x  < 0 || y  < 0 || x  >= Game.current.size_x || y  >= Game.current.size_y || sectorData[x][y] == 0 || sectorData[x][y] != id) {
					return true;
				}
			}
		}

		return false;
	}


    /// <summary>
    /// Returns false as soon as an orthogonal neighbour of a perimeter tile belongs to a different
    /// positive sector ID; ID-0 and off-map neighbours do not count.
    /// </summary>
    bool CheckIsFullyEnclosed(int[][] sectorData)
    {
        foreach(Vector2 peri in perimeter)
        {
            foreach(Vector2 p in four_neighbors) {
                Vector2 pp = peri + p;
                if(!ExtensionMethods.IsValidMapPosition(pp))
                    continue;

                if( sectorData[(int)pp.x][(int)pp.y] > 0 && 
                    sectorData[(int)pp.x][(int)pp.y] != id)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Four-way lookup around a door tile; neighbours off the map are skipped.
    /// </summary>
    List<int> FindAdjacentsThruDoor(Vector2 coord, int[][] sectorData)
    {
        List<int> result = new List<int>();

        foreach(Vector2 p in four_neighbors) {
            int x = (int)(p.x + coord.x);
            int y = (int)(p.y + coord.y);

            if (!ExtensionMethods.IsValidMapPosition(new Vector2(x, y)))
                continue;

            if (sectorData[x][y] != 0 && sectorData[x][y] != id) {
                result.Add(sectorData[x][y]);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when no sectors exist yet, the position is off the map, the tile has sector ID
    /// 0, or that ID has no registered sector; the last case is also logged.
    /// </summary>
    public static Sector At(Vector2 position)
    {
        if(Game.current.Sectors_ByID.Count == 0)
            return null;

        if(!position.IsValidMapPosition() || Game.current.Map().tileCache.Sectors[(int)position.x][(int)position.y] == 0)
            return null;

        if(!Game.current.Sectors_ByID.ContainsKey(Game.current.Map().tileCache.Sectors[(int)position.x][(int)position.y])) {
            Debug.Log("Wtf, where is sector: " + Game.current.Map().tileCache.Sectors[(int)position.x][(int)position.y]);
            return null;
        }

        return Game.current.Sectors_ByID[Game.current.Map().tileCache.Sectors[(int)position.x][(int)position.y]];
    }

    public bool isZone { get { return definedZone != null; } }

    public Zone definedZone {
        get {
            // The whole sector takes the zone recorded for its first tile; a sector with no tiles
            // has no zone.
            return coordinates.Count > 0 ? Game.current.Map().zonedTiles[(int)coordinates[0].x][(int)coordinates[0].y] : null;
        }
    }

    public List<Sector> adjacentSectors {
        get {
            // The ID list is fixed after construction, so the count mismatch builds the cache on
            // first read and it is reused afterwards.
            if (adjacentSectorIDs.Count != _adjacentSectors.Count) {
                _adjacentSectors.Clear();

                for(int i=0; i<adjacentSectorIDs.Count; i++) {
                    _adjacentSectors.Add(Game.current.Sectors_ByID[adjacentSectorIDs[i]]);
                }
            }

            return _adjacentSectors;
        }
    }

    public List<Sector> adjacentSectors_excludingSecurityDividers {
        get {
            if (adjacentSectorIDs_excludingSecurityDividers.Count != _adjacentSectors_excludingSecurityDividers.Count) {
                _adjacentSectors_excludingSecurityDividers.Clear();

                for(int i=0; i<adjacentSectorIDs_excludingSecurityDividers.Count; i++) {
                    _adjacentSectors_excludingSecurityDividers.Add(Game.current.Sectors_ByID[adjacentSectorIDs_excludingSecurityDividers[i]]);
                }
            }

            return _adjacentSectors_excludingSecurityDividers;
        }
    }

    public FlowFieldSet flowfield { get {
            return FFSet.isReady ? FFSet : null;
        }
    }

    public bool isFullyEnclosed { get; private set; }

	/// <summary>
	/// Random.Range with int bounds excludes the upper bound, giving a uniform pick; it needs a
	/// non-empty perimeter.
	/// </summary>
	public Vector2 RandomPerimeterV2 { get { return perimeter[UnityEngine.Random.Range(0, perimeter.Count)]; } }
}
