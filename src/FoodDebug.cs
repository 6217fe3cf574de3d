/*
 * Holds a FoodOrder reference for inspection; its update methods do nothing.
 */
using UnityEngine;

public class FoodDebug : MonoBehaviour {
    public FoodOrder Debug;

	void Start () {
	
	}
	
	void Update () {
	
	}
}
