/*
 * Security staff agent whose jobs are limited to ID check stands, bag scanners and body scanners.
 */
using UnityEngine;
using Agent;

namespace Agent {
	public class Security : Staff {
		#region Jobs
		protected override void SetObjectTypes() {
			mySmartObjectTypes.Clear();
			mySmartObjectTypes.Add(typeof(IDCheckStand));
			mySmartObjectTypes.Add(typeof(BagScannerUtility));
			mySmartObjectTypes.Add(typeof(BodyScannerUtility));
		}
		#endregion
	}
} // Agent
