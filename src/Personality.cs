using System;
using UnityEngine;

// WIP: allow different people to have different preferences weighted via linear parameter
// eg queue patience
// these parameters will probably end up being split across different need classes...
[System.Serializable]
public class Personality {
	public Personality() {
	}

	public static Personality Default {
		get {
			// Each call returns a new instance.
			return new Personality();
		}
	}

	/**
	 * use:  personality.GetCurve<Needs.Tickets>().dissatisfaction(1.5);
	 */
	public AttenuationCurve GetCurve<T>() where T: Needs.Need {
		return GetCurve(typeof(T));
	}
	public virtual AttenuationCurve GetCurve(Type type) {
		// Tickets use x^.5, Security uses Linear, and all other needs use x^2. These keys must
		// exist in attenuationCurves.
		if(type == typeof(Needs.Tickets)) {
			return Game.current.attenuationCurves["x^.5"];
		} else if(type == typeof(Needs.Security)) {
			return Game.current.attenuationCurves["Linear"];
		} else {
			return Game.current.attenuationCurves["x^2"];
		}
	}
}
