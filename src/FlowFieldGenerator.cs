/*
 * Builds a pathfinding flow field in two stages: a request goes to the integration field generator
 * along with this object, and the generator calls back into IntegrationFieldDone or
 * IntegrationFieldAdjusted with the cells it explored. Each explored cell then gets a direction
 * code pointing at its lowest-valued neighbour. The walkability modifier from the last
 * GenerateFlowFieldRequest is kept in a field, and GetLowestIntegrationTile reads it when it
 * checks diagonal moves. GetFlowField returns the field built by the most recent
 * IntegrationFieldDone.
 */
using System.Collections.Generic;

public class FlowFieldGenerator
{
	private Cell diagonalNeighbour;
	private Game game;
	private IntegrationFieldGenerator integrationFieldGenerator;
	private Cell lowestIntegrationTile;
	private FlowField flowField;
	private string modifier;
	/// <summary>
	/// Four (dx, dy) pairs, read two at a time: (1,-1), (1,1), (-1,1), (-1,-1), one for each
	/// diagonal neighbour.
	/// </summary>
	private int[] diagonalDirections = new int[] { 1, -1, 1, 1, -1, 1, -1, -1 };
	private List<Cell> neighbours = new List<Cell>();

	public FlowFieldGenerator(IntegrationFieldGenerator _integrationFieldGenerator)
	{
		this.integrationFieldGenerator = _integrationFieldGenerator;
		this.game = Game.Instance();
	}

	public void GenerateFlowFieldRequest(List<Cell> _destinations, string modifier = null)
	{
		this.modifier = modifier;
		this.integrationFieldGenerator.GenerateIntegrationField(_destinations, this, modifier);
	}

	public void IntegrationFieldDone(IntegrationField _integrationField, List<Cell> _tilesExploredList, List<Cell> _destinations)
	{
		flowField = new FlowField();

		for (int i = 0; i < _tilesExploredList.Count; i++)
		{
			// A cell with no strictly lower neighbour resolves to itself, so it gets direction 0.
			this.flowField.Set(_tilesExploredList[i].y, _tilesExploredList[i].x, GetDirectionBetweenTiles(_tilesExploredList[i], GetLowestIntegrationTile(_tilesExploredList[i])));
		}

		this.flowField.destinations = _destinations;
		this.flowField.integrationField = _integrationField;
	}

	public void GenerateAreaFlowFieldRequestBorder(List<Cell> _destinations, List<Cell> _areaTiles)
	{
		this.integrationFieldGenerator.GenerateAreaIntegrationField(_destinations, _areaTiles, this, false);
	}

	public void GenerateAreaFlowFieldRequestAll(List<Cell> _destinations, List<Cell> _areaBorderTiles)
	{
		this.integrationFieldGenerator.GenerateAreaIntegrationField(_destinations, _areaBorderTiles, this, true);
	}

	public void AdjustFlowField(ref FlowField _flowField, Cell changedTile, Cell lowestTile, int startY, int endY, int startX, int endX)
	{
		this.integrationFieldGenerator.AdjustIntegrationField(ref _flowField, changedTile, lowestTile, startY, endY, startX, endX, this);
	}

	/// <summary>
	/// Rewrites direction codes in place in the caller's field, only for the cells the adjustment
	/// re-explored.
	/// </summary>
	public void IntegrationFieldAdjusted(ref FlowField _flowField, List<Cell> _tilesExploredList)
	{
		for (int i = 0; i < _tilesExploredList.Count; i++)
		{
			_flowField.Set(_tilesExploredList[i].y, _tilesExploredList[i].x, GetDirectionBetweenTiles(_tilesExploredList[i], GetLowestIntegrationTile(_tilesExploredList[i])));
		}
	}

	public FlowField GetFlowField()
	{
		return flowField;
	}

	/// <summary>
	/// Starts from the tile itself, so a neighbour replaces the current best only when its value is
	/// strictly lower. On ties the earlier candidate wins, and orthogonal neighbours are checked
	/// before diagonals.
	/// </summary>
	private Cell GetLowestIntegrationTile(Cell _tile)
	{
		lowestIntegrationTile = _tile;
		neighbours = _tile.neighbors(false);

		for (byte i = 0; i < neighbours.Count; i++)
		{
			if (neighbours[i].integrationValue < lowestIntegrationTile.integrationValue)
			{
				lowestIntegrationTile = neighbours[i];
			}
		}

		for (int i = 0; i < diagonalDirections.Length; i += 2)
		{
			int x = _tile.x + diagonalDirections[i];
			int y = _tile.y + diagonalDirections[i + 1];

			diagonalNeighbour = game.Map().GetCell(x, y);
			
			if (diagonalNeighbour != null && diagonalNeighbour.integrationValue < lowestIntegrationTile.integrationValue)
			{
				// A diagonal is taken only when both orthogonal cells it passes between exist and
				// are walkable under the modifier. For tile (5,5) and diagonal (6,4), the cells
				// checked are (6,5) and (5,4).
				if (game.Map().GetCell(diagonalNeighbour.x, _tile.y) == null || !game.Map().GetCell(diagonalNeighbour.x, _tile.y).IsProperty(Cell.Property.Walkable, modifier) || game.Map().GetCell(_tile.x, diagonalNeighbour.y) == null || !game.Map().GetCell(_tile.x, diagonalNeighbour.y).IsProperty(Cell.Property.Walkable, modifier))
				{
					continue;
				} else {
					lowestIntegrationTile = diagonalNeighbour;
				}
			}

		}

		return lowestIntegrationTile;
	}

	/// <summary>
	/// Compares coordinate signs only: 0 for the same cell, 1 for y+1, 2 for y-1, 3 for x+1, 4 for
	/// x+1,y+1, 5 for x+1,y-1, 6 for x-1, 7 for x-1,y+1, 8 for x-1,y-1.
	/// </summary>
	private int GetDirectionBetweenTiles(Cell _currentTile, Cell _neighbourTile)
	{
		if (_neighbourTile == _currentTile)
		{
			return 0;
		}
		else if (_neighbourTile.x < _currentTile.x)
		{
			if (_neighbourTile.y < _currentTile.y)
			{
				return 8;
			}
			else if (_neighbourTile.y > _currentTile.y)
			{
				return 7;
			}
			else
			{
				return 6;
			}
		}
		else if (_neighbourTile.x > _currentTile.x)
		{
			if (_neighbourTile.y < _currentTile.y)
			{
				return 5;
			}
			else if (_neighbourTile.y > _currentTile.y)
			{
				return 4;
			}
			else
			{
				return 3;
			}
		}
		else
		{
			if (_neighbourTile.y < _currentTile.y)
			{
				return 2;
			}
			else if (_neighbourTile.y > _currentTile.y)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	}
}
