/*
 * Draws numbered paths as chains of node objects, each with a quad marker and a line back to the
 * previous node. The SetPath overloads convert their input to a LinkedList, replace any path at
 * that index, store the material name and width, and then rebuild the nodes. While the component
 * is disabled, all SetPath calls are ignored. Disabling it removes every path unless the game is
 * quitting. ReserveIndex hands out indices from a static counter.
 */
using UnityEngine;
using System.Collections.Generic;

public class PathRenderer : MonoBehaviour{
	Material matGreen;
	Material matRed;
	Material matDefault;
	/// <summary>
	/// Static, so indices are shared by every renderer.
	/// </summary>
	public static int pathIndex = 0;
	
	Dictionary<int, LinkedList<Vector2>> paths = new Dictionary<int, LinkedList<Vector2>>();
	Dictionary<int, List<GameObject>> objects = new Dictionary<int, List<GameObject>>();
	Dictionary<int, string> colorPrefs = new Dictionary<int, string>();
	Dictionary<int, float> lineWidths = new Dictionary<int, float>();
	/// <summary>
	/// Material names not in this table fall back to "default" for node quads and leave the line's
	/// material unchanged.
	/// </summary>
	Dictionary<string, Material> mats = new Dictionary<string, Material>();
	void Awake() {
		mats["blue"]  = (Material)Resources.Load("Textures/MatBlue", typeof(Material));
		mats["green"] = (Material)Resources.Load("Textures/MatGreen", typeof(Material));
		mats["red"]   = (Material)Resources.Load("Textures/MatRed", typeof(Material));
		mats["default"] = (Material)Resources.Load("Textures/MatDefault", typeof(Material));
		mats["pink"] = (Material)Resources.Load("Textures/intentional DNE", typeof(Material));
	}

	public void SetPath(int index, List<Vector3> path, string matName = "default", float width = 0.1f) {
		if (this.enabled == false) return;
		LinkedList<Vector2> list = new LinkedList<Vector2>();
		foreach (Vector3 v in path) {
			// Converting to Vector2 drops z.
			list.AddLast(v);
		}
		SetPath(index, list, matName, width);
	}
	public void SetPath(int index, List<Vector2> path, string matName = "default", float width = 0.1f) {
		if (this.enabled == false) return;
		LinkedList<Vector2> list = new LinkedList<Vector2>();
		foreach (Vector2 v in path) {
			list.AddLast(v);
		}
		SetPath(index, list, matName, width);
	}
	public int ReserveIndex() {
		// Post-increment: the first call returns 0.
		return pathIndex++;
	}
	public void OnDisable() {
		if (Game.isQuitting) return;
		RemoveAllPaths();
	}
	public void SetPath(int index, LinkedList<Vector2> path, string matName = "default", float width = 0.1f) {
		if (this.enabled == false) return;
		// Destroys the old node objects before the index is reused; the width entry is overwritten
		// below.
		RemovePath(index);
		paths[index] = path;
		colorPrefs[index] = matName;
		objects[index] = new List<GameObject>();
		lineWidths[index] = width;
		Regenerate(index);
	}
	
	/// <summary>
	/// Every lookup is guarded, so an unknown index does nothing. The node list is emptied but its
	/// key is kept.
	/// </summary>
	public void RemovePath(int index = 0) {
		if (paths.ContainsKey(index)) {
			paths.Remove(index);
		}
		if (objects.ContainsKey(index)) {
			foreach (GameObject o in objects[index]) {
				Destroy(o);
			}
			objects[index].Clear();
		}
		if (colorPrefs.ContainsKey(index)) {
			colorPrefs.Remove(index);
		}
	}
	
	public void RemoveAllPaths() {
		// Keys are copied because RemovePath removes entries from paths during the loop.
		List<int> keys = new List<int>(paths.Keys);
		foreach (int key in keys) {
			RemovePath(key);
		}
	}
	
    private void Regenerate(int index = 0) {
		if (this.enabled == false) return;

		int nNodes = 0;
		var node = paths[index].First;
        // An empty path creates no nodes.
        if (node == null) return;
		do {
			GameObject go = Util.Create2D("SmartQueues/Node", node.Value, this.gameObject);
			go.transform.position = node.Value;
			objects[index].Add(go);
			
			LineRenderer line = go.GetComponent<LineRenderer>();
			MeshRenderer[] quad = go.GetComponentsInChildren<MeshRenderer>();
			line.sortingLayerName = "Atmosphere";
			foreach (MeshRenderer o in quad) { o.sortingLayerName = "Atmosphere"; }
			
			// assign node color
			if (nNodes == 0) {quad[0].material = mats["red"];
			} else if (mats.ContainsKey(colorPrefs[index])) {quad[0].material = mats[colorPrefs[index]];
			} else {quad[0].material = mats["default"];}
			if (mats.ContainsKey(colorPrefs[index])) {line.material = mats[colorPrefs[index]];}
			
			float lw = lineWidths[index];
			// The first node has no predecessor, so it gets no line segment. Each later node draws
			// from the previous node to itself at z -0.01.
			if (node.Previous != null) {
				line.startWidth = lw;
				line.endWidth = lw;

				line.numPositions = 2;
				line.SetPosition(0, new Vector3(node.Previous.Value.x, node.Previous.Value.y, -0.01f));
				line.SetPosition(1, new Vector3(node.Value.x, node.Value.y, -0.01f));
			}
			nNodes++;
		} while ((node = node.Next) != null);
	}
}
