/*
 * Paints debug overlays of map data onto a tile layer, chosen by name from properties. ShowDebug
 * maps an index to a name and hands it to DebugProperty. Most properties become a per-tile value
 * grid coloured green, red or blue, while flow fields, reservations, cell costs, sectors, save
 * versions and sound events each take their own path. Reservations are redrawn by a coroutine once
 * per game time step. Update redraws environment or information effects at most once per real
 * second, and only when the map reports new data. HideEverything stops coroutines, clears the
 * layer and resets flags and labels.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class TilePropertyDisplay : MonoBehaviour {
	/// <summary>
	/// Set only while the Sound Events overlay is chosen; HideEverything resets it.
	/// </summary>
	public static bool DEBUG_SOUND_EVENTS = false;
    public static TilePropertyDisplay instance;
    /// <summary>
    /// Static, so each sector ID keeps the same random colour across redraws.
    /// </summary>
    public static Dictionary<int, Color> SectorDebugColors = new Dictionary<int, Color>();

    /// <summary>
    /// Index of the map layer most overlays paint; also forms the scene object name looked up in
    /// DebugProperty.
    /// </summary>
    public static int LAYER = 5;

	/// <summary>
	/// Each constant is the position of its name in properties, and lookups go through
	/// properties[CONST], so the two must stay in the same order.
	/// </summary>
	public static int NONE = 0;
	public static int WALKABLE = 1;
    public static int WALKABLE_SECURITYZONECOST = 2;
	public static int DRIVEABLE = 3;
	public static int INDOORS = 4;
	public static int IMMUTABLE = 5;
	public static int SECURE = 6;
	public static int NONSECURE = 7;
    public static int FLOWFIELDS = 8;
	public static int RESERVATIONS = 9;
	public static int ROADNODE = 10;
    public static int PENDING_CONSTRUCTION = 11;
    public static int GRID_CAPACITY = 12;
    public static int PLACEABLE_OBJECTS = 13;
    public static int SECTORS = 14;
    public static int GAME_SAVE_VERSIONS = 15;
	public static int SOUND_EVENTS = 16;
    public static int CELL_COSTS = 17;
    public static int ENVIRONMENT_EFFECT = 18;
	public static int INFO_EFFECTS = 19;

    [System.NonSerialized]
    public string[] properties = {
		"None",
		"Walkable",
        "Walkable_SecurityZoneCost",
		"Driveable",
		"Indoors",
		"Immutable",
		"Secure",
		"NonSecure",
        "Flowfields",
		"Reservations",
		"Roadnode",
        "PendingConstruction",
        "Capacity", 
        "Placeable Objects",
        "Sectors",
        "Game Save Versions",
		"Sound Events",
        "CellCosts",
        "Environment Effect",
		"Information Effects"
	};

	Game _game;
	GameObject o;

	public bool active;
	public string curProperty = string.Empty;

	/// <summary>
	/// -1 means no flow field has been chosen yet; DebugProperty then picks the first stored key.
	/// </summary>
	int curFlowfieldIndex = -1;

	List<GameObject> labelObjects = new List<GameObject>();
	bool refresh;
	/// <summary>
	/// Real-time stamp of the last periodic check in Update.
	/// </summary>
	float lastUpdate;
    /// <summary>
    /// Map update stamps seen at the last draw; Update redraws only when the map's stamp differs.
    /// </summary>
    float last_env_update;
	float last_info_update;

	void Awake() {
		_game	= Game.Instance();

		// Only the first instance becomes the shared instance; later ones do not replace it.
		if(instance == null) { instance = this; }
	}

	/// <summary>
	/// 0 hides all overlays and 1 to properties.Length - 1 selects one; any other value, including
	/// the default -1, does nothing. It enables the shared instance rather than this one, and on
	/// first use builds the debug layer's mesh with the underground layer's atlas.
	/// </summary>
	public void ShowDebug(int val = -1) {
		if(val == 0) {
			HideEverything();
		} else if (val > 0 && val < properties.Length) {

			instance.enabled = true;

            if(!Game.current.Map().layers[GameMapLayer.DEBUG].TileMesh().initialized) {
                Game.current.Map().layers[GameMapLayer.DEBUG].TileMesh().atlas = _game.Map().layers[GameMapLayer.UNDERGROUND].TileMesh().atlas;
                Game.current.Map().layers[GameMapLayer.DEBUG].TileMesh().BuildMeshForest(Color.clear, Game.current.Map().UnlitDefaultMaterial, false);
            }

			Debug.Log("debug " + val + " name=" + properties[val]);
			DebugProperty(properties[val]);
		}
	}

	public void HideEverything() {
		StopAllCoroutines();

		Game.current.Map().DisableCommitMode();
		GameMapLayer t = _game.Map().layers[LAYER];
		for(int y = 0; y < _game.size_y; y++) {
			for(int x = 0; x < _game.size_x; x++) {
				GameTile ft = GameTile.Create(new Vector2(x,y), Color.clear);
				t.AddTile(ft, true);
			}
		}

        foreach(AircraftGate gate in AircraftGate.All) {
            foreach(SpriteRenderer sprite in gate.GetComponentsInChildren<SpriteRenderer>()) {
                sprite.color = Color.white;
            }
        }

		Game.current.Map().EnableCommitMode();
		active = false;
		curProperty = string.Empty;
		DEBUG_SOUND_EVENTS = false;

		foreach(GameObject txt in labelObjects) {
			Destroy(txt);
		}
		labelObjects.Clear();
	}

	public void DebugProperty(string propName) {
		// curProperty is stored before the scene lookup, so even an early return leaves Update and
		// the click handler seeing the new name.
		curProperty = propName;

		if(o == null)	{
			// With LAYER 5 this looks for "5 - DEBUG"; if no such object exists, nothing is drawn.
			o = GameObject.Find(LAYER + " - DEBUG");

			if(o == null) {
				return;
			}
		}

		o.SetActive(true);

		GameMapLayer t = _game.Map().layers[LAYER];
		MeshRenderer[] renderers = t.gameObject.GetComponentsInChildren<MeshRenderer>();
		foreach(MeshRenderer renderer in renderers) {
			renderer.sortingLayerName = "Atmosphere";
		}

		StopAllCoroutines();
		if(propName == properties[FLOWFIELDS]) {
			// Takes the first key the dictionary enumerates; the lookup below needs at least one
			// stored flow field.
			if(curFlowfieldIndex == -1) {
				Debug.Log("storedFlowFieldsPerZone= " + _game.Map().pathfinderFlow.storedFlowFieldsPerZone.Count);
				foreach(KeyValuePair<int, FlowField> kvpflowFields in _game.Map().pathfinderFlow.storedFlowFieldsPerZone) {
					curFlowfieldIndex = kvpflowFields.Key;
					break;
				}
			}

			t.InitializeTerrainFlowField(t.gameObject, _game.Map().pathfinderFlow.storedFlowFieldsPerZone[curFlowfieldIndex]);

			foreach(MeshRenderer renderer in t.gameObject.GetComponentsInChildren<MeshRenderer>()) {
				renderer.material.color = new Color(1, 1, 1, 0.3f); 
			}
		} else if(propName == properties[GAME_SAVE_VERSIONS]) {
            // Only logs: the ShowDebug(0) call after the loop clears every overlay, so this entry
            // leaves nothing drawn.
            Debug.Log("<b>Game Saves, by Version; most recent to oldest...</b>");
            foreach(string versionName in Game.current.GameSaveVersions) {
                Debug.Log(versionName);
            }

            // make sure the debug map stuff stops!
            ShowDebug(0);
            return;
		} else if(propName == properties[RESERVATIONS]) {
			StartCoroutine(ShowReservations());
		} else if(propName == properties[CELL_COSTS]) {
            // Labels from a previous cost view are destroyed first so repeated selection does not
            // stack them.
            foreach(GameObject txt in labelObjects) {
                Destroy(txt);
            }
            labelObjects.Clear();

            for(int y = 0; y < _game.size_y; y++) {
                for(int x = 0; x < _game.size_x; x++) {
                    GameObject tp = Util.Create3D("ZoneText", new Vector3(0, 0, -0.1f), gameObject);
                    tp.GetComponent<TextMesh>().anchor = TextAnchor.MiddleCenter;
                    tp.GetComponent<TextMesh>().color = Color.black;
                    tp.GetComponent<TextMesh>().fontSize = 9;
                    // One label per tile, showing the cost CostHelper derives from the tile's raw
                    // walkable value with a factor of 1, centred at (x + 0.5, y + 0.5).
                    tp.GetComponent<TextMesh>().text = CostHelper.Cost(Game.current.Map().GetCell(x,y).GetPropertyRaw(Cell.Property.Walkable), 1.0f).ToString();
                    tp.GetComponent<Renderer>().sortingLayerName = "Atmosphere";
                    tp.transform.position = new Vector2(x + 0.5f, y + 0.5f);
                    labelObjects.Add(tp);
                }
            }
        } else {
			// Lets Update refresh this overlay, though Update only redraws environment and
			// information effects.
			active = true;

			foreach(MeshRenderer renderer in t.gameObject.GetComponentsInChildren<MeshRenderer>()) {
				renderer.material.color = Color.white; 
			}

			// Indexed [y][x] and read by the colouring loop below: 0 is green, positive values
			// blend toward red and negative ones toward blue.
			float[][] tileData;

			if(propName == properties[INFO_EFFECTS]) {
				tileData = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1f);
				for(int y = 0; y < _game.size_y; y++) {
					for(int x = 0; x < _game.size_x; x++) {
						tileData[y][x] = Game.current.Map().informationEffect[x, y];
					}
				}

				// Recorded so Update redraws only after the map publishes newer information-effect
				// data; the environment branch does the same.
				last_info_update = Game.current.Map().informationEffectLastUpdate;
			} else if(propName == properties[ENVIRONMENT_EFFECT]) {
				tileData = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1f);
				for(int y = 0; y < _game.size_y; y++) {
					for(int x = 0; x < _game.size_x; x++) {
						tileData[y][x] = Game.current.Map().environmentEffect[x, y];
					}
				}

                last_env_update = Game.current.Map().environmentEffectLastUpdate;
            } else if(propName == properties[ROADNODE]) {
                tileData = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1f);
                foreach(KeyValuePair<Vector2, CooperativeAstar.Node> pair in CooperativeAstar.Map.instance.grid) {
                    int x = (int)pair.Key.x;
                    int y = (int)pair.Key.y;

                    if(x < Game.current.size_x && y < Game.current.size_y && x >= 0 && y >= 0) {
                        // Enabled nodes show green (0) and disabled ones halfway to red (0.5);
                        // grid keys outside the map are skipped.
                        tileData[y][x] = pair.Value.enabled ? 0 : 0.5f;
                    }
                }
			} else if(propName == properties[GRID_CAPACITY]) {
				tileData = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1f);
				for(int y = 0; y < _game.size_y; y++) {
					for(int x = 0; x < _game.size_x; x++) {
                        // 1 (red) where the cell still has capacity, 0 (green) where it has none.
                        tileData[y][x] = Cell.At(new Vector2(x,y)).availableCapacity > 0 ? 1 : 0;
					}
				}
            } else if(propName == properties[PLACEABLE_OBJECTS]) {
                tileData = Util.CreateFloatArray(Game.current.size_x, Game.current.size_y, 1f);
                for(int y = 0; y < _game.size_y; y++) {
                    for(int x = 0; x < _game.size_x; x++) {
                        // Inverted: empty tiles read 1 (red) and occupied tiles 0 (green).
                        tileData[y][x] = Game.current.Map().placeableObjects[y][x] == null ? 1 : 0;
                    }
                }
            } else if(propName == properties[SECTORS]) {
                // Sectors are drawn by ShowSectors and return before the shared colouring loop;
                // active stays true.
                Game.current.Map().DisableCommitMode();
                ShowSectors();
                Game.current.Map().EnableCommitMode();
                return;
			} else if(propName == properties[SOUND_EVENTS]) {
				DEBUG_SOUND_EVENTS = true;
				return;
			} else {
				// Any other name must be a Cell.Property member spelled exactly as in properties,
				// since Enum.Parse throws for unknown names.
				Cell.Property prop = (Cell.Property)System.Enum.Parse(typeof(Cell.Property), propName);
				Debug.Log("prop=" + prop.ToString());
                tileData = _game.Map().MatrixTileProperty(prop);
			}

			Game.current.Map().DisableCommitMode();
			for(int y = 0; y < _game.size_y; y++) {
				for(int x = 0; x < _game.size_x; x++) {

					Color c = Color.gray;

					if(!Game.current.Map().GetCell(new Vector2(x,y)).GetProperty(Cell.Property.Wall))
                    {
    					if(tileData[y][x] == 0) {
    						c = Color.green;
    					} else if(tileData[y][x] < 0) {
    						// Color.Lerp clamps its factor to 0..1, e.g. -0.25 gives a quarter of
    						// the way from green to blue, and -2 gives full blue.
    						c = Color.Lerp(Color.green, Color.blue, -tileData[y][x]);
    					} else {
    						// For example, 0.5 gives (0.5, 0.5, 0), halfway between green and red;
    						// walls skipped above stay gray.
    						c = Color.Lerp(Color.green, Color.red, tileData[y][x]);
    					}
                    }

					c.a = 0.8f;
				
					GameTile gTile = GameTile.Create(new Vector2(x,y), c);
					gTile.spriteName = "Carpet01";
					t.TileMesh().SetTexture(gTile);
				}
			}
            Game.current.Map().EnableCommitMode();
        }
	}

    /// <summary>
    /// Colours the DEBUG layer by sector ID rather than LAYER. Each new ID gets a random colour
    /// cached in SectorDebugColors, and tiles with ID 0 start from clear.
    /// </summary>
    void ShowSectors() {
        for(int y = 0; y < _game.size_y; y++) {
            for(int x = 0; x < _game.size_x; x++) {
                Color c = Color.clear;
                if(Game.current.Map().tileCache.Sectors[x][y] == 0) {
                    c = Color.clear;
                } else {
                    if(!SectorDebugColors.ContainsKey(Game.current.Map().tileCache.Sectors[x][y])) {
                        SectorDebugColors.Add(Game.current.Map().tileCache.Sectors[x][y], UnityEngine.Random.ColorHSV());
                    }

                    c = SectorDebugColors[Game.current.Map().tileCache.Sectors[x][y]];
                }

                c.a = 0.8f;

                GameTile gTile = GameTile.Create(new Vector2(x,y), c);
                Game.current.Map().layers[GameMapLayer.DEBUG].TileMesh().SetTexture(gTile);
            }
        }
    }

    /// <summary>
    /// Runs until a StopAllCoroutines call, checking every frame but redrawing only when the game
    /// time step changes. Each redraw clears the tiles painted the previous time, or the whole map
    /// when refresh is set. It then paints reserved road-node tiles and tints gates.
    /// </summary>
    IEnumerator ShowReservations(){
		int timestep		= GameTimer.CurrentTimeStep;
		List<Vector2> prev 	= new List<Vector2>();
		
		List<GameObject> lanes = new List<GameObject>();

		// Gates are collected once when the coroutine starts, so gates added later are never
		// tinted.
		AircraftGate[] gates = FindObjectsOfType<AircraftGate>();

		Color c;

		while(true) {
			if(timestep	!= GameTimer.CurrentTimeStep) {
				timestep	= GameTimer.CurrentTimeStep;
				
				GameMapLayer tile = _game.Map().layers[LAYER];
				tile.TileMesh().DisableCommitMode();

				if(refresh) {
					for(int y = 0; y< _game.size_y; y++) {
						for(int x = 0; x< _game.size_x; x++) {
							tile.TileMesh().SetTexture(GameTile.Create(new Vector2(x,y), Color.clear));
						}
					}

					Debug.Log("refreshed");
					refresh = false;
				} else {
					foreach(Vector2 pv in prev) {
						if(pv.IsValidMapPosition())
							tile.TileMesh().SetTexture(GameTile.Create(pv, Color.clear));
					}
				}

				prev.Clear();

				foreach(GameObject go in lanes) {
					Destroy(go);
				}
				lanes.Clear();

                List<CooperativeAstar.NCKey> persistent;
                List<CooperativeAstar.NCKey> reservations_now = CooperativeAstar.ReservationTable.instance.ReservedNow(out persistent);

                // Persistent reservations get a faint blue (alpha 0.2). Current ones are drawn
                // after them at alpha 0.5, blue if persistent and red otherwise, and overwrite
                // shared tiles.
                foreach(CooperativeAstar.NCKey p in persistent) {
                    c = new Color(0, 0, 1, 0.2f);

                    foreach(Vector2 v in p.node.roadNode.CoveredGameTiles()) {
                        prev.Add(v);
                        tile.TileMesh().SetTexture(GameTile.Create(v, c));
                    }
                }

				foreach(CooperativeAstar.NCKey res in reservations_now) {
                    c = res.isPersistent ? new Color(0, 0, 1, 0.5f) : new Color(1, 0, 0, 0.5f);

					foreach(Vector2 v in res.node.roadNode.CoveredGameTiles()) {
						prev.Add(v);
						tile.TileMesh().SetTexture(GameTile.Create(v, c));
					}
				}

               foreach(AircraftGate gate in gates) {
                   // Reserved gates turn blue and others return to white; HideEverything also
                   // resets them all to white.
                   if(gate.reservedBy != null) {
                       foreach(SpriteRenderer sprite in gate.GetComponentsInChildren<SpriteRenderer>()) {
                           sprite.color = Color.blue;
                       }
                   } else {
                       foreach(SpriteRenderer sprite in gate.GetComponentsInChildren<SpriteRenderer>()) {
                           sprite.color = Color.white;
                       }
                   }
               }

				tile.TileMesh().EnableCommitMode();
			}

			yield return null;
		}
	}

    void Update() {
		// At most one check per real-time second, and only while a tile-grid overlay is active.
		if(active && lastUpdate + 1.0f < Time.realtimeSinceStartup) {
			lastUpdate = Time.realtimeSinceStartup;
            if(curProperty != properties[ENVIRONMENT_EFFECT] && curProperty != properties[INFO_EFFECTS]) {
                return;
            } else if(curProperty == properties[ENVIRONMENT_EFFECT] && Game.current.Map().environmentEffectLastUpdate == last_env_update) {
                return;
            } else if(curProperty == properties[INFO_EFFECTS] && Game.current.Map().informationEffectLastUpdate == last_info_update) {
                return;
            }

            DebugProperty(curProperty);
		}

		RaycastHit HitInfo;
		// A left click on the world rather than the UI, while viewing flow fields, switches to the
		// flow field of the first zone containing the clicked tile. If that zone's flow field is
		// not stored, an error sound plays instead.
		if(curProperty == properties[FLOWFIELDS] && Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject() && Util.Raycast3D(out HitInfo, 256)) {

			Vector2 coords = Util.RaycastHitToVector2(HitInfo);

			foreach(Zone zone in _game.Map().zones) {
				if(zone.Contains(coords)){
					int id = zone.ff.id;

					if(_game.Map().pathfinderFlow.storedFlowFieldsPerZone.ContainsKey(id)) {
						curFlowfieldIndex = id;
						DebugProperty(curProperty);
					} else {
						SFX.PlayErrorSound();
					}

					break;
				}
			}
		}
    }

}
