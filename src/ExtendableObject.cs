/*
 * Checks proposed bounds against per-axis size rules and animates the object into new bounds.
 * ValidateBounds compares rounded sizes with the collider's current size and with min/max limits,
 * swapping the width and height rules when the placeable object is not at an even rotation. Resize
 * starts a coroutine that scales and moves the transform toward the target, then resets the
 * pathfinder cache and sends OnResize.
 */
using UnityEngine;
using System.Collections;

[RequireComponent (typeof(PlaceableObject))]
public class ExtendableObject : MonoBehaviour {
	PlaceableObject placeableObject;
	public int minWidth = 1;
	/// <summary>
	/// A value of 0 disables the matching maximum check (and likewise for the minimums).
	/// </summary>
	public int maxWidth;
	public int minHeight = 1;
	public int maxHeight;
	public bool resizeWidthAllowed = true;
	public bool resizeHeightAllowed = true;

	void Awake() {
		placeableObject = GetComponent<PlaceableObject>();
	}

	void OnMouseExit() {}
	
	public bool ValidateBounds(Bounds other) {
		Bounds current = GetComponent<BoxCollider2D>().bounds;
		// Packs min in x, max in y and the allowed flag in z, so one swap moves all three rules
		// between axes.
		Vector3 width = new Vector3(minWidth, maxWidth, resizeWidthAllowed ? 1 : 0);
		Vector3 height = new Vector3(minHeight, maxHeight, resizeHeightAllowed ? 1 : 0);
		bool debug = true;

		if (!placeableObject.EvenRotation()) {
			Vector3 tmp = width; width = height; height = tmp;
		}
		
		// Sizes are compared after Mathf.Round, so 0.4 rounds to 0 and is rejected.
		if (Mathf.Round(other.size.x) < 1 || Mathf.Round(other.size.y) < 1) {
			if (debug) Debug.Log("minimum 1x1 size");
			return false;
		}
		
		if (width.z == 0) {
			if (Mathf.Round(other.size.x) != Mathf.Round(current.size.x)) {
				if (debug) Debug.Log("cannot change width");
				return false;
			}
		}
		
		if (height.z == 0) {
			if (Mathf.Round(other.size.y) != Mathf.Round(current.size.y)) {
				if (debug) Debug.Log("cannot change height:  found=" + other.size.y + " expected=" + current.size.y);
				return false;
			}
		}
		
		// For example, with minWidth 2 a proposed width of 1.4 rounds to 1 and is rejected.
		if (width.x != 0 && (Mathf.Round(other.size.x) < Mathf.Round(width.x)))  {
			if (debug) Debug.Log("最小宽度");
			return false;
		}
		
		if (height.x != 0 && (Mathf.Round(other.size.y) < Mathf.Round(height.x))) {
			if (debug) Debug.Log("最小高度");
			return false;
		}

		if (width.y != 0 && (Mathf.Round(other.size.x) > Mathf.Round(width.y)))  {
			if (debug) Debug.Log("最大宽度");
			return false;
		}
		
		if (height.y != 0 && (Mathf.Round(other.size.y) > Mathf.Round(height.y))) {
			if (debug) Debug.Log("最大重量");
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// Does not validate, and returns true at once, before the animation finishes.
	/// </summary>
	public bool Resize(Bounds newBounds) {
		StartCoroutine(AnimatedResize(newBounds));
		return true;
	}
	
	IEnumerator AnimatedResize(Bounds newBounds) {
		// Divides the new size by the current collider size, adjusts for the rotation flag and
		// applies the result to the current local scale.
		Vector3 scale = newBounds.size.Divide(GetComponent<BoxCollider2D>().bounds.size).Transpose(placeableObject.TrueOddRotation()).Times(transform.localScale);
		scale.z = transform.localScale.z;

		Vector3 position;
		// Facing picks which corner of the new bounds the transform is moved to.
		if (placeableObject.facing == PlaceableObject.Orientation.Right) {
			position = new Vector3(newBounds.max.x, newBounds.min.y, transform.position.z);
		} else if (placeableObject.facing == PlaceableObject.Orientation.Left) {
			position = new Vector3(newBounds.min.x, newBounds.max.y, transform.position.z);
		} else if (placeableObject.facing == PlaceableObject.Orientation.Back) {
			position = new Vector3(newBounds.max.x, newBounds.max.y, transform.position.z);
		} else { // Orientation.Front
			position = new Vector3(newBounds.min.x, newBounds.min.y, transform.position.z);
		}
		// Each speed is 20% of its starting distance per second, so scale and position both arrive
		// after about 5 seconds.
		float scale_speed = Vector3.Distance(transform.localScale, scale) * 0.2f;
		float position_speed = Vector3.Distance(transform.position, position) * 0.2f;
		while (transform.localScale != scale || transform.position != position) {
			transform.localScale = Vector3.MoveTowards(transform.localScale, scale, Time.deltaTime * scale_speed);
			transform.position = Vector3.MoveTowards(transform.position, position, Time.deltaTime * position_speed);
			yield return null;
		}
		
		// Runs only once scale and position both exactly match their targets.
		Game.current.Map().pathfinder.ResetCache(false);
		
		// DontRequireReceiver avoids an error when no component handles OnResize.
		SendMessage("OnResize", SendMessageOptions.DontRequireReceiver);
	}
}
