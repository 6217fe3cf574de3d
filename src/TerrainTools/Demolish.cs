/*
 * Picks tiles for demolition. Immutable cells are refused, and a tile qualifies when its GRASS,
 * FLOORS or INDOORS layers hold anything beyond a lone plain grass tile. Visible, mutable road
 * nodes met on checked tiles are added once each to roadNodes, which empties after each valid
 * placement.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

// terrain_tools
namespace TerrainTools
{
	public class Demolish : TerrainTool
	{
		public List<RoadNode> roadNodes = new List<RoadNode>();
		
		public Demolish () {
		}


		public override void OnValidPlacement(){
			base.OnValidPlacement();
			roadNodes.Clear();
		}

		public override bool InitializeTile( GameTile tile )
		{
			if(Game.current.Map().IsProperty(Cell.Property.Immutable, tile.position()))
				return false;

			RoadNode roadNode = RoadNode.At(tile.position());
			if (roadNode != null && roadNode.hidden == false && roadNode.immutable == false && roadNodes.Contains(roadNode) == false)
				roadNodes.Add(roadNode);

			List<GameTile> existingObjects = new List<GameTile>();
			existingObjects.Clear();

			if (( existingTile = this._game.Map().layers[GameMapLayer.GRASS].GetTileAt( tile.position() ) ) != null)
				existingObjects.Add(existingTile);
			if (( existingTile = this._game.Map().layers[GameMapLayer.FLOORS].GetTileAt( tile.position() ) ) != null)
				existingObjects.Add(existingTile);
			if (( existingTile = this._game.Map().layers[GameMapLayer.INDOORS].GetTileAt( tile.position() ) ) != null)
				existingObjects.Add(existingTile);

			if (existingObjects.Count == 0)
				return false;

			// Bare ground is a single GRASS-layer tile named Grass, so that alone leaves nothing
			// to remove; grass plus a floor gives a count of 2 and qualifies.
			if (existingObjects.Count == 1 && existingObjects[0].layerNumber == GameMapLayer.GRASS && existingObjects[0].name == "Grass")
				return false;

			return true;
		}
	}
}
