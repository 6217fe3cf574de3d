/*
 * Routes keyboard input to game UI actions each frame and, in debug builds, to cheats, typed
 * commands and an inspection overlay. Update returns at once while the static KeybindingsEnabled
 * is false. A GameObject can force that state by calling GetExclusiveKeybindings, and it lasts
 * until the same object calls YieldExclusiveKeybindings. In debug builds, letter keys also feed
 * CustomKeyDown, which matches a rolling text buffer against the table filled in Awake. Pressing
 * LeftCommand while LeftControl is held fills the hover box with details about the spot under the
 * camera until LeftControl is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CooperativeAstar;
using UnityEngine;
using UnityEngine.UI;

public class UIKeybinding : MonoBehaviour {

	private GameObject txtObject;
	/// <summary>
	/// Rolling lowercase buffer of the letters typed in a debug build, at most 20 characters long,
	/// and cleared whenever a keybinding word is found in it.
	/// </summary>
	private string keybuff = string.Empty;
	/// <summary>
	/// Maps a lowercase word to the action it runs. It is filled only in debug builds, so nothing
	/// can match in other builds.
	/// </summary>
	private Dictionary<string, Action> keybindings = new Dictionary<string, Action>();

	/// <summary>
	/// Shared by every instance; while false, Update ignores every key, debug keys included.
	/// </summary>
	public static bool KeybindingsEnabled = true;
	/// <summary>
	/// The GameObject holding exclusive input, or null when none does; set and cleared only by the
	/// two methods below.
	/// </summary>
	public static GameObject ExclusiveKeybindings = null;

	void Awake() {
		if (Debug.isDebugBuild) {
			keybindings.Add("tasks", Inspect_Tasks);
		}
	}

	/// <summary>
	/// True from the press of LeftCommand with LeftControl held until LeftControl is released;
	/// while true, the hover-box overlay is active.
	/// </summary>
	bool NowDebugging;

	bool VMN_Node_Debug;

	/// <summary>
	/// Prints counts of loaded objects by type; FindObjectsOfTypeAll also counts assets and
	/// inactive objects, not only those in the scene.
	/// </summary>
	void OnMemoryInspect() {
		print("All " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object)).Length);
		print("Textures " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Texture)).Length);
		print("AudioClips " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.AudioClip)).Length);
		print("Meshes " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Mesh)).Length);
		print("Materials " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Material)).Length);
		print("GameObjects " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.GameObject)).Length);
		print("Components " + Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Component)).Length);
	}

	void Inspect_Tasks() {
		Debug.Log(Game.current.tasks.ToString());
	}

	/// <summary>
	/// Grants exclusive input only when nobody holds it and turns off all shortcuts here. Otherwise
	/// it returns false and changes nothing, so a second caller must try again after the holder
	/// yields.
	/// </summary>
	public static bool GetExclusiveKeybindings(GameObject caller_go) {
		if (ExclusiveKeybindings == null) {
			KeybindingsEnabled = false;
			ExclusiveKeybindings = caller_go;
			return true;
		} else {
			return false;
		}
	}

	/// <summary>
	/// Only the current holder can release. Any other caller gets false with no change, but passing
	/// null while nobody holds it returns true and turns shortcuts back on.
	/// </summary>
	public static bool YieldExclusiveKeybindings(GameObject caller_go) {
		if (ExclusiveKeybindings == caller_go) {
			KeybindingsEnabled = true;
			ExclusiveKeybindings = null;
			return true;
		} else {
			return false;
		}
	}

	private void CustomKeyDown(string s) {
		keybuff += s;
		// One letter is added per call, so dropping a single leading character is enough to keep
		// the newest 20.
		if (keybuff.Length > 20)
			keybuff = keybuff.Substring(1);
		// Letters arrive uppercase, and this lowering is what lets them match the lowercase keys.
		keybuff = keybuff.ToLower();
		// Example: the buffer holds "xtask", S arrives, and the result "xtasks" contains "tasks",
		// so the buffer is cleared and Inspect_Tasks runs.
		foreach(KeyValuePair<string, Action> pair in keybindings) {
			if (keybuff.Contains(pair.Key)) {
				// Clearing before invoking stops the same word from firing again on the next
				// letter.
				keybuff = string.Empty;
				pair.Value.Invoke();
			}
		}
	}

	void Update() {
		if (!KeybindingsEnabled) return;

		if (Input.GetKeyDown(KeyCode.E)) {
			gameObject.GetComponent<UIButtons>().Toggle_FlightStatus();
		}

		if (Input.GetKeyDown(KeyCode.U)) {
			gameObject.GetComponentInChildren<UIAirlinesView>(true).gameObject.SetActive(true);
		}

		if (Input.GetKeyDown(KeyCode.I)) {
			gameObject.GetComponentInChildren<UIMasterScheduleEditor>(true).gameObject.SetActive(true);
		}

		if (Input.GetKeyDown(KeyCode.F)) {
			Game.current.ui.GetComponent<UISelectableObject>().ToggleFollowMode();
		}

		if (!Debug.isDebugBuild) return;

		if (Input.GetKeyDown(KeyCode.A)) { CustomKeyDown("A"); }
		if (Input.GetKeyDown(KeyCode.B)) { CustomKeyDown("B"); }
		if (Input.GetKeyDown(KeyCode.C)) { CustomKeyDown("C"); }
		if (Input.GetKeyDown(KeyCode.D)) { CustomKeyDown("D"); }
		if (Input.GetKeyDown(KeyCode.E)) { CustomKeyDown("E"); }
		if (Input.GetKeyDown(KeyCode.F)) { CustomKeyDown("F"); }
		if (Input.GetKeyDown(KeyCode.G)) { CustomKeyDown("G"); }
		if (Input.GetKeyDown(KeyCode.H)) { CustomKeyDown("H"); }
		if (Input.GetKeyDown(KeyCode.I)) { CustomKeyDown("I"); }
		if (Input.GetKeyDown(KeyCode.J)) { CustomKeyDown("J"); }
		if (Input.GetKeyDown(KeyCode.K)) { CustomKeyDown("K"); }
		if (Input.GetKeyDown(KeyCode.L)) { CustomKeyDown("L"); }
		if (Input.GetKeyDown(KeyCode.M)) { CustomKeyDown("M"); }
		if (Input.GetKeyDown(KeyCode.N)) { CustomKeyDown("N"); }
		if (Input.GetKeyDown(KeyCode.O)) { CustomKeyDown("O"); }
		if (Input.GetKeyDown(KeyCode.P)) { CustomKeyDown("P"); }
		if (Input.GetKeyDown(KeyCode.Q)) { CustomKeyDown("Q"); }
		if (Input.GetKeyDown(KeyCode.R)) { CustomKeyDown("R"); }
		if (Input.GetKeyDown(KeyCode.S)) { CustomKeyDown("S"); }
		if (Input.GetKeyDown(KeyCode.T)) { CustomKeyDown("T"); }
		if (Input.GetKeyDown(KeyCode.U)) { CustomKeyDown("U"); }
		if (Input.GetKeyDown(KeyCode.V)) { CustomKeyDown("V"); }
		if (Input.GetKeyDown(KeyCode.W)) { CustomKeyDown("W"); }
		if (Input.GetKeyDown(KeyCode.X)) { CustomKeyDown("X"); }
		if (Input.GetKeyDown(KeyCode.Y)) { CustomKeyDown("Y"); }
		if (Input.GetKeyDown(KeyCode.Z)) { CustomKeyDown("Z"); }

		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Space)) {
			GameTimer.instance.totalGameSeconds += 60 * 60; //Add one hour
		}

		// Each press moves the balance by 250000 through the money object, giving "Cheat." as the
		// reason.
		if (Input.GetKeyDown(KeyCode.PageDown)) {
			Game.current._money.ChangeBalance(-250000, "Cheat.");
		}
		if (Input.GetKeyDown(KeyCode.PageUp)) {
			Game.current._money.ChangeBalance(+250000, "Cheat.");
		}

		// Shows or hides the whole UI through the alpha of the CanvasGroup on the UI object's
		// parent; Home wins when both keys are pressed in one frame.
		if (Input.GetKeyDown(KeyCode.Home)) {
			Game.current.ui.gameObject.transform.parent.GetComponent<CanvasGroup>().alpha = 1;
		} else if (Input.GetKeyDown(KeyCode.End)) {
			Game.current.ui.gameObject.transform.parent.GetComponent<CanvasGroup>().alpha = 0;
		}

		// Toggles the path renderer and the pathfinder's debug mode together; the log reports the
		// renderer's new state.
		if (Input.GetKeyDown(KeyCode.N)) {
			Game.current.Map().GetComponent<PathRenderer>().enabled = !Game.current.Map().GetComponent<PathRenderer>().enabled;
			Game.current.Map().pathfinder.ToggleDebug();
			Debug.Log("Path Debug <color=green>" + (Game.current.Map().GetComponent<PathRenderer>().enabled ? "已启用" : "disabled") + "</color>");
		}

		// From the reservations overlay this hides everything; from any other property it shows
		// reservations.
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.R)) {
			if (TilePropertyDisplay.instance.curProperty == "reservations") {
				TilePropertyDisplay.instance.HideEverything();
			} else {
				TilePropertyDisplay.instance.DebugProperty("reservations");
			}
		}

		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.O)) {
			foreach(TechTreeLevel ttl in Game.current.Map().TechTreeLevels) {
				// 150 * 24 * 60 * 60 = 12,960,000, the number of seconds in 150 days, passed to
				// every tech tree level.
				ttl.Update_InProgress(150f * 24f * 60f * 60f);
			}
			Debug.Log("Did all research.");
		}

		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.L)) {
			VMN_Node_Debug = !VMN_Node_Debug;
		}

		if (VMN_Node_Debug) {
			// While the flag is on, every RoadNode in the scene is found again each frame.
			// Occupied nodes light up in the occupying vehicle's debug colour, and the rest are
			// turned off.
			foreach (RoadNode node in FindObjectsOfType<RoadNode>()) {
				if (node.occupied_by != null)
					node.DebugLight(true, node.occupied_by.vm.debug_color);
				else
					node.DebugLight(false, Color.clear);
			}
		}

		if (Input.GetKeyDown(KeyCode.X) && Input.GetKey(KeyCode.LeftControl)) {

			// With LeftCommand also held, every accepted flight of every airline is terminated;
			// otherwise each available airline computes its offers and accepts them all.
			if (Input.GetKey(KeyCode.LeftCommand)) {
				foreach(Airline a in Game.current.airlines) {
					foreach(FlightSchema fl in a.AcceptedOffers) {
						fl.Terminate();
					}
				}
				Debug.Log("<b>Canceled All Accepted Flights</b>");

			} else {
				foreach(Airline a in Game.current.airlines) {
					if (a.IsAvailable()) {
						a.ComputeOffers();
						a.AcceptAll();
					}
				}
				Debug.Log("<b>Accepted All Offered Flights</b>");
			}
		}

		// Fires once per LeftCommand press. The hover box is activated with this GameObject as
		// owner, which matches the Deactivate call at the end.
		if (Input.GetKeyDown(KeyCode.LeftCommand) && Input.GetKey(KeyCode.LeftControl)) {
			NowDebugging = true;

			Game.current.ui.EnableExclusive<PlacementIndicator>();

			Game.current.ui.HoverBox.Activate(gameObject);
		}

		if (Input.GetKey(KeyCode.LeftCommand) && NowDebugging) {
			// Holding LeftShift freezes the hover box, since none of its text is rewritten in that
			// frame.
			if (!Input.GetKey(KeyCode.LeftShift)) {
				Game.current.ui.HoverBox.Heading = "DEBUG " +
					Screen.currentResolution + " || " + Screen.dpi + "\n" +
					Camera.main.pixelWidth + "x" + Camera.main.pixelHeight;
				Game.current.ui.HoverBox.SubHeading = Camera.main.GamePosition().ToString();
				// OtherText is set here and only appended to afterwards, so it is rebuilt each
				// frame.
				Cell cell = Game.current.Map().GetCell(Camera.main.GamePosition());
				if (cell != null) {
					Game.current.ui.HoverBox.OtherText = cell.ToString();
				} else {
					Game.current.ui.HoverBox.OtherText = string.Empty;
				}

				if (Game.current.Map().tileCache.Sectors != null) {
					Sector sec = Sector.At(Camera.main.GamePosition());
					if (sec != null) {
						Game.current.ui.HoverBox.OtherText += "\nSector: " + sec.id;
						Game.current.ui.HoverBox.OtherText += "\n  " + sec.objects.Count + " objects";
						Game.current.ui.HoverBox.OtherText += "\n  fully enclosed? " + sec.isFullyEnclosed;
						Game.current.ui.HoverBox.OtherText += "\n  #Adjacent: " + sec.adjacentSectors.Count;
						foreach(Sector s in sec.adjacentSectors) {
							Game.current.ui.HoverBox.OtherText += "\n        " + s.id;
						}
					} else {
						Game.current.ui.HoverBox.OtherText += "\nNo Sector.";
					}
				}

				// Reads the information grid at the camera position, with x and y cut to ints, and
				// divides the value by 1000.
				Game.current.ui.HoverBox.OtherText += "\nInfo_Here: " + Game.current.Map().informationEffect[(int)Camera.main.GamePosition().x, (int)Camera.main.GamePosition().y] / 1000f;

                Game.current.ui.HoverBox.OtherText += "\nZone: " + (Zone.FindAt(Camera.main.GamePosition()) == null ? "None" : Zone.FindAt(Camera.main.GamePosition()).type.ToString());

                if(Zone.FindAt(Camera.main.GamePosition()) != null && Zone.FindAt(Camera.main.GamePosition()) is OfficeZone) {
                    Game.current.ui.HoverBox.OtherText += "\nZone Owner: " + ((Zone.FindAt(Camera.main.GamePosition()) as OfficeZone).OfficeOwner == null ? "None" : "Has Owner");
                }

                RoadNode node = RoadNode.At(Camera.main.GamePosition());
				if (node != null) {
					Game.current.ui.HoverBox.OtherText += "\nRoadNode: " + node.Node.id;
					Game.current.ui.HoverBox.OtherText += "\n  Occupied? " + node.IsInUse();
					Game.current.ui.HoverBox.OtherText += "\nFwdNeigh: " + node.forwardNeighbors.Count;
					Game.current.ui.HoverBox.OtherText += "\nN.FwdNeigh: " + node.Node.neighbors.Count;
					Game.current.ui.HoverBox.OtherText += "\nN.RevNeigh: " + node.Node.reversed_neighbors.Count;
				}

				Node myNode = Map.instance.FindNodeAtPosition(Camera.main.GamePosition(), false);
				if (myNode != null) {
					// Lists future reservation collisions at the node under the camera from the
					// current time step, with 1000 as the last argument, showing each vehicle's
					// VIN, time and persistence.
					List<NCKey> collisions = ReservationTable.instance.AllFutureCollisions(myNode, GameTimer.CurrentTimeStep, 1000);
					foreach(NCKey nc in collisions) {
						Cell3D resCell = ReservationTable.instance.GetCell(nc);
						Game.current.ui.HoverBox.OtherText += "\n[" + resCell.vehicle.am.VIN + "] at: " + resCell.t + ", persist? " + nc.isPersistent;
					}
					if (ReservationTable.instance.persistentReservations.ContainsKey(myNode)) {
						foreach(NCKey nck in ReservationTable.instance.persistentReservations[myNode]) {
							Cell3D resCell = ReservationTable.instance.GetCell(nck);
							// A persistent reservation whose cell lookup returns null is shown as
							// unknown.
							Game.current.ui.HoverBox.OtherText += "\nNODE IS LOCKED. " + (resCell == null ? "unknown" : resCell.vehicle.am.VIN.ToString());
						}
					}
				}
			}
		}

		// Releasing LeftControl ends the session even while LeftCommand is held. It releases the
		// hover box and restores the default UI tools, undoing EnableExclusive.
		if (NowDebugging && !Input.GetKey(KeyCode.LeftControl)) {
			NowDebugging = false;
			Game.current.ui.HoverBox.Deactivate(gameObject);

			Game.current.ui.EnableDefault();
		}
	}
}
