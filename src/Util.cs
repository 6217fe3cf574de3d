/*
 * Static helpers for a Unity grid game: coroutine delays and timers, jagged-array creation and
 * debug printing, grid searches (4-way flood fill, island labelling, largest rectangle of non-1
 * cells), mouse raycasts, Vectrosity outline drawing, prefab spawning from Resources, and a
 * scripted starter layout. Most map helpers read the map size, cell properties and coordinate
 * conversion from the shared Game.current object. Float grids made by CreateFloatArray are indexed
 * [y][x], the order FindIslands and GetVector2Flood rely on. The driveable-position lookups gather
 * every Driveable cell, flood from the spawner's spawn point through them with GetVector2Flood,
 * then rank the reached cells by distance to the destinations. Placement goes from Create3D to
 * AddObjectProcedurally, which __Procedural1Gate calls repeatedly after drawing terrain with tools
 * and adding taxi road nodes.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Linq;
using System.Collections.Generic;
using Vectrosity;
using Newtonsoft.Json;

public class Util {
	public static bool LOAD_FLAG_TUTORIAL = false;

	/// <summary>
	/// When delay is zero or negative, the action runs on the coroutine's first step with no wait;
	/// in both cases the iterator yields once more after the action and then ends.
	/// </summary>
	public static IEnumerator DelayAction(float delay, System.Action action) {
		if (delay > 0) {
			yield return new WaitForSeconds (delay);
		}
		action ();
		yield return null;
	}
	/// <summary>
	/// Destroys the child named "Dropdown List" that the Dropdown holds, then calls Hide; nothing
	/// happens when no such child exists.
	/// </summary>
	public static void HideDropdownList(Dropdown what){
		if (what.transform.FindChild ("Dropdown List") != null) {
			GameObject.Destroy(what.transform.FindChild ("Dropdown List").gameObject);
			what.Hide();
		}
	}
	/// <summary>
	/// option_index is stored in PlayerPrefs under "ui_scale" and mapped to a scale of (25 + 25 *
	/// index) / 100, so 0 gives 0.25, 1 gives 0.5, 3 gives 1.0 and 5 gives 1.5. The CanvasScaler
	/// must sit on the parent of Game.current.ui.
	/// </summary>
	public static void SetUIScale(int option_index){
		float scale_value=0f;
        PlayerPrefs.SetInt("ui_scale", option_index);
		scale_value=((25 + ((float)option_index*25f))/100);
		Game.current.ui.transform.parent.gameObject.GetComponent<CanvasScaler> ().scaleFactor=scale_value;
	}
	/// <summary>
	/// Last time each key fired, in game minutes (GameTimer.Second / 60). The dictionary is shared
	/// by every caller, so two call sites using the same key throttle each other.
	/// </summary>
	private static Dictionary<string, float> interval_timers = new Dictionary<string, float>();
	/// <summary>
	/// The first call for a key records the current time and returns true. Later calls return true
	/// only when strictly more than gameminutes have passed since the stored time, and then store
	/// the new time. Example: stored 10.0 and gameminutes 1 gives false at 11.0, and true at 11.02,
	/// which stores 11.02.
	/// </summary>
	public static bool Interval(string key, float gameminutes  = 1f){
		if (interval_timers.ContainsKey (key)) {
			if (interval_timers [key] + gameminutes < GameTimer.Second/60f) {
				interval_timers[key]=GameTimer.Second/60f;
				return true;
			}
			return false;
		} else {
            interval_timers.Add(key, GameTimer.Second/60f);
			return true;
		}
	}
    /// <summary>
    /// Treats array as column-major, array[x][y], and prints one row per line with the highest y
    /// first, so the log reads with y growing upward. width and height bound the loops and must not
    /// exceed the array's sizes.
    /// </summary>
    public static void print_r(int[][] array, int width, int height){
        string print = string.Empty;
        for (int i = 0; i < height; i++)
        {
            print += "[";
            for (int j = 0; j < width; j++)
            {
                print += array[j][height - i - 1] + (j == width - 1 ? string.Empty : ",");
            }
            print += "]\n";
        }
        Debug.Log(print);
    }
	/// <summary>
	/// Sizes come from the array itself. Each output line is one inner index i, in ascending order,
	/// and its values are read from the outer index in reverse, last outer entry first. Every inner
	/// array must be at least as long as array[0].
	/// </summary>
	public static void print_r(int[][] array){
		string print = string.Empty;
		for (int i = 0; i < array [0].Length; i++) {
			print += "[";
			for (int j = 0; j < array.Length; j++) {
				print += array [array.Length-j-1] [i] + (j == array.Length - 1 ? string.Empty : ",");
			}
			print += "]\n";
		}
		Debug.Log (print);
	}
	/// <summary>
	/// Reuses the target's EventTrigger or adds one, then appends a new entry for trigger_type.
	/// Repeated calls stack several listeners for the same event unless ClearExistingTriggers first
	/// removes all existing entries, of every type.
	/// </summary>
	public static void AddEventHandler(GameObject target, 
	                                   EventTriggerType trigger_type, 
	                                   UnityAction<BaseEventData> action, 
	                                   bool ClearExistingTriggers=false){
		EventTrigger et = target.GetComponent<EventTrigger> ();
		if (et == null) {
			et = target.AddComponent<EventTrigger>();	
		}
		if (ClearExistingTriggers) {
			et.triggers.Clear();
		}
		EventTrigger.Entry eventEntry = new EventTrigger.Entry();
		eventEntry.eventID = trigger_type;
		eventEntry.callback.AddListener(action);
		et.triggers.Add (eventEntry);
	}
	/// <summary>
	/// A1, B1 and A2, B2 are the line coefficients (dy and -dx) of the two segments. denom is their
	/// cross product, which is zero when the directions are parallel or a segment has zero length;
	/// the result depends only on whether that value is zero.
	/// </summary>
	public static bool LineIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4){
		float A1 = p2.y-p1.y;
		float B1 = p1.x-p2.x;
		float A2 = p4.y-p3.y;
		float B2 = p3.x-p4.x;
		float denom = A1*B2 - A2*B1;
		if(denom == 0) return false;
		return true;
	}
	/// <summary>
	/// Copies the overlapping top-left block of original into a new rows x cols array. Cells beyond
	/// the old bounds stay default(T), and cells beyond the new bounds are dropped. Example: 3x4
	/// resized to 2x5 copies the 2x4 block and leaves column 4 at default.
	/// </summary>
	public static T[,] ResizeArray<T>(T[,] original, int rows, int cols)
	{
		var newArray = new T[rows,cols];
		int minRows = Math.Min(rows, original.GetLength(0));
		int minCols = Math.Min(cols, original.GetLength(1));
		for(int i = 0; i < minRows; i++)
			for(int j = 0; j < minCols; j++)
				newArray[i, j] = original[i, j];
		return newArray;
	}
	/// <summary>
	/// Runs action synchronously on the coroutine's first step and logs its wall-clock time in
	/// milliseconds, with name in bold rich text. The iterator then ends without yielding, so it
	/// spans no frame.
	/// </summary>
	public static IEnumerator Timed(System.Action action, string name=""){
		float start = Time.realtimeSinceStartup;
		action ();
		Debug.Log("<b>"+name+"</b> elapsed "+((Time.realtimeSinceStartup-start)*1000f)+"ms");
		yield break;
	}
	/// <summary>
	/// Row-major counterpart of print_r: array is [y][x], as CreateFloatArray builds it, and the
	/// highest y prints first. With symbols set, exactly 1f prints as "#" and any other value
	/// prints as ".".
	/// </summary>
	public static void print_rf(float[][] array, int width, int height, bool symbols=false){
		string print = string.Empty;
		for (int i = 0; i < height; i++) {
			print += "[";
			for (int j = 0; j < width; j++) {
				print += ((symbols)?((array [height - i - 1] [j]==1f)?"#":"."):(array [height - i - 1] [j]).ToString()) + 
					(j == width - 1 ? string.Empty : ",");
			}
			print += "]\n";
		}
		Debug.Log (print);
	}
	/// <summary>
	/// The circle is centred half a unit above the object's position, with radius 0.5 plus padding,
	/// drawn in green with 75 segments.
	/// </summary>
	public static void drawCircle(GameObject obj, VectorLine box, float padding = 0f){
		box.MakeCircle (obj.transform.position + new Vector3 (0, 0.5f), 0.5f + padding, 75);
		box.color = Color.green;
		box.Draw ();
	}
	/// <summary>
	/// Outlines the BoxCollider2D's world bounds, grown by padding on every side, at z = -1. An
	/// object without a BoxCollider2D leaves box untouched.
	/// </summary>
	public static void drawRect(GameObject obj, VectorLine box, float padding = 0f){
		BoxCollider2D bc = obj.GetComponent<BoxCollider2D> ();
		if (bc != null) {
			box.MakeRect (new Vector3 (bc.bounds.min.x - padding, bc.bounds.min.y - padding, -1.0f), 
				new Vector3 (bc.bounds.max.x + padding, bc.bounds.max.y + padding, -1.0f));
			box.color = Color.green;
			box.Draw ();
		}
	}
	/// <summary>
	/// Same outline as the collider overload, taken from a Rect grown by padding on each side, at z
	/// = -1.
	/// </summary>
	public static void drawRect(Rect r, VectorLine box, float padding = 0f)
	{
		box.MakeRect (new Vector3 (r.min.x - padding, r.min.y - padding, -1.0f), 
			new Vector3 (r.max.x + padding, r.max.y + padding, -1.0f));
		box.color = Color.green;
		box.Draw ();
	}
	/// <summary>
	/// The outer index is the row (height) and the inner index the column (width), so read it as
	/// arr[y][x].
	/// </summary>
	public static float[][] CreateFloatArray(int width, int height, float defaultValue=0f){
		float[][] arr = new float[height][];
		for (int i = 0; i < height; i++) {
			arr [i] = new float[width];
			for (int j = 0; j < width; j++) {
				arr [i] [j] = defaultValue;
			}
		}
		return arr;
	}
	/// <summary>
	/// Unlike CreateFloatArray, the outer index here is the column: arr[x][y], with width outer
	/// arrays of height entries each, all filled with defaultValue (-1 unless given).
	/// </summary>
	public static int[][] CreateIntArray(int width, int height, int defaultValue=-1){
		int[][] arr = new int[width][];
		for (int i = 0; i < width; i++) {
			arr [i] = new int[height];
			for (int j = 0; j < height; j++) {
				arr [i] [j] = defaultValue;
			}
		}
		return arr;
	}
	/// <summary>
	/// Deep copy: each inner array is reallocated at its own length, so ragged input keeps its
	/// shape and later writes to either array don't reach the other.
	/// </summary>
	public static float[][] CreateFloatArrayCopy(float[][] original_array){
		float [][] arr = new float[original_array.Length][];
		for (int i = 0; i < original_array.Length; i++) {
			arr[i]=new float[original_array[i].Length];
			for(int j = 0; j < original_array[i].Length; j++){
				arr[i][j]=original_array[i][j];
			}
		}
		return arr;
	}
	/// <summary>
	/// Forwards to Create3D with z set to positive infinity, which Create3D passes on as the third
	/// argument to GameToWorldCoords.
	/// </summary>
	public static GameObject Create2D(string prefab, Vector2 coord, GameObject parent=null){
		return Create3D(prefab, new Vector3(coord.x, coord.y, float.PositiveInfinity), parent);
	}
	/// <summary>
	/// Loads the prefab by Resources path; if it is not found, logs an error and returns null.
	/// Otherwise it instantiates at GameToWorldCoords of the grid coordinate (0.5f as the second
	/// argument, coord.z as the third). It strips "(Clone)" from the name and parents the object
	/// under parent, or under the Game object when parent is null.
	/// </summary>
	public static GameObject Create3D(string prefab, Vector3 coord, GameObject parent=null){
		UnityEngine.Object asset = Resources.Load(prefab); 
		if (asset == null) {
			Debug.LogError ("The thing you want to instantiate is null: "+prefab);
			return null;
		}
		GameObject go = UnityEngine.Object.Instantiate(asset, 
		                                               Game.Instance().GameToWorldCoords(new Vector2(coord.x, coord.y), 0.5f, coord.z),
		                                               Quaternion.identity) as GameObject;
		go.name = go.name.Replace ("(Clone)", string.Empty);
		if (parent != null) {
				go.transform.SetParent (parent.transform);
		} else {
			go.transform.parent = Game.Instance().gameObject.transform;
		}
		return go;
	}
	/// <summary>
	/// Same Resources.Load and log-and-return-null behaviour as Create3D, without instantiating.
	/// </summary>
	public static UnityEngine.Object GetResource(string prefab_path){
		UnityEngine.Object asset = Resources.Load(prefab_path); 
		if (asset == null) {
			Debug.LogError ("The thing you want the Resource for is null: "+prefab_path);
			return null;
		}
		return asset;
	}
	/// <summary>
	/// Rotates about the pivot with Quaternion.Euler, which Unity applies in z, x, y order.
	/// Example: point (1,0,0), pivot (0,0,0) and angles (0,0,90) give (0,1,0).
	/// </summary>
	public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles) {
		Vector3 dir = point - pivot; // get point direction relative to pivot
		dir = Quaternion.Euler(angles) * dir; // rotate it
		point = dir + pivot; // calculate rotated point
		return point; // return it
	}
	/// <summary>
	/// Every row is given data[0].Length entries, so the input must be rectangular. Mathf.Round
	/// sends halves to the even neighbour: 2.5 becomes 2 and 3.5 becomes 4.
	/// </summary>
	public static int[][] FloatToIntArray(float[][] data){
		int[][] result = new int[data.Length][];
		for (int i = 0; i < data.Length; i++) {
			result[i] = new int[data[0].Length];
			for (int j = 0; j < data[0].Length; j++) {
				result[i][j] = (int)Mathf.Round(data[i][j]);
			}
		}
		return result;
	}
	/// <summary>
	/// Candidates are added in the order right, up, left, down. Those failing the
	/// IsValidMapPosition extension are removed, so map edges return three cells and corners two.
	/// </summary>
	public	static List<Vector2> neighbor4(Vector2 v){
		List<Vector2> neighbors = new List<Vector2> ();
		neighbors.Add (new Vector2 (v.x + 1, v.y));
		neighbors.Add (new Vector2 (v.x, v.y + 1));
		neighbors.Add (new Vector2 (v.x - 1, v.y));
		neighbors.Add (new Vector2 (v.x, v.y - 1));
		neighbors.RemoveAll (e => !e.IsValidMapPosition ());
		return neighbors;
	}
	/// <summary>
	/// Collects only the square ring at Chebyshev distance exactly radius, not the filled square.
	/// Radius 1 gives 8 cells, radius 2 gives 16, and radius 0 gives v itself. Off-map cells are
	/// removed afterwards.
	/// </summary>
	public 	static List<Vector2> neighbor_radius(Vector2 v, int radius=1){
		List<Vector2> result = new List<Vector2> ();
		for (int i = -1*radius; i <= radius; i++) {
			for(int j = -1*radius; j <= radius; j++){
				if(j==-1*radius||j==radius||i==-1*radius||i==radius)
					result.Add(new Vector2(v.x+j,v.y+i));
			}
		}
		result.RemoveAll(e=>!e.IsValidMapPosition());
		return result;
	}
	/// <summary>
	/// Finds the largest rectangle containing no cell equal to 1, using the histogram-with-stacks
	/// method. The input is transposed first, so matrix rows follow the inner index of orig_matrix
	/// and columns follow the outer index; orig_matrix itself is only read.
	/// </summary>
	public static Rect MaxSubmatrix(ref int[][] orig_matrix){
		int[,] matrix = new int[orig_matrix[0].Length, orig_matrix.Length];
		for (int i = 0; i < orig_matrix.Length; i++) {
			for(int j = 0; j < orig_matrix[i].Length; j++){
				matrix[j,i] = orig_matrix[i][j];		
			}
		}
		
		Vector2 start = Vector2.zero;
		Vector2 end = Vector2.zero;
		
		int rows = matrix.GetLength(0);
		int cols = matrix.GetLength(1);
		
		int maxsize = -1;
		
		int curmaxsize = -1;
		
		int top = 0;
		int left = 0;
		int bottom = 0;
		int right = 0;
		
		// h[j] holds the last row index at which column j had a 1 (-1 if none yet), so i - h[j] is
		// the height of the run of non-1 cells ending at row i.
		int[] h = new int[cols];
		for (int i = 0; i < cols; i++) h[i] = -1;
		int[] L = new int[cols];
		int[] R = new int[cols];
		
		Stack<int> stack = new Stack<int>();
		
		for (int i = 0; i < rows; i++)
		{
			for (int j = 0; j < cols; j++)
			{
				if (matrix[i,j]==1) h[j] = i;
			}
			
			stack.Clear();
			
			// Monotonic stack pass: popping every column whose h is <= h[j] leaves on top the
			// nearest column to the left with a shorter run. L[j] is that column, or -1 when there
			// is none.
			for (int j = 0; j < cols; j++)
			{
				while (stack.Count > 0 && h[stack.Peek()] <= h[j]) stack.Pop();
				
				L[j] = stack.Count == 0 ? -1 : stack.Peek();
				stack.Push(j);
			}
			
			stack.Clear();
			
			// Mirror pass from the right: R[j] is the nearest column to the right with a shorter
			// run, or cols when there is none.
			for (int j = cols - 1; j >= 0; j--)
			{
				while (stack.Count > 0 && h[stack.Peek()] <= h[j]) stack.Pop();
				
				R[j] = stack.Count == 0 ? cols : stack.Peek();
				stack.Push(j);
			}
			
			// Column j's run height times the span strictly between L[j] and R[j] is the largest
			// block of that height through j. Only a strictly larger area replaces the best, so
			// ties keep the first one found.
			for (int j = 0; j < cols; j++)
			{
				curmaxsize = (i - h[j]) * (R[j] - L[j] - 1);
				if (curmaxsize > maxsize)
				{
					maxsize = curmaxsize;
					left = L[j] + 1;
					top = h[j] + 1;
					start = new Vector2(top, left);
					right = R[j] - 1;
					bottom = i;
					end = new Vector2(bottom, right);
				}
			}
		}
		
		// start and end hold inclusive row and column indexes, so MinMaxRect yields sizes one
		// short, and the increments turn them into cell counts. Example: an all-zero orig_matrix
		// with 2 outer and 3 inner entries yields x 0, y 0, width 3, height 2. When every cell is
		// 1, the best area is 0 and the width comes out 0.
		Rect result = Rect.MinMaxRect (start.x, start.y, end.x, end.y);
		result.height++;
		result.width++;
		return result;
	}
	/// <summary>
	/// Casts with a zero direction from the mouse's world point, which reports a collider
	/// containing that point on layerMask.
	/// </summary>
	public static RaycastHit2D Raycast2D(int layerMask){
		return Physics2D.Raycast(Camera.main.ScreenToWorldPoint(Input.mousePosition), Vector2.zero, float.PositiveInfinity, layerMask);
	}
	/// <summary>
	/// The default mask 256 is the single bit 1 &lt;&lt; 8, so only layer 8 is tested.
	/// </summary>
	public static RaycastHit2D[] RaycastAll2D(int layerMask=256){
		return Physics2D.RaycastAll(Camera.main.ScreenToWorldPoint(Input.mousePosition), Vector2.zero, float.PositiveInfinity, layerMask);
	}
	/// <summary>
	/// Both corners are scaled before conversion: min by 1.001 and max by 0.999. For positive
	/// coordinates this pulls the area slightly inward; for example, (10,10)-(20,20) becomes
	/// (10.01,10.01)-(19.98,19.98), so colliders that merely touch the rect's edge fall outside.
	/// </summary>
	public static Collider2D[] RaycastArea(Rect rect, int layerMask){
		return Physics2D.OverlapAreaAll(
			Game.Instance().GameToWorldCoords(rect.min * 1.001f, 0f, float.PositiveInfinity), 
			Game.Instance().GameToWorldCoords(rect.max * .999f, 0f, float.PositiveInfinity), 
			layerMask
			);
	}
	/// <summary>
	/// Casts a 3D ray from the main camera through the mouse position; the default mask 256 again
	/// tests layer 8 only.
	/// </summary>
	public static bool Raycast3D(out RaycastHit hitInfo, int layerMask=256){
		return Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hitInfo, float.PositiveInfinity, layerMask);
	}
	/*********
      * Given a 3D position from a RaycastHit, convert that to 2D grid position
      * ********/
	public static Vector2 RaycastHitToVector2(RaycastHit hit){
		return Game.current.WorldToGameCoords (hit.point);
	}
	/// <summary>
	/// Endpoints are rounded, the ranges are half-open, and cells are listed row by row, y first
	/// and then x. Example: position (2.4,1) with size (3,2) gives x 2..4 and y 1..2, six cells.
	/// </summary>
	public static List<Vector2> RectToVector2(Rect rect){
		List<Vector2> ret = new List<Vector2>();
		for (int y = (int)Mathf.Round(rect.position.y); y < (int)Mathf.Round(rect.position.y+rect.size.y); y++) {
			for(int x = (int)Mathf.Round(rect.position.x); x < (int)Mathf.Round(rect.position.x+rect.size.x); x++){
				ret.Add(new Vector2(x,y));
			}
		}
		return ret;
	}
	/// <summary>
	/// Labels the 4-connected groups of cells having propName; labels start at 1 and 0 means
	/// unlabelled. Each cell takes the label of its x-1 neighbour, else that of its y-1 neighbour.
	/// When both exist and differ, every cell in the grid carrying the y-1 label is relabelled to
	/// the x-1 label. Example: cells at x 0 and 2 in row 0 get labels 1 and 2; a full row 1 touches
	/// both, and label 2 is rewritten to 1.
	/// </summary>
	public static List<List<Vector2>> FindIslands(Cell.Property propName){
		List<List<Vector2>> ret = new List<List<Vector2>>();
		float label=0f, otherLabel=0f;
		int graphs_created = 1;
		float[][] found_graphs = CreateFloatArray (Game.current.size_x, Game.current.size_y);
		for(int y=0; y< Game.current.size_y; y++){
			for(int x=0; x< Game.current.size_x;x++){
				if(Game.Instance().Map().IsProperty(propName, x, y)){
					label = otherLabel = 0f;
					if(x > 0 && found_graphs[y][x-1] > 0f){
						label = found_graphs[y][x]=found_graphs[y][x-1];
					}
					if(y > 0 && found_graphs[y-1][x] > 0f){
						if(label == 0f){
							label = found_graphs[y][x] = found_graphs[y-1][x];
						}else{
							otherLabel = found_graphs[y-1][x];
						}
					}
					if(label > 0f && otherLabel > 0f && label != otherLabel){
						for(int j=0; j < Game.current.size_y; j++){
							for(int i=0; i < Game.current.size_x; i++){
								if(found_graphs[j][i]==otherLabel){
									found_graphs[j][i]=label;
								}
							}
						}
					}else if(label == 0f){
						found_graphs[y][x] = graphs_created++;
					}
				}
			}
		}
		// The array is indexed by label, so slot 0 and the slots of merged-away labels stay null
		// and are skipped below. Islands come out in label order, each listing its cells as (x, y)
		// with y ascending, then x.
		List<Vector2>[] island_lists = new List<Vector2>[graphs_created];
		for(int j=0; j < Game.current.size_y; j++){
			for(int i=0; i < Game.current.size_x; i++){
				if(found_graphs[j][i]>0f){
					if(island_lists[(int)found_graphs[j][i]]==null)	island_lists[(int)found_graphs[j][i]] = new List<Vector2>();
					island_lists[(int)found_graphs[j][i]].Add (new Vector2(i, j));
				}
			}
		}
		foreach(List<Vector2> vs in island_lists){
			if(vs!=null) ret.Add (vs);
		}
		return ret;
	}
	public static Rect BoundsToRect(Bounds bounds){
		return new Rect (bounds.min, bounds.size);
	}
	/// <summary>
	/// The min corner and the size are each rounded separately to whole cells.
	/// </summary>
	public static Rect BoundsToGameRect(Bounds bounds){
		return new Rect (new Vector2(Mathf.Round (bounds.min.x), Mathf.Round (bounds.min.y)), new Vector2(Mathf.Round (bounds.size.x), Mathf.Round (bounds.size.y)));
	}
	/// <summary>
	/// Treats each vector as a cell, so the size is inclusive: (2,3) and (5,4) give x 2, y 3, width
	/// 4, height 2. An empty list leaves the position and size infinite.
	/// </summary>
	public static Rect GetBoundRect(List<Vector2> vectors){
		float xMin = float.PositiveInfinity;
		float xMax = float.NegativeInfinity;
		float yMin = float.PositiveInfinity;
		float yMax = float.NegativeInfinity;
		foreach(Vector2 v in vectors){
			xMin = Mathf.Min (xMin, v.x);
			xMax = Mathf.Max (xMax, v.x);
			yMin = Mathf.Min (yMin, v.y);
			yMax = Mathf.Max (yMax, v.y);
		}
		return new Rect (new Vector2 (xMin, yMin), new Vector2(xMax - xMin + 1, yMax- yMin + 1));
	}
	/// <summary>
	/// A future time uses the absolute span and the suffix " from now". Spans under a minute are
	/// reported from TotalSeconds: under 1 second gives "just now", otherwise a custom numeric
	/// format turns, for example, 30.4 into "30 seconds ago".
	/// </summary>
	public static string ToRelativeDate(DateTime input)
	{
		TimeSpan oSpan = DateTime.Now.Subtract(input);
		double TotalMinutes = oSpan.TotalMinutes;
		string Suffix = " ago";

		if (TotalMinutes < 0.0) {
			TotalMinutes = Math.Abs(TotalMinutes);
			Suffix = " from now";
		}

		if (TotalMinutes < 1) {
			if(oSpan.TotalSeconds < 1){
				return "just now";	
			}
			return oSpan.TotalSeconds.ToString("## 'seconds ago'");
		}
		
		// SortedList keeps the minute thresholds in ascending order, and First picks the first
		// threshold strictly above TotalMinutes; the lambdas build only the chosen text. Example:
		// 3000 minutes passes 2880 and stops at 43200, giving "2 days ago" because TotalDays 2.08
		// is floored to 2.
		var aValue = new SortedList<double, Func<string>>();
		aValue.Add(0.75, () => "less than a minute");
		aValue.Add(1.5, () => "about a minute");
		aValue.Add(45, () => string.Format("{0} minutes", Math.Round(TotalMinutes)));
		aValue.Add(90, () => "about an hour");
		aValue.Add(1440, () => string.Format("about {0} hours", Math.Round(Math.Abs(oSpan.TotalHours)))); // 1440
		aValue.Add(2880, () => "a day"); // 2880
		aValue.Add(43200, () => string.Format("{0} days", Math.Floor(Math.Abs(oSpan.TotalDays)))); // 43200
		aValue.Add(86400, () => "about a month"); // 86400
		aValue.Add(525600, () => string.Format("{0} months", Math.Floor(Math.Abs(oSpan.TotalDays / 30)))); // 525600
		aValue.Add(1051200, () => "about a year"); // 1051200
		aValue.Add(double.MaxValue, () => string.Format("{0} years", Math.Floor(Math.Abs(oSpan.TotalDays / 365)))); // anything else
		return aValue.First(n => TotalMinutes < n.Key).Value() + Suffix;
	}
	/// <summary>
	/// Returns the component, or null with nothing changed when gameObject has none.
	/// </summary>
	public static T EnableComponent<T>(GameObject gameObject, bool enabled=true) where T : Behaviour {
		T rc = gameObject.GetComponent<T>();
		if (rc != null) {
			rc.enabled = enabled;
		}
		return rc;
	}
	/// <summary>
	/// GetComponentsInChildren includes gameObject itself and, by default, skips inactive children;
	/// the returned array is exactly the set found there.
	/// </summary>
	public static T[] EnableComponents<T>(GameObject gameObject, bool enabled=true) where T : Behaviour {
		T[] rcs = gameObject.GetComponentsInChildren<T>();
		foreach (T rc in rcs) {
			rc.enabled = enabled;
		}
		EnableComponent<T> (gameObject, enabled);
		return rcs;
	}
	/// <summary>
	/// Linear scan by 3D distance from self. The first of several equally distant candidates wins,
	/// and an empty list returns null. This overload is an instance method, unlike the generic one
	/// below.
	/// </summary>
	public GameObject FindNearest(List<GameObject> collection, GameObject self)
	{
		if (collection.Count == 0) return null;
		var ret = collection [0];
		var min = Vector3.Distance (self.transform.position, ret.transform.position);
		for (int i = 1; i < collection.Count; i++) {
			var dist = Vector3.Distance (self.transform.position, collection [i].transform.position);
			if(dist < min){
				ret =collection[i];
				min=dist;
			}
		}
		return ret;
	}
    /// <summary>
    /// Cached sprite names filled by GetRandomBaggageSprite.
    /// </summary>
    private static List<string> HandLuggageSprites = new List<string>();
    private static List<string> AllLuggageSprites = new List<string>();
    /// <summary>
    /// Both caches are filled only when HandLuggageSprites is empty, using the facing passed on
    /// that call; non-null names not containing that facing text are removed. Later calls reuse the
    /// caches whatever facing they pass. The int Random.Range excludes its max, so every index in
    /// the list can be picked.
    /// </summary>
    public static string GetRandomBaggageSprite(bool carryon = false, string facing = "Front"){
        if (HandLuggageSprites.Count == 0)
        {
            HandLuggageSprites = SpriteManager.Search("HandLuggage");
            for (int i = HandLuggageSprites.Count-1; i >= 0; i--)
            {
                if (HandLuggageSprites[i] != null && !HandLuggageSprites[i].Contains(facing)) HandLuggageSprites.RemoveAt(i);
            }
            AllLuggageSprites = SpriteManager.Search("Luggage");
            for (int i = AllLuggageSprites.Count - 1; i >= 0; i--)
            {
                if (AllLuggageSprites[i] != null && !AllLuggageSprites[i].Contains(facing)) AllLuggageSprites.RemoveAt(i);
            }
        }
        if (carryon) {
			return HandLuggageSprites[UnityEngine.Random.Range(0,HandLuggageSprites.Count)];
		}else{
			return AllLuggageSprites[UnityEngine.Random.Range(0,AllLuggageSprites.Count)];
		}
	}
    /// <summary>
    /// Only the first token found, checked in the order Front, Left, Top, is replaced, and every
    /// occurrence of it is changed. A name containing none of them is returned unchanged. Example:
    /// "BagFront" with to "Left" gives "BagLeft".
    /// </summary>
    public static string ChangeBag(string name, string to)
    {
        if (name.Contains("Front")) return name.Replace("Front", to);
        if (name.Contains("Left")) return name.Replace("Left", to);
        if (name.Contains("Top")) return name.Replace("Top", to);
        return name;
    }
    /// <summary>
    /// Generic twin of the instance FindNearest above: the same linear scan, ties and empty-list
    /// result, with the Component's transform used for distance.
    /// </summary>
    public static T FindNearest<T>(List<T> collection, GameObject self) where T : MonoBehaviour
    {
		if (collection.Count == 0) return null;
		var ret = collection[0];
		var min = Vector3.Distance(self.transform.position, ret.transform.position);
		for (int i = 1; i < collection.Count; i++)
		{
			var dist = Vector3.Distance(self.transform.position, collection[i].transform.position);
			if (dist < min)
			{
				ret = collection[i];
				min = dist;
			}
		}
		return ret;
	}
	/// <summary>
	/// Measures with realtimeSinceStartup, so the wait ignores Time.timeScale; it yields once per
	/// frame until the time has passed.
	/// </summary>
	public static IEnumerator WaitForRealSeconds(float time)
	{
		float start = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup < start + time)
		{
			yield return null;
		}
	}
	//Works off of GameTimer.second
	public static IEnumerator WaitForGameSeconds(float time)
    {
        // Polls GameTimer.instance.totalGameSeconds every frame, so the wait follows game time and
        // lasts at least time game seconds.
        float start = (float)GameTimer.instance.totalGameSeconds;
        while (GameTimer.instance.totalGameSeconds < start + time)
        {
            yield return null;
        }
    }
	/// <summary>
	/// Same poll with time multiplied by 60; for example, 1.5 game minutes waits for 90 game
	/// seconds.
	/// </summary>
	public static IEnumerator WaitForGameMinutes(float time)
	{
		float start = (float)GameTimer.instance.totalGameSeconds;
		while (GameTimer.instance.totalGameSeconds < start + time*60f)
		{
			yield return null;
		}
	}
	/// <summary>
	/// The float overload of Random.Range can return both min and max.
	/// </summary>
	public static float RandomRange(float min, float max){
		return UnityEngine.Random.Range(min, max);
	}
	/// <summary>
	/// Negative overlaps are clamped to 0, and each overlap is truncated to an int before
	/// multiplying. Example: a (0,0)-(3.5,2) and b (1,0)-(6,5) overlap by 2.5 and 2, giving 2 * 2 =
	/// 4.
	/// </summary>
	public static int RectIntersectSize(Rect a, Rect b){
		int x_overlap = (int)Mathf.Max(0, Mathf.Min(a.max.x, b.max.x)-Mathf.Max(a.min.x,b.min.x));
		int y_overlap = (int)Mathf.Max(0, Mathf.Min(a.max.y, b.max.y)-Mathf.Max(a.min.y,b.min.y));
		return x_overlap * y_overlap;
	}
	public static Vector2 NearestDriveablePosition(Vector3 current, Vector2 target){
		return NearestDriveablePosition (current, new List<Vector2> (new Vector2[]{ target }));
	}
	public static Vector2 NearestDriveablePosition(Vector3 current, Zone zone){
		return NearestDriveablePosition (current, zone.coordinates);
	}
	/// <summary>
	/// First initialises the vehicle pathfinder graph and asks it for a node near the destinations,
	/// passing 2f; if one is found, its defaultPosition is returned.
	/// </summary>
	public static Vector2 NearestDriveablePosition(Vector3 current, List<Vector2> destinations){
		Game.current.Map().vehiclePathfinder.map.InitializeGraph();
		CooperativeAstar.Node n = Game.current.Map ().vehiclePathfinder.map.FindNodeNearPositions (destinations, 2f);
		if (n != null)
			return n.defaultPosition;
		float start_time = Time.realtimeSinceStartup;
		// Fallback: every Driveable cell becomes searchable for a 4-way flood from the spawner's
		// spawn point, so only cells connected to that point are candidates.
		List<Vector2> driveables = new List<Vector2> ();
		for (int y = 0; y < Game.current.size_y; y++) {
			for (int x = 0; x < Game.current.size_x; x++) {
				if (Game.current.Map().IsProperty(Cell.Property.Driveable, x, y)) {
					driveables.Add (new Vector2 (x, y));
				}
			}
		}
		float paths_time = Time.realtimeSinceStartup;
		List<Vector2> driveable_cells = Util.GetVector2Flood (Spawner.instance.SpawnPoint, driveables);
		paths_time = Time.realtimeSinceStartup - paths_time;
		// closest starts as current, cut to 2D, and is replaced by the first flooded cell, since
		// any distance beats infinity; with an empty destination list it stays current. A distance
		// of 0 ends both loops early.
		Vector2 closest = (Vector2)current;
		float min_dist = float.PositiveInfinity;
		float tmp_min = float.PositiveInfinity;
		foreach (Vector2 v in driveable_cells) {
			foreach(Vector2 dest in destinations){
				tmp_min = Vector2.Distance (v, dest);
				if (tmp_min < min_dist) {
					min_dist = tmp_min;
					closest = v;
				}
				if(tmp_min==0)break;
			}
			if(tmp_min==0)break;
		}
		return closest;
	}
	/// <summary>
	/// Walks breadth-first from start along forwardNeighbors, following only neighbours marked
	/// isOneWay; start itself is always included. The nodes are then ordered nearest first by the
	/// distance from their bottomLeft to the zone midpoint and passed to Slice with maxCount.
	/// </summary>
	public static List<RoadNode> NearestRoadNodes(RoadNode start, Zone zone, int maxCount=10000){
		Vector2 zoneVector = zone.GetMidpoint();
		Dictionary<RoadNode, float> distances = new Dictionary<RoadNode, float> ();
		List<RoadNode> done = new List<RoadNode> ();
		// next and done are plain lists, so each Contains check scans them linearly.
		List<RoadNode> next = new List<RoadNode> ();
		next.Add (start);
		RoadNode current;
		while (next.Count > 0) {
			current = next[0];
			next.Remove(current);
			distances[current]=Vector2.Distance(current.bottomLeft, zoneVector);
			done.Add(current);
			foreach(RoadNode node in current.forwardNeighbors){
				if(node.isOneWay&&!next.Contains(node)&&!done.Contains(node)){
					next.Add(node);
				}
			}
		}
		done.Sort (delegate(RoadNode a, RoadNode b) {
			return distances[a].CompareTo (distances[b]);
		});
		return done.Slice<RoadNode>(maxCount);
	}
	/// <summary>
	/// Returns every driveable cell reachable from the spawn point, sorted ascending by its
	/// distance to the nearest coordinate of the zone.
	/// </summary>
	public static List<Vector2> NearestDriveablePositions(Vector3 current, Zone zone){
		List<Vector2> destinations = zone.coordinates;
		float start_time = Time.realtimeSinceStartup;
		List<Vector2> driveables = new List<Vector2> ();
		for (int y = 0; y < Game.current.size_y; y++) {
			for (int x = 0; x < Game.current.size_x; x++) {
				if (Game.current.Map().IsProperty(Cell.Property.Driveable, x, y)) {
					driveables.Add (new Vector2 (x, y));
				}
			}
		}
		float paths_time = Time.realtimeSinceStartup;
		List<Vector2> driveable_cells = Util.GetVector2Flood (Spawner.instance.SpawnPoint, driveables);
		paths_time = Time.realtimeSinceStartup - paths_time;
		Dictionary<Vector2, float> distances = new Dictionary<Vector2, float> ();
		foreach (Vector2 v in driveable_cells) {
			distances [v] = minDistanceToAny (v, destinations);
		}
		driveable_cells.Sort (delegate(Vector2 a, Vector2 b) {
			return distances[a].CompareTo(distances[b]);
		});
		return driveable_cells;
	}
	/// <summary>
	/// Returns positive infinity for an empty collection.
	/// </summary>
	private static float minDistanceToAny(Vector2 source, List<Vector2> collection){
		float min = float.PositiveInfinity;
		foreach (Vector2 v in collection) {
			float dist = Vector2.Distance (source, v);
			if (dist < min) {
				min = dist;
			}
		}
		return min;
	}
	/// <summary>
	/// Breadth-first 4-way flood from start through the cells listed in collection, kept inside the
	/// map; both grids are [y][x]. A cell is marked visited when it is queued, not when dequeued,
	/// so no cell is queued twice. start is returned even if it is not in collection, and the
	/// result lists cells in visiting order.
	/// </summary>
	public static List<Vector2> GetVector2Flood(Vector2 start, List<Vector2> collection){
		float[][] visited = CreateFloatArray (Game.current.size_x, Game.current.size_y, 0f);
		float[][] searchable = CreateFloatArray (Game.current.size_x, Game.current.size_y, 0f);
		foreach (Vector2 v in collection) {
			searchable [(int)v.y] [(int)v.x] = 1f;
		}
		Vector2 current;
		GameMap map = Game.current.Map ();
		List<Vector2> next = new List<Vector2> ();
		List<Vector2> done = new List<Vector2> ();
		List<Vector2> node_neighbors = new List<Vector2> ();
		next.Add (start);
		while (next.Count > 0) {
			current = next[0];
			next.Remove(current);
			done.Add(current);
			visited[(int)current.y][(int)current.x]=1f;
			node_neighbors.Clear();
			if(current.x>0      && searchable[(int)current.y][(int)current.x-1]==1f && visited[(int)current.y][(int)current.x-1]==0f){
				node_neighbors.Add(new Vector2(current.x-1, current.y));
			}
			if(current.y>0      && searchable[(int)current.y-1][(int)current.x]==1f && visited[(int)current.y-1][(int)current.x]==0f){
				node_neighbors.Add(new Vector2(current.x, current.y-1));
			}
			if(current.x<Game.current.size_x-1 && searchable[(int)current.y][(int)current.x+1]==1f && visited[(int)current.y][(int)current.x+1]==0f){
				node_neighbors.Add(new Vector2(current.x+1, current.y));
			}
			if(current.y<Game.current.size_y-1 && searchable[(int)current.y+1][(int)current.x]==1f && visited[(int)current.y+1][(int)current.x]==0f){
				node_neighbors.Add(new Vector2(current.x, current.y+1));
			}
			foreach(Vector2 v in node_neighbors){
				visited [(int)v.y] [(int)v.x] = 1f;
				next.Add(v);
			}
		}
		return done;
	}
	/// <summary>
	/// Symmetric difference of the two rects' cell sets: cells only in b come first, then cells
	/// only in a. Example: a at (0,0) with size (2,1) and b at (1,0) with size (2,1) give [(2,0),
	/// (0,0)].
	/// </summary>
	public static List<Vector2> NonIntersectingPositions(Rect a, Rect b){
		List<Vector2> cubes_a = RectToVector2 (a);
		List<Vector2> cubes_b = RectToVector2 (b);
		List<Vector2> non_intersecting = new List<Vector2> ();
		foreach (Vector2 v in cubes_b) {
			if(!cubes_a.Contains (v)) non_intersecting.Add (v);
		}
		foreach (Vector2 v in cubes_a) {
			if(!cubes_b.Contains (v) && !non_intersecting.Contains (v)) non_intersecting.Add (v);
		}
		return non_intersecting;
	}
	/// <summary>
	/// Finds every loaded object of type T and sorts them by 2D distance to transform. Without
	/// viaPathfinding, the nearest is returned, or null if there are none. With it, the three
	/// nearest by straight line are compared by the length in cells of a walkable path, and the
	/// shortest wins, the earlier one on ties.
	/// </summary>
	public static T FindNearestGameObject<T>(Transform transform, float maxDistance=float.PositiveInfinity, 
	                                         bool viaPathfinding = false) where T : Component{
		List<T> matches = new List<T>(UnityEngine.Object.FindObjectsOfType(typeof(T)) as T[]);
		matches.Sort (delegate(T a, T b) {
			return (Vector2.Distance ((Vector2)a.gameObject.transform.position, (Vector2)transform.position).CompareTo(
				Vector2.Distance((Vector2)b.gameObject.transform.position, (Vector2)transform.position)));
		});
		if (viaPathfinding) {
			float min = float.PositiveInfinity;
			T closest = null;
			for (int i=0; i < Mathf.Min(matches.Count,3); i++) {
				T target = matches [i];
				List<Vector2> path_to = new List<Vector2> ();
				Game.current.Map ().pathfinder.find (ref path_to, Cell.Property.Walkable, Game.current.WorldToGameCoords(transform.position), 
				                                     Game.current.WorldToGameCoords(target.transform.position), false, true);
				int dist = path_to.Count;
				if (dist < min) {
					min = dist;
					closest = target;
				}
			}
			return closest;
		}else{
			return (matches.Count > 0) ? matches [0] : null;
		}
	}
	/// <summary>
	/// Example: point (0,0) and a rect whose min corner is (3,4) fall into the left-and-below-yMin
	/// case and return the corner distance 5. A point left of the rect but within its y range
	/// returns only the horizontal gap.
	/// </summary>
	public static float DistancePointToRectangle(Vector2 point, Rect rect)		
	{	
		//  Calculate a distance between a point and a rectangle.	
		if (point.x < rect.xMin) // left	
		{	
			if (point.y < rect.yMin) // top	
			{	
				return (point - new Vector2(rect.xMin, rect.yMin)).magnitude;	
			}	
			if (point.y > rect.yMax) // bottom	
			{	
				return (point - new Vector2(rect.xMin, rect.yMax)).magnitude;	
			}	
			return rect.xMin - point.x;  // just to the left	
		}	
		if (point.x > rect.xMax) // right	
		{	
			if (point.y < rect.yMin) // top	
			{	
				return (point - new Vector2(rect.xMax, rect.yMin)).magnitude;	
			}	
			if (point.y > rect.yMax) // bottom	
			{	
				return (point - new Vector2(rect.xMax, rect.yMax)).magnitude;	
			}	
			return point.x - rect.xMax;  // just to the right	
		}	
		if (point.y < rect.yMin) // above	
		{	
			return rect.yMin - point.y;	
		}	
		if (point.y > rect.yMax) // below	
		{	
			return point.y - rect.yMax;	
		}	
		return 0;  // inside the rectangle	
	}	
	/// <summary>
	/// Builds a fixed one-gate layout placed by offsets from the map's top edge (size_y minus a
	/// constant): a runway, taxi road nodes, terrain drawn with tools, fixtures placed through
	/// AddObjectProcedurally, and staff spawned at random cells of the first DeliveriesZone.
	/// </summary>
	public static void __Procedural1Gate(){
		AddObjectProcedurally("Placeable/Runway", new Vector3(70, Game.current.size_y-10), PlaceableObject.Orientation.Front);
		TerrainTools.TerrainTool tool;
		RoadNode node = RoadNode.Create ("taxi", new Vector2 (70f, Game.current.size_y-20), false, Vector3.down);
		Game.current.Map ().vehiclePathfinder.map.Add (node);
		node = RoadNode.Create ("taxi", new Vector2 (150f, Game.current.size_y-20), false, Vector3.down);
		Game.current.Map ().vehiclePathfinder.map.Add (node);
		for (int i = 0; i < 9; i++) {
			node = RoadNode.Create ("taxi", new Vector2 (70f + 10f * i, Game.current.size_y-30), false, Vector3.down);
			Game.current.Map ().vehiclePathfinder.map.Add (node);
		}
		for (int k = 0; k < 1; k++) {
			GameObject gate = AddObjectProcedurally("Placeable/Airplane Gate", new Vector3(60+k*20, Game.current.size_y - 60), PlaceableObject.Orientation.Back);
			GameObject gad = AddObjectProcedurally("Placeable/Gate Agent Desk", new Vector3(60+k*20-5, Game.current.size_y - 83), PlaceableObject.Orientation.Front);
			AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(60+k*20-7, Game.current.size_y - 81), PlaceableObject.Orientation.Front);
			// Each gate is linked to its desk through AddEdge on Game.current.assignments.
			Game.current.assignments.AddEdge(gate.GetComponent<IAssignable>(), gad.GetComponent<IAssignable>());
		}
		// For i from 0 to 3, i == 0 and i == 3 (odd and above 2) also get two nodes 10 and 20
		// cells higher, and i below 3 also gets a node at size_y - 30.
		for (int i = 0; i < 4; i++) {
			node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-60), false, Vector3.down);
			Game.current.Map ().vehiclePathfinder.map.Add (node);
			if(i==0||i%2!=0&&i>2){
				for(int j = 1; j < 3; j++){
					node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-60+j*10), false, Vector3.down);
					Game.current.Map ().vehiclePathfinder.map.Add (node);
				}
			}
			if(i<3){
				node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-30), false, Vector3.down);
				Game.current.Map ().vehiclePathfinder.map.Add (node);
			}
		}
		// A tool keeps the position and size set on it between Draw calls, so the order of
		// SetPosition, SetSize and Draw matters. Floor01 is drawn one cell inside each Foundation
		// area.
		tool = Game.current.Map ().GetTerrainTool ("Foundation");
		
		tool.SetPosition (30, Game.current.size_y-90);
		tool.SetSize (50, 10);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		tool.SetPosition (31, Game.current.size_y-90+1);
		tool.SetSize (48, 8);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Foundation");
		
		tool.SetPosition (10, Game.current.size_y-95);
		tool.SetSize (21, 30);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		tool.SetPosition (11, Game.current.size_y-94);
		tool.SetSize (19, 28);
		tool.Draw ();
		
		tool = Game.current.Map ().GetTerrainTool ("Fence");
		
		tool.SetPosition (11, Game.current.size_y-95+30);
		tool.SetSize (1, Game.current.size_y - 55);
		tool.Draw ();
		
		tool = Game.current.Map ().GetTerrainTool ("Fence");
		
		tool.SetPosition (11, 0);
		tool.SetSize (1, Game.current.size_y - 95);
		tool.Draw ();
		
		tool = Game.current.Map ().GetTerrainTool ("Restroom");
		tool.SetPosition (31, Game.current.size_y-84);
		tool.SetSize (16, 3);
		tool.Draw (false);
		tool = Game.current.Map ().GetTerrainTool ("Wall");
		tool.SetPosition (31, Game.current.size_y-85);
		tool.SetSize (16, 1);
		tool.Draw ();
		tool.SetPosition (47, Game.current.size_y-85);
		tool.SetSize (1, 4);
		tool.Draw ();
		// This wall piece at x 30 reuses the 1 by 4 size set just above for x 47.
		tool.SetPosition (30, Game.current.size_y-85);
		tool.Draw ();
		tool.SetPosition (38, Game.current.size_y-85);
		tool.SetSize (1, 4);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Security");
		tool.SetPosition (30, Game.current.size_y-90+1);
		tool.SetSize (10, 4);
		tool.Draw (false);
		// Floor01 is drawn over the same 10 by 4 area right after the Security tool.
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		tool.SetPosition (30, Game.current.size_y-90+1);
		tool.SetSize (10, 4);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Ticketing");
		tool.SetPosition (11, Game.current.size_y-73);
		tool.SetSize (19, 7);
		tool.Draw (false);
		tool = Game.current.Map ().GetTerrainTool ("BaggageClaim");
		tool.SetPosition (11, Game.current.size_y-94);
		tool.SetSize (19, 5);
		tool.Draw (false);
		
		AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(10,Game.current.size_y-77), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(10,Game.current.size_y-90), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Door", new Vector3(30,Game.current.size_y-83), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Door", new Vector3(47,Game.current.size_y-83), PlaceableObject.Orientation.Left);
		// Toilets and sinks fill x 31 to 45, skipping x 38, where a 1 by 4 wall piece was drawn.
		for (int i = 0; i < 15; i++) {
			if(31+i==38)continue;
			AddObjectProcedurally("Placeable/Toilet",new Vector3(31+i, Game.current.size_y-84), PlaceableObject.Orientation.Back);
			AddObjectProcedurally("Placeable/Sink",new Vector3(31+i, Game.current.size_y-82), PlaceableObject.Orientation.Front);
		}
		// Places two ticketing desks, at x 11 and x 14.
		for (int i =0; i < 2; i++) {
			if(i < 6) AddObjectProcedurally("Placeable/Ticketing Desk",new Vector3(11+i*3, Game.current.size_y-68), PlaceableObject.Orientation.Front);
		}
		AddObjectProcedurally("Placeable/Bag Scanner", new Vector3(34, Game.current.size_y-90+2), PlaceableObject.Orientation.Front);
		AddObjectProcedurally("Placeable/Metal Detector", new Vector3(35, Game.current.size_y-90+3), PlaceableObject.Orientation.Right);
		AddObjectProcedurally("Placeable/ID Check Stand", new Vector3(31, Game.current.size_y-90+3), PlaceableObject.Orientation.Left);
		// Indexing [0] needs at least one DeliveriesZone with at least one coordinate; each agent
		// spawns at a random coordinate of it.
		DeliveriesZone dz = Zone.FindAll<DeliveriesZone> ()[0];
		
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		Game.current.AddAgent("Staff/Janitor", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		// Adds three staff and three security, on top of the three workmen and the janitor above.
		for (int i = 0; i < 3; i++) {
			Game.current.AddAgent("Staff/Staff", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
			if(i<3)Game.current.AddAgent("Staff/Security", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		}
	}
	private void __Procedural5Gate(){
		AddObjectProcedurally("Placeable/Runway", new Vector3(70, Game.current.size_y-10), PlaceableObject.Orientation.Front);
		TerrainTools.TerrainTool tool;
		RoadNode node = RoadNode.Create ("taxi", new Vector2 (70f, Game.current.size_y-20), false, Vector3.down);
		Game.current.Map ().vehiclePathfinder.map.Add (node);
		node = RoadNode.Create ("taxi", new Vector2 (150f, Game.current.size_y-20), false, Vector3.down);
		Game.current.Map ().vehiclePathfinder.map.Add (node);
		for (int i = 0; i < 9; i++) {
			node = RoadNode.Create ("taxi", new Vector2 (70f + 10f * i, Game.current.size_y-30), false, Vector3.down);
			Game.current.Map ().vehiclePathfinder.map.Add (node);
		}
		for (int k = 0; k < 5; k++) {
			GameObject gate = AddObjectProcedurally("Placeable/Airplane Gate", new Vector3(60+k*20, Game.current.size_y - 60), PlaceableObject.Orientation.Back);
			GameObject gad = AddObjectProcedurally("Placeable/Gate Agent Desk", new Vector3(60+k*20-5, Game.current.size_y - 83), PlaceableObject.Orientation.Front);
			AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(60+k*20-6, Game.current.size_y - 81), PlaceableObject.Orientation.Front);
			Game.current.assignments.AddEdge(gate.GetComponent<IAssignable>(), gad.GetComponent<IAssignable>());
		}
		for (int i = 0; i < 12; i++) {
			node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-60), false, Vector3.down);
			Game.current.Map ().vehiclePathfinder.map.Add (node);
			if(i==0||i%2!=0&&i>2){
				for(int j = 1; j < 3; j++){
					node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-60+j*10), false, Vector3.down);
					Game.current.Map ().vehiclePathfinder.map.Add (node);
				}
			}
			if(i<3){
				node = RoadNode.Create ("taxi", new Vector2 (40f + 10f * i, Game.current.size_y-30), false, Vector3.down);
				Game.current.Map ().vehiclePathfinder.map.Add (node);
			}
		}
		tool = Game.current.Map ().GetTerrainTool ("Foundation");
		
		tool.SetSize (110, 10);
		tool.SetPosition (30, Game.current.size_y-90);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		tool.SetSize (108, 8);
		tool.SetPosition (31, Game.current.size_y-90+1);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Foundation");
		
		tool.SetSize (21, 30);
		tool.SetPosition (10, Game.current.size_y-95);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		
		tool.SetSize (19, 28);
		tool.SetPosition (11, Game.current.size_y-94);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Fence");
		
		tool.SetSize (1, Game.current.size_y - 55);
		tool.SetPosition (11, Game.current.size_y-95+30);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Fence");
		
		tool.SetSize (1, Game.current.size_y - 95);
		tool.SetPosition (11, 0);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Restroom");
		
		tool.SetSize (16, 3);
		tool.SetPosition (31, Game.current.size_y-84);
		tool.Draw (false);
		tool = Game.current.Map ().GetTerrainTool ("Wall");
		
		tool.SetSize (16, 1);
		tool.SetPosition (31, Game.current.size_y-85);
		tool.Draw ();
		tool.SetSize (1, 4);
		tool.SetPosition (47, Game.current.size_y-85);
		tool.Draw ();
		tool.SetPosition (30, Game.current.size_y-85);
		tool.Draw ();
		tool.SetSize (1, 4);
		tool.SetPosition (38, Game.current.size_y-85);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Security");
		
		tool.SetSize (10, 4);
		tool.SetPosition (30, Game.current.size_y-90+1);
		tool.Draw (false);
		tool = Game.current.Map ().GetTerrainTool ("Floor01");
		
		tool.SetSize (10, 4);
		tool.SetPosition (30, Game.current.size_y-90+1);
		tool.Draw ();
		tool = Game.current.Map ().GetTerrainTool ("Ticketing");
		
		tool.SetSize (19, 7);
		tool.SetPosition (11, Game.current.size_y-73);
		tool.Draw (false);
		tool = Game.current.Map ().GetTerrainTool ("BaggageClaim");
		
		tool.SetSize (19, 5);
		tool.SetPosition (11, Game.current.size_y-94);
		tool.Draw (false);
		
		AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(10,Game.current.size_y-77), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Large Sliding Door", new Vector3(10,Game.current.size_y-90), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Door", new Vector3(30,Game.current.size_y-83), PlaceableObject.Orientation.Left);
		AddObjectProcedurally("Placeable/Door", new Vector3(47,Game.current.size_y-83), PlaceableObject.Orientation.Left);
		for (int i = 0; i < 15; i++) {
			if(31+i==38)continue;
			AddObjectProcedurally("Placeable/Toilet",new Vector3(31+i, Game.current.size_y-84), PlaceableObject.Orientation.Back);
			AddObjectProcedurally("Placeable/Sink",new Vector3(31+i, Game.current.size_y-82), PlaceableObject.Orientation.Front);
		}
		for (int i =0; i < 9; i++) {
			if(i < 6) AddObjectProcedurally("Placeable/Ticketing Desk",new Vector3(11+i*3, Game.current.size_y-68), PlaceableObject.Orientation.Front);
			AddObjectProcedurally("Placeable/Ticketing Kiosk",new Vector3(11+i*2, Game.current.size_y-72), PlaceableObject.Orientation.Back);
			AddObjectProcedurally("Placeable/Ticketing Kiosk",new Vector3(11+i*2, Game.current.size_y-73), PlaceableObject.Orientation.Front);
		}
		AddObjectProcedurally("Placeable/Bag Scanner", new Vector3(34, Game.current.size_y-90+2), PlaceableObject.Orientation.Front);
		AddObjectProcedurally("Placeable/Metal Detector", new Vector3(35, Game.current.size_y-90+3), PlaceableObject.Orientation.Right);
		AddObjectProcedurally("Placeable/ID Check Stand", new Vector3(31, Game.current.size_y-90+3), PlaceableObject.Orientation.Left);
		DeliveriesZone dz = Zone.FindAll<DeliveriesZone> ()[0];
		
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		Game.current.AddAgent("Staff/Workman", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		for (int i = 0; i < 10; i++) {
			Game.current.AddAgent("Staff/Staff", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
			if(i<3)Game.current.AddAgent("Staff/Security", dz.coordinates[UnityEngine.Random.Range(0, dz.coordinates.Count)], true);
		}
	}
	
	/// <summary>
	/// Creates the object through Create3D, then writes position straight to the transform,
	/// replacing the converted position, and records it as OriginalPosition. The object is then
	/// registered, faced, passed OnValidPlacement(true), set to Finished and added to
	/// Game.current.objects, in that order.
	/// </summary>
	public static GameObject AddObjectProcedurally(string obj_path, Vector3 position, PlaceableObject.Orientation orientation){
		GameObject placeable = Util.Create3D(obj_path, 
		                                     position, 
		                                     null);
		placeable.transform.position = position;
		placeable.GetComponent<Prefab>().Register();
		PlaceableObject po = placeable.GetComponent<PlaceableObject>();
		po.OriginalPosition = position;
		po.SetFacing(orientation);
		po.OnValidPlacement(true);
		po.SetConstructionState(PlaceableObject.ConstructionState.Finished);
		Game.current.objects.Add(placeable);
		return placeable;
	}
	/// <summary>
	/// Creates a supply pile of quantity units of MatName at the zone's first coordinate and drops
	/// it; the zone needs at least one coordinate.
	/// </summary>
	public static void mkrand(int quantity, string MatName, DeliveriesZone zone){
		SupplyPile j = Game.current.supplies.Create (quantity, MatName, (Vector3)zone.coordinates [0]);
		j.Drop ();
	}
}
