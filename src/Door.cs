/*
 * Tracks how many colliders tagged "person" are inside the door's trigger, and uses that count in
 * a per-frame coroutine that swings a child copy of the sprite open and closes it again after a
 * 30-second countdown once nobody is inside. When placed, or when construction completes, the door
 * marks its covered map cells as indoors, walkable and door cells. It also clears walls on those
 * cells, lays floor where none exists and rebuilds zones. On destroy it clears the door flag
 * again. It can also attach one dim outdoor light child centred on the sprite.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Door : MonoBehaviour {
	private PlaceableObject placeableObject;
	private List<Vector2> positions;
	private int closeDoorAtGS;
	/// <summary>
	/// Count of person-tagged colliders now overlapping the trigger: raised on enter, lowered on
	/// exit. OpenDoor reads it every frame to decide whether to open, stay open or close.
	/// </summary>
	private int collisionCount;
	private bool isOpened = false;
    private GameObject pseudo_bleed_light;

	/// <summary>
	/// True only when the object's name equals the fixed name and the placeable object reports an
	/// odd rotation.
	/// </summary>
	private bool canRotateAnimate { get { return name == "门" && placeableObject.OddRotation(); } }
	
	public string Inspect(GameObject tab) {
		return "事故：" + collisionCount + "\n已开放:" + isOpened;
	}
	
	void Awake () {
		placeableObject = gameObject.GetComponent<PlaceableObject>();
	}
	
	public void OnTriggerEnter2D(Collider2D collider) {
		if (collider.gameObject.tag == "person") {
			collisionCount++;
		}
	}
	
	public void OnTriggerExit2D(Collider2D collider) {
		if (collider.gameObject.tag == "person") {
			collisionCount--;
		}
	}
	
	public void OnTriggerStay2D(Collider2D collider) {}
	
	/// <summary>
	/// Endless coroutine that advances one step per yielded frame. Each step turns the sprite by
	/// speed times GameTimer.tick degrees; for example, a tick of 0.02 gives 4 degrees per frame,
	/// or about 23 frames to reach 90.
	/// </summary>
	IEnumerator OpenDoor() {
		Vector3 marker = placeableObject.GetMarker("anchor").worldPosition();
		Vector3 anchor = placeableObject.GetMarker("anchor").worldPosition();
		float speed = 200f;
		bool isOpen = false;
		bool isAjar = false;

		// build a child object for only rotating the sprite (and not the collider/script/etc)
		GameObject child = new GameObject("mutable_sprite");
		child.transform.position = transform.position;
		child.transform.parent = transform;
		SpriteRenderer srp = GetComponent<SpriteRenderer>();
		SpriteRenderer sr = child.AddComponent<SpriteRenderer>();
		sr.sprite = srp.sprite;
		// Hiding the parent's renderer leaves only the child copy visible, so the sprite can
		// rotate while the collider on the parent stays put.
		srp.enabled = false;

		while (true) {
			// -------- door been opened
			if (collisionCount > 0) {
				// -------- maintain opened door
				if (!isOpen) {
					// -------- quickly open door
					while (child.transform.localRotation.eulerAngles.z < 90) {
						isAjar = true;
						if (collisionCount == 0) {
							break;
						}
						child.transform.localRotation = Quaternion.Euler(new Vector3(child.transform.localRotation.eulerAngles.x, child.transform.localRotation.eulerAngles.y, child.transform.localRotation.eulerAngles.z + (speed * GameTimer.tick)));
						// rotatedMarker is the anchor marker turned around the door's position by
						// the current angle. Shifting the child by the difference makes the sprite
						// swing about the anchor instead of its own centre.
						Vector3 rotatedMarker = Util.RotatePointAroundPivot(marker, transform.position, new Vector3(0,0, child.transform.localRotation.eulerAngles.z));
						child.transform.localPosition = marker - rotatedMarker;
						yield return null;
					}

					// The last step can overshoot 90, so the angle is snapped to exactly 90, but
					// only if someone is still inside.
					if (collisionCount > 0) {
						child.transform.localRotation = Quaternion.Euler(new Vector3(0,0, 90));
						Vector3 rotatedMarker = Util.RotatePointAroundPivot(marker, transform.position, new Vector3(0,0, child.transform.localRotation.eulerAngles.z));
						child.transform.localPosition = marker - rotatedMarker;
						isOpen = true;
					}
				}
				
				yield return null;
				continue;
			}

			// -------- start countdown
			float countDown = GameTimer.Second + 30;
			while (GameTimer.Second < countDown) {
				if (collisionCount > 0) {
					break;
				}
				yield return null;
			}

			// -------- close door
			if (collisionCount == 0) {
				// -------- ajar closing
				if (isAjar) {
					float angle = child.transform.localRotation.eulerAngles.z;
					while (angle > 0) {
						if (collisionCount > 0) {
							break;
						}
						// The angle can drop below zero on the final step; the block after the
						// loop snaps it back to exactly zero.
						angle = angle - (speed * GameTimer.tick);
						child.transform.localRotation = Quaternion.Euler(new Vector3(0 ,0, angle));
						Vector3 rotatedMarker = Util.RotatePointAroundPivot(marker, transform.position, new Vector3(0,0, child.transform.localRotation.eulerAngles.z));
						child.transform.localPosition = marker - rotatedMarker;
						yield return null;
					}

					if (collisionCount == 0) {
						child.transform.localRotation = Quaternion.Euler(Vector3.zero);
						Vector3 rotatedMarker = Util.RotatePointAroundPivot(marker, transform.position, new Vector3(0,0, child.transform.localRotation.eulerAngles.z));
						child.transform.localPosition = marker - rotatedMarker;
						isOpen = false;
						isAjar = false;
					}
				}
				yield return null;
			}
		}
	}

	private void OnConstructionComplete() {
		OnPlacement();
	}
	
	/// <summary>
	/// Turns batch cell updates on before the bulk property changes. SetCoveredTilesAsDoor turns
	/// them off at its end, so it must run after the tile loop.
	/// </summary>
	private void OnPlacement() {
		positions = GetComponent<PlaceableObject>().CoveredGameTiles();
		
		Game.current.Map().SetBatchCellUpdate(true);
		Game.current.Map().SetMulti(positions, Cell.Property.Indoors, true);
		Game.current.Map().SetMulti(positions, Cell.Property.Walkable, true);
		// Each covered tile loses any wall, and its neighbours are reloaded. It gains a
		// "WetConcrete" floor tile if it has none.
		foreach (Vector2 offset in positions) {
			GameTile wallTile = Game.Instance().Map().layers[GameMapLayer.WALLS].GetTileAt(offset);
			if (wallTile != null) {
				wallTile.Remove();
				wallTile.ReloadNeighbors();
			}
			GameTile floorTile = Game.Instance().Map().layers[GameMapLayer.FLOOR].GetTileAt(offset);
			if (floorTile == null) {
				Game.Instance().Map().layers[GameMapLayer.FLOOR].AddTile(GameTile.Create(offset, "WetConcrete"), true);
			}
		}

		SetCoveredTilesAsDoor();

		// Zones over the door's cells are demolished first, then all zones are regenerated.
		Zone.DemolishVectors(positions);
		Zone.RegenAll();
	}
	
	/// <summary>
	/// positions is only filled by OnPlacement, so before placement this does nothing.
	/// </summary>
	void SetCoveredTilesAsDoor(bool isNowDoor = true) {
		if (positions != null) {
			Game.current.Map().SetBatchCellUpdate(true);
			foreach (Vector2 p in positions) {
				Game.current.Map().Set(p, Cell.Property.Door, isNowDoor);
			}
			Game.current.Map().SetBatchCellUpdate(false);
		}
	}
	
	void OnDestroy() {
		// Skips map changes while the game is quitting.
		if (Game.isQuitting) return;
		SetCoveredTilesAsDoor(false);
	}


    /// <summary>
    /// Creates the light at most once. It is parented to the door, centred on the sprite bounds,
    /// and has radius 3, intensity 0.3 and a 5x5 rect. A shadowLayers mask of 0 selects no layers.
    /// </summary>
    void SetupBleedPseudoLight() {
        if (pseudo_bleed_light != null) return;
        pseudo_bleed_light = new GameObject ("pseudo light bleed");
        var light = pseudo_bleed_light.AddComponent<SFLight> ();
        var rect = light.GetComponent<RectTransform> ();
        pseudo_bleed_light.transform.SetParent (base.transform);
        rect.position = gameObject.GetComponent<SpriteRenderer> ().bounds.center;
        light.radius = 3;
        light.outdoorLight = true;
        light.intensity = 0.3f;
        rect.SetSizeWithCurrentAnchors (RectTransform.Axis.Horizontal, 5);
        rect.SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, 5);
        light.cookieTexture = Resources.Load<Texture2D> ("RadialFalloff");
        light.shadowLayers = 0;
    }
}
