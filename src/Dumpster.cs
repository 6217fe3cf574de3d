/*
 * Stores trash bags across a placed object's footprint cells. On construction it registers itself
 * on each cell and splits its capacity among them, collects the bags already lying there and hides
 * them. Empty destroys stored bags and clears the cells. On destruction each cell gets a capacity
 * of one back, and its bags are scattered slightly and shown again. The parts list is rebuilt from
 * the cells by ShowCorrectSprite.
 */
using UnityEngine;
using System.Collections.Generic;

public class Dumpster : MonoBehaviour, IStorage {
	[System.NonSerialized]
	public PlaceableObject placeableObject;
	private int _capacity = 10;
    public int Capacity {
        get { return _capacity; }
        set { _capacity = value; }
    }
    public int nUsed {
        get { return _parts.Count; }
    }

	private List<IStorageMember> _parts = new List<IStorageMember>();
	public List<IStorageMember> parts {
		get { return _parts; }
	}

	void Awake()
	{
		placeableObject = GetComponent<PlaceableObject> ();
	}

	public void ShowCorrectSprite()
	{
		_parts.Clear ();
		foreach (Vector2 v in placeableObject.footprintV2) {
			Cell cell = Game.current.Map ().GetCell (v);
			foreach (TrashBag bag in cell.trashBags) {
				_parts.Add (bag);
			}
		}
	}

	public void OnConstructionComplete() {
		// Integer division: 10 over a 3-cell footprint gives 3 per cell, so the cells hold 9 in
		// total and the remainder is dropped.
		int singleSplitCapacity = Capacity / placeableObject.footprintV2.Count;

		foreach (Vector2 v in placeableObject.footprintV2) {
			Cell cell = Game.current.Map ().GetCell (v);
			cell.dumpster = this;
			cell.capacity = singleSplitCapacity;
		}

		ShowCorrectSprite ();

		foreach (IStorageMember m in parts) {
			TrashBag bag = m as TrashBag;
			bag.renderer.enabled = false;
			bag.GetComponent<BoxCollider2D> ().enabled = false;
		}
	}

	void OnDestroy()
	{
		if (Game.isQuitting) {
			return;
		}

		foreach (Vector2 v in placeableObject.footprintV2) {
			Cell cell = Game.current.Map ().GetCell (v);
			cell.dumpster = null;
			cell.capacity = 1; // Default individual capacity

			foreach (TrashBag bag in cell.trashBags) {
				// Jitter of up to 0.2 in x and y keeps bags that shared a cell from lying exactly
				// on top of each other.
				bag.transform.position += new Vector3 (UnityEngine.Random.Range (-0.2f, 0.2f), UnityEngine.Random.Range (-0.2f, 0.2f), 0f);
				bag.renderer.enabled = true;
				bag.GetComponent<BoxCollider2D> ().enabled = true;
			}
		}
	}

	public void Empty()
	{
		// Entries that are null, or whose game object is gone, are skipped; each remaining bag has
		// Grab called on it before it is destroyed.
		for (int i = _parts.Count - 1; i >= 0; i--) {
			if (_parts [i] == null || _parts [i].gameObject == null) {
				continue;
			}
			
			TrashBag bag = _parts [i].gameObject.GetComponent<TrashBag> ();
			if (bag != null) {
				bag.Grab ();
				Destroy (bag.gameObject);
			}
		}

		// Cell lists are cleared explicitly, so rebuilding parts from them below leaves it empty.
		foreach (Vector2 v in placeableObject.footprintV2) {
			Cell cell = Game.current.Map ().GetCell (v);
			cell.trashBags.Clear ();
		}

		ShowCorrectSprite ();
	}

	GameObject IStorage.gameObject
	{
		get
		{
			return gameObject;
		}
	}
}
