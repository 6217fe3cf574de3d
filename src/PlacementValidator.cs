/*
 * Checks whether an object or a bare rectangle may be placed on the map. It collects error
 * messages and splits the rectangle's tiles into valid and invalid positions. A caller builds the
 * validator, picks rules with BlockedBy, optionally sets zoneTool or stopAtFirstError, then calls
 * Validate. Validate runs per-tile checks over the rectangle and then whole-object checks: road
 * access, conveyor endpoints and neighbours, overlapping static objects, zone limits, research and
 * markers. Every failure goes through Error, and the result is true only when no message was
 * recorded.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using PlaceableGroup = PlaceableObject.GroupType;
using RequiredLevel = TechTreeLevel.TechTreeLevels;

public class PlacementValidator {
	/// <summary>
	/// Distinct messages from the last Validate; the list is cleared at its start.
	/// </summary>
	public List<string> errors = new List<string>();
	/// <summary>
	/// When true, Validate returns false right after recording the first failure.
	/// </summary>
	public bool stopAtFirstError = false;
	public List<Vector2> validPositions = new List<Vector2>();
	/// <summary>
	/// Tiles moved here by Error when a tile-specific check fails.
	/// </summary>
	public List<Vector2> invalidPositions = new List<Vector2>();
	
	private PlaceableObject placeableObject;
	private Rect rect;
	/// <summary>
	/// Rules chosen by the caller. Some entries mean a requirement, such as a secure area, garbage
	/// zone or deliveries zone, rather than a blocker.
	/// </summary>
	private List<PlaceableGroup> blockedBy = new List<PlaceableGroup>();
	/// <summary>
	/// When true, tiles marked PendingConstruction fail, except for door objects.
	/// </summary>
	public bool blockedByPendingConstruction = true;

	private Marker nearest_marker;
	/// <summary>
	/// When set, Validate also checks zone-count limits for painting this zone type over the
	/// rectangle.
	/// </summary>
	public TerrainTools.ZoneTool zoneTool;

	public PlacementValidator() {
	}
	
	/// <summary>
	/// The given rect, or else the object's current rect, is copied here, so the validator has to
	/// be rebuilt after the object moves or rotates.
	/// </summary>
	public PlacementValidator(PlaceableObject placeableObject, Rect? rect = null) {
		this.placeableObject = placeableObject;
		this.rect = rect ?? placeableObject.GetRect();
	}
	
	/// <summary>
	/// Validates a bare area, so the checks that test for a missing object are skipped. The
	/// InvalidDoorPosition rule still reads the object, so it needs one.
	/// </summary>
	public PlacementValidator(Rect rect){
		this.rect = rect;
	}

	/// <summary>
	/// Replaces the whole rule set with the array; repeated entries in the array are kept.
	/// </summary>
	public void BlockedBy(PlaceableGroup[] types) {
		blockedBy.Clear();

		foreach (PlaceableGroup t in types) {
			blockedBy.Add(t);
		}
	}

	/// <summary>
	/// Adds one rule and ignores a repeat.
	/// </summary>
	public void BlockedBy(PlaceableGroup type) {
		if (!blockedBy.Contains(type)) {
			blockedBy.Add(type);
		}
	}
    
    /// <summary>
    /// For each zone type the change would alter, that type's tool maximum is compared with its
    /// current zone count plus the outcome count; -1 means no limit, and the painted type is
    /// skipped here. Example: maximum 3, 2 existing and outcome 2 give 4, which is over 3 and
    /// fails.
    /// </summary>
    private bool ValidateZoneTool(ref List<Vector2> vectors) {
        Dictionary<Zone.ZoneType, int> outcome = Zone.ZoneChangeOutcome(zoneTool.zone_type, vectors);
        foreach(Zone.ZoneType zone_type in outcome.Keys) {
            TerrainTools.ZoneTool tool = (TerrainTools.ZoneTool) Game.current.Map().GetTerrainTool(zone_type.ToString());
            if (tool.ZoneTypeMaximum != -1 && tool.ZoneTypeMaximum < (outcome[zone_type] + Zone.FindByType(zone_type).Count) && tool.zone_type != zoneTool.zone_type) {
                Error("无法制作超过" + tool.ZoneTypeMaximum + " " + tool.zone_type.ToString() + "区域。");
				return false;
            }
        }
        
        // When the painted type is already at its maximum, the change passes only if some tile, or
        // one of its four neighbours, already holds that type.
        if (zoneTool.ZoneTypeMaximum > -1 && Zone.FindByType(zoneTool.zone_type).Count >= zoneTool.ZoneTypeMaximum) {
            bool validate = false;
            
            foreach(Vector2 pos in vectors) {
                if (Zone.FindAt(pos) != null && Zone.FindAt(pos).type == zoneTool.zone_type) {
                    validate = true;
                    break;
                }

                foreach(Vector2 neighbor in pos.neighbor4()) {
                    if (Zone.FindAt(neighbor) != null && Zone.FindAt(neighbor).type == zoneTool.zone_type) {
                        validate = true;
                        break;
                    }
                }
            }
            
            if (!validate) {
                Error("无法制作超过" + zoneTool.ZoneTypeMaximum + " of " + zoneTool.zone_type.ToString() + "区域。");
				return false;
            } else {
                return true;
            }
        }
        return true;
    }

	public bool Validate() {		
		// Errors and both position lists are rebuilt on every call, so the validator can be run
		// again after its rules change.
		errors.Clear();
		validPositions = rect.RectToVector2();
		invalidPositions = new List<Vector2>();
        GameMap map = Game.current.Map();
        
        bool blockedByWalls = blockedBy.Contains(PlaceableGroup.Wall);
        bool blockedByOtherObjects = blockedBy.Contains(PlaceableGroup.StaticObject);
        bool blockedByOutdoors = blockedBy.Contains(PlaceableGroup.Outdoors);
        bool blockedByIndoors = blockedBy.Contains(PlaceableGroup.Indoors);
        bool secureAreaRequired = blockedBy.Contains(PlaceableGroup.SecureArea);
        bool nonSecureAreaRequired = blockedBy.Contains(PlaceableGroup.NonSecureArea);
        bool nonGarbageAreaRequired = blockedBy.Contains(PlaceableGroup.NotGarbageZone);
        bool nonDeliveriesAreaRequired = blockedBy.Contains(PlaceableGroup.NotDeliveriesZone);
        bool invalidatedByDoor = blockedBy.Contains(PlaceableGroup.InvalidDoorPosition);
        bool roadsBlock = blockedBy.Contains(PlaceableGroup.Road);
        bool needsNonRamp = blockedBy.Contains(PlaceableGroup.Nonramp);

        // These object-derived flags default to false for a bare rectangle.
        bool must_be_upgrade = placeableObject == null ? false : placeableObject.Properties.Contains(PlaceableGroup.RunwayUpgrade);
        bool must_be_on_surface = placeableObject == null ? false : placeableObject.Properties.Contains(PlaceableGroup.OnSurface);
        bool needs_tech_check = placeableObject == null || placeableObject.gameObject.GetComponent<TechTreeRequirements>() == null ? false : true;
        bool has_markers = placeableObject == null ? false : placeableObject.Markers().Count > 0;
        bool from_conveyor_net = placeableObject != null && placeableObject.GetComponent<NetworkAttachable>() != null;
        bool invalidDoorPosition = placeableObject != null && placeableObject.GetComponent<Door>() != null;

        bool valid = false;
        GameTile t;
        float started_at = Time.realtimeSinceStartup;

		List<Vector2> vectors = rect.RectToVector2();

		int mx_len = vectors.Count;
		
		foreach (Vector2 pos in vectors) {
            
            // valid is true only for on-map tiles. The road and ramp checks test it before
            // indexing map arrays, and the secure-area and zone requirements count an off-map tile
            // as failing.
            if (!(valid = pos.IsValidMapPosition())) {
                Error("无效位置。", pos);
                if (stopAtFirstError)
					return false;
            }

            if (blockedByPendingConstruction && Game.current.Map().IsProperty(Cell.Property.PendingConstruction, pos) && !invalidDoorPosition) {
                Error("被待定建筑阻挡。", pos);
                if (stopAtFirstError)
					return false;
            }

            // Door objects fail on tiles that already hold a wall attachment.
            if (invalidDoorPosition && AttachToWall.FindAt(pos) != null) {
                Error("被附着于墙面的目标阻挡。", pos);
                if (stopAtFirstError) {
					return false;
				}
            }
            
            
            
			// Tests the two tiles on either side of pos for walls: with odd rotation the left and
			// right neighbours, otherwise the ones above and below. Example: pos (5,5), not
			// rotated, checks (5,6) and (5,4).
			if (invalidatedByDoor) {
				Vector2 v1;
				Vector2 v2;
				if(placeableObject.OddRotation()) {
					v1 = new Vector2(pos.x - 1, pos.y);
					v2 = new Vector2(pos.x + 1, pos.y) ;
				}
				else {
					v1 = new Vector2(pos.x, pos.y + 1);
					v2 = new Vector2(pos.x, pos.y - 1);
				}
				TileLayer layer = map.layers [GameMapLayer.WALLS];
				if (layer.GetTileAt(v1) != null || layer.GetTileAt(v2) != null) {
					Error("被附近的墙壁阻挡。", pos);
					if (stopAtFirstError)
						return false;
				}
			}

            if (blockedByWalls && map.layers[GameMapLayer.WALLS].GetTileAt(pos) != null) {
                Error("被墙壁阻挡。", pos);
                if (stopAtFirstError)
					return false;
            }
            
            if (blockedByIndoors && map.layers[GameMapLayer.INDOORS].GetTileAt(pos) != null) {
                Error("无法放置于室内。", pos);
                if (stopAtFirstError)
					return false;
            }
            
            if (blockedByOutdoors && map.layers[GameMapLayer.INDOORS].GetTileAt(pos) == null) {
                Error("无法放置于室外。", pos);
                if (stopAtFirstError)
					return false;
            }

            if (needsNonRamp && valid && (t = map.layers[GameMapLayer.BASE].GetTileAt(pos)) != null && t.name != "Ramp") {
                Error("需要活动梯区域。", pos);
                if (stopAtFirstError)
					return false;
            }

            // roadNodes is indexed [y][x], while zonedTiles below is indexed [x][y].
            if (roadsBlock && valid && map.roadNodes[(int)pos.y][(int)pos.x] != null) {
                Error("被道路阻挡。", pos);
                if (stopAtFirstError)
					return false;
            }

            if (secureAreaRequired) {
                if(!valid || Game.current.Map().IsSecure(pos)) {
					Error("需要无安保区域。", pos);
					if (stopAtFirstError)
						return false;
				}
            }

            if (nonSecureAreaRequired) {
                if(!valid || !Game.current.Map().IsSecure(pos)) {
					Error("需要安全区域。", pos);
					if (stopAtFirstError)
						return false;
				}
            }

            if (nonGarbageAreaRequired) {
                if(!valid || map.zonedTiles[(int)(pos.x)][(int)(pos.y)] == null || map.zonedTiles[(int)(pos.x)][(int)(pos.y)].type != Zone.ZoneType.Garbage) {
					Error("需要垃圾区", pos);
					if (stopAtFirstError)
						return false;
				}
            }

            if (nonDeliveriesAreaRequired) {
                if(!valid || map.zonedTiles[(int)(pos.x)][(int)(pos.y)] == null || map.zonedTiles[(int)(pos.x)][(int)(pos.y)].type != Zone.ZoneType.Deliveries) {
					Error("需要送货区", pos);
					if (stopAtFirstError)
						return false;
				}
            }
            
            // Runway upgrades are checked at each tile for alignment, distance and clearance of
            // the descent path.
            if (must_be_upgrade && placeableObject != null) {
                RunwayUpgrade ru = placeableObject.GetComponent<RunwayUpgrade>();
                if (!ru.ProperlyAligned()) {
                    Error("必须与跑道对齐。", pos);
                    if (stopAtFirstError)
                        return false;
                }
                
                if (ru.isTooFarAway(pos)) {
                    Error("必须更接近跑道。", pos);
                    if (stopAtFirstError)
                        return false;
                }

                if (ru.blocksRunway(pos)) {
                    Error("阻挡跑道下降路径。", pos);
                    if (stopAtFirstError)
                        return false;
                }
            }
            
            // A tile with no recorded error is added to validPositions here.
            if (!invalidPositions.Contains(pos))
                validPositions.Add(pos);
		}
		
		// Whole-object checks name no tile, so they add messages without touching the position
		// lists.
		if (placeableObject != null) {
			// Hangar roadnodes
			Hangar hangar = placeableObject.GetComponent<Hangar>();
			if (hangar != null && hangar.AdjacentRoadnodes().Count == 0) {
				Error("必须面对滑行道或道路放置。");
				if (stopAtFirstError)
					return false;
			}

			// Luggage sorting stations
			var station = placeableObject.GetComponent<LuggageRoutingStation>();
			if (station != null && station.SurroundingRoadnodes().Count == 0) {
				Error("需要邻近道路或滑行道。");
				if (stopAtFirstError)
					return false;
			}


			// Check the conveyor endpoint
			NetworkAttachable network_attachable = placeableObject.GetComponent<NetworkAttachable>();
			if (network_attachable != null) {
				// Fails when the conveyor network already has an endpoint at any of this object's
				// endpoint positions.
				foreach(var endpoint in network_attachable.endpoints) {
					if (Game.current.c2.endpoints.ContainsKey(endpoint.position)) {
						Error("Blocked by existing conveyor network endpoint.");
						if (stopAtFirstError)
							return false;
					}
				}
			}
		
		}
		

		// Alignment is reported once more without a tile; Error keeps a single copy of the
		// message.
		if (must_be_upgrade && placeableObject != null) {
			RunwayUpgrade ru = placeableObject.GetComponent<RunwayUpgrade> ();
			if (!ru.ProperlyAligned()) {
				Error ("必须与跑道对齐。");
				if (stopAtFirstError)
					return false;
			}
		}

		if (from_conveyor_net) {
			// Takes the tiles of the rectangle grown by one on each side, inner tiles included.
			// Example: a rect at (2,2) of size 2x2 gives 16 tiles from (1,1), and the corners
			// (1,1), (4,1), (1,4) and (4,4) are removed below.
			List<Vector2> from_rect = new Rect (rect.min - new Vector2 (1f, 1f), rect.size + new Vector2 (2f, 2f)).RectToVector2 ();
			// Drops the ring's four corners.
			from_rect.Remove (rect.min - new Vector2 (1f, 1f));
			from_rect.Remove (rect.min + new Vector2 (rect.size.x, -1f));
			from_rect.Remove (rect.min + new Vector2 (-1f, rect.size.y));
			from_rect.Remove (rect.min + new Vector2 (rect.size.x, rect.size.y));

			// Each endpoint location and its four neighbours are added as well, skipping any
			// already listed.
			foreach (Vector2 eploc in placeableObject.GetComponent<NetworkAttachable> ().EndpointLocations ()) {
				Vector2 v;
				if (!from_rect.Contains (v = eploc)) {
					from_rect.Add (v);
				}

				if (!from_rect.Contains (v = new Vector2(eploc.x - 1f, eploc.y))) {
					from_rect.Add (v);
				}
				if (!from_rect.Contains (v = new Vector2(eploc.x, eploc.y - 1f))) {
					from_rect.Add (v);
				}
				if (!from_rect.Contains (v = new Vector2(eploc.x + 1f, eploc.y))) {
					from_rect.Add (v);
				}
				if (!from_rect.Contains (v = new Vector2(eploc.x, eploc.y + 1f))) {
					from_rect.Add (v);
				}
			}

			// Any listed on-map tile found in the conveyor network's VectorList fails and is
			// marked invalid.
			List<Vector2> list = Game.current.c2.VectorList;
			foreach (Vector2 v in from_rect) {
				if (v.IsValidMapPosition () && list.Contains (v)) {
					Error ("被附近地下运输线路阻拦。", v);
					if (stopAtFirstError)
						return false;
				}
			}
		}

		started_at = Time.realtimeSinceStartup;
		string what = null;
		// The first overlapping blocker's name goes into the message.
		if (blockedByOtherObjects && !validateStaticObjects(out what)) {
			Error("阻挡于" + what);
			if (stopAtFirstError)
				return false;
		}

        // ValidateZoneTool records its own message when it fails.
        if (zoneTool != null) {
            if (!ValidateZoneTool(ref vectors)) {
                if (!ValidateZoneTool(ref vectors)) {
                    if (stopAtFirstError) {
						return false;
					}
                }
            }
        }

        // Each unmet research requirement becomes its own message.
        if (needs_tech_check) {
            TechTreeRequirements ttr = placeableObject.gameObject.GetComponent<TechTreeRequirements>();
            if (!ttr.MeetsTechRequirements()) {
                foreach(var error in ttr.Errors()) {
                    Error(error);
                    if (stopAtFirstError) {
						return false;
					}
                }
            }
        }

        // PositionOnly markers are skipped. Every other marker must fall on a walkable tile once
        // converted from world to game coordinates.
        if (has_markers) {
            foreach(Marker m in placeableObject.Markers()) {
                if (m.receiverType == Marker.ReceiverType.PositionOnly) {
                    continue;
                }

                Vector2 v2 = Game.current.WorldToGameCoords(m.worldPosition());
                if (!Game.current.Map().IsWalkable((int) v2.x, (int) v2.y)) {
                    Error("不可用在那个位置。");
                    if (stopAtFirstError) {
                        return false;
                    }
                }
            }
        }

		started_at = Time.realtimeSinceStartup;
		
		// Only the message count decides the result; the position lists do not.
		return (errors.Count == 0);
	}
	
	/// <summary>
	/// A tile-specific error moves that tile from valid to invalid. The message is stored once even
	/// when many tiles fail.
	/// </summary>
	private void Error(string what, Vector2? position = null) {
		if (position != null) {
			this.validPositions.Remove(position.Value);
			this.invalidPositions.Add(position.Value);
		}

		if (!errors.Contains(what)) {
			errors.Add(what);
		}
	}

	/// <summary>
	/// Fails on the first other object that overlaps the rectangle and has the StaticObject
	/// property. Objects with the Foilage property block only when the object being placed has
	/// Foilage too. The object being placed never blocks itself.
	/// </summary>
	private bool validateStaticObjects(out string what) {
		what = null;
		
		foreach(var obj in PlaceableObjects()) {
			if (obj != placeableObject && obj.footprint.Overlaps(rect) && obj.ContainsProperty(PlaceableGroup.StaticObject)) {
				if (!obj.ContainsProperty(PlaceableGroup.Foilage) || (placeableObject != null && placeableObject.ContainsProperty(PlaceableGroup.Foilage))) {
					what = obj.gameObject.name;
					return false;
				}
			}
		}
		
		return true;
	}

	/// <summary>
	/// Collects the objects found at each tile of the rectangle in tile order, listing an object
	/// that covers several tiles only once.
	/// </summary>
	public List<PlaceableObject> PlaceableObjects() {
		List<PlaceableObject> objs = new List<PlaceableObject> ();
		foreach(var v in rect.RectToVector2()) {
			GameObject mx;
			PlaceableObject po;
			if ((po = Game.current.Map().FindObjectAt(v)) != null && !objs.Contains(po)) {
				objs.Add(po);
			}
		}

		return objs;
	}
}
