/*
 * Tracks whether any camera currently renders this object through Unity's visibility callbacks,
 * starting as visible.
 */
using UnityEngine;

public class AgentVisibility : MonoBehaviour
{
    [HideInInspector] public bool currentlyVisibleToCamera = true;

    private void OnBecameVisible() {
        currentlyVisibleToCamera = true;
    }
    private void OnBecameInvisible() {
        currentlyVisibleToCamera = false;
    }
}
