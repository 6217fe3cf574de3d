/*
 * Holds a per-tile grid of integer directions indexed [y][x], plus the destination cells it leads
 * to; the parameterless constructor sizes the grid to the current game map and zero-fills it.
 */
using System.Collections.Generic;
using UnityEngine;

public class FlowField
{
	public int[][] flowField;
    public IntegrationField integrationField;
    public List<Cell> destinations;
    public float expires_at;

    public FlowField(int[][] _flowField) {
		flowField = _flowField;
	}

    public FlowField() {
        SetupFlowField();
    }

    public void Set(int _y, int _x, int _direction) {
        flowField[_y][_x] = _direction;
    }

    public int Get(int _y, int _x) {
        return flowField[_y][_x];
    }

    /// <summary>
    /// Uses exact Vector2 equality against each destination's position, so destinations must be
    /// assigned before this is called.
    /// </summary>
    public bool DestinationsInclude(Vector2 position) {
        foreach (Cell destination in destinations) {
            if (position == destination.position()) {
                return true;
            }
        }

        return false;
    }

    private void SetupFlowField() {
        Game _game = Game.Instance();

        flowField = new int [_game.size_y][];
        for(int y = 0; y < _game.size_y; y++) {
            flowField[y] = new int [_game.size_x];
            for(int x = 0; x < _game.size_x; x++) {
                flowField[y][x] = 0;
            }
        }
    }
}
