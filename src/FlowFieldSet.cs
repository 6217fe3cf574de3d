/*
 * Wraps one flow field, stored by the map's flow pathfinder under a per-instance id taken from a
 * global counter. Each Regenerate overload turns coordinates, a zone, a placed object or a
 * construction project into map cells. It passes them to FindPath with that id, the
 * "securityzonecost" cost name and a tag. Get and isReady then look the result up in the
 * pathfinder's per-id store.
 */
using UnityEngine;
using System.Collections.Generic;

public class FlowFieldSet {
    public int id;
    public bool EverBeenGenerated;

    bool _ready;
    public bool isReady {
        get {
            // The flag latches: once a field has been found under the id, isReady stays true even
            // if the stored entry later disappears.
            if (!_ready && Get(GetID()) != null) {
                _ready = true;
            }
            return _ready;
        }
    }

    public FlowFieldSet() {
        // Post-increment: this instance gets the counter's current value and the counter moves on
        // for the next one.
        id = GameMap.flowfieldAutoIncrement++;
    }

    /// <summary>
    /// Unlike the other overloads, this one passes a null tag and leaves EverBeenGenerated
    /// unchanged.
    /// </summary>
    public void Regenerate(List<Vector2> coords) {
        List<Cell> c = new List<Cell>();
        foreach (Vector2 coord in coords) {
            c.Add(Game.current.Map().GetCell(coord));
        }
        Game.current.Map().pathfinderFlow.FindPath(c, id, "securityzonecost", null);

    }
    public void Regenerate(List<Cell> cells, string tag = "Zone") {
        EverBeenGenerated = true;
        Game.current.Map().pathfinderFlow.FindPath(cells, id, "securityzonecost", tag);
    }

    public void Regenerate(Zone zone) {
        List<Cell> cells = new List<Cell>();
        foreach (Vector2 coordinate in zone.coordinates) {
            cells.Add(Game.current.Map().GetCell(coordinate));
        }
        Regenerate(cells, zone.type.ToString());
    }

    public void Regenerate(PlaceableObject placeableObject) {
        List<Cell> cells = new List<Cell>();
        foreach (Vector2 coordinate in placeableObject.footprintV2) {
            cells.Add(Game.current.Map().GetCell(coordinate));
        }
        Regenerate(cells, placeableObject.name);
    }

    public void Regenerate(ConstructionProject project) {
        List<Cell> cells = new List<Cell>();
        foreach (Vector2 coordinate in project.AllPositions()) {
            cells.Add(Game.current.Map().GetCell(coordinate));
        }
        Regenerate(cells, "ConstructionProject.");
    }

    public FlowField Get(int id = -1) {
        // -1 stands for this instance's own id.
        if (id == -1) { id = this.id; }
        if (Game.current.Map().pathfinderFlow.storedFlowFieldsPerZone.ContainsKey(id)) {
            return Game.current.Map().pathfinderFlow.storedFlowFieldsPerZone[id];
        }
        return null;
    }

    public int GetID(Agent.BaseAgent agent = null) {
        return id;
    }
}
