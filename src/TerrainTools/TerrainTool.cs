/*
 * Defines the base tool for placing terrain over a rectangle of tiles and the factory that builds
 * tools from configuration. Create picks a subclass by reflection from the config name, falling
 * back to the base type, and copies config or material settings into it. PrevalidateGrid fills a
 * per-position validity cache ahead of time; FilterSelectionArea then builds a preconstruction
 * tile for each cell, tallies materials and records build requests, reading that cache.
 * ValidatePlacement adds a funds check and rules for demolition and walls, and Draw either
 * finishes tiles directly while loading or creates a ConstructionProject.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace TerrainTools {

    public class TerrainTool
    {
        /// <summary>
        /// Asphalt units charged per taxiway and per road tile in the cost property.
        /// </summary>
        public static int N_TAXIWAY_PARTS = 8;
        public static int N_ROAD_PARTS = 4;

        /// <summary>
        /// Selection rectangle in tile coordinates, kept inside the map by ClampToWorld.
        /// </summary>
        public int x, y, width, height;
        public string name;
        public Sprite icon;
        public bool immutable = false;
        public bool userVisible = true;
        public bool requiresIndoors;
        public bool requiresOutdoors;
        public TerrainToolConfig config;
        public bool showPlacementText = true;
        public bool OnlyStraightLines = false;
        public float buffSpeed = 0f;
        public ConstructionMaterial ConstructionMat;
        /// <summary>
        /// Messages per position, written by StaticValidatePosition and read back by
        /// getUniqueErrors.
        /// </summary>
        private Dictionary<Vector2, List<string>> errors = new Dictionary<Vector2, List<string>> ();

        /// <summary>
        /// Per-tile price: taxiway and road cost their part count times asphalt, so asphalt at 10
        /// makes a taxiway tile 80; other tools use their material's cost, or 0 without one.
        /// </summary>
        public double cost {
            get {
                if (name == "Taxiway") {
                    return ConstructionMaterial.Find("Asphalt").cost * N_TAXIWAY_PARTS;
                } else if (name == "Road") {
                    return ConstructionMaterial.Find("Asphalt").cost * N_ROAD_PARTS;
                } else if (ConstructionMat != null) {
                    return ConstructionMat.cost;
                }
                return 0;
            }
        }

        protected Game _game;
        protected GameTile existingTile;
        protected int layerNumber;

        public double expectedCost = 0.0;

        public ConstructionProject project;
        public List<GameTile> selection = new List<GameTile> ();
        private List<GameTile> border = new List<GameTile>();
        /// <summary>
        /// Cached StaticValidatePosition results; an entry stays until PrevalidateGrid clears the
        /// cache or CacheStaticValidatePosition recomputes it.
        /// </summary>
        private Dictionary<Vector2, bool> prevalidations = new Dictionary<Vector2, bool> ();

        /// <summary>
        /// Looks up a subclass named after config.name in the TerrainTools namespace and uses the
        /// base class when none exists. A given material supplies the name and icon instead of the
        /// config; position and size start at the origin and 1x1.
        /// </summary>
        public static TerrainTool Create (TerrainToolConfig config, ConstructionMaterial mat = null) {
            Type type = Type.GetType ("TerrainTools." + config.name);
            if (type == null) {
                type = Type.GetType ("TerrainTools.TerrainTool");
            }
            TerrainTool tool = (TerrainTool) System.Activator.CreateInstance (type);
                    
            if (mat != null) {
                tool.ConstructionMat = mat;
                tool.name = mat.name;
                tool.icon = mat.Sprite;
            } else {
                tool.name = config.name;
                tool.icon = config.icon;
            }
            tool.SetPosition (0, 0);
            tool.SetSize (1, 1);
            tool.immutable = config.immutable;
            tool.userVisible = config.userVisible;
            tool.requiresIndoors = config.requiresIndoors;
            tool.requiresOutdoors = config.requiresOutdoors;
            tool.config = config;
            tool.OnlyStraightLines = config.OnlyStraightLines;

            return tool;
        }

        /// <summary>
        /// Tile counts and per-tile prices keyed by tile name, rebuilt by each FilterSelectionArea
        /// and read by ExpectedCost.
        /// </summary>
        private Dictionary<string, int> RequiredMaterials = new Dictionary<string, int> ();
        private Dictionary<string, double> MaterialCosts = new Dictionary<string, double> ();

        /// <summary>
        /// Positions to build grouped by material, also rebuilt by FilterSelectionArea.
        /// </summary>
        public Dictionary<ConstructionMaterial, List<Vector2>> RequestedBuild = new Dictionary<ConstructionMaterial, List<Vector2>> ();

        /// <summary>
        /// Create relies on this parameterless constructor through Activator.
        /// </summary>
        public TerrainTool () {
            this._game = Game.Instance ();
        }

        public Vector2 Position () {
            return new Vector2 (this.x, this.y);
        }

        public Vector2 Size () {
            return new Vector2 (this.width, this.height);
        }

        public void SetPosition (int x, int y) {
            this.x = x;
            this.y = y;
            ClampToWorld ();
        }

        public void SetSize (int width, int height) {
            this.width = width;
            this.height = height;
            ClampToWorld ();
        }

        /// <summary>
        /// A negative origin moves to 0 and the overhang is taken off the size, then each size is
        /// clamped between 1 and the room left to the map edge. For x -2 and width 5 on a 10-wide
        /// map, x becomes 0 and width 3.
        /// </summary>
        private void ClampToWorld () {
            if (x < 0) {
                width = width + x;
                x = 0;
            }
            if (y < 0) {
                height = height + y;
                y = 0;
            }
            width = Mathf.Clamp (width, 1, Game.current.size_x - x);
            height = Mathf.Clamp (height, 1, Game.current.size_y - y);
        }

        public virtual void SetLayer (int layer) {
            this.layerNumber = layer;
        }

        /// <summary>
        /// Derives the layer from the tool kind and overwrites layerNumber: walls and fences use 2,
        /// indoor materials and Foundation use 1, zone tools use Zone.LAYER; any other tool keeps
        /// the value last given to SetLayer.
        /// </summary>
        public virtual int GetLayer () {
            if (name == "Wall" || name == "Fence") {
                layerNumber = 2;
            } else if (
                (ConstructionMat != null && ConstructionMat.isIndoors) ||
                this is Foundation) {
                
                layerNumber = 1;
            } else if (this is ZoneTool) {
                layerNumber = Zone.LAYER;
            }
            return layerNumber;
        }

        /// <summary>
        /// Rebuilds selection, border and all tallies from scratch on each call, so calls for a
        /// moved or resized rectangle do not pile up. Returns false when any cell fails the cached
        /// validation, but still builds the full selection.
        /// </summary>
        private bool FilterSelectionArea () {
            // Refreshes layerNumber, which the validation reads.
            GetLayer ();
            this.selection = new List<GameTile> ();
            this.border = new List<GameTile>();

            RequiredMaterials.Clear ();
            MaterialCosts.Clear ();
            RequestedBuild.Clear ();


            if (this is Foundation) {
                (this as Foundation).BuildInitial ();
            }

            bool someInvalid = false;
            // Rows run top to bottom and columns left to right; selection keeps that order.
            for (int y = height - 1; y >= 0; y--) {
                for (int x = 0; x < width; x++) {
                    if (x + this.x >= 0 && y + this.y >= 0 && x + this.x < Game.current.size_x && y + this.y < Game.current.size_y) {
                        var name = this.name;

                        // These tools create tiles under the static override name instead of their
                        // own.
                        if (this is ZoneTool || 
                            this is Foundation ||
                            this is Clear || 
                            this is Demolish) {
                            name = GameTile.STATIC_OVERRIDE;
                        }

                        GameTile tile = new GameTile (name, this.x + x, this.y + y);
                        tile.constructionState = GameTile.State.Preconstruction;
                        // In a 3x3 area the four corner tiles are corners, eight tiles are border,
                        // and only the center is neither.
                        tile.isCorner = (x == 0 && (y == 0 || y == height - 1)) || (x == width - 1 && (y == 0 || y == height - 1));
                        tile.isBorder = x == 0 || y == 0 || x == width - 1 || y == height - 1;


                        if (!isPrevalidated (tile.position ())) {
                            someInvalid = true;
                        }
                        // InitializeTile lets a subclass skip a cell; a skipped cell stays out of
                        // the selection and tallies but can still make the result false.
                        if (this.InitializeTile (tile)) {
                            this.selection.Add (tile);

                            if (tile.isBorder) {
                                border.Add(tile);
                            }

                            if (!RequiredMaterials.ContainsKey (tile.name)) {
                                RequiredMaterials [tile.name] = 0;
                            }

                            RequiredMaterials [tile.name]++;

                            // These tools only count tiles; they add no material cost or build
                            // request.
                            if (this is ZoneTool || this.name == "Clear" || this.name == "Demolish")
                                continue;

                            // 这不是一个非常优雅的解决方法，但它应该可以工作
                            MaterialCosts[tile.name] = ConstructionMaterial.Find(tile.name).cost;
                            // Groups the position under the material found by the tile's name.
                            AddToBuildRequest(ConstructionMaterial.Find(tile.name), 
                                new Vector2(tile.x, tile.y));
                        }
                    }
                }
            }

            if (someInvalid) {
                return false;
            }
            return true;
        }

        private void AddToBuildRequest (ConstructionMaterial mat, Vector2 pos) {
            if (!RequestedBuild.ContainsKey(mat)) {
                RequestedBuild.Add(mat, new List<Vector2>());
            }
            RequestedBuild[mat].Add(pos);
        }

        public virtual bool InitializeTile (GameTile tile) {
            return true;
        }

        /// <summary>
        /// Sandbox games skip the check; otherwise the current balance plus ExpectedCost must be at
        /// least zero.
        /// </summary>
        private bool ValidateProjectCost () {
            if (Game.current.isSandbox) {
                return true;
            }
            return (this._game._money.current_balance + this.ExpectedCost() >= 0);
        }

        /// <summary>
        /// Sums count times unit price over what supplies.Net returns for RequiredMaterials, using
        /// tallies from the last FilterSelectionArea; clear, demolish and zone tools cost nothing,
        /// and Foundation prices wall tiles as concrete. Three tiles at 5 give 15 if Net leaves the
        /// count unchanged.
        /// </summary>
        public double ExpectedCost () {
            this.expectedCost = 0.0;

            if (this.name == "Clear" || this.name == "Demolish" || this is ZoneTool)
                return 0.0;

                    
            foreach (KeyValuePair<string, int> kvp in Game.current.supplies.Net(RequiredMaterials)) {
                if (this is Foundation && kvp.Key == "Wall")
                    expectedCost += kvp.Value * ConstructionMaterial.Find(
                        "Concrete").cost;
                else
                    expectedCost += kvp.Value *
                        this.MaterialCosts[kvp.Key];
            }

            return this.expectedCost;
        }

        /// <summary>
        /// Coroutine that clears the error and validation caches and refills the latter for every
        /// grid position, yielding one frame after each 500 positions; it logs the elapsed
        /// milliseconds and valid and bad counts at the end.
        /// </summary>
        public IEnumerator PrevalidateGrid () {
            errors.Clear ();
            GetLayer ();
            float t = Time.realtimeSinceStartup;
            this.prevalidations.Clear ();
            int n_bad = 0;
            int n_good = 0;

            int i = 0;
            int positions_per_frame = 500;

            foreach (var position in Game.current.GridPositions()) {
                i++;
                if (i % positions_per_frame == 0) {
                    yield return null;
                }

                // Positions cached again during this pass, for example by isPrevalidated between
                // yields, are not recomputed or counted.
                if (!prevalidations.ContainsKey (position)) {
                    bool valid = StaticValidatePosition (position);
                    prevalidations [position] = valid;
                    if (valid) {
                        n_good++;
                    } else {
                        n_bad++;
                    }
                }
            }
            float t_end = (Time.realtimeSinceStartup - t) * 1000f;
            Debug.Log ("prevalidation took " + t_end + "ms. " + n_good + " valid, " + n_bad + " bad");
        }

        /// <summary>
        /// Computes and caches on first request; later calls return the stored result until it is
        /// recomputed.
        /// </summary>
        private bool isPrevalidated (Vector2 position) {
            if (!prevalidations.ContainsKey (position)) {
                prevalidations [position] = StaticValidatePosition (position);
            }
            return prevalidations [position];
        }

        public void CacheStaticValidatePosition (Vector2 position) {
            prevalidations [position] = StaticValidatePosition (position);
        }


        /// <summary>
        /// Gathers recorded messages for the positions, adds a funds message when
        /// ValidateProjectCost fails, and drops duplicates while keeping first-seen order.
        /// </summary>
        public List<string> getUniqueErrors (List<Vector2> v2s) {
            var es = new List<string> ();
            foreach (var pos in v2s) {
                if (errors.ContainsKey (pos)) {
                    es.AddRange (errors [pos]);
                }
            }
            
            if (!ValidateProjectCost()) {
                es.Add("金钱不足");
            }

            return es.Distinct().ToList();
        }

        void AddError (Vector2 pos, string err) {
            if (!errors.ContainsKey (pos)) {
                errors.Add (pos, new List<string> ());
            }
            errors [pos].Add (err);
        }

        /// <summary>
        /// Checks every rule instead of stopping at the first failure, so all messages for the
        /// position are recorded after its old ones are cleared. Rules: pending construction (not
        /// for zone tools), immutable cells, a same-named tile on the tool's layer, the indoors
        /// requirement, and, except for demolish and clear, road nodes plus, for layer 0 or outdoor
        /// tools, occupied indoor or wall layers.
        /// </summary>
        private bool StaticValidatePosition (Vector2 position) {
            bool verbose = false;
            bool valid = true;

            if (errors.ContainsKey (position)) {
                errors [position].Clear ();
            }


            if (!(this is ZoneTool) && Game.current.Map().IsProperty(Cell.Property.PendingConstruction, position)) {
                if (verbose) Debug.Log ("const");
                AddError (position, "Blocked by pending construction");
                valid = false;
            }
            if (Game.current.Map().IsProperty(Cell.Property.Immutable, position)) {
                if (verbose) Debug.Log ("immutable");
                AddError (position, "Can't build there");
                valid = false;
            }
            // Reads layerNumber as last set, which is why callers run GetLayer first; a tile with
            // the tool's own name counts as a duplicate.
            GameTile existingTile = _game.Map().layers [this.layerNumber].GetTileAt (position);
            if (existingTile != null && existingTile.name == this.name) {
                if (verbose) Debug.Log ("dedupe");
                AddError (position, "Already exists");
                valid = false;
            }
            if (this.requiresIndoors && !Game.current.Map().IsProperty(Cell.Property.Indoors, position)) {
                if (verbose) Debug.Log ("indoors");
                AddError (position, "Cannot be outdoors");
                valid = false;
            }
            if (name != "Demolish" && name != "Clear") {
                if (layerNumber == 0 || requiresOutdoors) {
                    // The layer count checks keep the lookups inside the map's layers list.
                    if (_game.Map().layers.Count >= 2 && _game.Map ().layers [GameMapLayer.INDOORS].GetTileAt (position) != null) {
                        if (verbose) Debug.Log ("316");
                        AddError (position, "Requires demolish");
                        valid = false;
                    }
                    if (_game.Map().layers.Count >= 3 && _game.Map ().layers [GameMapLayer.WALLS].GetTileAt (position) != null) {
                        if (verbose) Debug.Log ("320");
                        AddError (position, "Requires demolish/clear");
                        valid = false;
                    }
                }
                var rn = RoadNode.At(position);
                if (rn) {
                    if (verbose) Debug.Log ("Road");
                    AddError (position, "Blocked by road");
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// invalidTerrain and invalidCost hold true when the area and funds checks pass; either one
        /// false rejects the placement.
        /// </summary>
        public virtual bool ValidatePlacement (out PlacementValidator validator) {
            validator = new PlacementValidator ();
            bool invalidTerrain = FilterSelectionArea ();
            bool invalidCost = ValidateProjectCost ();
            if (!invalidTerrain || !invalidCost) {
                return false;
            }

            if (this is Demolish) {
                bool validLocation = false;

                // Demolition needs some cell of the rectangle grown one tile on each side that
                // lies in the map and is neither indoors nor wall; a 2x2 at (5, 5) scans x and y
                // from 4 to 7.
                for (int y = this.y - 1; y <= this.y + this.height; y++) {
                    for (int x = this.x - 1; x <= this.x + this.width; x++) {
                        if (x >= 0 && y >= 0 && x < Game.current.size_x && y < Game.current.size_y 
                            && !Game.current.Map().IsProperty(Cell.Property.Indoors, x, y) 
                            && !Game.current.Map().IsProperty(Cell.Property.Wall, x, y)
                            ) {
                                
                            validLocation = true;
                            break;
                        }
                    }
                    if (validLocation)
                        break;
                }
                if (!validLocation) {
                    validator.errors.Add("Must be near outdoors");
                    return false;
                }
            }

            // A wall or fence tile is blocked by any object there that is not foliage; the message
            // is recorded for getUniqueErrors and the check stops at the first hit.
            foreach (GameTile tile in this.selection) {
                if (tile.name == "Wall" || tile.name == "Fence") {
                    PlaceableObject po = Game.current.Map().FindObjectAt(tile.position());
                    if (po != null && !po.ContainsProperty(PlaceableObject.GroupType.Foilage)) {
                        AddError (tile.position (), "Blocked by object");
                        return false;
                    }
                }
            }

            return true;
        }

        public virtual void OnInvalidPlacement () {
            AkSoundEngine.PostEvent("GUI_Placement_Invalid", _game.gameObject);
        }

        public virtual void OnValidPlacement () {
        }

        /// <summary>
        /// Returns the tile at the position on the given layer, or null when there is none.
        /// </summary>
        public GameTile SuperFindTile (Vector2 position, int layer = 0) {
            GameTile found = _game.Map().layers [layer].GetTileAt (position);
            if (found != null) {
                return found;
            }
            return null;
        }

        public virtual void AfterDraw () {

        }

        /// <summary>
        /// Rebuilds the selection and returns when there is nothing to act on: no tiles, and for
        /// clear or demolish tools also no objects or road nodes. While loading, tiles are added as
        /// finished and their neighbours reloaded; otherwise a ConstructionProject is created,
        /// except for zone tools, and AfterDraw runs.
        /// </summary>
        public virtual void Draw (bool gameLoading = false) {
            FilterSelectionArea ();
            if (selection.Count == 0 &&
               (!(this is Clear) || ((Clear)this).objects.Count == 0) &&
               (!(this is Demolish) || ((Demolish)this).roadNodes.Count == 0)) {
                return;
            }
            if (gameLoading) {
                
                foreach (GameTile tile in selection) {
                    tile.constructionState = GameTile.State.Finished;
                    _game.Map().layers [tile.layerNumber].AddTile (tile, true);
                    tile.Reload (true);
                    tile.ReloadNeighbors ();
                    if (!(this is ZoneTool)) {
                        BuildCellTask.SetCellData (tile);
                    }
                }
            } else {
                if (!(this is ZoneTool)) {
                    Game.current.ConstructionProjects.Add (this.project = new ConstructionProject (this));
                }

                AfterDraw ();
            }
        }
        /// <summary>
        /// Centered on the middle of the rectangle with zero depth; a 4x2 area at (1, 1) centers at
        /// (3, 2).
        /// </summary>
        public Bounds Bounds () {
            return new Bounds (new Vector3 (this.width * 0.5f + this.x, this.height * 0.5f + this.y, 0), new Vector3 (this.width, this.height, 0));
        }

        public List<Vector2> GetSelectionVectors () {
            List<Vector2> vectors = new List<Vector2> ();
            foreach (GameTile tile in selection) {
                vectors.Add (tile.position ());
            }
            return vectors;
        }

        /// <summary>
        /// Returns the live list, which each FilterSelectionArea replaces.
        /// </summary>
        public List<GameTile> GetBorderTiles() {
            return this.border;
        }

        public Rect GetFullSelectionRect () {
            return new Rect (Position (), Size ());
        }
    }
}
