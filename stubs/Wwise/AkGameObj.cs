// Stands in for the Wwise integration's AkGameObj: the component that registers a GameObject as a sound
// emitter. There is no sound device here; it only marks the GameObject.
using UnityEngine;

public class AkGameObj : MonoBehaviour
{
}
