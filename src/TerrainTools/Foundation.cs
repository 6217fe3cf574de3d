/*
 * Plans a foundation over a rectangular selection: edge tiles become Wall and inner tiles
 * Concrete, and index holds the plan for each position so later checks can see what neighbours
 * will become. BuildInitial must run before InitializeTile. It fills index, the border and inside
 * lists and the 2-by-N flag, then advances pass. Each name comes from calculate_tile_name, which
 * also refuses tiles that clash with what the map already holds. InitializeTile then takes the
 * layer from the chosen material and hands off to the base tool.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

namespace TerrainTools
{
	public class Foundation : TerrainTool
	{
		/// <summary>
		/// Keys are the only two names calculate_tile_name can produce, so the lookup in
		/// InitializeTile always finds an entry.
		/// </summary>
		Dictionary<string, ConstructionMaterial> FoundationMaterials = new Dictionary<string, ConstructionMaterial>();
		Dictionary<Vector2, string> index = new Dictionary<Vector2, string>();
		
		/// <summary>
		/// Zero while BuildInitial fills index and one afterwards, so the neighbour-pattern check
		/// runs only once a full plan exists.
		/// </summary>
		private int pass;
		private bool is2ByN;
		
		public Foundation ()
		{
			FoundationMaterials.Add("Wall", Game.current.GetMaterial("Wall") );
			FoundationMaterials.Add("Concrete", Game.current.GetMaterial("Concrete") );
		}
		
		List<Vector2> borderPositions = new List<Vector2>();
		List<Vector2> insidePositions = new List<Vector2>();
		public void BuildInitial()
		{
		    this.pass = 0;
			index.Clear();
		    this.borderPositions.Clear();
			insidePositions.Clear();
			Rect selection = GetFullSelectionRect();
		    // True when the selection is exactly two tiles wide or tall, e.g. a 2x5 drag.
		    this.is2ByN = selection.size.x == 2 || selection.size.y == 2;
			List<Vector2> tilePositions = selection.RectToVector2();
			foreach( Vector2 position in tilePositions )
			{
				// Positions lie in [min, max) on each axis, so the far edges are max - 1. For a
				// 4x3 selection at the origin, (1,1) and (2,1) are inside and the other ten are
				// border.
				if( position.x == selection.min.x || position.y == selection.min.y || position.x == selection.max.x - 1 || position.y == selection.max.y - 1 )
			        this.borderPositions.Add(position);
			    else
			        insidePositions.Add(position);
			}
		    foreach (Vector2 position in tilePositions)
		    {
                // add to index
                string tileName;
                bool isBorder = position.x == selection.min.x || position.y == selection.min.y || position.x == selection.max.x - 1 || position.y == selection.max.y - 1;
                bool isCorner = position == selection.min || position == selection.max || position == selection.topLeft() || position == selection.bottomRight();
                // Since pass is still 0, the neighbour-pattern block is skipped during this build;
                // a position whose name is refused gets no index entry.
                if (this.calculate_tile_name(position, isBorder, isCorner, out tileName))
		            index[position] = tileName;
		    }
            ++this.pass;
		}

		/// <summary>
		/// Chooses Wall or Concrete for one position and returns false when the tile should not be
		/// placed. It reads index and insidePositions, so it depends on BuildInitial having run.
		/// </summary>
		public bool calculate_tile_name(Vector2 position, bool isBorder, bool isCorner, out string name)
		{
            // check this tile position for concrete already there...
            GameTile existingWall = this.SuperFindTile(position, GameMapLayer.FLOORS);
            GameTile existingFloor = this.SuperFindTile(position, GameMapLayer.INDOORS);
            name = isBorder ? "Wall" : "Concrete";
            // Anything already on the FLOORS layer forces Concrete, which the final checks then
            // refuse.
            if (existingWall != null)
                name = "Concrete";
            // Runs only after BuildInitial, away from corners and outside 2-by-N selections,
            // comparing the eight surrounding positions through WillBeWall against corner-shaped
            // patterns.
            if (name == "Wall" && this.pass > 0 && !isCorner && !this.is2ByN)
            {
                Vector2 up1Left = new Vector2(position.x - 1, position.y + 1);
                Vector2 up1 = new Vector2(position.x, position.y + 1);
                Vector2 up1Right = new Vector2(position.x + 1, position.y + 1);
                Vector2 right1 = new Vector2(position.x + 1, position.y);
                Vector2 down1Right = new Vector2(position.x + 1, position.y - 1);
                Vector2 down1 = new Vector2(position.x, position.y - 1);
                Vector2 down1Left = new Vector2(position.x - 1, position.y - 1);
                Vector2 left1 = new Vector2(position.x - 1, position.y);
                bool wallingUp1Left = WillBeWall(up1Left);
                bool wallingUp1 = WillBeWall(up1);
                bool wallingUp1Right = WillBeWall(up1Right);
                bool wallingRight1 = WillBeWall(right1);
                bool wallingDown1Right = WillBeWall(down1Right);
                bool wallingDown1 = WillBeWall(down1);
                bool wallingDown1Left = WillBeWall(down1Left);
                bool wallingLeft1 = WillBeWall(left1);

                /* xx0      */
                /* xxx      */
                /* 000      */
                if (wallingLeft1 && wallingUp1Left && wallingUp1)
                { }
                
                /* 0xx      */
                /* xxx      */
                /* x00      */ 
                else if (wallingUp1 && wallingUp1Right && wallingRight1)
                { }

                /* 000      */
                /* 0xx      */ 
                /* xx0      */
                else if (wallingDown1 && wallingDown1Left && wallingLeft1)
                { }
                
                /* 00x      */
                /* xxx      */
                /* xx0      */ 
                else if (wallingDown1 && wallingDown1Right && wallingRight1)
                { }
            }
            // A Wall over an existing INDOORS tile becomes Concrete when it bridges filled ground
            // on opposite sides, counting FLOORS tiles, inside positions or planned Concrete. E.g.
            // inside tiles above and below set conn1 and turn it to Concrete.
            if (name == "Wall" && existingFloor != null)
            {
                Vector2 up1 = position + Vector2.up;
                Vector2 right1 = position + Vector2.right;
                Vector2 down1 = position + Vector2.down;
                Vector2 left1 = position + Vector2.left;
                bool w_up1 = this.SuperFindTile(up1, GameMapLayer.FLOORS) != null;
                bool w_right1 = this.SuperFindTile(right1, GameMapLayer.FLOORS) != null;
                bool w_down1 = this.SuperFindTile(down1, GameMapLayer.FLOORS) != null;
                bool w_left1 = this.SuperFindTile(left1, GameMapLayer.FLOORS) != null;
                bool sh_up1 = w_up1 || insidePositions.Contains(up1) || (index.ContainsKey(up1) && index[up1] == "Concrete");
                bool sh_right1 = w_right1 || insidePositions.Contains(right1) || (index.ContainsKey(right1) && index[right1] == "Concrete");
                bool sh_down1 = w_down1 || insidePositions.Contains(down1) || (index.ContainsKey(down1) && index[down1] == "Concrete");
                bool sh_left1 = w_left1 || insidePositions.Contains(left1) || (index.ContainsKey(left1) && index[left1] == "Concrete");
                bool conn1 = sh_up1 && sh_down1;
                bool conn2 = sh_right1 && sh_left1;
                if (!isCorner && ( conn1 || conn2 ) )
                    name = "Concrete";
            }
            /* NULL IGNORE CASES */
            // checking existing wall / indoors
            if (name == "Wall" && existingFloor != null)
                return false;
            // With the Wall check just above, this refuses Concrete over a FLOORS tile; every
            // other case returns true with name set.
            if (name == "Concrete" && existingWall != null)
                return false;
            return true;
		}
		
		/// <summary>
		/// Takes the border and corner flags from the tile itself, writes the chosen name straight
		/// into tile.name, and skips the base check when the name is refused.
		/// </summary>
		public override bool InitializeTile(GameTile tile)
		{
            // way too verbose way to check wall sections for concrete tiles
            if (!calculate_tile_name(tile.position(), tile.isBorder, tile.isCorner, out tile.name))
		        return false;
		    tile.layerNumber = FoundationMaterials[tile.name].layer;
			return base.InitializeTile( tile );	
		}
		
		
		/// <summary>
		/// True when the WALLS layer already has a tile named Wall here, or when index plans one.
		/// </summary>
		private bool WillBeWall(Vector2 position)
		{
			GameTile existingWall = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(position);
			if (existingWall != null && existingWall.name == "Wall")
				return true;
			if (this.index.ContainsKey(position) && this.index[position] == "Wall")
				return true;
			return false;
		}
		
		/// <summary>
		/// True when an INDOORS tile exists here or index plans Concrete.
		/// </summary>
		private bool WillBeIndoors(Vector2 position)
		{
			GameTile existingInside = Game.current.Map().layers[GameMapLayer.INDOORS].GetTileAt(position);
			if (existingInside != null)
				return true;
			if (this.index.ContainsKey(position) && this.index[position] == "Concrete")
				return true;
			return false;
		}
		
		/// <summary>
		/// True for an existing Wall on WALLS, any INDOORS tile, or any planned entry in index
		/// whatever its name.
		/// </summary>
		private bool WillBeWallOrIndoors(Vector2 position)
		{
			GameTile existingWall = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(position);
			GameTile existingInside = Game.current.Map().layers[GameMapLayer.INDOORS].GetTileAt(position);
			if (existingWall != null && existingWall.name == "Wall")
				return true;
			if (existingInside != null)
				return true;
			if (this.index.ContainsKey(position))
				return true;
			return false;
		}
	}
}
