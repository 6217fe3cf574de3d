using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds no logic; it is an empty component.
/// </summary>
public class TasksDisplay : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {

    }
}
