/*
 * Defines a staff agent whose jobs are limited to retail cash registers, and which draws a small
 * chopping animation while it works. DoWorkAnimationCoro calls DoWorkAnimation once per frame for
 * a span of game time and then hides the tool through KillWorkAnimation. DoWorkAnimation creates
 * the tool sprite on first use, picking it from a static list that the first Awake fills. Save
 * data goes through the base Staff chain, using a subclass of its data type.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using Needs;
using System.Linq;
using Agent;

namespace Agent {
	public class RetailWorker : Staff {
		/// <summary>
		/// Shared by every worker. Awake fills it once, and DoWorkAnimation picks a random entry
		/// from it for each worker's tool.
		/// </summary>
		public static List<Sprite> CookingTools = new List<Sprite>();
		int idleCount = 0;

		/// <summary>
		/// Created on the first DoWorkAnimation call and only hidden afterwards, never destroyed
		/// here. It is NonSerialized, so it is not saved.
		/// </summary>
		[NonSerialized] public SpriteRenderer CookingTool = null;

		#region Save/Load
		protected class RetailWorkerAgentData : Staff.StaffAgentData {
			public Passenger customer;
			public RetailCashRegister register;
			public Food food;
			public FoodOrder order;
			public int idleCount;
			public PlaceableObject PrepCart; // ref to gameobj because serialized jsonutility can't deal with Type
		}
		/// <summary>
		/// Builds a RetailWorkerAgentData when none is passed in, so that the base GetData fills
		/// the subclass and the cast back does not give null.
		/// </summary>
		public override object GetData(object obj = null) {
			RetailWorkerAgentData pdata;
			if (obj == null) pdata = new RetailWorkerAgentData();
			else pdata = obj as RetailWorkerAgentData;
			pdata = base.GetData(pdata) as RetailWorkerAgentData; // call smartobject version (also calls anything else up the chain)
			return pdata;
		}
		public override void ReturnData(object obj) {
			base.ReturnData(obj); // call smartobject version (also calls anything else up the chain)
			var pdata = obj as RetailWorkerAgentData;
		}
		#endregion
		#region MonoBehaviour Events
		/// <summary>
		/// Loads the sprites only while the shared list is empty, so later workers reuse the same
		/// two entries instead of adding duplicates.
		/// </summary>
		protected override void Awake() {
			base.Awake();
			// check that sprites have been loaded
			if (CookingTools.Count == 0) {
				CookingTools.Add(SpriteManager.Get("itemKnife"));
				CookingTools.Add(SpriteManager.Get("itemSpoon"));
			}
		}
		#endregion
		#region Inspector
		public override void InspectActivate(GameObject tab) {
            tab.GetComponent<UITab>().AddButton("Fire ($" + FirePrice.ToString("0") + ")", delegate() { FireWorker(); });
		}
		public override string Inspect(GameObject tab) {
			return (task != null? task.ToString() : string.Empty) + "\n" + base.Inspect(tab);
		}
		#endregion
		#region Jobs
		/// <summary>
		/// Restricts this worker's jobs to cash registers.
		/// </summary>
		protected override void SetObjectTypes() {
			mySmartObjectTypes.Clear();
			mySmartObjectTypes.Add(typeof(RetailCashRegister));
		}
		#endregion
		#region Animation

		public override void GrabObject(Prefab obj, bool mutable = true) {
			base.GrabObject(obj, mutable);
			// Holds the grabbed object half a unit above the agent's origin.
			obj.transform.localPosition = new Vector2(0f, .5f);
		}
		
		/// <summary>
		/// Responsible for displaying the working animation
		/// </summary>
		public IEnumerator DoWorkAnimationCoro(float gameSeconds, int sortOrder = 0) {
			// Counts game time, not frames. Because the test is <=, with gameSeconds 2 and a delta
			// of 0.5 the loop animates at totals 0, 0.5, 1, 1.5 and 2, which is five frames,
			// before the tool is hidden.
			float totalTime = 0;
			while (totalTime <= gameSeconds) {
				totalTime += GameTimer.secondsDelta;
				DoWorkAnimation(sortOrder);
				yield return null;
			}
			KillWorkAnimation();
		}

		public void DoWorkAnimation(int sortOrder = 0) {
			// lazy-init cooking tool sprite
			if (CookingTool == null) {
				// First call only: builds a child object with a SpriteRenderer, so the tool moves
				// with the worker.
				var res = new GameObject("Tool", new System.Type[] { typeof(SpriteRenderer) });
				res.transform.SetParent(transform);
				res.transform.localPosition = new Vector2(0.25f, 0.25f); // start in our right hand
				CookingTool = res.GetComponent<SpriteRenderer>();
				// The integer Random.Range excludes its upper bound, so the index is always from 0
				// to Count-1. This needs the list that Awake fills to be non-empty.
				CookingTool.sprite = CookingTools[UnityEngine.Random.Range(0, CookingTools.Count)];
				CookingTool.sortingLayerName = "Entities";
			}
			CookingTool.enabled = true;
			// A sortOrder of 0 means "derive it from the tool's world y", offset by 5. Any other
			// value is used as given.
			if (sortOrder == 0) {
				CookingTool.sortingOrder = DepthSortByY.GetSortOrderForPos(CookingTool.transform.position.y, 5);
			} else {
				CookingTool.sortingOrder = sortOrder;
			}
			// The sine phase is Time.time times Speed times 2π, so one swing cycle takes 1/Speed
			// seconds. At Speed 2, t goes from 0 to 1 and back twice each second.
			var t = (Mathf.Sin(Time.time * GameTimer.Speed * Mathf.PI * 2) + 1) / 2; // bet. 0 & 1
			// quick chop over the food
			CookingTool.transform.eulerAngles = Vector3.Lerp(new Vector3(0, 0, 35), new Vector3(0, 0, -35), t);
		}

		/// <summary>
		/// Hides CookingTool, if present
		/// </summary>
		public void KillWorkAnimation() {
			// The null check makes this a no-op when DoWorkAnimation has never run.
			if (CookingTool != null) {
				CookingTool.enabled = false;
			}
		}
		#endregion
	}

} // Agent
