/*
 * Provides the terrain tool that paints zones of one type, or erases zones when the type is None.
 * Create configures a tool from a ZoneToolConfig and gives it one of nine diagonal sprites in
 * turn. Placement is validated over the selection rect, and tiles are marked finished immediately.
 * AfterDraw turns the selected cells into a Zone, merges it with touching zones of the same type,
 * then rebuilds sectors, flowfields and zone labels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TerrainTools {
    public class ZoneTool : TerrainTool {
        /// <summary>
        /// Cycles from 1 to 9: each Create uses it, then wraps from 10 back to 1. A tool made at 9
        /// gets ZoneDiagonal_09 and the next one gets 01. It advances even for None.
        /// </summary>
        public static int currentIndex = 1;
        public ZoneToolConfig zone_config;
        public Zone.ZoneType zone_type;
        public string spriteName;
        public int ZoneTypeMaximum = -1;

        public ZoneTool() : base() {
                    
            this.SetLayer(Zone.LAYER);
        }

        public static ZoneTool Create(ZoneToolConfig ztc) {
            ZoneTool zoneTool = new ZoneTool();
            zoneTool.zone_config = ztc;
            zoneTool.name = ztc.zone_type.ToString();
            zoneTool.zone_type = ztc.zone_type;
            zoneTool.showPlacementText = false;
            zoneTool.ZoneTypeMaximum = ztc.maximum_of_zone_type;
            if (ztc.zone_type != Zone.ZoneType.None) {
                zoneTool.spriteName = "ZoneDiagonal_" + (currentIndex.ToString()).PadLeft(2, '0');
            }

            currentIndex++;
            if (currentIndex >= 10) currentIndex = 1;

            return zoneTool;
        }
        
        public override bool ValidatePlacement (out PlacementValidator validator) {
            validator = new PlacementValidator (GetFullSelectionRect ());

            // Pending construction does not block zoning. Secure areas block it only when the
            // config asks for a non-secure zone.
            validator.blockedByPendingConstruction = false;
            validator.zoneTool = this;
            if (zone_config.requiresNonSecure) {
                validator.BlockedBy(PlaceableObject.GroupType.SecureArea);
            }
            

            return validator.Validate ();
        }
        public override void OnValidPlacement() {
            SFX.Play("construction", .5f);
        }
        public override bool InitializeTile (GameTile tile) {
            if (!base.InitializeTile(tile)) {
                return false;
            }

            // A None tool draws clear tiles; other types use this tool's diagonal sprite.
            if (zone_type == Zone.ZoneType.None) {
                tile.color = Color.clear;
            }
           else {
            tile.color = Color.white;
            tile.spriteName = spriteName;
        }
        

            tile.constructionState = GameTile.State.Finished;
            return true;
        }

        public override void AfterDraw() {
            // Erasing keys on the tool name, which Create sets from the zone type. A None tool
            // therefore demolishes the selected cells, rebuilds sectors asynchronously, refreshes
            // the zones panel and returns.
            if (name == "None") { // ERASE
                Zone.DemolishVectors(GetSelectionVectors());
                
                Game.current.Map().tileCache.Async(new SectorsRebuildRequest());

                UIButtons.instance.zonesModal.SetButtonState();
                
                return;
                
            }
            
          Game.current.Map().layers[Zone.LAYER].TileMesh().DisableCommitMode();
            // Draw Zone Tool:
            foreach (GameTile tile in selection) {
                
                // this puts empty floor tiles below too
                _game.Map().layers[Zone.LAYER].AddTile(tile, true);
            }
            
            Game.current.Map().layers[Zone.LAYER].TileMesh().EnableCommitMode();
            
            // DRAW:
            Zone zone;
            List<Zone> finished_zones = new List<Zone>();
            Zone target_zone = null;
            foreach (var v in this.GetSelectionVectors()) {
                // Cells with x below 2 are never zoned.
                if (v.x < 2) { 
                    continue;
                }
                
                if (name == "None") {
                    // ERASE
                    
                    if ((zone = this.GetZoneAt(v)) != null) {
                        zone.RemoveVector(v);
                    }
                    continue;
                    
                }
                // A wall cell has its tile on this tool's layer removed and is not zoned.
                if (_game.Map().IsProperty(Cell.Property.Wall, v)) {
                    // delete the exterior temp wall on zone placement.
                    _game.Map().layers[layerNumber].GetTileAt(v).Remove();
                    continue;
                }
                // If already exists a placed zone
                if ((zone = this.GetZoneAt(v)) != null) {
                    
                    if (zone.type == this.zone_type) {
                        continue;
                    }
                    zone.RemoveVector(v);

                    
                }
                
                
                // The first zoned cell creates the zone, and every later cell of this drag joins
                // that same object. Each cell then merges any touching zone of the same type into
                // it, so dragging between two such zones leaves one.
                if (target_zone == null) {
                    target_zone = Zone.Create(this.zone_type);
                    target_zone.AddRect(new Rect(v, new Vector2(1, 1)), false);
                    
                }
                else {
                    target_zone.AddVector(v);
                }

                int neighbor_count = 0;
                foreach (Vector2 n_vec in Util.neighbor4(v)) {
                    Zone n_zone;
                    if ((n_zone = this.GetZoneAt(n_vec)) != null && n_zone.type == this.zone_type && n_zone != target_zone) {
                        neighbor_count++;

                        target_zone.Merge(n_zone);
                        finished_zones.Remove(n_zone);
                        }
                }
                finished_zones.Add(target_zone);
                Game.current.Map().AddZone(target_zone);

            }

            if (Game.isLoaded) {
                Game.current.Map().tileCache.Async(new SectorsRebuildRequest());

            }

            foreach (Zone z in finished_zones) {
                z.GenerateFlowfield();
            }
                                
            // Every zone, not only the new ones, recalibrates its label. Zones flagged dirty are
            // cleared and told their coordinates changed.
            foreach (Zone z in Game.Instance().Map().zones) {
                z.CalibrateTextAgain();
                if (z.dirty) {
                    z.dirty = false;
                    z.OnCoordinatesChanged();
                }

            }


            UIButtons.instance.zonesModal.SetButtonState();
        }

        public Zone GetZoneAt(Vector2 position) {
            // Positions outside the map return null instead of indexing past the zonedTiles
            // arrays.
            if (position.x < 0 || position.y < 0 || position.x > (_game.size_x - 1) || position.y > (_game.size_y - 1)) {
                return null;
            }

            return _game.Map().zonedTiles[(int) position.x][(int) position.y];
        }
    }
}
