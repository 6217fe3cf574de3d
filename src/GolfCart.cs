/*
 * Drives a golf cart that plays start and stop sounds as it moves. It carries an optional driver,
 * who is moved to the cart's position and given the same movement each step.
 */
using UnityEngine;
using System.Collections.Generic;

public class GolfCart : Agent.Vehicle {
	public Agent.BaseAgent driver;
	
	protected override void Awake() {
		base.Awake ();

		initialState = Agent.BaseAgent.State.None;
		mm.onStartMoving = () => { AkSoundEngine.PostEvent ("Golf_Cart_Start", gameObject); };
		mm.onStopMoving = () => { AkSoundEngine.PostEvent ("Golf_Cart_Stop", gameObject); };
	}

	public void RemoveChildren() {
		// Children are copied to a list first because disposing them can change the child list
		// while it is being enumerated.
		List<Transform> trans = new List<Transform> ();
		foreach (Transform t in transform) {
			trans.Add (t);
		}

		foreach (Transform t in trans) {
			ObjectPool.current.Dispose (t.gameObject);
		}
	}

	public override void OnMovement(Vector2 directionVector) {
		// Turns the heading toward the movement gradually; with a tick of 0.1 the factor is 0.2,
		// covering a fifth of the angle per call.
		vm.Forward = Vector3.Slerp (vm.Forward, directionVector.normalized, 2 * GameTimer.tick);
        if (driver != null)
        {
            driver.transform.position = this.transform.position;
            driver.OnMovement(directionVector);
        }
    }
}
