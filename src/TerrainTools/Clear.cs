/*
 * Picks tiles for clearing. Immutable cells are refused, and a tile qualifies only when the
 * INDOORS layer holds a tile there. Any placeable object found is added once to objects, even on a
 * tile that is refused for lacking an indoors tile. The list empties after each valid placement.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

// terrain_tools
namespace TerrainTools
{
	public class Clear : TerrainTool {
		public List<PlaceableObject> objects = new List<PlaceableObject>();
		
		public Clear () {
		}
		
		public override void OnValidPlacement(){
			base.OnValidPlacement();
			objects.Clear();
		}
		

		public override bool InitializeTile( GameTile tile )
		{
			if(Game.current.Map().IsProperty(Cell.Property.Immutable, tile.position()))
				return false;

			PlaceableObject placeableObject = Game.current.Map().FindObjectAt(tile.position());
			if (placeableObject != null && objects.Contains(placeableObject) == false)
				objects.Add(placeableObject);

			if (( existingTile = _game.Map().layers[GameMapLayer.INDOORS].GetTileAt( tile.position() ) ) != null)
				return true;

			return false;
		}
	}
}
