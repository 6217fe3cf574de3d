/*
 * Wraps a jagged grid of integration costs indexed [y][x], which is why Get and Set take y before
 * x. The list constructor sizes the grid from the game's dimensions, fills it with -1 for
 * unreached cells, and copies each given cell's integrationValue to its coordinates.
 */
using System.Collections.Generic;
using UnityEngine;

public class IntegrationField
{
    private int[][] integrationField;

	public IntegrationField(int[][] _integrationField)
	{
		integrationField = _integrationField;
	}

    public IntegrationField(List<Cell> _tiles)
    {
		SetupIntegrationField();
        for (int i = 0; i < _tiles.Count; i++)
        {
			integrationField[_tiles[i].y][_tiles[i].x] = _tiles[i].integrationValue;
        }
    }

    private void SetupIntegrationField()
    {
		Game game = Game.Instance();
        
        if(game == null){
            Debug.Log("game null>");
        }
            
		integrationField = new int[game.size_y][];

		for (int i = 0; i < game.size_y; i++)
		{
			integrationField[i] = new int[game.size_x];

			for (int j = 0; j < game.size_x; j++)
			{
				integrationField[i][j] = -1;
			}
		}
	}

    public void Set(int _y, int _x, int _value)
    {
        integrationField[_y][_x] = _value;
    }

    public int Get(int _y, int _x)
    {
        return integrationField[_y][_x];
    }
}
