/*
 * Represents one cell of one map layer, named after a construction material and placed at a grid
 * position. The material is looked up by name on first use and supplies layer, cost, sprite choice
 * and walkability. Reload, SetState and Remove decide what the map shows: they draw sprites, clear
 * conflicting wall or overlay tiles, and keep wall and fence registrations and neighboring sprites
 * current. The bitmasks encode which neighbors share the tile's name.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Debug = UnityEngine.Debug;
using Newtonsoft.Json;

[System.Serializable]
public class GameTile
{
    /// <summary>
    /// Tiles made by Create get this name. Reload skips material sprite selection for them, so
    /// their spriteName or color stays as set.
    /// </summary>
    public static string STATIC_OVERRIDE = "STATIC";
    public string name = STATIC_OVERRIDE; // the ID for the Terrain type, which specifies shape design
    public int x; // x coordinate
    public int y;
    public int layerNumber;
    [JsonIgnore] private Game _game;
    [JsonIgnore] private ConstructionMaterial _material;
    /// <summary>
    /// The material is found by name on first read and cached. A null result isn't cached, so the
    /// lookup repeats until such a material exists. The setter changes the cache but leaves name
    /// alone.
    /// </summary>
    [JsonIgnore] public ConstructionMaterial material
    {
        get
        {
            if (_material == null) _material = ConstructionMaterial.Find(name);
            return _material;
        }
        set
        {
            _material = value;
        }
    }
    public string spriteName;
    public enum State
    {
        Preconstruction,
        Construction,
        Finished
    }
    public State constructionState = State.Finished;
    public Color color; // manual override
    [JsonIgnore] public double cost
    {
        get
        {
            return material.cost;
        }
    }

    [JsonIgnore] public bool isCorner = false;

    [JsonIgnore] public bool isBorder = false;

    [OnSerialized]
    private void OnDeserialized(StreamingContext context)
    {
        // needed because gameTile is saved for historic purposes as part of a material's saveState (old saves)
        _game = Game.Instance();
    }


    [JsonIgnore] public Color[] vertex_colors;

    /// <summary>
    /// If the name resolves to a material, layerNumber comes from it; otherwise it stays 0.
    /// </summary>
    public GameTile(string name, int x = 0, int y = 0)
    {
        this.x = x;
        this.y = y;
        this.name = name;
        _game = Game.Instance();
        if (this.material != null) this.layerNumber = this.material.layer;
    }


    /// <summary>
    /// The speed buff is stored as 1 plus the material's value, so 0.25 gives 1.25. The wall branch
    /// runs afterwards and forces speed 0.6 and Indoors false, even when the wall has no material.
    /// </summary>
    public void SetCellData()
    {
        if (this.material != null)
        {
            Game.current.Map().Set(this.position(), Cell.Property.Walkable, this.material.isWalkable);
            Game.current.Map().Set(this.position(), Cell.Property.Driveable, this.material.isDriveable);
            Game.current.Map().Set(this.position(), Cell.Property.Indoors, this.material.isIndoors);
            Game.current.Map().Set(this.position(), Cell.Property.buffSpeed, 1f+this.material.WalkBuffSpeed);
        }
        if (this.name == "Wall")
        {
            Game.current.Map().Set(this.position(), Cell.Property.buffSpeed, 0.6f);
            Game.current.Map().Set(this.position(), Cell.Property.Indoors, false);
        }
    }

    public static GameTile Create(Vector2 position, string sprite)
    {
        GameTile newTile = new GameTile(STATIC_OVERRIDE, (int) position.x, (int) position.y);
        newTile.spriteName = sprite;
        return newTile;
    }

    public static GameTile Create(Vector2 position, Color color)
    {
        GameTile newTile = new GameTile(STATIC_OVERRIDE, (int)position.x, (int)position.y);
        newTile.color = color;
        return newTile;
    }

    public Vector2 position()
    {
        return new Vector2(x, y);
    }

    /// <summary>
    /// Non-fence tiles return a closed five-point square from (x, y) back to (x, y). Fence sprites
    /// 02, 07 and 12 give a bottom-edge segment from x to x+1. Other fences give a vertical segment
    /// at x+0.5, with each point listed twice.
    /// </summary>
    public Vector2[] bounding_vertices()
    {
        Vector2[] bounding;
        if (this.name == "Fence")
        {
            if (this.spriteName == "Fence_02" || this.spriteName == "Fence_07" || this.spriteName == "Fence_12")
            {
                bounding = new[]
                {
                    new Vector2(x, y),
                    new Vector2(x + 1, y),
                    new Vector2(x, y),
                    new Vector2(x + 1, y),
                };

            } else
            {
                bounding = new[]
                {
                    new Vector2(x + 0.5f, y + 1),
                    new Vector2(x + 0.5f, y),
                    new Vector2(x + 0.5f, y + 1),
                    new Vector2(x + 0.5f, y),
                };
            }
        } else
        {
            bounding = new[]
            {
                new Vector2(x, y),
                new Vector2(x, y + 1),
                new Vector2(x + 1, y + 1),
                new Vector2(x + 1, y),
                new Vector2(x, y),
            };
        }
        return bounding;
    }

    /// <summary>
    /// The sprite is redrawn only when the material chose a different sprite or force is set.
    /// </summary>
    public void Reload(bool force = false)
    {
        bool didChangeSprite = false;
        if (this.name != STATIC_OVERRIDE && this.material != null)
        {
            this.layerNumber = this.material.layer;
            
            var oldSpriteName = this.spriteName;
            this.material.SetSpriteForTile(this);
            didChangeSprite = oldSpriteName != this.spriteName;
        }
 
        // Apply the texture if forced, or if the sprite changed
        if (didChangeSprite || force)
        { 
            // Drawing a base or indoor tile removes any walls-layer tile at the same position, if
            // the map has a walls layer.
            if (this.layerNumber < GameMapLayer.WALLS && Game.current.Map().layers.Count > GameMapLayer.WALLS)
            {
                GameTile overlayTile = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(this.position());
                if (overlayTile != null)
                {
                    overlayTile.Remove();
                }
            }
            _game.Map().layers[this.layerNumber].TileMesh().SetTexture(this);    
        }

        if (this.name == "Wall" && this.constructionState == State.Finished)
        {
            AttachToWall.ReloadAll();
        }
    }

    public void MoveToLayer()
    {
    }

    public void OnCreate()
    {
       
    }

    public bool IsWall()
    {
        return this.name == "Wall" ? true : false;
    }

    public bool IsBuilt()
    {
        return this.constructionState == GameTile.State.Finished;
    }

    /// <summary>
    /// Setting the current state again does nothing. Entering Construction clears the overlay tile
    /// here unless this tile is grass. Entering Finished registers walls and fences before a
    /// non-forced Reload.
    /// </summary>
    public void SetState(GameTile.State state)
    {
        if (this.constructionState == state) return;
        constructionState = state;
        if (state == State.Preconstruction)
            return;
        if (state == State.Construction)
        {
            if (this.name != "Grass")
            {
                GameTile overlayTile = Game.current.Map().layers[GameMapLayer.OVERLAYS].GetTileAt(this.position());

                if (overlayTile != null)
                {
                    overlayTile.Remove();
                }
            }

        }
        else if (state == State.Finished)
        {
            if (this.name == "Wall") WallPolygons.WallInstance.AddWall(this);
                
            if (this.name == "Fence") WallPolygons.FenceInstance.AddWall(this);

            Reload();
        }
    }

    /// <summary>
    /// Layer 0 tiles are never taken out; they become grass and are redrawn. Elsewhere the mesh
    /// gets a clear tile first and the cell is emptied next. Only then are walls and fences
    /// unregistered and neighbors reloaded, so their bitmasks no longer see this tile.
    /// </summary>
    public void Remove()
    {
        GameMapLayer layer = _game.Map().layers[layerNumber];
        if (layer.layerNumber == 0)
        {
            this.material = ConstructionMaterial.Find(this.name = "Grass");
            this.Reload(true);
        } else { 
            layer.TileMesh().SetTexture(GameTile.Create(new Vector2(x,y), Color.clear));
            // Remove the gametile from the game map.
            layer.RemoveTileAt(x, y);

            if (this.name == "Wall")
            {
                AttachToWall.ReloadAll();
                WallPolygons.WallInstance.RemoveWall(this);
                ReloadNeighbors();
            }
            else if (this.name == "Fence") { 
                WallPolygons.FenceInstance.RemoveWall(this);
                ReloadNeighbors();
            }
        }
    }

    /// Determines the bitmask value for this tile, should it be a wall, used to rotate the correct sprite in.
    public int bitmask()
    {
        int bits = 0;
        if (this.name == "Fence")
        {
            // Fence - check for different fence types
            bits += fenceHasNeighbor(0, 1) ? 1 : 0;
            bits += fenceHasNeighbor(1, 0) ? 2 : 0;
            bits += fenceHasNeighbor(0, -1) ? 4 : 0;
            bits += fenceHasNeighbor(-1, 0) ? 8 : 0;
            return bits;
        } 

        bits += this.neighbor(0, 1) != null ? 1 : 0;
        bits += this.neighbor(1, 0) != null ? 2 : 0;
        bits += this.neighbor(0,-1) != null ? 4 : 0;
        bits += this.neighbor(-1,0) != null ? 8 : 0;

        return bits;
    }

    /// <summary>
    /// A fence links to a same-named tile on its layer, any walls-layer tile, or an Outdoor Gate on
    /// a secure area divider cell. placeableObjects is indexed [y][x].
    /// </summary>
    public bool fenceHasNeighbor(int x, int y)
    {
        GameTile neighbor = _game.Map().layers[layerNumber].GetTileAt(this.x + x, this.y + y);
        if (neighbor != null && neighbor.name == name)
        {
            return true;
        }

        // Walls count for fences neighbors.
        neighbor = _game.Map().layers[GameMapLayer.WALLS].GetTileAt(this.x + x, this.y + y);
        if (neighbor != null)
        {
            return true;
        }

        // Outdoor gates connect to fences, too.
        Vector2 xy = new Vector2(this.x + x, this.y + y);
        if (Game.current.Map().SecureAreaDividerTiles.Contains(xy)
            && Game.current.Map().placeableObjects[(int)xy.y][(int)xy.x].name == "Outdoor Gate")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Eight bits run clockwise from upper-left, 1 through 128, around the cell offset by (x, y).
    /// Same-named tiles above and to the right give 2 + 8 = 10.
    /// </summary>
    public int ambient_occlusion_bitmask(int x = 0, int y = 0)
    {
        int bits = 0;
        bits += neighbor(x + -1, y + 1) != null ? 1 : 0;
        bits += neighbor(x , y + 1) != null ? 2 : 0;
        bits += neighbor(x + 1, y + 1) != null ? 4 : 0;
        bits += neighbor(x + 1, y) != null ? 8 : 0;
        bits += neighbor(x + 1, y + -1) != null ? 16 : 0;
        bits += neighbor(x , y + -1) != null ? 32 : 0;
        bits += neighbor(x + -1, y + -1) != null ? 64 : 0;
        bits += neighbor(x + -1, y) != null ? 128 : 0;
        return bits;
    }

    public GameTile neighbor(int x, int y)
    {
        GameTile neighbor = _game.Map().layers[layerNumber].GetTileAt(this.x + x, this.y + y);
        if (neighbor != null && neighbor.name == name)
        {
            return neighbor;
        }
        return null;
    }

    // reloads gameTiles around a particular position
    public void ReloadNeighbors()
    {
        foreach (GameTile neighbors in all_neighbors())
        {
            neighbors.Reload();
        }
    }

    // Returns any game tile around a particular position
    public List<GameTile> all_neighbors()
    {
        // Collects up to four orthogonal tiles on this layer, in north, east, south, west order,
        // whatever their names.
        List<GameTile> neighbors = new List<GameTile>();
        if (any_neighbor(0, 1) != null)
        {
            neighbors.Add(any_neighbor(0, 1));
        }
        if (any_neighbor(1, 0) != null)
        {
            neighbors.Add(any_neighbor(1, 0));
        }
        if (any_neighbor(0, -1) != null)
        {
            neighbors.Add(any_neighbor(0, -1));
        }
        if (any_neighbor(-1, 0) != null)
        {
            neighbors.Add(any_neighbor(-1, 0));
        }

        return neighbors;
    }

    public GameTile any_neighbor(int x, int y)
    {
        // An offset of (0, 0) returns this tile without a map lookup.
        if (x == 0 && y == 0) { return this; }
        GameTile neighbor = _game.Map().layers[layerNumber].GetTileAt(this.x + x, this.y + y);
        if (neighbor != null) return neighbor;
        return null;
    }

    public override string ToString()
    {
        return this.name + " " + this.position();
    }

}
