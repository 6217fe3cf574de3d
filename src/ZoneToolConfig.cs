using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// This object holds the settings for the zone tools.
/// </summary>
public class ZoneToolConfig : ScriptableObject {

		/// <summary>
		/// Filled lazily on the first lookup and shared by all callers; it is not reloaded
		/// afterwards, so assets added later are not seen.
		/// </summary>
		public static ZoneToolConfig[] AllZTCs;

		/// <summary>
		/// The type of zone this object defines.
		/// </summary>
		public Zone.ZoneType zone_type;
		/// <summary>
		/// If the zone cannot be placed, for example if there can only be one, this limit
		/// allows simple enforcement by this object.
		/// </summary>
		public int maximum_of_zone_type = -1;
		/// <summary>
		/// Does this zone need to be in a room that is locked?
		/// </summary>
		public bool requiresEnclosedSpace;
		/// <summary>
		/// Does this zone need to be in a non-secure area?
		/// </summary>
		public bool requiresNonSecure;
		/// <summary>
		/// The minimum size of the zone.
		/// </summary>
		public Vector2 requiredMinSize = Vector2.zero;
		/// <summary>
		/// A description of the zone, used primarily for tooltips.
		/// </summary>
		[Multiline]
		public string Description;
		/// <summary>
		/// Game Objects that you need to have in the Zone.
		/// </summary>
		public List<GameObject> RequiredGameObjects = new List<GameObject>();

		/// <summary>
		/// Convenience method for generating a proper list of all strings.
		/// </summary>
		/// <value>The requirements.</value>
		public string Requirements {
				get {
						string reqs = string.Empty;

						// Other limits above 1 are still enforced elsewhere but are not listed for
						// the player.
						if(maximum_of_zone_type == 1){
								reqs += "\n  ● Maximum of 1 " + name + " Zone is allowed.";
						}
						if(requiresEnclosedSpace) {
								reqs += "\n  ● Requires a fully enclosed space with a door.";
						}

						if(requiresNonSecure) {
								reqs += "\n  ● Must be placed in a non-secure area.";
						}

						// Zero on both axes means there is no minimum; for example (3, 2) reads
						// "Minimum Size of 3 by 2".
						if(requiredMinSize != Vector2.zero){
								reqs += "\n  ● Minimum Size of " + requiredMinSize.x + " by " + requiredMinSize.y; 
						}

						foreach (GameObject o in RequiredGameObjects) {
								reqs += "\n  ● Must contain a " + o.name.ToString();
						}

						return reqs;
				}
		}

		/// <summary>
		/// Pulls a Zone Tool Config by its zone type.
		/// </summary>
		/// <returns>The zone tool config for the type.</returns>
		/// <param name="zt">Zone type.</param>
		static public ZoneToolConfig GetZoneToolConfigByType(Zone.ZoneType zt){
				
				// Loads all zone tool configs from resources once
				if (AllZTCs == null)
					AllZTCs = Resources.LoadAll<ZoneToolConfig> ("ZoneTools/");

				// Iterate the objects looking for a matching type
				foreach(ZoneToolConfig ztc in AllZTCs) {
					// The first config with a matching type wins, and null is returned when none
					// matches.
					if(ztc.zone_type == zt){
						return ztc;
						}
				}

				return null;
		}
}
