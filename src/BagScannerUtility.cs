/*
 * Gives passengers a bag-scanning task and counts as functional only inside a security zone.
 * ActivateAlarm plays an alarm sound and fades out a light on the first child.
 */
using Agent;
using System.Collections;
using UnityEngine;

public class BagScannerUtility : SmartObject {
	#region Interactive
	public void ActivateAlarm() {
		AkSoundEngine.PostEvent("Alarm_BagScanner", gameObject);
		StartCoroutine(TweenAlarm());
	}
	IEnumerator TweenAlarm() {
		Transform t = transform.GetChild(0);
		t.gameObject.SetActive(true);
		var light = t.GetComponent<SFLight>();
		light.intensity = 5;
		light.transform.position = VisualCenter();
		// The light starts at 5 and drops 0.1 each frame, so it lasts about fifty frames no matter
		// what the game speed is.
		while (light.intensity > 0) {
			light.intensity -= 0.1f;
			yield return null;
		}
		t.gameObject.SetActive(false);
	}
	#endregion
	public override bool IsFunctional(bool realtime = false) {
		// A non-realtime call returns the cached error list once one exists, and recomputes only
		// when realtime is true.
		if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
		base.IsFunctional(realtime);
		if (Zone.FindAt(GameCoord()) == null || Zone.FindAt(GameCoord()).type != Zone.ZoneType.Security) {
			FunctionalErrors.Add("需要安全区");
		}
		return FunctionalErrors.Count == 0;
	}
	public override PassengerTask GetTask(Passenger agent) {
		return new UseBagScannerTask(agent, this);
	}
}
