/*
 * Body scanner that gives passengers a scanning task and is functional only inside a security
 * zone. A second sprite, the overlay, is kept in step with the main sprite. It is refreshed on
 * Awake, on construction, on placement and on rotation, so it follows any sprite or flip change.
 */
using Agent;
using System;
using System.Collections.Generic;
using UnityEngine;

public class BodyScannerUtility : SmartObject {
	public SpriteRenderer SecondarySprite;
	private int original_main_sr_order = -1;

	protected override void Awake() {
		base.Awake();
		SetupSecondarySprite();
	}

	/// <summary>
	/// Runs only for objects whose name contains "Scanner". The overlay uses the main sprite's name
	/// with "_0" replaced by "_1", copies flipX and the sorting layer, is left out of DepthSortByY,
	/// and draws 300 orders above the main sprite. For example, a main order of 10 gives 310.
	/// </summary>
	private void SetupSecondarySprite(bool doElevate = false) {
		if ( name.Contains("Scanner") ) {
			if (SecondarySprite == null)
				SecondarySprite = gameObject.transform.GetChild(0).GetComponent<SpriteRenderer>();

			var main_sr = GetComponent<SpriteRenderer>();
			SecondarySprite.sprite = SpriteManager.Get(main_sr.sprite.name.Replace("_0", "_1"));
			SecondarySprite.flipX = main_sr.flipX;
			GetComponent<DepthSortByY>().excludedRenderers.Add(SecondarySprite);
			SecondarySprite.sortingLayerID = main_sr.sortingLayerID;
			SecondarySprite.sortingOrder = main_sr.sortingOrder + 300;
		}
	}
	public override void OnConstructionComplete() {
		base.OnConstructionComplete();
		SetupSecondarySprite();
	}
	void OnPlacement() {
		SetupSecondarySprite();
	}
	public void OnRotated() {
		SetupSecondarySprite();
	}
	public override bool IsFunctional(bool realtime = false) {
		// A non-realtime call reuses the cached errors, so zone changes show up only after a
		// realtime call.
		if (!realtime && FunctionalErrors != null) return FunctionalErrors.Count == 0;
		base.IsFunctional(realtime);
		// Unlike the ID stand, being in no zone is also an error here.
		if (Zone.FindAt(GameCoord()) == null || Zone.FindAt(GameCoord()).type != Zone.ZoneType.Security) {
			FunctionalErrors.Add("需要安全区");
		}
		return FunctionalErrors.Count == 0;
	}
	/// <summary>
	/// Adds no effects of its own, so it returns whatever the base filled in.
	/// </summary>
	public override Dictionary<Type, float> Effects(BaseAgent agent) {
		base.Effects(agent);
		return effects;
	}
	public override PassengerTask GetTask(Passenger agent) {
		return new UseBodyScannerTask(agent, this);
	}
}
