using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Some configuration information for Terrain Tools, such as the icon and name
/// of the tool.
/// </summary>
public class TerrainToolConfig : ScriptableObject {
		/// <summary>
		/// The user visiable name of the tool.
		/// </summary>
		public string name = "TerrainTool";
		/// <summary>
		/// Image icon for the tool in the destruction bar.
		/// </summary>
		public Sprite icon;
		/// <summary>
		/// Whether the player shouldn't see the stipend / cost, etc.
		/// </summary>
		public bool immutable;
		/// <summary>
		/// Special Rules
		/// </summary>
		public bool requiresIndoors, requiresOutdoors;
		/// <summary>
		/// Does allow the tool to be seen in the tile bar
		/// </summary>
		public bool userVisible = true;
		/// <summary>
		/// Description
		/// </summary>
		public string description;
		/// <summary>
		/// Restricts the tool to straight lines.
		/// </summary>
		public bool OnlyStraightLines;

		/// <summary>
		/// Pre-requisite techtreelevel
		/// </summary>
		public List<TechTreeLevel.TechTreeLevels> PreReqTTLs = new List<TechTreeLevel.TechTreeLevels>();

		/// <summary>
		/// The header says these materials apply only to generic tools.
		/// </summary>
		[Header("Materials - Only for generics!!")]
		/// <summary>
		/// Structures require materials, such as a height_1 fence needs wood, while a height_2 needs more
		/// more advanced materials such as steel.
		/// </summary>
		public List<ConstructionMaterial> ConstructionMaterials = new List<ConstructionMaterial>();

		public bool RequirementsMet () {
				// A tool with no prerequisites is always available.
				if (PreReqTTLs.Count == 0) { return true; }
				foreach (TechTreeLevel.TechTreeLevels l in PreReqTTLs) {
						// Every listed level must be reached; one missing level is enough to fail.
						if (!TechTreeLevel.TechLevelReached(l)) { return false; }
				}
				return true;
		}
}
