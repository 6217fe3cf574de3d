/*
 * Sets up an arriving passenger's lifecycle, with bag collection followed by leaving the airport;
 * passengers without checked bags start with the bag need already done.
 */
using System;


namespace Needs {

	[Serializable]

	public class LifecycleArrival : Lifecycle {

		[Newtonsoft.Json.JsonConstructorAttribute]
		private LifecycleArrival () {
			// Deserialized instances rebuild their need and tier lists here.
			init ();
		}

		public LifecycleArrival ( Agent.Passenger agent ) : base ( agent ) {
			score = 0.5f;
			tick = 0;
			init ();
			if ( !agent.hasCheckedBags ) {
				SetNeedDone ( typeof ( GetBags ) );
			}
		}


		[Newtonsoft.Json.JsonIgnoreAttribute]
		public override int weight { get { return 1000; } }

		[Newtonsoft.Json.JsonIgnoreAttribute]
		public override bool isPersistent { get { return false; } }

		public override void init () {

			includedNeeds.Add ( typeof ( GetBags ) );
			includedNeeds.Add ( typeof ( LeaveAirport ) );

			tiers.Add ( new int[] { 0 } );
			tiers.Add ( new int[] { 1 } );

		}

		public override Agent.BaseAgent.State DesiredState () {

			// Once GetBags is done, the desired state becomes GetPickedUp, and for bagless
			// passengers that happens immediately.
			if ( !isNeedDone ( typeof ( GetBags ) ) ) {
				return Agent.BaseAgent.State.GetBags;
			} else {
				return Agent.BaseAgent.State.GetPickedUp;
			}

		}
	}
}
