/*
 * Holds one numbered map layer as a [y][x] grid of tiles plus a flat list of the same tiles, kept
 * in step with a TileMesh that draws them. InitializeTerrain must run first: it sizes the grid
 * from the game, sets the mesh's material and tint by layer number, and loads saved tiles. Add,
 * remove and lookup share one bounds check, so coordinates off the map are ignored.
 */
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;

public class GameMapLayer : TileLayer
{
    /// <summary>
    /// The aliases below share values, so GRASS is 0, FLOOR is 1, and FLOORS is 2, the same as
    /// WALLS.
    /// </summary>
    public static int BASE = 0;
    public static int INDOORS = 1;
    public static int WALLS = 2;
    public static int ZONES = 3;
    public static int UNDERGROUND = 4;
    public static int DEBUG = 5;
    public static int OVERLAYS = 6;
    public static int GRASS = BASE;
    public static int FLOOR = INDOORS;
    public static int FLOORS = WALLS;

    public int layerNumber;

    public GameObject gameObject;
    /// <summary>
    /// Every non-null cell is also in AllTiles, so callers can iterate tiles without scanning empty
    /// cells.
    /// </summary>
    GameTile[][] tiles;
    public List<GameTile> AllTiles;

    private Game _game;

    public GameMapLayer(int n)
    {
        _game = Game.Instance();
        layerNumber = n;
    }

    private TileMesh tileMesh;
    public TileMesh TileMesh()
    {
        return tileMesh;
    }


    /// <summary>
    /// Layers 0 and OVERLAYS use the outdoor material and layer 1 the indoor one; every other
    /// layer, 2 included, gets the unlit default.
    /// </summary>
    private Material CorrectMaterial()
    {
        if (this.layerNumber == 0) return Game.current.Map().OutdoorMaterial;
        if (this.layerNumber == 1) return Game.current.Map().IndoorMaterial;
        if (this.layerNumber == 2) return Game.current.Map().UnlitDefaultMaterial;
        if (this.layerNumber == GameMapLayer.OVERLAYS) return Game.current.Map().OutdoorMaterial;
        return Game.current.Map().UnlitDefaultMaterial;
    }
    public void InitializeTerrain(GameObject obj, GameState savedGame)
    {
        this.AllTiles = new List<GameTile>();
        tiles = new GameTile[_game.size_y][];
        for (int i = 0; i < _game.size_y; i++)
            tiles[i] = new GameTile[_game.size_x];

        this.gameObject = obj;
        this.tileMesh = this.gameObject.GetComponent<TileMesh>();

        
        // The underground layer is tinted 60% opaque black; every other layer gets a clear tint.
        Color covered = Color.clear;
        if (layerNumber == UNDERGROUND)
        {
            covered = new Color(0, 0, 0, .6f);
        }

        //Default state
        this.tileMesh.atlas = SpriteManager.Get("Floor01").texture;

        // We trim the mesh for the forest layer only: this is a culling performance improvement, as the area behind
        // the map does not get rendered.
        bool trimOutsideTiles = false;
        if (this.layerNumber == 0) trimOutsideTiles = true;
        this.tileMesh.BuildMeshForest(covered, CorrectMaterial(), trimOutsideTiles);
        this.tileMesh.DisableCommitMode();

        // Saved tiles load only for layers below numLayers, never for the debug layer. They are
        // added untextured because the forced reload pass below textures them all.
        if (savedGame != null && layerNumber < _game.numLayers && layerNumber != GameMapLayer.DEBUG && savedGame.tiles[this.layerNumber] != null) {
            foreach (GameTile myTile in savedGame.tiles[this.layerNumber]) {
                this.AddTile(myTile, false);
            }
        }

        foreach (GameTile tile in this.AllTiles)
        {
            tile.Reload(true);
        }

        this.tileMesh.EnableCommitMode();
    }


    /// <summary>
    /// Cells holding -1 are skipped. Any other value becomes a tile whose sprite name carries it,
    /// so 3 gives FlowfieldDebug_3.
    /// </summary>
    public void InitializeTerrainFlowField(GameObject gameObject, FlowField flowField)
    {
        for (int y = 0; y < flowField.flowField.Length; y++)
            for (int x = 0; x < flowField.flowField[0].Length; x++)
            { 
                if (flowField.flowField[y][x] != -1) 
                    this.AddFlowTile(y, x, flowField.flowField[y][x]);
                else Debug.Log("no data on tile");
            }
    }

    /// <summary>
    /// Off-map tiles return false and change nothing. A tile already in the cell is removed first,
    /// so each cell keeps one list entry. The new tile takes this layer's number.
    /// </summary>
    public bool AddTile(GameTile newTile, bool doTexture = true)
    {
        
        if (newTile.x < 0 || newTile.x >= _game.size_x ||
            newTile.y < 0 || newTile.y >= _game.size_y) return false;
        if (this.tiles[newTile.y][newTile.x] != null) this.RemoveTileAt(newTile.x, newTile.y);
        newTile.layerNumber = this.layerNumber;
        this.tiles[newTile.y][newTile.x] = newTile;
        this.AllTiles.Add(newTile);

        // Change the sprite, if we need to
        if (doTexture) this.tileMesh.SetTexture(newTile);
        return true;
    }

    public bool AddFlowTile(int y, int x, int dir)
    {
        GameTile flowTile = GameTile.Create(new Vector2(x, y), "FlowfieldDebug_" + dir.ToString());
        this.AddTile(flowTile);
        return true;
    }


    public GameTile GetTileAt(int x, int y)
    {
        if (x < 0 || x >= _game.size_x ||
            y < 0 || y >= _game.size_y) return null;
        return tiles[y][x];
    }

    /// <summary>
    /// The cast truncates toward zero, so (-0.5, 2) reads cell (0, 2) instead of being rejected.
    /// </summary>
    public override GameTile GetTileAt(Vector2 coord)
    {
        return GetTileAt((int)coord.x, (int)coord.y);
    }


    public void RemoveTileAt(int x, int y)
    {
        if (x < 0 || x >= _game.size_x ||
            y < 0 || y >= _game.size_y) return;
        if (this.tiles[y][x] != null)
        {
            this.AllTiles.Remove(this.tiles[y][x]);
            this.tiles[y][x] = null;
        }
    }


}
