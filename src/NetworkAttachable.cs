/*
 * Gives a placed object endpoints on the conveyor network and reports whether they are hooked up.
 * OnPlacement builds endpoints from the object's markers and registers them with Game.current.c2,
 * and OnDestroy deregisters the same list. A ticketing desk gets a producer, a routing station
 * gets a consumer plus a producer, and anything else gets a lone consumer. An endpoint's graph is
 * assigned outside this class. Awake must run first so that the component lookups are filled.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;
using System.Linq;
using Newtonsoft.Json;

[RequireComponent(typeof(PlaceableObject))]
public class NetworkAttachable : MonoBehaviour {
	public class Endpoint {
		public ConveyorNetwork2.Subgraph graph;
		public NetworkAttachable instance;
		public Vector2 position;
		public int typeIndex;

		public Endpoint(NetworkAttachable instance, Vector2 p, int i) {
			this.instance = instance;
			this.position = p;
			typeIndex = i;
		}
		/// <summary>
		/// Types 1 and 3 are the consumer kinds built in CreateEndpoints; types 0 and 2 count as
		/// producers.
		/// </summary>
		public bool isConsumer { get { switch(typeIndex) { case 1: case 3: return true; default: return false; } } }

		public bool isActive { get { return graph != null && graph.isLegitHookedUp; } }
	}
	/// <summary>
	/// When both endpoints exist, both must be active; with neither, the result is false.
	/// </summary>
	public bool isActive { get { if(producer != null && consumer != null) return producer.isActive && consumer.isActive; if(producer!= null) return producer.isActive; if(consumer!= null) return consumer.isActive; return false; } }
	public Endpoint producer, consumer;
	[System.NonSerialized] public PlaceableObject placeableObject;
	[System.NonSerialized] public TicketingDesk desk;
	[System.NonSerialized] public LuggageRoutingStation station;
	[System.NonSerialized] public List<Endpoint> endpoints = new List<Endpoint>();

	void Awake() {
		placeableObject = GetComponent<PlaceableObject>();
		desk = GetComponent<TicketingDesk>();
		station = GetComponent<LuggageRoutingStation>();
	}

	public void CreateEndpoints() {
		if (desk != null) {
			Vector2 dir = placeableObject.GetMarker("na_producer").worldPosition();
			// The desk's producer moves one unit left in x only when the desk faces Right.
			if (desk.placeableObject.facing == PlaceableObject.Orientation.Right) dir = dir + new Vector2(-1, 0);
			endpoints.Add (producer = new Endpoint (this, dir, 0));
		} else if (station != null) {
			Vector2 dir = new Vector2();
			// For a Back-facing station, the same (-1, 0) shift applies to both of its endpoints.
			if (placeableObject.facing == PlaceableObject.Orientation.Back) dir = dir + new Vector2(-1, 0);
			endpoints.Add (consumer = new Endpoint (this, placeableObject.GetMarker("na_consumer").worldPosition() + (Vector3) dir, 1));
			endpoints.Add (producer = new Endpoint (this, placeableObject.GetMarker("na_producer").worldPosition() + (Vector3) dir, 2));
		} else {
			Vector2 dir = new Vector2();
			if (placeableObject.facing == PlaceableObject.Orientation.Left) dir = dir + new Vector2(-1, 0);
			endpoints.Add (consumer = new Endpoint (this, placeableObject.GetMarker("na_consumer").worldPosition() + (Vector3) dir, 3));
		}
	}

	public void OnPlacement(bool loadingGame = false) {
		// Objects whose name contains "Fuel" get no endpoints, so nothing is registered.
		if(gameObject.name.Contains("Fuel")) return;
		// Clearing first means a repeated placement rebuilds the list instead of adding
		// duplicates.
		endpoints.Clear();
		CreateEndpoints();
		Game.current.c2.RegisterEndpoints (endpoints);
	}

	void OnDestroy() {
		if(Game.isQuitting) return;
		Game.current.c2.DeregisterEndpoints (endpoints);
	}

	/// <summary>
	/// Uses the raw marker positions without facing offsets, and skips any marker that is absent.
	/// </summary>
	public List<Vector2> EndpointLocations() {
		List<Vector2> r = new List<Vector2>();
		foreach(string s in new string[] { "na_producer", "na_consumer" }) {
			Marker m = placeableObject.GetMarker(s);
			if(m != null) r.Add(m.worldPosition());
		}
		return r;
	}
	
	public string Inspect(GameObject tab) {
		string inspection = "激活：" + isActive + "\n";
		foreach(Endpoint e in endpoints) {
			inspection += (e.isConsumer ? "- 消费者:" : "- 生产者:")  + e.isActive + "\n";
		}
		return inspection;
	}

	public List<GameObject> AllConnectedConsumers() {
		List<GameObject> r = new List<GameObject>();
		// Without an active producer the list comes back empty.
		if(producer != null && producer.isActive) {
			foreach(Endpoint ep in producer.graph.connectedEndpoints) {
				if (ep.isConsumer) r.Add (ep.instance.gameObject);
			}
		}
		return r;
	}
}
